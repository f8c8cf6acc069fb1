namespace norvaLin.Services.Correction.Shading
{
    using System;

    /// <summary>
    /// Persisted shading settings; the constructor supplies the defaults for any values the stored
    /// data leaves out.
    /// </summary>
    [Serializable]
    public class CorrectionShadingParams
    {
        /// <summary>
        /// The member order fixes the underlying values at 0, 1 and 2, so reordering changes the
        /// meaning of stored numeric values.
        /// </summary>
        public enum BlemishModeEnum
        {
            PerformBlemishCorrection,
            NoBlemishCorrection,
            DebugBlemishes
        }   

        /// <summary>
        /// Filled with the local time text at construction; after deserialization it holds whatever
        /// the file contained.
        /// </summary>
        private string m_TimeStamp;
        private string m_Description;
        private string m_ShadingMatrixFilename;
        private BlemishModeEnum m_BlemishMode;
        /// <summary>
        /// Filter and correction modes are stored as plain ints, so any value passes through here
        /// unchecked.
        /// </summary>
        private int m_FilterMode;
        private int m_CorrectionMode;
        /// <summary>
        /// Only applied when CorrectionMode is 2, per the property comment; otherwise it is kept
        /// but has no effect.
        /// </summary>
        private UInt16 m_ConstantDCValue;
        /// <summary>
        /// Holds an index into the four-image sequence (0 to 3), or -1 to use diaphragm detection
        /// instead.
        /// </summary>
        private int m_DiaphragmInspectionImage;

        /// <summary>
        /// Using the constructor to set default parameters
        /// </summary>
        public CorrectionShadingParams()
        {
            // set the current date and time on timestamp

            TimeStamp = DateTime.Now.ToString();

            // Default blemish mode
            BlemishMode = BlemishModeEnum.PerformBlemishCorrection;

            // Default DC value
            ConstantDCValue = 100;

            // Default filter mode
            FilterMode = 0;

            // Default correction mode
            CorrectionMode = 0;

            // Default Diaphragm position detection off
            DiaphragmInspectionImage = -1;
        }

        /// <summary>
        /// TimeStamp is a string representation of the current date and time (according to system)
        /// </summary>
        public String TimeStamp
        {
            get
            {
                return m_TimeStamp;
            }
            set
            {
                m_TimeStamp = value;
            }
        }

        /// <summary>
        /// Description is a field for a free text description (with denomination of unit, mode, and detector serial numbers)
        /// </summary>
        public String Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }

        /// <summary>
        /// ShadingMatrixFilename is a field for a relative path name (with regards to "ProgramData" directory, 
        /// of a unsigned block based 13 bit encoded shading matrix file)
        /// </summary>
        public String ShadingMatrixFilename
        {
            get
            {
                return m_ShadingMatrixFilename;
            }
            set
            {
                m_ShadingMatrixFilename = value;
            }
        }

        /// <summary>
        /// BlemishMode determines whether or not to perform blemish correction during shading correction (Param=0)
        /// </summary>
        public BlemishModeEnum BlemishMode
        {
            get
            {
                return m_BlemishMode;
            }
            set
            {
                m_BlemishMode = value;
            }
        }

        /// <summary>
        /// ConstantDCValue determines the value to force the baseline to when in CorrectionMode 2.
        /// </summary>
        public UInt16 ConstantDCValue
        {
            get
            {
                return m_ConstantDCValue;
            }
            set
            {
                m_ConstantDCValue = value;
            }
        }

        /// <summary>
        /// FilterMode determines variations in how the 4Matrix and the ShadingMatrix are combined/filtered (Param=1)
        /// </summary>
        public int FilterMode
        {
            get
            {
                return m_FilterMode;
            }
            set
            {
                m_FilterMode = value;
            }
        }

        /// <summary>
        /// CorrectionMode determines whether to remove DC offsets and gain differences, or gain differences only (Param=2)
        /// </summary>
        public int CorrectionMode
        {
            get
            {
                return m_CorrectionMode;
            }
            set
            {
                m_CorrectionMode = value;
            }
        }

        /// <summary>
        /// DiaphragmInspectionImage determines if the diaphragm image should be determined based on the offset of an image in the 4image sequence
        /// 0 - using first; 1 - using second; 2 - using third; 3 - using fourth; -1 - use DiaphragmDetection (Param=3)
        /// </summary>
        public int DiaphragmInspectionImage
        {
            get
            {
                return m_DiaphragmInspectionImage;
            }
            set
            {
                m_DiaphragmInspectionImage = value;
            }
        }
    }
}
