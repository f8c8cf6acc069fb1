/*
 * Holds the acquisition header and correction text of an image file, and derives timestamps and
 * mode checks from that header. IMGFileReader.Open(string) reads the whole file into memory and
 * passes the bytes to the Open overload that takes a byte array. The getters then return the
 * stored header, correction info and pixel array by reference, so callers and the reader share the
 * same objects. Each timestamp method adds the same pulse-width offset, chosen by whether
 * XrayPulseWidth is below 500.
 */
using System;
using System.IO;

namespace norvaLin.Services.IO
{
    public class CIMGCBInfoData
    {
        public ushort PartImageNo;

        public uint TimeStamp;

        public ushort PartImageState;

        public ushort ImageType;

        public uint PartImageLength;

        public ushort[] SessionID;

        public ushort RowHeaderLength;

        public ushort NoOfColumns;

        public ushort NoOfRows;

        public ushort NoOfPartImages;

        public ushort StartAngle;

        public ushort AngleFactor;

        public ushort Pixeltype;

        public ushort PixelField;

        public ushort PixelSize;

        public ushort Compression;

        public ushort PixelUnitSize;

        public string strProgramBaseName;

        public uint SequenceID;

        public ushort DX11RecordingMode;

        public ushort TakeType;

        public ushort SliceMode;

        public ushort SWPixelbinning;

        public ushort HWPixelbinning;

        public ushort KV;

        public ushort MA;

        public ushort XrayPulseWidth;

        public ushort AecEnabled;

        public ushort TripodPosition;

        public ushort IrisDiaphragmPos;

        public ushort GreyFilterState;

        public string strDX89SerialNo;

        public string strP2KSerialNo;

        public ushort DiaphragmType;

        public ushort SensorType;

        public ushort GeoCalibID;

        public int CollLeftPos;

        public int CollRightPos;

        public int CollUpperPos;

        public int CollLowerPos;

        public int CollFilterPos;

        public ushort JawRegion;

        public ushort RotationCenter;

        public ushort TotalDose;

        public uint DoseAreaProduct;

        public ushort NoOfPreDarkPartImages;

        public ushort NoOfPostDarkPartImages;

        /// <summary>
        /// Several fields start at their type's maximum or at -1 rather than zero. SessionID is
        /// allocated with 11 elements, so a new object never has a null SessionID.
        /// </summary>
        public CIMGCBInfoData()
        {
            PartImageNo = ushort.MaxValue;
            SessionID = new ushort[11];
            TimeStamp = 0u;
            StartAngle = 0;
            AngleFactor = 0;
            GreyFilterState = 1;
            DiaphragmType = ushort.MaxValue;
            SensorType = 0;
            GeoCalibID = 0;
            CollLeftPos = -1;
            CollRightPos = -1;
            CollUpperPos = -1;
            CollLowerPos = -1;
            CollFilterPos = -1;
            JawRegion = ushort.MaxValue;
            RotationCenter = ushort.MaxValue;
            TotalDose = ushort.MaxValue;
            DoseAreaProduct = uint.MaxValue;
            NoOfPreDarkPartImages = 0;
            NoOfPostDarkPartImages = 0;
        }

        /// <summary>
        /// Scales TimeStamp by 2e-5 and adds the pulse-width offset; for example, TimeStamp 100000
        /// with XrayPulseWidth 100 gives 2.0 + (5 - 35.5) = -28.5.
        /// </summary>
        public double GetProjectionTimeStamp()
        {
            double result = 0.0;
            ushort xrayPulseWidth = XrayPulseWidth;
            if (xrayPulseWidth < 500)
                result = xrayPulseWidth * 0.05 - 35.5;
            else
                result = -14.25;
            return TimeStamp * 2e-5 + result;
        }

