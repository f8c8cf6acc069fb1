/*
 * Coordinates one scan between two services looked up by name, "SCANSERVER" and "RECOSERVER", and
 * reports progress to a caller-supplied status callback. A caller sets strXMLCmdHeader, which also
 * reads the session ID. It then calls Init, which prepares the data container and sends the
 * command first to the scan server and then to the reconstruction server. Execute then runs the
 * ExecuteScan polling loop, but only when m_RecoServerType is CBReco. Init must run before
 * Execute, because ExecuteScan uses the two services Init looks up, and SetStatusCallback must run
 * first as well. During the loop the callback can queue device commands in m_Props, which
 * ExecuteInterruptTask sends out; SendDeviceCommand records the recording mode that decides how a
 * finished scan stops reconstruction.
 */
using System;
using System.Xml;
using System.IO;
using System.Threading;
using Evvovik.NGImagingServer;
using Evvovik.NGImagingServer.Services.Interfaces;
using System.Collections;

namespace Evvovik.NGImagingServer.Services
{
    /// <summary>
    /// A Command whose Execute blocks until the scan ends; passed() becomes true once ExecuteScan
    /// has sent its final status.
    /// </summary>
    public class ScanCommand : Command
    {
        ///--------------------------------------------------------------------
        /// Required definitions
        ///--------------------------------------------------------------------
        private const string TAG_INITIALIZING = "TAG_INITIALIZING";
        /// <summary>
        /// These tag strings are not display text: they are written into StateDescription and
        /// handed to the status callback and the reporter as-is.
        /// </summary>
        private const string TAG_ABORT_NOT_ACCEPTED = "TAG_ABORT_NOT_ACCEPTED";
        private const string TAG_SCAN_STOPPED = "TAG_SCAN_STOPPED";
        private const string TAG_SCAN_COULD_NOT_BE_STOPPED = "TAG_SCAN_COULD_NOT_BE_STOPPED";
        private const string TAG_SCAN_COMPLETED_WITH_FAILURE = "TAG_SCAN_COMPLETED_WITH_FAILURE";
        private const string TAG_SCAN_COMPLETED = "TAG_SCAN_COMPLETED";
        private const string TAG_COMPLETED_DC_INVALID = "TAG_COMPLETED_DC_INVALID";
        private const string TAG_RECO_STOPPED = "TAG_RECO_STOPPED";

        ///--------------------------------------------------------------------
        /// Public definitions and declarations
        ///--------------------------------------------------------------------
        public ScanCommand.Status m_StatusCallback;
        /// <summary>
        /// Only CBReco makes Execute do anything; with D3DReco, Execute returns at once and
        /// passed() stays false.
        /// </summary>
        public RecoServerType m_RecoServerType;
        /// <summary>
        /// NORMAL is the only type allowed to auto-create a data container. RESCUE2 skips the scan
        /// server in Init, never polls it in ExecuteScan, and does not forward abort requests to
        /// it.
        /// </summary>
        public ScanType m_ScanType;
        /// <summary>
        /// Set to INITIALIZE by the constructor and by Init; no other value is assigned in this
        /// class.
        /// </summary>
        public ScanStage m_ScanStage;
        /// <summary>
        /// "Delegate as property" of Status
        /// </summary>
        /// <param name="callback"></param>
        public void SetStatusCallback(ScanCommand.Status callback)
        {
            // The callback is invoked at least once per polling iteration. A true return is an
            // abort request, and it may add entries to m_Props through its ref parameter.
            m_StatusCallback = callback;
        }
        /// <summary>
        /// Sets the XML header string that was send with the
        /// command in "get" and saves the read session handle.
        /// </summary>
        /// <value>The name of the xml cmd header.</value>
        /// <value>The XML header</value>
        public string strXMLCmdHeader
        {
            get { return m_strXMLCmdHeader; }
            // Setting the header parses it at once, so the header must be set before Init. Init
            // forwards m_strXMLCmdHeader to both services and sends m_ulSCSSession to the scan
            // server; an unreadable header leaves the session at 0.
            set { m_strXMLCmdHeader = value; m_ulSCSSession = ReadSessionID(m_strXMLCmdHeader); }
        }

