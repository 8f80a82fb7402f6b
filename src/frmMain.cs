/*
 * Runs the upgrade from one form: a click checks the installed folder and the database connection,
 * asks for confirmation, then hands the work to a BackgroundWorker. On the worker thread IIS is
 * stopped, the folder cleared, the package's Program folder copied in and IIS started, each step's
 * text reaching the label through ProgressChanged. A failure is logged and the button re-enabled;
 * success hides this form and shows frmReady. InitProduceInfo.ProgramPath is the state shared
 * between the click and the worker.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using ElreRia.UpgradePackage.Helpers;

namespace ElreRia.UpgradePackage
{
    /// <summary>
    /// 升级主窗体：检查数据库，停止IIS，用升级包Program目录中的文件替换已安装程序的文件，启动IIS，然后提示重启
    /// </summary>
    public class frmMain : Form
    {
        public frmMain()
        {
            InitializeComponent();

            this.Text = InitProduceInfo.proTitle;
            this.btnUpgrade.Click += new EventHandler(btnUpgrade_Click);
            this.worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            this.worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            this.worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        #region 事件列表

        void btnUpgrade_Click(object sender, EventArgs e)
        {
            if (txtProgramPath.Text.Trim() == string.Empty)
            {
                Utilities.ShowAlert("请输入已安装程序的文件夹");
                return;
            }

            // worker_DoWork reads this static path, so it must be set before RunWorkerAsync.
            InitProduceInfo.ProgramPath = txtProgramPath.Text.Trim();
            // An empty string is the failure signal; the tests show it is also returned when
            // Script\DataBase.dat is missing.
            if (InitProduceInfo.GetConnectionStr() == string.Empty)
            {
                Utilities.ShowAlert("无法连接数据库，或数据库的SQL Server版本低于2008");
                return;
            }

            if (!Utilities.ShowQuery("升级前请作好应用程序及数据库的备份，是否开始升级？"))
                return;

            // Disabling the button keeps a second click from calling RunWorkerAsync while the
            // worker is busy, and disabling the close button keeps the window open during the file
            // replacement.
            btnUpgrade.Enabled = false;
            Utilities.DisableCloseButton(this.Handle);
            marquee.Start();
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// 后台线程中依次执行升级步骤，每一步显示在MessageLabel中
        /// </summary>
        internal void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The percentage is always 0; only the UserState text is used, by
            // worker_ProgressChanged. An exception in any step ends the method and reaches
            // RunWorkerCompleted as e.Error.
            worker.ReportProgress(0, "正在停止IIS服务...");
            Utilities.StopIIS();
            worker.ReportProgress(0, "正在清理程序文件夹...");
            // Clearing comes before copying so files missing from the package don't remain; the
            // tests show OA and Script subfolders survive.
            Utilities.ClearFolder(InitProduceInfo.ProgramPath);
            worker.ReportProgress(0, "正在复制新的程序文件...");
            Utilities.Copy(Path.Combine(Utilities.GetApplicationFolder(), "Program"), InitProduceInfo.ProgramPath);
            worker.ReportProgress(0, "正在启动IIS服务...");
            Utilities.StartIIS();
        }

        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            messageLabel.Text = (string)e.UserState;
        }

        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            marquee.Stop();
            if (e.Error != null)
            {
                Utils.WriteExceptionLog(e.Error);
                messageLabel.Text = "升级失败";
                Utilities.ShowAlert("升级失败：" + e.Error.Message);
                btnUpgrade.Enabled = true;
                return;
            }

            // 重启提示不以模态显示，其中的Application.Exit才能结束主消息循环；关闭它时主窗体随之关闭
            frmReady ready = new frmReady();
            ready.FormClosed += delegate { this.Close(); };
            this.Hide();
            ready.Show();
        }

        #endregion

        #region 窗体及控件定义

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtProgramPath;
        private System.Windows.Forms.Button btnUpgrade;
        private MessageLabel messageLabel;
        private Marquee marquee;
        private System.ComponentModel.BackgroundWorker worker;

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
            this.txtProgramPath = new System.Windows.Forms.TextBox();
            this.btnUpgrade = new System.Windows.Forms.Button();
            this.messageLabel = new MessageLabel();
            this.marquee = new Marquee();
            this.worker = new System.ComponentModel.BackgroundWorker();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(91, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "已安装程序的文件夹：";
            // 
            // txtProgramPath
            // 
            this.txtProgramPath.Location = new System.Drawing.Point(20, 45);
            this.txtProgramPath.Name = "txtProgramPath";
            this.txtProgramPath.Size = new System.Drawing.Size(300, 20);
            this.txtProgramPath.TabIndex = 1;
            // 
            // btnUpgrade
            // 
            this.btnUpgrade.Location = new System.Drawing.Point(245, 145);
            this.btnUpgrade.Name = "btnUpgrade";
            this.btnUpgrade.Size = new System.Drawing.Size(75, 25);
            this.btnUpgrade.TabIndex = 2;
            this.btnUpgrade.Text = "开始升级";
            this.btnUpgrade.UseVisualStyleBackColor = true;
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new System.Drawing.Point(20, 80);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(300, 20);
            this.messageLabel.Text = "请输入文件夹后单击开始升级";
            // 
            // marquee
            // 
            this.marquee.Location = new System.Drawing.Point(20, 110);
            this.marquee.Name = "marquee";
            this.marquee.Size = new System.Drawing.Size(300, 20);
            // 
            // worker
            // 
            this.worker.WorkerReportsProgress = true;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(340, 185);
            this.Controls.Add(this.marquee);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.btnUpgrade);
            this.Controls.Add(this.txtProgramPath);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
