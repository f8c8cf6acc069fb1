// Stand-in for the Windows service manager's ServiceController (System.ServiceProcess), which
// Mono does not implement on Linux, for the two services the tray controller handles, run as the
// README runs them from the program's folder: "Evvovik Control Server" (mono-service with the lock
// file /tmp/NGServerService.lock; running once it takes remoting clients on its NGServerIPPort) and
// "CBRecoService" (CBRecoService.exe). Compiled into the tray
// controller, where it binds before System.ServiceProcess.ServiceController.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Xml;
using System.Threading;

namespace Evvovik.NGServerController {
    public class ServiceController {
        public const string ControlServer = "Evvovik Control Server", RecoService = "CBRecoService";
        private static readonly string LockFile = Path.Combine(Path.GetTempPath(), "NGServerService.lock");
        private static readonly string Folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);
        private string m_ServiceName = "";
        private string m_MachineName = ".";
        private ServiceControllerStatus? m_Status;

        public string ServiceName {
            get { return m_ServiceName; }
            set { m_ServiceName = value; }
        }

        public string MachineName {
            get { return m_MachineName; }
            set { m_MachineName = value; }
        }

        /// <summary>Asked when first read after a Refresh, Start or Stop, then kept.</summary>
        public ServiceControllerStatus Status {
            get {
                if (m_Status == null)
                    m_Status = Query();
                return m_Status.Value;
            }
        }

        public bool CanStop {
            get { return Status == ServiceControllerStatus.Running; }
        }

        private void Check() {
            if (m_MachineName != "." && m_MachineName != "" && m_MachineName != Environment.MachineName)
                throw new InvalidOperationException("Cannot open Service Control Manager on computer '" + m_MachineName + "'.");
            if (m_ServiceName != ControlServer && m_ServiceName != RecoService)
                throw new InvalidOperationException("Service " + m_ServiceName + " was not found on computer '" + m_MachineName + "'.");
        }

        /// <summary>The processes of the service: by the lock file or by the program's command line.</summary>
        private int[] Processes() {
            Check();
            if (m_ServiceName == ControlServer) {
                if (!File.Exists(LockFile))
                    return new int[0];
                string pid = File.ReadAllText(LockFile).Trim();
                return Directory.Exists("/proc/" + pid) ? new[] { int.Parse(pid) } : new int[0];
            }
            return Array.ConvertAll(Array.FindAll(Directory.GetDirectories("/proc"), dir => {
                string cmdline = Path.Combine(dir, "cmdline");
                try { return File.Exists(cmdline) && File.ReadAllText(cmdline).Contains("CBRecoService.exe"); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }), dir => int.Parse(Path.GetFileName(dir)));
        }

        private ServiceControllerStatus Query() {
            if (Processes().Length == 0)
                return ServiceControllerStatus.Stopped;
            return m_ServiceName == RecoService || Listening() ? ServiceControllerStatus.Running : ServiceControllerStatus.StartPending;
        }

        public void Refresh() {
            m_Status = null;
        }

        /// <summary>Whether the control server takes clients on the port of its settings.</summary>
        private static bool Listening() {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(Folder, "NGServerService.exe.config"));
            XmlElement port = (XmlElement)config.SelectSingleNode("//appSettings/add[@key='NGServerIPPort']");
            try {
                new TcpClient("127.0.0.1", int.Parse(port.GetAttribute("value"))).Close();
                return true;
            }
            catch (SocketException) {
                return false;
            }
        }

        public void Start() {
            Refresh();
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException("An instance of the service is already running.");
            ProcessStartInfo start = m_ServiceName == ControlServer
                ? new ProcessStartInfo("mono-service", "-d:" + Folder + " -l:" + LockFile + " NGServerService.exe")
                : new ProcessStartInfo(Path.Combine(Folder, "CBRecoService.exe"));
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(start);
            Refresh();
        }

        /// <summary>Ends the service's processes as a service is stopped (SIGTERM).</summary>
        public void Stop() {
            foreach (int pid in Processes())
                Process.Start("kill", pid.ToString()).WaitForExit();
            Refresh();
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout) {
            DateTime end = DateTime.Now + timeout;
            for (Refresh(); Status != status; Refresh()) {
                if (DateTime.Now > end)
                    throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }
}
