/*
 * Round-trip tests of framework pieces, each working in its own temporary folder that Dispose
 * deletes. They cover IMG headers and pixels through IMGImageFile and TaskImage, raw files and
 * GenericSerializer child replacement. They also cover TaskError code lookup and the file logger's
 * day folders.
 */
using System;
using System.IO;
using System.Linq;
using norvaLin.Services.IO;
using norvaLin.Services.Threading;
using norvaLin.Utilities.Logging;
using Xunit;

namespace Evvovik.Tests
{
    public class FrameworkTests : IDisposable
    {
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FrameworkTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        private static ushort[] Ramp(int count)
        {
            // A repeatable pattern below 4096, so it fits 12-bit pixels; element 111 gives 111 *
            // 37 = 4107, which wraps to 11.
            return Enumerable.Range(0, count).Select(i => (ushort)(i * 37 % 4096)).ToArray();
        }

        [Fact]
        public void ImgImageIsReadBackWithItsHeaderAndCorrectionInfo()
        {
            string file = Path.Combine(m_Dir, "scan_001.img");
            IMGImageFile written = new IMGImageFile(6, 4);
            written.CBTag.PartImageNo = 1;
            written.CBTag.KV = 8500;
            written.CBTag.CollLeftPos = -120;
            written.CBTag.strDX89SerialNo = "DX89-42";
            written.CBTag.SessionID[3] = 77;
            written.CBCorrectionInfo = new CIMGCBCorrectionInfo();
            written.CBCorrectionInfo.Data.Add("Shading");
            written.Write(file, Ramp(24));

            IMGImageFile read = new IMGImageFile();
            ushort[] data = read.Read(file);

            Assert.Equal(Ramp(24), data);
            Assert.Equal(6u, read.Width);
            Assert.Equal(4u, read.Height);
            Assert.Equal(1, read.CBTag.PartImageNo);
            Assert.Equal(8500, read.CBTag.KV);
            Assert.Equal(-120, read.CBTag.CollLeftPos);
            // TotalDose was never set, yet it reads back as ushort.MaxValue.
            Assert.Equal(ushort.MaxValue, read.CBTag.TotalDose);
            Assert.Equal("DX89-42", read.CBTag.strDX89SerialNo);
            Assert.Equal(77, read.CBTag.SessionID[3]);
            Assert.Equal(new[] { "Shading" }, read.CBCorrectionInfo.Data.Cast<string>());
        }

        [Fact]
        public void ImgHeaderGivesTheIndexAndBitDepthBackWhenWrittenAgain()
        {
            // a header without a part number takes the image's index
            string file = Path.Combine(m_Dir, "scan_009.img");
            IMGImageFile unnumbered = new IMGImageFile(5, 3);
            unnumbered.CBTag.PartImageNo = ushort.MaxValue;
            unnumbered.Write(file, Ramp(15));
            // The index 4 given here has to be written into the copy's header, since the reloaded
            // image starts with index -1 and must read 4.
            TaskImage image = new TaskImage(file, 0, 0, 4);
            image.LoadImageFromDisc(ImageDiskFormat.Img);
            image.DataFilename = Path.Combine(m_Dir, "copy_000.img");
            image.WriteImageToDisc(ImageDiskFormat.Img);
            TaskImage reloaded = new TaskImage(image.DataFilename, 0, 0, -1);
            reloaded.LoadImageFromDisc(ImageDiskFormat.Img);
            Assert.Equal(4, reloaded.Index);

            // an image made by size writes 12-bit pixels
            TaskImage slice = new TaskImage(5, 3, 0);
            // This image is built from a size alone and is given no data before writing, yet its
            // header must report 12-bit pixels.
            slice.DataFilename = Path.Combine(m_Dir, "slice_000.img");
            slice.WriteImageToDisc(ImageDiskFormat.Img);
            IMGImageFile read = new IMGImageFile();
            read.Read(slice.DataFilename);
            Assert.Equal(12, read.CBTag.PixelSize);
        }

        [Fact]
        public void ReplaceChildLeavesOneCopyOfTheSerializedElement()
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml("<Job><TaskParams/><TaskParams/><TaskParams/><Other/></Job>");
            // Three TaskParams children exist before the call; afterwards exactly one remains and
            // the unrelated Other element is kept.
            GenericSerializer<TaskParams>.ReplaceChild(new TaskParams(), doc.DocumentElement);

            Assert.Equal(1, doc.SelectNodes("/Job/TaskParams").Count);
            Assert.NotNull(doc.SelectSingleNode("/Job/Other"));
        }

        [Fact]
        public void RawImageIsWrittenAndLoadedThroughTaskImage()
        {
            TaskImage image = new TaskImage(Path.Combine(m_Dir, "scan_002.raw"), 5, 3, 1);
            image.Data = Ramp(15);
            image.WriteImageToDisc(ImageDiskFormat.Raw);
            // 5 x 3 pixels at two bytes each make 30 bytes, so the raw format adds no header.
            Assert.Equal(30, new FileInfo(image.DataFilename).Length);

            TaskImage loaded = new TaskImage(image.DataFilename, 5, 3, 1);
            loaded.LoadImageFromDisc(ImageDiskFormat.Raw);

            Assert.Equal(Ramp(15), loaded.Data);
            Assert.Equal(1, loaded.Index);
        }

        [Fact]
        public void TaskErrorCodeComesFromTheErrorCodesResource()
        {
            // The code is looked up by error name and appended in hex to the message; a name with
            // no entry gets 0x0030FFFF.
            TaskError known = new TaskError("HiTaskManagerStartError", "not initialized", "test");
            TaskError unknown = new TaskError("NoSuchError", "m", "test");

            Assert.Equal(0x00300002, known.ErrorCode);
            Assert.Equal("not initialized 0x00300002", known.Message);
            Assert.Equal(0x0030FFFF, unknown.ErrorCode);
        }

        [Fact]
        public void LoggerWritesIntoADayFolderAndCleansOldOnes()
        {
            // Day folders 10 and 2 days old, in the yyyyMMdd form; CleanFileLog with 5 is expected
            // to remove only the older one.
            string old = Path.Combine(m_Dir, DateTime.Today.AddDays(-10).ToString("yyyyMMdd"));
            string recent = Path.Combine(m_Dir, DateTime.Today.AddDays(-2).ToString("yyyyMMdd"));
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(recent);
            Logger logger = new Logger("FrameworkTest");
            logger.AddFileAppender(m_Dir);
            // At INFO the Debug call below writes nothing.
            logger.SetLevel("INFO");
            logger.Debug("hidden line");
            logger.Info("visible line");
            logger.CleanFileLog(m_Dir, 5);
            logger.RemoveAllAppender();

            // The log file sits in today's yyyyMMdd subfolder and is named after the logger.
            string log = File.ReadAllText(Path.Combine(m_Dir, DateTime.Today.ToString("yyyyMMdd"), "FrameworkTest.log"));
            Assert.Contains("INFO  FrameworkTest - visible line", log);
            Assert.DoesNotContain("hidden line", log);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }
    }
}
