using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace BelsaRia.SqlServerTools
{
	/// <summary>
	/// Checks and installs the dashboard's server functions, through which a trace learns where
	/// to write its file and reads its rows back.
	/// </summary>
	public class ServerConnector : IServerConnector
	{
		public const string TraceFolderFunction = "dbo.ProfilerTraceFolder";
		public const string TraceRowsFunction = "dbo.ProfilerTraceRows";

		private static readonly Dictionary<string, string> Functions = new Dictionary<string, string>
		{
			// The folder of the error log, which the server's own account may write to.
			{ TraceFolderFunction, @"CREATE FUNCTION dbo.ProfilerTraceFolder() RETURNS nvarchar(260) AS
BEGIN
	DECLARE @log nvarchar(260) = CAST(SERVERPROPERTY('ErrorLogFileName') AS nvarchar(260));
	RETURN LEFT(@log, LEN(@log) - CHARINDEX('\', REVERSE(@log)) + 1);
END" },
			// The rows of a trace that come after the last event sequence already read.
			{ TraceRowsFunction, @"CREATE FUNCTION dbo.ProfilerTraceRows(@traceId int, @lastSequence bigint) RETURNS TABLE AS RETURN
SELECT rows.* FROM sys.traces AS traces CROSS APPLY fn_trace_gettable(traces.path, DEFAULT) AS rows
WHERE traces.id = @traceId AND rows.EventSequence > @lastSequence" },
		};

		public bool TestDependencies(string connectionString, out string errorMessage)
		{
			try
			{
				using (var connection = new SqlConnection(connectionString))
				{
					connection.Open();
					List<string> missing = MissingFunctions(connection);
					errorMessage = missing.Count == 0 ? null : "The server lacks the dashboard functions " + string.Join(", ", missing) + ".";
					return missing.Count == 0;
				}
			}
			catch (SqlException ex)
			{
				errorMessage = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Creates only the missing functions, since creating an existing one fails.
		/// </summary>
		public bool InstallDashboardPerformance(string connectionString, out string errorMessage)
		{
			try
			{
				using (var connection = new SqlConnection(connectionString))
				{
					connection.Open();
					foreach (string name in MissingFunctions(connection))
					{
						using (var command = new SqlCommand(Functions[name], connection))
							command.ExecuteNonQuery();
					}
					errorMessage = null;
					return true;
				}
			}
			catch (SqlException ex)
			{
				errorMessage = ex.Message;
				return false;
			}
		}

		private static List<string> MissingFunctions(SqlConnection connection)
		{
			return Functions.Keys.Where(name =>
			{
				using (var command = new SqlCommand("SELECT OBJECT_ID(@name)", connection))
				{
					command.Parameters.AddWithValue("@name", name);
					return command.ExecuteScalar() is System.DBNull;
				}
			}).ToList();
		}
	}
}
