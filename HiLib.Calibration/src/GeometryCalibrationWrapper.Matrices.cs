using System;
using System.Collections.Generic;
using System.Globalization;
using norvaLin.Services.Calibration;

namespace HiLib.Calibration
{
    /// <summary>
    /// The geometric calibration of a circular scan of the phantom model (PdsModel.txt): the
    /// phantom detection (CPDSLib) finds each model sphere's shadow near its projection with the
    /// nominal matrix; the detector's offset (du, dv) is the mean displacement of all shadows
    /// found, and each matrix, at its image's time stamp, is the nominal one moved by it. A matrix
    /// is valid where its image's shadows lie within 1 px of where it projects the spheres,
    /// invalid where farther, unknown where no shadow is found.
    /// </summary>
    public partial class GeometryCalibrationWrapper
    {
        private double m_SourceDistance, m_DetectorDistance, m_PixelPitch;
        private List<double[]> m_Spheres = new List<double[]>();
        private double[] m_TimeStamps;
        /// <summary>Per image and sphere the shadow's displacement from the nominal projection, null where none was found.</summary>
        private double[][][] m_Shadows;

        public void Init(CalibrationParams calibrationParams, CalibrationGeometricParams geometricParams, uint calibId, uint sequenceId, string pdsModel)
        {
            m_ImageWidth = (int)calibrationParams.ImageInSizeX;
            m_ImageHeight = (int)calibrationParams.ImageInSizeY;
            m_ImageCount = (int)calibrationParams.ImageInCount;
            m_CalibID = calibId;
            m_SequenceID = sequenceId;
            m_FlipImage = geometricParams.FlipImage;
            m_TimeStamps = new double[m_ImageCount];
            m_Shadows = new double[m_ImageCount][][];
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
        /// Looks for the shadow of each model sphere within one and a half times its radius about
        /// its nominal projection.
        /// </summary>
        public void ProcessImage(ushort[] data, double timeStamp, int index)
        {
            m_TimeStamps[index] = timeStamp;
            m_Shadows[index] = new double[m_Spheres.Count][];
            double[] m = NominalMatrix(index);
            for (int s = 0; s < m_Spheres.Count; s++)
            {
                double[] sphere = m_Spheres[s];
                double w = m[8] * sphere[0] + m[9] * sphere[1] + m[10] * sphere[2] + m[11];
                double u = (m[0] * sphere[0] + m[1] * sphere[1] + m[2] * sphere[2] + m[3]) / w;
                double v = (m[4] * sphere[0] + m[5] * sphere[1] + m[6] * sphere[2] + m[7]) / w;
                int halfSize = (int)Math.Ceiling(1.5 * sphere[3] * m_DetectorDistance / m_PixelPitch / w);
                double cu, cv;
                if (m_pPDSLib.FindShadow(data, m_ImageWidth, m_ImageHeight, u, v, halfSize, out cu, out cv))
                    m_Shadows[index][s] = new[] { cu - u, cv - v };
            }
        }

        /// <summary>
        /// Fills the counts, the per-image quality factors (the largest distance of a shadow from
        /// its sphere's projection, px; 0 where unknown) and the quality (the valid share); with a
        /// valid matrix, writes the matrices with their time stamps to the parameters' calibration
        /// file, else leaves the file as it is and clears its name.
        /// </summary>
        public void CalcMatrices(CalibrationGeometricParams geometricParams)
        {
            double du = 0, dv = 0;
            int found = 0;
            foreach (double[][] shadows in m_Shadows)
                foreach (double[] shadow in shadows ?? new double[0][])
                    if (shadow != null)
                    {
                        du += shadow[0];
                        dv += shadow[1];
                        found++;
                    }
            du /= Math.Max(found, 1);
            dv /= Math.Max(found, 1);
            double[] matrices = new double[m_ImageCount * 12];
            geometricParams.NumValidMatrices = geometricParams.NumInvalidMatrices = geometricParams.NumUnknownMatrices = 0;
            geometricParams.QualityFactors = new double[m_ImageCount];
            for (int i = 0; i < m_ImageCount; i++)
            {
                double[] m = NominalMatrix(i);
                for (int j = 0; j < 4; j++)
                {
                    m[j] += du * m[8 + j];
                    m[4 + j] += dv * m[8 + j];
                }
                Array.Copy(m, 0, matrices, i * 12, 12);
                double deviation = -1;
                foreach (double[] shadow in m_Shadows[i] ?? new double[0][])
                    if (shadow != null)
                        deviation = Math.Max(deviation, Math.Sqrt((shadow[0] - du) * (shadow[0] - du) + (shadow[1] - dv) * (shadow[1] - dv)));
                geometricParams.QualityFactors[i] = Math.Max(deviation, 0);
                if (deviation < 0) geometricParams.NumUnknownMatrices++;
                else if (deviation <= 1) geometricParams.NumValidMatrices++;
                else geometricParams.NumInvalidMatrices++;
            }
            geometricParams.Quality = m_ImageCount > 0 ? (double)geometricParams.NumValidMatrices / m_ImageCount : 0;
            if (geometricParams.NumValidMatrices == 0)
                geometricParams.GeometricParamFilename = "";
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
