/*
 * Holds the settings for a filtered back-projection reconstruction task and builds the per-image
 * geometry matrices it needs. XRayDoseParams is a plain serializable record of exposure values.
 * FBPLibParams extends TaskParams: the constructor fills defaults, then InheritFromImage copies
 * the sequence, calibration and sensor data from the input image. LoadProjectionMatrices then uses
 * those IDs, together with the inherited image size, count and calibration path, to read a
 * calibration file, set the rotation center and fill one matrix per input image.
 * LoadProjectionMatrices reads SequenceID and CalibID, so it reflects the image only after
 * InheritFromImage has run.
 */
using System;
using norvaLin.Services.Threading;

namespace norvaLin.Services.Reconstruction.FBP
{
    [Serializable]
    public class XRayDoseParams
    {
        public int Voltage;
        public int CurrentmA;
        public int CurrentmAs;
        public int BeamArea;
        public int MeasuredDose;
        public int DoseAreaProduct;
        public int RadiationTime;
        public DiaphragmModeEnum DiaphragmMode;
        /// <summary>
        /// The modes carry fixed integer values, so a stored number always maps back to the same
        /// mode; Unknown is 0, which is also what an unassigned field of this type reads as.
        /// </summary>
        public enum DiaphragmModeEnum : int
        {
            Unknown = 0, Comfort = 1, ComfortLowerJaw = 2, ComfortUpperJaw = 3,
            Compact = 4, CompactLowerJaw = 5, CompactUpperJaw = 6,
            // The diaphragm modes the dose calculation (FBPLibAddin) tells apart.
            OpenBeamWithCentralStop = 7, Beam_85_30 = 8, Beam_85_25 = 9, Pulse_85_30 = 10,
            Flashlight_85_30 = 11, Pulse_85_25 = 12, Flashlight_85_25 = 13
        };

        /// <summary>
        /// -1 marks CurrentmA, CurrentmAs and DoseAreaProduct as not yet known; Voltage, BeamArea
        /// and MeasuredDose keep the int default of 0.
        /// </summary>
        public XRayDoseParams()
        {
            CurrentmA = -1;
            CurrentmAs = -1;
            DoseAreaProduct = -1;
            RadiationTime = 0;
            DiaphragmMode = DiaphragmModeEnum.Unknown;
        }

    }

    [Serializable]
    public class FBPLibParams : TaskParams
    {

        /// <summary>
        /// Declared separately from any image-side enum; the integer values are fixed so settings
        /// can be exchanged by number.
        /// </summary>
        public enum EPaddingMode : int { PaddingModeNone = 0, PaddingModeZero = 1, PaddingModeGauss = 2 };
        /// <summary>
        /// Distinct from TaskImage.ESensorType; InheritFromImage translates between the two by
        /// numeric value.
        /// </summary>
        public enum ESensorType : int { Intensifier0 = 0, Intensifier1 = 1, CMOSFlatPanel = 2 };

        private int m_VolSizeX;
        private int m_VolSizeY;
        private int m_VolSizeZ;
        private bool m_VolSizeZAutoclipping;
        private uint m_SequenceID;
        private uint m_CalibID;
        private double m_RotationCenterX;
        private double m_RotationCenterY;
        private double m_RotationCenterZ;
        private double m_CenterX = 0;
        private double m_CenterY = 0;
        private double m_CenterZ = 0;
        private double m_VoxelSizeX;
        private double m_VoxelSizeY;
        private double m_VoxelSizeZ;
        private double m_VolNormMin;
        private double m_VolNormMax;
        private double m_ZoomFactor;
        private double m_ZoomCenterX;
        private double m_ZoomCenterY;
        private double m_ZoomCenterZ;
        private string m_FilterDescription;
        private string m_SliceCheckType;
        private string m_SliceCheckValue;
        /// <summary>
        /// One matrix row per input image once LoadProjectionMatrices succeeds; null before that,
        /// after a failure, and when both IDs are zero.
        /// </summary>
        private double[][] m_ProjectionMatrices;
        private int m_MaskOffsetX;
        private int m_MaskOffsetY;
        private int m_CalculationMode;
        private EPaddingMode m_PaddingMode;
        private bool m_ParkerWeight;
        private bool m_ParkerGradientCorrection;
        private bool m_CollimatorAutoclipping;
        private int m_JawRegion;
        private ESensorType m_SensorType;
        private double m_RescaleSlope;
        private double m_RescaleIntercept;
        private int m_BitsAllocated;
        private int m_BitsStored;
        private double m_VoxelCropNumber;
        private string m_Name;
        private string m_RecoVersion;
        private XRayDoseParams m_XRayDoseParams;
        private bool m_SaveConvertedProjections;
        private bool m_SaveFilteredProjections;
        /// <summary>
        /// False when the calibration table only loosely matches the acquisition;
        /// LoadProjectionMatrices then strips the "MAR:" marker and zeroes the voxel crop.
        /// </summary>
        private bool m_RegularTermination;

