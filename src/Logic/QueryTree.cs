using System;
using System.Collections.Generic;
using System.Data;

namespace BelsaRia.SqlExpressProfiler.Logic
{
	public enum QueryTreeChangedType
	{
		NodeAdded,
		NodeUpdated
	}

	/// <summary>
	/// The servers of one trace. Changed is raised on the importing thread for every node that is
	/// added or updated below.
	/// </summary>
	public class QueryTree
	{
		private readonly Dictionary<string, ServerNode> _servers = new Dictionary<string, ServerNode>();

		public event EventHandler<QueryTreeChangedEventArgs> Changed;

		public void OnChange(object node, QueryTreeChangedType changedType)
		{
			var changed = Changed;
			if (changed != null)
				changed(this, new QueryTreeChangedEventArgs { QueryTreeNode = node, ChangedType = changedType });
		}

		public void ImportRow(string serverName, DataRow traceRow)
		{
			ServerNode server;
			if (!_servers.TryGetValue(serverName, out server))
			{
				server = new ServerNode(this) { Name = serverName };
				_servers.Add(serverName, server);
			}
			server.ImportRow(traceRow);
		}
	}
}
