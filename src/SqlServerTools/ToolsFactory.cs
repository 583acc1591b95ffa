/*
 * One shared factory that hands out a new ServerConnector on each call.
 */
using BelsaRia.SqlServerTools;

namespace SqlServerTools
{
	public class ToolsFactory
	{
		public static readonly ToolsFactory Instance = new ToolsFactory();

		public IServerConnector CreateServerConnector()
		{
			return new ServerConnector();
		}
	}
}
