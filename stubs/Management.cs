// Stands in for WMI (System.Management), which Mono leaves unimplemented: Win32_Process of this
// machine, read from /proc, with only the members that the profiler calls. It lives in an
// assembly of another name because Mono maps the name System.Management to its own.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementScope
	{
		private readonly string _path;

		public ManagementScope(string path)
		{
			_path = path;
		}

		/// <summary>
		/// Only this machine can be reached; any other host fails as an unreachable one does.
		/// </summary>
		public void Connect()
		{
			string host = _path.TrimStart('\\').Split('\\')[0];
			if (!new[] { ".", "localhost", "127.0.0.1", Environment.MachineName, Dns.GetHostName() }.Contains(host, StringComparer.OrdinalIgnoreCase))
				throw new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
		}
	}

	public class ObjectQuery
	{
		public ObjectQuery(string queryString)
		{
			QueryString = queryString;
		}

		public string QueryString { get; private set; }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		private readonly ObjectQuery _query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			_query = query;
		}

		public ManagementObjectCollection Get()
		{
			Match match = Regex.Match(_query.QueryString, @"^select \* from win32_process where ProcessId = (\d+)$", RegexOptions.IgnoreCase);
			if (!match.Success)
				throw new NotSupportedException("Only a Win32_Process lookup by ProcessId is implemented.");
			string process = "/proc/" + match.Groups[1].Value;
			return new ManagementObjectCollection(Directory.Exists(process) ? new[] { new ManagementObject(process) } : new ManagementObject[0]);
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly ManagementObject[] _objects;

		internal ManagementObjectCollection(ManagementObject[] objects)
		{
			_objects = objects;
		}

		public int Count
		{
			get { return _objects.Length; }
		}

		public IEnumerator GetEnumerator()
		{
			return _objects.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// One process, read when found. Times are in 100-ns units and PageFileUsage in kilobytes,
	/// as Win32_Process gives them.
	/// </summary>
	public class ManagementObject
	{
		// The kernel counts process times in ticks of 1/100 s.
		private const long TimeUnitsPerTick = 100000;
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
		private readonly string _owner;

		internal ManagementObject(string process)
		{
			string stat = File.ReadAllText(process + "/stat");
			// The fields after the command name, which may hold spaces, start with field 3.
			string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
			Dictionary<string, string> status = Values(process + "/status");
			Dictionary<string, string> io = Values(process + "/io");

			_properties["Caption"] = File.ReadAllText(process + "/comm").Trim();
			_properties["CommandLine"] = File.ReadAllText(process + "/cmdline").Replace('\0', ' ').Trim();
			_properties["HandleCount"] = Directory.GetFileSystemEntries(process + "/fd").Length;
			_properties["ThreadCount"] = status["Threads"];
			_properties["PageFaults"] = long.Parse(fields[7]) + long.Parse(fields[9]);
			_properties["UserModeTime"] = long.Parse(fields[11]) * TimeUnitsPerTick;
			_properties["KernelModeTime"] = long.Parse(fields[12]) * TimeUnitsPerTick;
			_properties["VirtualSize"] = fields[20];
			_properties["PageFileUsage"] = status["VmData"].Split(' ')[0];
			_properties["ReadTransferCount"] = io["rchar"];
			_properties["WriteTransferCount"] = io["wchar"];
			// Linux counts no transfers besides reads and writes.
			_properties["OtherTransferCount"] = 0;
			string uid = status["Uid"].Split('\t')[0];
			_owner = File.ReadLines("/etc/passwd").Select(l => l.Split(':')).Where(f => f[2] == uid).Select(f => f[0]).FirstOrDefault() ?? uid;
		}

		public object this[string propertyName]
		{
			get { return _properties[propertyName]; }
		}

		/// <summary>
		/// GetOwner fills the user, then the domain, and returns 0 for success.
		/// </summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			if (methodName != "GetOwner")
				throw new NotSupportedException(methodName + " is not implemented.");
			args[0] = _owner;
			args[1] = Environment.MachineName;
			return 0;
		}

		private static Dictionary<string, string> Values(string file)
		{
			return File.ReadLines(file).Select(l => l.Split(new[] { ':' }, 2)).ToDictionary(f => f[0], f => f[1].Trim());
		}
	}
}
