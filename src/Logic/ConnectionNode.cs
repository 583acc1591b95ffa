/*
 * Groups the trace rows of one SPID by their query text, creating a QueryNode the first time a
 * text appears and passing every row on to it. It has no timing or I/O figures of its own. It
 * forwards command and execution counts up to its ProcessNode, which passes them on to the server,
 * so every level's totals move together.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using SqlServerTools.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public class ConnectionNode : IQueryTreeNode
	{
		private QueryTree _queryTree;
		private ProcessNode _process;

		public string Name { get; set; }

		public string SPID { get; set; }

		public ProcessNode ParentProcess
		{
			get { return _process; }
		}

		public TimeSpan? ExecutionTime
		{
			get { return null; }
		}

		public DateTime? StartTime
		{
			get { return null; }
		}

		public DateTime? EndTime
		{
			get { return null; }
		}

		public int? Reads
		{
			get { return null; }
		}

		public int? Writes
		{
			get { return null; }
		}

		public int? CPU
		{
			get { return null; }
		}

		public int CommandCount { get; set; }

		public int ExecutionCount { get; set; }

		Dictionary<string, QueryNode> _queries = new Dictionary<string, QueryNode>();

		public ConnectionNode(QueryTree queryTree, ProcessNode process)
		{
			_queryTree = queryTree;
			_process = process;
			queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);
			process.IncreaseConnectionCount();
		}

		public void ImportRow(DataRow traceRow)
		{
			// The name is rebuilt from every row, so it shows the login of the latest row
			// imported.
			Name = string.Format("Connection {0} (Username: {1})", SPID, traceRow[TraceField.LoginName.ToString()]);

			string query = Convert.ToString(traceRow[TraceField.TextData.ToString()]);

			// Rows with identical text share one QueryNode, whose constructor also adds one to the
			// command counts up the chain.
			if (!_queries.ContainsKey(query))
			{
				_queries.Add(query, new QueryNode(_queryTree, this) { Name = query });
			}

			_queries[query].ImportRow(traceRow);
			_queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
		}

		public bool HasChildren
		{
			get { return _queries.Count > 0; }
		}

		public IEnumerable Children
		{
			get { return _queries.Values; }
		}

		public void IncreaseExecutionCount()
		{
			ExecutionCount++;
			_process.IncreaseExecutionCount();
		}

		public void IncreaseCommandCount()
		{
			CommandCount++;
			_process.IncreaseCommandCount();
		}
	}
}
