using System;
using System.Drawing;
using System.Windows.Forms;
using BelsaRia.SqlExpressProfiler.Controls;
using BelsaRia.SqlExpressProfiler.Logic;

namespace BelsaRia.SqlExpressProfiler
{
	public static class Program
	{
		[STAThread]
		public static void Main()
		{
			Application.EnableVisualStyles();
			var properties = new DashboardPropertiesControl { Dock = DockStyle.Fill };
			using (Form dialog = CreatePropertiesDialog(properties))
			{
				if (dialog.ShowDialog() != DialogResult.OK)
					return;
			}
			Application.Run(CreateDashboardWindow(new Trace(properties.ConnectionString)));
		}

		/// <summary>
		/// OK closes the dialog only once the connection and the dashboard's functions pass. The
		/// control has loaded by then, as TestDependencies needs.
		/// </summary>
		public static Form CreatePropertiesDialog(DashboardPropertiesControl properties)
		{
			var ok = new Button { Text = "OK" };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			var dialog = new Form { Text = "SQL Express Profiler", ClientSize = new Size(580, 220), AcceptButton = ok, CancelButton = cancel };
			dialog.Controls.Add(properties);
			dialog.Controls.Add(buttons);
			ok.Click += (sender, e) =>
			{
				if (properties.TestConnection() && properties.TestDependencies())
					dialog.DialogResult = DialogResult.OK;
			};
			return dialog;
		}

		/// <summary>
		/// The trace starts once the window has loaded, so that the view can take its changes,
		/// and stops when the window closes.
		/// </summary>
		public static Form CreateDashboardWindow(Trace trace)
		{
			var view = new AppDashboardViewControl { Dock = DockStyle.Fill, Trace = trace };
			var window = new Form { Text = "SQL Express Profiler - " + trace.ServerName, Size = new Size(900, 600) };
			window.Controls.Add(view);
			window.Load += (sender, e) => trace.Start();
			window.FormClosed += (sender, e) => trace.Stop();
			return window;
		}
	}
}
