/*
 * Holds the settings and results of quality checks and creates the folder where a scan's quality
 * output goes. A QualityParam keeps one measured value, its limits and reference, and its pass
 * flag, which it copies from a TestResult. QualityFolder builds its folder name from the task's
 * scan ID and destination path.
 */
using norvaLin.Services.Threading;
using HiLib.Services;
using System.IO;

namespace norvaLin.Services.Service.QualityCheck
{
    public enum QualityCheckType
    {
        Acceptance,
        Constancy,
    }

    public class QualityParam
    {
        private float m_lowerLimit;
        private float m_upperLimit;
        private float m_reference;
        private float m_result;
        private bool m_passed;

        /// <summary>
        /// Infinite bounds mean a limit that is never set never constrains the result; Reference
        /// and Result start at 0 and Passed starts false.
        /// </summary>
        public QualityParam()
        {
            m_upperLimit = float.PositiveInfinity;
            m_lowerLimit = float.NegativeInfinity;
        }

        public float LowerLimit
        {
            get { return m_lowerLimit; }
            set { m_lowerLimit = value; }
        }

        public float UpperLimit
        {
            get { return m_upperLimit; }
            set { m_upperLimit = value; }
        }

        public float Reference
        {
            get { return m_reference ; }
            set { m_reference = value; }
        }
        
        public float Result
        {
            get { return m_result; }
            set { m_result = value; }
        }

        public bool Passed
        {
            get { return m_passed; }
            set { m_passed = value; }
        }

        /// <summary>
        /// Passed is taken from the TestResult as it is, without checking Result against LowerLimit
        /// or UpperLimit.
        /// </summary>
        public void SetResult(TestResult r)
        {
            m_result = r.fTestParameter;
            m_passed = r.bTestPassed;
        }
    }

    public class QualityFolder
    {
        const string FOLDERNAME = "_quality";

        /// <summary>
        /// For ScanID "S12" the folder is DestinationPath/S12_quality; Directory.CreateDirectory
        /// also succeeds when the folder already exists.
        /// </summary>
        public static string CreateFolder(TaskParams param)
        {
            string path = Path.Combine(param.DestinationPath, param.ScanID + FOLDERNAME);
            Directory.CreateDirectory(path);
            return path;
        }
    }


}