        /// <summary>
        /// ImageInBitDepth is a TaskParams member and is set here alongside the reconstruction
        /// defaults.
        /// </summary>
        public FBPLibParams()
        {
            // Default Configuration
            ImageInBitDepth = 13;
            VolSizeX = 512;
            VolSizeY = 512;
            VolSizeZ = 512;
            VolSizeZAutoclipping = true;
            VoxelSizeX = 0.0;
            VoxelSizeY = 0.0;
            VoxelSizeZ = 0.0;
            ZoomCenterX = 0.0;
            ZoomCenterY = 0.0;
            ZoomCenterZ = 0.0;
            ZoomFactor = 1.0;
            // The default normalisation window runs from -400 to 1550.
            VolNormMin = -400.0;
            VolNormMax = 1550.0;
            FilterDescription = String.Empty;
            MaskOffsetX = 1;
            MaskOffsetY = 1;
            CalculationMode = 0;
            PaddingMode = EPaddingMode.PaddingModeGauss;
            ParkerWeight = true;
            ParkerGradientCorrection = true;
            CollimatorAutoclipping = true;
            JawRegion = 0;
            SensorType = ESensorType.Intensifier0;
            // Dose data is optional, and nothing in this class creates it, so readers of
            // XRayDoseParams must allow for null.
            m_XRayDoseParams = null;
            CalibID = 0;
            SequenceID = 0;
            // Stays null until LoadProjectionMatrices fills it.
            ProjectionMatrices = null;
            CenterX = 0.0;
            CenterY = 0.0;
            CenterZ = 0.0;
            RotationCenterX = 0.0;
            RotationCenterY = 0.0;
            RotationCenterZ = 0.0;
            // Slope 1 with intercept -1024, paired with 16 allocated and 12 stored bits, are the
            // defaults until a caller overrides them.
            RescaleSlope = 1.0;
            RescaleIntercept = -1024.0;
            BitsAllocated = 16;
            BitsStored = 12;
            VoxelCropNumber = 0.0;
            // RecoVersion starts empty, while Name, SliceCheckType and SliceCheckValue are left
            // null.
            RecoVersion = "";
            SaveConvertedProjections = false;
            SaveFilteredProjections = false;
            RegularTermination = true;
        }


        public override void InheritFromImage(TaskImage imageIn)
        {
            // The base call runs first, so the image's size and count are inherited before the IDs
            // below are taken.
            base.InheritFromImage(imageIn);
            SequenceID = imageIn.CBInfoData.SequenceID;
            CalibID = imageIn.CBInfoData.GeoCalibID;
            JawRegion = imageIn.CBInfoData.JawRegion;

            // Both sides are cast to byte so the image enum and this class's enum are compared by
            // number. Any value without a case falls back to Intensifier0.
            switch ((byte)imageIn.CBInfoData.SensorType)
            {
                case (byte)TaskImage.ESensorType.Intensifier0:
                    SensorType = ESensorType.Intensifier0;
                    break;
                case (byte)TaskImage.ESensorType.Intensifier1:
                    SensorType = ESensorType.Intensifier1;
                    break;
                case (byte)TaskImage.ESensorType.FPD:
                    SensorType = ESensorType.CMOSFlatPanel;
                    break;
                default:
                    SensorType = ESensorType.Intensifier0;
                    break;
            }
            
            // This check overrides whatever the switch chose, so a sensor reported by the image as
            // Hamamatsu is always treated as a flat panel.
            if (imageIn.IsHamamatsuSensor())
            {
                SensorType = ESensorType.CMOSFlatPanel;
            }
        }

