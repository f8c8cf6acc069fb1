/*
 * Runs whole exams through the control server's SCANCTRL plug-in, with the reconstruction and
 * control servers shared by the class through the Servers fixture. The constructor rewrites the
 * geometric calibration and opens one session per test instance. Send wraps each command in a
 * control request for that session and parses the reply. Exam sends a 36-projection exam with a
 * 32³ volume and an empty container path, so the reply's DATACONTAINER names the folder used.
 * PollUntilFinished sends STATUS every 100 ms while a caller-supplied check reads
 * DataContainer.xml in that folder. After each exam the tests wait another 3 s before doing
 * anything more.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Evvovik.NGImagingServer.Interfaces;
using Xunit;

namespace Evvovik.Tests
{
    /// <summary>
    /// The reconstruction server and the control server as the README starts them.
    /// </summary>
    public class Servers : IDisposable
    {
        /// <summary>
        /// xUnit builds this fixture once per test class; Dispose stops the control server before
        /// the reconstruction server.
        /// </summary>
        public readonly RecoServer Reco = new RecoServer();
        public readonly ControlServer Control = new ControlServer();

        public void Dispose()
        {
            Control.Dispose();
            Reco.Dispose();
        }
    }

    public class ScanCtrlTests : IClassFixture<Servers>
    {
        private readonly ISession m_Session;

        public ScanCtrlTests(Servers servers)
        {
            // Runs for every test, so geo05.bin is restored even after ReconstructionTests has
            // deleted it.
            ReconstructionTests.WriteGeometricCalibration();
            m_Session = ControlServer.CreateSession(servers.Control.Connect());
        }

        private XmlDocument Send(string command)
        {
            XmlDocument response = new XmlDocument();
            response.LoadXml(m_Session.SendCmd(ControlServer.Request(m_Session.SessionID, "SCANCTRL", command)));
            return response;
        }

        private XmlDocument Exam()
        {
            // The volume description is passed escaped inside an attribute value, and the empty
            // fullpath leaves the container folder to be read from the reply.
            return Send("<COMMAND deviceid=\"{5CB0A1E2-0000-4000-8000-00000000CB01}\"><EXAM value=\"normal\"><OBJECTS><TAKE><VIEW><COMPOSITES><COMPOSITE name=\"Scan\"><COMPONENTS>"
                + "<COMPONENT name=\"ScanData\"><PROPERTIES><PROPERTY name=\"NGNOPARTIMG\" value=\"" + ReconstructionTests.Projections + "\"/></PROPERTIES></COMPONENT>"
                + "<COMPONENT name=\"Volume\"><PROPERTIES><PROPERTY name=\"NGDataDescription\" value=\"&lt;FBPParams&gt;&lt;LibParams&gt;&lt;VolSizeX&gt;32&lt;/VolSizeX&gt;&lt;VolSizeY&gt;32&lt;/VolSizeY&gt;&lt;VolSizeZ&gt;32&lt;/VolSizeZ&gt;&lt;/LibParams&gt;&lt;/FBPParams&gt;\"/></PROPERTIES></COMPONENT>"
                + "</COMPONENTS></COMPOSITE></COMPOSITES></VIEW></TAKE></OBJECTS></EXAM><DATACONTAINER fullpath=\"\"/></COMMAND>");
        }

        private static string Folder(XmlDocument examReply)
        {
            // Backslashes become forward slashes before the path is combined with file names.
            return ((XmlElement)examReply.SelectSingleNode("//DATACONTAINER")).GetAttribute("fullpath").Replace('\\', '/');
        }

        /// <summary>
        /// Polls STATUS until the container is finished (or the scan ends otherwise); the highest
        /// progress seen.
        /// </summary>
        private uint PollUntilFinished(string container, Func<bool> done)
        {
            uint progress = 0;
            // Makes at most 600 polls. If done() is already true, no STATUS is sent and 0 is
            // returned; the maximum is kept, so a lower later reading does not hide earlier
            // progress.
            for (int i = 0; i < 600 && !done(); i++)
            {
                Thread.Sleep(100);
                XmlElement status = (XmlElement)Send("<COMMAND><STATUS/></COMMAND>").SelectSingleNode("//NGIS_BODY/COMMAND/STATUS/PROGRESS");
                progress = Math.Max(progress, uint.Parse(status.GetAttribute("value")));
            }
            return progress;
        }

        private static string ContainerState(string container)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(container, "DataContainer.xml"));
            return doc.SelectSingleNode("//State").InnerText;
        }

        [Fact]
        public void CommandBeforeInitIsAnsweredServiceNotRunning()
        {
            // A bare CBScanCtrl that was never initialised gets the command directly, with no
            // control server involved.
            Evvovik.NGImagingServer.Services.Interfaces.INGCmd cmd = new Evvovik.NGImagingServer.NG_CMD();
            cmd.strXMLBody = "<COMMAND><STATUS/></COMMAND>";
            new Evvovik.NGImagingServer.Services.CBScanCtrl().HandleCmd(ref cmd);

            Assert.Contains("Service not running", cmd.strXMLBody);
        }

        [Fact]
        public void ExamRunsFromTheScanToTheVolumeAndTheNextExamWorksAfterTheRestart()
        {
            // Two exams in a row: the second passes only if a new exam is accepted after the first
            // one ends.
            for (int exam = 0; exam < 2; exam++)
            {
                XmlDocument reply = Exam();
                string container = Folder(reply);
                string sessionId = ((XmlElement)reply.SelectSingleNode("//PROPERTY[@name='NGSESSIONID']")).GetAttribute("value");
                string slice = Path.Combine(container, sessionId + "_vol_0", "slice_016.img");
                // Done only when the container reports finished and slice 16 of the 32-slice
                // volume exists.
                uint progress = PollUntilFinished(container, () => ContainerState(container) == "finished" && File.Exists(slice));

                Assert.Equal("finished", ContainerState(container));
                Assert.True(File.Exists(slice), slice);
                Assert.True(progress > 0);
                Thread.Sleep(3000); // the reconstruction server is restarted after the scan
            }
        }

        [Fact]
        public void SecondExamWhileOneRunsIsRefused()
        {
            // The second exam is sent while the first is still running, and its own reply carries
            // the refusal.
            XmlDocument first = Exam();
            XmlDocument second = Exam();
            string container = Folder(first);
            PollUntilFinished(container, () => ContainerState(container) == "finished");
            Thread.Sleep(3000);

            XmlElement status = (XmlElement)second.SelectSingleNode("//COMMAND/STATUS");
            Assert.Equal("FAILED", status.GetAttribute("value"));
            // The expected error value is (17 << 16) + 272 = 1114112 + 272 = 1114384.
            Assert.Equal(((17 << 16) + 272).ToString(), ((XmlElement)status.SelectSingleNode("ERROR")).GetAttribute("value"));
        }

        [Fact]
        public void DeviceCommandDuringTheScanReachesTheDevice()
        {
            // The log connection opens before the exam so the device's line cannot pass unseen;
            // the first line read is discarded.
            using (TcpClient log = new TcpClient("127.0.0.1", ControlServer.LogPort))
            {
                StreamReader reader = new StreamReader(log.GetStream());
                reader.ReadLine();
                XmlDocument reply = Exam();
                string container = Folder(reply);
                XmlElement accepted = (XmlElement)Send("<COMMAND><DEVICECMD><ChangeXrayParams recordingmode=\"5\"/></DEVICECMD></COMMAND>").SelectSingleNode("//COMMAND/STATUS");
                Assert.Equal("OK", accepted.GetAttribute("value"));
                // Each read may take up to 20 s; a timeout throws and fails the test.
                log.ReceiveTimeout = 20000;
                string line;
                // Lines are skipped until the device reports the new recording mode; end of stream
                // leaves line null and fails the assertion.
                while ((line = reader.ReadLine()) != null && !line.Contains("Changed device recordingmode to: 5"))
                {
                }
                Assert.NotNull(line);
                PollUntilFinished(container, () => ContainerState(container) == "finished");
                Thread.Sleep(3000);
            }
        }

        [Fact]
        public void StopAbortsARunningExam()
        {
            XmlDocument reply = Exam();
            string container = Folder(reply);
            string sessionId = ((XmlElement)reply.SelectSingleNode("//PROPERTY[@name='NGSESSIONID']")).GetAttribute("value");
            // STOP follows the exam reply immediately. After 3 s the raw folder must hold no
            // images, the container must not be finished, and no first slice may exist.
            XmlElement stopped = (XmlElement)Send("<COMMAND><STOP/></COMMAND>").SelectSingleNode("//COMMAND/STATUS");
            Thread.Sleep(3000);

            Assert.Equal("OK", stopped.GetAttribute("value"));
            Assert.Empty(Directory.GetFiles(Path.Combine(container, sessionId + "_raw"), "*.img"));
            Assert.NotEqual("finished", ContainerState(container));
            Assert.False(Directory.Exists(Path.Combine(container, sessionId + "_vol_0")) && File.Exists(Path.Combine(container, sessionId + "_vol_0", "slice_000.img")));
        }
    }
}
