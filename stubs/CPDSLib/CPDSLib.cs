// Stand-in for the maker's phantom detection library (PDS), which cannot be had: the calibration
// state GeometryCalibrationWrapper reads. Nothing is detected here, so the offset stays 0.
namespace SECalibParamsGeometric.Lib
{
    public class CalibResult
    {
        /// <summary>Angular offset of the phantom (detector pixels).</summary>
        public float fAngOffset;
    }

    public class CPDSLib
    {
        public CalibResult Calib = new CalibResult();
    }
}