        /// <summary>
        /// A nonzero StartAngle is used directly, plus the offset. Otherwise, with a nonzero
        /// AngleFactor, the result blends the projection and end timestamps by a weight taken from
        /// the part-image numbers.
        /// </summary>
        public double GetStartTimeStamp()
        {
            ushort startAngle = StartAngle;
            double result;
            if (startAngle > 0)
            {
                ushort xrayPulseWidth = XrayPulseWidth;
                double pulseOffset;
                if (xrayPulseWidth < 500)
                    pulseOffset = xrayPulseWidth * 0.05 - 35.5;
                else
                    pulseOffset = -14.25;
                result = startAngle + pulseOffset;
            }
            else
            {
                // AngleFactor is unsigned, so this branch is taken only when it is 0, and the
                // result is 0.
                if (AngleFactor <= 0)
                {
                    result = 0.0;
                    return result;
                }
                double weight = 1.0;
                ushort noOfPartImages = NoOfPartImages;
                ushort partImageNo = PartImageNo;
                // The weight stays 1 when the two numbers match, which gives the end timestamp.
                // With NoOfPartImages 10 and PartImageNo 4 it is (1 - 4)/(10 - 4) = -0.5, so the
                // result is 1.5 x projection - 0.5 x end. PartImageNo 1 gives weight 0, which is
                // the projection timestamp alone.
                if (noOfPartImages != partImageNo)
                    weight = (1.0 - partImageNo) / (noOfPartImages - partImageNo);
                result = GetProjectionTimeStamp() * (1.0 - weight);
                result += GetEndTimeStamp() * weight;
            }
            return result;
        }

        public double GetEndTimeStamp()
        {
            double result = 0.0;
            ushort xrayPulseWidth = XrayPulseWidth;
            if (xrayPulseWidth < 500)
                result = xrayPulseWidth * 0.05 - 35.5;
            else
                result = -14.25;
            return AngleFactor + result;
        }

        /// <summary>
        /// Below 500 the offset grows by 0.05 per unit of pulse width: 100 gives -30.5 and 499
        /// gives -10.55. From 500 up it is fixed at -14.25.
        /// </summary>
        public double GetTimeStampOffset()
        {
            ushort xrayPulseWidth = XrayPulseWidth;
            if (xrayPulseWidth < 500)
                return xrayPulseWidth * 0.05 - 35.5;
            else
                return -14.25;
        }

        public bool Is5x5Mode()
        {
            bool result = false;
            ushort geoCalibID = GeoCalibID;
            // With the constructor's default of -1 for both collimator positions the difference is
            // 0, so only the GeoCalibID range 11 to 15 decides the result.
            if (geoCalibID >= 11 && geoCalibID <= 15 && CollLeftPos - CollRightPos < 25000)
                result = true;
            return result;
        }

        /// <summary>
        /// Uses the same 500 threshold that selects the linear branch of the timestamp offset.
        /// </summary>
        public bool IsPulseMode()
        {
            return XrayPulseWidth < 500;
        }
    }

    public class CIMGCBCorrectionInfo
    {
        public System.Collections.Specialized.StringCollection Data;

        /// <summary>
        /// Data starts empty rather than null, which lets IMGFileWriter read Data.Count on any
        /// non-null instance.
        /// </summary>
        public CIMGCBCorrectionInfo()
        {
            Data = new System.Collections.Specialized.StringCollection();
        }
    }

    namespace IMGHandler
    {
    /// <summary>
    /// Reads an image from an image file (*.img)
    /// </summary>
    public partial class IMGFileReader
    {
        private CIMGCBInfoData m_CBInfo;

        private CIMGCBCorrectionInfo m_cbCorretedTag;

        ushort[] imagedata;

        public void Open(string filename)
        {
            try
            {
                Open(File.ReadAllBytes(filename));
            }
            catch (Exception e)
            {
                throw new Exception("Unable to open .img file: " + filename + e.Message);
            }
        }

        public CIMGCBInfoData GetCBTag()
        {
            return m_CBInfo;
        }

        public CIMGCBCorrectionInfo GetCBCorrectionInfo()
        {
            return m_cbCorretedTag;
        }

        public ushort[] GetImageData()
        {
            return imagedata;
        }
    }
    }
}
