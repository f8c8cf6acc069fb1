/*
 * Describes the output images of a correction step and a pixel cutoff, alongside the input
 * settings inherited from TaskParams. ParamsOut converts between this object and a plain
 * TaskParams whose input fields hold these output values. Its getter copies inherited settings
 * with InheritFrom and then overwrites the five input fields. Its setter copies only those five
 * fields back. The constructor defaults to a 13-bit depth.
 */
namespace norvaLin.Services.Correction
{
    using System;
    using System.Xml.Serialization;
    using norvaLin.Services.Threading;

    [Serializable]
    public class CorrectionParams: TaskParams
    {
        uint m_ImageOutSizeX;
        uint m_ImageOutSizeY;
        uint m_ImageOutCount;
        uint m_ImageOutBitDepth;
        Boolean m_ImageOutAxisVertical;
        // cutoff value to blanken i.e. make 0
        UInt16 m_Cutoff;

        public CorrectionParams()
        {
            // The default bitdepth of the pixel data
            ImageOutBitDepth = 13;
            // 8191 is 2^13 − 1, the largest value a 13-bit pixel can hold, matching the default
            // bit depth set just above.
            m_Cutoff = 8191;
        }

        /// <summary>
        /// ParamsOut is kept out of XML because it only mirrors the ImageOut properties, which are
        /// serialized themselves.
        /// </summary>
        [XmlIgnore()]
        public TaskParams ParamsOut
        {
            get
            {
                TaskParams parTemp = new TaskParams();
                // InheritFrom runs first so that the five assignments after it take precedence
                // over whatever it copied.
                parTemp.InheritFrom(this);
                parTemp.ImageInSizeX = ImageOutSizeX;
                parTemp.ImageInSizeY = ImageOutSizeY;
                parTemp.ImageInCount = ImageOutCount;
                parTemp.ImageInBitDepth = ImageOutBitDepth;
                parTemp.ImageInAxisVertical = ImageOutAxisVertical;
                return parTemp;
            }
            set
            {
                // Only the five input image fields of value are read; its other settings are
                // ignored. A null value throws NullReferenceException here.
                ImageOutSizeX = value.ImageInSizeX;
                ImageOutSizeY = value.ImageInSizeY;
                ImageOutCount = value.ImageInCount;
                ImageOutBitDepth = value.ImageInBitDepth;
                ImageOutAxisVertical = value.ImageInAxisVertical;
            }
        }

        public uint ImageOutSizeX
        {
            get
            {
                return m_ImageOutSizeX;
            }
            set
            {
                m_ImageOutSizeX = value;
            }
        }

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

        public uint ImageOutCount
        {
            get
            {
                return m_ImageOutCount;
            }
            set
            {
                m_ImageOutCount = value;
            }
        }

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

        public bool ImageOutAxisVertical
        {
            get
            {
                return m_ImageOutAxisVertical;
            }
            set
            {
                m_ImageOutAxisVertical = value;
            }
        }

        public UInt16 Cutoff
        {
            get
            {
                return m_Cutoff;
            }
            set
            {
                m_Cutoff = value;
            }
        }
    }
}
