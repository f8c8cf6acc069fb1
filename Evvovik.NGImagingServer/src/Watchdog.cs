using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// Restarts the reconstruction server after a scan, as the settings say it is run (Recopath,
    /// Recoapplication, Recoprocess), and has RECOSERVER connect to it anew. RECOSERVER is told
    /// first, so that none of its calls waits on the old server when it goes.
    /// </summary>
    public class Watchdog
    {
        private static Watchdog objSingleton;

        private Watchdog()
        {
        }

        public static Watchdog getInstance()
        {
            lock (typeof(Watchdog))
            {
                if (objSingleton == null)
                    objSingleton = new Watchdog();
                return objSingleton;
            }
        }

        public void RestartReco()
        {
            Reporter reporter = Reporter.getInstance();
            string strPath = ConfigurationManager.AppSettings.Get("Recopath");
            string strApplication = ConfigurationManager.AppSettings.Get("Recoapplication");
            string strProcess = ConfigurationManager.AppSettings.Get("Recoprocess");
            INGService reco = ServicePluginManager.getInstance("Services").FindService("RECOSERVER");
            if (reco != null)
            {
                reco.SendMsg(new ServiceMsg(ServiceMsg.Event.cShutdown, "").Serialize());
                System.Threading.Thread.Sleep(500);
            }
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    if (!IsReco(process, strProcess, strApplication))
                        continue;
                    reporter.Information("Stopping " + strProcess + " (" + process.Id + ")");
                    process.Kill();
                    process.WaitForExit(10000);
                }
                ProcessStartInfo start = new ProcessStartInfo(Path.GetFullPath(Path.Combine(strPath, strApplication)));
                start.WorkingDirectory = strPath;
                start.UseShellExecute = false;
                reporter.Information("Starting " + strApplication + " (" + Process.Start(start).Id + ")");
            }
            catch (Exception e)
            {
                reporter.Error("Could not restart the reconstruction server: " + e.Message);
            }
        }

        /// <summary>
        /// The process of the reconstruction server: named Recoprocess, or under Mono, where it is
        /// named mono, the one whose command line runs Recoapplication. A process that has ended
        /// since the list was taken is none.
        /// </summary>
        private static bool IsReco(Process process, string strProcess, string strApplication)
        {
            try
            {
                if (process.ProcessName == strProcess)
                    return true;
                string strCmdLine = "/proc/" + process.Id + "/cmdline";
                return process.ProcessName.StartsWith("mono") && File.Exists(strCmdLine)
                    && File.ReadAllText(strCmdLine).Contains(strApplication);
            }
            catch (Exception e) when (e is InvalidOperationException || e is IOException)
            {
                return false;
            }
        }
    }
}
