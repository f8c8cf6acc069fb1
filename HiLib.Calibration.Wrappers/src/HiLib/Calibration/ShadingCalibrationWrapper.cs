/*
 * Builds a shading matrix from a series of dark and bright images, using an accumulator reached
 * through a handle's pointer to a calibration object. Init must run first, because it stores the
 * parameters and sizes the accumulator. ProcessImage then checks each image against that size
 * before adding it. FinishShadingMatrix turns the accumulated images into offset, gain and blemish
 * arrays, fills the statistics and writes the result to file. Dispose releases the handle.
 */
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
        private norvaLin.Services.Calibration.CalibrationShadingParams m_Params;
        #endregion

        #region Methods

        public ShadingCalibrationWrapper()
        {
            m_spCalibration = ShadingCalibrationHandle.Create();
        }

        /// <summary>
        /// Fetched again from the handle's pointer on every access instead of being cached.
        /// </summary>
        private ShadingAccumulator Accumulator
        {
            get { return ShadingCalibration.Accumulator(ShadingCalibrationHandle.GetPointer(m_spCalibration)); }
        }

        public void Init(int width, int height, norvaLin.Services.Calibration.CalibrationShadingParams parameters)
        {
            // Kept for FinishShadingMatrix, which reads the blemish thresholds, border distance
            // and map filename from it.
            m_Params = parameters;
            Accumulator.Init(width, height);
        }

        /// <summary>
        /// Adds an image: a dark one for a negative index, else a bright one.
        /// </summary>
        public void ProcessImage(ushort[] data, int index, uint greyFilterState)
        {
            // An image must cover exactly the width by height set in Init. For example, 640x480
            // needs 307200 pixels, and an array of 307199 throws.
            if (data.Length != Accumulator.Width * Accumulator.Height)
                throw new IndexOutOfRangeException("Image of " + data.Length + " pixels for a " + Accumulator.Width + "x" + Accumulator.Height + " calibration.");
            // An index of -1 adds a dark frame, and an index of 0 or above adds a bright one.
            Accumulator.Add(data, index < 0);
        }

        /// <summary>
        /// Computes offset, gain and blemishes, writes the shading matrix (and the blemish map
        /// when the parameters name one) and fills the statistics.
        /// </summary>
        public void FinishShadingMatrix(string file, long time, ShadingCalculationStats_NET stats)
        {
            float[] offset, gain;
            byte[] blemish;
            // The border distance is cast to int for the accumulator, and the four counts and the
            // variance go straight into stats.
            Accumulator.Finish(m_Params.BlemishContrastThreshold, (int)m_Params.BlemishBorderMinDist, out offset, out gain, out blemish,
                out stats.uBlemishCount, out stats.uClusterCount, out stats.uMaxClusterSize, out stats.fAverageVariance);
            // These two thresholds are only copied into stats for reporting; Finish does not
            // receive them.
            stats.fAbsoluteVarianceThreshold = m_Params.BlemishVarianceThreshold;
            stats.fAbsoluteLocalVarianceThreshold = m_Params.BlemishLocalVarianceThreshold;
            ShadingMatrix.WriteMatrix(file, Accumulator.Width, Accumulator.Height, offset, gain, blemish);
            // When a map filename is set, the same offset, gain and blemish data is written a
            // second time to that file; a null or empty name skips this.
            if (!string.IsNullOrEmpty(m_Params.BlemishMapFilename))
                ShadingMatrix.WriteMatrix(m_Params.BlemishMapFilename, Accumulator.Width, Accumulator.Height, offset, gain, blemish);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {

            // The handle is released only when disposing is true.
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
            GC.SuppressFinalize(this);
        }
    }
}
