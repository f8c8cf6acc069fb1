/*
 * Runs a full phantom exam through the server fixture with four projection plugins requested. It
 * then reads the IMG image each plugin wrote under <session>_<plugin> in the data container. One
 * test checks what the images show and the view path in the exam XML. The other sends
 * releaseplugins before the last image and checks that the released plugin writes no folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.CBReco;
using Xunit;

namespace Evvovik.Tests
{
    public class ProjectionTests : IClassFixture<RecoServer>, IDisposable
    {
        private static readonly string[] Plugins = { "CephProjection", "FBPProjAddin", "PanoramaProjection", "TDIPanoramaProjection" };
        // a data container given without a trailing separator
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ProjectionTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Container);
            // Every test writes the default geometric calibration before scanning.
            ReconstructionTests.WriteGeometricCalibration();
        }

        public void Dispose()
        {
            Directory.Delete(m_Container, true);
        }

        private static string Component(string name, string description)
        {
            // The description is escaped so its XML travels as text inside the value attribute.
            return "<COMPONENT name=\"" + name + "\"><PROPERTIES><PROPERTY name=\"NGDataDescription\" value=\"" + System.Security.SecurityElement.Escape(description) + "\"/></PROPERTIES></COMPONENT>";
        }

        private static string Projection(string plugin)
        {
            return Component("Projection_" + plugin, "<ProjectionPlugin><Name>" + plugin + "</Name></ProjectionPlugin>");
        }

        private string Exam(string sessionId)
        {
            // ScanData gets the session ID and projection count, Volume a 48-voxel cube, and each
            // plugin a Projection_ component; the container path has no trailing separator.
            return "<COMMAND><EXAM value=\"normal\"><OBJECTS><TAKE><VIEW type=\"XP\"><COMPOSITES><COMPOSITE name=\"Scan\"><COMPONENTS>"
                + "<COMPONENT name=\"ScanData\"><PROPERTIES><PROPERTY name=\"NGSESSIONID\" value=\"" + sessionId + "\"/>"
                + "<PROPERTY name=\"NGNOPARTIMG\" value=\"" + ReconstructionTests.Projections + "\"/></PROPERTIES></COMPONENT>"
                + Component("Volume", "<FBPParams><LibParams><VolSizeX>48</VolSizeX><VolSizeY>48</VolSizeY><VolSizeZ>48</VolSizeZ></LibParams></FBPParams>")
                + string.Concat(Plugins.Select(Projection))
                + "</COMPONENTS></COMPOSITE></COMPOSITES></VIEW></TAKE></OBJECTS></EXAM>"
                + "<DATACONTAINER fullpath=\"" + m_Container + "\"/></COMMAND>";
        }

        /// <summary>Runs the exam; before the last image the given commands go to the server.</summary>
        private string Run(params string[] commands)
        {
            string sessionId;
            string[] files = ReconstructionTests.Scan(m_Container, out sessionId);
            Assert.Null(RecoServer.Run(Exam(sessionId), files, commands).Error);
            return sessionId;
        }

        private ushort[] Image(string sessionId, string plugin, out IMGImageFile file)
        {
            file = new IMGImageFile();
            return file.Read(Path.Combine(m_Container, sessionId + "_" + plugin, sessionId + "_" + plugin + ".img"));
        }

        [Fact]
        public void ExamWritesCephMipPanoramaAndTdiImagesOfThePhantom()
        {
            string sessionId = Run();
            IMGImageFile file;

            ushort[] ceph = Image(sessionId, "CephProjection", out file);
            int w = (int)file.Width, h = (int)file.Height;
            // The centre ray crosses the sphere while the one at (2, 2) near the corner is
            // expected to miss it, hence a margin of 50.
            Assert.True(ceph[h / 2 * w + w / 2] > ceph[2 * w + 2] + 50, "the lateral view through the sphere " + ceph[h / 2 * w + w / 2] + " " + ceph[2 * w + 2]);
            XmlDocument parameters = new XmlDocument();
            parameters.Load(Path.Combine(m_Container, sessionId + "_CephProjection", sessionId + "_CephProjection.xml"));
            Assert.NotEqual("0", parameters.SelectSingleNode("//VoxelSizeX").InnerText);
            ushort[] mip = Image(sessionId, "FBPProjAddin", out file);
            Assert.True(mip.Max() > 1300, "MIP " + mip.Max());
            ushort[] panorama = Image(sessionId, "PanoramaProjection", out file);
            // The panorama's own width is kept because its rows are padded; its pixels are indexed
            // with it, while the TDI width w picks the column near the arch's end.
            int padded = (int)file.Width;
            ushort[] tdi = Image(sessionId, "TDIPanoramaProjection", out file);
            w = (int)file.Width;
            h = (int)file.Height;
            Assert.True(tdi[h / 2 * w + w - 2] > tdi[h / 2 * w + 1] + 300, "the arch ends in the sphere at x = 16 mm: " + string.Join(",", Enumerable.Range(0, w).Select(c => tdi[h / 2 * w + c])));
            // the panorama (padded on the right to a multiple of 4) ends there too
            Assert.True(panorama[h / 2 * padded + w - 2] > panorama[h / 2 * padded + 1] + 300, "panorama: " + string.Join(",", Enumerable.Range(0, padded).Select(c => panorama[h / 2 * padded + c])));

            XmlDocument exam = new XmlDocument();
            exam.Load(Path.Combine(m_Container, sessionId + ".xml"));
            // The exam XML points the XP view at the TDI panorama folder.
            Assert.Equal(sessionId + "_TDIPanoramaProjection", ((XmlElement)exam.SelectSingleNode("//VIEW[@type='XP']")).GetAttribute("relpath"));
        }

        [Fact]
        public void ReleasedProjectionIsLeftOut()
        {
            // RecoServer.Run sends this command just before the last image.
            string sessionId = Run("<COMMAND><CMD name=\"releaseplugins\">" + Projection("CephProjection") + "</CMD></COMMAND>");

            Assert.False(Directory.Exists(Path.Combine(m_Container, sessionId + "_CephProjection")));
            Assert.True(Directory.Exists(Path.Combine(m_Container, sessionId + "_PanoramaProjection")));
        }
    }
}
