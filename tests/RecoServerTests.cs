/*
 * Exercises the reconstruction server through one client per test, sharing one RecoServer fixture
 * across the class. Each test gets a fresh temporary container, and m_Client connects only when
 * first read. Dispose releases and disconnects that client only if a test used it, then deletes
 * the container. The tests cover the information and status answers, and an exam being initialised
 * and then fed raw images until it completes. They also cover a job that names an unavailable
 * correction plug-in, the copylogfiles and unknown-command replies, and a status request routed
 * through the control server's RECOSERVER plug-in.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using Evvovik.NGImagingServer.Interfaces;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.CBReco;
using Xunit;

namespace Evvovik.Tests
{
    public class RecoServerTests : IClassFixture<RecoServer>, IDisposable
    {
        /// <summary>
        /// The trailing slash matters because tests also build paths by plain concatenation, as in
        /// m_Container + "4711.xml".
        /// </summary>
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
        /// <summary>
        /// Stays null until m_Client is first read, so a test that never talks to the server never
        /// connects.
        /// </summary>
        private CBReco m_Connected;

        public RecoServerTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Container);
        }

        /// <summary>
        /// The server serves one client at a time: connected on first use, released and
        /// disconnected after the test.
        /// </summary>
        private CBReco m_Client
        {
            // The ?? assignment connects once and caches the client for every later read in the
            // same test instance.
            get { return m_Connected ?? (m_Connected = RecoServer.Connect()); }
        }

        public void Dispose()
        {
            // Skipped when no test step read m_Client; otherwise the client is released and
            // disconnected before the container goes.
            if (m_Connected != null)
            {
                m_Connected.Release();
                m_Connected.Disconnect();
            }
            // The recursive delete also removes raw images, job files and copied logs written into
            // the container.
            Directory.Delete(m_Container, true);
        }

        /// <summary>
        /// Raw projections as the scan device leaves them: &lt;sid&gt;_raw/&lt;sid&gt;_NNN.img.
        /// </summary>
        private string[] WriteRawImages(string sessionId, int count)
        {
            // The folder is the session id plus _raw, e.g. 4711_raw for session 4711.
            string raw = Path.Combine(m_Container, sessionId + "_raw");
            Directory.CreateDirectory(raw);
            return Enumerable.Range(1, count).Select(n =>
            {
                // D3 pads the index to three digits, so image 1 of session 4711 becomes
                // 4711_001.img and names sort in acquisition order.
                string file = Path.Combine(raw, sessionId + "_" + n.ToString("D3") + ".img");
                // Each 8×8 image stores its 1-based number in PartImageNo and holds 64 equal
                // pixels of 100·n, e.g. 300 for the third image.
                IMGImageFile image = new IMGImageFile(8, 8);
                image.CBTag.PartImageNo = (ushort)n;
                image.Write(file, Enumerable.Repeat((ushort)(100 * n), 64).ToArray());
                return file;
            }).ToArray();
        }

        [Fact]
        public void InformationAndStatusAnswerTheClient()
        {
            // Both answers are XML strings: GetInfoTable turns the information into key/value
            // pairs and FromXml parses the status.
            Hashtable info = CBRecoCommand.GetInfoTable(m_Client.Information);
            TaskStatus status = TaskStatus.FromXml(m_Client.Status);

            Assert.Equal("True", info["ClientConnected"]);
            Assert.Equal("127.0.0.1", info["ClientIP"]);
            Assert.True(info.ContainsKey("Version"));
            // Either state is accepted for a client that has only just connected.
            Assert.Contains(status.State, new[] { TaskState.cIdle, TaskState.cReleased });
        }

        [Fact]
        public void ExamIsInitializedAndItsImagesRunToTheEnd()
        {
            string[] files = WriteRawImages("4711", 3);
            // Session 4711 is announced with 3 images; the correction argument is only an XML
            // comment, so no plug-in is named, and the volume argument is null.
            TaskStatus status = TaskStatus.FromXml(m_Client.Initialize(RecoServer.Exam(m_Container, "4711", 3, "<!-- no correction plug-in -->", null)));

            Assert.Equal(TaskState.cReady, status.State);
            // Initialize writes the exam file and the job file 4711_cbreco.xml into the container,
            // and the job must record all 3 expected input images.
            Assert.True(File.Exists(m_Container + "4711.xml"));
            XmlDocument job = new XmlDocument();
            job.Load(m_Container + "4711_cbreco.xml");
            Assert.Equal("3", job.SelectSingleNode("/Reco/RecoParams/ImageInCount").InnerText);

            // Start comes before the images; each file is passed as TaskImage XML with its index i
            // as the last argument.
            m_Client.Start();
            for (int i = 0; i < files.Length; i++)
                m_Client.NextImage(new TaskImage(files[i], 0, 0, i).GetXmlString());
            // Blocks until cCompleted; after 3 images the status must show 3 processed and
            // progress 100.
            status = RecoServer.WaitForState(m_Client, TaskState.cCompleted);

            Assert.Null(status.Error);
            Assert.Equal(TaskState.cCompleted, status.State);
            Assert.Equal(3u, status.ProcessedImageNumber);
            Assert.Equal(100u, status.Progress);
        }

        [Fact]
        public void JobNamingAMissingPluginFailsWithTaskError()
        {
            // Unlike the working exam, the correction argument names a plug-in that does not
            // exist, so Initialize answers with an error rather than cReady.
            TaskStatus status = TaskStatus.FromXml(m_Client.Initialize(RecoServer.Exam(m_Container, "4712", 3,
                "<CorrectionPlugin><Name>NoSuchCorrection</Name></CorrectionPlugin>", null)));

            Assert.NotNull(status.Error);
            Assert.Equal("HiTaskManagerInitError", status.Error.Name);
            Assert.Equal(0x00300001, status.Error.ErrorCode);
            Assert.NotEqual(TaskState.cReady, status.State);
        }

        [Fact]
        public void CopyLogFilesCopiesDayFoldersAndUnknownCommandFails()
        {
            XmlDocument answer = new XmlDocument();
            // copylogfiles takes a value and a DATACONTAINER whose fullpath is the destination;
            // the root's value attribute is OK or FAILED.
            answer.LoadXml(m_Client.Command("<COMMAND><CMD name=\"copylogfiles\" value=\"2\"/><DATACONTAINER fullpath=\"" + m_Container + "\"/></COMMAND>"));
            Assert.Equal("OK", answer.DocumentElement.GetAttribute("value"));
            // a second copy into the same folder overwrites the first
            answer.LoadXml(m_Client.Command("<COMMAND><CMD name=\"copylogfiles\" value=\"2\"/><DATACONTAINER fullpath=\"" + m_Container + "\"/></COMMAND>"));
            Assert.Equal("OK", answer.DocumentElement.GetAttribute("value"));
            // The logs land in CBRecoServerLog/<today as yyyyMMdd> under the container; the path
            // doubles as the failure message.
            string copied = Path.Combine(m_Container, "CBRecoServerLog", DateTime.Today.ToString("yyyyMMdd"));
            Assert.True(File.Exists(Path.Combine(copied, "CBRecoServer.log")), copied);

            // An unknown command name fails, and the message echoes that name.
            answer.LoadXml(m_Client.Command("<COMMAND><CMD name=\"nosuchcommand\"/></COMMAND>"));
            Assert.Equal("FAILED", answer.DocumentElement.GetAttribute("value"));
            Assert.Contains("nosuchcommand", answer.SelectSingleNode("//MESSAGE").InnerText);
            // A CMD without a name attribute also fails, with a message quoting 'name'.
            answer.LoadXml(m_Client.Command("<COMMAND><CMD value=\"2\"/></COMMAND>"));
            Assert.Equal("FAILED", answer.DocumentElement.GetAttribute("value"));
            Assert.Contains("'name'", answer.SelectSingleNode("//MESSAGE").InnerText);
        }

        [Fact]
        public void RecoServerPluginReportsTheRecoStatusThroughTheControlServer()
        {
            // A separate ControlServer is created here and disposed at the end of the block.
            using (ControlServer control = new ControlServer())
            {
                ISession session = ControlServer.CreateSession(control.Connect());
                string response = session.SendCmd(ControlServer.Request(session.SessionID, "RECOSERVER", "<COMMAND><GETRECOSTATUS/></COMMAND>"));

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(response);
                XmlElement status = (XmlElement)doc.SelectSingleNode("//NGIS_BODY/STATUS");
                Assert.Equal("OK", status.GetAttribute("value"));
                // The reco status comes back escaped inside STATUS, so the State element is
                // matched in its escaped form.
                Assert.Contains("&lt;State&gt;Created&lt;/State&gt;", status.InnerXml);
            }
        }
    }
}
