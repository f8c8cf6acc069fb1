/*
 * Runs the reconstruction server in the foreground. It logs each client connection and listens
 * again after each disconnect. It starts the service and, if it can, the reporter, then blocks
 * until SIGTERM or SIGINT and stops the service.
 */
using System;
using Mono.Unix;
using Mono.Unix.Native;
using norvaLin.Services.Reconstruction.CBReco;

namespace CBRecoService
{
    /// <summary>
    /// The reconstruction server: serves one client at a time until SIGTERM or SIGINT.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            CBRecoServer server = new CBRecoServer();
            server.ClientConnected += (address, port) => Console.WriteLine("Client connected: " + address + ":" + port);
            // Listening restarts after each disconnect so the next client can connect.
            server.ClientDisconnected += (address, port) => server.StartListening();
            server.StartService();
            // A reporter that fails to start is not fatal; the server runs on without it.
            try
            {
                server.StartReporter();
            }
            catch (Exception e)
            {
                Console.WriteLine("Reporter not started: " + e.Message);
            }
            server.StartListening();
            // Blocks the main thread until either signal arrives, so StopService runs only at
            // shutdown.
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            server.StopService();
        }
    }
}
