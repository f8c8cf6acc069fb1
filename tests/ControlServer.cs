/*
 * Starts the control server as an external mono-service process for tests and stops it again. The
 * constructor launches it with a fresh lock file and waits until the command and log ports accept
 * connections. Connect and CreateSession reach it over .NET Remoting, and Request wraps a command
 * in the request envelope. Stop or Dispose end the process through the pid written to the lock
 * file. Tests run one at a time, which matters because every instance uses the same fixed ports.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Evvovik.NGImagingServer.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvovik.Tests
{
    /// <summary>
    /// The control server as the README starts it: mono-service on the built NGServerService.exe.
    /// </summary>
    public class ControlServer : IDisposable
    {
        public const int Port = 8080, LogPort = 8081;
        /// <summary>
        /// The bin folder two levels above the test assembly's folder, given to mono-service as its
        /// working directory.
        /// </summary>
        public static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));
        private readonly string m_LockFile = Path.GetTempFileName();
        private static bool s_ChannelRegistered;

        public ControlServer()
        {
            // GetTempFileName creates the file, so it is deleted at once: the service writes its
            // pid there, and Dispose treats the file's existence as the sign that a service was
            // started.
            File.Delete(m_LockFile);
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "-d:" + Bin + " -l:" + m_LockFile + " NGServerService.exe");
            start.UseShellExecute = false;
            // MONO_IOMAP=all makes Mono resolve file paths regardless of case and separator style.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Only the launcher is awaited; readiness is taken from the ports instead.
            Process.Start(start).WaitForExit();
            WaitForPort(Port, true);
            WaitForPort(LogPort, true);
            // Registering a second TcpClientChannel in one process throws, so the static flag lets
            // several instances share the first one.
            if (!s_ChannelRegistered)
                ChannelServices.RegisterChannel(new TcpClientChannel(), false);
            s_ChannelRegistered = true;
        }

        public static void WaitForPort(int port, bool open)
        {
            // Tries 150 times, 100 ms apart (about 15 s plus connect time), until the port's
            // state, accepting or refusing, matches open.
            for (int i = 0; i < 150; i++)
            {
                bool isOpen = true;
                try { new TcpClient("127.0.0.1", port).Close(); }
                catch (SocketException) { isOpen = false; }
                if (isOpen == open)
                    return;
                Thread.Sleep(100);
            }
            throw new TimeoutException("port " + port + (open ? " not open" : " still open"));
        }

        public INGISRemoteService Connect()
        {
            // Returns a remoting proxy; no connection is made until its first call.
            return (INGISRemoteService)Activator.GetObject(typeof(INGISRemoteService), "tcp://localhost:" + Port + "/NGISRemoteService");
        }

        public static ISession CreateSession(INGISRemoteService service)
        {
            Hashtable props = new Hashtable();
            props["ClientInformation"] = "test client";
            props["ServerIPAddress"] = "127.0.0.1";
            return service.CreateSession(props);
        }

        public static string Request(ulong sessionId, string address, string command)
        {
            return "<NGIS><NGIS_HEADER sessionid=\"" + sessionId + "\" type=\"REQUEST\" time=\"2026-12-13T10:00:00\">"
                + "<SERVICEPROVIDER>" + address + "</SERVICEPROVIDER></NGIS_HEADER>"
                + "<NGIS_BODY>" + command + "</NGIS_BODY></NGIS>";
        }

        /// <summary>
        /// Stops the service as the README does (SIGTERM to the process in the lock file) and
        /// tells whether the process ended within 20 s.
        /// </summary>
        public bool Stop()
        {
            string pid = File.ReadAllText(m_LockFile).Trim();
            // kill with no signal option sends SIGTERM; the loop then watches /proc, which exists
            // on Linux, for up to 200 x 100 ms.
            Process.Start("kill", pid).WaitForExit();
            for (int i = 0; i < 200 && Directory.Exists("/proc/" + pid); i++)
                Thread.Sleep(100);
            return !Directory.Exists("/proc/" + pid);
        }

        public void Dispose()
        {
            // No lock file means no service was started, so there is nothing to stop.
            if (!File.Exists(m_LockFile))
                return;
            Stop();
            File.Delete(m_LockFile);
            // Waits until the port refuses connections so the next server can listen on it; Stop's
            // result is not checked here.
            WaitForPort(Port, false);
        }
    }
}
