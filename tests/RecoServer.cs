using System;
using System.Diagnostics;
using System.IO;
using norvaLin.Services.Reconstruction.CBReco;

namespace Evvovik.Tests
{
    /// <summary>
    /// The reconstruction server as the README starts it: mono CBRecoService.exe, on port 7500.
    /// </summary>
    public class RecoServer : IDisposable
    {
        public const int Port = 7500;
        private readonly Process m_Process;

        public RecoServer()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "CBRecoService.exe");
            start.WorkingDirectory = ControlServer.Bin;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_Process = Process.Start(start);
            // A connection that sends nothing would hold the one client place, so the server's
            // own word tells when it listens.
            System.Threading.ManualResetEvent ready = new System.Threading.ManualResetEvent(false);
            m_Process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains("Ready for connection"))
                    ready.Set();
            };
            m_Process.BeginOutputReadLine();
            if (!ready.WaitOne(30000))
                throw new TimeoutException("CBRecoService did not start");
        }

        public static CBReco Connect()
        {
            CBReco client = new CBReco();
            client.Connect("127.0.0.1", Port);
            return client;
        }

        public void Dispose()
        {
            // the control server's watchdog may have restarted it as its own child
            Process.Start("pkill", "-f CBRecoService.exe").WaitForExit();
            m_Process.WaitForExit(20000);
            ControlServer.WaitForPort(Port, false);
        }

        /// <summary>
        /// An exam for the scan session as the control server sends it: ScanData with the image
        /// count, and the given data descriptions of the corrected images and of the volume.
        /// </summary>
        public static string Exam(string container, string sessionId, int images, string correction, string volume)
        {
            return "<COMMAND><EXAM value=\"normal\"><OBJECTS><TAKE><VIEW><COMPOSITES><COMPOSITE name=\"Scan\"><COMPONENTS>"
                + "<COMPONENT name=\"ScanData\"><PROPERTIES><PROPERTY name=\"NGSESSIONID\" value=\"" + sessionId + "\"/>"
                + "<PROPERTY name=\"NGNOPARTIMG\" value=\"" + images + "\"/></PROPERTIES></COMPONENT>"
                + (correction == null ? "" : "<COMPONENT name=\"CorrectedImages\"><PROPERTIES><PROPERTY name=\"NGDataDescription\" value=\"" + System.Security.SecurityElement.Escape(correction) + "\"/></PROPERTIES></COMPONENT>")
                + (volume == null ? "" : "<COMPONENT name=\"Volume\"><PROPERTIES><PROPERTY name=\"NGDataDescription\" value=\"" + System.Security.SecurityElement.Escape(volume) + "\"/></PROPERTIES></COMPONENT>")
                + "</COMPONENTS></COMPOSITE></COMPOSITES></VIEW></TAKE></OBJECTS></EXAM>"
                + "<DATACONTAINER fullpath=\"" + container + "\"/></COMMAND>";
        }

        /// <summary>
        /// Runs a job as RECOSERVER does: Initialize, Start, NextImage for each raw file (the
        /// commands go to the server before the last one), then waits for the end; the final status.
        /// </summary>
        public static TaskStatus Run(string job, string[] files, params string[] commands)
        {
            CBReco client = Connect();
            try
            {
                client.Initialize(job);
                client.Start();
                for (int i = 0; i < files.Length; i++)
                {
                    if (i == files.Length - 1)
                        foreach (string command in commands)
                            client.Command(command);
                    client.NextImage(new TaskImage(files[i], 0, 0, i).GetXmlString());
                }
                return WaitForState(client, TaskState.cCompleted);
            }
            finally
            {
                client.Release();
                client.Disconnect();
            }
        }

        public static TaskStatus WaitForState(CBReco client, TaskState state)
        {
            TaskStatus status = TaskStatus.FromXml(client.Status);
            for (int i = 0; i < 300 && status.State != state && status.Error == null; i++)
            {
                System.Threading.Thread.Sleep(100);
                status = TaskStatus.FromXml(client.Status);
            }
            return status;
        }
    }
}
