/*
 * Forms the root of the trace tree. It files each row under a ProcessNode keyed by the row's
 * client process id, and it keeps totals of processes, connections, commands and executions that
 * its descendants raise through the Increase methods. QueryTreeChangedEventArgs pairs a changed
 * node with the kind of change.
 */
using System.Collections.Generic;
using System.Data;
using System.Management;
using SqlServerTools.Data;
using System;
using System.Collections;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public class QueryTreeChangedEventArgs : EventArgs
	{
		public QueryTreeChangedType ChangedType { get; set; }
		public object QueryTreeNode { get; set; }
	}

	public class ServerNode : IQueryTreeNode
	{
		private QueryTree _queryTree;

		Dictionary<string, ProcessNode> _processes = new Dictionary<string, ProcessNode>();

		public ServerNode(QueryTree queryTree)
		{
			_queryTree = queryTree;
			queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);
		}

		public string Name { get; set; }

		public int ProcessCount { get; set; }

		public int ConnectionCount { get; set; }

		public int CommandCount { get; set; }

		public int ExecutionCount { get; set; }

		public void ImportRow(DataRow traceRow)
		{
			string processId = Convert.ToString(traceRow[TraceField.ClientProcessID.ToString()]);

			// A new id creates a ProcessNode, whose constructor adds one to ProcessCount and
			// notifies the tree.
			if (!_processes.ContainsKey(processId))
			{
				var processNode = new ProcessNode(_queryTree, this) { ProcessId = processId };
				_processes.Add(processId, processNode);
			}

			_processes[processId].ImportRow(traceRow);
			_queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
		}

		public bool HasChildren
		{
			get { return _processes.Count > 0; }
		}

		public IEnumerable Children
		{
			get { return _processes.Values; }
		}

		/// <summary>
		/// These totals end the chain of counts forwarded from the query, connection and process
		/// nodes.
		/// </summary>
		public void IncreaseExecutionCount()
		{
			ExecutionCount++;
		}

		public void IncreaseCommandCount()
		{
			CommandCount++;
		}

		public void IncreaseConnectionCount()
		{
			ConnectionCount++;
		}

		public void IncreaseProcessCount()
		{
			ProcessCount++;
		}

	}
}
