namespace SlaveCapture
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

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
            this.components = new System.ComponentModel.Container();
            this.lblIP = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblCamera = new System.Windows.Forms.Label();
            this.lblUpdate = new System.Windows.Forms.Label();
            this.btnLog = new System.Windows.Forms.Button();
            this.evfTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lblIP
            // 
            this.lblIP.Location = new System.Drawing.Point(12, 9);
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new System.Drawing.Size(300, 20);
            this.lblIP.Text = "IP:";
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new System.Drawing.Point(12, 34);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(300, 20);
            this.lblStatus.Text = "Master: not connected";
            // 
            // lblCamera
            // 
            this.lblCamera.Location = new System.Drawing.Point(12, 59);
            this.lblCamera.Name = "lblCamera";
            this.lblCamera.Size = new System.Drawing.Size(300, 20);
            this.lblCamera.Text = "Camera: none";
            // 
            // lblUpdate
            // 
            this.lblUpdate.Location = new System.Drawing.Point(12, 84);
            this.lblUpdate.Name = "lblUpdate";
            this.lblUpdate.Size = new System.Drawing.Size(300, 20);
            this.lblUpdate.Text = "Update: checking";
            // 
            // btnLog
            // 
            this.btnLog.Location = new System.Drawing.Point(12, 112);
            this.btnLog.Name = "btnLog";
            this.btnLog.Size = new System.Drawing.Size(75, 25);
            this.btnLog.Text = "Log";
            this.btnLog.UseVisualStyleBackColor = true;
            this.btnLog.Click += new System.EventHandler(this.btnLog_Click);
            // 
            // evfTimer
            // 
            this.evfTimer.Interval = 200;
            this.evfTimer.Tick += new System.EventHandler(this.evfTimer_Tick);
            // 
            // FormMain
            // 
            this.ClientSize = new System.Drawing.Size(324, 149);
            this.Controls.Add(this.lblIP);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblCamera);
            this.Controls.Add(this.lblUpdate);
            this.Controls.Add(this.btnLog);
            this.Name = "FormMain";
            this.Load += new System.EventHandler(this.FormMain_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblCamera;
        private System.Windows.Forms.Label lblUpdate;
        private System.Windows.Forms.Button btnLog;
        private System.Windows.Forms.Timer evfTimer;
    }
}
