// Stand-in for Windows' InstallUtil.exe. Mono's installutil and System.Configuration.Install give an
// installer no Context, no parameters and no saved state, so this host does that part:
//     mono InstallUtil.exe [/u] [/name=value ...] path/to/Assembly.dll
// It runs the assembly's public [RunInstaller(true)] installers: Install then Commit, Rollback when
// either throws; with /u, Uninstall with the state that the install saved beside the assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            bool uninstall = false;
            string assemblyPath = null;
            // Mono's InstallContext parser keeps the leading slash in the key and turns "1" into
            // "true", so the /name=value entries are set on Parameters here, as InstallUtil.exe
            // passes them.
            InstallContext context = new InstallContext();
            foreach (string arg in args)
            {
                int equals = arg.IndexOf('=');
                if (arg == "/u")
                {
                    uninstall = true;
                }
                else if (arg.StartsWith("/") && equals > 1)
                {
                    context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
                }
                else
                {
                    assemblyPath = Path.GetFullPath(arg);
                }
            }
            if (assemblyPath == null)
            {
                Console.Error.WriteLine("usage: InstallUtil.exe [/u] [/name=value ...] assembly.dll");
                return 1;
            }

            List<Installer> installers = new List<Installer>();
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (typeof(Installer).IsAssignableFrom(type) && !type.IsAbstract && runInstaller != null && runInstaller.RunInstaller)
                {
                    Installer installer = (Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    installers.Add(installer);
                }
            }

            // The state lives beside the assembly, under its name, so that /u finds it later.
            string statePath = Path.ChangeExtension(assemblyPath, ".InstallState");
            BinaryFormatter formatter = new BinaryFormatter();
            if (uninstall)
            {
                IDictionary savedState;
                using (FileStream stream = File.OpenRead(statePath))
                {
                    savedState = (IDictionary)formatter.Deserialize(stream);
                }
                foreach (Installer installer in installers)
                {
                    installer.Uninstall(savedState);
                }
                File.Delete(statePath);
                return 0;
            }

            Hashtable state = new Hashtable();
            try
            {
                foreach (Installer installer in installers)
                {
                    installer.Install(state);
                }
                foreach (Installer installer in installers)
                {
                    installer.Commit(state);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Install failed, rolling back: " + e);
                foreach (Installer installer in installers)
                {
                    // A failed rollback is reported and the others still run, as the install has
                    // failed either way.
                    try
                    {
                        installer.Rollback(state);
                    }
                    catch (Exception rollbackError)
                    {
                        Console.Error.WriteLine("Rollback failed: " + rollbackError);
                    }
                }
                return 1;
            }
            using (FileStream stream = File.Create(statePath))
            {
                formatter.Serialize(stream, state);
            }
            return 0;
        }
    }
}
