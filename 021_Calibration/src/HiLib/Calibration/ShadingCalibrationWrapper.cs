using System;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;


namespace HiLib.Calibration
{
    //
    //  ===========================================================================
    /// <summary>
    /// This class represents a shading calibration.
    /// </summary>
    public unsafe class ShadingCalibrationWrapper : IDisposable
    {
        #region Members

        private readonly ShadingCalibrationHandle m_spCalibration;
        #endregion

        #region Methods

        /// <summary>
        /// Releases the handle only when disposing is true; a false call frees nothing here. U1
        /// marshals the flag as a one-byte bool.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {

            if (disposing)
            {
                // Free managed occupied resources
                ((IDisposable)m_spCalibration).Dispose();
            }

        }
        #endregion
        
        public void Dispose()
        {
            this.Dispose(true);
            // Called after Dispose(true), so if that throws, finalization stays enabled.
            GC.SuppressFinalize(this);
        }
    }
}
