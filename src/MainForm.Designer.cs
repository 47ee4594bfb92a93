using System;
using System.Drawing;
using System.Windows.Forms;

namespace NordeTia
{
    partial class MainForm
    {
        private Label lblStatus;
        private Label lblWarning;
        private Button btnDisable;
        private Button btnEnable;
        private Button btnRefresh;
        private Button btnServiceControl;
        private Button btnWindowsServices;
        private Button btnExpertMode;
        private Button btnForceStop;
        private Button btnForceStart;
        private Button btnForceStopDropdown;
        private Button btnForceStartDropdown;
        private RichTextBox rtbLog;
        
        private void InitializeComponent()
        {
            this.Text = "NordeTia - Experion Service Manager v2.8.8";
            this.Size = new Size(520, 220);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = true;
            this.Icon = LoadIcon();
            this.Load += (s, e) => {
                this.Icon = LoadIcon();
                this.Refresh();
            };
            
            lblStatus = new Label 
            { 
                Location = new Point(15, 10), 
                Size = new Size(480, 20),
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Text = "Checking service status..."
            };
            
            lblWarning = new Label
            {
                Location = new Point(15, 30),
                Size = new Size(480, 16),
                Font = new Font("Segoe UI", 8),
                ForeColor = Color.Red,
                Visible = false
            };

            btnDisable = new Button 
            { 
                Text = "Disable Services", 
                Location = new Point(15, 55), 
                Size = new Size(140, 32),
                Enabled = false
            };
            btnDisable.Click += BtnDisable_Click;

            btnEnable = new Button 
            { 
                Text = "Enable Services", 
                Location = new Point(165, 55), 
                Size = new Size(140, 32),
                Enabled = false
            };
            btnEnable.Click += BtnEnable_Click;

            btnRefresh = new Button 
            { 
                Text = "Refresh", 
                Location = new Point(15, 95), 
                Size = new Size(70, 28)
            };
            btnRefresh.Click += BtnRefresh_Click;

            btnServiceControl = new Button 
            { 
                Text = "Experion PKS Control Panel", 
                Location = new Point(95, 95), 
                Size = new Size(120, 28)
            };
            btnServiceControl.Click += BtnServiceControl_Click;

            btnWindowsServices = new Button
            {
                Text = "Windows Services",
                Location = new Point(225, 95),
                Size = new Size(120, 28)
            };
            btnWindowsServices.Click += BtnWindowsServices_Click;
            
            // Expert mode toggle - top right corner
            btnExpertMode = new Button
            {
                Text = "E",
                Location = new Point(485, 10),
                Size = new Size(20, 20),
                Font = new Font("Segoe UI", 8, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.DarkGray,
                BackColor = this.BackColor
            };
            btnExpertMode.FlatAppearance.BorderSize = 0;
            btnExpertMode.FlatAppearance.MouseOverBackColor = Color.LightGray;
            btnExpertMode.Click += BtnExpertMode_Click;
            
            // Add tooltip for expert mode button
            var toolTip = new ToolTip();
            toolTip.SetToolTip(btnExpertMode, "Expert Mode");
            
            // Force Stop buttons - visible in Expert Mode
            btnForceStop = new Button
            {
                Text = "Force Stop Services",
                Location = new Point(315, 55),
                Size = new Size(74, 32),
                Visible = false
            };
            btnForceStop.Click += BtnForceStop_Click;
            
            btnForceStopDropdown = new Button
            {
                Text = "v",
                Location = new Point(389, 55),
                Size = new Size(16, 32),
                Font = new Font("Arial", 8, FontStyle.Bold),
                Visible = false
            };
            btnForceStopDropdown.Click += BtnForceStopDropdown_Click;
            
            btnForceStart = new Button
            {
                Text = "Force Start Services",
                Location = new Point(410, 55),
                Size = new Size(74, 32),
                Visible = false
            };
            btnForceStart.Click += BtnForceStart_Click;
            
            btnForceStartDropdown = new Button
            {
                Text = "v",
                Location = new Point(484, 55),
                Size = new Size(16, 32),
                Font = new Font("Arial", 8, FontStyle.Bold),
                Visible = false
            };
            btnForceStartDropdown.Click += BtnForceStartDropdown_Click;

            rtbLog = new RichTextBox 
            { 
                Location = new Point(15, 130), 
                Size = new Size(480, 50), 
                Font = new Font("Consolas", 8),
                ReadOnly = true,
                BackColor = Color.White,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };

            this.Controls.AddRange(new Control[] {
                lblStatus, lblWarning, btnDisable, btnEnable, btnRefresh, btnServiceControl, btnWindowsServices, rtbLog, btnExpertMode, btnForceStop, btnForceStart,
                btnForceStopDropdown, btnForceStartDropdown
            });
            
            // Ensure expert mode button stays visible and on top
            btnExpertMode.BringToFront();
        }
        
        private Icon LoadIcon()
        {
            try
            {
                // Try to load from resource first
                try
                {
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    using (System.IO.Stream stream = assembly.GetManifestResourceStream("NordeTia.KDSERV.ico"))
                    {
                        if (stream != null)
                        {
                            return new Icon(stream);
                        }
                    }
                }
                catch { }
                
                // If resource fails, try to load from files
                string[] iconPaths = new string[] {
                    System.IO.Path.Combine(Application.StartupPath, "KDSERV.ico"),
                    System.IO.Path.Combine(Environment.CurrentDirectory, "KDSERV.ico"),
                    System.IO.Path.Combine(Application.StartupPath, "ICONS", "KDSERV.ico"),
                    "KDSERV.ico"
                };
                
                foreach (string path in iconPaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        return new Icon(path);
                    }
                }
            }
            catch { }
            
            return SystemIcons.Application; // Fallback
        }
    }
}
