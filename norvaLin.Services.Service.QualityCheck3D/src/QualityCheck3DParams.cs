/*
 * Holds the configuration and results of the 3D quality check and is read from and written to XML
 * under the type name QualityCheck3D. The plugin fills it from the custom plugin parameters,
 * updates its ROIs and results during processing, and serializes it back out as the result. The
 * properties are plain get/set wrappers with no validation, so any rectangle or null limit set is
 * passed straight to the checks.
 */
using System;
using System.Drawing;
using System.Xml.Serialization;

namespace norvaLin.Services.Service.QualityCheck
{
    [Serializable()]
    [XmlType(TypeName = "QualityCheck3D")]
    public class QualityCheck3DParams
    {
        /// <summary>
        /// Marked XmlIgnore on its property, so it is never read from or written to the XML and
        /// keeps its default after deserialization.
        /// </summary>
        private QualityCheckType m_type;

        private Rectangle m_ROI_LC1;
        private Rectangle m_ROI_LC2;
        /// <summary>
        /// Compared in the plugin together with m_LC_Std. The low-contrast check runs only when
        /// both are non-null, because it uses the limits of both.
        /// </summary>
        private QualityParam m_LC;
        private QualityParam m_LC_Std;

        private Rectangle m_ROI_MTF10;
        private QualityParam m_MTF10;

        /// <summary>
        /// Not meant to be configured. The plugin overwrites it with the slicing voxel size in X
        /// during initialization.
        /// </summary>
        private double m_SliceResolution;

        private Rectangle m_ROI_SNR;
        private Rectangle m_ROI_GW;
        private QualityParam m_GWparam;

        private QualityParam m_SNRparam;

        /// <summary>
        /// Zero-based index of the input image that gets the gray-value check. For example, 0
        /// selects the first image passed to ProcessImage.
        /// </summary>
        private int m_CheckImageNo;

        [XmlIgnore]
        public QualityCheckType CheckType
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public Rectangle LowContrast_ROI1
        {
            get { return m_ROI_LC1; }
            set { m_ROI_LC1 = value; }
        }
        public Rectangle LowContrast_ROI2
        {
            get { return m_ROI_LC2; }
            set { m_ROI_LC2 = value; }
        }
        public QualityParam LowContrast
        {
            get { return m_LC; }
            set { m_LC = value; }
        }

        public QualityParam LowContrastStd
        {
            get { return m_LC_Std; }
            set { m_LC_Std = value; }
        }

        public Rectangle ROI_MTF10
        {
            get { return m_ROI_MTF10; }
            set { m_ROI_MTF10 = value; }
        }
        public QualityParam MTF10
        {
            get { return m_MTF10; }
            set { m_MTF10 = value; }
        }

        public double SliceResolution
        {
            get { return m_SliceResolution; }
            set { m_SliceResolution = value; }
        }

        public Rectangle ROI_SNR
        {
            get { return m_ROI_SNR; }
            set { m_ROI_SNR = value; }
        }
        public Rectangle ROI_GW
        {
            get { return m_ROI_GW; }
            set { m_ROI_GW = value; }
        }
        public QualityParam GWparam
        {
            get { return m_GWparam; }
            set { m_GWparam = value; }
        }

        public QualityParam SNRparam
        {
            get { return m_SNRparam; }
            set { m_SNRparam = value; }
        }

        public int CheckImageNo
        {
            get { return m_CheckImageNo; }
            set { m_CheckImageNo = value; }
        }

    }
}
