using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using BelsaRia.SqlServerTools;
using SqlServerTools.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	/// <summary>
	/// A server-side trace of RPC events written to a file on the server, read back once a second
	/// through the dashboard's server functions into the QueryTree. It holds one connection, whose
	/// own polls the trace filters out.
	/// </summary>
	public class Trace
	{
		public const int RpcCompleted = 10;
		public const int RpcStarting = 11;
		private readonly SqlConnectionStringBuilder _connectionString;
		private readonly object _lock = new object();
		private SqlConnection _connection;
		private Timer _timer;
		private int _traceId;
		private long _lastSequence;

		public Trace(SqlConnectionStringBuilder connectionString)
		{
			_connectionString = connectionString;
			QueryTree = new QueryTree();
		}

		public QueryTree QueryTree { get; private set; }

		/// <summary>
		/// The Data Source without instance or port, which is also the host WMI is asked about
		/// the client processes.
		/// </summary>
		public string ServerName
		{
			get { return _connectionString.DataSource.Split('\\', ',')[0]; }
		}

		public void Start()
		{
			_connection = new SqlConnection(_connectionString.ConnectionString);
			_connection.Open();
			string folder;
			using (var command = new SqlCommand("SELECT " + ServerConnector.TraceFolderFunction + "()", _connection))
				folder = Convert.ToString(command.ExecuteScalar());
			int spid;
			using (var command = new SqlCommand("SELECT @@SPID", _connection))
				spid = Convert.ToInt32(command.ExecuteScalar());

			var traceId = new SqlParameter("@traceid", SqlDbType.Int) { Direction = ParameterDirection.Output };
			Execute("sp_trace_create", traceId, "@options", 0, "@tracefile", folder + "SqlExpressProfiler_" + Guid.NewGuid().ToString("N"));
			_traceId = (int)traceId.Value;
			foreach (int eventId in new[] { RpcStarting, RpcCompleted })
			{
				foreach (TraceField field in Enum.GetValues(typeof(TraceField)))
					Execute("sp_trace_setevent", "@traceid", _traceId, "@eventid", eventId, "@columnid", (int)field, "@on", true);
			}
			// Comparison 1 is "not equal".
			Execute("sp_trace_setfilter", "@traceid", _traceId, "@columnid", (int)TraceField.SPID, "@logical_operator", 0, "@comparison_operator", 1, "@value", spid);
			Execute("sp_trace_setstatus", "@traceid", _traceId, "@status", 1);
			_timer = new Timer(Read, null, 0, Timeout.Infinite);
		}

		/// <summary>
		/// Status 0 stops the server trace and 2 closes it, deleting its definition.
		/// </summary>
		public void Stop()
		{
			lock (_lock)
			{
				_timer.Dispose();
				Execute("sp_trace_setstatus", "@traceid", _traceId, "@status", 0);
				Execute("sp_trace_setstatus", "@traceid", _traceId, "@status", 2);
				_connection.Dispose();
				_connection = null;
			}
		}

		/// <summary>
		/// The trace procedures report failures only through their return code. A parameter comes
		/// as a SqlParameter or as a name followed by its value.
		/// </summary>
		private void Execute(string procedure, params object[] parameters)
		{
			using (var command = new SqlCommand(procedure, _connection) { CommandType = CommandType.StoredProcedure })
			{
				for (int i = 0; i < parameters.Length; i++)
					command.Parameters.Add(parameters[i] as SqlParameter ?? new SqlParameter((string)parameters[i], parameters[++i]));
				SqlParameter result = command.Parameters.Add("@RETURN_VALUE", SqlDbType.Int);
				result.Direction = ParameterDirection.ReturnValue;
				command.ExecuteNonQuery();
				if ((int)result.Value != 0)
					throw new InvalidOperationException(procedure + " failed with code " + result.Value + ".");
			}
		}

		/// <summary>
		/// Imports the rows after the last one read, under the tree's lock so that the dashboard
		/// can read the nodes meanwhile. A failed read is tried again on the next tick.
		/// </summary>
		private void Read(object state)
		{
			lock (_lock)
			{
				if (_connection == null)
					return;
				try
				{
					var rows = new DataTable();
					using (var command = new SqlCommand("SELECT * FROM " + ServerConnector.TraceRowsFunction + "(@traceId, @lastSequence) ORDER BY EventSequence", _connection))
					{
						command.Parameters.AddWithValue("@traceId", _traceId);
						command.Parameters.AddWithValue("@lastSequence", _lastSequence);
						new SqlDataAdapter(command).Fill(rows);
					}
					string serverName = ServerName;
					lock (QueryTree)
					{
						foreach (DataRow row in rows.Rows)
						{
							_lastSequence = Convert.ToInt64(row[TraceField.EventSequence.ToString()]);
							QueryTree.ImportRow(serverName, row);
						}
					}
				}
				catch (SqlException)
				{
				}
				catch (InvalidOperationException)
				{
				}
				_timer.Change(1000, Timeout.Infinite);
			}
		}
	}
}
