/*
 * Represents one client process id under a server. It splits that process's trace rows by SPID
 * into ConnectionNode children, creating each one the first time its SPID appears, and passes
 * connection, command and execution counts up to its ServerNode. Separately, UpdateProcessInfo
 * fills the descriptive properties by querying WMI on the machine named by the parent server for
 * the Win32_Process with this id. A failed lookup sets a flag that stops all later attempts, so an
 * unparsable id or a call that throws is tried only once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Management;
using System.Text.RegularExpressions;
using SqlServerTools.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public class ProcessNode : IQueryTreeNode
	{
		private QueryTree _queryTree;
		private ServerNode _server;
		/// <summary>
		/// Set when the id cannot be parsed or the WMI call throws, and never cleared, so every
		/// later UpdateProcessInfo call does nothing.
		/// </summary>
		private bool _unableUpdateInfo;
		/// <summary>
		/// Captures the quoted text after -ap in a command line; for example, -ap "DefaultAppPool"
		/// yields DefaultAppPool.
		/// </summary>
		private static readonly Regex ApplicationPoolRegex = new Regex("-ap \"([^\"]+)\"");

		Dictionary<string, ConnectionNode> _connections = new Dictionary<string, ConnectionNode>();

		public ProcessNode(QueryTree queryTree, ServerNode server)
		{
			_server = server;
			_queryTree = queryTree;
			queryTree.OnChange(this, QueryTreeChangedType.NodeAdded);
			server.IncreaseProcessCount();
		}

		public ServerNode ParentServer
		{
			get { return _server; }
		}

		public string ProcessId { get; set; }

		public string Name { get; set; }

		public int? HandleCount { get; set; }

		public TimeSpan? KernelModeTime { get; set; }

		public string OtherIO { get; set; }

		public int? PageFaults { get; set; }

		public string PageFileUsage { get; set; }

		public string VirtualMemory { get; set; }

		public string ReadIO { get; set; }

		public int? ThreadCount { get; set; }

		public TimeSpan? UserModeTime { get; set; }

		public string WriteIO { get; set; }

		public string UserName { get; set; }

		public int ConnectionCount { get; set; }

		public int CommandCount { get; set; }

		public int ExecutionCount { get; set; }

		public void UpdateProcessInfo()
		{
			try
			{
				if (_unableUpdateInfo)
					return;

				int processId;
				if (!int.TryParse(ProcessId, out processId))
				{
					Name = "Unable to get process info";
					_unableUpdateInfo = true;
					return;
				}

				// Connects to the cimv2 namespace of the machine named by the parent server's
				// Name, so that name must be set before this runs.
				var scope = new ManagementScope("\\\\" + ParentServer.Name + "\\root\\cimv2");
				scope.Connect();

				var objectQuery = new ObjectQuery("select * from win32_process where ProcessId = " + processId);

				using (var searcher = new ManagementObjectSearcher(scope, objectQuery))
				{
					using (ManagementObjectCollection processList = searcher.Get())
					{
						foreach (ManagementObject wmiObject in processList)
						{
							Name = Convert.ToString(wmiObject["Caption"]);
							HandleCount = Convert.ToInt32(wmiObject["HandleCount"]);
							// The raw counter value is taken as TimeSpan ticks without any
							// scaling.
							KernelModeTime = new TimeSpan(Convert.ToInt64(wmiObject["KernelModeTime"]));
							OtherIO = Convert.ToInt64(wmiObject["OtherTransferCount"]).ToFileSize();
							PageFaults = Convert.ToInt32(wmiObject["PageFaults"]);
							// WMI reports the page file usage in kilobytes.
							PageFileUsage = (Convert.ToInt64(wmiObject["PageFileUsage"]) * 1024).ToFileSize();
							VirtualMemory = Convert.ToInt64(wmiObject["VirtualSize"]).ToFileSize();
							ReadIO = Convert.ToInt64(wmiObject["ReadTransferCount"]).ToFileSize();
							ThreadCount = Convert.ToInt32(wmiObject["ThreadCount"]);
							UserModeTime = new TimeSpan(Convert.ToInt64(wmiObject["UserModeTime"]));
							WriteIO = Convert.ToInt64(wmiObject["WriteTransferCount"]).ToFileSize();
							// GetOwner fills the user, then the domain; if either stays null,
							// the format leaves that side empty.
							var ownerInfo = new object[2];
							wmiObject.InvokeMethod("GetOwner", ownerInfo);
							UserName = string.Format("{1}\\{0}", ownerInfo);

							// For IIS worker processes, the application pool name is appended to
							// the name.
							if (Name == "w3wp.exe")
							{
								Match match = ApplicationPoolRegex.Match(Convert.ToString(wmiObject["CommandLine"]));

								if (match.Success)
									Name += string.Format(" ({0})", match.Groups[1]);
							}
						}

						// When no process matches, the flag stays clear, so the next call queries
						// again.
						if (processList.Count == 0)
							Name = "Unable to get process info";
					}
				}
			}
			catch (Exception ex)
			{
				Name = "Error while getting process info: " + ex.Message;
				_unableUpdateInfo = true;
			}
		}

		public void ImportRow(DataRow traceRow)
		{
			string spid = Convert.ToString(traceRow[TraceField.SPID.ToString()]);

			// A new SPID gets a ConnectionNode whose constructor raises this process's and the
			// server's connection counts.
			if (!_connections.ContainsKey(spid))
			{
				var connectionNode = new ConnectionNode(_queryTree, this);

				connectionNode.SPID = spid;
				_connections.Add(spid, connectionNode);
			}

			_connections[spid].ImportRow(traceRow);
			_queryTree.OnChange(this, QueryTreeChangedType.NodeUpdated);
		}

		public bool HasChildren
		{
			get { return _connections.Count > 0; }
		}

		public IEnumerable Children
		{
			get { return _connections.Values; }
		}

		public void IncreaseExecutionCount()
		{
			ExecutionCount++;
			_server.IncreaseExecutionCount();
		}

		public void IncreaseCommandCount()
		{
			CommandCount++;
			_server.IncreaseCommandCount();
		}

		public void IncreaseConnectionCount()
		{
			ConnectionCount++;
			_server.IncreaseConnectionCount();
		}
	}
}
