/*
 * Holds the settings for one shading correction as a serializable data object. The constructor
 * seeds the defaults, and each property reads or writes its own private field with no checks, so
 * any value can be stored.
 */
using System;



namespace norvaLin.Services.Correction.Shading
{
    [Serializable]
    public class CorrectionShadingParams
    {
        public CorrectionShadingParams()
        {
            // DateTime.Now.ToString() uses local time and the current culture's format, so the
            // stored string's layout differs between machines.
            TimeStamp = DateTime.Now.ToString();
            BlemishMode = BlemishModeEnum.PerformBlemishCorrection;
            // ConstantDCValue is a ushort, so it holds only values from 0 to 65535.
            ConstantDCValue = 100;
            FilterMode = 0;
            CorrectionMode = 0;
            // FilterMode and CorrectionMode start at 0, but this one starts at -1.
            DiaphragmInspectionImage = -1;

        }




        #region member variables
        string m_TimeStamp;
        /// <summary>
        /// Description and ShadingMatrixFilename get no default and stay null until set.
        /// </summary>
        string m_Description;
        string m_ShadingMatrixFilename;
        BlemishModeEnum m_BlemishMode;
        int m_FilterMode;
        int m_CorrectionMode;
        ushort m_ConstantDCValue;
        int m_DiaphragmInspectionImage;

      
        #endregion
        #region properties
        public string TimeStamp
        {
            get { return m_TimeStamp; }
            set { m_TimeStamp = value; }
        }
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public string ShadingMatrixFilename
        {
            get { return m_ShadingMatrixFilename; }
            set { m_ShadingMatrixFilename = value; }
        }
        public BlemishModeEnum BlemishMode
        {
            get { return m_BlemishMode; }
            set { m_BlemishMode = value; }
        }

        public ushort ConstantDCValue
        {
            get { return m_ConstantDCValue; }
            set { m_ConstantDCValue = value; }
        }
        public int FilterMode
        {
            get { return m_FilterMode; }
            set { m_FilterMode = value; }
        }
        public int CorrectionMode
        {
            get { return m_CorrectionMode; }
            set { m_CorrectionMode = value; }
        }
        public int DiaphragmInspectionImage
        {
            get { return m_DiaphragmInspectionImage; }
            set { m_DiaphragmInspectionImage = value; }
        }
        #endregion

        /// <summary>
        /// The enum is nested, so outside code names it CorrectionShadingParams.BlemishModeEnum.
        /// Its explicit numbers keep the stored values fixed.
        /// </summary>
        public enum BlemishModeEnum
        {
            PerformBlemishCorrection = 0,
            NoBlemishCorrection=1,
            DebugBlemishes=2
        }
    }
}
