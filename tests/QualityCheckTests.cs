/*
 * Runs quality check plugins as service jobs on the server fixture and reads their result XML. The
 * 2D check works on three flat, noisy exposures written as IMG files. The 3D and workpiece checks
 * use the phantom scan from ReconstructionTests, reconstructed at the volume size given in the
 * task parameters. Regions are passed as rectangles and limits as Lower/Upper pairs, and each
 * parameter comes back with a Result and Passed.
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
    public class QualityCheckTests : IClassFixture<RecoServer>, IDisposable
    {
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        public QualityCheckTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Container);
        }

        public void Dispose()
        {
            Directory.Delete(m_Container, true);
        }

        private static string Limits(string name, double lower, double upper)
        {
            // For example, Limits("SNRparam", 50, 1000) gives
            // <SNRparam><LowerLimit>50</LowerLimit><UpperLimit>1000</UpperLimit></SNRparam>.
            return "<" + name + "><LowerLimit>" + lower + "</LowerLimit><UpperLimit>" + upper + "</UpperLimit></" + name + ">";
        }

        private static string Rectangle(string name, int x, int y, int width, int height)
        {
            return "<" + name + "><X>" + x + "</X><Y>" + y + "</Y><Width>" + width + "</Width><Height>" + height + "</Height></" + name + ">";
        }

        /// <summary>A service job of the quality check on the images; its result XML.</summary>
        private XmlDocument Check(string sessionId, string[] files, string plugin, string taskParams, string pluginParams)
        {
            // ScanData carries the session ID and the file count, and Custom carries the task
            // parameters and the named plugin with its own parameters. No extra commands are sent,
            // and the status Result is parsed as XML.
            TaskStatus status = RecoServer.Run("<COMMAND><SERVICE><ScanData><PROPERTIES><PROPERTY name=\"NGSESSIONID\" value=\"" + sessionId + "\"/>"
                + "<PROPERTY name=\"NGNOPARTIMG\" value=\"" + files.Length + "\"/></PROPERTIES></ScanData>"
                + "<Custom>" + taskParams + "<CustomPlugin><Name>" + plugin + "</Name><CustomPluginParams>" + pluginParams + "</CustomPluginParams></CustomPlugin></Custom>"
                + "</SERVICE><DATACONTAINER fullpath=\"" + m_Container + "\"/></COMMAND>", files);
            Assert.Null(status.Error);
            XmlDocument result = new XmlDocument();
            result.LoadXml(status.Result);
            return result;
        }

        /// <summary>Flat exposures of grey value 2000 with noise (standard deviation about 15).</summary>
        private string[] FlatExposures(string sessionId)
        {
            // A fixed seed gives the same noise on every run.
            Random random = new Random(3);
            string raw = Path.Combine(m_Container, sessionId + "_raw");
            Directory.CreateDirectory(raw);
            // Writes three images numbered 1..3, each tagged as one of three 12-bit part images,
            // named <session>_001.img and so on under <session>_raw.
            return Enumerable.Range(1, 3).Select(n =>
            {
                IMGImageFile image = new IMGImageFile(64, 48);
                image.CBTag.PartImageNo = (ushort)n;
                image.CBTag.NoOfPartImages = 3;
                image.CBTag.PixelSize = 12;
                string file = Path.Combine(raw, sessionId + "_" + n.ToString("D3") + ".img");
                // Next(-26, 27) gives 53 equally likely integers -26..26, whose standard deviation
                // is sqrt((53 * 53 - 1) / 12), about 15.3.
                image.Write(file, Enumerable.Range(0, 64 * 48).Select(i => (ushort)(2000 + random.Next(-26, 27))).ToArray());
                return file;
            }).ToArray();
        }

        private static string Quality2D(double greyLower, double greyUpper)
        {
            // A 30 x 20 region at (10, 10) fits inside the 64 x 48 image; the grey limits are the
            // caller's and SNR must lie in 50..1000.
            return Rectangle("ROI", 10, 10, 30, 20) + Limits("GWparam", greyLower, greyUpper) + Limits("SNRparam", 50, 1000);
        }

        [Fact]
        public void Check2DMeasuresGreyValueAndSnrOfAFlatExposure()
        {
            XmlDocument result = Check("6101", FlatExposures("6101"), "QualityCheck2D", "<TaskParams/>", Quality2D(1900, 2100));

            Assert.InRange(double.Parse(result.SelectSingleNode("//GWparam/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture), 1995, 2005);
            Assert.Equal("true", result.SelectSingleNode("//GWparam/Passed").InnerText);
            // The range 100..170 is centred near 2000 / 15.3, about 131.
            Assert.InRange(double.Parse(result.SelectSingleNode("//SNRparam/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture), 100, 170);
            Assert.Equal("true", result.SelectSingleNode("//SNRparam/Passed").InnerText);
        }

        [Fact]
        public void Check2DOfAnImageOutsideItsLimitsFails()
        {
            // Limits 2500..3000 exclude the mean of about 2000.
            XmlDocument result = Check("6102", FlatExposures("6102"), "QualityCheck2D", "<TaskParams/>", Quality2D(2500, 3000));

            Assert.Equal("false", result.SelectSingleNode("//GWparam/Passed").InnerText);
        }

        [Fact]
        public void Check3DMeasuresLowContrastMtfAndSnrOfTheScannedPhantom()
        {
            ReconstructionTests.WriteGeometricCalibration();
            string sessionId;
            string[] files = ReconstructionTests.Scan(m_Container, out sessionId);
            // Every region is given at (0, 0); the last assertion below expects the check to move
            // at least the MTF region.
            XmlDocument result = Check(sessionId, files, "QualityCheck3D",
                "<FBPLibParams><VolSizeX>48</VolSizeX><VolSizeY>48</VolSizeY><VolSizeZ>48</VolSizeZ></FBPLibParams>",
                Rectangle("LowContrast_ROI1", 0, 0, 6, 6) + Rectangle("LowContrast_ROI2", 0, 0, 6, 6) + Limits("LowContrast", 3, 0)
                + Limits("LowContrastStd", 0, 100) + Rectangle("ROI_MTF10", 0, 0, 12, 4) + Limits("MTF10", 0.1, 0)
                + Rectangle("ROI_SNR", 0, 0, 6, 6) + Limits("SNRparam", 2, 1000) + "<CheckImageNo>-1</CheckImageNo>");

            double contrast = double.Parse(result.SelectSingleNode("//LowContrast/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            double mtf = double.Parse(result.SelectSingleNode("//MTF10/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Assert.True(contrast > 3, "sphere against air: " + contrast);
            Assert.Equal("true", result.SelectSingleNode("//LowContrast/Passed").InnerText);
            Assert.InRange(mtf, 0.1, 1.0);
            Assert.Equal("true", result.SelectSingleNode("//SNRparam/Passed").InnerText);
            Assert.NotEqual("0", result.SelectSingleNode("//ROI_MTF10/X").InnerText);

            // without the low-contrast limits the other checks still run
            result = Check(sessionId, files, "QualityCheck3D",
                "<FBPLibParams><VolSizeX>48</VolSizeX><VolSizeY>48</VolSizeY><VolSizeZ>48</VolSizeZ></FBPLibParams>",
                Rectangle("ROI_MTF10", 0, 0, 12, 4) + Limits("MTF10", 0.1, 0) + Rectangle("ROI_SNR", 0, 0, 6, 6) + Limits("SNRparam", 2, 1000) + "<CheckImageNo>-1</CheckImageNo>");
            Assert.Equal("true", result.SelectSingleNode("//SNRparam/Passed").InnerText);
        }
    
        [Fact]
        public void WorkpieceCheckMeasuresTheScannedPhantomsSlices()
        {
            ReconstructionTests.WriteGeometricCalibration();
            string sessionId;
            string[] files = ReconstructionTests.Scan(m_Container, out sessionId);
            // Empty elements such as DeviationCentral ask for parameters without limits; the three
            // ROIButtom rectangles sit near corners of the 512 slice, away from the sphere.
            XmlDocument result = Check(sessionId, files, "QualityCheck3DWP",
                // the check's centre slice is 256 of a 512 volume; the sphere lies about voxel (344, 256)
                "<FBPLibParams><VolSizeX>512</VolSizeX><VolSizeY>512</VolSizeY><VolSizeZ>512</VolSizeZ></FBPLibParams>",
                Rectangle("NOISE_ROI40", 330, 240, 30, 30) + Rectangle("ROI10_Center", 340, 250, 10, 10)
                + "<MeanCentral><Reference>1524</Reference><LowerLimit>10</LowerLimit><UpperLimit>10</UpperLimit></MeanCentral>"
                + Rectangle("ROIButtom_0", 20, 20, 20, 20) + Rectangle("ROIButtom_90", 20, 470, 20, 20) + Rectangle("ROIButtom_270", 470, 20, 20, 20)
                + "<DeviationCentral/><ROI10Param_Center/><ROIButtomParam_0/><ROIButtomParam_90/><ROIButtomParam_270/><Diff_Aluminium/><Diff_PTFE/>"
                + "<SlicePosition>250</SlicePosition>");

            double mean = double.Parse(result.SelectSingleNode("//MeanCentral/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(mean, 1300, 1800);
            double corner = double.Parse(result.SelectSingleNode("//ROIButtomParam_0/Result").InnerText, System.Globalization.CultureInfo.InvariantCulture);
            // Air beside the sphere must read more than 300 below the central mean.
            Assert.True(corner < mean - 300, "air beside the sphere: " + corner);
            // The requested slice position comes back unchanged as OutSlicePosition.
            Assert.Equal("250", result.SelectSingleNode("//OutSlicePosition").InnerText);
        }
    }
}
