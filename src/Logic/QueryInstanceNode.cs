/*
 * Holds the figures of a single execution of a query. The start time is set when the execution
 * begins, and CompleteWith later copies the duration, reads, writes, CPU and end time from the
 * completing trace row. The node is always a leaf that counts as one execution.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using SqlServerTools.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public class QueryInstanceNode : IQueryTreeNode
	{
		public string Name { get; set; }

		public TimeSpan? ExecutionTime { get; set; }

		public DateTime? StartTime { get; set; }

		public DateTime? EndTime { get; set; }

		public int? Reads { get; set; }

		public int? Writes { get; set; }

		public int? CPU { get; set; }

		public int ExecutionCount
		{
			get { return 1; }
		}

		public void CompleteWith(DataRow completedTraceRow)
		{
			// SQL Server reports the duration in microseconds as a bigint; a tick is 0.1 microseconds.
			ExecutionTime = new TimeSpan(Convert.ToInt64(completedTraceRow[TraceField.Duration.ToString()]) * 10);
			Reads = Convert.ToInt32(completedTraceRow[TraceField.Reads.ToString()]);
			Writes = Convert.ToInt32(completedTraceRow[TraceField.Writes.ToString()]);
			CPU = Convert.ToInt32(completedTraceRow[TraceField.CPU.ToString()]);
			// Until CompleteWith runs, every figure except the start time stays null.
			EndTime = Convert.ToDateTime(completedTraceRow[TraceField.EndTime.ToString()]);
		}

		public bool HasChildren
		{
			get { return false; }
		}

		public IEnumerable Children
		{
			get { return null; }
		}
	}
}
