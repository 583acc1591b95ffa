using System.Collections;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	/// <summary>
	/// What the dashboard's tree walks on every node of a trace.
	/// </summary>
	public interface IQueryTreeNode
	{
		bool HasChildren { get; }

		IEnumerable Children { get; }
	}
}
