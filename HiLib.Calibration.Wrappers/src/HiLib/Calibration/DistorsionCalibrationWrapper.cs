using System;

namespace HiLib.Calibration
{
    /// <summary>
    /// The distortion calibration of one scan of the grid phantom, handed on to the native
    /// DistorsionCalibration.
    /// </summary>
    public class DistorsionCalibrationWrapper : IDisposable
    {
        private DistorsionCalibration m_Calibration = new DistorsionCalibration();
        private int m_nImages;

        public void Init(int count, int width, int height, int histoThreshold, float gridSize, int polyDegree)
        {
            m_nImages = count;
            m_Calibration.Init(width, height, histoThreshold, gridSize, polyDegree);
        }

        public void ProcessImage(int index, ushort[] data)
        {
            m_Calibration.AddImage(index, data);
        }

        /// <summary>
        /// Fits the distortion and gives each image's matches and deviations (pixels).
        /// </summary>
        public void FinishDistortionCali(ref DistorsionQuality_NET[] quality)
        {
            double[][] results = m_Calibration.Finish(m_nImages);
            quality = new DistorsionQuality_NET[results.Length];
            for (int i = 0; i < results.Length; i++)
            {
                quality[i] = new DistorsionQuality_NET();
                quality[i].iMatchedPoints = (int)results[i][0];
                quality[i].iDubiousMatches = (int)results[i][1];
                quality[i].fMeanDeviation = (float)results[i][2];
                quality[i].fMaxDeviation = (float)results[i][3];
            }
        }

        /// <summary>
        /// Writes the fitted polynomial (the identity before FinishDistortionCali) as the
        /// distortion file; nothing for an empty file name.
        /// </summary>
        public void WriteCalibrationFile(string file, long time)
        {
            if (string.IsNullOrEmpty(file))
                return;
            int count = DistorsionCorrection.CoefficientCount(m_Calibration.Degree);
            DistorsionCorrection.WriteFile(file, m_Calibration.Width, m_Calibration.Height, m_Calibration.Degree,
                m_Calibration.CoefficientsX ?? new double[count], m_Calibration.CoefficientsY ?? new double[count]);
        }

        public void Dispose()
        {
            m_Calibration = null;
        }
    }
}