        ///--------------------------------------------------------------------
        /// Private declarations
        ///--------------------------------------------------------------------
        private global::Evvovik.NGImagingServer.Services.Interfaces.IReporter m_Reporter;
        /// <summary>
        /// Stays false until the end of ExecuteScan; it is also part of the polling loop's exit
        /// condition.
        /// </summary>
        private bool m_passed;
        /// <summary>
        /// Shared with the status callback by ref. ExecuteInterruptTask reads the "DEVICECMD" entry
        /// from it and clears it after every drain.
        /// </summary>
        private IDictionary m_Props = new Hashtable();


        private DataContainers m_DataContainers;
        private ServicePluginManager m_ServicePluginManager;
        private DataContainer m_Container;
        /// <summary>
        /// The "RECOSERVER" service, found again on each Init call.
        /// </summary>
        private INGService m_CBRecoCtrl;
        /// <summary>
        /// The "SCANSERVER" service, found again on each Init call; it receives the scan command,
        /// session messages and device commands.
        /// </summary>
        private INGService m_CBCtrl;
        private string m_strXMLCmdHeader;
        /// <summary>
        /// Session number taken from the header's sessionid attribute; 0 when it is absent or
        /// unreadable.
        /// </summary>
        private ulong m_ulSCSSession;
        /// <summary>
        /// Reset to 0 in Init and updated by SendDeviceCommand. When a scan finishes and this value
        /// is 71, ExecuteScan stops reconstruction.
        /// </summary>
        private int m_nLastRecordingMode;

        ///--------------------------------------------------------------------
        /// Constructor, XMLCmd header string; read session ID.
        /// Obtain unique instances and retrieve service ID's
        ///--------------------------------------------------------------------
        public ScanCommand()
        {
            // Any exception from the singleton lookups is swallowed, so fields after the failing
            // call keep their defaults. m_passed is assigned outside the try block and is
            // therefore always set.
            try
            {
                m_Reporter = Evvovik.NGImagingServer.Reporter.getInstance();

                m_ScanStage = ScanStage.INITIALIZE;
                m_strXMLCmdHeader = "";
                m_ulSCSSession = 0;

                // Connection to Data Container
                m_DataContainers = DataContainers.getInstance();

                // Connections to underlying console components (services)
                m_ServicePluginManager = ServicePluginManager.getInstance("Services");
            }
            catch
            {
            }

            m_passed = false;
        }

        /// <summary>
        /// Invoke the ExecuteScan
        /// </summary>
        public override void Execute()
        {
            // Other server types return without scanning and without setting m_passed.
            if (m_RecoServerType == RecoServerType.CBReco)
            {
                 ExecuteScan();
            }
        }

