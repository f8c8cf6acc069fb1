/*
 * Runs the calibration plugins end to end through the RecoServer fixture. Each test writes
 * synthetic raw .img scans with known properties into a fresh temporary container, sends a
 * calibration service command built by Service and RunWith, and checks the returned status XML and
 * the calibration file left in ReconstructionTests.CalibrationPath. Shading scans carry a known
 * per-pixel offset, an x-dependent signal and six dead pixels. Grid scans carry dots shifted by a
 * known linear displacement. The geometric test reuses a reconstruction scan and moves its content
 * by a known number of pixels. Each test deletes its target calibration file first, so a
 * successful load can only come from its own run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using HiLib.Calibration;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.CBReco;
using Xunit;

namespace Evvovik.Tests
{
    /// <summary>
    /// The RecoServer class fixture is built once for all tests here and handed to the constructor;
    /// the tests call RecoServer.Run statically, so the instance itself is not kept.
    /// </summary>
    public class CalibrationTests : IClassFixture<RecoServer>, IDisposable
    {
        /// <summary>
        /// Shading scans are 64 x 48. With PreDark and PostDark at 5, a scan of 200 images has
        /// images 1 to 5 and 196 to 200 dark and 190 exposed.
        /// </summary>
        private const int W = 64, H = 48, PreDark = 5, PostDark = 5;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own container, ending in a
        /// slash, which Dispose removes together with everything written into it.
        /// </summary>
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        public CalibrationTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Container);
        }

        public void Dispose()
        {
            Directory.Delete(m_Container, true);
        }

        /// <summary>
        /// Per-pixel dark level cycling through 100, 120, 140, 160 and 180 along diagonals; e.g.
        /// Offset(7, 3) = 100 + 10 % 5 * 20 = 100, the value the shading test checks.
        /// </summary>
        private static double Offset(int x, int y) { return 100 + (x + y) % 5 * 20; }
        /// <summary>
        /// Exposed signal rising linearly in x only: 1200 at x = 0 and 1500 * (0.8 + 0.4 * 63 / 64)
        /// ≈ 1791 at x = 63, a ratio of about 1.49.
        /// </summary>
        private static double Signal(int x, int y) { return 1500 * (0.8 + 0.4 * x / W); }
        /// <summary>Pixels without signal: two single ones and a 2 x 2 cluster.</summary>
        private static readonly int[] Dead = { 15 * W + 15, 20 * W + 30, 20 * W + 31, 21 * W + 30, 21 * W + 31, 30 * W + 45 };

        /// <summary>
        /// A shading scan of a flat sensor (the stand-in's Hamamatsu type): dark images before and
        /// after the exposed ones, with noise and dead pixels.
        /// </summary>
        private string[] WriteShadingScan(string sessionId, int count, ushort sensorType = 9)
        {
            // A fixed seed makes the noise repeat from run to run; the one Random is shared by the
            // lambda, and ToArray drives the images in order, so each call draws the same
            // sequence.
            Random random = new Random(7);
            string raw = Path.Combine(m_Container, sessionId + "_raw");
            Directory.CreateDirectory(raw);
            return Enumerable.Range(1, count).Select(n =>
            {
                // With count 20, images 6 to 15 are the only exposed ones.
                bool dark = n <= PreDark || n > count - PostDark;
                IMGImageFile image = new IMGImageFile(W, H);
                image.CBTag.PartImageNo = (ushort)n;
                image.CBTag.NoOfPartImages = (ushort)count;
                image.CBTag.NoOfPreDarkPartImages = PreDark;
                image.CBTag.NoOfPostDarkPartImages = PostDark;
                image.CBTag.SensorType = sensorType;
                // taken without the grey filter; the Hamamatsu sensor's images count as taken with it
                image.CBTag.GreyFilterState = 0;
                image.CBTag.PixelSize = 12;
                ushort[] data = new ushort[W * H];
                // Each pixel is offset plus signal (none in dark images and at dead pixels) plus
                // uniform noise from -25 to 25, whose variance is (51² - 1) / 12 ≈ 217; the
                // largest value, about 180 + 1791 + 25, fits a ushort.
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                        data[y * W + x] = (ushort)(Offset(x, y) + (dark || Dead.Contains(y * W + x) ? 0 : Signal(x, y)) + random.Next(-25, 26));
                // D3 gives three digits, so names up to image 999 keep the same length.
                string file = Path.Combine(raw, sessionId + "_" + n.ToString("D3") + ".img");
                image.Write(file, data);
                return file;
            }).ToArray();
        }

        private static string Service(string container, string sessionId, int count, string plugin)
        {
            // Built by plain concatenation without escaping, so the session id, container path and
            // plugin name must not contain XML special characters; NGNOPARTIMG carries the image
            // count and CalibrationPluginParams is left empty for RunWith to fill.
            return "<COMMAND><SERVICE><ScanData><PROPERTIES><PROPERTY name=\"NGSESSIONID\" value=\"" + sessionId + "\"/>"
                + "<PROPERTY name=\"NGNOPARTIMG\" value=\"" + count + "\"/></PROPERTIES></ScanData>"
                + "<Calibration><CalibrationParams/><CalibrationPlugin><Name>" + plugin + "</Name><CalibrationPluginParams/></CalibrationPlugin></Calibration>"
                + "</SERVICE><DATACONTAINER fullpath=\"" + container + "\"/></COMMAND>";
        }

        /// <summary>The service job's final status.</summary>
        private TaskStatus Run(string sessionId, string[] files, string plugin)
        {
            return RunWith(sessionId, files, plugin, "");
        }

        private TaskStatus RunWith(string sessionId, string[] files, string plugin, string pluginParams)
        {
            // Swaps the empty parameter element for one holding pluginParams; with the empty
            // string that Run passes, the element just becomes an open and close pair.
            return RecoServer.Run(Service(m_Container, sessionId, files.Length, plugin)
                .Replace("<CalibrationPluginParams/>", "<CalibrationPluginParams>" + pluginParams + "</CalibrationPluginParams>"), files);
        }

        [Fact]
        public void ShadingCalibrationWritesTheMatrixTheCorrectionReads()
        {
            // Deleting first means the Load below can only succeed on a matrix written by this
            // run.
            File.Delete(ReconstructionTests.CalibrationPath + "Shading.bin");
            TaskStatus status = Run("5101", WriteShadingScan("5101", 200), "ShadingCalib");

            Assert.Null(status.Error);
            XmlDocument result = new XmlDocument();
            result.LoadXml(status.Result);
            Assert.Equal("1", result.SelectSingleNode("//Quality").InnerText);
            // the corrected images are flat but for the noise: the dead pixels are filled
            Assert.InRange(result.SelectNodes("//Variance/float").Cast<XmlNode>().Max(n => double.Parse(n.InnerText, System.Globalization.CultureInfo.InvariantCulture)), 50, 400);
            Assert.True(File.Exists(Path.Combine(ReconstructionTests.CalibrationPath, "ShadingResult.xml")));
            ShadingMatrix matrix = new ShadingMatrix();
            Assert.True(matrix.Load(ReconstructionTests.CalibrationPath + "Shading.bin", W, H));
            // The fitted offset must lie within 8 of the known Offset(7, 3) = 100.
            Assert.InRange(matrix.Offset[3 * W + 7], Offset(7, 3) - 8, Offset(7, 3) + 8);
            // The expected ratio is the inverse of the signal ratio, 1791 / 1200 ≈ 1.49, so the
            // gain is expected largest at x = 0, where the signal is weakest.
            Assert.InRange(matrix.Gain[0] / matrix.Gain[W - 1], 1.4, 1.6);
            // The blemish indices come out in ascending order, so Dead must stay sorted for this
            // sequence comparison to hold.
            Assert.Equal(Dead, Enumerable.Range(0, W * H).Where(i => matrix.Blemish[i] != 0));
        }

        [Fact]
        public void ShadingCalibrationWithTooFewImagesHasQualityZero()
        {
            // Twenty images leave ten exposed after the five pre-dark and five post-dark ones; the
            // result must still parse as XML, with quality 0.
            TaskStatus status = Run("5102", WriteShadingScan("5102", 20), "ShadingCalib");

            XmlDocument result = new XmlDocument();
            result.LoadXml(status.Result);
            Assert.Equal("0", result.SelectSingleNode("//Quality").InnerText);

            // another sensor's images without the grey filter give nothing to measure
            result.LoadXml(Run("5103", WriteShadingScan("5103", 200, 0), "ShadingCalib").Result);
            Assert.Equal("0", result.SelectSingleNode("//Quality").InnerText);
        }
    
        /// <summary>
        /// Images of the grid phantom: dots every 10 pixels, moved by 1.5 px in x plus 0.8 px
        /// times the distance from the centre over half the width in y.
        /// </summary>
        private string[] WriteGridScan(string sessionId, int count)
        {
            // Grid images are 256 x 256 on a flat background of 200.
            const int size = 256;
            string raw = Path.Combine(m_Container, sessionId + "_raw");
            Directory.CreateDirectory(raw);
            return Enumerable.Range(1, count).Select(n =>
            {
                IMGImageFile image = new IMGImageFile(size, size);
                image.CBTag.PartImageNo = (ushort)n;
                image.CBTag.NoOfPartImages = (ushort)count;
                image.CBTag.PixelSize = 12;
                double[] data = Enumerable.Repeat(200.0, size * size).ToArray();
                double c = (size - 1) / 2.0;
                // With c = 127.5, dot rows and columns run 7.5, 17.5, ... 247.5, 25 of each,
                // giving the 625 dots the distortion test expects matched.
                for (double nv = c - 120; nv <= c + 121; nv += 10)
                    for (double nu = c - 120; nu <= c + 121; nu += 10)
                    {
                        // Each dot is shifted by 1.5 in x and by 0.8 * (nu - 127.5) / 128 in y,
                        // from -0.75 in the left column to +0.75 in the right one.
                        double u = nu + 1.5, v = nv + 0.8 * (nu - c) / (size / 2.0);
                        // A 7 x 7 window of a unit-sigma Gaussian of height 2800, so dots 10 apart
                        // never overlap and the peak near 3000 stays under the 4095 clamp below.
                        for (int y = (int)v - 3; y <= (int)v + 3; y++)
                            for (int x = (int)u - 3; x <= (int)u + 3; x++)
                                if (x >= 0 && y >= 0 && x < size && y < size)
                                    data[y * size + x] += 2800 * Math.Exp(-((x - u) * (x - u) + (y - v) * (y - v)) / 2.0);
                    }
                string file = Path.Combine(raw, sessionId + "_" + n.ToString("D3") + ".img");
                image.Write(file, data.Select(d => (ushort)Math.Min(4095, d)).ToArray());
                return file;
            }).ToArray();
        }

        [Fact]
        public void DistortionCalibrationFitsTheGridAndWritesTheDistortionFile()
        {
            // Deleted first so that Load reads this run's file.
            File.Delete(ReconstructionTests.CalibrationPath + "Distorsion.bin");
            string job = "DistorsionCalib";
            // Three identical grid images; the planted shifts are linear in x in both coordinates.
            TaskStatus status = RunWith("5201", WriteGridScan("5201", 3), job, "<HistoThreshold>1000</HistoThreshold><GridSize>10</GridSize><PolyDegree>1</PolyDegree>");

            Assert.Null(status.Error);
            XmlDocument result = new XmlDocument();
            result.LoadXml(status.Result);
            Assert.Equal("1", result.SelectSingleNode("//Quality").InnerText);
            Assert.Equal("625", result.SelectSingleNode("//QualityParams/DistorsionQuality_NET/iMatchedPoints").InnerText);
            DistorsionCorrection fitted = new DistorsionCorrection();
            fitted.Load(ReconstructionTests.CalibrationPath + "Distorsion.bin");
            double dx, dy;
            // At x = 255 the planted shift is dx = 1.5 and dy = 0.8 * (255 - 127.5) / 128 ≈ 0.80,
            // which the two ranges bracket.
            fitted.Displacement(255, 127.5, out dx, out dy);
            Assert.InRange(dx, 1.4, 1.6);
            Assert.InRange(dy, 0.7, 0.9);
        }
    
        /// <summary>
        /// Rewrites the images with their pixels moved by (du, dv), as a detector moved by that
        /// much sees them, or, with phantom false, as flat images of the unattenuated intensity.
        /// </summary>
        private static void MoveDetector(string[] files, int du, int dv, bool phantom = true)
        {
            // Every file is assumed to hold w * h pixels of the scan geometry.
            const int w = NGScanServer.ScanGeometry.Width, h = NGScanServer.ScanGeometry.Height;
            foreach (string file in files)
            {
                IMGImageFile image = new IMGImageFile();
                ushort[] data = image.Read(file);
                // Output pixel (x, y) takes source pixel (x - du, y - dv), clamped to the border,
                // so the content moves by (+du, +dv) and edge rows and columns repeat; e.g. du = 7
                // fills columns 0 to 7 with copies of column 0.
                image.Write(file, Enumerable.Range(0, w * h).Select(i => phantom
                    ? data[Math.Max(0, Math.Min(h - 1, i / w - dv)) * w + Math.Max(0, Math.Min(w - 1, i % w - du))]
                    : (ushort)NGScanServer.ScanGeometry.UnattenuatedIntensity).ToArray());
            }
        }

        [Fact]
        public void GeometricCalibrationFindsTheMovedDetectorAndWritesTheMatricesOfItsSequence()
        {
            // Deleted first so the checks below read only this run's matrices.
            File.Delete(ReconstructionTests.CalibrationPath + "geo05.bin");
            string sessionId;
            // A reconstruction scan of 200 images; its session id comes back through the out
            // parameter and is reused for the calibration command.
            string[] files = ReconstructionTests.Scan(m_Container, out sessionId, 200);
            // Content moves 7 px toward higher x and 3 px toward row 0.
            MoveDetector(files, 7, -3);
            TaskStatus status = Run(sessionId, files, "GeometricCalib");

            Assert.Null(status.Error);
            XmlDocument result = new XmlDocument();
            result.LoadXml(status.Result);
            Assert.Equal("1", result.SelectSingleNode("//Quality").InnerText);
            Assert.Equal("200", result.SelectSingleNode("//NumValidMatrices").InnerText);
            GeometricParametersIO io = new GeometricParametersIO();
            Assert.True(io.LoadFromFile(ReconstructionTests.CalibrationPath + "geo05.bin"));
            Assert.Equal(200, io.GetNumMatrices());
            // Matrix 50 is a 3 x 4 projection stored row by row. Entries 3, 7 and 11 form its last
            // column, the image of the world origin, so [3]/[11] and [7]/[11] give its pixel
            // position: 47.5 + 7 = 54.5 and 47.5 - 3 = 44.5.
            double[] actual = io.GetMatrix(50);
            // the principal point (the isocentre's projection) moved from (47.5, 47.5)
            Assert.InRange(actual[3] / actual[11], 54.4, 54.6);
            Assert.InRange(actual[7] / actual[11], 44.4, 44.6);
            Assert.InRange(io.GetStartTimeStamp(), 1 - 30.5 - 1e-6, 1 - 30.5 + 1e-6);
            double[] centre = new double[3];
            Assert.True(io.CalcCenter(centre));
            Assert.InRange(centre[0], -1e-6, 1e-6);

            // without the phantom nothing is valid and the file stays
            byte[] written = File.ReadAllBytes(ReconstructionTests.CalibrationPath + "geo05.bin");
            // files is narrowed to its first ten, which are then overwritten with flat
            // unattenuated images, so the second run sees ten images without any phantom.
            MoveDetector(files = files.Take(10).ToArray(), 0, 0, false);
            result.LoadXml(Run(sessionId, files, "GeometricCalib").Result);
            Assert.Equal("0", result.SelectSingleNode("//NumValidMatrices").InnerText);
            Assert.Equal(written, File.ReadAllBytes(ReconstructionTests.CalibrationPath + "geo05.bin"));
        }
    }
}