        /// <summary>
        /// Picks one of three paths by comparing the calibration table's matrix count with
        /// ImageInCount. An exact match, or a surplus when interpolation is off, copies matrices by
        /// index. Otherwise, with interpolation on, it samples matrices at evenly spaced times. Any
        /// other case throws. Every failure throws ApplicationException.
        /// </summary>
        public void LoadProjectionMatrices(bool fDoInterpolation, double StartTimeStamp, double EndTimeStamp)
        {
            // Cleared first, so an early return or a throw never leaves matrices from an earlier
            // call in place. The rotation center fields are not cleared.
            ProjectionMatrices = null;
            // A zero pair of IDs means no specific calibration is requested. The method then only
            // checks that the calibration files exist and returns with ProjectionMatrices still
            // null.
            if (SequenceID == 0 && CalibID == 0)
            {
                // Check if projection matrix file exists
                HiLib.Calibration.GeometricParametersIO.CheckCalibFiles(CalibrationPath, fDoInterpolation);
                return;
            }
            
            String CalibFilename = HiLib.Calibration.GeometricParametersIO.GetCalibFilename(CalibrationPath, CalibID, SequenceID);

            if (string.IsNullOrEmpty(CalibFilename))
            {
                throw new ApplicationException("No projection matrices available");
            }            
           
            HiLib.Calibration.GeometricParametersIO params_io = new HiLib.Calibration.GeometricParametersIO();
            // The table is loaded against the input image width and height.
            if (!params_io.LoadFromFile(CalibFilename, (int)ImageInSizeX, (int)ImageInSizeY))
            {
                throw new ApplicationException("Could not load projection matrices in FBPLibParams from " + CalibFilename + ".");
            }
            double[] Center = new double[3];
            // CalcCenter fills the three-element array in place. A false result aborts before any
            // matrix is stored.
            if (!params_io.CalcCenter(Center))
            {
                throw new ApplicationException("Calculation of rotation center failed in FBPLibParams.");
            }

            // Written through the backing fields, which has the same effect as the setters. Any
            // value a caller set earlier is replaced.
            m_RotationCenterX = Center[0];
            m_RotationCenterY = Center[1];
            m_RotationCenterZ = Center[2];

            ProjectionMatrices = new double[(int)ImageInCount][];
            // Reset on every call, so a value set before loading never survives it.
            RegularTermination = true;

            // 1. Case: load all projection matrices in CalibTable
            if ((params_io.GetNumMatrices() == ImageInCount) || (!fDoInterpolation && params_io.GetNumMatrices() > ImageInCount))
            {
                // An exact count stays regular. With a surplus, only the first ImageInCount
                // matrices are used. For example, 300 images and a 310-entry table without
                // interpolation take matrices 0 to 299 and mark the load irregular.
                RegularTermination = (params_io.GetNumMatrices() == ImageInCount);
                for (int i = 0; i < (int)ImageInCount; i++)
                {
                    ProjectionMatrices[i] = params_io.GetMatrix(i);
                }
            }

                // 2. Case: interpolate projection matrices in CalibTable
            else if (fDoInterpolation)
            {
                // An end time more than 1000 away from the calibration's end only marks the load
                // irregular; interpolation still proceeds.
                if (Math.Abs(EndTimeStamp - params_io.GetEndTimeStamp()) > 1000.0)
                {
                    RegularTermination = false;
                }
                // A missing or reversed range, meaning the end is less than 1 past the start, is
                // replaced by the calibration's own time span.
                if (EndTimeStamp < StartTimeStamp + 1)
                {
                    StartTimeStamp = params_io.GetStartTimeStamp();
                    EndTimeStamp = params_io.GetEndTimeStamp();
                }
                // Allows 100 units of slack on each side. The start may begin up to 100 before the
                // calibration start, and the end may run up to 100 past the calibration end. A
                // span shorter than 1 after the substitution above still throws.
                if ((StartTimeStamp + 100 < params_io.GetStartTimeStamp()) ||
                    (params_io.GetEndTimeStamp() + 100 < EndTimeStamp) ||
                    (EndTimeStamp < StartTimeStamp + 1))
                {
                    throw new ApplicationException("Could not load projection matrices in FBPLibParams Startime = " + StartTimeStamp + " expected " + params_io.GetStartTimeStamp() + "EndTime = " + EndTimeStamp + " expected " + params_io.GetEndTimeStamp() + ".");
                }

                for (int i = 0; i < (int)ImageInCount; i++)
                {
                    // The times are spaced evenly, so the first image falls exactly on the start
                    // and the last exactly on the end. For example, a start of 0, an end of 1000
                    // and 5 images give 0, 250, 500, 750 and 1000.
                    double t = StartTimeStamp + i * (EndTimeStamp - StartTimeStamp) / (ImageInCount - 1);
                    // This overload looks the matrix up by time, whereas the first case indexes by
                    // position.
                    ProjectionMatrices[i] = params_io.GetMatrix(t);
                }

            }

                // 3. Case: exit since we do not interpolate and since we have not enough projection matrices
            else
            {
                throw new ApplicationException("Could not load projection matrices in FBPLibParams" + params_io.GetNumMatrices() + " expected " + ImageInCount + ".");
            }

            // Applies to both irregular outcomes: a surplus table and an end-time mismatch.
            // Replace changes every "MAR:" in the description.
            if (!RegularTermination)
            {
                FilterDescription = FilterDescription.Replace("MAR:", "XX:");
                VoxelCropNumber = 0.0;
            }
        }

