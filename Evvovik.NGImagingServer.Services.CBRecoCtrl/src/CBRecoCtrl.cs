/*
 * Controls a remote reconstruction server as a plugin service. HandleCmd parses each incoming XML
 * command and does one of three things: it forwards a CMD command to the server, it answers a
 * GETRECOSTATUS request with the server's status, or it starts a reconstruction run. A normal run
 * (OnExam) initializes and starts the server, then a FileSystemWatcher on the session's raw image
 * folder hands each new .img file to the server. A RESCUE2 run (OnBatchExam) instead starts a
 * worker thread that feeds numbered files already on disk. In both modes a thread timer polls the
 * server status, mirrors it into m_ServiceStatus and releases the server once the run ends. Init
 * must run first, because it obtains the reporter, reads configuration and creates the client; the
 * connection itself is made by the first command, and the session fields and counters are shared
 * by the command thread, timer callback, watcher events and batch worker.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Evvovik.NGImagingServer.Services.Interfaces;
using Evvovik.NGImagingServer.Services;

namespace Evvovik.NGImagingServer.Services
{
    /// <summary>
    /// Service registered under the address RECOSERVER. It fills and reads the fields it inherits
    /// from ServiceBase: m_ServiceStatus, m_strAddress, m_strDescription and m_Server.
    /// </summary>
    public class CBRecoCtrl : ServiceBase
    {
        // Members
        private Evvovik.NGImagingServer.Services.Interfaces.IReporter m_Reporter;
        /// <summary>
        /// Client for the reconstruction server, created in Init. All Connect, Status, Initialize,
        /// Start, Stop, Release, Command and NextImage calls go through it.
        /// </summary>
        private norvaLin.Services.Reconstruction.CBReco.ICBReco m_RecoClient;
        /// <summary>
        /// Set true only after ConnectRecoServer succeeds. It is cleared by DisconnectRecoServer,
        /// by a shutdown message in SendMsg and by CheckConnection when a status read throws;
        /// WaitForState stops waiting as soon as it sees false.
        /// </summary>
        private bool m_IsRecoClientConnected;
        /// <summary>
        /// Status polling timer for the current run. OnExam and OnBatchExam create it; each tick
        /// pauses it, and the callback disposes it and sets it to null when the run ends or fails.
        /// </summary>
        private System.Threading.Timer m_ProcessTimer;
        /// <summary>
        /// Session identifier that names the raw image folder, formed as container path plus id
        /// plus _raw, and the batch file names. HandleCmd reads it by XPath, and CreateFilewatcher
        /// reads it again from the command's first ScanData component.
        /// </summary>
        private string m_strSessionID;
        /// <summary>
        /// Number of raw images expected in a batch run, taken from the NGNOPARTIMG property. Zero
        /// means unknown, and OnBatchExam then replaces it with the count of .img files found in
        /// the session folder.
        /// </summary>
        private int m_nNumPartImg;
        private string m_strRawImgFullPath;
        /// <summary>
        /// Images handled in the current run. The watcher handler and batch worker increment it per
        /// file sent, and the watcher handler also increments it per file skipped while the service
        /// is not Active. In watcher mode it is also the index passed to TaskImage, and Stop uses
        /// it to judge whether transfers are still arriving.
        /// </summary>
        private int m_nImgRead;
        /// <summary>
        /// When this configured alias is non-empty, CreateFilewatcher replaces every occurrence of
        /// m_strRootPath in the container path with it before building the watched folder.
        /// </summary>
        private string m_strRootPathAlias;
        /// <summary>
        /// Configured root path substring that the alias replaces; it is used only when the alias
        /// setting is non-empty.
        /// </summary>
        private string m_strRootPath;
        /// <summary>
        /// Server host from configuration, passed unchanged to Connect on each connection attempt.
        /// </summary>
        private string m_strRecoIPAddress;
        /// <summary>
        /// Port stays a string and is parsed with Int32.Parse inside ConnectRecoServer, so a
        /// missing or non-numeric value makes connecting fail rather than Init.
        /// </summary>
        private string m_strRecoIPPort;
        /// <summary>
        /// Seconds handed to the client as ServerTimeout. It is 15 until Init reads CBRecoTimeout,
        /// where a missing key converts to 0 through Convert.ToInt32 of null.
        /// </summary>
        private int m_nRecoServerTimeout;
        /// <summary>
        /// Default number of seconds WaitForState waits for a state. It is 120 unless
        /// CBMaxStateChangeTimeout holds a non-zero integer.
        /// </summary>
        private int m_nMaxStateChangeTimeout;
        /// <summary>
        /// Single watcher reused for every normal run. CreateFilewatcher sets its path per session,
        /// and it raises events only while EnableRaisingEvents is true.
        /// </summary>
        private System.IO.FileSystemWatcher m_FileWatch;
        
        //Construction
        public CBRecoCtrl()
        {
            // The address is also used as the service status name.
            m_strAddress = "RECOSERVER";
            // The description starts as one line. ConnectRecoServer keeps only that first line and
            // appends the server version as a second line, so reconnecting never stacks version
            // lines.
            m_strDescription = "CB Reco Control (CBRecoCtrl.dll Version " + GetPluginVersion() + ")";
            m_ServiceStatus.Name = m_strAddress;
            m_nImgRead = 0;
            m_IsRecoClientConnected = false;
            m_nNumPartImg = 0;
            // These defaults hold until Init overwrites them from configuration. The state change
            // timeout stays at 120 whenever its setting is zero, missing or unparsable.
            m_nRecoServerTimeout = 15;
            m_nMaxStateChangeTimeout = 120;

            // The watcher is built once but stays disabled until CreateFilewatcher gives it a
            // folder. Only file-name changes of *.img files directly in that folder are reported,
            // so Created fires once per new image file there.
            m_FileWatch = new System.IO.FileSystemWatcher();
            m_FileWatch.EnableRaisingEvents = false;
            m_FileWatch.Filter = "*.img";
            m_FileWatch.IncludeSubdirectories = false;
            m_FileWatch.NotifyFilter = System.IO.NotifyFilters.FileName;
            // Created and Error events arrive on thread pool threads. They run concurrently with
            // the timer callback and with command handling.
            m_FileWatch.Created += new System.IO.FileSystemEventHandler(OnImgFileCreated);
            m_FileWatch.Error += new System.IO.ErrorEventHandler(OnFileError);
        }

        //Override the base methods
        public override void HandleCmd(ref INGCmd Cmd)
        {
            // Get Cmd
            string strCmd = Cmd.strXMLBody;
            // Normal exam is the default. Only an EXAM/@value that equals RESCUE2 after ToUpper
            // selects batch reconstruction.
            string strSubCmd = "normal";

            // Init status
            m_ServiceStatus.Clear();

            // Check if connection to RecoServer has been established
            if (m_IsRecoClientConnected == false)
            {
                // The first command connects. Later commands probe the existing connection with a
                // status read, and CheckConnection reconnects once if that read throws.
                if (ConnectRecoServer() == false)
                {
                    // On a failed connect, the failure status is merged into the command text
                    // through UpdateStatus with the COMMAND tag, and the result replaces the
                    // command body returned to the caller.
                    m_ServiceStatus.StateDescription = "Cannot connect CBReco";
                    m_Reporter.Error(m_ServiceStatus.GetString());
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.UpdateStatus(ref strCmd, "COMMAND");
                    Cmd.strXMLBody = strCmd;
                    return;
                }
            }
            else
            {
                if (!CheckConnection())
                {
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.StateDescription = "No connection to CBReco established";
                    m_ServiceStatus.UpdateStatus(ref strCmd, "COMMAND");
                    Cmd.strXMLBody = strCmd;
                    return;
                }
            }
            
            strCmd = Cmd.strXMLBody;


            // Get command from xml string
            try
            {
                // The command is parsed once and checked in a fixed order. A CMD element is passed
                // through to the server, then a GETRECOSTATUS element returns the status, and only
                // otherwise is the command handled as an exam request.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.LoadXml(strCmd);
                System.Xml.XmlNode node = doc.SelectSingleNode("/COMMAND/CMD");
                if (node != null)
                {
                    Cmd.strXMLBody = OnCmd(Cmd.strXMLBody);
                    return;
                }

                // Check for GetRecoStatus
                node = doc.SelectSingleNode("/COMMAND/GETRECOSTATUS");
                if (node != null)
                {
                    Cmd.strXMLBody = OnStatus(Cmd.strXMLBody);
                    return;
                }


                // Session fields are cleared before parsing so nothing carries over from a
                // previous exam. If a lookup below throws, the values read so far are kept and the
                // rest stay empty or zero.
                m_strSessionID = "";
                m_nNumPartImg = 0;
                m_strRawImgFullPath = "";

                // The EXAM value attribute picks the run type. If the attribute is absent, att is
                // null and the access throws, which lands in the catch and leaves the normal run
                // selected.
                node = doc.SelectSingleNode("/COMMAND/EXAM");
                if (node != null)
                {
                    System.Xml.XmlNode att = node.Attributes.GetNamedItem("value");
                    strSubCmd = att.Value;
                }

                node = doc.SelectSingleNode("/COMMAND/DATACONTAINER");
                if (node != null)
                {
                    System.Xml.XmlNode att = node.Attributes.GetNamedItem("fullpath");
                    m_strRawImgFullPath = att.Value;
                }

                // Get NGSESSIONID
                string strName = "NGSESSIONID";
                // Only a PROPERTY under the ScanData component of the Scan composite matches. The
                // property name is inserted inside the quoted XPath predicate.
                node = doc.SelectSingleNode("/COMMAND/EXAM/OBJECTS/TAKE/VIEW/COMPOSITES/COMPOSITE[@name='Scan']/COMPONENTS/COMPONENT[@name='ScanData']/PROPERTIES/PROPERTY[@name='" + strName + "']");
                if (node != null)
                {
                    System.Xml.XmlNode att = node.Attributes.GetNamedItem("value");
                    m_strSessionID = att.Value;
                }

                // Get NGNOPARTIMG
                string strValue = "";
                strName = "NGNOPARTIMG";
                // The count must be a decimal integer. Text such as "abc" makes Convert.ToInt32
                // throw, leaving m_nNumPartImg at 0, which OnBatchExam treats as unknown and
                // replaces by counting files.
                node = doc.SelectSingleNode("/COMMAND/EXAM/OBJECTS/TAKE/VIEW/COMPOSITES/COMPOSITE[@name='Scan']/COMPONENTS/COMPONENT[@name='ScanData']/PROPERTIES/PROPERTY[@name='" + strName + "']");
                if (node != null)
                {
                    System.Xml.XmlNode att = node.Attributes.GetNamedItem("value");
                    strValue = att.Value;
                    m_nNumPartImg = System.Convert.ToInt32(strValue);
                }
            }
            catch
            {   // fail -> execute normal reconstruction
            }

            // Process request
            strSubCmd = strSubCmd.ToUpper();
            // RESCUE2 selects batch reconstruction of files already on disk. Anything else,
            // including the "NORMAL" default, starts a live run fed by the file watcher.
            if (strSubCmd.CompareTo("RESCUE2") == 0)
            {
                Cmd.strXMLBody = OnBatchExam(strCmd);
            }
            else
            {
                Cmd.strXMLBody = OnExam(strCmd);
            }
        }

        /// <summary>
        /// Deserializes a ServiceMsg from XML and reacts only to a shutdown event. It clears the
        /// connection flag without calling Disconnect, so the next command reconnects through
        /// ConnectRecoServer and a running WaitForState loop ends at its next check.
        /// </summary>
        public override void SendMsg(string strMsg)
        {
            System.Xml.Serialization.XmlSerializer serializer =
                new System.Xml.Serialization.XmlSerializer(typeof(ServiceMsg));

            System.IO.StringReader reader = new System.IO.StringReader(strMsg);
            ServiceMsg msg = (ServiceMsg) serializer.Deserialize(reader);
            ServiceMsg.Event evt = msg.nEvent;
            if (evt != ServiceMsg.Event.cShutdown)
            {
                return;
            }

            // Set connection flag
            m_IsRecoClientConnected = false;
        }

        /// <summary>
        /// Marks the service Active without contacting the server. OnCmd and OnStatus talk to the
        /// server only in the Active or Service state.
        /// </summary>
        public override bool Run()
        {
            //Set state OK
            m_ServiceStatus.State = State.Active;
            return true;
        }

        /// <summary>
        /// Stops a running reconstruction. It refuses when CanStop says the run has ended or
        /// errored, lets watcher deliveries settle, sends Stop, waits for the stopped state and
        /// only then disables the watcher. Any refusal, timeout or exception returns false and
        /// leaves the watcher enabled.
        /// </summary>
        public override bool Stop()
        {
            try
            {
                // Is stop allowed?
                if (CanStop() == false)
                {
                    return false;
                }

                m_Reporter.Information("Sending Stop request to RecoServer...");
                // Waiting only makes sense when images have already arrived.
                // WaitForFileWatcherIdle returns once m_nImgRead has not grown for more than two
                // seconds.
                if (m_nImgRead > 0)
                {
                    WaitForFileWatcherIdle();
                }
                m_RecoClient.Stop();
                // With IgnoreErrorState false, an error in the status makes the wait fail at once,
                // so a server that faults while stopping makes Stop return false. Reaching
                // Released instead of Stopped still counts as success.
                if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cStopped, false) == false)
                {
                    m_Reporter.Error("Could not stop Recoserver");
                    return false;
                }

            }
            catch (Exception ex)
            {
                m_Reporter.Error("Could not stop RecoServer. " + ex.ToString());
                return false;
            }

            // The watcher is disabled only after the stop is confirmed, so images written while
            // the server was stopping are still forwarded.
            DeleteFileWatcher();

            return true;
        }

        /// <summary>
        /// Prepares the service once. It obtains the reporter, reads connection settings and
        /// timeouts from appSettings and creates the client, but does not connect.
        /// </summary>
        public override bool Init()
        {
            bool retVal = true;

            // init only once
            if (m_ServiceStatus.State > 0)
            {
                return true;
            }

            // Init status
            try
            {
                // A reporter failure sets State.Failed and returns immediately, because every
                // later error path logs through m_Reporter.
                m_Reporter = m_Server.GetReporter();
            }
            catch
            {
                m_ServiceStatus.State = State.Failed;
                return false;
            }

            // Overread default locations from configuration file
            try
            {
                // AppSettings.Get returns null for a missing key. Only a non-numeric CBRecoTimeout
                // throws here, failing Init without changing State; a missing address, port or
                // alias surfaces later.
                m_strRootPathAlias = System.Configuration.ConfigurationSettings.AppSettings.Get("DataContainersRootPathAlias");
                m_strRootPath = System.Configuration.ConfigurationSettings.AppSettings.Get("DataContainersRootPath");
                m_strRecoIPAddress = System.Configuration.ConfigurationSettings.AppSettings.Get("CBRecoIPAddress");
                m_strRecoIPPort = System.Configuration.ConfigurationSettings.AppSettings.Get("CBRecoIPPort");
                m_nRecoServerTimeout = System.Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings.Get("CBRecoTimeout"));
            }
            catch (Exception ex)
            {
                m_ServiceStatus.Error.Message = "Invalid configuration: " + ex.Message;
                m_ServiceStatus.Error.HResult = (int)NGExitCode.eCmdObjectInitializationFailed;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }

            // MaximumStateChangeTimeout
            try
            {
                // A setting of 300 gives 300 seconds per state change. A value of 0, a missing key
                // (converted to 0) or text such as "abc" all give 120.
                m_nMaxStateChangeTimeout = System.Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings.Get("CBMaxStateChangeTimeout"));
                if( m_nMaxStateChangeTimeout == 0 )
                {
                    m_nMaxStateChangeTimeout = 120;
                }
            }
            catch
            {
                m_nMaxStateChangeTimeout = 120;
            }

            // create CBReco interface
            try
            {
                // Only the client object is created and given its timeout here; Connect is issued
                // by the first command through ConnectRecoServer.
                m_RecoClient = new norvaLin.Services.Reconstruction.CBReco.CBReco();
                m_RecoClient.ServerTimeout = m_nRecoServerTimeout;
            }
            catch (Exception ex)
            {
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_ServiceStatus.State = State.Failed;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }

            // everything initialized
            m_ServiceStatus.State = State.Initialized;
            return retVal;
        }

        public override bool Exit()
        {
            // Disconnect
            if (m_ServiceStatus.State != State.Idle)
            {
                // Disconnects only when the state is not Idle. Setting Idle afterwards makes a
                // second Exit skip the disconnect.
                DisconnectRecoServer();
                m_ServiceStatus.State = State.Idle;
            }

            // The null check makes repeated Exit calls safe. After the first call the watcher is
            // disabled, disposed and cleared.
            if (m_FileWatch != null)
            {
                DeleteFileWatcher();
                m_FileWatch.Dispose();
                m_FileWatch = null;
            }

            return true;
        }

        //
        // Private methods
        //

        // Connect to norvaLin Reco Server
        protected bool ConnectRecoServer()
        {
            // An already connected client is returned as connected without calling Connect again.
            if (m_IsRecoClientConnected == true)
            {
                return true;
            }

            string strRecoVersion;

            string strRecoStatus;
            System.Xml.Serialization.XmlSerializer recoStatusSerializer;
            System.IO.StringReader recoStatusReader;
            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
            System.Collections.Hashtable recoInfoTable;

            try
            {
                m_Reporter.Information("Connecting Recoserver " + m_strRecoIPAddress + ":" + m_strRecoIPPort);
                // Int32.Parse throws for a missing or non-numeric port. The catch turns that into
                // a failed connection with an error status.
                m_RecoClient.Connect(m_strRecoIPAddress, System.Int32.Parse(m_strRecoIPPort));

                // Reading and deserializing the status makes a server that accepts Connect but
                // cannot report a valid status count as a failed connection.
                strRecoStatus = m_RecoClient.Status;
                recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                // The server's Information text is converted to a table, and its Version entry is
                // formatted into the log and the description. A missing entry formats as "version:
                // " with nothing after it.
                recoInfoTable = norvaLin.Services.Reconstruction.CBReco.CBRecoCommand.GetInfoTable(m_RecoClient.Information);
                strRecoVersion = String.Format("version: {0}", recoInfoTable["Version"]);
            }
            catch (Exception ex)
            {
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }

            // The flag is set only after Connect, the status read and the information read have
            // all succeeded.
            m_IsRecoClientConnected = true;
            m_Reporter.Information("Connected to CBRecoServer " + strRecoVersion);

            System.Text.StringBuilder infostring = new System.Text.StringBuilder();
            // Only the first line: a reconnect replaces the server's version line.
            infostring.AppendLine(m_strDescription.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0]);
            infostring.Append("CBRecoServer " + strRecoVersion);
            m_strDescription = infostring.ToString();

            return true;
        }

        // Disconnect from CB Reco server
        protected bool DisconnectRecoServer()
        {
            // Returns true in every case. A disconnect exception is only logged and recorded in
            // the error status, and the flag is still cleared so the next command reconnects.
            if (m_IsRecoClientConnected == false)
            {
                return true;
            }
            if (m_RecoClient != null)
            {
                try
                {
                    m_RecoClient.Disconnect();
                }
                catch (Exception ex)
                {
                    m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                    m_ServiceStatus.Error.HResult = 0xF000;
                    m_Reporter.Error(m_ServiceStatus.Error.Message);
                }
            }
            m_IsRecoClientConnected = false;
            return true;

        }

        // Check if connection to CB Reco server has been established
        //
        // Connection might be lost due to releasing Recoserver or crashing Recoserver.
        // Try to acquire CBReco status to verify whether connection is established
        // otherwise recreate connection 
        protected bool CheckConnection()
        {
            // A status read is the probe. On failure the flag must be cleared first, because
            // ConnectRecoServer returns immediately while it is true. A null client counts as
            // connected.
            if (m_RecoClient != null)
            {
                try
                {
                    string strRecoStatus = m_RecoClient.Status;
                }
                catch
                {
                    m_IsRecoClientConnected = false;
                    return ConnectRecoServer();
                }
            }
            return true;
        }


        /// <summary>
        /// Answers GETRECOSTATUS with the service status as XML, tagged OK, with the server's raw
        /// status XML in Substatus. Outside the Active and Service states the server is not queried
        /// and Substatus stays empty. A status exception returns the same XML tagged FAILED.
        /// </summary>
        protected string OnStatus(string strCmdContent)
        {
            string strResult = strCmdContent;

            // Clear status
            m_ServiceStatus.Substatus = "";

            // We only connect to Recoserver in Idle or Active state
            if (m_ServiceStatus.State == State.Active || m_ServiceStatus.State == State.Service)
            {
                if (m_RecoClient != null)
                {
                    try
                    {
                        m_ServiceStatus.Substatus = m_RecoClient.Status;
                    }
                    catch (Exception ex)
                    {
                        m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                        m_ServiceStatus.Error.HResult = 0xF000;
                        m_Reporter.Error(m_ServiceStatus.Error.Message);
                        strResult = m_ServiceStatus.GetXmlString("FAILED");
                        return strResult;
                    }
                }
            }

            strResult = m_ServiceStatus.GetXmlString("OK");
            return strResult;
        }

        /// <summary>
        /// Passes the command XML to the server verbatim and returns the server's reply. Outside
        /// the Active and Service states, or with no client, the input is returned unchanged. An
        /// exception turns the reply into status XML tagged FAILED.
        /// </summary>
        protected string OnCmd(string strCmdContent)
        {
            string strResult = strCmdContent;

            // Clear status
            m_ServiceStatus.Substatus = "";

            // We only connect to Recoserver in Idle or Active state
            if (m_ServiceStatus.State == State.Active || m_ServiceStatus.State == State.Service)
            {
                if (m_RecoClient != null)
                {
                    try
                    {
                        strResult = m_RecoClient.Command(strCmdContent);
                    }
                    catch (Exception ex)
                    {
                        m_ServiceStatus.Error.Message = "CBReco exception during Command(). Details: " + ex.Message;
                        m_ServiceStatus.Error.HResult = 0xF000;
                        m_Reporter.Error(m_ServiceStatus.Error.Message);
                        strResult = m_ServiceStatus.GetXmlString("FAILED");
                        return strResult;
                    }
                }
            }
            return strResult;
        }

        /// <summary>
        /// Runs a live reconstruction in a fixed order. The server is brought to Idle or Released,
        /// the watcher is created, then Initialize, wait for Ready, Start, wait for Running, and
        /// finally a one-second status timer starts. The images arrive later through
        /// OnImgFileCreated.
        /// </summary>
        protected string OnExam(string strCmdContent)
        {
            string strResult = strCmdContent;
            string strRecoStatus = "";
            string strError = "";

            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
            System.Xml.Serialization.XmlSerializer recoStatusSerializer;
            System.IO.StringReader recoStatusReader;

            // Check if CBRecoCtrl is in idle state
            // This might b due some detereiorated status -> try to release this status
            try
            {
                // The current status is read first to decide whether the server can accept a new
                // task. Any exception in this block fails the request before the watcher exists.
                strRecoStatus = m_RecoClient.Status;
                recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                // Check for critrical state 
                if(CheckRecoStatus( strRecoStatus ) == false ) 
                {
                    // An error in the status is cleared by releasing the server and waiting for
                    // Released while ignoring errors. The request still fails and must be sent
                    // again.
                    m_RecoClient.Release();
                    WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                    m_ServiceStatus.StateDescription = "Invalid CBReco state";
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                    return strResult;
                }

                // CBReco has completed reconstruction and has still to be released
                if (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cCompleted)
                {
                    // Release
                    m_RecoClient.Release();

                    // Wait for state relased with timeout
                    if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, false) == false)
                    {
                        m_Reporter.Warning("CBRecoCtrl: Could not reinitialize CBReco.");
                    }
                    else
                    {
                        // After a successful release, the status is re-read so the check below
                        // sees the new state. If the release timed out, the old Completed status
                        // remains and the request is refused as busy.
                        strRecoStatus = m_RecoClient.Status;
                        recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                        recoStatusReader = new System.IO.StringReader(strRecoStatus);
                        recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                        recoStatusReader.Close();

                        m_Reporter.Information("CBRecoCtrl: CBReco reinitialized successfully.");
                    }
                }
                // CBReco hangs around in other process -> we can not handle such cases
                if ((recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cIdle) &&
                    (recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased))
                {
                    // Reached for any state other than Idle or Released, such as Running or Ready
                    // from another run. The request fails with the single-task message and HResult
                    // 0x110.
                    m_Reporter.Information("RecoStatus: " + recoStatus.State.ToString());

                    strError = "CBRecoCtrl service can only handle one active  reconstruction task. Please send request later again.";
                    m_Reporter.Warning("CBRecoCtrl: Service can only handle one active  reconstruction task");
                    m_ServiceStatus.Error.Message = strError;
                    m_ServiceStatus.Error.HResult = 0x00000110;
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.StateDescription = strError;
                    m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                    return strResult;
                }
            }
            catch (Exception ex)
            {
                m_ServiceStatus.StateDescription = "Failure during Reco initialization";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Switch into Active state so reconstruction has exclusive access to service
            m_ServiceStatus.State = State.Active;

            // Create filewatcher for this session
            if (CreateFilewatcher(strCmdContent) == false)
            {
                // Before this point the service was set Active and CreateFilewatcher took the
                // session id and folder from the command itself. A failure leaves the server
                // untouched.
                m_ServiceStatus.StateDescription = "Cannot create image file observer";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }
            // The counter starts the new run at zero. In watcher mode TaskImage receives it as the
            // image index, so the first image sent has index 0.
            m_nImgRead = 0;

            // Initialize Reconstruction
            try
            {
                // Initialize receives the whole command XML. The status string it returns is
                // checked for an embedded error before waiting for Ready.
                strRecoStatus = m_RecoClient.Initialize(strCmdContent);
            }
            catch (Exception ex)
            {
                m_ServiceStatus.StateDescription = "Failure during Reco initialization";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Every failure from here on releases the server and waits for Released, ignoring
            // errors, before returning a FAILED status merged into the command.
            if (CheckRecoStatus(strRecoStatus) == false)
            {
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Invalid CBReco state";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Wait until CBReco is ready
            if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReady, false) == false)
            {
                // Reached when Ready was not seen within m_nMaxStateChangeTimeout seconds or an
                // error status appeared. A server that reports Released while waiting counts as
                // reached and does not come here.
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_Reporter.Error("Could not initialize Recoserver");
                m_ServiceStatus.StateDescription = "Could not initialize Recoserver";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Start Reconstruction
            strRecoStatus = m_RecoClient.Start();

            //evaluate result
            if (CheckRecoStatus(strRecoStatus) == false)
            {
                // Start returns a status string that is checked exactly like Initialize's.
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Invalid CBReco state";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }


            // Wait until CBReco is running
            if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cRunning, false) == false)
            {
                // Running was not reached in time or the status showed an error. The server is
                // released so the next exam finds it Idle or Released.
                m_Reporter.Error("Could not start Recoserver");
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Could not start Recoserver";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Start status reading watchdog
            System.Threading.TimerCallback TimerCB = new System.Threading.TimerCallback(OnRecoTimedEvent);
            // The first tick comes after one second, then every second. Each tick pauses the timer
            // and re-arms it only while the run continues.
            m_ProcessTimer = new System.Threading.Timer(TimerCB, this, 1000, 1000);

            m_Reporter.Information("-------------------------");
            m_Reporter.Information("System ready for scan...");
            m_Reporter.Information("-------------------------");

            return strResult;
        }

        /// <summary>
        /// Timer tick. It reads the server status, copies its description, progress and raw XML
        /// into m_ServiceStatus, and ends polling on an exception, an error, completion or release.
        /// It is static and reaches the instance through the state object given when the timer was
        /// created.
        /// </summary>
        private static void OnRecoTimedEvent(Object state)
        {
            //Cast the state object
            CBRecoCtrl CBRECO;
            // The timer is always created with this as its state, so null only guards a direct
            // call.
            if (state != null)
            {
                CBRECO = (CBRecoCtrl)state;
            }
            else
            {
                return;
            }

            // Read Reco status
            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
            try
            {
                // Disable timer
                if (CBRECO.m_ProcessTimer != null)
                {
                    // Pausing first keeps ticks from overlapping while a slow status call or a
                    // release wait runs inside this callback.
                    CBRECO.m_ProcessTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }

                // A full deserialization each tick; bad XML or a lost connection throws into the
                // catch below.
                string strRecoStatus = CBRECO.m_RecoClient.Status;
                System.Xml.Serialization.XmlSerializer recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                System.IO.StringReader recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                // Set status of CBReco service
                CBRECO.m_ServiceStatus.StateDescription = recoStatus.ProgressDescription;
                if (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cStopped)
                {
                    // A stopped server replaces the progress text with the fixed marker
                    // RECO_STOPPED. Polling continues until Completed or Released is seen.
                    CBRECO.m_ServiceStatus.StateDescription = "RECO_STOPPED";
                }
                // Progress and the raw status XML are copied every tick, so OnStatus reports the
                // latest values even between state changes.
                CBRECO.m_ServiceStatus.Progress = (recoStatus.Progress);
                CBRECO.m_ServiceStatus.Substatus = recoStatus.GetXmlString();
            }
            catch (Exception ex)
            {
                // The message, any inner message and the source are collected for the log and the
                // error status.
                System.Text.StringBuilder strErr = new System.Text.StringBuilder();
                strErr.AppendLine("CBRecoCtrl:OnRecoTimedEvent:");
                strErr.AppendLine(ex.Message);
                Exception innerEx = ex.InnerException;
                if (innerEx != null)
                {
                    strErr.AppendLine(innerEx.Message);
                }
                strErr.AppendLine(ex.Source);

                // Any polling exception fails the service and disposes the timer for good. Polling
                // resumes only when the next exam creates a new timer.
                CBRECO.m_ServiceStatus.State = State.Failed;
                CBRECO.m_ServiceStatus.Error.HResult = 0xF000;
                CBRECO.m_ServiceStatus.Error.Message = "CBReco exception. Details: " + strErr.ToString();

                CBRECO.m_Reporter.Error(strErr.ToString());
                CBRECO.m_Reporter.Information("Stopping...");

                if (CBRECO.m_ProcessTimer != null)
                {
                    CBRECO.m_ProcessTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                    CBRECO.m_ProcessTimer.Dispose();
                    CBRECO.m_ProcessTimer = null;
                }

                CBRECO.m_Reporter.Information("...stopped.");

                return;
            }

            // Evaluate error
            if (recoStatus.Error != null)
            {
                // An error inside the status fails the service and disposes the timer. The method
                // goes on to the state checks below, but with the timer gone no further tick is
                // scheduled.
                if (CBRECO.m_ProcessTimer != null)
                {
                    CBRECO.m_ProcessTimer.Dispose();
                    CBRECO.m_ProcessTimer = null;
                }
                System.Text.StringBuilder errinf = new System.Text.StringBuilder();
                errinf.AppendLine("Error inside CBRecoCtrl");
                errinf.AppendLine("Process error: " + recoStatus.Error.Message);
                errinf.AppendLine("Source: " + recoStatus.Error.Source);
                errinf.AppendLine("Stack: " + recoStatus.Error.StackTrace);
                CBRECO.m_Reporter.Error(errinf.ToString());

                // The server's own error message and code become the service error, replacing
                // anything recorded earlier.
                CBRECO.m_ServiceStatus.State = State.Failed;
                CBRECO.m_ServiceStatus.Error.Message = recoStatus.Error.Message;
                CBRECO.m_ServiceStatus.Error.HResult = recoStatus.Error.ErrorCode;
                try
                {
                    // Release
                    CBRECO.m_RecoClient.Release();
                    // Wait for state relased with timeout
                    CBRECO.WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                }
                catch (Exception ex)
                {
                    // If the release attempt throws, the state falls back to Service instead of
                    // staying Failed.
                    CBRECO.m_ServiceStatus.State = State.Service;
                    CBRECO.m_Reporter.Error(ex.Message);
                }
            }

            // Evaluate reconstruction state to decide incase of stopping
            if (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cStopped)
            {
                // Only logged here; a Stopped state without Completed or Released keeps polling.
                CBRECO.m_Reporter.Information("CBReco stopped.");
            }
            // Completed or Released ends the run. The server is released with errors ignored, and
            // the service returns to Service, a state in which OnCmd and OnStatus still reach the
            // server.
            if ((recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cCompleted) ||
                        (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased))
            {
                if (CBRECO.m_ProcessTimer != null)
                {
                    CBRECO.m_ProcessTimer.Dispose();
                    CBRECO.m_ProcessTimer = null;
                }

                // Logged once, because the timer is disposed just before and no further tick
                // follows.
                CBRECO.m_Reporter.Information("Recoserver has finished");

                try
                {
                    // Release
                    CBRECO.m_RecoClient.Release();
                    // Wait for state relased with timeout
                    CBRECO.WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                }
                catch (Exception ex)
                {
                    CBRECO.m_Reporter.Error(ex.Message);
                }
                // Set even if the release threw, so the next exam's own checks decide whether the
                // server is usable.
                CBRECO.m_ServiceStatus.State = State.Service;
                return;
            }

            // enable timer
            if (CBRECO.m_ProcessTimer != null)
            {
                // Re-arms only when no branch above has disposed the timer.
                CBRECO.m_ProcessTimer.Change(1000, 1000);
            }
        }

        //
        // Waits for state with default timeout
        //
        protected bool WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState WaitForThisState, bool IgnoreErrorState)
        {
            // Uses the configured m_nMaxStateChangeTimeout, 120 seconds unless configured
            // otherwise.
            return WaitForState(WaitForThisState, IgnoreErrorState, m_nMaxStateChangeTimeout );
        }

        //
        // Waits for state with timeout
        //
        protected bool WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState WaitForThisState, bool IgnoreErrorState, int nTimeout)
        {
            // Polls the server status every 100 ms until it equals the target state or Released.
            // Waiting also ends when the timeout elapses, the client is null or disconnected, or a
            // call throws. True is returned only for the target or Released, and Released also
            // sets the service to Service.
            DateTime time1 = DateTime.Now;
            // nTimeout is in whole seconds; 120 gives a two-minute span measured from entry.
            TimeSpan timeout = new TimeSpan(0, 0, 0, nTimeout); // time span until state is expected

            string strRecoStatus;
            bool bQuit = false;
            bool bSuccess = false;

            // The log line shows the target state and the allowed seconds, making timeouts
            // traceable.
            m_Reporter.Information("Wait for Recoserver state: " + WaitForThisState.ToString() + " [" + nTimeout.ToString() + " s]");

            System.Xml.Serialization.XmlSerializer recoStatusSerializer;
            System.IO.StringReader recoStatusReader;
            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
            TimeSpan duration;

            do
            {
                // A null client ends the wait with false without touching the error status.
                if (m_RecoClient == null)
                {
                    bQuit = true;
                    break;
                }
                // Check if connection to Recoserver has been established
                if (m_IsRecoClientConnected == false)
                {
                    // The flag is cleared by SendMsg on shutdown or by CheckConnection, so a
                    // server shutdown aborts any wait in progress.
                    m_Reporter.Information("Recoclient has disconnected. Abort waiting for state " + WaitForThisState.ToString());

                    bQuit = true;
                    break;
                }

                try
                {
                    strRecoStatus = m_RecoClient.Status;
                    // With IgnoreErrorState false, an error status ends the wait at once with
                    // false. With true, CheckRecoStatus still logs the error and sets Failed, but
                    // polling continues until Released.
                    if (CheckRecoStatus(strRecoStatus) == false)
                    {
                        if (IgnoreErrorState == false)
                        {
                            return false;
                        }
                    }
                    recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                    recoStatusReader = new System.IO.StringReader(strRecoStatus);
                    recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                    recoStatusReader.Close();

                    // The target state wins even if it is Released itself, so waiting for Released
                    // reports the target message.
                    if (recoStatus.State == WaitForThisState)
                    {
                        m_Reporter.Information("State " + WaitForThisState.ToString() + " reached.");
                        bSuccess = true;
                        bQuit = true;
                    }
                    else if (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased)
                    {
                        // Just in case we miss "Releasing" state
                        m_Reporter.Information("State released reached while waiting for " + WaitForThisState.ToString());
                        // Released is accepted as an end point because a fast server may pass
                        // through Releasing before a poll sees it. The service is put back into
                        // Service state.
                        bSuccess = true;
                        bQuit = true;
                        m_ServiceStatus.State = State.Service;
                    }
                    else
                    {
                        // Sleep a little bit and check again
                        System.Threading.Thread.Sleep(100);
                    }


                    //
                    // Check for timeout
                    //
                    duration = DateTime.Now.Subtract(time1);
                    // Elapsed time is checked after every poll. Once it exceeds the span, the loop
                    // ends with the current bSuccess and an eTimeout error status is recorded.
                    if (duration.CompareTo(timeout) > 0)
                    {
                        // +++++ timeout
                        m_Reporter.Error("Timeout!");
                        m_ServiceStatus.Error.Message = "Timeout. CBReco did not reach state: " + WaitForThisState.ToString();
                        m_ServiceStatus.Error.HResult = (int)NGExitCode.eTimeout;
                        bQuit = true;
                    }
                }
                catch (Exception ex)
                {
                    // +++++ abort
                    bQuit = true;
                    // Exceptions end the wait with false and store message, source and stack in
                    // the error status with HResult 0xFFFF.
                    m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                    m_ServiceStatus.Error.HResult = 0xFFFF;
                    m_ServiceStatus.Error.Source = ex.Source;
                    m_ServiceStatus.Error.StackTrace = ex.StackTrace;

                    m_Reporter.Error("Recoserver exception:\r\n" + ex.Message);
                }
            }
            while (bQuit == false);

            return bSuccess;
        }

        //
        // Check ReconstructionStatus and evalute errors
        //
        protected bool CheckRecoStatus(string strStatus)
        {
            // Returns false only when the deserialized status carries an Error. The error is
            // logged, State.Failed is set, and the error's message, code, source, stack and time
            // are copied into the service status. Deserialization exceptions are not caught and
            // reach the caller.
            bool bRecoStatusOk = true;

            System.Xml.Serialization.XmlSerializer recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
            System.IO.StringReader recoStatusReader = new System.IO.StringReader(strStatus);
            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
            recoStatusReader.Close();

            // Strange things happend
            if (recoStatus.Error != null)
            {
                // Only the presence of an Error object matters. The task state itself is not
                // inspected, so a Stopped or Completed status without an error passes.
                bRecoStatusOk = false;
                System.Text.StringBuilder errinf = new System.Text.StringBuilder();
                errinf.AppendLine("Error inside CBRecoCtrl");
                errinf.AppendLine("CBReco error: " + recoStatus.Error.ErrorCode.ToString() + " : " + recoStatus.Error.Message);
                errinf.AppendLine("Source: " + recoStatus.Error.Source);
                errinf.AppendLine("Stack: " + recoStatus.Error.StackTrace);
                m_Reporter.Error(errinf.ToString());

                m_ServiceStatus.State = State.Failed;
                m_ServiceStatus.StateDescription = recoStatus.Error.Message;
                m_ServiceStatus.Error.Message = recoStatus.Error.Message;
                m_ServiceStatus.Error.HResult = recoStatus.Error.ErrorCode;
                m_ServiceStatus.Error.Source = recoStatus.Error.Source;
                m_ServiceStatus.Error.StackTrace = recoStatus.Error.StackTrace;
                m_ServiceStatus.Error.Time = recoStatus.Error.TimeStamp;
            }
            return bRecoStatusOk;
        }

        // 
        // Check if CBReco server is idle
        //
        public bool IsIdle()
        {
            // True only when the status has no error and the state is Idle or Released. Any
            // exception, including one from a null client, yields false. An error status also sets
            // the service to Failed through CheckRecoStatus.
            string strRecoStatus = "";
            try
            {
                strRecoStatus = m_RecoClient.Status;

                norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
                System.Xml.Serialization.XmlSerializer recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                System.IO.StringReader recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                if (CheckRecoStatus(strRecoStatus) == false)
                {
                    return false;
                }

                // Example: Ready returns false, as does Running, while Idle or Released returns
                // true.
                if ((recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cIdle) &&
                    (recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        // 
        // Check if CBReco server is released
        //
        public bool IsReleased()
        {
            // True only for an error-free status whose state is exactly Released. Idle returns
            // false here, unlike IsIdle, and exceptions also yield false.
            string strRecoStatus = "";
            try
            {
                strRecoStatus = m_RecoClient.Status;

                norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
                System.Xml.Serialization.XmlSerializer recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                System.IO.StringReader recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                if (CheckRecoStatus(strRecoStatus) == false)
                {
                    return false;
                }

                if (recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        //
        // Check if RecoServer can be stopped
        //
        private bool CanStop()
        {
            // Stop is refused for an error status and for Released, Releasing, Completed or
            // Stopped, since the run has ended or is already ending. Other states, such as Ready
            // or Running, allow it, and a status exception refuses it.
            string strRecoStatus = "";
            try
            {
                strRecoStatus = m_RecoClient.Status;

                norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
                System.Xml.Serialization.XmlSerializer recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                System.IO.StringReader recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                //Check for Critical state
                if(CheckRecoStatus( strRecoStatus ) == false)
                {
                    m_Reporter.Information( "Stop request will be ignored due to reco error state." );
                    return false;
                }

                // Refusal is only logged as information; Stop then returns false without
                // contacting the server.
                if ((recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased) ||
                    (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cReleasing) ||
                    (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cCompleted) ||
                    (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cStopped))
                {
                    m_Reporter.Information("Stop request will be ignored due to reco state: " + recoStatus.State.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_Reporter.Error("Exception during Stop: " +  ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs a reconstruction over raw images already on disk. It performs the same
        /// Idle/Released checks as OnExam, validates the image count, session id and container path
        /// that HandleCmd parsed, and runs Initialize, wait for Ready, Start, wait for Running. It
        /// then starts a 500 ms status timer and a worker thread that feeds the files; no watcher
        /// is used.
        /// </summary>
        protected string OnBatchExam(string strCmdContent)
        {
            string strResult = strCmdContent;
            string strRecoStatus = "";
            string strError = "";

            norvaLin.Services.Reconstruction.CBReco.ITaskStatus recoStatus;
            System.Xml.Serialization.XmlSerializer recoStatusSerializer;
            System.IO.StringReader recoStatusReader;

            // Check if CBRecoCtrl is in idle state
            // This might b due some detereiorated status -> try to release this status
            try
            {
                // Same preparatory status check as in OnExam: an error releases the server and
                // fails, Completed is released and re-read, and any state other than Idle or
                // Released is refused.
                strRecoStatus = m_RecoClient.Status;
                recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                recoStatusReader = new System.IO.StringReader(strRecoStatus);
                recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                recoStatusReader.Close();

                // Check for critrical state 
                if (CheckRecoStatus(strRecoStatus) == false)
                {
                    // The server is released with errors ignored, then the request fails; the
                    // caller must resend the batch command.
                    m_RecoClient.Release();
                    WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                    m_ServiceStatus.StateDescription = "Invalid CBReco state";
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                    return strResult;
                }

                // CBReco has completed reconstruction and has still to be released
                if (recoStatus.State == norvaLin.Services.Reconstruction.CBReco.TaskState.cCompleted)
                {
                    // Release
                    m_RecoClient.Release();

                    // Wait for state relased with timeout
                    if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, false) == false)
                    {
                        m_Reporter.Warning("CBRecoCtrl: Could not reinitialize CBReco.");
                    }
                    else
                    {
                        // The status is re-read after a successful release so the busy check below
                        // sees Released instead of Completed.
                        strRecoStatus = m_RecoClient.Status;
                        recoStatusSerializer = new System.Xml.Serialization.XmlSerializer(typeof(norvaLin.Services.Reconstruction.CBReco.TaskStatus));
                        recoStatusReader = new System.IO.StringReader(strRecoStatus);
                        recoStatus = (norvaLin.Services.Reconstruction.CBReco.ITaskStatus)recoStatusSerializer.Deserialize(recoStatusReader);
                        recoStatusReader.Close();

                        m_Reporter.Information("CBRecoCtrl: CBReco reinitialized successfully.");
                    }
                }
                // CBReco hangs around in other process -> we can not handle such cases
                if ((recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cIdle) &&
                    (recoStatus.State != norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased))
                {
                    m_Reporter.Information("RecoStatus: " + recoStatus.State.ToString());

                    // The wording differs from OnExam only in saying batch; the HResult is the
                    // same 0x110.
                    strError = "CBRecoCtrl service can only handle one active batch reconstruction task. Please send request later again.";
                    m_Reporter.Warning("CBRecoCtrl: Service can only handle one active batch reconstruction task");
                    m_ServiceStatus.Error.Message = strError;
                    m_ServiceStatus.Error.HResult = 0x00000110;
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.StateDescription = strError;
                    m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                    return strResult;
                }
            }
            catch (Exception ex)
            {
                m_ServiceStatus.StateDescription = "Failure during Reco initialization";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            //
            // Check if RAW image count is greater than zero
            //
            if (m_nNumPartImg == 0)
            {
                // Overwrite zero RAWIMGCOUNT with assumed RAWIMGCOUNT
                // This is necessary in case Sendscan stopped/preview was deactivated before creating
                // all raw images. RAW image count has the default value 0 in such cases.
                string strRawIMGFullPathPlusNGSessionID = System.IO.Path.Combine(m_strRawImgFullPath, m_strSessionID + "_raw");
                // Path.Combine joins the folder name with a separator when needed. Example: a
                // container path plus session 77 gives the subfolder 77_raw inside it.
                System.IO.DirectoryInfo rawImageFolder = new System.IO.DirectoryInfo(strRawIMGFullPathPlusNGSessionID);
                if (rawImageFolder.Exists)
                {
                    System.IO.FileInfo[] rawImageFiles = rawImageFolder.GetFiles("*.img");
                    // Example: 40 .img files in that folder give m_nNumPartImg = 40, and the
                    // worker then tries positions 1 to 40.
                    m_nNumPartImg = rawImageFiles.Length;
                    m_Reporter.Information("Assuming " + m_nNumPartImg.ToString() + " files in raw image folder: " + strRawIMGFullPathPlusNGSessionID);
                }
                else
                {
                    m_ServiceStatus.StateDescription = "No/invalid NOPARTIMAGE attribute in XML command";
                    m_ServiceStatus.Error.HResult = 0x00000107;
                    m_ServiceStatus.Value = "FAILED";
                    m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                    return strResult;
                }
            }

            // The session id and path come from HandleCmd's XPath lookups; CreateFilewatcher is
            // never called in this mode.
            if (m_strSessionID.Length == 0)
            {
                m_ServiceStatus.Error.Message = "No/inbvalid NGSESSIONID attribute in XML command";
                m_ServiceStatus.Error.HResult = 0x00000105;
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // An empty container path fails the batch even when a session id is present.
            if (m_strRawImgFullPath.Length == 0)
            {
                m_ServiceStatus.Error.Message = "No/invalid DATACONTAINER attribute in XML command";
                m_ServiceStatus.Error.HResult = 0x00000100;
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Switch into Active state so reconstruction has exclusive access to service
            m_ServiceStatus.State = State.Active;

            // Initialize Reconstruction
            try
            {
                // From here on the service is Active, which BatchRecoWorker checks before every
                // file to know whether to keep feeding images.
                strRecoStatus = m_RecoClient.Initialize(strCmdContent);
            }
            catch (Exception ex)
            {
                m_ServiceStatus.StateDescription = "Failure during Reco initialization";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                m_ServiceStatus.Error.HResult = 0xF000;
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // As in OnExam, each failure below releases the server, waits for Released with errors
            // ignored, and returns a FAILED status merged into the command.
            if (CheckRecoStatus(strRecoStatus) == false)
            {
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Invalid CBReco state";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Wait until CBReco is ready
            if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReady, false) == false)
            {
                // Ready was not reached within m_nMaxStateChangeTimeout seconds or the status
                // reported an error.
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_Reporter.Error("Could not initialize Recoserver");
                m_ServiceStatus.StateDescription = "Could not initialize Recoserver";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Start Reconstruction
            strRecoStatus = m_RecoClient.Start();

            //evaluate result
            if (CheckRecoStatus(strRecoStatus) == false)
            {
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Invalid CBReco state";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            // Wait until CBReco is running
            if (WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cRunning, false) == false)
            {
                m_Reporter.Error("Could not start Recoserver");
                m_RecoClient.Release();
                WaitForState(norvaLin.Services.Reconstruction.CBReco.TaskState.cReleased, true);
                m_ServiceStatus.StateDescription = "Could not start Recoserver";
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.UpdateStatus(ref strResult, "COMMAND");
                return strResult;
            }

            //
            // Start image data processing after a 2 secs delay.
            // Wait until Recoserver is running in another thread.
            //
            System.Threading.TimerCallback TimerCB = new System.Threading.TimerCallback(OnRecoTimedEvent);
            // Polling starts after 10 ms and repeats every 500 ms, twice as often as in live mode.
            m_ProcessTimer = new System.Threading.Timer(TimerCB, this, 10, 500);
            // Counter reset before the worker starts, so the final comparison with m_nNumPartImg
            // counts only this run's files.
            m_nImgRead = 0;
            System.Threading.ThreadStart RescueWorkerRef = new System.Threading.ThreadStart(BatchRecoWorker);
            // A new Thread is a foreground thread by default, so the process stays alive until the
            // worker has sent all images and Stop.
            System.Threading.Thread RescueWorker = new System.Threading.Thread(RescueWorkerRef);

            m_Reporter.Information("---------------------------------------");
            m_Reporter.Information("System ready for batchreconstruction:");
            m_Reporter.Information("   Source: " + m_strRawImgFullPath + m_strSessionID + "_raw");
            m_Reporter.Information("   ID    : " + m_strSessionID);
            m_Reporter.Information("---------------------------------------");
            // The worker starts last, after the timer and the log lines. HandleCmd returns right
            // away while the images are fed in the background.
            RescueWorker.Start();

            return strResult;
        }


        /// <summary>
        /// Feeds numbered raw images named id_001.img, id_002.img and so on to the server in order,
        /// skipping missing files. It sends Stop after the last expected position. It leaves
        /// without Stop if the service is no longer Active or if NextImage throws.
        /// </summary>
        private void BatchRecoWorker()
        {
            // Wait for some seconds because RecoServer needs some time for initialization
            System.Threading.Thread.Sleep(2000);
            // The two-second sleep gives the server time after reaching Running before the first
            // image arrives.
            m_Reporter.Information("Rescue2: starting to read raw images...");

            bool bQuit = false;
            int nImg = 0;

            do
            {
                // Return if service has been stoppped
                if (m_ServiceStatus.State != State.Active)
                {
                    // The state leaves Active when the timer callback ends the run, fails it or
                    // releases the server, which ends feeding early.
                    bQuit = true;
                    break;
                }

                // Example: session 77 and nImg 0 give 77_raw\77_001.img under the container path.
                // D3 pads to three digits, and position 1000 simply yields 77_1000.img.
                string strRawIMGFullPathPlusNGSessionID = m_strRawImgFullPath + m_strSessionID + "_raw";
                string strRawIMGFileName = String.Format("{0}_{1:D3}.img", m_strSessionID, nImg + 1);
                string strSrcRawIMGFileName = strRawIMGFullPathPlusNGSessionID + "\\" + strRawIMGFileName;

                m_Reporter.Information("Reading: " + strRawIMGFileName);

                //
                // Check if all partially reconstructed image exists
                //
                if (System.IO.File.Exists(strSrcRawIMGFileName) == false)
                {
                    // A missing file is skipped. The position still advances, so the loop never
                    // waits for files that are written later.
                    m_Reporter.Warning("Missing: " + strRawIMGFileName);
                    // Ignore
                }
                else
                {
                    // The last TaskImage argument is the zero-based position nImg, not the read
                    // count. A missing file therefore leaves a gap in the indices sent.
                    norvaLin.Services.Reconstruction.CBReco.TaskImage imageReference = new norvaLin.Services.Reconstruction.CBReco.TaskImage(strSrcRawIMGFileName, 0, 0, nImg);
                    m_nImgRead++;

                    // Send Image reference command to CBReco
                    try
                    {
                        // Each image reference is serialized to XML and sent to the server one at
                        // a time, in file order.
                        m_RecoClient.NextImage(imageReference.GetXmlString());
                    }
                    catch (Exception ex)
                    {
                        m_ServiceStatus.Error.HResult = 0xFFFF;
                        m_ServiceStatus.Error.Message = "CBReco exception. Details: " + ex.Message;
                        m_Reporter.Error(m_ServiceStatus.Error.Message);
                        // break leaves the loop without sending Stop. The timer keeps polling and
                        // reports whatever state the server reaches.
                        break;
                    }
                }

                nImg++;

                //
                // Stop if all raw images have been processed
                //
                if (nImg >= m_nNumPartImg)
                {
                    // After the last position, a mismatch with the expected count is only a
                    // warning. Example: 40 expected with 2 missing logs 38 of 40 and still sends
                    // Stop.
                    bQuit = true;
                    if (m_nNumPartImg == m_nImgRead)
                    {
                        m_Reporter.Information("All raw images read.");
                    }
                    else
                    {
                        m_Reporter.Warning("Only " + m_nImgRead.ToString() + " from " + m_nNumPartImg.ToString() + " raw images found and processed.");
                    }

                    m_Reporter.Information("Sending Stop request to RecoServer...");
                    // Stop lets the server finish. The timer callback then sees Completed or
                    // Released and releases the server.
                    m_RecoClient.Stop();
                }
            }
            while (bQuit == false);

            // Logged on every exit path, including the early ones.
            m_Reporter.Information("Rescue2: finished reading raw images...");
        }

        /// <summary>
        /// Reads the session id from the first ScanData component's NGSESSIONID property and the
        /// container path from the first DATACONTAINER element, mapping the root path to its alias.
        /// It then creates the session's _raw folder if needed and points the watcher at it.
        /// Missing elements or a folder error return false with an error status; XML parse errors
        /// reach the caller.
        /// </summary>
        private bool CreateFilewatcher(string strCmd)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.LoadXml(strCmd);
            System.Xml.XmlNodeList attribs = xmlDoc.GetElementsByTagName("COMPONENT");

            // A command with no COMPONENT element at all cannot supply a session id.
            if (attribs.Count == 0)
            {
                m_ServiceStatus.Error.Message = "No COMPONENT element in XML command";
                m_ServiceStatus.Error.HResult = 0x00000104;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }

            // Cleared so the loop below can tell whether any ScanData component supplied an id.
            m_strSessionID = "";

            string strName;
            for (int i = 0; i < attribs.Count; ++i)
            {
                System.Xml.XmlElement element = (System.Xml.XmlElement)attribs.Item(i);
                strName = element.GetAttribute("name");
                // Names are compared case-sensitively. A later ScanData component is searched only
                // if an earlier one had no NGSESSIONID.
                if (strName.Equals("ScanData"))
                {
                    System.Xml.XmlNodeList props = element.GetElementsByTagName("PROPERTY");
                    // A ScanData component without any PROPERTY element fails at once instead of
                    // trying the next component.
                    if (props.Count == 0)
                    {
                        m_ServiceStatus.Error.Message = "No NGSESSIONID attribute in XML command";
                        m_ServiceStatus.Error.HResult = 0x00000105;
                        m_Reporter.Error(m_ServiceStatus.Error.Message);
                        return false;
                    }
                    for (int j = 0; j < props.Count; ++j)
                    {
                        System.Xml.XmlElement prop = (System.Xml.XmlElement)props.Item(j);
                        strName = prop.GetAttribute("name");
                        if (strName.Equals("NGSESSIONID"))
                        {
                            // Takes the first NGSESSIONID property found inside this component.
                            m_strSessionID = prop.GetAttribute("value");
                            break;
                        }
                    }
                    if (m_strSessionID.Length > 0)
                    {
                        break;
                    }
                }
            }

            // Every ScanData component was searched without finding a non-empty id.
            if (m_strSessionID.Length == 0)
            {
                m_ServiceStatus.Error.Message = "No NGSESSIONID attribute in XML command";
                m_ServiceStatus.Error.HResult = 0x00000105;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }
            m_Reporter.Information("NGSESSIONID attribute: %" + m_strSessionID);

            attribs = xmlDoc.GetElementsByTagName("DATACONTAINER");
            if (attribs.Count == 0)
            {
                m_ServiceStatus.Error.Message = "No DATACONTAINER attribute in XML command";
                m_ServiceStatus.Error.HResult = 0x00000100;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }
            System.Xml.XmlElement attrib = (System.Xml.XmlElement)attribs.Item(0);
            // Only the first DATACONTAINER element is used; a missing fullpath attribute yields an
            // empty string.
            m_strRawImgFullPath = attrib.GetAttribute("fullpath");
            // Example: with root path R and alias A, the container path R\C1\ becomes A\C1\.
            // Replace rewrites every occurrence, not only a leading one.
            if (!string.IsNullOrEmpty(m_strRootPathAlias))
            {
                // Replace root path with root path alias
                m_strRawImgFullPath = m_strRawImgFullPath.Replace(m_strRootPath, m_strRootPathAlias);
            }
            m_Reporter.Information("RawImage folder: " + m_strRawImgFullPath + m_strSessionID + "_raw");


            // The watcher is switched off before its path changes and switched on again only after
            // the new folder exists.
            if (m_FileWatch.EnableRaisingEvents == true)
            {
                m_FileWatch.EnableRaisingEvents = false;
            }

            // The trailing separator makes the DirectoryInfo and the watcher refer to the folder
            // itself.
            System.IO.DirectoryInfo subDir = new System.IO.DirectoryInfo(m_strRawImgFullPath + m_strSessionID + "_raw\\");

            // Create image subfolder if it does not exists.
            try
            {
                // An existing folder is reused as is; files already present raise no Created
                // events.
                if (subDir.Exists == false)
                {
                    subDir.Create();
                    m_Reporter.Information("Datacontainer subfolder was created successfully.");
                }
            }
            catch (Exception ex)
            {
                m_ServiceStatus.Error.Message = "Subfolder creation process failed: " + ex.ToString();
                m_ServiceStatus.Error.HResult = 0xFFFF;
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                return false;
            }

            // Add new imagefilter
            // The watcher's native backend does not map Windows separators as the file calls do.
            m_FileWatch.Path = (m_strRawImgFullPath + m_strSessionID + "_raw\\").Replace('\\', System.IO.Path.DirectorySeparatorChar);
            // The buffer is 65536 bytes. If it still overflows, the watcher reports it through
            // OnFileError and the missed file names are not delivered.
            m_FileWatch.InternalBufferSize = 65536;


            // Start LocalWatcher
            m_FileWatch.EnableRaisingEvents = true;


            return true;
        }


        /// <summary>
        /// Only disables events; the watcher object and its path stay for the next session.
        /// </summary>
        private void DeleteFileWatcher()
        {
            // Remove all running LocalWatcher

            m_FileWatch.EnableRaisingEvents = false;
        }

        /// <summary>
        /// Blocks until m_nImgRead has not increased for more than two seconds, checking every 50
        /// ms, with no overall limit. Each new image restarts the two-second window. Example:
        /// images counted at 0.5 s and 1.8 s make it return shortly after 3.8 s.
        /// </summary>
        private void WaitForFileWatcherIdle()
        {
            m_Reporter.Information("Filewatcher: checking ongoing filetransfer...");
            DateTime time1 = DateTime.Now;
            TimeSpan timeout = new TimeSpan(0, 0, 0, 2); // time span until last scan shold be completed
            // The starting count is the baseline; only increases after entry restart the window.
            int nLastNumOfReadImg = m_nImgRead;
            bool bStop = false;
            do
            {
                if (m_nImgRead > nLastNumOfReadImg)
                {
                    // Another file has been read -> serive still reading detector images
                    nLastNumOfReadImg = m_nImgRead;

                    // Reset timeout
                    time1 = DateTime.Now;
                }
                // Check for timeout
                TimeSpan duration = DateTime.Now.Subtract(time1);
                // The comparison is strictly greater, so exactly two seconds of quiet is not yet
                // enough.
                if (duration.CompareTo(timeout) > 0)
                {
                    bStop = true;
                }
                // Sleep a little bit
                System.Threading.Thread.Sleep(50);
            }
            while (bStop == false);

            m_Reporter.Information("Filewatcher: ...finished.");
        }

        /// <summary>
        /// Watcher handler. It waits until the new file can be opened, then sends its full path to
        /// the server with m_nImgRead as the index and increments the count on success. When the
        /// service is not Active the file is counted but not sent.
        /// </summary>
        private void OnImgFileCreated(object sender, System.IO.FileSystemEventArgs e)
        {
            // ++++++++ verarbeite Datei
            m_Reporter.Information("Processing new RawImg: " + e.Name);

            // Check if file access is possible
            System.IO.FileStream fileStream = null;
            // Retries every 10 ms with no limit. File.Open with FileMode.Open requests read/write
            // access without sharing, so it fails while the writer still holds the file.
            while (fileStream == null)
            {
                // File still opened by RecoServer -> retry until file can be opened
                try
                {
                    fileStream = System.IO.File.Open(e.FullPath, System.IO.FileMode.Open);
                }
                catch
                {
                    System.Threading.Thread.Sleep(10);
                }
            }
            // The stream is only a readiness test; it is closed at once so the server can read the
            // file.
            fileStream.Close();

            // before stop or error
            if (m_ServiceStatus.State != State.Active)
            {
                m_Reporter.Information("File will not be processed in CBReco because CBRECO is in an invalid state.");
                // The count still rises so WaitForFileWatcherIdle sees the activity and a Stop
                // waits for transfers to settle.
                m_nImgRead++;
                return;
            }
            // The index is the number of images handled so far: the first image of a run gets 0
            // and the next gets 1.
            norvaLin.Services.Reconstruction.CBReco.TaskImage imageReference = new norvaLin.Services.Reconstruction.CBReco.TaskImage(e.FullPath, 0, 0, m_nImgRead);

            try
            {
                m_RecoClient.NextImage(imageReference.GetXmlString());
            }
            catch (Exception ex)
            {
                System.Text.StringBuilder errInfo = new System.Text.StringBuilder();
                errInfo.AppendLine("CBRecoCtrl:OnImgFileCreated:");
                errInfo.AppendLine(ex.Message);
                Exception innerEx = ex.InnerException;
                if (innerEx != null)
                {
                    errInfo.AppendLine(innerEx.Message);
                }
                errInfo.AppendLine(ex.Source);

                m_ServiceStatus.Error.HResult = 0xFFFF;
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + errInfo.ToString();
                m_Reporter.Error(m_ServiceStatus.Error.Message);
                // A failed send returns without incrementing, so the next image reuses this index.
                return;
            }
            // Counted only after NextImage succeeded.
            m_nImgRead++;
        }

        /// <summary>
        /// Watcher error handler, for example for a buffer overflow. It records the exception text
        /// in the error status with HResult 0xFFFF and logs a warning, but changes neither the
        /// state nor the watcher.
        /// </summary>
        private void OnFileError(object sender, System.IO.ErrorEventArgs e)
        {
            System.Exception ex = e.GetException();
            if (ex != null)
            {
                System.Text.StringBuilder errInfo = new System.Text.StringBuilder();
                errInfo.AppendLine("CBRecoCtrl:FileWatcher:Exception ");
                errInfo.AppendLine(ex.Message);
                Exception innerEx = ex.InnerException;
                if (innerEx != null)
                {
                    errInfo.AppendLine(innerEx.Message);
                }
                errInfo.AppendLine(ex.Source);
                m_ServiceStatus.Error.HResult = 0xFFFF;
                m_ServiceStatus.Error.Message = "CBReco exception. Details: " + errInfo.ToString();
                m_Reporter.Warning(m_ServiceStatus.Error.Message);
            }
            else
            {
                m_ServiceStatus.Error.HResult = 0xFFFF;
                m_ServiceStatus.Error.Message = "CBRecoCtrl:FileWatcher: Exception. No exception data available";
                m_Reporter.Warning(m_ServiceStatus.Error.Message);
            }
        }
    }
}
