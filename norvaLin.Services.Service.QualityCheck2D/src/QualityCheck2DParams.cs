using System;
using System.Xml.Serialization;
using System.Drawing;


namespace norvaLin.Services.Service.QualityCheck
{
    /// <summary>
    /// Parameters used by QualityCheck2DPlugin.
    /// </summary>
    public class QualityCheck2DParams
    {
        /// <summary>
        /// Enum for quality check type.
        /// </summary>        
        private QualityCheckType m_type;
        /// <summary>
        /// ROI of the image to be checked.
        /// </summary>
        Rectangle m_ROI;
        /// <summary>
        /// GreyWindow check parameter.
        /// </summary>
        QualityParam m_GWparam;        
        /// <summary>
        /// SNR check parameter.
        /// </summary>
        QualityParam m_SNRparam;

        /// <summary>
        /// Enum for quality check type.
        /// </summary>
        public QualityCheckType CheckType
        {
            // Not read by QualityCheck2DPlugin; it is only carried along when serialised.
            get { return m_type; }
            set { m_type = value; }
        }
        /// <summary>
        /// ROI of the image to be checked.
        /// </summary>
        public Rectangle ROI
        {
            // Passed to the check module's Init each time the plugin initializes, so it must fit
            // inside the image size.
            get { return m_ROI; }
            set { m_ROI = value; }
        }

        /// <summary>
        /// GreyWindow check parameter.
        /// </summary>
        public QualityParam GWparam
        {
            // Holds reference and limits on input. The plugin stores the grey-level result here,
            // and that goes into the XML output.
            get { return m_GWparam; }
            set { m_GWparam = value; }
        }
        /// <summary>
        /// SNR check parameter.
        /// </summary>
        public QualityParam SNRparam
        {
            // Same as GWparam, for the signal-to-noise check. This must not be null when an image
            // is processed.
            get { return m_SNRparam; }
            set { m_SNRparam = value; }
        }
    }

}
