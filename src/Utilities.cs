/*
 * Static helpers for the upgrade: message boxes, removing a window's Close command, recursive
 * folder copy and cleanup, stopping and starting the IIS admin service, and a forced reboot
 * through Win32. Restart enables the shutdown privilege on the process token before calling
 * ExitWindowsEx, because the reboot needs that privilege. StopIIS and StartIIS do nothing when the
 * IIS registry key is absent, and they only write exceptions to the console.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using ElreRia.UpgradePackage.Helpers;

namespace ElreRia.UpgradePackage
{
    class Utilities
    {
        private const int SC_RESTORE = 0xF120;
        private const int SC_MOVE = 0xF010;
        private const int SC_SIZE = 0xF000;
        private const int SC_MINIMIZE = 0xF020;
        private const int SC_MAXIMIZE = 0xF030;
        private const int SC_CLOSE = 0xF060;
        private const int MF_REMOVE = 0x1000;

        #region API 声明
        [DllImport("User32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, int bRevert);

        [DllImport("User32.dll")]
        private static extern int RemoveMenu(IntPtr hMenu, int nPosition, int wFlags);

        #endregion

        /// <summary>
        /// 禁用关闭按钮
        /// </summary>
        /// <param name="hWnd"></param>
        public static void DisableCloseButton(IntPtr hWnd)
        {
            // With bRevert 0, GetSystemMenu returns the window's own menu for changes. Removing
            // SC_CLOSE by command also disables the title-bar close button.
            IntPtr hMenu = GetSystemMenu(hWnd, 0);
            RemoveMenu(hMenu, SC_CLOSE, MF_REMOVE);
        }

        public static void ShowAlert(string message)
        {
            MessageBox.Show(message, "提示",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool ShowQuery(string message)
        {
            return MessageBox.Show(message, "提示",
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        public static string GetApplicationFolder()
        {
            // Returns the folder of the executing assembly, which can differ from the current
            // directory.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        #region 文件目录复制

        /// <summary>
        /// Creates each subfolder under dest and recurses into it, then copies the files and
        /// overwrites existing ones. If source has files but no subfolders, dest must already
        /// exist, because only subfolders are created here.
        /// </summary>
        public static void Copy(string source, string dest)
        {
            DirectoryInfo di = new DirectoryInfo(source);
            DirectoryInfo[] directorys = di.GetDirectories();

            for (int i = 0; i < directorys.Length; i++)
            {
                string newPath = Path.Combine(dest, directorys[i].Name);
                Directory.CreateDirectory(newPath);

                if (!File.Exists(directorys[i].FullName))
                    Copy(directorys[i].FullName, newPath);
            }

            //给文件创建副本 

            FileInfo[] files = di.GetFiles();

            for (int j = 0; j < files.Length; j++)
            {

                string newPath = Path.Combine(dest, files[j].Name);
                // Skips a file whose target name is already taken by a directory, since File.Copy
                // cannot write over a directory.
                if (!Directory.Exists(newPath))
                {
                    File.Copy(files[j].FullName, newPath, true);
                }
            }
        }

        #endregion

        #region 解密方法

        /// <summary>
        /// Reads the whole stream as text in the system default encoding. Disposing the reader also
        /// closes s.
        /// </summary>
        public static string Decrypt(Stream s)
        {
            using (StreamReader reader = new StreamReader(s, Encoding.Default))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        public static void StopIIS()
        {

            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (null == regKey) return;

                ServiceController sc = new ServiceController("iisadmin");
                Utils.WriteErrorLog("iisadmin.Status=" + sc.Status);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    // Each wait gives up after two minutes with a
                    // System.ServiceProcess.TimeoutException, which the catch below prints.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                }

                // A pending state is waited out first, so Stop is issued from a settled Paused or
                // Running state.
                if (sc.Status == ServiceControllerStatus.PausePending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 2, 0));
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                }
                else if (sc.Status == ServiceControllerStatus.StartPending ||
                    sc.Status == ServiceControllerStatus.ContinuePending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 2, 0));
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                }
                else if (sc.Status == ServiceControllerStatus.StopPending)
                {
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                }
                else if (sc.Status == ServiceControllerStatus.Paused)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 2, 0));
                }

                Utils.WriteErrorLog("iisadmin.Status=" + sc.Status);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static void StartIIS()
        {
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (null == regKey) return;

                ServiceController sc = new ServiceController("iisadmin");
                // Start throws InvalidOperationException if the service is already running. The
                // catch prints that and returns.
                sc.Start();
                sc.Refresh();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        #region 重启电脑方法

        /// <summary>
        /// Pack = 1 gives the native layout for one privilege entry: a 4-byte count, an 8-byte LUID
        /// and 4-byte attributes, 16 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;

        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        internal static void Restart()
        {
            try
            {
                bool retVal;
                TokPriv1Luid tp;
                IntPtr hproc = GetCurrentProcess();
                IntPtr htok = IntPtr.Zero;
                // The steps run in this order: open the token with adjust and query rights, look
                // up the shutdown privilege's LUID, enable it, then ask for the reboot. Each
                // step's result is stored in retVal.
                retVal = OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
                tp.Count = 1;
                tp.Luid = 0;
                tp.Attr = SE_PRIVILEGE_ENABLED;
                retVal = LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
                // A buffer length of 0 with null pointers means the previous privilege state is
                // not returned.
                retVal = AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                // EWX_FORCE makes applications close without being asked to save.
                retVal = ExitWindowsEx(EWX_REBOOT | EWX_FORCE, 0);
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// 清理文件夹
        /// </summary>   
        public static void ClearFolder(string folder)
        {
            // Deletes every file directly in folder, then deletes each subfolder recursively
            // unless its path ends in "oa" or "script", ignoring case. For example, C:\App\Script
            // is kept and C:\App\Bin is removed. A file that cannot be deleted throws out of the
            // method, while a subfolder failure is logged and the loop goes on.
            if (Directory.Exists(folder))
            {
                List<string> fileList = new List<string>();
                List<string> directoryList = new List<string>();
                DirectoryInfo fileFolder = new DirectoryInfo(folder);
                FileInfo[] files = fileFolder.GetFiles();
                DirectoryInfo[] directory = fileFolder.GetDirectories();
                for (int i = 0; i < files.Length; i++)
                    fileList.Add(files[i].FullName);

                for (int i = 0; i < directory.Length; i++)
                    directoryList.Add(directory[i].FullName);

                for (int f = 0; f < fileList.Count; f++)
                {
                    File.Delete(fileList[f]);
                }

                for (int d = 0; d < directoryList.Count; d++)
                {
                    if (!directoryList[d].ToLower().EndsWith("oa") && !directoryList[d].ToLower().EndsWith("script"))
                    {
                        try
                        {
                            Directory.Delete(directoryList[d], true);
                        }
                        catch (Exception e)
                        {
                            Utils.WriteExceptionLog(e);
                        }
                    }
                }
            }
        }
    }
}
