using System;

namespace HiLib.Calibration
{
    /// <summary>
    /// The distortion correction of one scan, handed on to the native DistorsionCorrection.
    /// </summary>
    public class DistorsionCorrectionWrapper : IDisposable
    {
        private DistorsionCorrection m_Correction;
        private int m_nBorder;
        private ushort m_nThreshold;
        private ushort m_nBorderValue;

        public DistorsionCorrectionWrapper()
        {
            m_Correction = new DistorsionCorrection();
        }

        /// <summary>
        /// Loads the distortion file for images of the given size; throws if it is missing or made
        /// for another size.
        /// </summary>
        public void Init(string file, int count, int width, int height, int border, ushort threshold, ushort borderValue)
        {
            m_Correction.Load(file);
            if (m_Correction.Width != width || m_Correction.Height != height)
                throw new ApplicationException("Distortion file " + file + " is made for " + m_Correction.Width + "x" + m_Correction.Height + " images, not " + width + "x" + height + ".");
            m_nBorder = border;
            m_nThreshold = threshold;
            m_nBorderValue = borderValue;
        }

        /// <summary>
        /// Resamples one projection into the output, larger by the border on every side.
        /// </summary>
        public void ProcessImage(int index, double timeStamp, int parts, ushort[] imageIn, ushort[] imageOut)
        {
            m_Correction.Correct(imageIn, imageOut, m_nBorder, m_nThreshold, m_nBorderValue);
        }

        public void Dispose()
        {
            m_Correction = null;
        }
    }
}
