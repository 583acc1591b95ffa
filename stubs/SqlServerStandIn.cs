// Stands in for SQL Server, which does not run on these machines: a TDS listener on 127.0.0.1 for
// Mono's SqlClient. It keeps in memory the server-side traces and the catalogue objects that the
// profiler asks for, records every RPC request into the running traces that subscribed to it,
// and answers statements it does not implement with an empty result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
	public class SqlServerStandIn
	{
		// The trace columns that fn_trace_gettable returns here, by SQL Server's column ids.
		private static readonly Column[] TraceColumns =
		{
			new Column(27, "EventClass", Column.Int), new Column(51, "EventSequence", Column.BigInt),
			new Column(1, "TextData", Column.NVarChar), new Column(9, "ClientProcessID", Column.Int),
			new Column(11, "LoginName", Column.NVarChar), new Column(12, "SPID", Column.Int),
			new Column(13, "Duration", Column.BigInt), new Column(14, "StartTime", Column.DateTime),
			new Column(15, "EndTime", Column.DateTime), new Column(16, "Reads", Column.BigInt),
			new Column(17, "Writes", Column.BigInt), new Column(18, "CPU", Column.Int),
		};
		private const RegexOptions Sql = RegexOptions.IgnoreCase | RegexOptions.Singleline;

		private readonly TcpListener _listener;
		private readonly List<TcpClient> _clients = new List<TcpClient>();
		private readonly Dictionary<string, int> _objects = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<int, ServerTrace> _traces = new Dictionary<int, ServerTrace>();
		private int _nextSpid = 51;
		private int _nextTraceId = 2;

		public static void Main(string[] args)
		{
			var server = new SqlServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 1433);
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>
		/// Port 0 takes a free port, which Port then tells.
		/// </summary>
		public SqlServerStandIn(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Also drops open connections, so pooled client connections fail as with a stopped server.
		/// </summary>
		public void Stop()
		{
			_listener.Stop();
			lock (_clients)
				_clients.ForEach(c => c.Close());
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					var client = _listener.AcceptTcpClient();
					lock (_clients)
						_clients.Add(client);
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient client)
		{
			var session = new Session { Stream = client.GetStream(), Spid = Interlocked.Increment(ref _nextSpid) };
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(session.Stream, out type)) != null)
				{
					var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
					var output = new TokenWriter();
					try
					{
						if (type == 0x12)
							output.PreLoginResponse();
						else if (type == 0x10)
							Login(session, client, reader, output);
						else if (type == 0x01)
						{
							SkipAllHeaders(reader);
							var work = new Work();
							lock (_traces)
								Statement(session, Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), new Dictionary<string, object>(), output, work);
							output.Done(0xFD, work.Error ? 2 : 0, 0);
						}
						else if (type == 0x03)
							Rpc(session, reader, output);
						else
							output.Done(0xFD, 0x20, 0);
					}
					catch (Exception ex) when (!(ex is IOException))
					{
						// A request the stand-in cannot read fails alone, as a server error.
						output = new TokenWriter();
						output.Error(50000, ex.Message);
						output.Done(0xFD, 2, 0);
					}
					output.Send(session.Stream, session.Spid);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
			{
			}
			finally
			{
				client.Close();
				lock (_clients)
					_clients.Remove(client);
			}
		}

		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			var message = new MemoryStream();
			type = 0;
			while (true)
			{
				byte[] header = ReadExactly(stream, 8);
				if (header == null)
					return null;
				type = header[0];
				byte[] payload = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
				if (payload == null)
					return null;
				message.Write(payload, 0, payload.Length);
				if ((header[1] & 1) != 0)
					return message.ToArray();
			}
		}

		private static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) <= 0)
					return null;
			return buffer;
		}

		/// <summary>
		/// Any login is accepted; its user name and client process id are kept for the trace.
		/// </summary>
		private static void Login(Session session, TcpClient client, BinaryReader reader, TokenWriter output)
		{
			byte[] login = ((MemoryStream)reader.BaseStream).ToArray();
			uint tdsVersion = BitConverter.ToUInt32(login, 4);
			session.ClientProcessId = PeerProcessId(client) ?? BitConverter.ToInt32(login, 16);
			session.LoginName = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), BitConverter.ToUInt16(login, 42) * 2);
			output.LoginAck(tdsVersion);
			output.Done(0xFD, 0, 0);
		}

		/// <summary>
		/// Mono's SqlClient sends a random number as its process id, so the id is taken from the
		/// process on this machine that holds the other end of the connection, where one does.
		/// </summary>
		private static int? PeerProcessId(TcpClient client)
		{
			string clientPort = ":" + ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString("X4");
			string serverPort = ":" + ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString("X4");
			string socket = File.ReadLines("/proc/net/tcp").Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
				.Where(f => f[1].EndsWith(clientPort) && f[2].EndsWith(serverPort)).Select(f => "socket:[" + f[9] + "]").FirstOrDefault();
			var target = new byte[64];
			foreach (string process in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
			{
				try
				{
					if (Directory.GetFiles(process + "/fd").Any(fd => Encoding.ASCII.GetString(target, 0, Math.Max(0, ReadLink(fd, target, target.Length))) == socket))
						return int.Parse(Path.GetFileName(process));
				}
				catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
				{
					// The process ended or is not ours to look at.
				}
			}
			return null;
		}

		[DllImport("libc", EntryPoint = "readlink")]
		private static extern int ReadLink(string path, byte[] buffer, int size);

		private static void SkipAllHeaders(BinaryReader reader)
		{
			reader.BaseStream.Position = reader.ReadUInt32();
		}

		private void Rpc(Session session, BinaryReader reader, TokenWriter output)
		{
			SkipAllHeaders(reader);
			int nameLength = reader.ReadUInt16();
			string name = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "") : new string(reader.ReadChars(nameLength));
			reader.ReadUInt16();
			var args = new List<KeyValuePair<string, object>>();
			while (reader.BaseStream.Position < reader.BaseStream.Length)
				args.Add(ReadParameter(reader));

			string text = name == "sp_executesql" ? Convert.ToString(args[0].Value) : "exec " + name;
			DateTime start = DateTime.Now;
			Record(session, 11, text, start, null);
			var work = new Work();
			var watch = System.Diagnostics.Stopwatch.StartNew();
			int status = Execute(session, name, args, output, work);
			watch.Stop();
			output.ReturnStatus(status);
			if (work.TraceId != 0)
				output.ReturnValue(args[0].Key, work.TraceId);
			output.Done(0xFE, work.Error ? 2 : 0, 0);
			work.Duration = watch.Elapsed.Ticks / 10;
			// CPU is the wall-clock time of the call, where SQL Server reports the processor time
			// the request used.
			work.Cpu = (int)watch.ElapsedMilliseconds;
			Record(session, 10, text, start, work);
		}

		private static KeyValuePair<string, object> ReadParameter(BinaryReader reader)
		{
			string name = new string(reader.ReadChars(reader.ReadByte()));
			reader.ReadByte();
			byte type = reader.ReadByte();
			object value;
			if (type == 0x26 || type == 0x68 || type == 0x6F || type == 0x6D)
			{
				reader.ReadByte();
				byte length = reader.ReadByte();
				byte[] data = reader.ReadBytes(length);
				if (length == 0)
					value = null;
				else if (type == 0x6F)
					value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0);
				else if (type == 0x6D)
					value = length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
				else
					value = length == 8 ? BitConverter.ToInt64(data, 0) : length == 4 ? BitConverter.ToInt32(data, 0) : length == 2 ? BitConverter.ToInt16(data, 0) : (long)data[0];
			}
			else if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
			{
				int maxLength = reader.ReadUInt16();
				reader.ReadBytes(5);
				Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252);
				if (maxLength == 0xFFFF)
					value = ReadPartiallyLengthPrefixed(reader, encoding);
				else
				{
					int length = reader.ReadUInt16();
					value = length == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(length));
				}
			}
			else
				throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not implemented.");
			return new KeyValuePair<string, object>(name, value);
		}

		private static string ReadPartiallyLengthPrefixed(BinaryReader reader, Encoding encoding)
		{
			if (reader.ReadUInt64() == ulong.MaxValue)
				return null;
			var data = new MemoryStream();
			for (int chunk; (chunk = reader.ReadInt32()) > 0; )
				data.Write(reader.ReadBytes(chunk), 0, chunk);
			return encoding.GetString(data.ToArray());
		}

		/// <summary>
		/// Runs a procedure call and returns its return code, 0 on success as SQL Server does.
		/// </summary>
		private int Execute(Session session, string name, List<KeyValuePair<string, object>> args, TokenWriter output, Work work)
		{
			Func<int, int> arg = i => Convert.ToInt32(args[i].Value);
			lock (_traces)
			{
				ServerTrace trace = null;
				if (name.StartsWith("sp_trace_", StringComparison.OrdinalIgnoreCase) && name != "sp_trace_create"
					&& !_traces.TryGetValue(arg(0), out trace))
					return 9;
				switch (name.ToLowerInvariant())
				{
					case "sp_executesql":
						var parameters = args.Skip(2).ToDictionary(a => a.Key.TrimStart('@'), a => a.Value, StringComparer.OrdinalIgnoreCase);
						Statement(session, Convert.ToString(args[0].Value), parameters, output, work);
						return 0;
					// The options and file path are ignored and nothing is written to disk, unlike
					// SQL Server, which creates the trace file and fails the call when it cannot.
					case "sp_trace_create":
						work.TraceId = _nextTraceId++;
						_traces.Add(work.TraceId, new ServerTrace());
						work.Writes++;
						return 0;
					// Events are changed even while the trace runs, unlike SQL Server, which
					// accepts sp_trace_setevent only on a stopped trace.
					case "sp_trace_setevent":
						if (Convert.ToBoolean(args[3].Value))
							trace.Subscribed.Add(arg(1) << 8 | arg(2));
						else
							trace.Subscribed.Remove(arg(1) << 8 | arg(2));
						work.Writes++;
						return 0;
					// The logical operator is not kept, and Record takes every comparison other
					// than 0 as not equal, unlike SQL Server, which also offers greater, less and
					// LIKE comparisons and can join filters with OR.
					case "sp_trace_setfilter":
						trace.Filters.Add(Tuple.Create(arg(1), arg(3), args[4].Value));
						work.Writes++;
						return 0;
					case "sp_trace_setstatus":
						// 0 stops, 1 starts, 2 closes and deletes the definition.
						trace.Running = arg(1) == 1;
						if (arg(1) == 2)
							_traces.Remove(arg(0));
						work.Writes++;
						return 0;
					// Any other procedure does nothing and returns 0, whereas SQL Server fails a
					// call to a procedure that does not exist.
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// Statements are matched by form; the dashboard's functions answer only once installed.
		/// </summary>
		private void Statement(Session session, string text, Dictionary<string, object> parameters, TokenWriter output, Work work)
		{
			Match match;
			if (Regex.IsMatch(text, @"^\s*SELECT\s+@@SPID\s*;?\s*$", Sql))
				output.Result(new[] { new Column(0, "", Column.Int) }, new[] { new object[] { session.Spid } }, work);
			else if ((match = Regex.Match(text, @"^\s*SELECT\s+OBJECT_ID\(\s*@(\w+)\s*\)\s*;?\s*$", Sql)).Success)
			{
				int id;
				_objects.TryGetValue(Convert.ToString(parameters[match.Groups[1].Value]), out id);
				output.Result(new[] { new Column(0, "", Column.Int) }, new[] { new object[] { id == 0 ? (object)null : id } }, work);
			}
			else if ((match = Regex.Match(text, @"^\s*CREATE\s+FUNCTION\s+([\w.]+)", Sql)).Success)
			{
				if (_objects.ContainsKey(match.Groups[1].Value))
				{
					work.Error = true;
					output.Error(2714, "There is already an object named '" + match.Groups[1].Value + "' in the database.");
					return;
				}
				// Only the name is kept; the function's body is never run, and its answers come
				// from InstalledFunction.
				_objects.Add(match.Groups[1].Value, 1000 + _objects.Count);
				work.Writes++;
			}
			else if ((match = Regex.Match(text, @"\bdbo\.(ProfilerTraceFolder|ProfilerTraceRows)\((?:\s*@(\w+)\s*,\s*@(\w+)\s*)?\)", Sql)).Success)
				InstalledFunction(match, parameters, output, work);
		}

		private void InstalledFunction(Match match, Dictionary<string, object> parameters, TokenWriter output, Work work)
		{
			string name = "dbo." + match.Groups[1].Value;
			if (!_objects.ContainsKey(name))
			{
				work.Error = true;
				output.Error(208, "Invalid object name '" + name + "'.");
				return;
			}
			if (match.Groups[2].Success)
			{
				ServerTrace trace;
				long lastSequence = Convert.ToInt64(parameters[match.Groups[3].Value]);
				_traces.TryGetValue(Convert.ToInt32(parameters[match.Groups[2].Value]), out trace);
				// Rows come straight from memory as soon as they are recorded, while SQL Server
				// reads them from the trace file.
				var rows = trace == null ? new List<object[]>() : trace.Rows.Where(r => (long)r[1] > lastSequence).ToList();
				output.Result(TraceColumns, rows, work);
			}
			else
				output.Result(new[] { new Column(0, "", Column.NVarChar) }, new[] { new object[] { Path.GetTempPath() } }, work);
		}

		/// <summary>
		/// Adds an event to every running trace subscribed to it whose filters it passes. A start
		/// event has no completion columns, so those stay null as in SQL Server.
		/// </summary>
		private void Record(Session session, int eventClass, string text, DateTime start, Work completed)
		{
			var values = new Dictionary<int, object>
			{
				{ 1, text }, { 9, session.ClientProcessId }, { 11, session.LoginName }, { 12, session.Spid }, { 14, start },
			};
			if (completed != null)
			{
				values[13] = completed.Duration;
				values[15] = start.AddTicks(completed.Duration * 10);
				values[16] = completed.Reads;
				values[17] = completed.Writes;
				values[18] = completed.Cpu;
			}
			lock (_traces)
			{
				foreach (var trace in _traces.Values.Where(t => t.Running && t.Subscribed.Any(s => s >> 8 == eventClass)))
				{
					// Comparison 0 is equal and 1 is not equal; the filters are joined with AND.
					if (trace.Filters.Any(f => Equals(Convert.ToString(values[f.Item1]), Convert.ToString(f.Item3)) != (f.Item2 == 0)))
						continue;
					trace.Rows.Add(TraceColumns.Select(c => c.Id == 27 ? eventClass : c.Id == 51 ? (object)(long)(trace.Rows.Count + 1)
						: trace.Subscribed.Contains(eventClass << 8 | c.Id) && values.ContainsKey(c.Id) ? values[c.Id] : null).ToArray());
				}
			}
		}

		private class Session
		{
			public Stream Stream;
			public int Spid;
			public int ClientProcessId;
			public string LoginName;
		}

		private class ServerTrace
		{
			public bool Running;
			public readonly HashSet<int> Subscribed = new HashSet<int>();
			public readonly List<Tuple<int, int, object>> Filters = new List<Tuple<int, int, object>>();
			public readonly List<object[]> Rows = new List<object[]>();
		}

		/// <summary>
		/// What one request did: rows it read and objects it wrote, for the trace's columns.
		/// </summary>
		private class Work
		{
			public long Reads;
			public long Writes;
			public long Duration;
			public int Cpu;
			public int TraceId;
			public bool Error;
		}

		private class Column
		{
			public const byte Int = 0x26, BigInt = 0x7F, DateTime = 0x6F, NVarChar = 0xE7;
			public readonly int Id;
			public readonly string Name;
			public readonly byte Type;

			public Column(int id, string name, byte type)
			{
				Id = id;
				Name = name;
				Type = type;
			}
		}

		/// <summary>
		/// Writes the response tokens of one message, little-endian as TDS wants them.
		/// </summary>
		private class TokenWriter
		{
			private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
			private readonly MemoryStream _data = new MemoryStream();
			private readonly BinaryWriter _writer;

			public TokenWriter()
			{
				_writer = new BinaryWriter(_data, Encoding.Unicode);
			}

			/// <summary>
			/// Version 11.0, and no encryption, so the login follows in plain TDS.
			/// </summary>
			public void PreLoginResponse()
			{
				_writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
			}

			public void LoginAck(uint tdsVersion)
			{
				EnvironmentChange(1, "master");
				EnvironmentChange(2, "us_english");
				_writer.Write((byte)0xE3);
				_writer.Write((ushort)(3 + Collation.Length));
				_writer.Write(new byte[] { 7, (byte)Collation.Length });
				_writer.Write(Collation);
				_writer.Write((byte)0);
				EnvironmentChange(4, "4096");
				string program = "SQL Server stand-in";
				_writer.Write((byte)0xAD);
				_writer.Write((ushort)(10 + program.Length * 2));
				_writer.Write((byte)1);
				_writer.Write(BitConverter.GetBytes(tdsVersion).Reverse().ToArray());
				BVarChar(program);
				_writer.Write(new byte[] { 11, 0, 0, 0 });
			}

			private void EnvironmentChange(byte type, string value)
			{
				_writer.Write((byte)0xE3);
				_writer.Write((ushort)(3 + value.Length * 2));
				_writer.Write(type);
				BVarChar(value);
				_writer.Write((byte)0);
			}

			private void BVarChar(string value)
			{
				_writer.Write((byte)value.Length);
				_writer.Write(value.ToCharArray());
			}

			public void Error(int number, string message)
			{
				_writer.Write((byte)0xAA);
				_writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
				_writer.Write(number);
				_writer.Write((byte)1);
				_writer.Write((byte)16);
				_writer.Write((ushort)message.Length);
				_writer.Write(message.ToCharArray());
				_writer.Write((byte)0);
				_writer.Write((byte)0);
				_writer.Write(1);
			}

			public void Result(Column[] columns, IList<object[]> rows, Work work)
			{
				_writer.Write((byte)0x81);
				_writer.Write((ushort)columns.Length);
				foreach (var column in columns)
				{
					_writer.Write(0);
					_writer.Write((ushort)1);
					TypeInfo(column.Type);
					BVarChar(column.Name);
				}
				foreach (var row in rows)
				{
					_writer.Write((byte)0xD1);
					for (int i = 0; i < columns.Length; i++)
						Value(columns[i].Type, row[i]);
				}
				// Reads counts result rows and Writes counts the changes made in Execute and
				// Statement, whereas SQL Server's trace counts page reads and writes.
				work.Reads += rows.Count;
				Done(0xFF, 0x10, rows.Count);
			}

			private void TypeInfo(byte type)
			{
				_writer.Write(type == Column.BigInt ? Column.Int : type);
				if (type == Column.NVarChar)
				{
					_writer.Write((ushort)0xFFFF);
					_writer.Write(Collation);
				}
				else
					_writer.Write((byte)(type == Column.Int ? 4 : 8));
			}

			private void Value(byte type, object value)
			{
				if (type == Column.NVarChar)
				{
					if (value == null)
					{
						_writer.Write(ulong.MaxValue);
						return;
					}
					byte[] text = Encoding.Unicode.GetBytes((string)value);
					_writer.Write((ulong)text.Length);
					if (text.Length > 0)
					{
						_writer.Write(text.Length);
						_writer.Write(text);
					}
					_writer.Write(0);
				}
				else if (value == null)
					_writer.Write((byte)0);
				else if (type == Column.DateTime)
				{
					var time = (DateTime)value;
					_writer.Write((byte)8);
					_writer.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
					_writer.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
				}
				else if (type == Column.Int)
				{
					_writer.Write((byte)4);
					_writer.Write(Convert.ToInt32(value));
				}
				else
				{
					_writer.Write((byte)8);
					_writer.Write(Convert.ToInt64(value));
				}
			}

			public void ReturnStatus(int status)
			{
				_writer.Write((byte)0x79);
				_writer.Write(status);
			}

			public void ReturnValue(string name, int value)
			{
				_writer.Write((byte)0xAC);
				_writer.Write((ushort)0);
				BVarChar(name);
				_writer.Write((byte)1);
				_writer.Write(0);
				_writer.Write((ushort)1);
				TypeInfo(Column.Int);
				Value(Column.Int, value);
			}

			public void Done(byte token, int status, long count)
			{
				_writer.Write(token);
				_writer.Write((ushort)status);
				_writer.Write((ushort)0);
				_writer.Write(count);
			}

			/// <summary>
			/// Sends the tokens as tabular-result packets of at most 4096 bytes.
			/// </summary>
			public void Send(Stream stream, int spid)
			{
				byte[] data = _data.ToArray();
				byte packetId = 1;
				for (int offset = 0; offset < data.Length || offset == 0; offset += 4088)
				{
					int length = Math.Min(4088, data.Length - offset);
					bool last = offset + length >= data.Length;
					var header = new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), (byte)(spid >> 8), (byte)spid, packetId++, 0 };
					stream.Write(header, 0, 8);
					stream.Write(data, offset, length);
					if (last)
						break;
				}
			}
		}
	}
}
