// Stand-in for SubSysRFCalibration_Server.exe, the calibration COM server: it drives test equipment
// and cannot be had here. It only keeps the registration state that CustomInstall changes:
// /regserver writes SubSysRFCalibration_Server.registered beside the exe, /unregister deletes it.
using System;
using System.IO;

namespace SubSysRFCalibration_Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SubSysRFCalibration_Server.registered");
            if (args.Length == 1 && args[0] == "/regserver")
            {
                File.WriteAllText(marker, "");
                return 0;
            }
            if (args.Length == 1 && args[0] == "/unregister")
            {
                File.Delete(marker);
                return 0;
            }
            return 1;
        }
    }
}
