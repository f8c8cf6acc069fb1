/*
 * Tests the correction stage alone and inside a full reconstruction. The first two tests write a
 * calibration file into a fresh temporary folder and build a synthetic TaskImage whose corrected
 * picture is known. They then run one plugin, with CorrectionParams pointing at that folder, and
 * compare its output. The last two write calibration into ReconstructionTests.CalibrationPath and
 * run a whole job with a Shading then Distorsion chain. They check either the reconstructed
 * phantom or the error raised when the shading matrix file is absent.
 */
using System;
using System.IO;
using System.Linq;
using HiLib.Calibration;
using norvaLin.Services.Correction;
using norvaLin.Services.Correction.Distorsion;
using norvaLin.Services.Correction.Shading;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.CBReco;
using norvaLin.Services.Threading;
using Xunit;

namespace Evvovik.Tests
{
    public class CorrectionTests : IClassFixture<RecoServer>, IDisposable
    {
        private const int W = 40, H = 30;
        /// <summary>
        /// The trailing slash is needed because calibration paths are built by plain concatenation,
        /// as in m_Dir + "Shading.bin", and the same string becomes CalibrationPath.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        /// <summary>
        /// The server argument is not used here. Taking it makes xUnit create one RecoServer for
        /// the whole class before any test runs.
        /// </summary>
        public CorrectionTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        private CorrectionParams Params(int width, int height)
        {
            CorrectionParams parameters = new CorrectionParams();
            parameters.ImageInSizeX = (uint)width;
            parameters.ImageInSizeY = (uint)height;
            parameters.ImageInCount = 1;
            parameters.CalibrationPath = m_Dir;
            return parameters;
        }

        /// <summary>
        /// Fills pixels at index y * width + x with the function's value, rounded and cast to
        /// ushort without clamping, so values must stay within 0..65535.
        /// </summary>
        private static norvaLin.Services.Threading.TaskImage Image(int width, int height, Func<int, int, double> value)
        {
            norvaLin.Services.Threading.TaskImage image = new norvaLin.Services.Threading.TaskImage((uint)width, (uint)height, 0);
            image.CBInfoData = new CIMGCBInfoData();
            image.CBInfoData.NoOfPartImages = 1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image.Data[y * width + x] = (ushort)Math.Round(value(x, y));
            return image;
        }

        [Fact]
        public void FlatFieldWithKnownOffsetAndGainComesOutFlat()
        {
            // The offsets cycle through 50..110 and the gains through 0.8..1.2 with different
            // periods. For example, pixel 12 has offset 50 + 5 * 10 = 100 and gain 0.8 + 2 * 0.1 =
            // 1.0.
            float[] offset = Enumerable.Range(0, W * H).Select(i => (float)(50 + i % 7 * 10)).ToArray();
            float[] gain = Enumerable.Range(0, W * H).Select(i => (float)(0.8 + i % 5 * 0.1)).ToArray();
            byte[] blemish = new byte[W * H];
            // Flags the centre pixel, index 15 * 40 + 20 = 620.
            blemish[H / 2 * W + W / 2] = 1;
            ShadingMatrix.WriteMatrix(m_Dir + "Shading.bin", W, H, offset, gain, blemish);
            // Subtracting the offset and multiplying by the gain gives 2000 for every pixel; pixel
            // 12 reads 100 + 2000 = 2100.
            norvaLin.Services.Threading.TaskImage raw = Image(W, H, (x, y) => offset[y * W + x] + 2000 / gain[y * W + x]);
            // The assertion below still expects about 2000 here, so the blemish map has to take
            // effect.
            raw.Data[H / 2 * W + W / 2] = 4000;

            CorrectionShadingPlugin shading = new CorrectionShadingPlugin();
            shading.CorrectionParams = Params(W, H);
            shading.Initialize("<CorrectionPluginParams/>");
            norvaLin.Services.Threading.TaskImage corrected;
            shading.ProcessImage(raw, out corrected);

            Assert.All(corrected.Data, value => Assert.InRange(value, 1999, 2001));
        }

