using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RFCalCustomInstaller.Tests
{
    /// <summary>
    /// Each test runs the stand-in InstallUtil.exe on a fresh install folder, as a user would.
    /// </summary>
    public class CustomInstallTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CustomInstallTests()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new string[] { "RFCalCustomInstaller.dll", "SubSysRFCalibration_Server.exe" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private bool ServerRegistered
        {
            get { return File.Exists(Path.Combine(folder, "SubSysRFCalibration_Server.registered")); }
        }

        // Under Mono the backslashes are part of one file name in the working directory.
        private string Log
        {
            get { return File.ReadAllText(Path.Combine(folder, @"C:\Log\QDARTInstaller.log")); }
        }

        private int RunInstallUtil(string arguments, string workingDirectory = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtil.exe"), arguments);
            psi.WorkingDirectory = workingDirectory ?? folder;
            psi.UseShellExecute = false;
            // Without a display the error MessageBox throws instead of waiting for a click.
            psi.EnvironmentVariables.Remove("DISPLAY");
            using (Process process = Process.Start(psi))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void InstallRegistersAndLogsParametersThenUninstallUnregisters()
        {
            Assert.Equal(0, RunInstallUtil("/USERSELECTION=1 RFCalCustomInstaller.dll"));
            Assert.True(ServerRegistered);
            Assert.Contains("Name=userselection; Value= 1", Log);

            // Run from elsewhere, the folder can only come from the state saved under "dst".
            Assert.Equal(0, RunInstallUtil("/u \"" + Path.Combine(folder, "RFCalCustomInstaller.dll") + "\"", Path.GetTempPath()));
            Assert.False(ServerRegistered);
        }

        [Fact]
        public void InstallWithoutUserSelectionStillSucceedsAndLogsIt()
        {
            Assert.Equal(0, RunInstallUtil("RFCalCustomInstaller.dll"));
            Assert.Contains("USERSELECTION parameter not passed from the installer", Log);
        }

        [Fact]
        public void FailedRegistrationRollsBack()
        {
            // regasm cannot start here, so a present QSPR3xttParse.dll fails the install.
            File.WriteAllText(Path.Combine(folder, "QSPR3xttParse.dll"), "");

            Assert.Equal(1, RunInstallUtil("/USERSELECTION=1 RFCalCustomInstaller.dll"));
            Assert.False(ServerRegistered);
            Assert.False(File.Exists(Path.Combine(folder, "RFCalCustomInstaller.InstallState")));
        }
    }
}
