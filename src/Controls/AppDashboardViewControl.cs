/*
 * A WinForms dashboard that shows a trace's query tree as three drill-down views: servers, the
 * selected server's processes, and the selected process's children as an expandable tree, with the
 * selected query's text in a read-only SQL editor. Tree changes raised on the trace's thread are
 * queued under a lock and applied on the UI thread in one batch. Selecting a server reloads the
 * process list and reads each process's details on pool threads; selecting a process reloads the
 * query tree. Trace must be set before any selection, because Children locks on its query tree.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelsaRia.SqlExpressProfiler.Logic;
using BrightIdeasSoftware;
using ICSharpCode.TextEditor;
using ICSharpCode.TextEditor.Document;

namespace BelsaRia.SqlExpressProfiler.Controls
{
	public class AppDashboardViewControl : UserControl, ITraceViewControl
	{
		private IContainer components;
		TextEditorControl detailsTextBox;
		Splitter splitter1;
		ObjectListView processDataListView;
		Splitter splitter2;
		TreeListView queryListView;
		SplitContainer splitContainer;
		OLVColumn queryColumn;
		OLVColumn executionTimeColumn;
		OLVColumn startTimeColumn;
		OLVColumn endTimeColumn;
		OLVColumn readsColumn;
		OLVColumn writesColumn;
		OLVColumn cpuColumn;
		private Trace _trace;
		private ObjectListView serverListView;
		/// <summary>
		/// True only while ApplyChanges runs, so the selection handlers ignore selection moves
		/// caused by adding or refreshing rows.
		/// </summary>
		private bool _refreshingNode = false;
		private OLVColumn processIdColumn;
		private OLVColumn serverNameColumn;
		private ImageList imageList;
		private OLVColumn processNameColumn;
		/// <summary>
		/// Pending nodes from the trace's thread; both queues are guarded by locking _nodesToAdd,
		/// and a node already queued is not queued twice.
		/// </summary>
		private readonly List<object> _nodesToRefresh = new List<object>();
		private readonly List<object> _nodesToAdd = new List<object>();
		private OLVColumn userColumn;
		private OLVColumn threadsColumn;
		private OLVColumn handlesColumn;
		private OLVColumn kernelTimeColumn;
		private OLVColumn userTimeColumn;
		private OLVColumn virtualMemoryColumn;
		private OLVColumn pageFileUsageColumn;
		private OLVColumn pageFaultsColumn;
		private OLVColumn readIOColumn;
		private OLVColumn writeIOColumn;
		private OLVColumn otherIOColumn;
		private OLVColumn processConnectionsColumn;
		private OLVColumn processCommandsColumn;
		private OLVColumn processExecutionsColumn;
		private OLVColumn executionsColumn;
		private OLVColumn processCountColumn;
		private OLVColumn serverConnCountColumn;
		private OLVColumn serverCommandCountColumn;
		private OLVColumn serverExecutionCountColumn;

		public AppDashboardViewControl()
		{
			InitializeComponent();

			detailsTextBox.Document.ReadOnly = true;
			detailsTextBox.SetHighlighting("SQL");
			// The tree pulls children lazily through Children, which copies them under the tree's
			// lock.
			queryListView.CanExpandGetter = node => ((IQueryTreeNode)node).HasChildren;
			queryListView.ChildrenGetter = node => Children((IQueryTreeNode)node);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(AppDashboardViewControl));
			this.detailsTextBox = new TextEditorControl();
			this.splitter1 = new System.Windows.Forms.Splitter();
			this.processDataListView = new ObjectListView();
			this.processIdColumn = new OLVColumn();
			this.processNameColumn = new OLVColumn();
			this.processConnectionsColumn = new OLVColumn();
			this.processCommandsColumn = new OLVColumn();
			this.processExecutionsColumn = new OLVColumn();
			this.userColumn = new OLVColumn();
			this.threadsColumn = new OLVColumn();
			this.handlesColumn = new OLVColumn();
			this.kernelTimeColumn = new OLVColumn();
			this.userTimeColumn = new OLVColumn();
			this.virtualMemoryColumn = new OLVColumn();
			this.pageFileUsageColumn = new OLVColumn();
			this.pageFaultsColumn = new OLVColumn();
			this.readIOColumn = new OLVColumn();
			this.writeIOColumn = new OLVColumn();
			this.otherIOColumn = new OLVColumn();
			this.imageList = new ImageList(this.components);
			this.splitter2 = new System.Windows.Forms.Splitter();
			this.queryListView = new TreeListView();
			this.queryColumn = new OLVColumn();
			this.executionsColumn = new OLVColumn();
			this.executionTimeColumn = new OLVColumn();
			this.startTimeColumn = new OLVColumn();
			this.endTimeColumn = new OLVColumn();
			this.readsColumn = new OLVColumn();
			this.writesColumn = new OLVColumn();
			this.cpuColumn = new OLVColumn();
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.serverListView = new ObjectListView();
			this.serverNameColumn = new OLVColumn();
			this.processCountColumn = new OLVColumn();
			this.serverConnCountColumn = new OLVColumn();
			this.serverCommandCountColumn = new OLVColumn();
			this.serverExecutionCountColumn = new OLVColumn();
			((System.ComponentModel.ISupportInitialize)(this.processDataListView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.queryListView)).BeginInit();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.Panel2.SuspendLayout();
			this.splitContainer.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.serverListView)).BeginInit();
			this.SuspendLayout();
			//
			// detailsTextBox
			//
			this.detailsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.detailsTextBox.IndentStyle = IndentStyle.None;
			this.detailsTextBox.IsReadOnly = false;
			this.detailsTextBox.Location = new System.Drawing.Point(0, 0);
			this.detailsTextBox.Name = "detailsTextBox";
			this.detailsTextBox.ShowVRuler = false;
			this.detailsTextBox.Size = new System.Drawing.Size(872, 105);
			this.detailsTextBox.TabIndex = 1;
			//
			// splitter1
			//
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter1.Location = new System.Drawing.Point(0, 86);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(872, 3);
			this.splitter1.TabIndex = 3;
			this.splitter1.TabStop = false;
			//
			// processDataListView
			//
			this.processDataListView.AllColumns.Add(this.processIdColumn);
			this.processDataListView.AllColumns.Add(this.processNameColumn);
			this.processDataListView.AllColumns.Add(this.processConnectionsColumn);
			this.processDataListView.AllColumns.Add(this.processCommandsColumn);
			this.processDataListView.AllColumns.Add(this.processExecutionsColumn);
			this.processDataListView.AllColumns.Add(this.userColumn);
			this.processDataListView.AllColumns.Add(this.threadsColumn);
			this.processDataListView.AllColumns.Add(this.handlesColumn);
			this.processDataListView.AllColumns.Add(this.kernelTimeColumn);
			this.processDataListView.AllColumns.Add(this.userTimeColumn);
			this.processDataListView.AllColumns.Add(this.virtualMemoryColumn);
			this.processDataListView.AllColumns.Add(this.pageFileUsageColumn);
			this.processDataListView.AllColumns.Add(this.pageFaultsColumn);
			this.processDataListView.AllColumns.Add(this.readIOColumn);
			this.processDataListView.AllColumns.Add(this.writeIOColumn);
			this.processDataListView.AllColumns.Add(this.otherIOColumn);
			this.processDataListView.CheckBoxes = false;
			this.processDataListView.Columns.AddRange(new ColumnHeader[] {
            this.processIdColumn,
            this.processNameColumn,
            this.processConnectionsColumn,
            this.processCommandsColumn,
            this.processExecutionsColumn,
            this.userColumn,
            this.threadsColumn,
            this.handlesColumn,
            this.kernelTimeColumn,
            this.userTimeColumn,
            this.virtualMemoryColumn,
            this.pageFileUsageColumn,
            this.pageFaultsColumn,
            this.readIOColumn,
            this.writeIOColumn,
            this.otherIOColumn});
			this.processDataListView.Dock = System.Windows.Forms.DockStyle.Top;
			this.processDataListView.EmptyListMsg = "Getting process list...";
			this.processDataListView.FullRowSelect = true;
			this.processDataListView.GridLines = true;
			this.processDataListView.HideSelection = false;
			this.processDataListView.Location = new System.Drawing.Point(0, 89);
			this.processDataListView.Name = "processDataListView";
			this.processDataListView.ShowGroups = false;
			this.processDataListView.Size = new System.Drawing.Size(872, 125);
			this.processDataListView.SmallImageList = this.imageList;
			this.processDataListView.TabIndex = 4;
			this.processDataListView.UseCompatibleStateImageBehavior = false;
			this.processDataListView.View = View.Details;
			this.processDataListView.SelectedIndexChanged += new EventHandler(processDataListView_SelectedIndexChanged);
			//
			// processIdColumn
			//
			this.processIdColumn.AspectName = "ProcessId";
			this.processIdColumn.HeaderImageKey = "(none)";
			this.processIdColumn.Hideable = false;
			this.processIdColumn.IsEditable = false;
			this.processIdColumn.IsTileViewColumn = true;
			this.processIdColumn.Text = "Process Id";
			this.processIdColumn.Width = 100;
			//
			// processNameColumn
			//
			this.processNameColumn.AspectName = "Name";
			this.processNameColumn.Text = "Process Name";
			this.processNameColumn.Width = 150;
			//
			// processConnectionsColumn
			//
			this.processConnectionsColumn.AspectName = "ConnectionCount";
			this.processConnectionsColumn.Text = "Connections";
			this.processConnectionsColumn.Width = 80;
			//
			// processCommandsColumn
			//
			this.processCommandsColumn.AspectName = "CommandCount";
			this.processCommandsColumn.Text = "Commands";
			this.processCommandsColumn.Width = 80;
			//
			// processExecutionsColumn
			//
			this.processExecutionsColumn.AspectName = "ExecutionCount";
			this.processExecutionsColumn.Text = "Executions";
			this.processExecutionsColumn.Width = 80;
			//
			// userColumn
			//
			this.userColumn.AspectName = "UserName";
			this.userColumn.Text = "User Name";
			this.userColumn.Width = 100;
			//
			// threadsColumn
			//
			this.threadsColumn.AspectName = "ThreadCount";
			this.threadsColumn.Text = "Threads";
			//
			// handlesColumn
			//
			this.handlesColumn.AspectName = "HandleCount";
			this.handlesColumn.Text = "Handles";
			//
			// kernelTimeColumn
			//
			this.kernelTimeColumn.AspectName = "KernelModeTime";
			this.kernelTimeColumn.Text = "Kernel Time";
			this.kernelTimeColumn.Width = 100;
			//
			// userTimeColumn
			//
			this.userTimeColumn.AspectName = "UserModeTime";
			this.userTimeColumn.Text = "User Time";
			this.userTimeColumn.Width = 100;
			//
			// virtualMemoryColumn
			//
			this.virtualMemoryColumn.AspectName = "VirtualMemory";
			this.virtualMemoryColumn.Text = "Virtual Memory";
			this.virtualMemoryColumn.Width = 100;
			//
			// pageFileUsageColumn
			//
			this.pageFileUsageColumn.AspectName = "PageFileUsage";
			this.pageFileUsageColumn.Text = "Page File Usage";
			this.pageFileUsageColumn.Width = 100;
			//
			// pageFaultsColumn
			//
			this.pageFaultsColumn.AspectName = "PageFaults";
			this.pageFaultsColumn.Text = "Page Faults";
			this.pageFaultsColumn.Width = 80;
			//
			// readIOColumn
			//
			this.readIOColumn.AspectName = "ReadIO";
			this.readIOColumn.Text = "Read IO";
			this.readIOColumn.Width = 80;
			//
			// writeIOColumn
			//
			this.writeIOColumn.AspectName = "WriteIO";
			this.writeIOColumn.Text = "Write IO";
			this.writeIOColumn.Width = 80;
			//
			// otherIOColumn
			//
			this.otherIOColumn.AspectName = "OtherIO";
			this.otherIOColumn.Text = "Other IO";
			this.otherIOColumn.Width = 80;
			//
			// imageList
			//
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "connection");
			this.imageList.Images.SetKeyName(1, "server");
			this.imageList.Images.SetKeyName(2, "process");
			//
			// splitter2
			//
			this.splitter2.Dock = System.Windows.Forms.DockStyle.Top;
			this.splitter2.Location = new System.Drawing.Point(0, 214);
			this.splitter2.Name = "splitter2";
			this.splitter2.Size = new System.Drawing.Size(872, 3);
			this.splitter2.TabIndex = 5;
			this.splitter2.TabStop = false;
			//
			// queryListView
			//
			this.queryListView.AllColumns.Add(this.queryColumn);
			this.queryListView.AllColumns.Add(this.executionsColumn);
			this.queryListView.AllColumns.Add(this.executionTimeColumn);
			this.queryListView.AllColumns.Add(this.startTimeColumn);
			this.queryListView.AllColumns.Add(this.endTimeColumn);
			this.queryListView.AllColumns.Add(this.readsColumn);
			this.queryListView.AllColumns.Add(this.writesColumn);
			this.queryListView.AllColumns.Add(this.cpuColumn);
			this.queryListView.CheckBoxes = false;
			this.queryListView.Columns.AddRange(new ColumnHeader[] {
            this.queryColumn,
            this.executionsColumn,
            this.executionTimeColumn,
            this.startTimeColumn,
            this.endTimeColumn,
            this.readsColumn,
            this.writesColumn,
            this.cpuColumn});
			this.queryListView.Dock = System.Windows.Forms.DockStyle.Fill;
			this.queryListView.FullRowSelect = true;
			this.queryListView.Location = new System.Drawing.Point(0, 0);
			this.queryListView.Name = "queryListView";
			this.queryListView.OwnerDraw = true;
			this.queryListView.ShowGroups = false;
			this.queryListView.Size = new System.Drawing.Size(872, 200);
			this.queryListView.TabIndex = 6;
			this.queryListView.UseCompatibleStateImageBehavior = false;
			this.queryListView.View = System.Windows.Forms.View.Details;
			this.queryListView.VirtualMode = true;
			this.queryListView.SelectedIndexChanged += new EventHandler(queryListView_SelectedIndexChanged);
			//
			// queryColumn
			//
			this.queryColumn.AspectName = "Name";
			this.queryColumn.FillsFreeSpace = true;
			this.queryColumn.Text = "Query";
			this.queryColumn.Width = 200;
			//
			// executionsColumn
			//
			this.executionsColumn.AspectName = "ExecutionCount";
			this.executionsColumn.Text = "Executions";
			this.executionsColumn.Width = 100;
			//
			// executionTimeColumn
			//
			this.executionTimeColumn.AspectName = "ExecutionTime";
			this.executionTimeColumn.Text = "Execution Time";
			this.executionTimeColumn.Width = 120;
			//
			// startTimeColumn
			//
			this.startTimeColumn.AspectName = "StartTime";
			this.startTimeColumn.Text = "Start Time";
			this.startTimeColumn.Width = 100;
			//
			// endTimeColumn
			//
			this.endTimeColumn.AspectName = "EndTime";
			this.endTimeColumn.Text = "End Time";
			this.endTimeColumn.Width = 100;
			//
			// readsColumn
			//
			this.readsColumn.AspectName = "Reads";
			this.readsColumn.Text = "Reads";
			this.readsColumn.Width = 100;
			//
			// writesColumn
			//
			this.writesColumn.AspectName = "Writes";
			this.writesColumn.Text = "Writes";
			this.writesColumn.Width = 100;
			//
			// cpuColumn
			//
			this.cpuColumn.AspectName = "CPU";
			this.cpuColumn.Text = "CPU";
			this.cpuColumn.Width = 100;
			//
			// splitContainer
			//
			this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer.Location = new System.Drawing.Point(0, 217);
			this.splitContainer.Name = "splitContainer";
			this.splitContainer.Orientation = Orientation.Horizontal;
			this.splitContainer.Panel1.Controls.Add(this.queryListView);
			this.splitContainer.Panel2.Controls.Add(this.detailsTextBox);
			this.splitContainer.Size = new System.Drawing.Size(872, 309);
			this.splitContainer.SplitterDistance = 200;
			this.splitContainer.TabIndex = 7;
			//
			// serverListView
			//
			this.serverListView.AllColumns.Add(this.serverNameColumn);
			this.serverListView.AllColumns.Add(this.processCountColumn);
			this.serverListView.AllColumns.Add(this.serverConnCountColumn);
			this.serverListView.AllColumns.Add(this.serverCommandCountColumn);
			this.serverListView.AllColumns.Add(this.serverExecutionCountColumn);
			this.serverListView.Columns.AddRange(new ColumnHeader[] {
            this.serverNameColumn,
            this.processCountColumn,
            this.serverConnCountColumn,
            this.serverCommandCountColumn,
            this.serverExecutionCountColumn});
			this.serverListView.Dock = System.Windows.Forms.DockStyle.Top;
			this.serverListView.EmptyListMsg = "Getting server list...";
			this.serverListView.FullRowSelect = true;
			this.serverListView.GridLines = true;
			this.serverListView.HideSelection = false;
			this.serverListView.Location = new System.Drawing.Point(0, 0);
			this.serverListView.MultiSelect = false;
			this.serverListView.Name = "serverListView";
			this.serverListView.ShowGroups = false;
			this.serverListView.Size = new System.Drawing.Size(872, 86);
			this.serverListView.SmallImageList = this.imageList;
			this.serverListView.TabIndex = 8;
			this.serverListView.UseCompatibleStateImageBehavior = false;
			this.serverListView.View = System.Windows.Forms.View.Details;
			this.serverListView.SelectedIndexChanged += new EventHandler(serverListView_SelectedIndexChanged);
			//
			// serverNameColumn
			//
			this.serverNameColumn.AspectName = "Name";
			this.serverNameColumn.Groupable = false;
			this.serverNameColumn.Hideable = false;
			this.serverNameColumn.IsEditable = false;
			this.serverNameColumn.IsTileViewColumn = true;
			this.serverNameColumn.Text = "Server";
			this.serverNameColumn.Width = 250;
			//
			// processCountColumn
			//
			this.processCountColumn.AspectName = "ProcessCount";
			this.processCountColumn.Text = "Processes";
			this.processCountColumn.Width = 100;
			//
			// serverConnCountColumn
			//
			this.serverConnCountColumn.AspectName = "ConnectionCount";
			this.serverConnCountColumn.Text = "Connections";
			this.serverConnCountColumn.Width = 100;
			//
			// serverCommandCountColumn
			//
			this.serverCommandCountColumn.AspectName = "CommandCount";
			this.serverCommandCountColumn.Text = "Commands";
			this.serverCommandCountColumn.Width = 100;
			//
			// serverExecutionCountColumn
			//
			this.serverExecutionCountColumn.AspectName = "ExecutionCount";
			this.serverExecutionCountColumn.Text = "Executions";
			this.serverExecutionCountColumn.Width = 100;
			//
			// AppDashboardViewControl
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer);
			this.Controls.Add(this.splitter2);
			this.Controls.Add(this.processDataListView);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.serverListView);
			this.Name = "AppDashboardViewControl";
			this.Size = new System.Drawing.Size(872, 526);
			((System.ComponentModel.ISupportInitialize)(this.processDataListView)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.queryListView)).EndInit();
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.Panel2.ResumeLayout(false);
			this.splitContainer.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.serverListView)).EndInit();
			this.ResumeLayout(false);

		}

		#endregion

		public Trace Trace
		{
			get { return _trace; }
			set
			{
				_trace = value;
				// Subscribes so changes raised by the trace are queued for the UI thread.
				_trace.QueryTree.Changed += QueryTree_Changed;
			}
		}

		/// <summary>
		/// The current selections decide which added processes and connections ApplyChanges shows;
		/// each is null until a row is selected.
		/// </summary>
		private ServerNode SelectedServer { get; set; }

		private ProcessNode SelectedProcess { get; set; }

		/// <summary>
		/// Raised on the trace's thread. Only the change that finds both queues empty asks the UI
		/// thread to apply them, so a burst of rows costs one call.
		/// </summary>
		private void QueryTree_Changed(object sender, QueryTreeChangedEventArgs e)
		{
			lock (_nodesToAdd)
			{
				// Non-empty queues mean an ApplyChanges call is already posted and will pick this
				// node up. For example, if three rows arrive before the UI runs, the first sees 0
				// and posts, and the next two see 1 and 2 and only enqueue.
				bool applyPending = _nodesToAdd.Count + _nodesToRefresh.Count > 0;
				List<object> nodes = e.ChangedType == QueryTreeChangedType.NodeAdded ? _nodesToAdd : _nodesToRefresh;
				if (!nodes.Contains(e.QueryTreeNode))
					nodes.Add(e.QueryTreeNode);
				if (!applyPending)
					BeginInvoke(new MethodInvoker(ApplyChanges));
			}
		}

		private void ApplyChanges()
		{
			object[] added, refreshed;
			lock (_nodesToAdd)
			{
				// The queues are emptied under the lock, and the view work then runs without it; a
				// change arriving after the clear finds them empty and posts a new call.
				added = _nodesToAdd.ToArray();
				refreshed = _nodesToRefresh.ToArray();
				_nodesToAdd.Clear();
				_nodesToRefresh.Clear();
			}
			// Row changes may move the selection, which must not reload the lists below.
			_refreshingNode = true;
			foreach (object node in added)
			{
				// New servers are always shown. Processes and connections are shown only under the
				// current selection; other nodes appear later, when their parent is selected and
				// Children reads them.
				if (node is ServerNode)
					serverListView.AddObject(node);
				else if (node is ProcessNode && ((ProcessNode)node).ParentServer == SelectedServer)
					processDataListView.AddObject(node);
				else if (node is ConnectionNode && ((ConnectionNode)node).ParentProcess == SelectedProcess)
					queryListView.AddObject(node);
			}
			foreach (object node in refreshed)
			{
				// A refreshed node may sit in any of the three views, so each view is asked to
				// refresh it.
				serverListView.RefreshObject(node);
				processDataListView.RefreshObject(node);
				queryListView.RefreshObject(node);
				// A refreshed process of the selected server also has its details read again.
				if (node is ProcessNode && ((ProcessNode)node).ParentServer == SelectedServer)
					UpdateProcessInfo((ProcessNode)node);
			}
			_refreshingNode = false;
		}

		/// <summary>
		/// WMI may answer slowly, so the details are read on a pool thread.
		/// </summary>
		private void UpdateProcessInfo(ProcessNode process)
		{
			ThreadPool.QueueUserWorkItem(state =>
			{
				process.UpdateProcessInfo();
				// RefreshObject is posted back to the UI thread, since the view may only be
				// touched there.
				BeginInvoke(new MethodInvoker(() => processDataListView.RefreshObject(process)));
			});
		}

		/// <summary>
		/// The trace's thread adds children while the views read them, so they are copied under
		/// the tree's lock.
		/// </summary>
		private IEnumerable Children(IQueryTreeNode node)
		{
			lock (_trace.QueryTree)
				return node == null ? new List<object>() : node.Children.Cast<object>().ToList();
		}

		private void queryListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			object node = queryListView.SelectedObject;
			// Only query and query instance nodes have text to show; any other selection clears
			// the editor.
			detailsTextBox.Text = node is QueryNode ? ((QueryNode)node).Name : node is QueryInstanceNode ? ((QueryInstanceNode)node).Name : "";
		}

		private void serverListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_refreshingNode)
				return;
			SelectedServer = (ServerNode)serverListView.SelectedObject;
			// One copy of the children is both shown and walked to start the detail reads; with no
			// selection it is empty.
			IEnumerable processes = Children(SelectedServer);
			processDataListView.SetObjects(processes);
			foreach (ProcessNode process in processes)
				UpdateProcessInfo(process);
		}

		private void processDataListView_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_refreshingNode)
				return;
			SelectedProcess = (ProcessNode)processDataListView.SelectedObject;
			// With no selected process the tree is given an empty list of roots.
			queryListView.Roots = Children(SelectedProcess);
		}
	}
}
