/*
 * Holds the settings of one processing task: identifiers, source and target paths, and the
 * expected input image size, count, bit depth and axis orientation. Values come from constructor
 * defaults, are copied from another ITaskParams with InheritFrom, or are taken from a loaded image
 * with InheritFromImage.
 */
using System;
using norvaLin.Services.IO;

namespace norvaLin.Services.Threading
{
    [Serializable]
    public class TaskParams : ITaskParams
    {
        private string m_TimeStamp;
        private string m_Description;
        private string m_RecoServerVersion;
        private string m_DestinationPath;
        private string m_ScanID;
        private uint m_ImageInSizeX;
        private uint m_ImageInSizeY;
        private uint m_ImageInCount;
        private uint m_ImageInBitDepth;
        private bool m_ImageInAxisVertical;
        private string m_CalibrationPath;        

        public TaskParams()
        {
            // The local creation time to the minute as twelve digits; the image size stays 0 until
            // an image supplies it.
            m_TimeStamp = DateTime.Now.ToString("yyyyMMddHHmm");
            m_ImageInSizeX = 0;
            m_ImageInSizeY = 0;
            m_ImageInCount = 200;
            m_ImageInBitDepth = 12;
            m_ImageInAxisVertical = true;
        }

        /// <summary>
        /// Takes size and bit depth from the image, and the count only when its header gives a
        /// positive NoOfPartImages, so 0 keeps the previous count (200 by default). The image must
        /// have CBInfoData.
        /// </summary>
        public virtual void InheritFromImage (TaskImage imageIn)
        {
            ImageInSizeX = imageIn.SizeX;
            ImageInSizeY = imageIn.SizeY;
            ImageInBitDepth = imageIn.BitDepth;
            if ( imageIn.CBInfoData.NoOfPartImages > 0 ) ImageInCount = imageIn.CBInfoData.NoOfPartImages;
        }

        /// <summary>
        /// A null source changes nothing; otherwise every field is overwritten, including the
        /// timestamp, so the copy carries the source's creation time.
        /// </summary>
        public void InheritFrom (ITaskParams Params)
        {
            if ( Params == null) return;
            TimeStamp = Params.TimeStamp;
            Description = Params.Description;
            RecoServerVersion = Params.RecoServerVersion;
            CalibrationPath = Params.CalibrationPath;
            DestinationPath = Params.DestinationPath;
            ScanID = Params.ScanID;

            ImageInCount = Params.ImageInCount;
            ImageInSizeX = Params.ImageInSizeX;
            ImageInSizeY = Params.ImageInSizeY;
            ImageInBitDepth = Params.ImageInBitDepth;
            ImageInAxisVertical = Params.ImageInAxisVertical;
        }

        public string TimeStamp 
        {
            get { return m_TimeStamp; }
            set { m_TimeStamp = value; }
        }

        public string Description 
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        public string RecoServerVersion 
        {
            get { return m_RecoServerVersion; }
            set { m_RecoServerVersion = value; }
        }

        public string DestinationPath 
        {
            get { return m_DestinationPath; }
            set { m_DestinationPath = value; }
        }

        public string CalibrationPath
        {
            get { return m_CalibrationPath; }
            set { m_CalibrationPath = value; }
        }

        public string ScanID
        {
            get { return m_ScanID; }
            set { m_ScanID = value; }
        }

        public uint ImageInSizeX 
        {
            get { return m_ImageInSizeX; }
            set { m_ImageInSizeX = value; }
        }

        public uint ImageInSizeY 
        {
            get { return m_ImageInSizeY; }
            set { m_ImageInSizeY = value; }
        }

        public uint ImageInCount
        {
            get { return m_ImageInCount; }
            set { m_ImageInCount = value; }
        }

        public uint ImageInBitDepth 
        {
            get { return m_ImageInBitDepth; }
            set { m_ImageInBitDepth = value; }
        }

        public bool ImageInAxisVertical 
        {
            get { return m_ImageInAxisVertical; }
            set { m_ImageInAxisVertical = value; }
        }
    }
}