        [Fact]
        public void GridMovedByAKnownPolynomialComesBackInPlace()
        {
            // displacement: 2.5 px right, 1.5 px up and a gentle tilt across the image
            double[] cx = { 2.5, 0.4, 0, 0, 0, 0 }, cy = { -1.5, 0, 0, 0.3, 0, 0 };
            // The displacement is read back through model.Displacement, so the test never decides
            // which coefficient belongs to which term.
            DistorsionCorrection.WriteFile(m_Dir + "Distorsion.bin", W, H, 2, cx, cy);
            DistorsionCorrection model = new DistorsionCorrection();
            model.Load(m_Dir + "Distorsion.bin");
            Func<double, double, double> grid = (x, y) => 1000 + 500 * Math.Cos(x * Math.PI / 8) * Math.Cos(y * Math.PI / 8);
            // the distorted picture: what the sensor shows at (u, v) lies at (u, v) - displacement
            norvaLin.Services.Threading.TaskImage raw = Image(W, H, (u, v) =>
            {
                double dx, dy;
                // Each sensor pixel samples the undistorted grid at its position minus the
                // displacement, so correcting with the same file should restore grid(x, y).
                model.Displacement(u, v, out dx, out dy);
                return grid(u - dx, v - dy);
            });

            CorrectionDistorsionPlugin distorsion = new CorrectionDistorsionPlugin();
            distorsion.CorrectionParams = Params(W, H);
            distorsion.Initialize("<CorrectionPluginParams><BorderValue>7</BorderValue></CorrectionPluginParams>");
            norvaLin.Services.Threading.TaskImage corrected;
            distorsion.ProcessImage(raw, out corrected);

            // The output is expected to grow by 3 pixels on each side, to 46 by 36. Grid point (x,
            // y) lands at (x + 3, y + 3), and the first pixel holds the BorderValue 7.
            int border = 3, width = W + 2 * border;
            Assert.Equal((uint)width, corrected.SizeX);
            Assert.Equal((uint)(H + 2 * border), corrected.SizeY);
            Assert.Equal(7, corrected.Data[0]);
            // Only x 8..31 and y 8..21 are compared, away from the borders, with a tolerance of 40
            // against a grid spanning 500..1500.
            for (int y = 8; y < H - 8; y++)
                for (int x = 8; x < W - 8; x++)
                    Assert.InRange(corrected.Data[(y + border) * width + x + border], grid(x, y) - 40, grid(x, y) + 40);
        }

        private static string Corrections(string shadingFile)
        {
            return "<CorrectionPlugin><Name>Shading</Name><CorrectionPluginParams><ShadingMatrixFilename>" + shadingFile + "</ShadingMatrixFilename></CorrectionPluginParams></CorrectionPlugin>"
                + "<CorrectionPlugin><Name>Distorsion</Name><CorrectionPluginParams><BorderValue>4000</BorderValue></CorrectionPluginParams></CorrectionPlugin>";
        }

        [Fact]
        public void ExamIsReconstructedFromCorrectedProjections()
        {
            int w = NGScanServer.ScanGeometry.Width, h = NGScanServer.ScanGeometry.Height;
            // Zero offset, unit gain and no blemishes, with zero distortion coefficients below, so
            // the chain should leave the phantom the volume check expects.
            ShadingMatrix.WriteMatrix(m_Dir + "Shading.bin", w, h, new float[w * h], Enumerable.Repeat(1f, w * h).ToArray(), new byte[w * h]);
            // The Distorsion entry in Corrections names no file, unlike Shading, so its
            // calibration goes to the shared calibration path.
            DistorsionCorrection.WriteFile(ReconstructionTests.CalibrationPath + "Distorsion.bin", w, h, 1, new double[3], new double[3]);
            ReconstructionTests.WriteGeometricCalibration(3);
            ReconstructionTests reconstruction = new ReconstructionTests(null);
            string sessionId;
            norvaLin.Services.Reconstruction.CBReco.TaskStatus status = reconstruction.Reconstruct(out sessionId, ReconstructionTests.Projections, Corrections(m_Dir + "Shading.bin"));
            try
            {
                // The finally block disposes the helper even when the volume check throws.
                reconstruction.AssertPhantomVolume(status, sessionId);
            }
            finally
            {
                reconstruction.Dispose();
            }
        }

        [Fact]
        public void CorrectionWithoutItsCalibrationFileFailsWithTaskError()
        {
            int w = NGScanServer.ScanGeometry.Width, h = NGScanServer.ScanGeometry.Height;
            DistorsionCorrection.WriteFile(ReconstructionTests.CalibrationPath + "Distorsion.bin", w, h, 1, new double[3], new double[3]);
            ReconstructionTests reconstruction = new ReconstructionTests(null);
            string sessionId;
            // One image only, with a shading file name that was never written.
            norvaLin.Services.Reconstruction.CBReco.TaskStatus status = reconstruction.Reconstruct(out sessionId, 1, Corrections(m_Dir + "NoShading.bin"));
            reconstruction.Dispose();

            Assert.NotNull(status.Error);
            Assert.Equal("CorrectionShadingProcessImageWrapperError", status.Error.Name);
            Assert.Contains("NoShading.bin", status.Error.Message);
        }
    }
}
