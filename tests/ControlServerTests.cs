/*
 * Checks the control server from outside, and a few of its parts in process. The ControlServer
 * class fixture gives all tests of the first class one running server, reached over Remoting for
 * sessions and commands and over a plain socket for the log stream. Two tests exercise the
 * ActiveObject work queue and ServiceStatus directly, without the server. A separate class starts
 * its own server to check that stopping the service closes both ports.
 */
using System.IO;
using System.Net.Sockets;
using System.Xml;
using Evvovik.NGImagingServer.Interfaces;
using Xunit;

namespace Evvovik.Tests
{
    public class ControlServerTests : IClassFixture<ControlServer>
    {
        private readonly ControlServer m_Server;

        public ControlServerTests(ControlServer server)
        {
            m_Server = server;
        }

        /// <summary>
        /// A STATUS command in the request envelope, addressed to the given service provider.
        /// </summary>
        private static string Request(ulong sessionId, string address)
        {
            return ControlServer.Request(sessionId, address, "<COMMAND><STATUS/></COMMAND>");
        }

        /// <summary>
        /// Records the thread that handled each item; the blocking collection lets the test wait
        /// for an item with a timeout.
        /// </summary>
        private class Worker : Evvovik.NGActiveObject.ActiveObject
        {
            public readonly System.Collections.Concurrent.BlockingCollection<int> Threads = new System.Collections.Concurrent.BlockingCollection<int>();

            public override void HandleObject(object WorkItem)
            {
                Threads.Add(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }
        }

        [Fact]
        public void ReporterQueueHandlesItemsAfterStartAndRestartOnOneWorker()
        {
            Worker queue = new Worker();
            // The idle pause below is four times this timeout.
            queue.WorkerTimeout = 100;
            queue.Start();
            queue.Add("first");
            int worker, next;
            Assert.True(queue.Threads.TryTake(out worker, 2000), "handled after Start");
            // an idle worker is not taken for a stuck one
            System.Threading.Thread.Sleep(400);
            queue.Add("second");
            Assert.True(queue.Threads.TryTake(out next, 2000));
            // The same thread id shows that the worker idle for 400 ms was kept rather than
            // replaced.
            Assert.Equal(worker, next);
            queue.Stop();
            // After the restart, only whether the item is handled is checked, not by which thread.
            queue.Start();
            queue.Add("third");
            Assert.True(queue.Threads.TryTake(out next, 2000), "handled after a restart");
            queue.Stop();
        }

        [Fact]
        public void StatusKeepsAFailureCodeAndGoesIntoAStatusRoot()
        {
            Evvovik.NGImagingServer.Services.Interfaces.ServiceStatus status = new Evvovik.NGImagingServer.Services.Interfaces.ServiceStatus();
            status.Name = "RECOSERVER";
            // unchecked keeps the bit pattern of 0x80004005 as a negative int; the XML must show
            // it as those eight hex digits, not as a signed value.
            status.Error.HResult = unchecked((int)0x80004005);
            Assert.Contains("hex=\"80004005\"", status.Error.GetXmlString());

            string reply = "<STATUS/>";
            // Given a bare STATUS reply, UpdateStatus must produce a STATUS root holding the
            // service's own STATUS element.
            status.UpdateStatus(ref reply, "");
            Assert.StartsWith("<STATUS><STATUS", reply);
        }

        [Fact]
        public void SessionIsCreatedAndDeleted()
        {
            INGISRemoteService service = m_Server.Connect();
            ISession first = ControlServer.CreateSession(service);
            ISession second = ControlServer.CreateSession(service);

            Assert.True(first.SessionID > 0);
            Assert.NotEqual(first.SessionID, second.SessionID);
            Assert.Equal("test client", first.ClientDescription);
            Assert.Equal("Evvovik Control Server", first.GetServerInformation());
            // An empty property table gives null rather than a session or an exception.
            Assert.Null(service.CreateSession(new System.Collections.Hashtable()));
            service.DeleteSession(first.SessionID);
            service.DeleteSession(second.SessionID);
        }

        [Fact]
        public void CommandForUnservedAddressGetsFailedResponseOfItsRequest()
        {
            ISession session = ControlServer.CreateSession(m_Server.Connect());

            XmlDocument response = new XmlDocument();
            response.LoadXml(session.SendCmd(Request(session.SessionID, "NOSUCHSERVICE")));

            XmlElement header = (XmlElement)response.SelectSingleNode("/NGIS/NGIS_HEADER");
            Assert.Equal("RESPONSE", header.GetAttribute("type"));
            Assert.Equal(session.SessionID.ToString(), header.GetAttribute("sessionid"));
            Assert.Equal("NOSUCHSERVICE", header.SelectSingleNode("SERVICEPROVIDER").InnerText);
            XmlElement status = (XmlElement)response.SelectSingleNode("/NGIS/NGIS_BODY/COMMAND/STATUS");
            Assert.Equal("FAILED", status.GetAttribute("value"));
            // The code's decimal form, (19 << 16) + 269 = 1245453, must appear somewhere in the
            // status element.
            Assert.Contains(((19 << 16) + 269).ToString(), status.OuterXml);
        }

        [Fact]
        public void LogLinesStreamOnTheLogPort()
        {
            // Connecting before the session is created makes the greeting and the session line the
            // first two lines read; any other log line in between would fail the match.
            using (TcpClient client = new TcpClient("127.0.0.1", ControlServer.LogPort))
            {
                StreamReader reader = new StreamReader(client.GetStream());
                Assert.StartsWith("Connected to Evvovik Control Server", reader.ReadLine());
                ISession session = ControlServer.CreateSession(m_Server.Connect());
                // The timestamp is hours, minutes, seconds and milliseconds, all separated by
                // colons.
                Assert.Matches(@"^\d\d:\d\d:\d\d:\d\d\d \[Information\] Session " + session.SessionID + " created for test client", reader.ReadLine());
            }
        }
    }

    /// <summary>
    /// No fixture here: the test builds its own server, which needs the fixed ports free when it
    /// starts.
    /// </summary>
    public class ControlServerStopTests
    {
        [Fact]
        public void StoppingTheServiceEndsTheServer()
        {
            ControlServer server = new ControlServer();
            // Stop only ends the process; both ports must then close as well.
            Assert.True(server.Stop());
            ControlServer.WaitForPort(ControlServer.Port, false);
            ControlServer.WaitForPort(ControlServer.LogPort, false);
        }
    }
}
