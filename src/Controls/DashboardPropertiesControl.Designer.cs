namespace BelsaRia.SqlExpressProfiler.Controls
{
    partial class DashboardPropertiesControl
    {
        private System.ComponentModel.IContainer components = null;

        private ServerConnectionControl serverConnectionControl;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serverConnectionControl = new ServerConnectionControl();
            this.SuspendLayout();
            // 
            // serverConnectionControl
            // 
            this.serverConnectionControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.serverConnectionControl.Location = new System.Drawing.Point(-1, 0);
            this.serverConnectionControl.Name = "serverConnectionControl";
            this.serverConnectionControl.Size = new System.Drawing.Size(580, 179);
            this.serverConnectionControl.TabIndex = 0;
            this.serverConnectionControl.WindowsAuthentication = false;
            // 
            // DashboardPropertiesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.serverConnectionControl);
            this.Name = "DashboardPropertiesControl";
            this.Size = new System.Drawing.Size(578, 424);
            this.Load += new System.EventHandler(this.DashboardPropertiesControl_Load);
            this.ResumeLayout(false);
        }
    }
}
