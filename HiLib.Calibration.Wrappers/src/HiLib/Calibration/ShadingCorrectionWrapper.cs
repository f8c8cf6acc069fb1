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
    /// This class represents a shading correction.
    /// </summary>
    public unsafe class ShadingCorrectionWrapper : IDisposable
    {
        #region Members

        private readonly ShadingCorrectionHandle m_spCorrection;
        private bool m_fCorrectBlemishes;
        private double m_dDCValue;
        private int m_nCutoff;
        #endregion

        #region Methods

        public ShadingCorrectionWrapper()
        {
            m_spCorrection = ShadingCorrectionHandle.Create();
        }

        /// <summary>
        /// Loads the shading matrix file the parameters name for the images of the correction
        /// parameters; false if it is missing or made for another size. CorrectionMode 2 adds the
        /// constant DC value; blemishes are corrected unless BlemishMode says otherwise.
        /// </summary>
        public bool Init(norvaLin.Services.Correction.CorrectionParams correctionParams,
            norvaLin.Services.Correction.Shading.CorrectionShadingParams shadingParams, int force)
        {
            m_fCorrectBlemishes = shadingParams.BlemishMode != norvaLin.Services.Correction.Shading.CorrectionShadingParams.BlemishModeEnum.NoBlemishCorrection;
            m_dDCValue = shadingParams.CorrectionMode == 2 ? shadingParams.ConstantDCValue : 0;
            m_nCutoff = correctionParams.Cutoff > 0 ? correctionParams.Cutoff : (1 << (int)correctionParams.ImageInBitDepth) - 1;
            return ShadingCorrection.Matrix(ShadingCorrectionHandle.GetPointer(m_spCorrection)).Load(
                shadingParams.ShadingMatrixFilename, (int)correctionParams.ImageInSizeX, (int)correctionParams.ImageInSizeY);
        }

        /// <summary>
        /// Corrects the image in place; false if no matrix of its size is loaded.
        /// </summary>
        public bool ProcessImage(ushort[] data, int index, uint greyFilterState)
        {
            return ProcessImage(data, index, greyFilterState, new ShadingQuality_NET());
        }

        public bool ProcessImage(ushort[] data, int index, uint greyFilterState, ShadingQuality_NET quality)
        {
            ShadingMatrix matrix = ShadingCorrection.Matrix(ShadingCorrectionHandle.GetPointer(m_spCorrection));
            if (matrix.Offset == null || matrix.Offset.Length != data.Length)
                return false;
            matrix.Correct(data, m_dDCValue, m_fCorrectBlemishes, m_nCutoff, out quality.fMean, out quality.fVariance);
            return true;
        }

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
                ((IDisposable)m_spCorrection).Dispose();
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
