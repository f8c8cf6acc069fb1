/*
 * Runs a filtered back-projection reconstruction as a processing plugin: it drives an
 * FBPLibWrapper with task images and writes the resulting parameters as XML. The host first calls
 * the public Initialize with the parent params and an XML parameter string. That call stores the
 * XML, builds m_Params, runs a full initialization without an image that writes the XML file, and
 * then disposes the wrapper. ProcessImage initializes again on the first image, using that image's
 * exposure mode, then feeds each projection to the library and records dose data once.
 * FinalProcessing runs post-processing, builds the volume with a per-slice CRC list, saves the MAR
 * voxel mask and rewrites the XML; the dose classes at the end supply area and dose lookup tables
 * with built-in defaults.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using HiLib.FBP;
using norvaLin.Services.Threading;
using norvaLin.Utilities.Logging;
using Microsoft.VisualBasic.Devices;
using norvaLin.Services.Reconstruction.FBP;
using norvaLin.Services.IO.IMGHandler;
using System.Xml;

namespace norvaLin.Services.Reconstruction.FBP
{
    /// <summary>
    /// Serializable wrapper that holds an FBPLibParams and mirrors its general task fields into the
    /// TaskParams base. WriteXMLToDisk saves the pair as one XML document, and DeserializeParams
    /// reads it back when no mode tag is given.
    /// </summary>
    [Serializable]
    public class FBPParams : TaskParams
    {
        #region Member variables
        private FBPLibParams m_LibParams = null;
        #endregion
        #region Constructors
        /// <summary>
        /// Starts from a fresh FBPLibParams, so the copied fields take whatever defaults that type
        /// sets.
        /// </summary>
        public FBPParams()
            : this(new FBPLibParams())
        {
        }
        /// <summary>
        /// Initializes the task params from the given library params.
        /// </summary>
        /// <param name="LibParamsArg"></param>
        public FBPParams(FBPLibParams LibParamsArg)
        {
            // A null argument makes the following lines throw.
            LibParams = LibParamsArg;

            // ImageInCount is copied here, unlike in DeserializeParams, which leaves it at the
            // value read from the XML.
            TimeStamp = LibParams.TimeStamp;
            Description = LibParams.Description;
            RecoServerVersion = LibParams.RecoServerVersion;
            CalibrationPath = LibParams.CalibrationPath;
            DestinationPath = LibParams.DestinationPath;
            ScanID = LibParams.ScanID;
            ImageInCount = LibParams.ImageInCount;
            ImageInSizeX = LibParams.ImageInSizeX;
            ImageInSizeY = LibParams.ImageInSizeY;
            ImageInBitDepth = LibParams.ImageInBitDepth;
            ImageInAxisVertical = LibParams.ImageInAxisVertical;
        }
        #endregion
        #region Public properties
        public FBPLibParams LibParams
        {
            get
            {
                return m_LibParams;
            }
            set
            {
                m_LibParams = value;
            }
        }
        #endregion
    }

    /// <summary>
    /// m_Params is the live parameter set and DeserializeParams replaces it wholesale. m_FBPLib
    /// exists only between Initialize and Release, and while it is null ProcessImage initializes
    /// from the incoming image.
    /// </summary>
    public class FBPLibAddin : IProcessingPlugin, IGenericPlugin
    {
        #region Member variables
        private string m_Name = "FBPLibAddin";
        /// <summary>
        /// Replaced, not updated, each time DeserializeParams succeeds, so fields set earlier
        /// survive only if that method copies them from the parent.
        /// </summary>
        private FBPLibParams m_Params = null;
        /// <summary>
        /// Raw XML passed to the public Initialize; kept so the first image can look up a
        /// mode-specific FBPLibParams node in it.
        /// </summary>
        private String m_strParametersXML = null;
        private FBPLibWrapper m_FBPLib = null;
        private TaskVolume m_Volume = null;
        private ProgressReceiverDelegate m_progressReceiver = null;

        /// <summary>
        /// Set only when an image is available, as voxelmask.bin beside that image's data file. It
        /// stays null during the imageless initialization, where File.Exists then returns false.
        /// </summary>
        private string m_MARVoxelMaskFilename;
        #endregion
        #region Constructors
        #endregion
        #region Destructor
        #endregion
        #region Public interface
        #region IGenericPlugin interface
        /// <summary>
        /// Returns the name of this AddIn
        /// </summary>
        public string Name
        {
            get { return m_Name; }
        }
        #endregion
        #region IProcessingPlugin

        /// <summary>
        /// Null until FinalProcessing has built the volume, and cleared again by Release.
        /// </summary>
        public object GetTaskVolume()
        {
            return m_Volume;
        }

        /// <summary>
        /// Creates the destination folder when needed and saves the current parameters, wrapped in
        /// FBPParams, as ScanID_vol_0.xml inside DestinationPath; for ScanID S1 the file is
        /// S1_vol_0.xml.
        /// </summary>
        private void WriteXMLToDisk()
        {
            if (!Directory.Exists(m_Params.DestinationPath))
                Directory.CreateDirectory(m_Params.DestinationPath);

            string strXMLFilename = System.IO.Path.Combine(m_Params.DestinationPath, Params.ScanID + "_vol_0.xml");

            FBPParams djp = new FBPParams(m_Params);
            GenericSerializer<FBPParams>.SaveXml(djp, strXMLFilename);
        }

        /// <summary>
        /// Builds and initializes the library wrapper. With an image, it first swaps in the
        /// mode-specific parameters, takes acquisition data from the image and picks the timestamp
        /// rule; without one it uses the parameters as deserialized. It then loads projection
        /// matrices, creates the wrapper, sets the MAR mask, output folders and progress receiver,
        /// and writes the XML.
        /// </summary>
        void Initialize(TaskImage imageIn)
        {
            Logger logger = new Logger("FBPLibAddin");
            logger.Info("Addin::Initialize()");

            // Rule used when no image is given: duplicate timestamps are corrected only for more
            // than 200 input images.
            bool bCorrectDuplicateTimestamps = (m_Params.ImageInCount > 200);
            double startPartialImage = 0;
            double endPartialImage = 0;
            if (imageIn != null)
            {
                this.m_MARVoxelMaskFilename = System.IO.Path.GetDirectoryName(imageIn.DataFilename) + @"\voxelmask.bin";
                string exposureMode = imageIn.GetExposureMode();
                // The current m_Params is passed as parent so its general fields, including the
                // destination path set by the public Initialize, carry over to the mode's node.
                // When no node matches, two exposure modes get built-in volume sizes and the
                // others keep the current values.
                if (!DeserializeParams(m_Params, exposureMode))
                {
                    if (exposureMode == "XG3D_5x5")
                    {
                        this.m_Params.VolSizeX = 320;
                        this.m_Params.VolSizeY = 320;
                        this.m_Params.VolSizeZ = 500;
                    }
                    else if (exposureMode == "XG3D_HD5x5")
                    {
                        this.m_Params.VoxelSizeX = 0.1;
                        this.m_Params.VoxelSizeY = 0.1;
                        this.m_Params.VoxelSizeZ = 0.1;
                        this.m_Params.VolSizeX = 512;
                        this.m_Params.VolSizeY = 512;
                        this.m_Params.VolSizeZ = 800;
                    }
                }
                // The partial-image time range is read before InheritFromImage and passed on to
                // LoadProjectionMatrices.
                startPartialImage = imageIn.CBInfoData.GetStartTimeStamp();
                endPartialImage = imageIn.CBInfoData.GetEndTimeStamp();
                m_Params.InheritFromImage(imageIn);
                // Correction is on for any non-pulse acquisition. In pulse mode it also needs
                // IsHamamatsuSensor to return false and more than 200 images.
                bCorrectDuplicateTimestamps =
                    (!imageIn.CBInfoData.IsPulseMode() ||
                    (!imageIn.IsHamamatsuSensor() && m_Params.ImageInCount > 200));
            }

            m_Params.LoadProjectionMatrices(bCorrectDuplicateTimestamps, startPartialImage, endPartialImage);

            // Without projection matrices the method returns before a new wrapper is created, so
            // m_FBPLib keeps its earlier value and no XML is written.
            if (m_Params.ProjectionMatrices == null)
                return;

            m_Volume = null;
            m_FBPLib = new FBPLibWrapper();

            ComputerInfo info = new ComputerInfo();
            // Total physical memory in bytes is converted to GiB; for example, 2147483648 bytes
            // gives 2.0.
            double gb = info.TotalPhysicalMemory;
            gb /= (1024.0 * 1024 * 1024);
            logger.Debug("Physical Memory: " + gb.ToString() + "GB");

            // An existing voxel mask from an earlier run goes to the library whatever the memory
            // size. Without one, machines under 1.8 GiB get MAR disabled by renaming the "MAR:"
            // token to "XX:". That change stays in m_Params and so also reaches the saved XML.
            if (File.Exists(this.m_MARVoxelMaskFilename))
                m_FBPLib.SetMARVoxelMaskData(File.ReadAllBytes(this.m_MARVoxelMaskFilename));
            else if (gb < 1.8)
            {
                logger.Debug("Warning: You need at least 2GB physical RAM for MAR filtering. Turning MAR filter off.");
                m_Params.FilterDescription = m_Params.FilterDescription.Replace("MAR:", "XX:");
            }

            // A false return is thrown inside the try and then caught by the general catch, so it
            // arrives wrapped in a second ApplicationException; every failure path leaves with the
            // same message.
            try
            {
                if (!m_FBPLib.InitializeReco(m_Params))
                    throw new ApplicationException("FBPLib InitializeReco Error in FBPLib addin..");
            }
            catch (RuntimeWrappedException e)
            {
                // RuntimeWrappedException carries objects thrown that do not derive from
                // Exception; it is kept as the inner exception.
                throw new ApplicationException("FBPLib InitializeReco Error in FBPLib addin..", e);
            }
            catch (Exception e)
            {
                throw new ApplicationException("FBPLib InitializeReco Error in FBPLib addin..", e);
            }

            if (m_Params.SaveConvertedProjections)
            {

                // For ScanID S1 this creates DestinationPath\S1_converted\ and gives the library
                // the file prefix ...\S1_converted\S1_. The filtered branch below follows the same
                // pattern with _filtered.
                string convertedPath = System.IO.Path.Combine(m_Params.DestinationPath, Params.ScanID + "_converted\\");
                if (!Directory.Exists(convertedPath))
                    Directory.CreateDirectory(convertedPath);

                m_FBPLib.SetConvertedProjectionsPath(convertedPath + Params.ScanID + "_");
            }

            if (m_Params.SaveFilteredProjections)
            {
                string filteredPath = System.IO.Path.Combine(m_Params.DestinationPath, Params.ScanID + "_filtered\\");
                if (!Directory.Exists(filteredPath))
                    Directory.CreateDirectory(filteredPath);

                m_FBPLib.SetFilteredProjectionsPath(filteredPath + Params.ScanID + "_");
            }

            // The receiver stored by SetProgressReceiver is attached to each new wrapper here, so
            // it may be set before either Initialize call.
            if (m_progressReceiver != null)
                m_FBPLib.SetProgressReceiver(m_progressReceiver);

            // We need to reset this value because we are doing 
            // parameter initialization more than once.
            m_Params.ImageInCount = 0;
            // Written after the count reset, so the saved file carries ImageInCount 0.
            WriteXMLToDisk();
        }

        /// <summary>
        /// Only stores the delegate: it reaches the library at the next Initialize, and a wrapper
        /// that already exists does not get it. Returns true unconditionally.
        /// </summary>
        public bool SetProgressReceiver(ProgressReceiverDelegate progressReceiver)
        {
            m_progressReceiver = progressReceiver;
            return true;
        }

        /// <summary>
        /// Lazily creates an empty FBPLibParams when nothing has been deserialized yet.
        /// </summary>
        public ITaskParams Params
        {
            get
            {
                if (m_Params == null)
                    m_Params = new FBPLibParams();
                return m_Params;
            }
        }
        /// <summary>
        /// Replaces m_Params with a freshly deserialized FBPLibParams. With no mode tag, the whole
        /// XML is read as FBPParams and its LibParams taken. With a tag, the first FBPLibParams
        /// element whose mode attribute equals the tag is used, and false is returned if there is
        /// none.
        /// </summary>
        private bool DeserializeParams(ITaskParams ParentParams, String strModeTag)
        {
            FBPLibParams djpl = null;

            if (String.IsNullOrEmpty(strModeTag))
            {
                FBPParams djp = GenericSerializer<FBPParams>.FromXmlString(m_strParametersXML);
                djpl = djp.LibParams;
            }
            else
            {
                XmlNode node = null;

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(m_strParametersXML);

                try        // Selecting a node that does not exists can cause an excpetion
                {
                    // The tag is pasted into the XPath literal, so a tag containing an apostrophe
                    // makes the expression invalid; the exception is swallowed and the lookup ends
                    // as not found.
                    node = doc.SelectSingleNode(@".//FBPLibParams[@mode='" + strModeTag + @"']");
                }
                catch (Exception)
                {
                }

                if (node == null)
                    return false;

                djpl = GenericSerializer<FBPLibParams>.FromXmlString(node.OuterXml);
            }

            // General fields are copied from the parent only when it is given; ImageInCount is not
            // among them and keeps its XML value.
            if (ParentParams != null)
            {
                djpl.TimeStamp = ParentParams.TimeStamp;
                djpl.Description = ParentParams.Description;
                djpl.RecoServerVersion = ParentParams.RecoServerVersion;
                djpl.CalibrationPath = ParentParams.CalibrationPath;
                djpl.DestinationPath = ParentParams.DestinationPath;
                djpl.ScanID = ParentParams.ScanID;
                djpl.ImageInSizeX = ParentParams.ImageInSizeX;
                djpl.ImageInSizeY = ParentParams.ImageInSizeY;
                djpl.ImageInBitDepth = ParentParams.ImageInBitDepth;
                djpl.ImageInAxisVertical = ParentParams.ImageInAxisVertical;
            }
            m_Params = djpl;

            return true;
        }

        /// <summary>
        /// Parses the plugin XML into m_Params and puts the output in a ScanID_vol_0 subfolder of
        /// the parent destination; for destination out and ScanID S1 that is out\S1_vol_0\. A full
        /// initialization without an image then writes the XML file and raises setup errors at this
        /// point. The wrapper is disposed afterwards, leaving ProcessImage to rebuild it from the
        /// first image.
        /// </summary>
        public void Initialize(ITaskParams ParentParams, string parameters)
        {
            m_strParametersXML = parameters;
            // Without a mode tag this call either returns true or throws, so its result needs no
            // check.
            DeserializeParams(ParentParams, null);
            m_Params.DestinationPath = System.IO.Path.Combine(ParentParams.DestinationPath, ParentParams.ScanID + "_vol_0\\");
            Initialize(null);
            Release();
        }

        /// <summary>
        /// Each projection goes to the library with its index. Dose parameters are attempted on
        /// every image until XRayDoseParams is set, and failures there are swallowed so the next
        /// image tries again.
        /// </summary>
        public void ProcessImage(TaskImage imageIn)
        {
            // Server has not yet called initalize,
            //  set up defaults.
            if (m_FBPLib == null)
            {
                Initialize(imageIn);
            }
            m_FBPLib.ProcessImage(imageIn.Data, imageIn.Index);
            try
            {
                if (m_Params.XRayDoseParams == null)
                    CalculateDoseParams(imageIn);
            }
            catch { }
        }

        /// <summary>
        /// Any exception from post-processing is reported as an insufficient-memory TaskError
        /// without the original exception. The check string is cleared before CreateTaskVolume so
        /// it holds one CRC per slice of the new volume. The MAR mask, when the library returns
        /// one, and the XML are then written, and an empty string is returned.
        /// </summary>
        public string FinalProcessing()
        {
            try
            {
                m_FBPLib.DoPostProcessing();
            }
            catch (Exception)
            {
                var error = new TaskError("FBPLibNotEnoughMemoryError", "Reconstruction was unsuccessful due to insufficient memory.", GetType().FullName);
                throw new TaskException(error);
            }
            m_Params.SliceCheckValue = String.Empty;
            CreateTaskVolume();
            Byte[] barr = m_FBPLib.GetMARVoxelMaskData();
            if (barr != null)
                File.WriteAllBytes(this.m_MARVoxelMaskFilename, m_FBPLib.GetMARVoxelMaskData());
            WriteXMLToDisk();
            return "";
        }

        /// <summary>
        /// Reads one slice into a new VolSizeX by VolSizeY image and appends its CRC in hex to
        /// SliceCheckValue, with a dash after every index but the last. Calls in order 0 to 2 on an
        /// empty string with VolSizeZ 3 give a value like 1A-2B-3C; calls after FinalProcessing
        /// append to the list it already built.
        /// </summary>
        public TaskImage GetVolumeSlice(int index)
        {
            TaskImage timg = new TaskImage((uint)m_Params.VolSizeX, (uint)m_Params.VolSizeY, index);
            int nSliceSize = m_Params.VolSizeX * m_Params.VolSizeY;

            m_FBPLib.getVolumeSlice(index, timg.Data);
            ulong crc = m_FBPLib.ComputeSliceCRC(timg.Data, nSliceSize);
            m_Params.SliceCheckValue += string.Format("{0:X}", crc);
            if (index < m_Params.VolSizeZ - 1)
            {
                m_Params.SliceCheckValue += "-";
            }
            m_Params.SliceCheckType = "CRC-CB";
            return timg;
        }

        /// <summary>
        /// Disposes the wrapper and drops the volume; a second call finds the wrapper null and only
        /// clears the volume again.
        /// </summary>
        public void Release()
        {
            if (m_FBPLib != null)
            {
                m_FBPLib.Dispose();
                m_FBPLib = null;
            }
            m_Volume = null;
        }

        /// <summary>
        /// Creates the task volume and builds SliceCheckValue from one CRC per slice: hex values
        /// joined by dashes with no trailing dash, such as A1-B2-C3 for VolSizeZ 3. Nothing is
        /// recorded when the wrapper is null.
        /// </summary>
        private void CreateTaskVolume()
        {
            if (m_FBPLib == null)
                return;

            TaskVolume tv = m_FBPLib.CreateTaskVolume(m_Params);

            int nSize = m_Params.VolSizeZ;
            for (int i = 0; i < nSize; i++)
            {
                ulong crc = m_FBPLib.ComputeSliceCRC(tv, i);
                m_Params.SliceCheckValue += string.Format("{0:X}", crc);
                if (i < m_Params.VolSizeZ - 1)
                {
                    m_Params.SliceCheckValue += "-";
                }
                m_Params.SliceCheckType = "CRC-CB";
            }

            // Only set the internal one if there is no data-race on
            // this, may be in same thread too!
            m_Volume = tv;
        }

        /// <summary>
        /// Fills XRayDoseParams only for the first image of a sequence ID from 40000 to 49999, or
        /// for any image with a dose-area product above 0 and below UInt32.MaxValue. A measured
        /// product is divided by 1000; otherwise the product is estimated from the dose table and
        /// the beam area of the diaphragm mode.
        /// </summary>
        private void CalculateDoseParams(TaskImage imageIn)
        {
            if ((imageIn.Index == 0 && (imageIn.CBInfoData.SequenceID >= 40000 && imageIn.CBInfoData.SequenceID < 50000)) ||
                (imageIn.CBInfoData.DoseAreaProduct > 0 && imageIn.CBInfoData.DoseAreaProduct != UInt32.MaxValue))
            {
                XRayDoseParams doseparams = new XRayDoseParams();

                // Example: MA 1000, KV 8500, 200 partial images and pulse width 50 give CurrentmA
                // 10, Voltage 85, RadiationTime 1000 and CurrentmAs 10. That pair matches the
                // first default dose entry, 527.
                doseparams.CurrentmA = imageIn.CBInfoData.MA / 100;
                doseparams.Voltage = imageIn.CBInfoData.KV / 100;
                doseparams.RadiationTime = imageIn.CBInfoData.NoOfPartImages * imageIn.CBInfoData.XrayPulseWidth / 10;
                doseparams.CurrentmAs = doseparams.CurrentmA * doseparams.RadiationTime / 1000;
                if (imageIn.CBInfoData.DoseAreaProduct > 0 && imageIn.CBInfoData.DoseAreaProduct != UInt32.MaxValue)
                {
                    doseparams.MeasuredDose = 0;
                    doseparams.BeamArea = 0;
                    doseparams.DoseAreaProduct = (int)(imageIn.CBInfoData.DoseAreaProduct / 1000);
                }
                else
                {
                    DoseAreaProductParams doseareaproductparams = null;
                    // Table overrides come from DoseAreaProductParams.xml in a fixed folder under
                    // the common application data directory. A missing file or a null load result
                    // falls back to an empty instance, whose lookups use the built-in defaults.
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\evvovik\CBRecoServer\config";
                    path = Path.GetFullPath(path) + @"\" + "DoseAreaProductParams.xml";
                    if (File.Exists(path))
                        doseareaproductparams = GenericSerializer<DoseAreaProductParams>.LoadXml(path);
                    if (doseareaproductparams == null)
                        doseareaproductparams = new DoseAreaProductParams();

                    // Diaphragm types 1 and 2 map directly. Types 3 and 4 depend on the library's
                    // clipping mode: Full gives Pulse, Partial gives Flashlight, and anything else
                    // gives Beam. Any other type counts as open beam with central stop.
                    FBPLibWrapper.ClippingMode clippingMode = m_FBPLib.GetClippingMode();
                    switch (imageIn.CBInfoData.DiaphragmType)
                    {
                        default:
                            doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.OpenBeamWithCentralStop;
                            break;
                        case 1:
                            doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Beam_85_30;
                            break;
                        case 2:
                            doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Beam_85_25;
                            break;
                        case 3:
                            if (clippingMode == FBPLibWrapper.ClippingMode.Full)
                            {
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Pulse_85_30;
                            }
                            else if (clippingMode == FBPLibWrapper.ClippingMode.Partial)
                            {
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Flashlight_85_30;
                            }
                            else
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Beam_85_30;
                            break;
                        case 4:
                            if (clippingMode == FBPLibWrapper.ClippingMode.Full)
                            {
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Pulse_85_25;
                            }
                            else if (clippingMode == FBPLibWrapper.ClippingMode.Partial)
                            {
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Flashlight_85_25;
                            }
                            else
                                doseparams.DiaphragmMode = XRayDoseParams.DiaphragmModeEnum.Beam_85_25;
                            break;

                    }
                    doseparams.MeasuredDose = doseareaproductparams.GetDose(doseparams.CurrentmAs, doseparams.Voltage);
                    doseparams.BeamArea = doseareaproductparams.GetDoseArea(doseparams.DiaphragmMode);
                    // With integer values, adding 99999 before dividing by 100000 rounds up: area
                    // 40000 times dose 527 is 21080000, giving 211 rather than 210.
                    doseparams.DoseAreaProduct = (doseparams.BeamArea * doseparams.MeasuredDose + 99999) / 100000;
                }
                m_Params.XRayDoseParams = doseparams;
            }
        }
        #endregion
        #endregion
    }
    /// <summary>
    /// One configurable beam area for a diaphragm mode; the public fields and parameterless
    /// constructor let the XML serializer fill it.
    /// </summary>
    [Serializable]
    public class DoseAreaItem
    {
        public XRayDoseParams.DiaphragmModeEnum DiaphragmMode;
        public Int32 Area;

        public DoseAreaItem()
        {
        }

        public DoseAreaItem(XRayDoseParams.DiaphragmModeEnum DiaphragmMode_, Int32 Area_)
        {
            DiaphragmMode = DiaphragmMode_;
            Area = Area_;
        }
    }

    /// <summary>
    /// One dose-table row: the effective dose for an exact mAs and voltage pair.
    /// </summary>
    [Serializable]
    public class DoseTabItem
    {
        public Int32 CurrentmAs;
        public Int32 Voltage;
        public Int32 EffectiveDose;

        public DoseTabItem()
        {
        }

        public DoseTabItem(Int32 CurrentmAs_, Int32 Voltage_, Int32 EffectiveDose_)
        {
            CurrentmAs = CurrentmAs_;
            Voltage = Voltage_;
            EffectiveDose = EffectiveDose_;
        }
    }

    /// <summary>
    /// Root of DoseAreaProductParams.xml. When either array is null, its lookup fills it with the
    /// built-in defaults on first use.
    /// </summary>
    [Serializable]
    public class DoseAreaProductParams
    {
        public DoseAreaItem[] AreaConstants = null;
        public DoseTabItem[] DoseTab = null;

        public DoseAreaProductParams()
        {
        }

        /// <summary>
        /// Returns the configured area for the mode, else the built-in default for that mode, else
        /// the first default, 41250.
        /// </summary>
        public Int32 GetDoseArea(XRayDoseParams.DiaphragmModeEnum mode)
        {
            if (AreaConstants == null)
                AreaConstants = CreateAreaConstantsDefaultValues();

            foreach (DoseAreaItem item in AreaConstants)
            {
                if (item.DiaphragmMode == mode)
                    return item.Area;
            }
            DoseAreaItem[] dfltAreaConstants = CreateAreaConstantsDefaultValues();
            foreach (DoseAreaItem item in dfltAreaConstants)
            {
                if (item.DiaphragmMode == mode)
                    return item.Area;
            }
            return dfltAreaConstants[0].Area;
        }

        /// <summary>
        /// An exact match needs both the mAs and the voltage to appear together in the configured
        /// table.
        /// </summary>
        public Int32 GetDose(Int32 Current, Int32 Voltage)
        {
            if (DoseTab == null)
                DoseTab = CreateDoseTabDefaultValues();

            foreach (DoseTabItem item in DoseTab)
            {
                if (item.CurrentmAs == Current && item.Voltage == Voltage)
                    return item.EffectiveDose;
            }

            // Not found: take the nearest default entry at or below the current
            DoseTabItem[] dfltDoseTab = CreateDoseTabDefaultValues();
            // Voltage is ignored here, and the default table must stay sorted by rising mAs for
            // this backward scan. For example, 30 mAs returns the 28 entry, 1300, and anything
            // below 10 falls through to the first entry, 527.
            for (int i = dfltDoseTab.Length - 1; i >= 0; i--)
            {
                if (dfltDoseTab[i].CurrentmAs <= Current)
                {
                    return dfltDoseTab[i].EffectiveDose;
                }
            }
            return dfltDoseTab[0].EffectiveDose;
        }

        /// <summary>
        /// Entries are matched by mode in GetDoseArea; the first entry also serves as the fallback
        /// for modes not listed.
        /// </summary>
        private DoseAreaItem[] CreateAreaConstantsDefaultValues()
        {
			return new DoseAreaItem[] { 
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.OpenBeamWithCentralStop, 41250),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Beam_85_30, 40000),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Pulse_85_30, 31760),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Flashlight_85_30, 23120),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Beam_85_25, 41250),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Pulse_85_25, 31760),
                new DoseAreaItem(XRayDoseParams.DiaphragmModeEnum.Flashlight_85_25, 23120),               
            };
        }

        private DoseTabItem[] CreateDoseTabDefaultValues()
        {
            return new DoseTabItem[] {
                new DoseTabItem(10, 85, 527),
                new DoseTabItem(14, 85, 670),
                new DoseTabItem(21, 85, 1000),
                new DoseTabItem(28, 85, 1300),
                new DoseTabItem(35, 85, 1650),
                new DoseTabItem(42, 85, 2000)
            };
        }
    }
}
