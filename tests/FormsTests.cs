/*
 * Drives the two forms without showing them: the upgrade steps run synchronously by calling
 * frmMain.worker_DoWork directly, and frmReady's private restart-later handler is called by
 * reflection. Both tests work on real folders and on the local-machine registry hive.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    public class FormsTests
    {
        private static void Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        [Fact]
        public void UpgradeStepsReplaceTheProgramFilesAndKeepOaAndScript()
        {
            // The package folder is the Program folder beside the test assembly, the same place
            // DoWork copies from; it is built here and deleted in finally.
            string package = Path.Combine(Utilities.GetApplicationFolder(), "Program");
            string program = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Write(Path.Combine(package, "Default.aspx"), "new");
            Write(Path.Combine(package, "bin", "App.dll"), "new");
            Write(Path.Combine(program, "Default.aspx"), "old");
            Write(Path.Combine(program, "Old.txt"), "old");
            Write(Path.Combine(program, "bin", "Old.dll"), "old");
            // Files under OA and Script are set up to show that ClearFolder keeps those
            // subfolders.
            Write(Path.Combine(program, "OA", "oa.txt"), "keep");
            Write(Path.Combine(program, "Script", "db.sql"), "keep");
            try
            {
                InitProduceInfo.ProgramPath = program;
                using (frmMain form = new frmMain())
                {
                    // A null DoWorkEventArgs is enough because DoWork never reads it.
                    form.worker_DoWork(form, null);
                }

                Assert.Equal("new", File.ReadAllText(Path.Combine(program, "Default.aspx")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(program, "bin", "App.dll")));
                Assert.False(File.Exists(Path.Combine(program, "Old.txt")));
                Assert.False(File.Exists(Path.Combine(program, "bin", "Old.dll")));
                Assert.True(File.Exists(Path.Combine(program, "OA", "oa.txt")));
                Assert.True(File.Exists(Path.Combine(program, "Script", "db.sql")));
            }
            finally
            {
                Directory.Delete(package, true);
                Directory.Delete(program, true);
            }
        }

        [Fact]
        public void RestartLaterRegistersSetupToResumeUnderTheProductLineTitle()
        {
            string runOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
            // Removing the value first, with false so a missing value doesn't throw, makes the
            // final assertion depend only on the click.
            Registry.LocalMachine.CreateSubKey(runOnce).DeleteValue("QuavoZa", false);

            using (frmReady form = new frmReady())
            {
                Assert.EndsWith(" A8 升级程序", form.Text);
                typeof(frmReady).GetMethod("btnRestartLater_Click", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { form, EventArgs.Empty });
            }

            // The entry quotes the Setup.exe path beside the assembly and adds the -c argument.
            Assert.Equal("\"" + Path.Combine(Utilities.GetApplicationFolder(), "Setup.exe") + "\" -c", Registry.LocalMachine.OpenSubKey(runOnce).GetValue("QuavoZa"));
        }
    }
}
