/*
 * Wraps a server connection control, passing on its connection string and connection test, and
 * checks whether the target server has the performance dashboard dependencies, offering to install
 * them when missing. The connector is created in the Load handler, so TestDependencies needs the
 * control to have loaded first.
 */
using System;
using System.Windows.Forms;
using BelsaRia.SqlServerTools;

namespace BelsaRia.SqlExpressProfiler.Controls
{
    public partial class DashboardPropertiesControl : UserControl
    {
        /// <summary>
        /// Assigned only in the Load handler; null before that.
        /// </summary>
        private IServerConnector _serverConnector;

        public DashboardPropertiesControl()
        {
            InitializeComponent();
        }

        public System.Data.SqlClient.SqlConnectionStringBuilder ConnectionString => serverConnectionControl.ConnectionString;

        private void DashboardPropertiesControl_Load(object sender, EventArgs e)
        {
            _serverConnector = global::SqlServerTools.ToolsFactory.Instance.CreateServerConnector();
        }

        public bool TestConnection()
        {
            return serverConnectionControl.TestConnection();
        }

        public bool TestDependencies()
        {
            string errorMessage;
            bool dependencies = _serverConnector.TestDependencies(ConnectionString.ConnectionString, out errorMessage);
            if (!dependencies)
            {
                // If the user picks Cancel, nothing is installed and false is returned.
                var dlgResult = MessageBox.Show(errorMessage + " Do you want to install performance dashboard functions? (to get more information you can read help)", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (dlgResult == DialogResult.OK)
                {
                    // The install result replaces the failed check, so the method returns true
                    // only if installation succeeds.
                    dependencies = _serverConnector.InstallDashboardPerformance(ConnectionString.ConnectionString, out errorMessage);
                    if (!dependencies)
                    {
                        MessageBox.Show(errorMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            return dependencies;
        }
    }
}
