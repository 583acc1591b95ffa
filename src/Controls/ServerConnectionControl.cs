/*
 * Collects a server name and either Windows or SQL Server credentials into a
 * SqlConnectionStringBuilder, and tests that a connection with them opens, showing any failure in
 * a message box. The checkbox handler greys out the user and password boxes whenever Windows
 * authentication is chosen.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace BelsaRia.SqlExpressProfiler.Controls
{
	public partial class ServerConnectionControl : UserControl
	{
		public ServerConnectionControl()
		{
			InitializeComponent();
		}

		public bool WindowsAuthentication
		{
			get { return windowsAuthenticationCheckBox.Checked; }
			set { windowsAuthenticationCheckBox.Checked = value; }
		}

		public SqlConnectionStringBuilder ConnectionString
		{
			get
			{
				// The server name is trimmed, so a name of only spaces counts as empty in
				// TestConnection. The user and password are set only for SQL Server
				// authentication.
				var builder = new SqlConnectionStringBuilder { DataSource = serverNameTextBox.Text.Trim(), IntegratedSecurity = WindowsAuthentication };
				if (!WindowsAuthentication)
				{
					builder.UserID = userNameTextBox.Text;
					builder.Password = passwordTextBox.Text;
				}
				return builder;
			}
		}

		/// <summary>
		/// An empty server name is refused before SqlClient would fall back to the local server.
		/// </summary>
		public bool TestConnection()
		{
			string error = null;
			SqlConnectionStringBuilder connectionString = ConnectionString;
			if (connectionString.DataSource.Length == 0)
				error = "Enter the name of the server.";
			else
			{
				try
				{
					// Only a SqlException becomes the shown message; any other exception from Open
					// reaches the caller.
					using (var connection = new SqlConnection(connectionString.ConnectionString))
						connection.Open();
				}
				catch (SqlException ex)
				{
					error = ex.Message;
				}
			}
			if (error != null)
				MessageBox.Show(error, "Connection failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return error == null;
		}

		private void windowsAuthenticationCheckBox_CheckedChanged(object sender, EventArgs e)
		{
			userNameTextBox.Enabled = !WindowsAuthentication;
			passwordTextBox.Enabled = !WindowsAuthentication;
		}
	}
}
