/*
 * Describes one reconstructed volume and the input images it came from, as plain get/set
 * properties with no validation. The constructor fills in a complete default setup: a 1024×1024
 * input stack of 200 images at 12 bits, a 512³ output volume, unit zoom, a zero crosshair, and a
 * 16-bit container holding 12 stored bits. Paths, names, IDs, voxel sizes, centers and projection
 * matrices have no defaults and stay null or zero until assigned. The class keeps no relations
 * between its fields, so related values such as ImageInBitDepth and BitsStored do not follow each
 * other.
 */
using System;

namespace norvaLin.DataController
{
    /// <summary>
    /// parameters for the volume file
    /// </summary>
    public class VolumeProperties

    {
        /// <summary>
        /// Jagged array of projection matrices, null by default. The property hands out and stores
        /// the array reference itself, so changes made through either side are shared, and no row
        /// length or count is enforced.
        /// </summary>
        private double[][] _dblProjMats;

        private string _strSliceCheckValue;

        private string _strSliceCheckType;

        /// <summary>
        /// A stored int, not computed from the fields and unrelated to object.GetHashCode; 0 until
        /// set.
        /// </summary>
        private int _iHashCode;

        private string _strFilterDescription;

        /// <summary>
        /// Crosshair components start at 0, assigned explicitly in the constructor.
        /// </summary>
        private double _dblCrosshairZ;

        private double _dblCrosshairY;

        private double _dblCrosshairX;

        /// <summary>
        /// Center and voxel size components have no constructor defaults and stay 0.0 until
        /// assigned.
        /// </summary>
        private double _dblCenterZ;

        private double _dblCenterY;

        private double _dblCenterX;

        private double _dblVoxelValueMax;

        private double _dblVoxelValueMin;

        private double _dblVoxelSizeZ;

        private double _dblVoxelSizeY;

        private double _dblVoxelSizeX;

        private double _dblZoomCenterZ;

        private double _dblZoomCenterY;

        private double _dblZoomCenterX;

        /// <summary>
        /// ZoomFactor starts at 1 with the zoom center at the origin; any double, including 0 or a
        /// negative value, is accepted.
        /// </summary>
        private double _dblZoomFactor;

        private double _dblVolNormMax;

        private double _dblVolNormMin;

        private int _iVolSizeZ;

        private int _iVolSizeY;

        private int _iVolSizeX;

        /// <summary>
        /// True after construction; the class only stores the flag and reorients nothing.
        /// </summary>
        private bool _blnImageInAxisVertical;

        /// <summary>
        /// Input bit depth is a separate field from BitsStored, and both default to 12; changing
        /// one does not change the other.
        /// </summary>
        private int _iImageInBitDepth;


        private int _iImageInCount;

        private int _iImageInSizeY;

        private int _iImageInSizeX;

        /// <summary>
        /// Name, source information, calibration and destination paths and scan ID start null; no
        /// path is checked for existence or format.
        /// </summary>
        private string _strName;

        private string _strSourceInformation;


        private string _strCalibrationPath;

        private string _strScanID;

        private string _strDestinationPath;

        /// <summary>
        /// Local time as yyyyMMddHHmm, set at construction.
        /// </summary>
        private string _strTimestamp;

        private double _dblRescaleSlope;

        private double _dblRescaleIntercept;

        private int _iBitsAllocated;

        private int _iBitsStored;



        public VolumeProperties()
        {

            DateTime dateTime = System.DateTime.Now;
            this._strTimestamp = dateTime.ToString("yyyyMMddHHmm");

            // Default input is 1024 × 1024 pixels per image, which gives 1024 × 1024 × 200 =
            // 209,715,200 pixels over the 200 images.
            this._iImageInSizeX = 1024;

            this._iImageInSizeY = 1024;

            this._iImageInCount = 200;

            this._blnImageInAxisVertical = true;

            this._iImageInBitDepth = 12;

            // Default volume is 512 on each axis, 512³ = 134,217,728 voxels.
            this._iVolSizeZ = 512;

            this._iVolSizeY = 512;

            this._iVolSizeX = 512;

            this._dblZoomCenterZ = 0;

            this._dblZoomCenterY = 0;

            this._dblZoomCenterX = 0;

            this._dblZoomFactor = 1;

            // VolNormMin starts at 1E+10 and VolNormMax at 1E-10, so the default pair is inverted:
            // a value such as 0.5 is below the starting minimum and above the starting maximum.
            this._dblVolNormMin = 1E+10;

            this._dblVolNormMax = 1E-10;

            // 4095 = 2^12 − 1, the largest value that fits in the 12 stored bits set below.
            this._dblVoxelValueMax = 4095;

            this._dblVoxelValueMin = 0;

            this._dblCrosshairX = 0;

            this._dblCrosshairY = 0;

            this._dblCrosshairZ = 0;

            // Under the usual linear rescale, stored × slope + intercept, these defaults map
            // stored 0 to −1024 and 4095 to 3071; this class only stores the two numbers and
            // applies nothing.
            this._dblRescaleSlope = 1;

            this._dblRescaleIntercept = -1024;

            // With 16 bits allocated and 12 stored, 4 bits of each 16-bit sample are not used by
            // the value.
            this._iBitsAllocated = 16;

            this._iBitsStored = 12;

            this._iHashCode = 0;


        }



