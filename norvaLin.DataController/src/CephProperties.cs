/*
 * Holds the settings for one ceph projection as plain get/set properties with no validation or
 * change notification. The constructor stamps the creation time and zeroes HashCode. Every other
 * field keeps its type default (null strings, zero numbers, false, and the zero value of CephType)
 * until a caller assigns it.
 */
using System;

namespace norvaLin.DataController
{
    /// <summary>
    /// Ceph Property Class
    /// </summary>
    public class CephProperties
    {
        /// <summary>
        /// Set by the constructor to local time formatted yyyyMMddHHmm, a 12-character string with
        /// minute resolution, so two instances created in the same minute share a timestamp.
        /// </summary>
        private string _strTimestamp;

        private string _strDescription;

        private string _strScanID;

        private string _strVolumeID;

        private string _strSourceInfo;

        /// <summary>
        /// Only X and Z voxel sizes are stored; this class has no Y counterpart.
        /// </summary>
        private double _dVoxelSizeX;

        private double _dVoxelSizeZ;

        /// <summary>
        /// Projection dimensions are plain ints, zero until assigned; negative values are accepted.
        /// </summary>
        private int _iProjSizeX;

        private int _iProjSizeY;

        /// <summary>
        /// The inspection point is kept as three separate doubles; the class never combines them or
        /// checks them against each other.
        /// </summary>
        private double _dInspectionX;
        private double _dInspectionY;
        private double _dInspectionZ;

        /// <summary>
        /// Normal components are stored as given and not normalized, so a caller that needs a unit
        /// vector has to scale it itself.
        /// </summary>
        private double _dNormalX;
        private double _dNormalY;
        private double _dNormalZ;

        /// <summary>
        /// The up vector is treated the same way: no normalization and no check that it is
        /// perpendicular to the normal.
        /// </summary>
        private double _dUpVecX;
        private double _dUpVecY;
        private double _dUpVecZ;

        private CephType _enumType;

        /// <summary>
        /// Starts false; nothing in this class passes the value to
        /// CephControllerWrapper.SetFlipped, so the two settings do not follow each other.
        /// </summary>
        private bool _blnFlipped;


        /// <summary>
        /// A stored number, not computed from the fields and unrelated to object.GetHashCode; it
        /// stays 0 until a caller sets it.
        /// </summary>
        private int _iHashCode;

        public CephProperties()
        {
             DateTime dateTime = System.DateTime.Now;
             this._strTimestamp = dateTime.ToString("yyyyMMddHHmm");
             this._iHashCode = 0;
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

//---------------------------------------------------------

        public double InspectionX
        {
            get { return _dInspectionX; }
            set { _dInspectionX = value; }
        }

        public double InspectionY
        {
            get { return _dInspectionY; }
            set { _dInspectionY = value; }
        }

        public double InspectionZ
        {
            get { return _dInspectionZ; }
            set { _dInspectionZ = value; }
        }

        public double NormalX
        {
            get { return _dNormalX; }
            set { _dNormalX = value; }
        }

        public double NormalY
        {
            get { return _dNormalY; }
            set { _dNormalY = value; }
        }

        public double NormalZ
        {
            get { return _dNormalZ; }
            set { _dNormalZ = value; }
        }

        public double UpVecX
        {
            get { return _dUpVecX; }
            set { _dUpVecX = value; }
        }

        public double UpVecY
        {
            get { return _dUpVecY; }
            set { _dUpVecY = value; }
        }

        public double UpVecZ
        {
            get { return _dUpVecZ; }
            set { _dUpVecZ = value; }
        }

//---------------------------------------------------------

        public CephType Type
        {
            get { return _enumType; }
            set { _enumType = value; }
        }

        public bool Flipped
        {
            get { return _blnFlipped; }
            set { _blnFlipped = value; }
        }

       

        public int HashCode
        {
            get { return _iHashCode; }
            set { _iHashCode = value; }
        }

    }


}
