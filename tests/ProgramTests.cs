/*
 * Tests Program's private static methods by reflection: CheckInstallFramework's registry test,
 * Main's path when the framework is absent, and SetRunItem's RunOnce entry. Test parallelization
 * is turned off for the whole assembly because these tests and others share HKLM keys, static
 * InitProduceInfo fields and folders under the application folder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElreRia.UpgradePackage.Tests
{
    public class ProgramTests
    {
        private static object Invoke(string method)
        {
            // Only parameterless private static methods can be called this way; Invoke returns
            // their result boxed, or null for a void method.
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void FrameworkIsFoundOnlyWhenThePolicyKeyHoldsAValue()
        {
            // Passing false lets the delete succeed when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\.NETFramework", false);
            Assert.False((bool)Invoke("CheckInstallFramework"));

            RegistryKey policy = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\.NETFramework\policy\v4.0");
            // The policy\v4.0 key alone is not enough; a value under it is what the check looks
            // for.
            Assert.False((bool)Invoke("CheckInstallFramework"));

            policy.SetValue("30319", "30319-30319");
            Assert.True((bool)Invoke("CheckInstallFramework"));
        }

        [Fact]
        public void MissingInstallerNeitherRebootsNorReportsSuccess()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\.NETFramework", false);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
            List<Form> answered = new List<Form>();
            // A thread of its own, as a started program has: an earlier Application.Exit leaves a
            // quit message on the test thread that would end the message boxes at once.
            System.Threading.Thread start = new System.Threading.Thread(delegate ()
            {
                using (Timer answer = new Timer { Interval = 100 })
                {
                    answer.Tick += delegate
                    {
                        // Every open form is answered OK, which closes the modal prompts; each is
                        // recorded once even if it is seen on several ticks.
                        foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                        {
                            if (!answered.Contains(box)) answered.Add(box);
                            box.DialogResult = DialogResult.OK;
                        }
                    };
                    answer.Start();
                    typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
                }
            });
            // WinForms needs a single-threaded apartment for the forms that Main shows.
            start.SetApartmentState(System.Threading.ApartmentState.STA);
            start.Start();
            start.Join();

            // Only the install prompt and the missing-file message: no reboot, no success message.
            Assert.Equal(2, answered.Count);
        }

        [Fact]
        public void InstallBranchRegistersSetupInRunOnce()
        {
            RegistryKey runOnce = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce");
            runOnce.DeleteValue("GRASP ERP", false);

            Invoke("SetRunItem");

            // The value is the quoted setup.exe path under Application.StartupPath, with no
            // arguments.
            Assert.Equal("\"" + Application.StartupPath + "\\setup.exe\"", runOnce.GetValue("GRASP ERP"));
        }
    }
}
