using System;
using System.IO;

namespace HiLib.Calibration
{
    /// <summary>
    /// The geometric calibration file (geoNN.bin, geometric.bin), little-endian: int32 image width
    /// and height the matrices were calibrated for, int32 count N, then N records of a double time
    /// stamp and the 12 doubles of the row-major 3x4 projection matrix, in time order.
    /// </summary>
    public partial class GeometricParametersIO
    {
        private double[] m_TimeStamps = new double[0];

        public bool LoadFromFile(string strFile)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(strFile)))
                {
                    m_ImageWidth = reader.ReadInt32();
                    m_ImageHeight = reader.ReadInt32();
                    int count = reader.ReadInt32();
                    double[] times = new double[count];
                    double[] data = new double[count * 12];
                    for (int i = 0; i < count; i++)
                    {
                        times[i] = reader.ReadDouble();
                        for (int j = 0; j < 12; j++)
                            data[i * 12 + j] = reader.ReadDouble();
                    }
                    m_TimeStamps = times;
                    SetMatrices(data, count);
                }
                return m_iNumMatrices > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the matrices for images of the given size: the detector rows of the matrices are
        /// scaled from the calibrated image size to it.
        /// </summary>
        public bool LoadFromFile(string strFile, int width, int height)
        {
            if (!LoadFromFile(strFile))
                return false;
            double sx = (double)width / m_ImageWidth, sy = (double)height / m_ImageHeight;
            for (int i = 0; i < m_iNumMatrices; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    m_MatrixData[i * 12 + j] *= sx;
                    m_MatrixData[i * 12 + 4 + j] *= sy;
                }
            }
            m_ImageWidth = width;
            m_ImageHeight = height;
            return true;
        }

        /// <summary>
        /// Writes the matrices (SetMatrices) with their time stamps for images of the given size.
        /// </summary>
        public void SaveToFile(string strFile, double[] timeStamps, int width, int height)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(strFile)))
            {
                writer.Write(width);
                writer.Write(height);
                writer.Write(m_iNumMatrices);
                for (int i = 0; i < m_iNumMatrices; i++)
                {
                    writer.Write(timeStamps[i]);
                    for (int j = 0; j < 12; j++)
                        writer.Write(m_MatrixData[i * 12 + j]);
                }
            }
        }

        /// <summary>
        /// The centre of rotation: the mean of the source positions (-M^-1 p4) of all matrices,
        /// the centre of their circle for a full, evenly sampled scan.
        /// </summary>
        public bool CalcCenter(double[] Center)
        {
            if (m_iNumMatrices == 0)
                return false;
            Center[0] = Center[1] = Center[2] = 0;
            for (int i = 0; i < m_iNumMatrices; i++)
            {
                double[] m = GetMatrix(i);
                double det = m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
                if (Math.Abs(det) < 1e-12)
                    return false;
                // source = -M^-1 p4 by Cramer's rule
                double[] p4 = { -m[3], -m[7], -m[11] };
                for (int c = 0; c < 3; c++)
                {
                    double[] n = (double[])m.Clone();
                    for (int r = 0; r < 3; r++)
                        n[r * 4 + c] = p4[r];
                    double detC = n[0] * (n[5] * n[10] - n[6] * n[9]) - n[1] * (n[4] * n[10] - n[6] * n[8]) + n[2] * (n[4] * n[9] - n[5] * n[8]);
                    Center[c] += detC / det / m_iNumMatrices;
                }
            }
            return true;
        }

        public double GetStartTimeStamp()
        {
            return m_TimeStamps.Length > 0 ? m_TimeStamps[0] : 0.0;
        }

        public double GetEndTimeStamp()
        {
            return m_TimeStamps.Length > 0 ? m_TimeStamps[m_TimeStamps.Length - 1] : 0.0;
        }

        /// <summary>
        /// The matrix at time t, interpolated linearly between the two calibrated matrices around
        /// it; before the first or after the last, that one.
        /// </summary>
        public double[] GetMatrix(double t)
        {
            int last = m_iNumMatrices - 1;
            if (t <= m_TimeStamps[0])
                return GetMatrix(0);
            if (t >= m_TimeStamps[last])
                return GetMatrix(last);
            int i = 0;
            while (m_TimeStamps[i + 1] < t)
                i++;
            double a = (t - m_TimeStamps[i]) / (m_TimeStamps[i + 1] - m_TimeStamps[i]);
            double[] m0 = GetMatrix(i), m1 = GetMatrix(i + 1), m = new double[12];
            for (int j = 0; j < 12; j++)
                m[j] = (1 - a) * m0[j] + a * m1[j];
            return m;
        }

        /// <summary>
        /// Checks the calibration files of the folder; with interpolation each needs at least two
        /// matrices.
        /// </summary>
        public static void CheckCalibFiles(string strPath, bool fDoInterpolation)
        {
            CheckCalibFiles(strPath);
            if (!fDoInterpolation)
                return;
            for (uint i = 1; i <= 15; i++)
            {
                string strFile = GetCalibFilename(strPath, i, 0);
                GeometricParametersIO CalibFile = new GeometricParametersIO();
                if (File.Exists(strFile) && (!CalibFile.LoadFromFile(strFile) || CalibFile.GetNumMatrices() < 2))
                    throw new Exception("Invalid calibration file: " + strFile);
            }
        }

        public static void WriteSensorBin(string strFile, string strXml)
        {
            File.WriteAllText(strFile, strXml);
        }

        public static void WriteDiaphragmBin(string strFile, string strXml)
        {
            File.WriteAllText(strFile, strXml);
        }

        public static void WriteShading2Bin(string strFile, string strXml)
        {
            File.WriteAllText(strFile, strXml);
        }
    }
}
