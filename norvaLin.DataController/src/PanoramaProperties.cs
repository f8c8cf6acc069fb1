/*
 * Carries the parameters of one panorama curve as plain get/set properties with no validation. The
 * first group repeats the header fields of CephProperties (timestamp, description, IDs, voxel and
 * projection sizes). The second describes the curve itself, and the last holds an inspection
 * position in P, Q and R components. The constructor stamps the creation time and explicitly sets
 * HashCode to 0 and PositionAutoAdjust to false; the remaining fields keep their type defaults.
 */
using System;

namespace norvaLin.DataController
{
    /// <summary>
    /// Parameters for Panorama curve
    /// </summary>
    public class PanoramaProperties
    {

        /// <summary>
        /// Local time as yyyyMMddHHmm with minute resolution, set once in the constructor and
        /// freely overwritable.
        /// </summary>
        private string _strTimestamp;

        private string _strDescription;

        private string _strScanID;

        private string _strVolumeID;

        private string _strSourceInfo;

        /// <summary>
        /// As in CephProperties, voxel size exists for X and Z only.
        /// </summary>
        private double _dVoxelSizeX;

        private double _dVoxelSizeZ;

        private int _iProjSizeX;

        private int _iProjSizeY;

        //-----------------------------------------------------

        private double _dAngle;

        /// <summary>
        /// Angle and ThicknessScale start at 0.0 and accept any double, including negatives.
        /// </summary>
        private double _dThicknessScale;

        /// <summary>
        /// Curve type is a bare int rather than an enum, so any integer is accepted and 0 is the
        /// default.
        /// </summary>
        private int _iCurveType;

        private double _dPositionX;

        private double _dPositionY;

        /// <summary>
        /// Defaults to false, which the constructor also assigns explicitly even though a bool
        /// field already starts false.
        /// </summary>
        private bool _blnPositionAutoAdjust;

        /// <summary>
        /// Separate X and Y scales allow the two axes to have different pixel densities; both start
        /// at 0.
        /// </summary>
        private double _dPixelPerMeterX;

        private double _dPixelPerMeterY;

        //-----------------------------------------------------

        private double _dInspectionP;

        /// <summary>
        /// P, Q and R are independent doubles; this class attaches no coordinate meaning to them
        /// and keeps no link to the Inspection X/Y/Z values of CephProperties.
        /// </summary>
        private double _dInspectionQ;

        private double _dInspectionR;

        /// <summary>
        /// A stored int, not derived from the other properties and unrelated to object.GetHashCode;
        /// 0 until set.
        /// </summary>
        private int _iHashCode;

        public PanoramaProperties()
        {
            DateTime dateTime = System.DateTime.Now;
            this._strTimestamp = dateTime.ToString("yyyyMMddHHmm");
            this._iHashCode = 0;
            this._blnPositionAutoAdjust = false;
        }

        public string TimeStamp
        {
            get { return _strTimestamp; }
            set { _strTimestamp = value; }
        }

        public string Description
        {
            get { return _strDescription; }
            set { _strDescription = value; }
        }

        public string ScanID
        {
            get { return _strScanID; }
            set { _strScanID = value; }
        }

        public string VolumeID
        {
            get { return _strVolumeID; }
            set { _strVolumeID = value; }
        }

        public string SourceInfo
        {
            get { return _strSourceInfo; }
            set { _strSourceInfo = value; }
        }

        public double VoxelSizeX
        {
            get { return _dVoxelSizeX; }
            set { _dVoxelSizeX = value; }
        }

        public double VoxelSizeZ
        {
            get { return _dVoxelSizeZ; }
            set { _dVoxelSizeZ = value; }
        }

        public int ProjSizeX
        {
            get { return _iProjSizeX; }
            set { _iProjSizeX = value; }
        }

        public int ProjSizeY
        {
            get { return _iProjSizeY; }
            set { _iProjSizeY = value; }
        }
        //-----------------------------------------------------

        public double Angle
        {
            get { return _dAngle; }
            set { _dAngle = value; }
        }

        public double ThicknessScale
        {
            get { return _dThicknessScale; }
            set { _dThicknessScale = value; }
        }

        public int CurveType
        {
            get { return _iCurveType; }
            set { _iCurveType = value; }
        }

        public double PositionX
        {
            get { return _dPositionX; }
            set { _dPositionX = value; }
        }

        public double PositionY
        {
            get { return _dPositionY; }
            set { _dPositionY = value; }
        }

        public bool PositionAutoAdjust
        {
            get { return _blnPositionAutoAdjust; }
            set { _blnPositionAutoAdjust = value; }
        }

        public double PixelPerMeterX
        {
            get { return _dPixelPerMeterX; }
            set { _dPixelPerMeterX = value; }
        }

        public double PixelPerMeterY
        {
            get { return _dPixelPerMeterY; }
            set { _dPixelPerMeterY = value; }
        }

        //-----------------------------------------------------

        public double InspectionP
        {
            get { return _dInspectionP; }
            set { _dInspectionP = value; }
        }

        public double InspectionQ
        {
            get { return _dInspectionQ; }
            set { _dInspectionQ = value; }
        }

        public double InspectionR
        {
            get { return _dInspectionR; }
            set { _dInspectionR = value; }
        }

        public int HashCode
        {
            get { return _iHashCode; }
            set { _iHashCode = value; }
        }
    }
}
