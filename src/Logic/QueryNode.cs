/*
 * Aggregates all executions of one query text on a connection. A start row opens a
 * QueryInstanceNode in a pending queue, and any other row completes the oldest pending one. The
 * completed instance moves to the front of the completed list, and the running averages of
 * duration, reads, writes and CPU are refreshed. Execution counts are pushed up through the
 * connection to the process and server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SqlServerTools.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public class QueryNode : IQueryTreeNode
	{
		/// <summary>
		/// These are running sums over completed executions, from which the averages are recomputed
		/// on each completion.
		/// </summary>
		private int _overallReads;
		private int _overallWrites;
		private int _overallCPU;

		public string Name { get; set; }

		public TimeSpan? ExecutionTime { get; set; }

		public DateTime? StartTime { get; set; }

		public DateTime? EndTime { get; set; }

		public int? Reads { get; set; }

		public int? Writes { get; set; }

		public int? CPU { get; set; }

		public int? CommandCount { get; set; }

		public int ExecutionCount { get; set; }

		List<QueryInstanceNode> _completedInstances = new List<QueryInstanceNode>();
		List<QueryInstanceNode> _instances = new List<QueryInstanceNode>();

		private TimeSpan _overallExecutionTime = TimeSpan.Zero;

		ConnectionNode _connectionNode;

		public QueryNode(QueryTree queryTree, ConnectionNode connection)
		{
			_connectionNode = connection;
			connection.IncreaseCommandCount();
		}

		public void ImportRow(DataRow traceRow)
		{
			int eventClass = Convert.ToInt32(traceRow[TraceField.EventClass.ToString()]);

			// RPC:Starting starts an execution; any other class completes the oldest pending one.
			if (eventClass == Trace.RpcStarting)
			{
				var instance = new QueryInstanceNode() { Name = Name, StartTime = Convert.ToDateTime(traceRow[TraceField.StartTime.ToString()]) };

				_instances.Add(instance);

				IncreaseExecutionCount();

				StartTime = instance.StartTime;
			}
			else
			{
				// Pending instances are completed in the order they started, and a completion row
				// that arrives with nothing pending is dropped.
				QueryInstanceNode instance = _instances.FirstOrDefault();

				if (instance == null)
					return;

				instance.CompleteWith(traceRow);

				_instances.Remove(instance);
				_completedInstances.Insert(0, instance);

				// This count is the divisor for every average. For example, two completions
				// reading 10 and 15 give a sum of 25 and Reads = 25 / 2 = 12, with the remainder
				// dropped by integer division.
				int count = _completedInstances.Count;

				EndTime = instance.EndTime;

				if (instance.ExecutionTime != null)
				{
					_overallExecutionTime += instance.ExecutionTime.Value;
					ExecutionTime = new TimeSpan(_overallExecutionTime.Ticks / count);
				}

				if (instance.Reads != null)
				{
					_overallReads += instance.Reads.Value;
					Reads = _overallReads / count;
				}

				if (instance.Writes != null)
				{
					_overallWrites += instance.Writes.Value;
					Writes = _overallWrites / count;
				}

				if (instance.CPU != null)
				{
					_overallCPU += instance.CPU.Value;
					CPU = _overallCPU / count;
				}

			}
		}

		private void IncreaseExecutionCount()
		{
			ExecutionCount++;
			_connectionNode.IncreaseExecutionCount();
		}

		public bool HasChildren
		{
			get { return _instances.Count > 0 || _completedInstances.Count > 0; }
		}

		public IEnumerable Children
		{
			// Lists pending executions first and then completed ones newest first; Union also
			// drops any duplicate references.
			get { return _instances.Union(_completedInstances); }
		}
	}
}
