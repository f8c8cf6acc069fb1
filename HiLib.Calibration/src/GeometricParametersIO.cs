using System;
using System.IO;

namespace HiLib.Calibration
{
    /// <summary>
    /// Summary description for HiLib.Calibration.GeometricParametersIO.
    /// </summary>
    public partial class GeometricParametersIO
    {
        private int m_iNumMatrices;
        private int m_ImageWidth;
        private int m_ImageHeight;
        private double[] m_MatrixData;

        public GeometricParametersIO()
        {
            m_iNumMatrices = 0;
            m_ImageWidth = 1024;
            m_ImageHeight = 1024;
        }
        /// <summary>
        /// <param name="strPath">The path is understood to point to the 
        /// directory holding the "geo10.bin" files for both Scan Arm and
        /// Projection Arm</param> 
        /// </summary>
        public static string GetCalibFilename(string strPath, uint CalibID, uint SequenceID)
        {
            string strSubFile;
            // Sequence ids 40000 to 49999 take precedence and always map to geometric.bin,
            // whatever CalibID is.
            if(40000 <= SequenceID && SequenceID <= 49999)
            {
                // XA calibration where reference sensor geometry is used
                strSubFile = @"\geometric.bin";
            }
            else if(CalibID>0 && CalibID<=15)  
            {
                uint id = CalibID;
                // Zero-padded to two digits, so CalibID 3 gives "\geo03.bin".
                strSubFile = @"\geo"+id.ToString("D2")+@".bin";
            }
            else
                return "";

            // GetDirectoryName drops the last path component, so strPath must name a file inside
            // the calibration folder or end with a separator.
            return Path.GetDirectoryName(strPath) + strSubFile;
        }
        /// <summary>
        /// Check whether the given path contains complete calibration files for geometry.
        ///
        /// <param name="strPath">The path is understood to point to the 
        /// directory holding the "geo10.bin" files for both Scan Arm and
        /// Projection Arm</param> 
        /// </summary>
        public static void CheckCalibFiles(string strPath)
        {
            // Index 0 yields an empty path, which File.Exists rejects. Absent files are skipped,
            // and the first invalid one throws.
            for(uint i=0; i<=15; i++)
            {
                string strSubFile;
                if(i>0 && i<=15)
                {
                    strSubFile = @"\geo"+i.ToString("D2")+@".bin";
                    strSubFile = Path.GetDirectoryName(strPath) + strSubFile;
                }
                else
                    strSubFile = "";
                    
                if(File.Exists(strSubFile))
                {
                    GeometricParametersIO CalibFile=new GeometricParametersIO();
                    double[] Center = new double[3];
                    if( !CalibFile.LoadFromFile(strSubFile) || !CalibFile.CalcCenter(Center) )
                        throw new Exception("Invalid calibration file: " + strSubFile);
                }
            }
        }
        public int GetNumMatrices()
        {
            return m_iNumMatrices;
        }
        /// <summary>
        /// Internal usage for XA and XA3D calibration.  
        /// Set the calibration matrices and number of matrices.
        /// </summary>
        public void SetMatrices(double [] MatrixData, int iNumMatrices)
        {
            // Stores the caller's array rather than a copy, so later changes to it show through.
            m_MatrixData = MatrixData;
            m_iNumMatrices = iNumMatrices;
        }
        public double[] GetMatrix(int index)
        {
            int i;
            // Matrix index covers elements index*12 to index*12+11, so index 2 reads elements 24
            // to 35.
            double[] M = new double[12];
            for(i=0; i<12; i++)
                M[i] = m_MatrixData[index*12+i];

            return M;
        }
    }
}