        public int VolSizeX
        {
            get { return m_VolSizeX; }
            set { m_VolSizeX = value; }
        }


        public int VolSizeY
        {
            get { return m_VolSizeY; }
            set { m_VolSizeY = value; }
        }
        public int VolSizeZ
        {
            get { return m_VolSizeZ; }
            set { m_VolSizeZ = value; }
        }
        public bool VolSizeZAutoclipping
        {
            get { return m_VolSizeZAutoclipping; }
            set { m_VolSizeZAutoclipping = value; }
        }
        public double VolNormMin
        {
            get { return m_VolNormMin; }
            set { m_VolNormMin = value; }
        }
        public double VolNormMax
        {
            get { return m_VolNormMax; }
            set { m_VolNormMax = value; }
        }
        public double ZoomFactor
        {
            get { return m_ZoomFactor; }
            set { m_ZoomFactor = value; }
        }
        public double ZoomCenterX
        {
            get { return m_ZoomCenterX; }
            set { m_ZoomCenterX = value; }
        }
        public double ZoomCenterY
        {
            get { return m_ZoomCenterY; }
            set { m_ZoomCenterY = value; }
        }
        public double ZoomCenterZ
        {
            get { return m_ZoomCenterZ; }
            set { m_ZoomCenterZ = value; }
        }
        /// <summary>
        /// LoadProjectionMatrices rewrites "MAR:" to "XX:" here when the load is irregular.
        /// </summary>
        public String FilterDescription
        {
            get { return m_FilterDescription; }
            set { m_FilterDescription = value; }
        }
        public double VoxelSizeX
        {
            get { return m_VoxelSizeX; }
            set { m_VoxelSizeX = value; }
        }
        public double VoxelSizeY
        {
            get { return m_VoxelSizeY; }
            set { m_VoxelSizeY = value; }
        }
        public double VoxelSizeZ
        {
            get { return m_VoxelSizeZ; }
            set { m_VoxelSizeZ = value; }
        }
        /// <summary>
        /// A separate center from RotationCenterX/Y/Z; LoadProjectionMatrices leaves it unchanged.
        /// </summary>
        public double CenterX {
            get { return m_CenterX; }
            set { m_CenterX = value; }
        }
        public double CenterY {
            get { return m_CenterY; }
            set { m_CenterY = value; }
        }
        public double CenterZ {
            get { return m_CenterZ; }
            set { m_CenterZ = value; }
        }
        /// <summary>
        /// Overwritten from the calibration by LoadProjectionMatrices, except when both IDs are
        /// zero.
        /// </summary>
        public double RotationCenterX
        {
            get { return m_RotationCenterX; }
            set { m_RotationCenterX = value; }
        }
        public double RotationCenterY {
            get { return m_RotationCenterY; }
            set { m_RotationCenterY = value; }
        }
        public double RotationCenterZ {
            get { return m_RotationCenterZ; }
            set { m_RotationCenterZ = value; }
        }
        public double RescaleSlope
        {
            get { return m_RescaleSlope; }
            set { m_RescaleSlope = value; }
        }
        public double RescaleIntercept
        {
            get { return m_RescaleIntercept; }
            set { m_RescaleIntercept = value; }
        }
        public int BitsStored
        {
            get { return m_BitsStored; }
            set { m_BitsStored = value; }
        }
        public int BitsAllocated
        {
            get { return m_BitsAllocated; }
            set { m_BitsAllocated = value; }
        }
        /// <summary>
        /// Set to 0 by LoadProjectionMatrices after an irregular load.
        /// </summary>
        public double VoxelCropNumber
        {
            get { return m_VoxelCropNumber; }
            set { m_VoxelCropNumber = value; }
        }
        public String Name
        {
            get { return m_Name; }
            set { m_Name = value; }
        }
        public String RecoVersion
        {
            get { return m_RecoVersion; }
            set { m_RecoVersion = value; }
        }
        public String SliceCheckType
        {
            get { return m_SliceCheckType; }
            set { m_SliceCheckType = value; }
        }
        public String SliceCheckValue
        {
            get { return m_SliceCheckValue; }
            set { m_SliceCheckValue = value; }
        }

