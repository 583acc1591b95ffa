/*
 * Checks and installs a server's dashboard functions, returning any failure as a message.
 */
namespace BelsaRia.SqlServerTools
{
	public interface IServerConnector
	{
		bool TestDependencies(string connectionString, out string errorMessage);

		bool InstallDashboardPerformance(string connectionString, out string errorMessage);
	}
}
