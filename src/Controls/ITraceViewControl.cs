using BelsaRia.SqlExpressProfiler.Logic;

namespace BelsaRia.SqlExpressProfiler.Controls
{
	/// <summary>
	/// A view of one trace, which the start hands it before starting the trace.
	/// </summary>
	public interface ITraceViewControl
	{
		Trace Trace { get; set; }
	}
}
