using System;
using System.Xml.Serialization;

using norvaLin.Services.Threading;
using norvaLin.Services.Reconstruction.FBP;

namespace norvaLin.Services.Reconstruction.Projection
{
    /// <summary>
    /// Parameters to be used in a task descriptor for the Projection process.
    /// </summary>
    [Serializable]
    public partial class ProjectionParams : TaskParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="norvaLin.Services.Reconstruction.Projection.ProjectionParams"/> class.
        /// </summary>
        public ProjectionParams()
        {
            // Minute precision only, from local time: two instances created within the same minute
            // get the same stamp, and the value shifts with the machine's time zone. The property
            // is declared outside this file.
            TimeStamp = DateTime.Now.ToString("yyyyMMddHHmm");
        }

        #region Property/Field accessors

        /// <summary>
        /// Image out x size.
        /// </summary>
        /// <value>The image out size x.</value>
        public uint ImageOutSizeX
        {
            get
            {
                // Zero is the default until set; no range or nonzero check is made on any size or
                // depth.
                return m_ImageOutSizeX;
            }
            set
            {
                m_ImageOutSizeX = value;
            }
        }

        /// <summary>
        /// Image out y size.
        /// </summary>
        /// <value>The image out size y.</value>
        public uint ImageOutSizeY
        {
            get
            {
                return m_ImageOutSizeY;
            }
            set
            {
                m_ImageOutSizeY = value;
            }
        }

        /// <summary>
        /// Image out bit depth.
        /// </summary>
        /// <value>The image out bit depth.</value>
        public uint ImageOutBitDepth
        {
            get
            {
                return m_ImageOutBitDepth;
            }
            set
            {
                m_ImageOutBitDepth = value;
            }
        }

        /// <summary>
        /// Gets or sets the filtered back projection parameters.
        /// </summary>
        /// <value>The FBP params.</value>
        [XmlIgnore]
        public FBPLibParams FBPParams
        {
            get
            {
                // Created lazily so callers never see null, even after the setter was given null.
                // Because the property is XmlIgnore, a deserialized instance always starts with
                // default FBP settings here.
                if (m_FBPParams == null)
                {
                    m_FBPParams = new FBPLibParams();
                }

                return m_FBPParams;
            }
            set
            {
                m_FBPParams = value;
            }
        }

        #endregion
    }
}
