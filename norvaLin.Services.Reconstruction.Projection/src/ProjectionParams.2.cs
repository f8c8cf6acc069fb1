/*
 * Holds a projection task's output image settings and stamps each new instance with its creation
 * time. The FBPLibParams settings are built on first read and are not written to or read from XML.
 */
using System;
using System.Xml.Serialization;

using norvaLin.Services.Threading;
using norvaLin.Services.Reconstruction.FBP;

namespace norvaLin.Services.Reconstruction.Projection
{
    #region: ProjectionParams

    [Serializable]
    public partial class ProjectionParams : TaskParams
    {
        public ProjectionParams()
            : base()
        {
            // Local time cut to the minute as twelve digits (yyyyMMddHHmm), so two instances made
            // within the same minute get the same stamp.
            TimeStamp = System.DateTime.Now.ToString("yyyyMMddHHmm");
        }

        #region Image parameters

        /// <summary>
        /// Reconstruction image size X
        /// </summary>
        public UInt32 ImageOutSizeX
        {
            get { return m_ImageOutSizeX; }
            set { m_ImageOutSizeX = value; }
        }

        /// <summary>
        /// Reconstruction image size Y
        /// </summary>
        public UInt32 ImageOutSizeY
        {
            get { return m_ImageOutSizeY; }
            set { m_ImageOutSizeY = value; }
        }

        /// <summary>
        /// Image depth
        /// </summary>
        public UInt32 ImageOutBitDepth
        {
            get { return m_ImageOutBitDepth; }
            set { m_ImageOutBitDepth = value; }
        }

        /// <summary>
        /// This value is not restored from XML, so after deserialization the getter supplies a
        /// default instance.
        /// </summary>
        [XmlIgnore]
        public FBPLibParams FBPParams
        {
            get
            {
                // Because the instance is built lazily, a read never returns null, and assigning
                // null makes the next read build a fresh default.
                if (m_FBPParams == null)
                {
                    m_FBPParams = new FBPLibParams();
                }
                return m_FBPParams;
            }
            set { m_FBPParams = value; }
        }
        #endregion Image parameters
    }
    #endregion ProjectionParams
}
