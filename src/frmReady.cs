/*
 * A dialog that tells the user a restart is needed to finish the upgrade. Both buttons first
 * register Setup.exe with the -c argument in the HKLM RunOnce key. The restart button then forces
 * a reboot through Utilities.Restart only if that registration succeeded, while the other button
 * exits either way. The window title is chosen from InitProduceInfo's product line and Top flag.
 */
using System;

using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace ElreRia.UpgradePackage
{
    public class frmReady : Form
    {
        public UInt32 dwReserved;
        public const UInt32 LOGOFF = 0x00000000;
        public const UInt32 SHUTDOWN = 0x00000001;
        public const UInt32 REBOOT = 0x00000002;

        public frmReady()
        {
            InitializeComponent();

            // These handlers are added after InitializeComponent. btnRestartLater also keeps the
            // empty designer handler, so both run on a click.
            this.btnRestart.Click += new EventHandler(btnRestart_Click);
            this.btnRestartLater.Click += new EventHandler(btnRestartLater_Click);

            // Set after InitializeComponent, so this title replaces the designer's default text.
            // An unknown product line keeps a generic title.
            switch (InitProduceInfo.producename)
            {
                case "A8":
                    this.Text = !InitProduceInfo.isTop ? "管家婆分销ERP A8 升级程序" : "管家婆分销ERP A8 Top 升级程序";
                    break;
                case "V3":
                    this.Text = !InitProduceInfo.isTop ? "管家婆分销ERP V3 升级程序" : "管家婆分销ERP V3Ⅱ Top 升级程序";
                    break;
                case "V1":
                    this.Text = !InitProduceInfo.isTop ? "管家婆分销ERP V1 升级程序" : "管家婆分销ERP V1 Top 升级程序";
                    break;
                default:
                    this.Text = "管家婆 汽配汽修 升级程序";
                    break;
            }
        }

        [DllImport("user32",
               EntryPoint = "ExitWindowsEx")]
        public static extern long ExitWindowsEx(
             UInt32 uFlags,
             UInt32 dwReserved);

        private bool SetRestart()
        {
            try
            {
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;
                // CreateSubKey opens the key for writing, or creates it. Without write access to
                // HKLM it throws, and the catch shows an alert and returns false.
                Microsoft.Win32.RegistryKey runKey = key.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
                // The path is quoted, so a folder with spaces stays one path: "<folder>\Setup.exe" -c.
                string arguments = "\"" + Path.Combine(Utilities.GetApplicationFolder(), "Setup.exe") + "\" -c";

                runKey.SetValue("QuavoZa", arguments);
                runKey.Close();
                key.Close();
                return true;
            }
            catch
            {
                Utilities.ShowAlert("无法将升级程序设置为启动项，请启用相关选项，然后重新再试");
                return false;
            }
        }

        #region 事件列表

        void btnRestartLater_Click(object sender, EventArgs e)
        {
            // Exits even when registration failed; SetRestart has already shown the alert in that
            // case.
            SetRestart();
            Application.Exit();
        }

        void btnRestart_Click(object sender, EventArgs e)
        {
            if (SetRestart())
            {
                // Restart only requests the reboot, so the application still exits on its own
                // afterwards.
                Utilities.Restart();
                Application.Exit();
            }
        }

        private void btnRestartLater_Click_1(object sender, EventArgs e)
        {

        }

        #endregion

        #region 窗体及控件定义

        private System.Windows.Forms.Label label1;

        private System.Windows.Forms.Label label2;

        private System.Windows.Forms.Button btnRestart;
        private System.Windows.Forms.Button btnRestartLater;
        private System.Windows.Forms.Label label3;

        #endregion

        #region 窗体释放方法

        private System.ComponentModel.IContainer components = null;

        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.btnRestart = new System.Windows.Forms.Button();
            this.btnRestartLater = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(38, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(259, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "升级程序需要重新启动计算机才能完成升级工作";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(38, 91);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(199, 13);
            this.label2.TabIndex = 1;
            this.label2.Text = "是否立即重新启动以开始升级工作？";
            // 
            // btnRestart
            // 
            this.btnRestart.Location = new System.Drawing.Point(75, 125);
            this.btnRestart.Name = "btnRestart";
            this.btnRestart.Size = new System.Drawing.Size(75, 25);
            this.btnRestart.TabIndex = 2;
            this.btnRestart.Text = "立即重启";
            this.btnRestart.UseVisualStyleBackColor = true;
            // 
            // btnRestartLater
            // 
            this.btnRestartLater.Location = new System.Drawing.Point(191, 125);
            this.btnRestartLater.Name = "btnRestartLater";
            this.btnRestartLater.Size = new System.Drawing.Size(75, 25);
            this.btnRestartLater.TabIndex = 3;
            this.btnRestartLater.Text = "取消";
            this.btnRestartLater.UseVisualStyleBackColor = true;
            this.btnRestartLater.Click += new System.EventHandler(this.btnRestartLater_Click_1);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(38, 56);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(223, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "在此之前请作好应用程序及数据库的备份";
            // 
            // frmReady
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(336, 164);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.btnRestartLater);
            this.Controls.Add(this.btnRestart);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmReady";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "管家婆汽配汽修 升级程序";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