        public double[][] ProjectionMatrices
        {
            get { return _dblProjMats; }
            set { _dblProjMats = value; }
        }

        public string SliceCheckValue
        {
            get { return _strSliceCheckValue; }
            set { _strSliceCheckValue = value; }
        }

        public string SliceCheckType
        {
            get { return _strSliceCheckType; }
            set { _strSliceCheckType = value; }
        }

        public int HashCode
        {
            get { return _iHashCode; }
            set { _iHashCode = value; }
        }

        public string FilterDescription
        {
            get { return _strFilterDescription; }
            set { _strFilterDescription = value; }
        }

        public double CrosshairZ
        {
            get { return _dblCrosshairZ; }
            set { _dblCrosshairZ = value; }
        }

        public double CrosshairY
        {
            get { return _dblCrosshairY; }
            set { _dblCrosshairY = value; }
        }

        public double CrosshairX
        {
            get { return _dblCrosshairX; }
            set { _dblCrosshairX = value; }
        }

        public double CenterZ
        {
            get { return _dblCenterZ; }
            set { _dblCenterZ = value; }
        }

        public double CenterY
        {
            get { return _dblCenterY; }
            set { _dblCenterY = value; }
        }

        public double CenterX
        {
            get { return _dblCenterX; }
            set { _dblCenterX = value; }
        }

        public double VoxelValueMax
        {
            get { return _dblVoxelValueMax; }
            set { _dblVoxelValueMax = value; }
        }

        public double VoxelValueMin
        {
            get { return _dblVoxelValueMin; }
            set { _dblVoxelValueMin = value; }
        }

        public double VoxelSizeZ
        {
            get { return _dblVoxelSizeZ; }
            set { _dblVoxelSizeZ = value; }
        }

        public double VoxelSizeY
        {
            get { return _dblVoxelSizeY; }
            set { _dblVoxelSizeY = value; }
        }

        public double VoxelSizeX
        {
            get { return _dblVoxelSizeX; }
            set { _dblVoxelSizeX = value; }
        }

        public double ZoomCenterZ
        {
            get { return _dblZoomCenterZ; }
            set { _dblZoomCenterZ = value; }
        }

        public double ZoomCenterY
        {
            get { return _dblZoomCenterY; }
            set { _dblZoomCenterY = value; }
        }

        public double ZoomCenterX
        {
            get { return _dblZoomCenterX; }
            set { _dblZoomCenterX = value; }
        }

        public double ZoomFactor
        {
            get { return _dblZoomFactor; }
            set { _dblZoomFactor = value; }
        }

        public double VolNormMax
        {
            get { return _dblVolNormMax; }
            set { _dblVolNormMax = value; }
        }

        public double VolNormMin
        {
            get { return _dblVolNormMin; }
            set { _dblVolNormMin = value; }
        }

        public int VolSizeZ
        {
            get { return _iVolSizeZ; }
            set { _iVolSizeZ = value; }
        }

        public int VolSizeY
        {
            get { return _iVolSizeY; }
            set { _iVolSizeY = value; }
        }

        public int VolSizeX
        {
            get { return _iVolSizeX; }
            set { _iVolSizeX = value; }
        }

        public bool ImageInAxisVertical
        {
            get { return _blnImageInAxisVertical; }
            set { _blnImageInAxisVertical = value; }
        }

        public int ImageInBitDepth
        {
            get { return _iImageInBitDepth; }
            set { _iImageInBitDepth = value; }
        }


        public int ImageInCount
        {
            get { return _iImageInCount; }
            set { _iImageInCount = value; }
        }

        public int ImageInSizeY
        {
            get { return _iImageInSizeY; }
            set { _iImageInSizeY = value; }
        }

        public int ImageInSizeX
        {
            get { return _iImageInSizeX; }
            set { _iImageInSizeX = value; }
        }

        public string Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        public string SourceInformation
        {
            get { return _strSourceInformation; }
            set { _strSourceInformation = value; }
        }


        public string CalibrationPath
        {
            get { return _strCalibrationPath; }
            set { _strCalibrationPath = value; }
        }

        public string ScanID
        {
            get { return _strScanID; }
            set { _strScanID = value; }
        }

        public string DestinationPath
        {
            get { return _strDestinationPath; }
            set { _strDestinationPath = value; }
        }

        public string TimeStamp
        {
            get { return _strTimestamp; }
            set { _strTimestamp = value; }
        }

        public double RescaleSlope
        {
            get { return _dblRescaleSlope; }
            set { _dblRescaleSlope = value; }
        }

        public double RescaleIntercept
        {
            get { return _dblRescaleIntercept; }
            set { _dblRescaleIntercept = value; }
        }

        public int BitsAllocated
        {
            get { return _iBitsAllocated; }
            set { _iBitsAllocated = value; }
        }

        public int BitsStored
        {
            get { return _iBitsStored; }
            set { _iBitsStored = value; }
        }

    }

}
