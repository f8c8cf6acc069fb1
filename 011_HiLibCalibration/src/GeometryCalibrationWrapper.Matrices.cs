using System;
using System.Collections.Generic;
using System.Globalization;
using norvaLin.Services.Calibration;

namespace HiLib.Calibration
{
    /// <summary>
    /// The geometric calibration as far as it does without phantom detection: the projection
    /// matrices of the nominal circular scan that the phantom model (PdsModel.txt) gives, at the
    /// images' time stamps. Each image is checked against the model: a matrix counts as valid
    /// when the model's spheres, projected with it, lie darker than the image's border (they
    /// attenuate), as unknown when a sphere falls outside the image, else as invalid.
    /// </summary>
    public partial class GeometryCalibrationWrapper
    {
        private double m_SourceDistance, m_DetectorDistance, m_PixelPitch;
        private List<double[]> m_Spheres = new List<double[]>();
        private double[] m_TimeStamps;
        private double[] m_Contrast;

        public void Init(CalibrationParams calibrationParams, CalibrationGeometricParams geometricParams, uint calibId, uint sequenceId, string pdsModel)
        {
            m_ImageWidth = (int)calibrationParams.ImageInSizeX;
            m_ImageHeight = (int)calibrationParams.ImageInSizeY;
            m_ImageCount = (int)calibrationParams.ImageInCount;
            m_CalibID = calibId;
            m_SequenceID = sequenceId;
            m_FlipImage = geometricParams.FlipImage;
            m_TimeStamps = new double[m_ImageCount];
            m_Contrast = new double[m_ImageCount];
            foreach (string line in pdsModel.Split('\n'))
            {
                string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#"))
                    continue;
                double[] values = new double[words.Length - 1];
                for (int i = 1; i < words.Length; i++)
                    values[i - 1] = double.Parse(words[i], CultureInfo.InvariantCulture);
                if (words[0] == "SourceDistance") m_SourceDistance = values[0];
                else if (words[0] == "DetectorDistance") m_DetectorDistance = values[0];
                else if (words[0] == "PixelPitch") m_PixelPitch = values[0];
                else if (words[0] == "Sphere") m_Spheres.Add(values);
            }
        }

        /// <summary>The nominal matrix of projection index (row-major 3x4, world mm to pixel).</summary>
        private double[] NominalMatrix(int index)
        {
            double angle = 2 * Math.PI * index / m_ImageCount, c = Math.Cos(angle), s = Math.Sin(angle);
            double f = m_DetectorDistance / m_PixelPitch, cu = m_ImageWidth / 2.0 - 0.5, cv = m_ImageHeight / 2.0 - 0.5;
            return new double[]
            {
                -f * s - cu * c, f * c - cu * s, 0, cu * m_SourceDistance,
                -cv * c, -cv * s, f, cv * m_SourceDistance,
                -c, -s, 0, m_SourceDistance
            };
        }

        /// <summary>
        /// The darkest contrast of the model's spheres against the image's border (positive:
        /// darker), or NaN if a sphere falls outside.
        /// </summary>
        public void ProcessImage(ushort[] data, double timeStamp, int index)
        {
            m_TimeStamps[index] = timeStamp;
            double border = 0;
            for (int x = 0; x < m_ImageWidth; x++)
                border += (data[x] + data[(m_ImageHeight - 1) * m_ImageWidth + x]) / (2.0 * m_ImageWidth);
            double[] m = NominalMatrix(index);
            double contrast = double.MaxValue;
            foreach (double[] sphere in m_Spheres)
            {
                double w = m[8] * sphere[0] + m[9] * sphere[1] + m[10] * sphere[2] + m[11];
                int u = (int)Math.Round((m[0] * sphere[0] + m[1] * sphere[1] + m[2] * sphere[2] + m[3]) / w);
                int v = (int)Math.Round((m[4] * sphere[0] + m[5] * sphere[1] + m[6] * sphere[2] + m[7]) / w);
                if (u < 0 || v < 0 || u >= m_ImageWidth || v >= m_ImageHeight)
                {
                    contrast = double.NaN;
                    break;
                }
                contrast = Math.Min(contrast, (border - data[v * m_ImageWidth + u]) / Math.Max(border, 1));
            }
            m_Contrast[index] = contrast;
        }

        /// <summary>
        /// Writes the matrices with their time stamps to the parameters' calibration file and
        /// fills the counts, the per-image quality factors (contrast) and the quality (the valid
        /// share).
        /// </summary>
        public void CalcMatrices(CalibrationGeometricParams geometricParams)
        {
            double[] matrices = new double[m_ImageCount * 12];
            geometricParams.NumValidMatrices = geometricParams.NumInvalidMatrices = geometricParams.NumUnknownMatrices = 0;
            geometricParams.QualityFactors = new double[m_ImageCount];
            for (int i = 0; i < m_ImageCount; i++)
            {
                Array.Copy(NominalMatrix(i), 0, matrices, i * 12, 12);
                double contrast = m_Contrast[i];
                geometricParams.QualityFactors[i] = double.IsNaN(contrast) ? 0 : contrast;
                if (double.IsNaN(contrast)) geometricParams.NumUnknownMatrices++;
                else if (contrast > 0.05) geometricParams.NumValidMatrices++;
                else geometricParams.NumInvalidMatrices++;
            }
            geometricParams.Quality = m_ImageCount > 0 ? (double)geometricParams.NumValidMatrices / m_ImageCount : 0;
            if (string.IsNullOrEmpty(geometricParams.GeometricParamFilename))
                return;
            GeometricParametersIO io = new GeometricParametersIO();
            io.SetMatrices(matrices, m_ImageCount);
            io.SaveToFile(geometricParams.GeometricParamFilename, m_TimeStamps, m_ImageWidth, m_ImageHeight);
        }

        /// <summary>
        /// Diaphragm and second shading results need the phantom detection, which this
        /// calibration does not have: none.
        /// </summary>
        public CalibrationDiaphragmParams GetDiaphragmCalibrationResults()
        {
            return null;
        }

        public CalibrationShading2Params GetShading2CalibrationResults()
        {
            return null;
        }

        protected virtual void Dispose(bool disposing)
        {
            m_pPDSLib = null;
            m_Spheres.Clear();
        }
    }
}
