/*
 * Runs as an installer custom action: after the base install it records the assembly's folder,
 * registers two COM components found there, logs the parameters passed in, and swaps in staged
 * configuration files depending on a user choice. Uninstall and Rollback read the saved folder
 * back from the state dictionary and run the same registration helpers in unregister mode. Each
 * helper silently skips a component whose file is absent. Progress and errors in the config step
 * go to an appended log file, while registration failures show a message box and are rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace RFCalCustomInstaller
{
    [RunInstaller(true)]
    public class CustomInstall : Installer
    {
        public CustomInstall()
        {
        }

        #region Installer Overrides

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string assemblyDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Saved under "dst" so Uninstall and Rollback, which get no path of their own,
            // unregister from the same folder the components were registered in.
            stateSaver.Add("dst", assemblyDirectoryPath);

            // Registration runs before the config update, so a thrown registration failure stops
            // Install before any config file is replaced.
            RegisterComServers(assemblyDirectoryPath);

            LogInstallProperties();

            UpdateQSPRConfigFiles(assemblyDirectoryPath);
        }

        public override void Uninstall(IDictionary stateSaver)
        {
            base.Uninstall(stateSaver);

            // Get the directory path to use for APIs.
            string dst = "";
            // If no "dst" entry exists, dst stays empty and the helpers' File.Exists checks
            // resolve bare file names against the current working directory.
            foreach (DictionaryEntry entry in stateSaver)
            {
                if (entry.Key.ToString().Equals("dst"))
                {
                    dst = entry.Value.ToString();
                    break;
                }
            }

            UnRegisterComServers(dst);
        }

        public override void Rollback(IDictionary stateSaver)
        {
            base.Rollback(stateSaver);

            // Get the directory path to use for APIs.
            string dst = "";
            foreach (DictionaryEntry entry in stateSaver)
            {
                if (entry.Key.ToString().Equals("dst"))
                {
                    dst = entry.Value.ToString();
                    break;
                }
            }

            // Rollback undoes registration the same way as Uninstall; config files replaced during
            // Install are not restored here.
            UnRegisterComServers(dst);
        }
        #endregion

        #region Other Methods

        private void RegisterComServers(string dst)
        {
            RegisterSuiteTestServer(true, dst);
            RegisterQSPR3XttParser(true, dst);
        }

        private void UnRegisterComServers(string dst)
        {
            RegisterSuiteTestServer(false, dst);
            RegisterQSPR3XttParser(false, dst);
        }

        /// <summary>
        /// The flag picks the switch passed to the server executable: true gives "/regserver",
        /// false gives "/unregister".
        /// </summary>
        private void RegisterSuiteTestServer(bool register, string dst)
        {
            string arguments = register ? "/regserver" : "/unregister";
            if (File.Exists(Path.Combine(dst, @"SubSysRFCalibration_Server.exe")))
            {
                Process process = new Process();
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.FileName = Path.Combine(dst, @"SubSysRFCalibration_Server.exe");
                process.StartInfo.Arguments = arguments;

                try
                {
                    process.Start();
                    // Blocks until the server finishes registering; its exit code is not read, so
                    // only a failure to start reaches the catch.
                    process.WaitForExit();
                }
                catch (Exception e)
                {
                    MessageBox.Show("ERROR: Failed RegisterSuiteTestServer.");
                    // Rethrowing after the message lets the failure propagate out of the installer
                    // method that called this helper.
                    throw e;
                }
                finally
                {
                    // Releases the process handle now rather than at finalization.
                    process.Dispose();
                }
            }
        }

        private void RegisterQSPR3XttParser(bool register, string dst)
        {
            if (File.Exists(Path.Combine(dst, @"QSPR3xttParse.dll")))
            {
                try
                {
                    // regasm is run from the .NET 4.0 32-bit framework folder under the Windows
                    // folder, whichever drive that is on; with /codebase the registry records the
                    // DLL's full path, so the DLL must not move after install.
                    ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\Framework\v4.0.30319\regasm"));
                    psi.WindowStyle = ProcessWindowStyle.Minimized;
                    string dllLoc = Path.Combine(dst, @"QSPR3xttParse.dll");
                    string tlbLoc = Path.Combine(dst, @"QSPR3xttParse.tlb");

                    if (register)
                    {
                        // Registering writes a type library next to the DLL and records the code
                        // base; unregistering passes only the DLL path.
                        psi.Arguments = string.Format("\"{0}\" /tlb:\"{1}\" /codebase", dllLoc, tlbLoc);
                    }
                    else
                    {
                        psi.Arguments = string.Format("/unregister \"{0}\" ", dllLoc);
                    }

                    using (Process p = Process.Start(psi))
                    {
                        // Waiting keeps registration finished before the installer moves on to the
                        // next step.
                        p.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("ERROR: Failed RegisterQSPR3XttParse.");
                    throw e;
                }
            }
        }

        private void UpdateQSPRConfigFiles(string dst)
        {
            WriteLogMsg("\n\nUpdating QSPR config files");

            try
            {
                string configChoice = "";
                try
                {
                    // Parameters returns null for a missing key, so ToString throws and the catch
                    // logs and skips the whole config update; after this block configChoice is
                    // never null.
                    configChoice = Context.Parameters["USERSELECTION"].ToString();

                }
                catch (Exception)
                {
                    WriteLogMsg("\n\nEXCEPTION: USERSELECTION parameter not passed from the installer");
                    return;
                }

                // The root comes from the system folder's drive, e.g. "C:\Windows\system32" gives
                // "C:\", so the workspace config lives on the system drive, not in the install
                // folder.
                string curWorkspaceConfigPath = Path.GetPathRoot(Environment.SystemDirectory) + "Talvavan\\QSPR\\QSPRConfigurations\\Workspace.config";
                string newWorkspaceConfigPath = Path.GetPathRoot(Environment.SystemDirectory) + "Talvavan\\QSPR\\QSPRConfigurations\\Workspace_NEW.config";
                string curFeatureConfigPath = Path.Combine(dst, "Feature.config");
                string newFeatureConfigPath = Path.Combine(dst, "Feature_NEW.config");

                WriteLogMsg("\n\ndst=" + dst);
                WriteLogMsg("\n\nUSERSELECTION=" + configChoice);
                WriteLogMsg("\n\nFeature.config=" + curFeatureConfigPath);
                WriteLogMsg("\n\nWorkspace.config=" + curWorkspaceConfigPath);

                // Any value other than "2", including an empty string, replaces both configs; "2"
                // keeps the existing files.
                if (configChoice != "2" && configChoice != null)
                {
                    WriteLogMsg("\n\nReplacing workspace config with new file");
                    if (File.Exists(newWorkspaceConfigPath))
                    {
                        try
                        {
                            WriteLogMsg("\n\nCopying new workspace config");
                            // Overwrite is allowed so the staged file replaces an existing config;
                            // the staged copy is deleted only after a successful copy, so a failed
                            // copy leaves it in place.
                            File.Copy(newWorkspaceConfigPath, curWorkspaceConfigPath, true);
                            File.Delete(newWorkspaceConfigPath);
                            WriteLogMsg("\n\nFile successfully copied");
                        }
                        catch (Exception ex)
                        {
                            WriteLogMsg("\n\nEXCEPTION copying new workspace config: " + ex.ToString());
                        }
                    }

                    WriteLogMsg("\n\nReplacing feature config with new file");
                    // Checked independently of the workspace step, so a missing or failed
                    // workspace copy does not prevent the feature config from being replaced.
                    if (File.Exists(newFeatureConfigPath))
                    {
                        try
                        {
                            WriteLogMsg("\n\nCopying new feature config");
                            File.Copy(newFeatureConfigPath, curFeatureConfigPath, true);
                            File.Delete(newFeatureConfigPath);
                            WriteLogMsg("\n\nFile successfully copied");
                        }
                        catch (Exception ex)
                        {
                            WriteLogMsg("\n\nEXCEPTION copying new feature config: " + ex.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything outside the inner handlers so the config step never fails the
                // install; it only logs.
                WriteLogMsg("\n\nEXCEPTION updating QSPR config files: " + e.ToString());
            }

            WriteLogMsg("\n\nUpdate QSPR config files done");
        }

        /// <summary>
        /// Appends one timestamped line per call, opening and closing the file each time;
        /// DateTime.Now is formatted with the current culture.
        /// </summary>
        private void WriteLogMsg(string text)
        {
            try
            {
                string filepath = @"C:\Log";
                if (!Directory.Exists(filepath))
                {
                    Directory.CreateDirectory(filepath);
                }

                using (StreamWriter writer = new StreamWriter(@"C:\Log\QDARTInstaller.log", true))
                {
                    writer.WriteLine(string.Format("{0} - ", DateTime.Now)
                                   + text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes every installer parameter, including USERSELECTION, as one "Name=...; Value= ..."
        /// line each; with no parameters only the header is logged.
        /// </summary>
        private void LogInstallProperties()
        {
            StringBuilder sb = new StringBuilder();
            if (Context.Parameters.Count > 0)
            {
                foreach (string key in Context.Parameters.Keys)
                {
                    sb.AppendLine(string.Format("Name={0}; Value= {1}", key, Context.Parameters[key]));
                }
            }
            WriteLogMsg("Properties passed to Custom Actions:\n" + sb.ToString());
        }
        #endregion
    }
}
