using System;
using norvaLin.Services.Calibration;
using SECalibParamsGeometric.Lib;
using norvaLin.Services.IO;


namespace HiLib.Calibration
{
    /// <summary>
    /// Execute geometry calibration for HiRes
    /// </summary>
    public partial class GeometryCalibrationWrapper : IDisposable
    {
        /*#########################*/
        /*##  member variables   ##*/
        /*#########################*/
        private int m_ImageHeight;
        private int m_ImageWidth;
        private int m_ImageCount;
        private uint m_CalibID;
        private uint m_SequenceID;
        private bool m_FlipImage;
        private CPDSLib m_pPDSLib;  
        
        public GeometryCalibrationWrapper()
        {
            m_ImageHeight = 0;
            m_ImageWidth = 0;
            m_ImageCount = 0;
            m_CalibID = 0;
            m_SequenceID = 0;
            m_pPDSLib = new CPDSLib();  
        }
        /// <summary>
        /// Method to retrieve HiRes sensor calibration results.  Only valid
        /// for SensorCalib sequences (50000 &lt;= SID &lt;= 60000)
        /// </summary>
        /// <returns>CalibrationSensorParams object</returns>
        public CalibrationSensorParams GetSensorCalibrationResults()
        {
            CalibrationSensorParams P;
            uint id = m_SequenceID;
            // Only sequence ids 50000 to 60000 inclusive are sensor calibrations.
            if(id < 50000 || id > 60000)
                return null;

            // Only 59500 yields results; other ids in range return null.
            if(id == 59500)  // Special case for old XA
            {
                P = new CalibrationSensorParams();
                double fAngOffset = m_pPDSLib.Calib.fAngOffset;   // Expected pixel offset
                fAngOffset -= 202;                                        // Assume that TU value of reference sensor was 202
                // Offsets of 200 pixels or more rate quality 0 and leave DeltaTurnUnitOffset
                // unset.
                if(Math.Abs(fAngOffset)<200)
                {
                    // Uses 31.25 TU per pixel, truncated toward zero, so a raw offset of 209.9
                    // gives 7.9 pixels and 246 TU.
                    int iOffset = (int)(fAngOffset*31.25);   // [TU]
                    P.DeltaTurnUnitOffset = iOffset;
                    // 250 TU equals 8 pixels, so 246 TU rates 1.0 and 250 TU rates 0.5.
                    if(Math.Abs(iOffset) < 250)	// Very well aligned w.r.t. reference
                       P.Quality = 1.0;
                    else
                       P.Quality = 0.5;
                }
                else
                    P.Quality = 0.0;
                
                return P;               

            }
            return null;
        }
        #region IDisposable Members

        public void Dispose()

        {
            Dispose(true);
            // Cleanup already ran in Dispose(true), so the finalizer is suppressed to avoid
            // repeating it.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
