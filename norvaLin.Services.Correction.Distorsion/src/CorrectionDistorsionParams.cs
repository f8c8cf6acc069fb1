/*
 * Holds the settings of one distortion-correction run as plain get/set properties over private
 * fields, and renders them as XML through XmlSerializer. Each property reads or writes its field
 * directly, with no checks, so any value, including a null string or a zero size, is kept as
 * given. The plugin in this program reads back only DistorsionParamsFilename and BorderValue from
 * this object, and it may also write DistorsionParamsFilename. Image sizes, counts and bit depths
 * used for correction come from the separate CorrectionParams object.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace norvaLin.Services.Correction.Distorsion
{
/// <summary>
/// XmlSerializer writes and reads the public read/write properties below and needs the public
/// parameterless constructor, so a new setting needs a public property with both accessors to
/// round-trip.
/// </summary>
[Serializable]
public class CorrectionDistorsionParams
{
    /// <summary>
    /// Holds text from DateTime.ToString, so its format follows the current culture and is not
    /// meant to be parsed back into a date.
    /// </summary>
    private string m_TimeStamp;

    private string m_Description;

    // ImageIn
    private uint m_ImageInSizeX;

    private uint m_ImageInSizeY;

    /// <summary>
    /// The uint input fields cannot go negative, and a size or count of 0 is stored without
    /// complaint.
    /// </summary>
    private uint m_ImageInCount;

    private uint m_ImageInBitDepth;

    private uint m_ImageInBVMask;

    private bool m_ImageInAxisVertical;

    // Calibration Path (contains Distorsion.bin)
    private string m_CalibrationPath;

    // ImageOut
    private uint m_ImageOutSizeX;

    private uint m_ImageOutSizeY;

    private uint m_ImageOutCount;

    private uint m_ImageOutBitDepth;

    private uint m_ImageOutBVMask;

    private bool m_ImageOutAxisVertical;

    /// <summary>
    /// When left empty, the plugin falls back to Distorsion.bin inside the calibration path during
    /// initialization.
    /// </summary>
    private string m_DistorsionParamsFilename;

    /// <summary>
    /// Passed unchanged to the wrapper's Init as its last argument.
    /// </summary>
    private UInt16 m_BorderValue;

    /// <summary>
    /// During deserialization this runs first, so a TimeStamp element in the XML overwrites the
    /// creation time set here.
    /// </summary>
    public CorrectionDistorsionParams()
    {
        this.m_TimeStamp = DateTime.Now.ToString();
    }


    /// <summary>
    /// Returns xml string formatted parameters for serialization
    /// </summary>
    /// <returns>XmlString</returns>
    public string GetXmlString()
    {
        // Builds a new serializer on each call and serializes the whole object into an in-memory
        // StringWriter.
        XmlSerializer x = new XmlSerializer(typeof (CorrectionDistorsionParams));
        StringWriter sw = new StringWriter();
        x.Serialize(sw, this);
        // Reading a StringWriter after Close still returns the text written so far, so ToString
        // after closing gives the full XML.
        sw.Close();
        return sw.ToString();
    }


    /// <summary>
    /// The setter lets deserialization restore a stored timestamp instead of keeping the
    /// construction time.
    /// </summary>
    public string TimeStamp
    {
        get
        {
            return this.m_TimeStamp;
        }

        set
        {
            this.m_TimeStamp = value;
        }
    }

    public string Description
    {
        get
        {
            return this.m_Description;
        }

        set
        {
            this.m_Description = value;
        }
    }

    public uint ImageInSizeX
    {
        get
        {
            return this.m_ImageInSizeX;
        }

        set
        {
            this.m_ImageInSizeX = value;
        }
    }

    public uint ImageInSizeY
    {
        get
        {
            return this.m_ImageInSizeY;
        }

        set
        {
            this.m_ImageInSizeY = value;
        }
    }

    public uint ImageInCount
    {
        get
        {
            return this.m_ImageInCount;
        }

        set
        {
            this.m_ImageInCount = value;
        }
    }

    public uint ImageInBitDepth
    {
        get
        {
            return this.m_ImageInBitDepth;
        }

        set
        {
            this.m_ImageInBitDepth = value;
        }
    }

    public uint ImageInBVMask
    {
        get
        {
            return this.m_ImageInBVMask;
        }

        set
        {
            this.m_ImageInBVMask = value;
        }
    }

    public bool ImageInAxisVertical
    {
        get
        {
            return this.m_ImageInAxisVertical;
        }

        set
        {
            this.m_ImageInAxisVertical = value;
        }
    }

    public string CalibrationPath
    {
        get
        {
            return this.m_CalibrationPath;
        }

        set
        {
            this.m_CalibrationPath = value;
        }
    }

    public uint ImageOutSizeX
    {
        get
        {
            return this.m_ImageOutSizeX;
        }

        set
        {
            this.m_ImageOutSizeX = value;
        }
    }

    public uint ImageOutSizeY
    {
        get
        {
            return this.m_ImageOutSizeY;
        }

        set
        {
            this.m_ImageOutSizeY = value;
        }
    }

    public uint ImageOutCount
    {
        get
        {
            return this.m_ImageOutCount;
        }

        set
        {
            this.m_ImageOutCount = value;
        }
    }

    public uint ImageOutBitDepth
    {
        get
        {
            return this.m_ImageOutBitDepth;
        }

        set
        {
            this.m_ImageOutBitDepth = value;
        }
    }

    public uint ImageOutBVMask
    {
        get
        {
            return this.m_ImageOutBVMask;
        }

        set
        {
            this.m_ImageOutBVMask = value;
        }
    }

    public bool ImageOutAxisVertical
    {
        get
        {
            return this.m_ImageOutAxisVertical;
        }

        set
        {
            this.m_ImageOutAxisVertical = value;
        }
    }

    /// <summary>
    /// Initialize in the plugin overwrites an empty or null value here with a combined path, so
    /// after initialization this holds the file actually used.
    /// </summary>
    public string DistorsionParamsFilename
    {
        get
        {
            return this.m_DistorsionParamsFilename;
        }

        set
        {
            this.m_DistorsionParamsFilename = value;
        }
    }

    /// <summary>
    /// A UInt16 limits the value to 0 through 65535.
    /// </summary>
    public UInt16 BorderValue
    {
        get
        {
            return this.m_BorderValue;
        }

        set
        {
            this.m_BorderValue = value;
        }
    }
}
}
