/*
 * Wraps a scan server reached through COM as a host service: commands, notifications and status
 * queries go to the CBScanServer proxy, and the XML it returns is parsed into the shared service
 * status. HandleCmd forwards each command and stores the session handle from the reply in a map
 * keyed by the host's session ID. OnNotify and OnHostBreak later look that handle up to address
 * the same scan-server session. When a COM call throws, RestartCOMServer kills running scan-server
 * processes, creates a new proxy and clears the session map, so handles from before a restart are
 * lost. Init must run before the other methods, because it sets the reporter and creates the first
 * proxy.
 */
#region Using directives

using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Evvovik.NGImagingServer.Services.Interfaces;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Collections.Specialized;

#endregion

namespace Evvovik.NGImagingServer.Services
{
    /// <summary>
    ///     Service plugin that controls the CB device through the NGScanServer COM server.
    /// </summary>
    public class CBCtrl : ServiceBase
    {
        /// <summary>
        /// COM proxy through which every scan-server call goes; RestartCOMServer replaces it and
        /// Exit releases it.
        /// </summary>
        protected NGScanServer.CBScanServer m_ScanServer = null;
        protected IReporter m_Reporter = null;
        /// <summary>
        /// XML header of the latest command, set by HandleCmd or by a Header message; OnHostBreak
        /// sends its HOSTBREAK with this header.
        /// </summary>
        private string m_strCmdHeader;
        /// <summary>
        /// Maps a host session ID, boxed as ulong, to the session handle string the scan server
        /// returned. Lookups must also use a ulong key, because a boxed long with the same value
        /// does not compare equal. The map is cleared by Run and by every restart.
        /// </summary>
        private ListDictionary m_SessionMap;
        /// <summary>
        /// Host session ID taken from the latest header; it selects the handle OnHostBreak sends.
        /// It is 0 after a restart or when a header has no readable session ID.
        /// </summary>
        private ulong m_ulLastHeaderSCSSessionID;

        /// <summary>
        /// Sets the address and status name to SCANSERVER and starts with an empty header and
        /// session map; the proxy and reporter stay null until Init.
        /// </summary>
        public CBCtrl()
        {
            // INIT
            m_ServiceStatus.State = State.Start;
            m_strAddress = "SCANSERVER";
            m_strDescription = "CB Device Control (CBCtrl.dll Version " + GetPluginVersion() +
                               ")";
            m_ServiceStatus.Name = m_strAddress;
            m_strCmdHeader = "";
            m_SessionMap = new ListDictionary();
        }

