/*
 * Runs real reconstructions of scanned projections and checks voxel values in the result.
 * WriteGeometricCalibration writes one matrix per projection angle into geo05.bin under a shared,
 * machine-wide calibration folder, and reconstructions need that file. One test deletes it, so
 * every test that reconstructs writes it again first. Scan drives the scan server to produce raw
 * .img projections in a per-test container. Reconstruct hands them, with a fixed 64³ volume
 * description, to RecoServer.Run, and AssertPhantomVolume checks the written description and one
 * axial slice. Another test drives FBPLibSlicing directly and compares three orthogonal slices.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using HiLib.Calibration;
using norvaLin.Services.IO;
using norvaLin.Services.Reconstruction.CBReco;
using norvaLin.Services.Reconstruction.FBP;
using NGScanServer;
using Xunit;

namespace Evvovik.Tests
{
    /// <summary>
    /// A scan of the device stand-in's sphere phantom reconstructed with the nominal geometry of
    /// its circular scan, calibrated as geo05.bin in the server's calibration folder.
    /// </summary>
    public class ReconstructionTests : IClassFixture<RecoServer>, IDisposable
    {
        /// <summary>
        /// There are 36 projections and 64 voxels per volume side; Size is also the row stride when
        /// voxels are indexed as row * Size + column.
        /// </summary>
        public const int Projections = 36, Size = 64;
        /// <summary>
        /// This folder is shared by all test classes, so each WriteGeometricCalibration overwrites
        /// the same geo05.bin.
        /// </summary>
        public static readonly string CalibrationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "evvovik", "Calibration") + "/";
        private readonly string m_Container = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";

        public ReconstructionTests(RecoServer server)
        {
            Directory.CreateDirectory(m_Container);
        }

        public void Dispose()
        {
            Directory.Delete(m_Container, true);
        }

        /// <summary>
        /// The nominal matrices, for images with the given border added on every side.
        /// </summary>
        public static void WriteGeometricCalibration(int border = 0)
        {
            Directory.CreateDirectory(CalibrationPath);
            GeometricParametersIO io = new GeometricParametersIO();
            // The per-angle matrices are concatenated into one array, each indexed as three rows
            // of four: m[0..3], m[4..7] and m[8..11].
            double[] matrices = Enumerable.Range(0, Projections).SelectMany(n =>
            {
                double[] m = ScanGeometry.Matrix(ScanGeometry.Angle(n, Projections));
                // Adding border times the third row to the first two shifts the projected u and v
                // by exactly border after the homogeneous division. For example, a border of 2
                // moves each detector coordinate by 2, matching images padded by 2 on every side.
                for (int j = 0; j < 4; j++)
                {
                    m[j] += border * m[8 + j];
                    m[4 + j] += border * m[8 + j];
                }
                return m;
            }).ToArray();
            io.SetMatrices(matrices, Projections);
            // The second array holds one value per projection, from 1 − 30.5 = −29.5 up to 36 −
            // 30.5 = 5.5; the detector size grows by twice the border.
            io.SaveToFile(CalibrationPath + "geo05.bin", Enumerable.Range(1, Projections).Select(n => n - 30.5).ToArray(), ScanGeometry.Width + 2 * border, ScanGeometry.Height + 2 * border);
        }

        /// <summary>The device stand-in's scan: session id and raw files.</summary>
        public static string[] Scan(string container, out string sessionId, int projections = Projections)
        {
            // The exam goes straight to a CBScanServerClass. SendCmd replaces the string by ref
            // with the reply, and the session id is read from that reply.
            string exam = ScanServerTests.Exam(container, projections);
            new CBScanServerClass().SendCmd(ref exam, "");
            XmlDocument reply = new XmlDocument();
            reply.LoadXml(exam);
            sessionId = ((XmlElement)reply.SelectSingleNode("//PROPERTY[@name='NGSESSIONID']")).GetAttribute("value");
            string folder = Path.Combine(container, sessionId + "_raw");
            // Waits at most 600 × 50 ms = 30 s for the raw folder to hold all projections. On
            // timeout it returns whatever files exist, without failing.
            for (int i = 0; i < 600 && (!Directory.Exists(folder) || Directory.GetFiles(folder, "*.img").Length < projections); i++)
                Thread.Sleep(50);
            Thread.Sleep(100);
            string[] files = Directory.GetFiles(folder, "*.img");
            // Sorting by name puts the zero-padded image numbers in acquisition order.
            Array.Sort(files);
            return files;
        }

        private static string Volume()
        {
            // Only the volume size in voxels is set; AssertPhantomVolume reads the voxel size back
            // from the written description.
            return "<FBPParams><LibParams><VolSizeX>" + Size + "</VolSizeX><VolSizeY>" + Size + "</VolSizeY><VolSizeZ>" + Size + "</VolSizeZ></LibParams></FBPParams>";
        }

        /// <summary>The voxel column of the sphere's centre (x = 8 mm) at the chosen voxel size.</summary>
        private static int SphereColumn(double voxel)
        {
            // Columns are centred at (64 − 1)/2 = 31.5. A centre x of 8 mm at 0.5 mm voxels gives
            // Math.Round(47.5) = 48, which rounds to the even value.
            return (int)Math.Round(ScanGeometry.SphereCentre[0] / voxel + (Size - 1) / 2.0);
        }

        public TaskStatus Reconstruct(out string sessionId, int images = Projections, string correction = null)
        {
            // The scan always yields all projections and only the first images are passed on,
            // while the exam still announces all 36.
            string[] files = Scan(m_Container, out sessionId).Take(images).ToArray();
            return RecoServer.Run(RecoServer.Exam(m_Container, sessionId, Projections, correction, Volume()), files);
        }

        [Fact]
        public void ExamIsReconstructedIntoTheVolumeOfThePhantom()
        {
            WriteGeometricCalibration();
            string sessionId;
            TaskStatus status = Reconstruct(out sessionId);
            AssertPhantomVolume(status, sessionId);
        }

        public void AssertPhantomVolume(TaskStatus status, string sessionId)
        {
            Assert.Null(status.Error);
            Assert.Equal(100u, status.Progress);
            string volume = Path.Combine(m_Container, sessionId + "_vol_0");
            XmlDocument description = new XmlDocument();
            description.Load(Path.Combine(volume, sessionId + "_vol_0.xml"));
            // Each of the 64 slices contributes one hyphen-joined check value, so splitting gives
            // Size parts.
            Assert.Equal("CRC-CB", description.SelectSingleNode("//SliceCheckType").InnerText);
            Assert.Equal(Size, description.SelectSingleNode("//SliceCheckValue").InnerText.Split('-').Length);
            Assert.Equal("2142", description.SelectSingleNode("//XRayDoseParams/DoseAreaProduct").InnerText);
            // The invariant culture makes a decimal point parse regardless of the machine's
            // locale.
            double voxel = double.Parse(description.SelectSingleNode("//VoxelSizeX").InnerText, System.Globalization.CultureInfo.InvariantCulture);

            IMGImageFile slice = new IMGImageFile();
            ushort[] voxels = slice.Read(Path.Combine(volume, "slice_032.img"));
            // Row 32 of slice 32 is read at the sphere's column and at its mirror image across the
            // centre, where the negated voxel flips the offset. Voxel (2, 2) near the corner is
            // read too.
            int inside = voxels[32 * Size + SphereColumn(voxel)], outside = voxels[32 * Size + SphereColumn(-voxel * 1.0)], corner = voxels[2 * Size + 2];
            Assert.True(inside > 1300 && inside < 1800, "sphere (HU 500 + 1024): " + inside);
            Assert.True(outside < 800 && corner < 800, "air (window floor -400 + 1024): " + outside + ", " + corner);
        }

        [Fact]
        public void ExamWithoutItsCalibrationFileFailsWithTaskError()
        {
            // A single image is enough to reach the error once geo05.bin is gone.
            File.Delete(CalibrationPath + "geo05.bin");
            string sessionId;
            TaskStatus status = Reconstruct(out sessionId, 1);

            Assert.NotNull(status.Error);
            Assert.Equal("TaskManagerProcessError", status.Error.Name);
            Assert.Contains("projection matrices", status.Error.Message);
        }

        [Fact]
        public void SlicingReconstructsAxialSagittalAndCoronalSlices()
        {
            WriteGeometricCalibration();
            string sessionId;
            string[] files = Scan(m_Container, out sessionId);
            FBPLibParams parameters = new FBPLibParams();
            FBPLibSlicing slicing = new FBPLibSlicing();
            // a re-initialise leaves no slice buffers of the earlier size behind
            parameters.VolSizeX = parameters.VolSizeY = parameters.VolSizeZ = 8;
            slicing.Initialize(parameters, new[] { 38 }, new[] { 26 }, new[] { 22 });
            parameters.VolSizeX = 60;
            parameters.VolSizeY = 52;
            parameters.VolSizeZ = 44;
            parameters.VoxelSizeX = parameters.VoxelSizeY = parameters.VoxelSizeZ = 1;
            parameters.CalibrationPath = CalibrationPath;
            // the slices cross in the voxel (38, 26, 22) at (8.5, 0.5, 0.5) mm, in the sphere
            slicing.Initialize(parameters, new[] { 38 }, new[] { 26 }, new[] { 22 });
            foreach (string file in files)
            {
                norvaLin.Services.Threading.TaskImage image = new norvaLin.Services.Threading.TaskImage(file, 0, 0, -1);
                image.LoadImageFromDisc(norvaLin.Services.Threading.ImageDiskFormat.Img);
                slicing.ProcessImage(image);
            }
            // ProcessSlices runs after every projection has been added; the slices are read only
            // afterwards, and Release comes after all three are taken.
            slicing.ProcessSlices();

            norvaLin.Services.Threading.TaskImage axial = slicing.GetSlice(22, FBPLibSlicing.Orientation.XY);
            norvaLin.Services.Threading.TaskImage coronal = slicing.GetSlice(26, FBPLibSlicing.Orientation.ZX);
            norvaLin.Services.Threading.TaskImage sagittal = slicing.GetSlice(38, FBPLibSlicing.Orientation.ZY);
            slicing.Release();

            // Axial slices span X by Y (60×52), coronal X by Z (60×44) and sagittal Y by Z
            // (52×44), each indexed as row * width + column.
            Assert.Equal(new uint[] { 60, 52, 60, 44, 52, 44 }, new[] { axial.SizeX, axial.SizeY, coronal.SizeX, coronal.SizeY, sagittal.SizeX, sagittal.SizeY });
            // With 1 mm voxels, X is centred at (60 − 1)/2 = 29.5, so column 38 lies at 8.5 mm and
            // column 21 at −8.5 mm.
            Assert.True(axial.Data[26 * 60 + 38] > 1300 && axial.Data[26 * 60 + 21] < 800, "sphere and air at x = -8.5 mm");
            // Z is centred at 21.5 and Y at 25.5, so coronal row 3 is z = −18.5 mm and sagittal
            // column 3 is y = −22.5 mm.
            Assert.True(coronal.Data[3 * 60 + 38] < 800 && sagittal.Data[22 * 52 + 3] < 800, "air at z = -18.5 and y = -22.5 mm");
            // the coronal row z = 22 is the axial row y = 26, the sagittal row z = 22 the axial column x = 38
            Assert.Equal(Enumerable.Range(0, 60).Select(x => axial.Data[26 * 60 + x]), coronal.Data.Skip(22 * 60).Take(60));
            Assert.Equal(Enumerable.Range(0, 52).Select(y => axial.Data[y * 60 + 38]), sagittal.Data.Skip(22 * 52).Take(52));
        }
    }
}
