namespace norvaLin.Services.Correction
{
    using norvaLin.Services.Threading;
    using System;
    using System.Xml.Serialization;

    /// <summary>Parameters for the Correction class.</summary>
    [Serializable]
    public partial class CorrectionParams : TaskParams
    {
        /// <summary>CTOR.</summary>
        public CorrectionParams()
        {
            // Size, count and fast axis keep their zero and false defaults until set.
            ImageOutBitDepth = 13;
            m_Cutoff = 6000;
        }

        /// <summary>Gets the output parameters of the correction.</summary>
        [XmlIgnore]
        public TaskParams ParamsOut
        {
            get
            {
                // A new object is built on every read, so changing the returned parameters never
                // changes these ones.
                TaskParams p = new TaskParams();
                // The Out values are assigned after InheritFrom, so they are what the next step
                // sees as its input, whatever InheritFrom copies.
                p.InheritFrom(this);
                p.ImageInSizeX = ImageOutSizeX;
                p.ImageInSizeY = ImageOutSizeY;
                p.ImageInCount = ImageOutCount;
                p.ImageInBitDepth = ImageOutBitDepth;
                p.ImageInAxisVertical = ImageOutAxisVertical;
                return p;
            }
            set
            {
                // Only the five image fields are taken from value; a null value throws before any
                // field is changed.
                ImageOutSizeX = value.ImageInSizeX;
                ImageOutSizeY = value.ImageInSizeY;
                ImageOutCount = value.ImageInCount;
                ImageOutBitDepth = value.ImageInBitDepth;
                ImageOutAxisVertical = value.ImageInAxisVertical;
            }
        }

        /// <summary>Output image size in X.</summary>
        public UInt32 ImageOutSizeX
        {
            get { return m_ImageOutSizeX; }
            set { m_ImageOutSizeX = value; }
        }

        /// <summary>Output image size in Y.</summary>
        public UInt32 ImageOutSizeY
        {
            get { return m_ImageOutSizeY; }
            set { m_ImageOutSizeY = value; }
        }

        /// <summary>Output image count.</summary>
        public UInt32 ImageOutCount
        {
            get { return m_ImageOutCount; }
            set { m_ImageOutCount = value; }
        }

        /// <summary>Output image bit depth.</summary>
        public UInt32 ImageOutBitDepth
        {
            get { return m_ImageOutBitDepth; }
            set { m_ImageOutBitDepth = value; }
        }

        /// <summary>True if vertical is the fast axis of the output images.</summary>
        public Boolean ImageOutAxisVertical
        {
            get { return m_ImageOutAxisVertical; }
            set { m_ImageOutAxisVertical = value; }
        }

        /// <summary>
        ///     Cutoff used in the filter for dead detected pixels,
        ///     and values used for peak attribution.
        /// </summary>
        public UInt16 Cutoff
        {
            // As a UInt16 the cutoff is limited to 0 through 65535.
            get { return m_Cutoff; }
            set { m_Cutoff = value; }
        }
    }
}