        /// <summary>
        /// The setter stores the caller's array reference as given. LoadProjectionMatrices sizes it
        /// to ImageInCount.
        /// </summary>
        public double[][] ProjectionMatrices
        {
            get { return m_ProjectionMatrices; }
            set { m_ProjectionMatrices = value; }
        }
        public int MaskOffsetX
        {
            get { return m_MaskOffsetX; }
            set { m_MaskOffsetX = value; }
        }

        public int MaskOffsetY
        {
            get { return m_MaskOffsetY; }
            set { m_MaskOffsetY = value; }
        }

        public int CalculationMode
        {
            get { return m_CalculationMode; }
            set { m_CalculationMode = value; }
        }

        public EPaddingMode PaddingMode
        {
            get { return m_PaddingMode; }
            set { m_PaddingMode = value; }
        }

        public bool ParkerWeight
        {
            get { return m_ParkerWeight; }
            set { m_ParkerWeight = value; }
        }

        public bool ParkerGradientCorrection
        {
            get { return m_ParkerGradientCorrection; }
            set { m_ParkerGradientCorrection = value; }
        }

        public bool CollimatorAutoclipping
        {
            get { return m_CollimatorAutoclipping; }
            set { m_CollimatorAutoclipping = value; }
        }

        public int JawRegion
        {
            get { return m_JawRegion; }
            set { m_JawRegion = value; }
        }

        /// <summary>
        /// InheritFromImage sets this from the image's sensor type and the Hamamatsu check.
        /// </summary>
        public ESensorType SensorType
        {
            get { return m_SensorType; }
            set { m_SensorType = value; }
        }

        /// <summary>
        /// Null unless a caller assigns it; nothing in this class fills it.
        /// </summary>
        public XRayDoseParams XRayDoseParams
        {
            get { return m_XRayDoseParams; }
            set { m_XRayDoseParams = value; }
        }

        /// <summary>
        /// Together with CalibID, a value of zero selects the check-only path in
        /// LoadProjectionMatrices.
        /// </summary>
        public uint SequenceID
        {
            get { return m_SequenceID; }
            set { m_SequenceID = value; }
        }

        public uint CalibID
        {
            get { return m_CalibID; }
            set { m_CalibID = value; }
        }

        public bool SaveConvertedProjections
        {
            get { return m_SaveConvertedProjections; }
            set { m_SaveConvertedProjections = value; }
        }

        public bool SaveFilteredProjections
        {
            get { return m_SaveFilteredProjections; }
            set { m_SaveFilteredProjections = value; }
        }

        /// <summary>
        /// Meaningful only after LoadProjectionMatrices, which resets it to true and then clears it
        /// on a loose match.
        /// </summary>
        public bool RegularTermination
        {
            get { return m_RegularTermination; }
            set { m_RegularTermination = value; }
        }

    }
}