        /// <summary>
        /// Description for method Init
        /// Check the command message. Without a container path
        /// a new data container will be created. Otherwise
        /// the datacontainer from the message is used.
        /// </summary>
        /// <param name="strXMLCmd"></param>
        /// <param name="strResult"></param>
        /// <returns></returns>
        public string Init(string strXMLCmd, ref string strResult)
        {
            // Returns the XML body to pass on to the caller. strResult is only assigned on failure
            // paths, so on success the caller sees whatever value it passed in.
            m_Reporter.Information("Init Scan, Mode:" + m_ScanType.ToString());

            m_ScanStage = ScanStage.INITIALIZE;

            ServiceStatus objStatus = new ServiceStatus();
            // Both lookups happen here rather than in the constructor, so every Init picks up the
            // services currently registered.
            m_CBRecoCtrl = m_ServicePluginManager.FindService("RECOSERVER");
            m_CBCtrl = m_ServicePluginManager.FindService("SCANSERVER");

            XmlDocument wDoc = new XmlDocument();
            // A null resolver stops the parser from resolving external DTDs or entities while it
            // loads the command.
            wDoc.XmlResolver = null;
            // The document is parsed from the inherited strXMLCmd member; the strXMLCmd parameter
            // is only returned unchanged on early failures.
            wDoc.LoadXml(this.strXMLCmd);

            // Check command elements and attributes
            XmlNodeList DataContainerList = wDoc.GetElementsByTagName("DATACONTAINER");
            // Only the first DATACONTAINER element is used; later ones are ignored.
            if (DataContainerList.Count == 0)
            {
                strResult = "No DATACONTAINER element in XML command";
                return strXMLCmd;
            }
            XmlElement DataElem = (XmlElement)DataContainerList.Item(0);

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = Formatting.Indented;

            // GetAttribute returns an empty string when fullpath is missing, so a missing and an
            // empty path both lead to creating a new container.
            string sDataPath = DataElem.GetAttribute("fullpath");
            if (sDataPath.Length == 0)
            {
                // RESCUE1, RESCUE2 and SERVICE scans must name an existing container.
                if (m_ScanType != ScanType.NORMAL)
                {
                    strResult = "This scan requires an existing datacontainer!";
                    return strXMLCmd;
                }
                // Create new dc with same clsid as cmd
                string cont = "//COMMAND";
                string clsid = "";
                XmlNode node = wDoc.SelectSingleNode(cont);
                 
                if (node != null)
                {
                    XmlNode nodeClsid = node.Attributes.GetNamedItem("deviceid");
                    if (nodeClsid != null)
                    {
                        clsid = nodeClsid.Value;

                        if (clsid != null)
                        {
                            // Keeps the text before the first closing brace. For example, a
                            // deviceid of "{1234}-x" becomes "{1234", without the brace.
                            clsid = clsid.Substring(0, clsid.IndexOf("}"));
                        }
                    }
                }
                else
                {
                    // Without a COMMAND element, clsid stays empty and the container is created
                    // with an empty creator ID.
                    m_Reporter.Warning("Could not find a required creator CLSID for the automatically generated DC! (Assuming GALILEOS compatibility mode)");
                }
                // The new container's attributes are written back into DATACONTAINER so both
                // services receive them; fullpath gets a trailing backslash.
                m_Container = m_DataContainers.CreateDataContainer("Automatically created", clsid, "");
                DataElem.SetAttribute("fullpath", m_Container.m_strFullPath + @"\");
                DataElem.SetAttribute("id", m_Container.m_lID.ToString());
                DataElem.SetAttribute("comment", m_Container.m_strComment);
                DataElem.SetAttribute("created", m_Container.m_DateCreated.ToString());
                DataElem.SetAttribute("type", m_Container.m_strType);
            }
            else
            {
                // A given path must already be known to the container registry; otherwise Init
                // fails without contacting any service.
                m_Container = m_DataContainers.FindContainer(sDataPath);
                if (m_Container == null)
                {
                    strResult = "Invalid DATACONTAINER element in XML command";
                    return strXMLCmd;
                }
            }

            string FullPathAlias;
            // The alias is the resolved root alias, the folder name and a trailing backslash. For
            // example, a root "X:\root" and a folder "abc" give "X:\root\abc\". Without a folder
            // name the attribute is set to an empty string.
            if (m_Container.m_strFoldername.Length > 0)
            {
                FullPathAlias = Path.GetFullPath(m_DataContainers.RootPathAlias) + @"\" + m_Container.m_strFoldername + @"\";
            }
            else
            {
                FullPathAlias = "";
            }
            DataElem.SetAttribute("fullpathalias", FullPathAlias);
            // The edited document is serialized indented and replaces strXMLCmd, so the added
            // container attributes travel in the body sent to the services.
            wDoc.WriteTo(xw);
            xw.Flush();
            this.strXMLCmd = sw.ToString();

            // prepare command structure
            NG_CMD _Cmd = new NG_CMD();
            INGCmd Cmd = _Cmd;

            // Not edited further here; this is the body rewritten above.
            Cmd.strXMLBody = this.strXMLCmd;// -> pass them along unchanged
            Cmd.strXMLHeader = m_strXMLCmdHeader;// -> pass them along unchanged

            // RESCUE2 goes straight to reconstruction: the container state stays as it was and no
            // session ID is required.
            if (m_ScanType != ScanType.RESCUE2)
            {
                // set datacontainer state to scanning
                m_Container.SetState(DataContainer.CONTAINER_STATE.SCANNING);

                m_Reporter.Information("Starting new scan...");
                // Cmd is passed by ref, so the scan server can replace the body with its reply.
                // That reply is parsed below and is also what the reconstruction server receives
                // later.
                m_CBCtrl.HandleCmd(ref Cmd);

                // check 'strXMLReply' to ensure everythings right(not for scan 3)
                // if failed, then Scanserver can ensure scan is not running
                // so stop Recoserver and leave

                try
                {
                    // Any parse or cast error from here on is caught at the end of this block and
                    // turned into a strResult message, and reconstruction is not started.
                    wDoc = new XmlDocument();
                    wDoc.XmlResolver = null;
                    wDoc.LoadXml(Cmd.strXMLBody);
                    string outvalue;
                    // check status
                    XmlNode statusNode = wDoc.SelectSingleNode("/COMMAND/STATUS");
                    if (statusNode != null)
                    {
                        XmlNode statusAttributes = statusNode.Attributes.GetNamedItem("value");
                        if (statusAttributes != null)
                        {
                            outvalue = statusAttributes.Value;
                            // Only the exact value "FAILED" counts as failure; a missing STATUS
                            // element or value attribute is treated as success.
                            if (outvalue.CompareTo("FAILED") == 0)
                            {
                                strResult = "SCANSERVER returns failure during initialization";
                                return Cmd.strXMLBody;
                            }
                        }
                    }

                    // read ScanSessionID and initialize internal variables
                    string ulSessionID = "";
                    XmlElement el_Component;
                    XmlNodeList nl_Component;
                    string handle = "";
                    string xpath = "//COMMAND/SESSIONHANDLE";
                    statusNode = wDoc.SelectSingleNode(xpath);
                    if (statusNode != null)
                    {
                        handle = statusNode.InnerText;
                        ServiceMsg _mymsg = new ServiceMsg();
                        // inform scanserver about the sessionhandle of the current auth session
                        _mymsg.nEvent = ServiceMsg.Event.SCS_SESSION_CHANGED;
                        // The parameter is "<session>,<handle>". For example, session 42 and
                        // handle 7 give "42,7".
                        _mymsg.strParam = m_ulSCSSession.ToString() + "," + handle;
                        m_CBCtrl.SendMsg(_mymsg.Serialize()); // informs this plugin
                    }
                    else
                    {
                        // should not happen
                        m_Reporter.Warning("No sessionhandle found in exam.");
                    }
                    XmlNodeList compNodeList = wDoc.GetElementsByTagName("COMPONENT");
                    if (compNodeList.Count == 0)
                    {
                        strResult = "No COMPONENT element in SCANSERVER XML response";
                        return Cmd.strXMLBody;
                    }
                    // Find component with name="ScanData"
                    for (int component = 0; component < compNodeList.Count; component++)
                    {
                        el_Component = (XmlElement)compNodeList.Item(component);
                        outvalue = el_Component.GetAttribute("name");
                        if (outvalue.Equals("ScanData"))
                        {
                            XmlNodeList nl_Property = el_Component.GetElementsByTagName("PROPERTY");
                            if (nl_Property.Count == 0)
                            {
                                // Also returned when a ScanData component has no PROPERTY elements
                                // at all.
                                strResult = "No NGSESSIONID attribute in SCANSERVER XML response";
                                return Cmd.strXMLBody;
                            }
                            // Find property with name="NGSESSIONID"
                            for (int property = 0; property < nl_Property.Count; property++)
                            {
                                el_Component = (XmlElement)nl_Property.Item(property);
                                outvalue = el_Component.GetAttribute("name");
                                if (outvalue.Equals("NGSESSIONID"))
                                {
                                    ulSessionID = el_Component.GetAttribute("value");
                                }
                            }
                            if (ulSessionID.Length > 0)
                            {
                                break;
                            }
                        }
                    }
                    // Without a session ID the scan server is left started, but reconstruction is
                    // not started.
                    if (ulSessionID.Length == 0)
                    {
                        strResult = "No valid NGSESSIONID attribute in SCANSERVER XML response";
                        return Cmd.strXMLBody;
                    }
                    else
                    {
                        m_Reporter.Information("NGSESSIONID attribute: %" + ulSessionID);
                    }
                }
                catch (Exception e)
                {
                    strResult = "Cannot parse SCANSERVER XML response: " + e.Message;
                    return Cmd.strXMLBody;
                }
            }

            // Reset before reconstruction starts, so a recording mode from an earlier scan cannot
            // affect how this one stops.
            m_nLastRecordingMode = 0; // 0 default

            m_Reporter.Information("Starting reconstruction...");
            m_CBRecoCtrl.HandleCmd(ref Cmd);

            // A FAILED status only sets strResult; the body is still returned, so callers must
            // check strResult.
            objStatus = (ServiceStatus)m_CBRecoCtrl.GetStatus();
            if (objStatus.Value.CompareTo("FAILED") == 0)
            {
                strResult = "CBRECO returns failure during initialization:" + objStatus.GetString();
            }

            return Cmd.strXMLBody;
        }


        ///--------------------------------------------------------------------
        /// Do the actual scanning
        ///--------------------------------------------------------------------
        protected void ExecuteScan()
        {
            // Holds the callback's answer and is also an exit condition of the polling loop, so it
            // is cleared wherever an abort must not end the loop.
            bool bAbortRequired = false;
            // Decides the final container state. It is cleared when zero raw images were received,
            // when the scan server fails, or when an abort is accepted before scanning ran.
            bool bSaveDC = true;

            m_Reporter.Information("ExecuteScan");

            IServiceStatus objRecoStatus = new ServiceStatus();
            IServiceStatus objScanStatus = new ServiceStatus();
            bool bScansControl;

            // Controls whether the scan server is polled. It is false from the start for RESCUE2,
            // and becomes false once the scan server reports FINISHED or a failure.
            bScansControl = true;
            if (m_ScanType == ScanType.RESCUE2)
            {
                bScansControl = false;
            }

            // Polls every 250 ms while the scan server is monitored, and every 500 ms afterward.
            int nSleepTime = 250;
 
            do
            {
                Thread.Sleep(nSleepTime);
                // get reco status
                objRecoStatus.CopyFrom(m_CBRecoCtrl.GetStatus());

                bool bRecoFailed = false;
                // Reconstruction has left PROCESSING while the scan server, from the previous
                // poll, is WAITING or PAUSED. The session is finished and the scan server stopped,
                // and bRecoFailed skips scan polling for this iteration. On the first pass
                // objScanStatus is still a freshly constructed status.
                if (objRecoStatus.State != State.PROCESSING)
                {
                    if (objScanStatus.State == State.WAITING || (objScanStatus.State == State.PAUSED))
                    {
                        m_Reporter.Information("Finish cause: error inside CBRECO while " + objScanStatus.State.ToString());
                        ServiceMsg _mymsg = new ServiceMsg();
                        _mymsg.nEvent = ServiceMsg.Event.SCS_SESSION_FINISH;
                        _mymsg.strParam = m_strXMLCmdHeader;;
                        m_CBCtrl.SendMsg(_mymsg.Serialize());
                        m_CBCtrl.Stop();
                        bRecoFailed = true;
                    }
                }

                // get scanserver status
                if (bScansControl && !bRecoFailed)
                {
                    objScanStatus.CopyFrom(m_CBCtrl.GetStatus());

                    // set generic initializing text
                    if (objRecoStatus.StateDescription.Length == 0)
                    {
                        objRecoStatus.StateDescription = TAG_INITIALIZING;
                    }

                    // monitor reco
                    if ((objScanStatus.State == State.WAITING) || (objScanStatus.State == State.INITIALIZED) || (objScanStatus.State == State.READY) || (objScanStatus.State == State.RUNNING) || (objScanStatus.State == State.FINISHED) || (objScanStatus.State == State.PAUSED))
                    {
                        objRecoStatus.SetSubstatus(objScanStatus, 0); // 0: text from reco
                    }

                    // initializing text for all other cases
                    if ((objScanStatus.State != State.RUNNING) && (objScanStatus.State != State.FINISHED))
                    {
                        objRecoStatus.StateDescription = TAG_INITIALIZING;
                    }

                    // Option 0 is the finish cause (0 to 3 are logged) and option 1 the number of
                    // raw images received. Zero images means the container is not marked finished.
                    if (objScanStatus.State == State.FINISHED)
                    {
                        if (objScanStatus.GetOptionParam(0) == 0)
                        {
                            m_Reporter.Information("Finish cause: regular termination. ");
                        }
                        if (objScanStatus.GetOptionParam(0) == 1)
                        {
                            m_Reporter.Information("Finish cause: user break");
                        }
                        if (objScanStatus.GetOptionParam(0) == 2)
                        {
                            m_Reporter.Information("Finish cause: device break");
                        }
                        if (objScanStatus.GetOptionParam(0) == 3)
                        {
                            m_Reporter.Information("Finish cause: unexpected device disconnect");
                        }

                        m_Reporter.Information(objScanStatus.GetOptionParam(1).ToString() + " raw images received");

                        if (objScanStatus.GetOptionParam(1) == 0)
                        {
                            bSaveDC = false;
                        }

                        // Reconstruction is stopped here only in recording mode 71 or when no
                        // images arrived; otherwise it is left to finish on its own, and the loop
                        // keeps waiting for it.
                        if (m_nLastRecordingMode == 71)
                        {
                            m_Reporter.Information("Last recordingmode:" + m_nLastRecordingMode.ToString());
                            m_CBRecoCtrl.Stop(); // only Stop with "InQuick"
                        }
                        else if (objScanStatus.GetOptionParam(1) <= 0)
                        {
                            m_CBRecoCtrl.Stop(); // dirty fix for MKS-916 (ISC-197/ISC-125)
                        }

                        // After this the scan server is no longer polled, so objScanStatus keeps
                        // its FINISHED value for the abort checks below.
                        bScansControl = false;
                        nSleepTime = 500;
                    }

                    // Also checked after a FINISHED status in the same iteration, so a non-zero
                    // HResult on a finished scan still stops reconstruction and discards the
                    // container.
                    if (objScanStatus.State == State.FAILED || (objScanStatus.Error.HResult != 0))
                    {
                        m_Reporter.Error("Failure inside SCANSERVER service: \n" + objScanStatus.GetInnerXmlString());
                        m_CBRecoCtrl.Stop();
                        bScansControl = false;
                        nSleepTime = 500;
                        bSaveDC = false;
                    }
                }

                // The scan server's status, with its error details, is copied into the
                // reconstruction status, but the state is forced to FINISHED. The loop then ends
                // normally instead of taking the failure path.
                if ((objScanStatus.State == State.FAILED) && (objRecoStatus.State == State.FINISHED))
                {
                    objRecoStatus.CopyFrom(objScanStatus);
                    objRecoStatus.State = State.FINISHED;
                }

                // Update informations in the GUI by callback
                if (objRecoStatus.State != State.FAILED)
                {
                    // ExecuteInterruptTask runs right after the callback, so device commands the
                    // callback put into m_Props are sent in the same iteration.
                    bAbortRequired = m_StatusCallback(objRecoStatus, ref m_Props);
                    // update device program according to DeviceCmd
                    ExecuteInterruptTask();
                }
                else
                {
                    bAbortRequired = false;
                }

                // Do not abort if terminating series (aborting too ealy\fast causes reconbroken images)
                if (objScanStatus.State != State.WAITING && (objScanStatus.State != State.PAUSED))
                {
                    if (bAbortRequired)
                    {
                        bAbortRequired = false;
                        m_Reporter.Information("Abort request ignored due to running scan/reconstruction operations.");
                    }
                }

                // For RESCUE2 nothing is sent to the scan server, but the flag stays set, so the
                // loop exits and the abort block below stops reconstruction.
                if (bAbortRequired && (m_ScanType != ScanType.RESCUE2))
                {
                    ServiceMsg _mymsg = new ServiceMsg();
                    _mymsg.nEvent = ServiceMsg.Event.SCS_SESSION_FINISH;
                    _mymsg.strParam = m_strXMLCmdHeader;
                    m_CBCtrl.SendMsg(_mymsg.Serialize());
                   
                    // If Stop returns false, the callback is told the abort was refused and the
                    // flag is cleared, so the loop keeps polling.
                    if (!m_CBCtrl.Stop())
                    {
                        m_Reporter.Warning("Abort request not accepted.");
                        objRecoStatus.StateDescription = TAG_ABORT_NOT_ACCEPTED;
                        bAbortRequired = m_StatusCallback(objRecoStatus, ref m_Props);
                        bAbortRequired = false;
                    }
                    else if (objScanStatus.State == State.WAITING || (objScanStatus.State == State.READY) || (objScanStatus.State == State.PAUSED))
                    {
                        // The abort came before any image was taken, so the container is reported
                        // invalid instead of finished.
                        bSaveDC = false;
                        m_Reporter.Information("Scan will be aborted now. Empty/or invalid datacontainer content.");
                    }
                    else
                    {
                        m_Reporter.Information("Scan will be aborted now.");
                    }
                }

            } while ((objRecoStatus.State != State.FINISHED) && (objRecoStatus.State != State.FAILED) && (m_passed == false) && (bAbortRequired == false));

            // If the reconstruction failed, wait for an active scanserver to complete.
            if (objRecoStatus.State == State.FAILED)
            {
                // Reconstruction failed while a scan is still active: this polls every 250 ms
                // until the scan server reports FINISHED or FAILED, so the raw data is completely
                // written.
                if (objScanStatus.State == State.RUNNING || (objScanStatus.State == State.INITIALIZED))
                {
                    m_Reporter.Information("SCANSERVER is active. SCS will wait for SCANSERVER completion.");
                    do
                    {
                        Thread.Sleep(250);
						objScanStatus.CopyFrom(m_CBCtrl.GetStatus());
                    }
                    while(objScanStatus.State != State.FINISHED && objScanStatus.State != State.FAILED);
                    m_Reporter.Information("SCANSERVER has finished. Raw image data has been stored in dataconatiner.");
                }              
            }


            if (bAbortRequired)
            {
                // If Stop succeeds, the callback sees ABORTED at progress 0; otherwise it only
                // gets the could-not-stop description.
                if (m_CBRecoCtrl.Stop())
                {
                    objRecoStatus.State = State.ABORTED;
                    objRecoStatus.StateDescription = TAG_SCAN_STOPPED;
                    objRecoStatus.Progress = 0;
                }
                else
                {
                    objRecoStatus.StateDescription = TAG_SCAN_COULD_NOT_BE_STOPPED;
                }

                bAbortRequired = m_StatusCallback(objRecoStatus, ref m_Props);

                /* Finish/ Abort command of SESR stops and clears image stack (e.g. no accquire of 6 collected raw images)
                   For this reason we dont want thes system to call finish if image is pending to display.
                   To stop and drop a reconstruction this workaround is needed ATM*/
                m_Reporter.Information("wait for CBReco finish...");
                // Waits until reconstruction itself reports FINISHED or FAILED, then reports that
                // status to the callback.
                do
                {
                    Thread.Sleep(250);
                    objRecoStatus = m_CBRecoCtrl.GetStatus();
                }
                while (objRecoStatus.State != State.FINISHED && objRecoStatus.State != State.FAILED);
                bAbortRequired = m_StatusCallback(objRecoStatus, ref m_Props);
                m_Reporter.Information("CBReco has finished.");
                // Re-enables the reconstruction service after the Stop above.
                m_CBRecoCtrl.Run(); // allow new reconstruction
            }

            // Only a FAILED reconstruction changes the description; an aborted or finished run
            // falls through to the container check.
            if (objRecoStatus.State == State.FAILED)
            {
                // set final status
                objRecoStatus.StateDescription = TAG_SCAN_COMPLETED_WITH_FAILURE;

            }
            else if (m_Container != null)
            {
                if (bSaveDC)
                {
                    // set final status
                    objRecoStatus.StateDescription = TAG_SCAN_COMPLETED;
                    // Only here is the container moved out of SCANNING; the invalid branch leaves
                    // its state unchanged.
                    m_Container.SetState(DataContainer.CONTAINER_STATE.FINISHED);
                }
                else
                {
                    objRecoStatus.StateDescription = TAG_COMPLETED_DC_INVALID;
                }
            }
            m_Reporter.Information(objRecoStatus.StateDescription); // reports final status to exam

            // The final callback always reports FINISHED at 100 percent, whatever the outcome; its
            // return value is not read afterward.
            objRecoStatus.State = State.FINISHED;
            objRecoStatus.Progress = 100;
            bAbortRequired = m_StatusCallback(objRecoStatus, ref m_Props);
            m_passed = true;
            m_Reporter.Information("ExecuteCB finished.");

            Watchdog wd = Watchdog.getInstance();
            // Called after every run that reaches this point, including failed and aborted ones.
            wd.RestartReco();
        }


        /// <summary>
        /// Description for method passed
        /// </summary>
        /// <returns></returns>
        public override bool passed()
        {
            return m_passed;
        }

        /// <summary>
        /// Returns the sessionid attribute of the first NGIS_HEADER element as a UInt64. Invalid
        /// XML, an empty header, a missing attribute, a non-numeric value or an overflow is caught,
        /// logged as a warning, and gives 0.
        /// </summary>
        public ulong ReadSessionID(string strXMLCmdHeader)
        {
            ulong ulSCSSession = 0;
            try
            {
                XmlDocument wDoc = new XmlDocument();
                wDoc.XmlResolver = null;
                wDoc.LoadXml(strXMLCmdHeader);

                string NGSessionIDPath = "//NGIS_HEADER";
                XmlNode NGSessionIDNode = wDoc.SelectSingleNode(NGSessionIDPath);

                if (NGSessionIDNode != null)
                {
                    ulSCSSession = Convert.ToUInt64(NGSessionIDNode.Attributes.GetNamedItem("sessionid").Value);
                }
            }
            catch (Exception ex)
            {
                m_Reporter.Warning("Scancommand: could not read sessionid. " + ex.Message);
            }
            return (ulSCSSession);
        }

        /// <summary>
        /// Hashtable keys are unique, so each call sends at most one device command. Entries with
        /// other keys are discarded by the Clear at the end.
        /// </summary>
        private void ExecuteInterruptTask()
        {
            if (m_Props.Count == 0)
            {
                return;
            }
            foreach (DictionaryEntry def in m_Props)
            {
                if (def.Key.ToString().CompareTo("DEVICECMD") == 0)
                {
                    NG_CMD cmd = new NG_CMD();
                    INGCmd Ing = cmd;
                    Ing.strXMLBody = def.Value.ToString(); //-> set requested device cmd
                    Ing.strXMLHeader = m_strXMLCmdHeader;// -> pass them along unchanged
                    SendDeviceCommand(Ing);
                }
            }
            m_Props.Clear();
        }

        /// <summary>
        /// Sends the command to the scan server and checks the reply. On success it records the
        /// recordingmode attribute of /COMMAND/DEVICECMD/ChangeXrayParams. Exceptions are logged
        /// and not rethrown, so a failed send or parse leaves m_nLastRecordingMode unchanged.
        /// </summary>
        private void SendDeviceCommand(Evvovik.NGImagingServer.Services.Interfaces.INGCmd Cmd)
        {
            try
            {
                m_CBCtrl.HandleCmd(ref Cmd);
                XmlDocument wDoc = new XmlDocument();
                wDoc.XmlResolver = null;
                wDoc.LoadXml(Cmd.strXMLBody);

                string outvalue;

                XmlNode statusNode = wDoc.SelectSingleNode("/COMMAND/STATUS");
                if (statusNode != null)
                {
                    XmlNode statusAttributes = statusNode.Attributes.GetNamedItem("value");
                    if (statusAttributes != null)
                    {
                        outvalue = statusAttributes.Value;
                        if (outvalue.CompareTo("FAILED") == 0)
                        {
                            m_Reporter.Error("SCANSERVER returns failure during SendDeviceCmd: " + Cmd.strXMLBody);
                        }
                        else
                        {
                            // we can keep track of the actual used recordingmode, to ensure the reco can be stopped correctly
                            /*      store recordingmode   */
                            statusNode = wDoc.SelectSingleNode("/COMMAND/DEVICECMD/ChangeXrayParams");
                            if (statusNode != null)
                            {
                                statusAttributes = statusNode.Attributes.GetNamedItem("recordingmode");
                                m_nLastRecordingMode = Convert.ToInt32(statusAttributes.Value);
                                m_Reporter.Information("Changed device recordingmode to: " + m_nLastRecordingMode.ToString());
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                m_Reporter.Error("Exception while sending DeviceCmd. " + ex.Message);
            }
        }

        public enum RecoServerType : int
        {
            CBReco = 0,
            D3DReco = 1,
        }

        public enum ScanStage : int
        {
            INITIALIZE = 0,
            READY4XRAY = 1,
            XRAY = 2,
            RECONSTRUCTION = 3,
        }

        public enum ScanType : int
        {
            NORMAL = 0,
            RESCUE1 = 1,
            RESCUE2 = 2,
            SERVICE = 3,
        }

        /// <summary>
        /// Called with the current reconstruction status; returns true to request an abort. Props
        /// is passed by ref, so the callee can add entries or replace the dictionary.
        /// </summary>
        public delegate bool Status(IServiceStatus objScanStatus, ref IDictionary Props);

    }
}