        /// <summary>
        /// Forwards the command body and header to the scan server and hands the reply back in
        /// Cmd.strXMLBody. On success the reply is also searched for a session handle. If the call
        /// throws or the reply is empty, the body is replaced by a COMMAND element that wraps the
        /// status XML marked FAILED.
        /// </summary>
        public override void HandleCmd(ref INGCmd Cmd)
        {
            // Error and substatus left over from an earlier call are cleared, so a failure reply
            // carries only this command's error.
            m_ServiceStatus.Error.Clear();
            m_ServiceStatus.Substatus = "";

            string strXMLBody, strXMLHeader;
            Boolean bRestartServer = false;
            strXMLBody = Cmd.strXMLBody;
            strXMLHeader = Cmd.strXMLHeader;
            // The last command's header and session serve a later HOSTBREAK (Stop).
            m_strCmdHeader = strXMLHeader;
            m_ulLastHeaderSCSSessionID = Cmd.ulSessionID;
            m_Reporter.Information("Calling NGScanServer...");
            try
            {
                // strXMLBody is passed by ref, so after this call it holds the scan server's reply
                // rather than the request.
                m_ScanServer.SendCmd(ref strXMLBody, strXMLHeader);
                // Runs only if SendCmd did not throw. It parses the reply, so a handle returned
                // for this command is bound to Cmd.ulSessionID.
                ReadSessionHandle(Cmd.ulSessionID, strXMLBody);
            }
            catch (Exception e)
            {
                var strLog = new StringBuilder();
                strLog.AppendLine("Exception inside CBCtrl");
                strLog.AppendLine("\tMessage :  " + e.Message);
                if (e.InnerException != null)
                {
                    m_Reporter.Error("\tInnermessage :  " + e.InnerException.Message);
                }
                strLog.AppendLine("\tSource : " + e.Source);
                strLog.AppendLine("\tMethod : " + e.TargetSite);
                m_Reporter.Error(strLog.ToString());
                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.Error.HResult = 0xffff; // generic error
                m_ServiceStatus.Error.Message = e.Message;
                // The restart kills the process and clears the session map, so stored handles for
                // every session are gone. The command itself is not sent again on this path.
                Boolean bSuccess = RestartCOMServer();
                if (!bSuccess)
                {
                    m_ServiceStatus.StateDescription =
                        "Error during NGScanServer:HandleCmd. Server could not be restarted";
                }
                else
                {
                    m_ServiceStatus.StateDescription = "Error during NGScanServer:HandleCmd. Server restarted successfully.";
                }
                // WriteRaw inserts the status string without escaping, so the result is well
                // formed only if GetXmlString returns well-formed XML.
                var sw = new StringWriter();
                var xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                // always uppercase COMMAND root tag
                xw.WriteStartElement("COMMAND");
                xw.WriteWhitespace("\n");
                xw.WriteRaw(m_ServiceStatus.GetXmlString("FAILED"));
                xw.WriteWhitespace("\n");
                xw.WriteEndElement();
                xw.Flush();
                xw.Close();
                Cmd.strXMLBody = sw.ToString();
                return;
            }
            if (bRestartServer)
            {
                ResendCmd(ref Cmd);
                return;
            }

            // A call that succeeds but returns an empty body counts as an invalid format (0x115)
            // and gets the same FAILED wrapper as an exception.
            if (strXMLBody.Length == 0)
            {
                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.StateDescription = "Invalid NGScanServer return value";
                m_Reporter.Error(m_ServiceStatus.GetString());
                m_ServiceStatus.Error.HResult = 0x115; // invalid format
                var sw = new StringWriter();
                var xw = new XmlTextWriter(sw);
                xw.Formatting = Formatting.Indented;
                // always uppercase COMMAND root tag
                xw.WriteStartElement("COMMAND");
                xw.WriteWhitespace("\n");
                xw.WriteRaw(m_ServiceStatus.GetXmlString("FAILED"));
                xw.WriteWhitespace("\n");
                xw.WriteEndElement();
                xw.Flush();
                xw.Close();
                Cmd.strXMLBody = sw.ToString();
                return;
            }
            // On success the reply is passed through unchanged.
            Cmd.strXMLBody = strXMLBody;
        }

