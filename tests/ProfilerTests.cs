using System;
using System.Data;
using System.Data.SqlClient;
using Process = System.Diagnostics.Process;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelsaRia.SqlExpressProfiler;
using BelsaRia.SqlExpressProfiler.Controls;
using BelsaRia.SqlExpressProfiler.Logic;
using BelsaRia.SqlServerTools;
using BrightIdeasSoftware;
using ICSharpCode.TextEditor;
using SqlServerTools;
using Stubs;
using Xunit;

// WinForms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Each test runs against a fresh SQL Server stand-in on a free port of this machine.
	/// </summary>
	public class ProfilerTests : IDisposable
	{
		private const string Select = "SELECT name FROM customers WHERE id = @id";
		private readonly SqlServerStandIn _server = new SqlServerStandIn(0);
		private readonly SqlConnectionStringBuilder _connectionString;
		/// <summary>
		/// Shared out target for the connector calls; each check reads it right after the call that
		/// set it.
		/// </summary>
		private string _error;

		public ProfilerTests()
		{
			// A SQL login rather than Windows authentication, and the dialog test types this same
			// DataSource into its server box.
			_connectionString = new SqlConnectionStringBuilder { DataSource = "localhost," + _server.Port, UserID = "tester", Password = "secret" };
		}

		public void Dispose()
		{
			// xUnit makes a new instance for each test, so this stops the server that this test's
			// constructor started.
			_server.Stop();
		}

		[Fact]
		public void ConnectorInstallsMissingFunctionsAndReportsFailedConnections()
		{
			IServerConnector connector = ToolsFactory.Instance.CreateServerConnector();
			Assert.False(connector.TestDependencies(_connectionString.ConnectionString, out _error));
			Assert.Contains(ServerConnector.TraceRowsFunction, _error);
			Assert.True(connector.InstallDashboardPerformance(_connectionString.ConnectionString, out _error));
			Assert.True(connector.TestDependencies(_connectionString.ConnectionString, out _error));

			// With the server gone the check fails on connecting instead, and _error still gets
			// text.
			_server.Stop();
			Assert.False(connector.TestDependencies(_connectionString.ConnectionString, out _error));
			Assert.NotEmpty(_error);
		}

		[Fact]
		public void TraceGroupsClientStatementsUntilStopped()
		{
			ToolsFactory.Instance.CreateServerConnector().InstallDashboardPerformance(_connectionString.ConnectionString, out _error);
			var trace = new Trace(_connectionString);
			ServerNode server = null;
			// Keeps the first ServerNode reported; later Changed events leave it as it is.
			trace.QueryTree.Changed += (sender, e) => server = server ?? e.QueryTreeNode as ServerNode;
			trace.Start();
			// Three selects on the first connection plus one update on the second give 4
			// executions under one process.
			using (SqlConnection first = Open(), second = Open())
			{
				for (int id = 0; id < 3; id++)
					Run(first, Select, id);
				Run(second, "UPDATE orders SET state = 1 WHERE id = @id", 7);
				WaitFor(() => server != null && server.ExecutionCount == 4);
				trace.Stop();
				// Runs after Stop; the sleep and the unchanged count of 4 below check that it is
				// never recorded.
				Run(first, Select, 9);
			}

			Assert.Equal("localhost", server.Name);
			var process = (ProcessNode)server.Children.Cast<object>().Single();
			Assert.Equal(Process.GetCurrentProcess().Id.ToString(), process.ProcessId);
			// Connections 2, commands 2 (the select text and the update text, whatever the
			// parameter values), executions 3 + 1 = 4.
			Assert.Equal(new[] { 2, 2, 4 }, new[] { process.ConnectionCount, process.CommandCount, process.ExecutionCount });
			Assert.Equal(new[] { 1, 2, 2 }, new[] { server.ProcessCount, server.ConnectionCount, server.CommandCount });
			// Ids 0, 1 and 2 share one statement text, so all three selects land in one query node
			// named by that text.
			QueryNode select = process.Children.Cast<ConnectionNode>().SelectMany(c => c.Children.Cast<QueryNode>()).Single(q => q.Name == Select);
			// The execution count above can be reached before EndTime is set, so this waits for it
			// separately.
			WaitFor(() => select.EndTime != null);
			Assert.Equal(3, select.ExecutionCount);
			Assert.Equal(3, select.Children.Cast<QueryInstanceNode>().Count(i => i.ExecutionTime != null && i.CPU != null));
			Thread.Sleep(1500);
			Assert.Equal(4, server.ExecutionCount);
			using (SqlConnection connection = Open())
				Assert.Equal(0, Rows(connection, 0).Rows.Count);
		}

		[Fact]
		public void QueryNodePairsStartsWithCompletionsAndAveragesMicroseconds()
		{
			var tree = new QueryTree();
			var table = new DataTable();
			// Untyped columns hold strings, so ImportRow receives text such as "10" and formatted
			// dates rather than numbers.
			foreach (string column in new[] { "EventClass", "StartTime", "EndTime", "Duration", "Reads", "Writes", "CPU" })
				table.Columns.Add(column);
			var query = new QueryNode(tree, new ConnectionNode(tree, new ProcessNode(tree, new ServerNode(tree))));
			// A completion (class 10) with no start before it is not counted, and its 1, 1, 1
			// values leave no mark.
			query.ImportRow(table.Rows.Add(10, null, DateTime.Now, 5, 1, 1, 1));
			Assert.Equal(0, query.ExecutionCount);
			// Durations of 100 and 3,999,999,900 µs total 4,000,000,000, beyond Int32 range;
			// divided over 2 executions this gives 2,000,000,000 µs, or 2000 s.
			foreach (long duration in new[] { 100L, 4000000000L - 100 })
			{
				query.ImportRow(table.Rows.Add(11, DateTime.Now));
				query.ImportRow(table.Rows.Add(10, null, DateTime.Now, duration, 2, 4, 6));
			}

			Assert.Equal(2, query.ExecutionCount);
			Assert.Equal(TimeSpan.FromSeconds(2000), query.ExecutionTime);
			// Both pairs carry 2, 4 and 6, so these are the expected values.
			Assert.Equal(new int?[] { 2, 4, 6 }, new[] { query.Reads, query.Writes, query.CPU });
		}

		[Fact]
		public void ProcessDetailsComeFromTheServersHostOrEndInTheNodesMessages()
		{
			var tree = new QueryTree();
			// The name "localhost" makes the lookup use this machine's processes.
			var local = new ServerNode(tree) { Name = "localhost" };
			var process = new ProcessNode(tree, local) { ProcessId = Process.GetCurrentProcess().Id.ToString() };
			process.UpdateProcessInfo();
			Assert.Equal(Environment.MachineName + "\\" + Environment.UserName, process.UserName);
			Assert.True(process.ThreadCount > 1 && process.HandleCount > 0 && process.UserModeTime > TimeSpan.Zero);

			// An empty id gives no lookup, and the failure is written into Name instead of being
			// thrown.
			var unnamed = new ProcessNode(tree, local) { ProcessId = "" };
			unnamed.UpdateProcessInfo();
			Assert.Equal("Unable to get process info", unnamed.Name);
			// A host under the reserved .invalid domain never resolves, so the lookup fails with
			// an error message.
			var remote = new ProcessNode(tree, new ServerNode(tree) { Name = "db.invalid" }) { ProcessId = "1" };
			remote.UpdateProcessInfo();
			Assert.StartsWith("Error while getting process info: ", remote.Name);
		}

		[Fact]
		public void DialogClosesOnlyOnceConnectionAndFunctionsPass()
		{
			var properties = new DashboardPropertiesControl();
			Form dialog = Program.CreatePropertiesDialog(properties);
			// Show rather than ShowDialog, so the test keeps running and AnswerMessageBox sees the
			// message box as the only modal form.
			dialog.Show();
			var ok = (Button)dialog.AcceptButton;
			Find<CheckBox>(properties, "windowsAuthenticationCheckBox").Checked = true;
			Assert.False(Find<TextBox>(properties, "passwordTextBox").Enabled);
			Find<CheckBox>(properties, "windowsAuthenticationCheckBox").Checked = false;
			Find<TextBox>(properties, "userNameTextBox").Text = "tester";

			// The server name is still empty, so OK fails to connect.
			Assert.Equal("Connection failed", AnswerMessageBox(ok.PerformClick));
			Find<TextBox>(properties, "serverNameTextBox").Text = _connectionString.DataSource;
			Assert.Equal("tester", properties.ConnectionString.UserID);
			Assert.Equal("Warning", AnswerMessageBox(ok.PerformClick));
			Assert.Equal(DialogResult.OK, dialog.DialogResult);
			dialog.Close();
		}

		[Fact]
		public void DashboardShowsTheTraceAndItsWindowStopsIt()
		{
			ToolsFactory.Instance.CreateServerConnector().InstallDashboardPerformance(_connectionString.ConnectionString, out _error);
			Form window = Program.CreateDashboardWindow(new Trace(_connectionString));
			window.Show();
			var servers = Find<ObjectListView>(window, "serverListView");
			var processes = Find<ObjectListView>(window, "processDataListView");
			var queries = Find<TreeListView>(window, "queryListView");
			using (SqlConnection connection = Open())
			{
				Run(connection, Select, 1);
				WaitFor(() => servers.VirtualListSize == 1);
				// Each selection feeds the next list: the server gives its processes, and the
				// process gives its queries and has its details looked up.
				SelectRow(servers, 0);
				var process = (ProcessNode)SelectRow(processes, 0);
				WaitFor(() => process.ThreadCount != null);
				Assert.Equal(1, queries.VirtualListSize);
				Run(connection, Select, 2);
				queries.ToggleExpansion(SelectRow(queries, 0));
				// Expanding the first row adds a second row, the query node, which reaches 2
				// executions after the second run.
				WaitFor(() => queries.VirtualListSize == 2 && ((QueryNode)SelectRow(queries, 1)).ExecutionCount == 2);
			}
			var details = Find<TextEditorControl>(window, "detailsTextBox");
			// The query row was selected last, so the details box shows its statement.
			Assert.Equal(Select, details.Text);
			Assert.True(details.Document.ReadOnly);

			window.Close();
			// Closing the window stops the trace, and this empty read confirms it.
			using (SqlConnection connection = Open())
				Assert.Equal(0, Rows(connection, 0).Rows.Count);
		}

		private static object SelectRow(ObjectListView list, int index)
		{
			list.SelectedIndices.Clear();
			list.SelectedIndices.Add(index);
			return list.SelectedObject;
		}

		private SqlConnection Open()
		{
			var connection = new SqlConnection(_connectionString.ConnectionString);
			connection.Open();
			return connection;
		}

		private static void Run(SqlConnection connection, string statement, int id)
		{
			using (var command = new SqlCommand(statement, connection))
			{
				command.Parameters.AddWithValue("@id", id);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The rows that the first trace of a fresh stand-in holds after a sequence number.
		/// </summary>
		private static DataTable Rows(SqlConnection connection, long lastSequence)
		{
			var rows = new DataTable();
			using (var command = new SqlCommand("SELECT * FROM " + ServerConnector.TraceRowsFunction + "(@traceId, @lastSequence)", connection))
			{
				command.Parameters.AddWithValue("@traceId", 2);
				command.Parameters.AddWithValue("@lastSequence", lastSequence);
				new SqlDataAdapter(command).Fill(rows);
			}
			return rows;
		}

		private static T Find<T>(Control parent, string name) where T : Control
		{
			// Searches all nested controls; Single throws if no control or more than one control
			// has the name.
			return (T)parent.Controls.Find(name, true).Single();
		}

		/// <summary>
		/// Pumps the UI, which the trace's changes reach through BeginInvoke, until the condition
		/// holds.
		/// </summary>
		private static void WaitFor(Func<bool> condition)
		{
			var watch = Stopwatch.StartNew();
			while (!condition())
			{
				// Fails the test after 15 seconds instead of waiting forever.
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "Timed out.");
				Application.DoEvents();
				Thread.Sleep(50);
			}
		}

		/// <summary>
		/// Runs an action that shows a message box, answers it with OK and returns its caption.
		/// </summary>
		private static string AnswerMessageBox(Action action)
		{
			string caption = null;
			// A WinForms timer ticks on the UI thread, and those ticks keep coming inside the
			// message box's modal loop while action() blocks.
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
				// Ticks before a modal form opens just return and wait for the next one.
				if (box == null)
					return;
				// Stopped before answering, so no later modal form is answered too.
				timer.Stop();
				caption = box.Text;
				box.DialogResult = DialogResult.OK;
			};
			timer.Start();
			action();
			timer.Dispose();
			// Null if no modal form appeared before action returned.
			return caption;
		}
	}
}
