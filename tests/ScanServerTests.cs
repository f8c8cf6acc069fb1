/*
 * Checks the scan server both through the control server's SCANSERVER plug-in and directly through
 * a CBCtrl object. Exam builds the minimal exam command from a projection count and a container
 * path, and ReconstructionTests also uses it to start scans. Send wraps a command in a control
 * request for a session. Raw images appear asynchronously in <session>_raw, so WaitForImages polls
 * for them. The tests check the session handle and the image contents, that HostBreak halts
 * writing, and that status goes WAITING, then RUNNING, then FINISHED with progress reaching 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Evvovik.NGImagingServer;
using Evvovik.NGImagingServer.Interfaces;
using Evvovik.NGImagingServer.Services;
using Evvovik.NGImagingServer.Services.Interfaces;
using norvaLin.Services.IO;
using Xunit;

namespace Evvovik.Tests
{
    public class ScanServerTests : IClassFixture<ControlServer>, IDisposable
    {
        /// <summary>
        /// The ControlServer fixture is shared by all tests in the class; each test opens its own
        /// session on it.
        /// </summary>
        private readonly ControlServer m_Server;
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        public ScanServerTests(ControlServer server)
        {
            m_Server = server;
            Directory.CreateDirectory(m_Container);
        }

        public void Dispose()
        {
            Directory.Delete(m_Container, true);
        }

        /// <summary>
        /// Only NGNOPARTIMG, the image count, is set; the container path goes into DATACONTAINER
        /// fullpath.
        /// </summary>
        public static string Exam(string container, int images)
        {
            return "<COMMAND><EXAM value=\"normal\"><OBJECTS><TAKE><VIEW><COMPOSITES><COMPOSITE name=\"Scan\"><COMPONENTS>"
                + "<COMPONENT name=\"ScanData\"><PROPERTIES><PROPERTY name=\"NGNOPARTIMG\" value=\"" + images + "\"/></PROPERTIES></COMPONENT>"
                + "</COMPONENTS></COMPOSITE></COMPOSITES></VIEW></TAKE></OBJECTS></EXAM>"
                + "<DATACONTAINER fullpath=\"" + container + "\"/></COMMAND>";
        }

        private static XmlDocument Send(ISession session, string command)
        {
            XmlDocument response = new XmlDocument();
            response.LoadXml(session.SendCmd(ControlServer.Request(session.SessionID, "SCANSERVER", command)));
            return response;
        }

        private static string[] WaitForImages(string folder, int count)
        {
            // Waits at most 200 × 50 ms = 10 s. On timeout the files found so far are returned,
            // and GetFiles throws if the folder never appeared.
            for (int i = 0; i < 200 && (!Directory.Exists(folder) || Directory.GetFiles(folder, "*.img").Length < count); i++)
                Thread.Sleep(50);
            string[] files = Directory.GetFiles(folder, "*.img");
            Array.Sort(files);
            return files;
        }

        [Fact]
        public void ExamAnswersTheSessionAndTheDeviceWritesRawImages()
        {
            ISession session = ControlServer.CreateSession(m_Server.Connect());
            XmlDocument response = Send(session, Exam(m_Container, 6));

            // The handle in the command reply must equal the sessionhandle parameter of the
            // scanserver result.
            string handle = response.SelectSingleNode("//NGIS_BODY/COMMAND/SESSIONHANDLE").InnerText;
            string sessionId = ((XmlElement)response.SelectSingleNode("//COMPONENT[@name='ScanData']//PROPERTY[@name='NGSESSIONID']")).GetAttribute("value");
            Assert.Equal(handle, ((XmlElement)response.SelectSingleNode("//RESULT[@name='scanserver']/PARAMS/PARAM[@name='sessionhandle']")).GetAttribute("value"));
            string[] files = WaitForImages(Path.Combine(m_Container, sessionId + "_raw"), 6);

            Assert.Equal(6, files.Length);
            Assert.EndsWith(sessionId + "_001.img", files[0]);
            Thread.Sleep(200);
            IMGImageFile image = new IMGImageFile();
            ushort[] pixels = image.Read(files[0]);
            // With a width of 96, index 48 * 96 + 48 is row 48, column 48, compared against the
            // corner pixel 0.
            Assert.Equal(96u, image.Width);
            Assert.Equal(1, image.CBTag.PartImageNo);
            // The header records the image's 1-based number and the total of 6.
            Assert.Equal(6, image.CBTag.NoOfPartImages);
            Assert.True(pixels[48 * 96 + 48] < pixels[0], "the phantom attenuates the centre of the projection");
        }

        [Fact]
        public void HostBreakStopsTheAcquisitionAndAnswersOk()
        {
            ISession session = ControlServer.CreateSession(m_Server.Connect());
            // 500 images keep the scan running long enough to interrupt it after the first 3
            // arrive.
            XmlDocument response = Send(session, Exam(m_Container, 500));
            string sessionId = ((XmlElement)response.SelectSingleNode("//PROPERTY[@name='NGSESSIONID']")).GetAttribute("value");
            string folder = Path.Combine(m_Container, sessionId + "_raw");
            WaitForImages(folder, 3);

            // The session handle is formed as SH followed by the session id.
            response = Send(session, "<COMMAND><DEVICECMD><HostBreak/></DEVICECMD><SESSIONHANDLE>SH" + sessionId + "</SESSIONHANDLE></COMMAND>");
            Assert.Equal("OK", ((XmlElement)response.SelectSingleNode("//DEVICECMD/HostBreak/RESULT")).GetAttribute("value"));
            // The file count is taken right after the break and again 300 ms later; equal counts
            // show writing has stopped.
            int written = Directory.GetFiles(folder, "*.img").Length;
            Thread.Sleep(300);
            Assert.Equal(written, Directory.GetFiles(folder, "*.img").Length);
            Assert.True(written < 500);
        }

        [Fact]
        public void StatusPolledDuringTheScanGoesFromReadyThroughRunningToFinished()
        {
            // The device is used without a control server: a ServerFacade is attached, Init must
            // succeed, and Run comes before HandleCmd.
            CBCtrl device = new CBCtrl();
            device.ServerFacadeInterface = new ServerFacade();
            Assert.True(device.Init());
            device.Run();
            NG_CMD cmd = new NG_CMD();
            cmd.strXMLBody = Exam(m_Container, 20);
            INGCmd command = cmd;
            device.HandleCmd(ref command);

            List<State> states = new List<State>();
            List<uint> progress = new List<uint>();
            // Samples every 10 ms, at most 400 times, stopping at the first FINISHED.
            for (int i = 0; i < 400 && (states.Count == 0 || states[states.Count - 1] != State.FINISHED); i++)
            {
                IServiceStatus status = device.GetStatus();
                states.Add(status.State);
                progress.Add(status.Progress);
                Thread.Sleep(10);
            }

            // The first sample, taken straight after the exam command, must be WAITING.
            Assert.Equal(State.WAITING, states[0]);
            Assert.Contains(State.RUNNING, states);
            Assert.Equal(State.FINISHED, states[states.Count - 1]);
            Assert.Equal(100u, progress[progress.Count - 1]);
            Assert.Contains(progress, p => p > 0 && p < 100);
        }
    }
}
