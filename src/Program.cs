/*
 * The entry point checks the registry for .NET Framework 4.0 policy values. If they are missing,
 * it asks the user, writes a RunOnce entry so setup.exe runs after the next logon, runs the
 * bundled framework installer and forces a reboot. If they are present, it runs frmMain. The
 * install path calls these steps in a fixed order: the RunOnce entry is written before the
 * installer runs, and the reboot is requested only after the installer exits.
 */
using System;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace ElreRia.UpgradePackage
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //判断是否安装.Net Framework 4.0；
            if (!CheckInstallFramework())
            {
                if (MessageBox.Show("安装程序检测到系统尚未安装.net Framework 4.0，单击确定开始安装,框架安装后系统将自动重启", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning) == DialogResult.OK)
                {
                    ElreRia.UpgradePackage.Helpers.Utils.WriteErrorLog("Application.StartupPath" + Application.StartupPath);
                    SetRunItem();//将自己写入Run项当中，重启后继续安装受控
                    // Without the installer file nothing was installed, so there is no reboot and no
                    // success message.
                    if (!InstallFramework()) return;//安装.Net Framework 4.0；
                    // Restart only asks Windows to reboot and then returns. The message and the
                    // 50-second sleep run while the shutdown proceeds, after which Main ends.
                    Utilities.Restart();
                    MessageBox.Show("安装.net Framework 4.0成功，电脑马上重新启动", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Thread.Sleep(50000);
                }
                else
                {
                }
            }
            else
            {
                Application.Run(new frmMain());
            }
        }

        /// <summary>
        /// 服务器检查是否安装.NetFramework 4.0；
        /// </summary>
        /// <returns></returns>
        private static bool CheckInstallFramework()
        {
            //判断路径是否存在
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\policy\v4.0");
            // The framework counts as installed only if the key exists and holds at least one
            // value.
            if (regKey == null || regKey.ValueCount < 1)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 安装完操作系统后继续安装剩余组件
        /// </summary>
        private static void SetRunItem()
        {
            // Needs an existing RunOnce key and write access to HKLM. The entry runs setup.exe
            // with no arguments, its path quoted for a folder with spaces.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", true);
            key.SetValue("GRASP ERP", "\"" + Application.StartupPath + "\\setup.exe\"");
        }

        /// <summary>
        /// 安装Framework4.0；
        /// </summary>
        private static bool InstallFramework()
        {
            string path = Utilities.GetApplicationFolder();
            // Built from the folder of the executing assembly, so it works wherever the package
            // was unpacked.
            string file = Path.Combine(path, "Program\\setup\\dotNetFx40.exe");//安装客户端时候设备上不一定是安装在C盘上的，所有要改变一下.net 应安装包的路径
            if (!File.Exists(file))
            {
                MessageBox.Show(".net Framework 4.0安装文件不存在，请手工安装!");
                return false;
            }
            else
            {
                Process pro = new Process();
                pro.StartInfo.FileName = file;
                // /norestart keeps the installer from rebooting by itself, leaving the reboot to
                // Utilities.Restart. WaitForExit blocks until the installer ends. Its exit code is
                // not read, so any run that starts returns true.
                pro.StartInfo.Arguments = "/norestart";
                pro.Start();
                pro.WaitForExit();
            }
            return true;
        }
        /// <summary>
        /// 输出加密狗错误信息
        /// </summary>
        /// <param name="ProductSeries">产品系列</param>
        /// <param name="ProductNO">产品编号</param>
        /// <param name="DogNO">加密狗的识别产品序列</param>
        /// <param name="errType">错误类型"未找到加密狗:" 是" </param>
        private static void writeDogInfo(string ProductSeries, string ProductNO, string DogNO, string errType)
        {
            // Appends one record to C:\Log.txt, with the password masked. Afterwards it calls
            // Application.Exit, so calling it also ends the application.
            FileStream fs = new FileStream(Path.Combine("C:\\", "Log.txt"), FileMode.Append, FileAccess.Write);
            StreamWriter sqlToFile = new StreamWriter(fs);
            sqlToFile.WriteLine(DateTime.Now);//日期
            sqlToFile.WriteLine(errType);//错误类型
            sqlToFile.WriteLine("productInfo.ProductSeries=" + ProductSeries);//产品序列
            sqlToFile.WriteLine("InitProduceInfo.pSeriesPw=******");
            sqlToFile.WriteLine("productInfo.ProductNO=" + ProductNO);//产品编号
            sqlToFile.WriteLine("productInfo.DogNO=" + DogNO);//加密狗的产品编号
            sqlToFile.WriteLine("---------------------------------------------------------------------------\n");//空行
            sqlToFile.Flush();
            sqlToFile.Close();
            fs.Close();
            Application.Exit();
        }
    }
}