        /// <summary>
        /// Reads the scanserver RESULT parameter named sessionhandle from a reply and stores its
        /// value for the host session. Example: a reply with PARAM name="sessionhandle" value="H1"
        /// for session 7 leaves the map holding 7 to H1. Any exception, such as unparsable XML or a
        /// PARAM without a value attribute, is caught and ignored, and the map stays unchanged.
        /// </summary>
        private void ReadSessionHandle(ulong ulSCSSessionID, String strXMLCmd)
        {
            try
            {
                var xmldoc = new XmlDocument();
                // A null resolver keeps LoadXml from fetching external DTDs or entities referenced
                // by the reply.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strXMLCmd);
                var strXPath =
                    "//COMMAND/RESULTS/RESULT[@name='scanserver']/PARAMS/PARAM[@name='sessionhandle']";
                XmlNode node = xmldoc.SelectSingleNode(strXPath);
                if (node != null)
                {
                    var strSessionHandle = node.Attributes.GetNamedItem("value").Value;
                    m_Reporter.Information("CBCtrl(session: " + ulSCSSessionID.ToString() +
                                           ") received new sessionhandle value = " + strSessionHandle);
                    
                    // ListDictionary.Add throws on an existing key, so the old entry is removed
                    // first; the newest handle for a session wins.
                    if (m_SessionMap.Contains(ulSCSSessionID))
                    {
                        m_SessionMap.Remove(ulSCSSessionID);
                    }
                    m_SessionMap.Add(ulSCSSessionID, strSessionHandle);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the state to Active, then refreshes the status from the scan server. GetStatus can
        /// overwrite State with the server's report or with Error. Handles from earlier sessions
        /// are dropped.
        /// </summary>
        public override Boolean Run()
        {
            m_ServiceStatus.State = State.Active;
            GetStatus();
            m_SessionMap.Clear();
            return true;
        }

        /// <summary>
        /// Stopping means sending HOSTBREAK for the session of the most recent header.
        /// </summary>
        public override Boolean Stop()
        {
            return OnHostBreak();
        }

        /// <summary>
        /// Gets the reporter, starts a fresh scan-server process and proxy, and appends the
        /// server's version text to the description. The reporter must be set first, because
        /// RestartCOMServer logs through it.
        /// </summary>
        public override Boolean Init()
        {
            try
            {
                m_Reporter = m_Server.GetReporter();
                m_Reporter.Information("CBCtrl " + GetPluginVersion());

                RestartCOMServer();
                var strDesc = new StringBuilder();
                strDesc.AppendLine(m_strDescription);
                strDesc.Append(m_ScanServer.GetVersion());
                m_strDescription = strDesc.ToString();
            }
            catch (Exception e)
            {
                // Any exception in the steps above, including failure to create the COM object,
                // leaves the service in Error with 0x113 and makes Init return false.
                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.StateDescription = "Error during initialization";
                m_ServiceStatus.Error.HResult = 0x113; // Invalid COM proxy
                m_ServiceStatus.Error.Message = e.Message;
                return false;
            }
            // Idle is reached only when every step above completed without throwing.
            m_ServiceStatus.State = State.Idle;
            return true;
        }

        /// <summary>
        /// Deserializes the message XML into a ServiceMsg and dispatches on its event. A Header
        /// message replaces the stored header and session ID. A NotifyFakeScan message is forwarded
        /// through OnNotify. A NotifyExamStart message is only logged. Other events are ignored.
        /// </summary>
        public override void SendMsg(String strMsg)
        {
            var xms = new XmlSerializer(typeof (ServiceMsg));
            var strreader = new StringReader(strMsg);
            var MsgObj = (ServiceMsg) xms.Deserialize(strreader);
            char[] delimiterChars = {','};

            switch (MsgObj.nEvent)
            {
                case ServiceMsg.Event.Header:
                    m_strCmdHeader = MsgObj.strParam;
                    // ReadSCSSessionID returns 0 when the header has no NGIS_HEADER sessionid, and
                    // a later HOSTBREAK then looks up session 0.
                    m_ulLastHeaderSCSSessionID = ReadSCSSessionID(MsgObj.strParam);
                    break;
                case ServiceMsg.Event.NotifyFakeScan:
                    OnNotify(MsgObj);
                    break;
                case ServiceMsg.Event.NotifyExamStart:
                    // strParam has the form "sessionID,handle"; for "12,ABC" the handle ABC is
                    // logged. The session map is not updated here.
                    var s_SessionID = Convert.ToInt64(MsgObj.strParam.Split(delimiterChars)[0]);
                    var strExamSessionHandle = MsgObj.strParam.Split(delimiterChars)[1];
                    m_Reporter.Information("CBCTRL: initialized EXAM sessionhandle: " +
                                           strExamSessionHandle);
                    break;

            }
        }

        /// <summary>
        /// Releases the COM reference held by the proxy. The field itself is left set.
        /// </summary>
        public override Boolean Exit()
        {
            if (m_ScanServer != null)
            {
                m_Reporter.Information("Releasing NGScanServer");
                Marshal.ReleaseComObject(m_ScanServer);
            }
            return true;
        }

        // Own methods

        public override IServiceStatus GetStatus()
        {
            // Rebuilds the status on each call: it is cleared, then filled from the scan server's
            // STATUS XML by AnalyzeStatus. If the COM call throws, the server is restarted and the
            // returned status carries Error and 0xffff. Its description says whether the restart
            // succeeded.
            m_ServiceStatus.Clear();
            m_Reporter.Information("Calling NGScanServer:STATUS...");

            String strXMLstatus;

            try
            {
                strXMLstatus = m_ScanServer.GetStatus();
            }
            catch (Exception e)
            {
                var strLog = new StringBuilder();
                strLog.AppendLine("Exception inside CBCtrl.GetStatus()");
                strLog.AppendLine("\tMessage :  " + e.Message);
                if (e.InnerException != null)
                {
                    m_Reporter.Error("\tInnermessage :  " + e.InnerException.Message);
                }
                strLog.AppendLine("\tSource : " + e.Source);
                strLog.AppendLine("\tMethod : " + e.TargetSite);
                m_Reporter.Error(strLog.ToString());

                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.Error.HResult = 0xffff; // generic error
                m_ServiceStatus.Error.Message = e.Message;
                // The restart also clears the session map, so a failed status query drops every
                // stored session handle.
                Boolean bSuccess = RestartCOMServer();
                if (!bSuccess)
                {
                    m_ServiceStatus.StateDescription =
                        "Error during NGScanServer:STATUS. Server could not be restarted";
                }
                else
                {
                    m_ServiceStatus.StateDescription = "Error during NGScanServer:STATUS. Server restarted successfully.";
                }
                return m_ServiceStatus;
            }
            AnalyzeStatus(strXMLstatus);
            return m_ServiceStatus;
        }

        /// <summary>
        /// Parses STATUS XML into the shared status, supporting two layouts. If a SUBSTATUS element
        /// has a non-empty value, every field is read from the SUBSTATUS children and the method
        /// returns. Otherwise the same fields are read from direct children of STATUS. The root's
        /// value attribute is copied to Value first and is overridden by a non-empty substatus
        /// value.
        /// </summary>
        public void AnalyzeStatus(String strStatus)
        {
            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strStatus);
                XmlNode node;
                m_ServiceStatus.StateDescription = "";

                var Status = xmldoc.DocumentElement;
                if (Status.HasAttribute("value"))
                {
                    m_ServiceStatus.Value = Status.GetAttribute("value");
                }

                node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS");
                if (node != null)
                {
                    String strSubstatus = node.Attributes.GetNamedItem("value").Value;
                    // An empty SUBSTATUS value counts as absent. For example, SUBSTATUS value=""
                    // falls through to the top-level NAME, STATE and DESCRIPTION elements.
                    if (strSubstatus.Length > 0)
                    {
                        m_ServiceStatus.Value = strSubstatus;
                        node = xmldoc.SelectSingleNode("/STATUS/NAME");
                        if (node != null)
                        {
                            m_ServiceStatus.Name = node.Attributes.GetNamedItem("value").Value;
                        }
                        var strParam1 = "";
                        var strParam2 = "";
                        var strParam3 = "";
                        node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/STATE");
                        if (node != null)
                        {
                            m_ServiceStatus.State = m_ServiceStatus.String2State(
                                    node.Attributes.GetNamedItem("value").Value);

                            // Each state fills its own option slots. Scan fills slots 1 and 2 from
                            // param2 and param3. DeviceError fills slots 0 to 2 from param1 to
                            // param3. Error fills slot 1 from param2. A non-numeric value makes
                            // Convert.ToInt32 throw, and the catch logs it and skips the remaining
                            // params. For example, in Scan with param2="abc", slot 1 is not set
                            // and param3 is not read, but " param2=abc" is still appended to the
                            // description.
                            try
                            {
                                XmlNode tmpNode;
                                if (m_ServiceStatus.State == State.Scan)
                                {
                                    tmpNode = node.Attributes.GetNamedItem("param2");
                                    if (tmpNode != null)
                                    {
                                        strParam2 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam2),
                                            1);
                                    }
                                    tmpNode = node.Attributes.GetNamedItem("param3");
                                    if (tmpNode != null)
                                    {
                                        strParam3 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam3),
                                            2);
                                    }
                                }
                                if (m_ServiceStatus.State == State.DeviceError)
                                {
                                    tmpNode = node.Attributes.GetNamedItem("param1");
                                    if (tmpNode != null)
                                    {
                                        strParam1 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam1),
                                            0);
                                    }
                                    tmpNode = node.Attributes.GetNamedItem("param2");
                                    if (tmpNode != null)
                                    {
                                        strParam2 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam2),
                                            1);
                                    }
                                    tmpNode = node.Attributes.GetNamedItem("param3");
                                    if (tmpNode != null)
                                    {
                                        strParam3 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam3),
                                            2);
                                    }
                                }
                                if (m_ServiceStatus.State == State.Error)
                                {
                                    tmpNode = node.Attributes.GetNamedItem("param2");
                                    if (tmpNode != null)
                                    {
                                        strParam2 = tmpNode.Value;
                                        m_ServiceStatus.SetOptionParam(
                                            Convert.ToInt32(strParam2),
                                            1);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                m_Reporter.Error(e.Message);
                            }
                        }
                        // The parameter text is appended after the description. For example,
                        // DESCRIPTION "Scanning" with param2="5" and param3="80" becomes "Scanning
                        // param2=5 param3=80".
                        node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/DESCRIPTION");
                        if (node != null)
                        {
                            m_ServiceStatus.StateDescription = node.Attributes.GetNamedItem("value").Value;
                        }
                        if (strParam1.Length > 0)
                        {
                            m_ServiceStatus.StateDescription += " param1=" + strParam1;
                        }
                        if (strParam2.Length > 0)
                        {
                            m_ServiceStatus.StateDescription += " param2=" + strParam2;
                        }
                        if (strParam3.Length > 0)
                        {
                            m_ServiceStatus.StateDescription += " param3=" + strParam3;
                        }
                        node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/PROGRESS");
                        if (node != null)
                        {
                            m_ServiceStatus.Progress = Convert.ToUInt32(node.Attributes.GetNamedItem("value").Value);
                        }
                        // An ERROR element replaces the whole error: HResult comes from its value
                        // attribute, and message and time come from the inner text of its
                        // children.
                        node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/ERROR");
                        if (node != null)
                        {
                            m_ServiceStatus.Error.Clear();
                            m_ServiceStatus.Error.HResult = Convert.ToInt32(node.Attributes.GetNamedItem("value").Value);
                            node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/ERROR/MESSAGE");
                            if (node != null)
                            {
                                m_ServiceStatus.Error.Message = node.InnerText;
                            }
                            node = xmldoc.SelectSingleNode("/STATUS/SUBSTATUS/ERROR/TIME");
                            if (node != null)
                            {
                                m_ServiceStatus.Error.Time = node.InnerText;
                            }
                        }
                        // Returning here means the top-level STATE, DESCRIPTION, PROGRESS and
                        // ERROR elements are ignored whenever a substatus was used.
                        return;
                    }
                }
                node = xmldoc.SelectSingleNode("/STATUS/NAME");
                if (node != null)
                {
                    m_ServiceStatus.Name = node.Attributes.GetNamedItem("value").Value;
                }
                node = xmldoc.SelectSingleNode("/STATUS/STATE");
                if (node != null)
                {

                    String strState  = node.Attributes.GetNamedItem("value").Value;
                    // Only the exact text "Not connected" changes State here, to DeviceError with
                    // option slot 0 set to 3. Any other STATE value only becomes the description.
                    if (strState.CompareTo("Not connected") == 0)
                    {
                        m_Reporter.Information("Device disconnected.");
                        m_ServiceStatus.SetOptionParam(3, 0); //StateParam1 = READY_INIT
                        m_ServiceStatus.State = State.DeviceError;
                    }
     
                    
                    // The raw state text becomes the description and is replaced if a DESCRIPTION
                    // element follows.
                    m_ServiceStatus.StateDescription = node.Attributes.GetNamedItem("value").Value;
                }
                node = xmldoc.SelectSingleNode("/STATUS/DESCRIPTION");
                if (node != null)
                {
                    m_ServiceStatus.StateDescription = node.Attributes.GetNamedItem("value").Value;
                }
                node = xmldoc.SelectSingleNode("/STATUS/PROGRESS");
                if (node != null)
                {
                    m_ServiceStatus.Progress = Convert.ToUInt32(node.Attributes.GetNamedItem("value").Value);
                }
                node = xmldoc.SelectSingleNode("/STATUS/ERROR");
                if (node != null)
                {
                    m_ServiceStatus.Error.Clear();
                    m_ServiceStatus.Error.HResult = Convert.ToInt32(node.Attributes.GetNamedItem("value").Value);
                    node = xmldoc.SelectSingleNode("/STATUS/ERROR/MESSAGE");
                    if (node != null)
                    {
                        m_ServiceStatus.Error.Message = node.InnerText;
                    }
                    node = xmldoc.SelectSingleNode("/STATUS/ERROR/TIME");
                    if (node != null)
                    {
                        m_ServiceStatus.Error.Time = node.InnerText;
                    }
                }
            }
            catch (XmlException e)
            {
                // Only XmlException is caught here. Other exceptions leave the method, for example
                // a missing value attribute or a non-numeric PROGRESS or ERROR value.
                m_Reporter.Error(e.Message);
                m_ServiceStatus.Error.Message = "Received invalid/empty NGScanServer XML document";
                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.Value = "FAILED";
                m_ServiceStatus.Error.HResult = 0xffff; // generic error
            }
        }

        /// <summary>
        /// Sends HOSTBREAK for the session of the most recent header and reports whether it
        /// succeeded. If the first send throws, the server is restarted and the command is sent
        /// once more. The second send is not guarded, so its exception leaves the method. The reply
        /// is then checked for a FAILED result.
        /// </summary>
        public Boolean OnHostBreak()
        {
            string strXMLhostbreak;
            Boolean bSuccess = true;

            String strSessionHandle = (string)m_SessionMap[m_ulLastHeaderSCSSessionID];
            // If no handle is stored for that session, an empty SESSIONHANDLE element is sent and
            // a warning is logged.
            if (strSessionHandle == null)
            {
                m_Reporter.Warning("Could not find sessionhandle for SCS session: " +
                                   m_ulLastHeaderSCSSessionID.ToString());
                strSessionHandle = "";
            }

            // for HOSTBREAK always reset command input parameter
            strXMLhostbreak = "<COMMAND>\r\n";
            strXMLhostbreak += "   <DEVICECMD>\r\n";
            strXMLhostbreak += "   <HostBreak/>\r\n";
            strXMLhostbreak += "   </DEVICECMD>\r\n";
            strXMLhostbreak += "   <SESSIONHANDLE>" + strSessionHandle  + "</SESSIONHANDLE>\r\n";
            strXMLhostbreak += "</COMMAND>\r\n";


            // The handle was read before any restart, so a resend after RestartCOMServer still
            // carries this value even though the session map is cleared by then.
            m_Reporter.Information("Calling NGScanServer: HOSTBREAK... (SessionHandle: " + strSessionHandle + ")");
            try
            {
                // The command string is passed by ref, so after the call it holds the reply that
                // is parsed below.
                m_ScanServer.SendCmd(ref strXMLhostbreak, m_strCmdHeader);
            }
            catch (Exception e)
            {
                var strLog = new StringBuilder();
                strLog.AppendLine("Exception inside CBCtrl.OnHostBreak()");
                strLog.AppendLine("\tMessage :  " + e.Message);
                if (e.InnerException != null)
                {
                    m_Reporter.Error("\tInnermessage :  " + e.InnerException.Message);
                }
                strLog.AppendLine("\tSource : " + e.Source);
                strLog.AppendLine("\tMethod : " + e.TargetSite);
                m_Reporter.Error(strLog.ToString());
                // -> restart NGScanserver
                bSuccess = RestartCOMServer();
                if (!bSuccess)
                {
                    return false; // HostBreak is without success !!!
                }

                m_ScanServer.SendCmd(ref strXMLhostbreak, m_strCmdHeader);
            }
            // analyse result
            try
            {
                // Only an explicit RESULT value of FAILED counts as failure; a reply without a
                // RESULT node counts as success. A reply that cannot be parsed also means failure
                // and puts the service in Error.
                var xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strXMLhostbreak);
                XmlNode node;

                node =
                    xmldoc.SelectSingleNode(
                        "/COMMAND/DEVICECMD/HostBreak/RESULT");
                if (node != null)
                {
                    String strResult = node.Attributes.GetNamedItem("value").Value;
                    if (strResult.CompareTo("FAILED") == 0)
                    {
                        bSuccess = false;
                    }
                }
            }
            catch (Exception e)
            {
                bSuccess = false;
                m_Reporter.Error(e.Message);
                m_ServiceStatus.Error.Message = "Invalid NGScanServer XML document";
                m_ServiceStatus.Error.HResult = 0xffff; // generic error
                m_ServiceStatus.State = State.Error;
            }
            if (bSuccess) // use sleeper in ms instead of trying to reset the status during y minutes
            {
                // The wait happens only on success, so Stop returns 1.5 s after the scan server
                // accepted the break.
                Thread.Sleep(1500);
            }
            return bSuccess;
        }

        /// <summary>
        /// Forwards a notification to the scan server, passing the event's enum name as text. The
        /// first comma-separated field of strParam is a host session ID. If a handle is stored for
        /// it, the whole parameter is replaced by that handle; otherwise it is sent unchanged.
        /// Example: "7,x" with 7 mapped to H1 is sent as "H1". On an exception the server is
        /// restarted and the status refreshed, but the notification is not sent again.
        /// </summary>
        private void OnNotify(ServiceMsg msg)
        {
            m_Reporter.Information("Calling NGScanServer:Notify(" + msg.nEvent + "," + msg.strParam + ")");
            try
            {
                var delimiterChars = new[] {','};
                // The ID is cast to ulong before the lookup because the map's keys are boxed
                // ulongs.
                var ulSCSSessionID = (ulong)Convert.ToInt64(msg.strParam.Split(delimiterChars)[0]);
                String strSessionHandle = (string)m_SessionMap[ulSCSSessionID];
                if ( strSessionHandle != null )
                {
                    msg.strParam = strSessionHandle;
                }

                m_ScanServer.OnNotify(msg.nEvent.ToString(), msg.strParam);
            }
            catch (Exception e)
            {
                var strLog = new StringBuilder();
                strLog.AppendLine("Exception inside CBCtrl.OnNotify()");
                strLog.AppendLine("\tMessage :  " + e.Message);
                if (e.InnerException != null)
                {
                    m_Reporter.Error("\tInnermessage :  " + e.InnerException.Message);
                }
                strLog.AppendLine("\tSource : " + e.Source);
                strLog.AppendLine("\tMethod : " + e.TargetSite);
                m_Reporter.Error(strLog.ToString());
                Boolean bSuccess = RestartCOMServer();
                if (!bSuccess)
                {
                    return;
                }
                // Runs only if the restart succeeded, so the status shows the new server's state.
                GetStatus();
            }
        }

        /// <summary>
        /// Kills every process named NGSCANSERVER or NGSCAN~1, compared in upper case, and waits up
        /// to 10 s for each to exit. If one does not exit, it sets Error with 0x113 and returns
        /// false without creating a proxy, so the old one is kept. Otherwise it releases the old
        /// proxy, creates a new one, and resets the session state.
        /// </summary>
        private bool RestartCOMServer()
        {
            m_Reporter.Information("Restarting SCANSERVER process...");
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                String strName;
                try
                {
                    // Reading ProcessName can throw InvalidOperationException if the process is
                    // gone.
                    strName = p.ProcessName.ToUpper();
                }
                catch (InvalidOperationException)
                {
                    // The process has ended since the list was taken.
                    continue;
                }
                if ((strName.CompareTo("NGSCANSERVER") == 0) ||
                    (strName.CompareTo("NGSCAN~1") == 0))
                {
                    m_Reporter.Information("Found old SCANSERVER process...");
                    p.Kill();
                    if (p.WaitForExit(10000) == false)
                    {
                        m_ServiceStatus.State = State.Error;
                        m_ServiceStatus.StateDescription =
                            "Error during initialization. Pending SCANSERVER could not be terminated. Please restart RCU";
                        m_ServiceStatus.Error.HResult = 0x113; // Invalid COM proxy
                        m_ServiceStatus.Error.Message = m_ServiceStatus.StateDescription;
                        m_Reporter.Error(m_ServiceStatus.Error.Message);
                        return false;
                    }
                    m_Reporter.Information("SCANSERVER process terminated.");
                }
            }
            m_Reporter.Information("Creating new SCANSERVER instance.");
            // release any existing old proxies
            if (m_ScanServer != null)
            {
                m_Reporter.Information("Releasing old NGScanServer proxy");
                Marshal.ReleaseComObject(m_ScanServer);
                m_ScanServer = null;
            }
            // Creating the class instance activates a new scan-server COM object through the
            // interop types.
            m_ScanServer = new NGScanServer.CBScanServerClass();
            // Handles belonged to the killed process and are dropped. Resetting the last session
            // ID means a later HOSTBREAK finds no handle until a new header arrives.
            m_SessionMap.Clear();
            m_ulLastHeaderSCSSessionID = 0;
            return true;
        }

        /// <summary>
        /// A second forwarding attempt that HandleCmd calls. Unlike HandleCmd, it does not restart
        /// the server or read a session handle, and its failure reply is the bare status XML
        /// without the COMMAND wrapper.
        /// </summary>
        private void ResendCmd(ref INGCmd Cmd)
        {
            m_ServiceStatus.Error.Clear();
            m_ServiceStatus.Substatus = "";

            string strXMLBody = Cmd.strXMLBody;
            String strXMLHeader = Cmd.strXMLHeader;

            m_Reporter.Information("Recalling NGScanServer...");
            try
            {
                m_ScanServer.SendCmd(ref strXMLBody, strXMLHeader);
            }
            catch (Exception e)
            {
                var strLog = new StringBuilder();
                strLog.AppendLine("Exception inside CBCtrl");
                strLog.AppendLine("\tMessage :  " + e.Message);
                if (e.InnerException != null)
                {
                    m_Reporter.Error("\tInnermessage :  " + e.InnerException.Message);
                }
                strLog.AppendLine("\tSource : " + e.Source);
                strLog.AppendLine("\tMethod : " + e.TargetSite);
                m_Reporter.Error(strLog.ToString());
                // On an exception the state and HResult are left as they were; only the failure
                // XML is returned.
                Cmd.strXMLBody = m_ServiceStatus.GetXmlString("FAILED");
                return;
            }
            if (strXMLBody.Length == 0)
            {
                m_ServiceStatus.State = State.Error;
                m_ServiceStatus.StateDescription = "Invalid NGScanServer status return value";
                m_Reporter.Error(m_ServiceStatus.GetString());
                m_ServiceStatus.Error.HResult = 0x115; // invalid format
                // An empty reply sets Error with 0x115 and returns the same bare FAILED status
                // XML.
                Cmd.strXMLBody = m_ServiceStatus.GetXmlString("FAILED");
                return;
            }
            Cmd.strXMLBody = strXMLBody;
        }

        /// <summary>
        /// Returns the sessionid attribute of the first NGIS_HEADER element anywhere in the header.
        /// For example, NGIS_HEADER sessionid="42" gives 42. It returns 0 when there is no such
        /// element, and also, after logging, when the XML cannot be parsed or the attribute is
        /// missing or not a valid unsigned number.
        /// </summary>
        public ulong ReadSCSSessionID(string strXMLCmdHeader)
        {
            ulong ulSCSSessionID = 0;
            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(strXMLCmdHeader);
                var strXPath =
                    "//NGIS_HEADER";
                XmlNode node = xmldoc.SelectSingleNode(strXPath);
                if (node != null)
                {
                    ulSCSSessionID =
                        Convert.ToUInt64(node.Attributes.GetNamedItem("sessionid").Value);
                }
            }
            catch (Exception e)
            {
                m_Reporter.Error("No SCS session ID found: " + e.Message);
            }
            return ulSCSSessionID;
        }
    }
}
