/*
 * Runs a TCP command server that serves one client per listening run. It reads length-prefixed
 * UTF-16 XML commands, passes them to a task manager plug-in, and writes each command back with
 * the resulting status. StartService loads or creates the configuration, sets up logging, loads
 * plug-ins and starts the listener. StartListening then runs one connection on a pooled thread,
 * and CBRecoServerListeningEnd clears IsListening when that connection ends. Initialize turns an
 * EXAM or service document into a command for the manager; the conversion sets m_ScanID and
 * m_DestinationPath, and later status polling and plug-in release read them back.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using norvaLin.Services.Reconstruction.CBReco;
using norvaLin.Services.Threading;
using norvaLin.Utilities.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.Threading;
using System.Security.Authentication;
using System.Runtime.ExceptionServices;

namespace norvaLin.Services.Reconstruction.CBReco
{
    #region CBReco Server

    /// <summary>
    /// Exposes the ICBRecoServer members twice: as public calls, and through ProcessCommand for
    /// commands that arrive over the socket. The two paths share the same task manager, scan fields
    /// and cached status.
    /// </summary>
    public class CBRecoServer : ICBRecoServer
    {
        /// <summary>
        /// Raised from CBRecoServerListeningEnd with a null address and port 0, and only when the
        /// listening run ended without a stop request.
        /// </summary>
        public event SignalEventHandler ClientDisconnected;
        /// <summary>
        /// Raised from the listening thread with the remote address and port as soon as a client
        /// has been accepted.
        /// </summary>
        public event SignalEventHandler ClientConnected;

        /// <summary>
        /// The lock is static, so every instance shares it. The flag is set to true by
        /// StartListening before the worker starts and back to false by CBRecoServerListeningEnd;
        /// StopService polls it to know when the worker has finished.
        /// </summary>
        private static readonly object runningLock = new object();
        public bool IsListening
        {
            get
            {
                lock (runningLock)
                {
                    return m_IsListening;
                }
            }
            set
            {
                lock (runningLock)
                {
                    m_IsListening = value;
                }
            }
        }

        /// <summary>
        /// Set by StopService. ReceiveData and WaitForPendingConnection check it on every 100 ms
        /// poll so they can leave their loops. CBRecoServerListeningEnd resets it to false, so a
        /// later StartListening is not ended at once.
        /// </summary>
        private static readonly object stoppingLock = new object();
        public bool IsStopping
        {
            get
            {
                lock (stoppingLock)
                {
                    return m_IsStopping;
                }
            }
            set
            {
                lock (stoppingLock)
                {
                    m_IsStopping = value;
                }
            }
        }

        /// <summary>
        /// The folder of the executing assembly. StartService passes it as the plug-in search path.
        /// </summary>
        public string WorkingDirectory
        {
            get 
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Always throws. Callers rely on this, so the code after a ThrowError call never runs. The
        /// TaskError takes this class's full name as its source; the catch blocks in Initialize,
        /// Command and the other members route it to ProcessException(TaskException).
        /// </summary>
        public void ThrowError(string errorName, string errorMsg)
        {
            TaskError error = new TaskError(errorName, errorMsg, GetType().FullName);
            throw new TaskException(error);
        }

        /// <summary>
        /// Builds a &lt;Reco&gt; document with children in the order RecoParams, Correction, FBP,
        /// Projection. It writes the document as "&lt;ScanID&gt;_cbreco.xml" into the data
        /// container folder and returns its unindented XML. It throws a TaskException when there is
        /// no data container path, no COMPOSITES element, or neither a Correction nor an FBP
        /// description.
        /// </summary>
        private string ConvertCBExamToReco(string parameters)
        {
            // Create ReconstructionCommand
            XmlDocument commandDoc = new XmlDocument();
            commandDoc.LoadXml("<Reco></Reco>");

            TaskParams tobeSerialized = new TaskParams();
            tobeSerialized.Description = "Created from " + Assembly.GetExecutingAssembly().FullName;
            tobeSerialized.RecoServerVersion = m_ServerConfig.CBRecoVersion;

            XmlDocument inputXMLDoc = new XmlDocument();
            inputXMLDoc.LoadXml(parameters);

            XmlNode commandRoot = inputXMLDoc.DocumentElement;
            // ParseDataContainer throws when it finds no path, so DestinationPath is never null or
            // empty after this line.
            tobeSerialized.DestinationPath = this.ParseDataContainer(commandRoot);

            // From here commandRoot is the COMPOSITES element, and every later lookup is relative
            // to it.
            commandRoot = inputXMLDoc.SelectSingleNode(".//EXAM//TAKE//COMPOSITES");
            if (commandRoot == null)
            {
                this.ThrowError("ConvertCBExamToRecoLASTCHECK", "No Command Found.");
            }

            // Only the Scan composite is searched. When its ScanData component is missing, ScanID
            // and ImageInCount keep the TaskParams defaults, and the file name written at the end
            // is built from that ScanID.
            XmlNode dataEl = commandRoot.SelectSingleNode(".//COMPOSITE[@name='Scan']/COMPONENTS/COMPONENT[@name='ScanData']");
            if (dataEl != null)
            {
                this.ParseScanData(dataEl, ref tobeSerialized);
            }

            //=== Save RecoParams to Reco Outputxml
            XmlDocument xmlRecoParams = new XmlDocument();

            // The serialized TaskParams root element is thrown away; only its children are copied
            // under a RecoParams element, so the element names inside come from the serializer.
            string xmlParams = GenericSerializer<TaskParams>.GetXmlString(tobeSerialized);
            xmlRecoParams.LoadXml(xmlParams);

            XmlNode newNodeRecoParams = commandDoc.CreateElement("RecoParams");
            newNodeRecoParams.InnerXml = xmlRecoParams.DocumentElement.InnerXml;
            commandDoc.DocumentElement.AppendChild(newNodeRecoParams);

            //=== Correction
            dataEl = commandRoot.SelectSingleNode(".//COMPOSITE[@name='Scan']/COMPONENTS/COMPONENT[@name='CorrectedImages']");

            // Yields null when the CorrectedImages component is missing or has no
            // NGDataDescription value; in that case no Correction child is added.
            XmlNode correctionEl = this.GetDataDescriptionNode(commandDoc, dataEl, "Correction");
            if (correctionEl != null)
            {
                this.m_CBRecoLogger.Info(string.Format("correctionEl: {0}", correctionEl.OuterXml));
                this.WriteLog("Add Correction Command.");
                commandDoc.DocumentElement.AppendChild(correctionEl);
            }

            //=== FBP
            dataEl = commandRoot.SelectSingleNode(".//COMPOSITE/COMPONENTS/COMPONENT[@name='Volume']");
            // Unlike Correction, the Volume component is looked up in any composite, not only in
            // Scan.
            XmlNode fbpEl = this.GetDataDescriptionNode(commandDoc, dataEl, "FBP");
            if (fbpEl != null)
            {
                this.WriteLog("Add FBP Command.");
                commandDoc.DocumentElement.AppendChild(fbpEl);
            }

            //=== Projection
            XmlNode projectionEl = null;
            // Matches components whose name before the first underscore is "Projection". For
            // example, "Projection_1" and "Projection_Pano" match, but a bare "Projection" does
            // not, because substring-before returns an empty string when there is no underscore.
            XmlNodeList dataNodeList = commandRoot.SelectNodes(".//COMPOSITE/COMPONENTS/COMPONENT[substring-before(@name,'_')='Projection']");
            foreach (XmlNode projectionDataEl in dataNodeList)
            {
                XmlNode projEl = this.GetDataDescriptionNode(commandDoc, projectionDataEl, "Projection");
                if (projEl != null)
                {
                    // The first description that yields a node becomes the single Projection
                    // element. Later ones add only their ProjectionPlugin nodes to it.
                    if (projectionEl == null)
                    {
                        projectionEl = projEl;
                    }
                    else
                    {
                        XmlNodeList nodeList = projEl.SelectNodes(".//ProjectionPlugin");
                        // The list is copied first because AppendChild moves each node out of
                        // projEl. Both nodes belong to commandDoc, so no ImportNode is needed.
                        foreach (XmlNode node in nodeList.Cast<XmlNode>().ToList())
                        {
                            projectionEl.AppendChild(node);
                        }
                    }
                }
            }
            
            if (projectionEl != null)
            {
                // Guarantees a ProjectionParams child even when none of the merged descriptions
                // had one.
                if (projectionEl.SelectSingleNode(".//ProjectionParams") == null)
                {
                    projectionEl.AppendChild(commandDoc.CreateElement("ProjectionParams"));
                }
                this.m_CBRecoLogger.Info(string.Format("projectionEl: {0}", projectionEl.OuterXml));
                this.WriteLog("Add Projection Command.");
                commandDoc.DocumentElement.AppendChild(projectionEl);
            }

            // A Projection element alone does not count as a command. When this check fails the
            // method throws before writing the file or updating m_ScanID and m_DestinationPath.
            if (null == correctionEl && null == fbpEl)
            {
                this.ThrowError("ConvertCBExamToRecoLASTCHECK", "No Command Found.");
            }

            // Captured before saving, so the return value is the compact XML, while the file on
            // disk gets the indented form.
            string outString = commandDoc.InnerXml;

            if (false == Directory.Exists(tobeSerialized.DestinationPath))
            {
                Directory.CreateDirectory(tobeSerialized.DestinationPath);
            }
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;

            // For example, ScanID "S1" and destination "D:\Data\S1" give
            // "D:\Data\S1\S1_cbreco.xml".
            string filePath = Path.Combine(tobeSerialized.DestinationPath, tobeSerialized.ScanID + "_cbreco.xml");
            using (XmlWriter xmlWriter = XmlWriter.Create(filePath, writerSettings))
            {
                commandDoc.Save(xmlWriter);
            }

            // These are set only after the file is written. FinishInputCommand,
            // RemoveProjectionComponentsInExam and Initialize use them to find this scan's files.
            m_ScanID = tobeSerialized.ScanID;
            m_DestinationPath = tobeSerialized.DestinationPath;

            return outString;
        }

        /// <summary>
        /// Builds a &lt;Service&gt; document: ServiceParams from the ScanData element, followed by
        /// deep copies of the first Correction, Calibration and Custom elements found anywhere in
        /// the input. At least one of the three must be present. Unlike the exam path, a ScanData
        /// element is required here.
        /// </summary>
        private string ConvertCBServiceToService(string parameters)
        {
            // Create ReconstructionCommand
            XmlDocument commandDoc = new XmlDocument();
            commandDoc.LoadXml("<Service></Service>");

            TaskParams tobeSerialized = new TaskParams();
            tobeSerialized.Description = "Created from " + Assembly.GetExecutingAssembly().FullName;
            tobeSerialized.RecoServerVersion = m_ServerConfig.CBRecoVersion;

            XmlDocument inputXMLDoc = new XmlDocument();
            inputXMLDoc.LoadXml(parameters);

            XmlElement recoRoot = inputXMLDoc.DocumentElement;
            tobeSerialized.DestinationPath = this.ParseDataContainer(recoRoot);

            // Searches for an element named ScanData, not a component attribute. ParseScanData
            // then reads the PROPERTIES/PROPERTY entries below it.
            XmlNode dataEl = inputXMLDoc.SelectSingleNode(".//ScanData");
            if (dataEl == null)
            {
                this.ThrowError("ConvertCBServiceToServiceScanData", "Error with ScanData Element in xml Command.");
            }
            this.ParseScanData(dataEl, ref tobeSerialized);

            //=== Save RecoParams to Reco Outputxml
            XmlDocument xmlRecoParams = new XmlDocument();

            string xmlParams = GenericSerializer<TaskParams>.GetXmlString(tobeSerialized);
            xmlRecoParams.LoadXml(xmlParams);

            XmlElement newNodeRecoParams = commandDoc.CreateElement("ServiceParams");
            newNodeRecoParams.InnerXml = xmlRecoParams.DocumentElement.InnerXml;
            commandDoc.DocumentElement.AppendChild(newNodeRecoParams);

            //=== Correction
            XmlNode correctionEl = null;
            dataEl = inputXMLDoc.SelectSingleNode(".//Correction");
            if (dataEl != null)
            {
                // ImportNode makes a deep copy owned by commandDoc; a node from inputXMLDoc could
                // not be appended directly.
                correctionEl = commandDoc.ImportNode(dataEl, true);
                this.WriteLog("Add Correction Command.");
                commandDoc.DocumentElement.AppendChild(correctionEl);
            }

            //=== Calibration
            XmlNode calibrationEl = null;
            dataEl = inputXMLDoc.SelectSingleNode(".//Calibration");
            if (dataEl != null)
            {
                calibrationEl = commandDoc.ImportNode(dataEl, true);
                this.WriteLog("Add Calibration Command.");
                commandDoc.DocumentElement.AppendChild(calibrationEl);
            }

            //=== Custom
            XmlNode customEl = null;
            dataEl = inputXMLDoc.SelectSingleNode(".//Custom");
            if (dataEl != null)
            {
                customEl = commandDoc.ImportNode(dataEl, true);
                this.WriteLog("Add Custom Command.");
                commandDoc.DocumentElement.AppendChild(customEl);
            }

            // Throws after the parameter section is built but before anything is saved, so the
            // fields and the file stay unchanged.
            if (null == correctionEl && null == calibrationEl && null == customEl)
            {
                this.ThrowError("ConvertCBServiceToServiceLASTCHECK", "No Command Found.");
            }

            string outString = commandDoc.InnerXml;

            // Unlike the exam path, the scan fields are set before saving, and the file is saved
            // without indentation settings.
            m_ScanID = tobeSerialized.ScanID;
            m_DestinationPath = tobeSerialized.DestinationPath;

            if (false == Directory.Exists(m_DestinationPath))
            {
                Directory.CreateDirectory(m_DestinationPath);
            }
            commandDoc.Save(Path.Combine(m_DestinationPath, m_ScanID + "_cbreco.xml"));

            return outString;
        }

        /// <summary>
        /// The path starts with ".//", so the PROPERTY may sit at any depth under node, and the
        /// first match wins. A missing property and an empty value both return string.Empty, so
        /// callers cannot tell the two apart.
        /// </summary>
        private string GetPropertyValueString(XmlNode node, string strPropertyValueName)
        {
            string searchPropertyValue = string.Format(".//PROPERTIES/PROPERTY[@name='{0}']/@value", strPropertyValueName);
            XmlNode propValNode = node.SelectSingleNode(searchPropertyValue);
            if (propValNode == null)
            {
                return string.Empty;
            }
            return propValNode.InnerText;
        }

        /// <summary>
        /// The NGDataDescription value is XML text stored inside an attribute. Assigning it to
        /// InnerXml parses it into children of a new element named strNodeName, so malformed text
        /// throws XmlException. For example, "&lt;ProjectionPlugin&gt;…&lt;/ProjectionPlugin&gt;"
        /// becomes
        /// &lt;Projection&gt;&lt;ProjectionPlugin&gt;…&lt;/ProjectionPlugin&gt;&lt;/Projection&gt;.
        /// The element is created in doc but not attached to it.
        /// </summary>
        private XmlNode GetDataDescriptionNode(XmlDocument doc, XmlNode node, string strNodeName)
        {
            if (node == null)
            {
                return null;
            }
            XmlNode nodeCreated = null;
            string strDataDescription = this.GetPropertyValueString(node, "NGDataDescription");
            if (!string.IsNullOrEmpty(strDataDescription))
            {
                nodeCreated = doc.CreateElement(strNodeName);
                nodeCreated.InnerXml = strDataDescription;
            }
            return nodeCreated;
        }

        /// <summary>
        /// Fills ScanID from the NGSESSIONID property, which is mandatory, and ImageInCount from
        /// NGNOPARTIMG, which is optional and defaults to 200.
        /// </summary>
        private void ParseScanData(XmlNode dataEl, ref TaskParams scanparams)
        {
            scanparams.ScanID = this.GetPropertyValueString(dataEl, sessionIDTagName);

            string strNoPartImg = this.GetPropertyValueString(dataEl, nopartimgTagName);

            if (string.IsNullOrEmpty(scanparams.ScanID))
            {
                this.ThrowError("ParseScanDataSessionID", "SessionID not found in xml Command.");
            }
            else
            {
                this.WriteLog("SessionID found: " + scanparams.ScanID);
            }

            if (string.IsNullOrEmpty(strNoPartImg))
            {
               scanparams.ImageInCount = 200;
               this.WriteLog("NoPartImg Default value: " + scanparams.ImageInCount);
            }
            else
            {
                // uint.Parse throws for text that is not numeric or is negative. For example, "-5"
                // raises OverflowException. On an unsigned value the check below only catches 0,
                // which is raised to 1.
                scanparams.ImageInCount = uint.Parse(strNoPartImg);
                if (scanparams.ImageInCount <= 0)
                {
                    scanparams.ImageInCount = 1;
                }
                this.WriteLog("NoPartImg found: " + scanparams.ImageInCount);
            }
        }

        /// <summary>
        /// Uses the first DATACONTAINER descendant. It prefers the fullpathalias attribute and
        /// falls back to fullpath when the alias is missing or empty. It throws when neither yields
        /// a path, so it never returns null or empty.
        /// </summary>
        private string ParseDataContainer(XmlNode commandRoot)
        {
            string strDestinationPath = null;

            XmlNode dataEl = commandRoot.SelectSingleNode(".//DATACONTAINER");
            if (dataEl != null)
            {
                XmlNode atr = dataEl.SelectSingleNode("@fullpathalias");
                if (atr != null)
                {
                    strDestinationPath = atr.Value;
                    this.m_CBRecoLogger.Info("Fullpathalias = " + strDestinationPath);
                }
                
                if (string.IsNullOrEmpty(strDestinationPath))
                {
                    atr = dataEl.SelectSingleNode("@fullpath");
                    if (atr != null)
                    {
                        strDestinationPath = atr.Value;
                    }
                    // Logged even when no fullpath attribute exists; in that case the line reads
                    // just "Fullpath = ".
                    this.m_CBRecoLogger.Info("Fullpath = " + strDestinationPath);
                }
            }

            if (string.IsNullOrEmpty(strDestinationPath))
            {
                ThrowError("ConvertCBExamToRecoDATACONTAINER", "Error with Datacontainer Element in xml Command.");
            }

            return strDestinationPath;
        }

        /// <summary>
        /// Produces a STATUS element holding an ERROR element with MESSAGE, TIME, SOURCE and
        /// STACKTRACE children. The SOURCE text is fixed to "CBRecoServer" and STACKTRACE is always
        /// written empty. Command returns this answer instead of the task status.
        /// </summary>
        private string GetXMLAnswerString(
            string strStatusValue,
            string strErrorMsg,
            int nResulterror,
            string strStackTrace,
            string strSource)
        {
            
            int dErrorCode = nResulterror;
            // Uses local time in the current culture's default format.
            string strDate = DateTime.Now.ToString();

            string strXml;
            using (StringWriter strWriter = new StringWriter())
            {
                using (XmlTextWriter textWriter = new XmlTextWriter(strWriter))
                {
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartElement("STATUS");
                    textWriter.WriteAttributeString("value", strStatusValue);
                    textWriter.WriteStartElement("ERROR");
                    textWriter.WriteAttributeString("value", dErrorCode.ToString());
                    // Eight-digit hex of the code. For example, 255 gives "000000FF", and -1 gives
                    // "FFFFFFFF" because negative ints are formatted in two's complement.
                    textWriter.WriteAttributeString("hex", dErrorCode.ToString("X8"));
                    textWriter.WriteWhitespace("\n");
                    textWriter.WriteElementString("MESSAGE", strErrorMsg);
                    textWriter.WriteWhitespace("\n");
                    textWriter.WriteElementString("TIME", strDate);
                    textWriter.WriteWhitespace("\n");
                    textWriter.WriteElementString("SOURCE", "CBRecoServer");
                    textWriter.WriteWhitespace("\n");
                    textWriter.WriteElementString("STACKTRACE", "");
                    textWriter.WriteWhitespace("\n");
                    textWriter.WriteEndElement();
                    // Flushed before the StringWriter is read, so all buffered output is part of
                    // strXml.
                    textWriter.Flush();
                    textWriter.Close();
                }

                strXml = strWriter.ToString();
            }
            return strXml;
        }

        /// <summary>
        /// Parses each NGDataDescription value of a Projection_* component inside a temporary
        /// &lt;Projection&gt; document. ProjectionPlugin nodes selected there are imported into one
        /// shared Projection element under &lt;Reco&gt;. Returns the outer XML of the Reco element,
        /// which has no children when nothing was selected.
        /// </summary>
        private string ConvertXMLComponentsToReco(string xmlComponent)
        {
            XmlDocument compPLUGINSXml = new XmlDocument();
            compPLUGINSXml.LoadXml(xmlComponent);

            XmlElement root = compPLUGINSXml.DocumentElement;

            XmlDocument recoPLUGINSXml = new XmlDocument();
            recoPLUGINSXml.LoadXml("<Reco></Reco>");

            XmlNodeList nodeListResult = root.SelectNodes(".//COMPONENT[substring-before(@name,'_')='Projection']/PROPERTIES/PROPERTY[@name='NGDataDescription']/@value");

            XmlElement ProjectionElement = null;
            foreach (XmlNode nodeResult in nodeListResult)
            {
                XmlDocument projectionXml = new XmlDocument();
                projectionXml.LoadXml("<Projection></Projection>");
                projectionXml.DocumentElement.InnerXml = nodeResult.InnerText;

                XmlNodeList nodeProjectinList = projectionXml.SelectNodes("ProjectionPlugin");
                foreach (XmlNode nodeProjection in nodeProjectinList)
                {
                    if (ProjectionElement == null)
                    {
                        // Created only when the first plugin node appears, so an empty result has
                        // no Projection child at all.
                        ProjectionElement = recoPLUGINSXml.CreateElement("Projection");
                    }

                    // ImportNode is needed because the node belongs to the temporary projectionXml
                    // document.
                    ProjectionElement.AppendChild(recoPLUGINSXml.ImportNode(nodeProjection, true));
                }
            }

            if (ProjectionElement != null)
            {
                this.m_CBRecoLogger.Info(string.Format("projectionOutEl: {0}", ProjectionElement.OuterXml));
                recoPLUGINSXml.DocumentElement.AppendChild(ProjectionElement);
            }

            string strReco = recoPLUGINSXml.DocumentElement.OuterXml;
            this.m_CBRecoLogger.Info(strReco);
            return strReco;
        }

        #region CBReco Info
        /// <summary>
        /// Property names that ParseScanData looks up through GetPropertyValueString.
        /// </summary>
        private const string sessionIDTagName = "NGSESSIONID";
        private const string nopartimgTagName = "NGNOPARTIMG";

        /// <summary>
        /// Used as the logger name and inside every console and reporter log line.
        /// </summary>
        private string m_Name = "CBRecoServer";
        private Logger m_CBRecoLogger;
        private CBRecoConfig m_ServerConfig;
        private CBRecoServerParams m_ServerParams;
        private TaskManager m_TaskManager;

        /// <summary>
        /// The remote port of the connected client, or -1 when there is none. The listening thread
        /// sets it and Disconnect resets it.
        /// </summary>
        private int m_ClientID;
        /// <summary>
        /// SetInformation replaces the whole table through Interlocked.Exchange instead of editing
        /// it. Readers on the reporter and remote paths therefore get either the old table or the
        /// new one, never a half-filled one.
        /// </summary>
        private Hashtable m_Information;
        private TcpListener m_Server;
        private string m_ConfigDir;
        private string m_DestinationPath;
        private string m_ScanID;
        private bool m_IsListening;
        private bool m_IsStopping;
        /// <summary>
        /// True while no exam result is waiting to be written back. NextImage sets it to false, and
        /// FinishInputCommand sets it to true once before it writes the STATUS.
        /// </summary>
        private bool m_InputCommandIsFinished;
        private TcpChannel m_ServerChannel;
        private CBRecoReporter m_Reporter;
        private ObjRef m_ReporterObj;

        #endregion

        #region Public Member

        /// <summary>
        /// Seeds m_ManagerStatus with a default TaskStatus XML. Status then has something to return
        /// even before a task manager exists, or when reading it fails.
        /// </summary>
        public CBRecoServer()
        {
            //Initialize Parameter
            IsListening = false;
            IsStopping = false;
            m_ServerConfig = new CBRecoConfig();
            m_ServerParams = new CBRecoServerParams();
            m_ClientID = -1;
            m_InputCommandIsFinished = true;
            TaskStatus status = new TaskStatus();
            m_ManagerStatus = GenericSerializer<TaskStatus>.GetXmlString(status);
        }

        /// <summary>
        /// Publishes a remoting reporter on a TCP channel at ServerPort + 1; for example, port 5000
        /// gives 5001. The port is read from whatever m_ServerParams holds at call time, so calling
        /// this before StartService uses the constructor defaults. The Full type filter level lets
        /// richer types such as progress objects be deserialized across the channel.
        /// </summary>
        public void StartReporter()
        {
            //Make sure we have a serialized Transportable object -> TaskProgress
            BinaryServerFormatterSinkProvider ReporterServerProv = new BinaryServerFormatterSinkProvider();
            ReporterServerProv.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
            BinaryClientFormatterSinkProvider ReporterClientProv = new BinaryClientFormatterSinkProvider();

            IDictionary propsReporter = new Hashtable();
            propsReporter["port"] = (m_ServerParams.ServerPort + 1).ToString();
            propsReporter["name"] = "CBRecoReporterTcpClient";
            propsReporter["typeFilterLevel"] = "Full";
            m_ServerChannel = new TcpChannel(propsReporter, ReporterClientProv, ReporterServerProv);
            ChannelServices.RegisterChannel(m_ServerChannel, true);
            m_Reporter = new CBRecoReporter();
            // Publish object 
            m_ReporterObj = RemotingServices.Marshal(m_Reporter, "CBRecoReporter");
            // The Information getter builds a table without client details when none exists yet.
            m_Reporter.SetServerInformation(this.Information);
            //Log
            this.WriteLog(string.Format("Register Reporter: {0}", m_ReporterObj.URI));
        }

        /// <summary>
        /// Unpublishes the reporter and unregisters its channel. A failure is only logged. If
        /// Unmarshal or Disconnect throws, m_Reporter stays set, and WriteLog keeps forwarding to
        /// it.
        /// </summary>
        public void StopReporter()
        {
            if (null == m_Reporter)
            {
                return;
            }

            //UnPublish object
            try
            {
                RemotingServices.Unmarshal(m_ReporterObj);
                RemotingServices.Disconnect(m_Reporter);
                m_Reporter = null;
                ChannelServices.UnregisterChannel(m_ServerChannel);
            }
            catch (Exception ex)
            {
                this.WriteLog("Reporter Stop Exception " + ex.Message);
            }
            
            //Log
            this.WriteLog("Reporter Stopped.");
        }

        /// <summary>
        /// Debug messages go only to the logger, and only when one exists. Info messages get a
        /// timestamped prefix, for example "&lt;time&gt; - INFO CBRecoServer - Started.", and go to
        /// the console, the logger and the reporter. Console failures are swallowed so that logging
        /// works without a console.
        /// </summary>
        private void WriteLog(string log, bool isDebug = false)
        {
            if (isDebug)
            {
                if (m_CBRecoLogger != null)
                {
                    m_CBRecoLogger.Debug(log);
                }
            }
            else
            {
                string logMsg = string.Format("{0} - INFO {1} - {2}", DateTime.Now.ToString(), m_Name, log);
                try
                {
                    Console.WriteLine(logMsg);
                }
                catch (Exception) { }
                if (m_CBRecoLogger != null)
                {
                    m_CBRecoLogger.Info(log);
                }
                if (m_Reporter != null)
                {
                    m_Reporter.WriteLog(logMsg);
                }
            }
        }

        /// <summary>
        /// Same three targets as the info branch of WriteLog, with an ERROR prefix, but it is never
        /// limited to the logger.
        /// </summary>
        private void WriteError(string log)
        {
            string logMsg = string.Format("{0} - ERROR {1} - {2}", DateTime.Now.ToString(), m_Name, log);
            try
            {
                Console.WriteLine(logMsg);
            }
            catch (Exception) { }
            if (m_CBRecoLogger != null)
            {
                m_CBRecoLogger.Error(log);
            }
            if (m_Reporter != null)
            {
                m_Reporter.WriteLog(logMsg);
            }
        }

        /// <summary>
        /// The first call creates the logger. Later calls rebuild the file appender only when a
        /// scan ID is set, or when the process started on an earlier day than today. For example,
        /// with no scan and a process started today, the call returns at once. Initialize calls
        /// this before clearing m_ScanID, so the check sees the previous scan's ID.
        /// </summary>
        public void InitLogging()
        {
            if (null == this.m_CBRecoLogger)
            {
                this.m_CBRecoLogger = new Logger(this.m_Name);
            }
            else
            {
                if (string.IsNullOrEmpty(this.m_ScanID))
                {
                    DateTime dateNow = DateTime.Now;
                    DateTime dateFromProcess = Process.GetCurrentProcess().StartTime;
                    if (dateNow.Date == dateFromProcess.Date)
                    {
                        return;
                    }
                }
                this.m_CBRecoLogger.RemoveAllAppender();
            }

            // The log folder and retention days come from the server parameters, so StartService
            // has to load them before calling this.
            this.m_CBRecoLogger.AddFileAppender(m_ServerParams.LogPath);
            this.m_CBRecoLogger.SetLevel("ALL");

            this.m_CBRecoLogger.CleanFileLog(m_ServerParams.LogPath, m_ServerParams.LogDays);

            string version = m_ServerConfig.CBRecoVersion;
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            if (IntPtr.Size == 8)
            {
                version += " x64";
            }
            else
            {
                version += " Win32";
            }
            this.WriteLog(version);

            Process myself = Process.GetCurrentProcess();
            string mySelfInfo = string.Format("ProcessID: {0} Machine: {1} Memory: {2}",
                                       myself.Id,
                                       Environment.MachineName,
                                       myself.PrivateMemorySize64.ToString());
            this.WriteLog(mySelfInfo);
        }

        /// <summary>
        /// Must run before StartListening, because it creates m_Server and m_TaskManager, which the
        /// listening thread and ProcessCommand use. Steps: ensure the config folder exists, load or
        /// create the parameter file, initialise logging, load plug-ins, then bind the listener.
        /// </summary>
        public void StartService()
        {
            this.WriteLog(string.Format("Started."));
            //Get Config Dir
            m_ConfigDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\evvovik\Config\CBRecoServer\";
            if (!Directory.Exists(m_ConfigDir))
            {
                Directory.CreateDirectory(m_ConfigDir);
            }

            //Load configuration file or create configuration file with default parameters
            //Fill Server Params
            string serverConfigFilename = m_ConfigDir + m_ServerConfig.CBRecoConfigFilename;
            this.WriteLog(string.Format("Using Configuration {0}", serverConfigFilename));
            if (!File.Exists(serverConfigFilename))
            {
                this.WriteLog(string.Format("Create Params {0}", serverConfigFilename));
                // When a new default file is written, LogPath is cleared only while saving and
                // restored afterwards, so the in-memory setting keeps its value.
                string logPath = m_ServerParams.LogPath;
                m_ServerParams.LogPath = null;
                GenericSerializer<CBRecoServerParams>.SaveXml(m_ServerParams, serverConfigFilename);
                m_ServerParams.LogPath = logPath;
            }
            else
            {
                this.WriteLog(string.Format("Read Params {0}", serverConfigFilename));
                m_ServerParams = GenericSerializer<CBRecoServerParams>.LoadXml(serverConfigFilename);
            }

            // Runs after the parameters are loaded, so the log path and retention days come from
            // the configuration file.
            this.InitLogging();

            this.WriteLog(string.Format("Search TaskManagers... {0}", this.WorkingDirectory));
            PluginHost.LoadPlugins(this.WorkingDirectory, m_CBRecoLogger, true);
            // Creates a task manager up front, so GET_STATUS and Status work before any
            // INITIALIZE. The cast throws if the created object is not a TaskManager.
            m_TaskManager = (TaskManager)PluginHost.New("norvaLin.Services.Reconstruction.Reco.RecoManager", typeof(TaskManager));

            if (null != m_Reporter)
            {
                m_Reporter.SetServerInformation(Information);
            }

            string servername = m_ServerParams.ServerName;
            int port = m_ServerParams.ServerPort;
            // Binds to only the first address that DNS returns for ServerName. Pending connections
            // queue after Start, and WaitForPendingConnection polls for them.
            IPAddress ClientAddress = Dns.GetHostEntry(servername).AddressList[0];
            m_Server = new TcpListener(ClientAddress, port);

            string strLog = "Start Server " + ClientAddress.ToString() + ":" + port.ToString();
            this.WriteLog(strLog);
            m_Server.Start();
        }

        /// <summary>
        /// Sets IsStopping, then waits in one-second steps until the listening thread has ended;
        /// its receive and wait loops notice the flag within about 100 ms. If that thread is busy
        /// inside a task manager call, this loop waits for the call to finish. After this,
        /// m_CBRecoLogger is null until InitLogging creates a new one.
        /// </summary>
        public void StopService()
        {
            this.WriteLog("Stopping RecoServer...");
            IsStopping = true;
            while (IsListening)
            {
                System.Threading.Thread.Sleep(1000);
                this.WriteLog("Stopping RecoServer...", true);
            }
            this.StopReporter();
            try
            {
                this.WriteLog("Stopping TCPListener...", true);
                m_Server.Stop();
            }
            catch (Exception e)
            {
                WriteError(e.ToString());
            }
            this.WriteLog("RecoServer Stopped.");
            m_CBRecoLogger.DetachConsoleRedirector();
            m_CBRecoLogger.RemoveAllAppender();
            m_CBRecoLogger = null;         
        }

        /// <summary>
        /// Each call serves at most one client connection; the thread ends after that client.
        /// Setting the flag before BeginInvoke makes a second call return at once. Delegate
        /// BeginInvoke runs the worker on a thread-pool thread, and CBRecoServerListeningEnd runs
        /// when it finishes.
        /// </summary>
        public void StartListening()
        {
            if (IsListening)
            {
                return;
            }

            IsListening = true;

            AsyncListeningDelegate asyncRunDlg = new AsyncListeningDelegate(this.CBRecoServerListeningThread);

            asyncRunDlg.BeginInvoke(new AsyncCallback(this.CBRecoServerListeningEnd), asyncRunDlg);
        }

        /// <summary>
        /// Polls DataAvailable every 100 ms and reads until size bytes have arrived. With
        /// ServerTimeout above 0, the time limit counts from the start of this call, not from the
        /// last byte. For example, with 30, a frame that has not completed 30 s after the call
        /// started fails once a poll finds no data. A timeout is recorded through ProcessException;
        /// both timeout and stop return false.
        /// </summary>
        private bool ReceiveData(ref byte[] data, int size, NetworkStream NetStream)
        {
            DateTime timeStart = DateTime.Now;
            int bytesCnt = 0;

            while (bytesCnt < size)
            {
                if (!NetStream.DataAvailable)
                {
                    if (IsStopping)
                    {
                        string msg = "Stop Listening detected.";
                        this.WriteLog(msg);
                        return false;
                    }

                    Thread.Sleep(100);

                    if (m_ServerParams.ServerTimeout > 0)
                    {
                        if ((DateTime.Now - timeStart).TotalSeconds > m_ServerParams.ServerTimeout)
                        {
                            string strTimeout = string.Format("Server Timeout {0} s.", m_ServerParams.ServerTimeout);
                            ProcessException(new Exception(strTimeout));
                            return false;
                        }
                    }
                }
                else
                {
                    // Read may return fewer bytes than requested, so the offset moves by the
                    // actual count.
                    int cnt = NetStream.Read(data, bytesCnt, size - bytesCnt);
                    bytesCnt += cnt;
                }
            }
            return true;
        }

        /// <summary>
        /// Polls Pending every 100 ms until a client is waiting, or returns false on stop. With a
        /// reporter, once the whole-second part of the elapsed time exceeds 10, the ready line and
        /// server information are pushed again and the timer restarts.
        /// </summary>
        private bool WaitForPendingConnection()
        {
            DateTime timeStart = DateTime.Now;
            while (!m_Server.Pending())
            {
                if (IsStopping)
                {
                    this.WriteLog("Stop Listening detected.");
                    return false;
                }
                Thread.Sleep(100);

                if (null != m_Reporter)
                {
                    if ((DateTime.Now - timeStart).Seconds > 10)
                    {
                        string readyMsg = string.Format("{0} - INFO {1} - Ready for connection...",
                                                        DateTime.Now.ToString(),
                                                        m_Name);
                        m_Reporter.WriteLog(readyMsg);
                        m_Reporter.SetServerInformation(Information);
                        timeStart = DateTime.Now;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// One frame is 8 ASCII decimal digits giving the payload byte count, followed by that many
        /// bytes of UTF-16 little-endian XML. For example, "00000120" is followed by 120 bytes,
        /// which is 60 characters. If the XML fails to parse, the error is logged and the next
        /// frame is read. A header that is not numeric throws, and the listening thread catches it.
        /// Returns null on stop or timeout.
        /// </summary>
        private CBRecoCommand ReceiveCommand(NetworkStream stream)
        {
            CBRecoCommand inputCommand = null;
            while (null == inputCommand)
            {
                int MessageLength;

                //Receive Length
                {
                    UnicodeEncoding uniEncoding = new UnicodeEncoding();
                    byte[] dataLength = new byte[8];

                    if (!this.ReceiveData(ref dataLength, 8, stream))
                    {
                        return null;
                    }

                    string length = System.Text.Encoding.ASCII.GetString(dataLength);
                    MessageLength = int.Parse(length);
                }

                //Receive Command
                byte[] data = new byte[MessageLength];
                if (!ReceiveData(ref data, MessageLength, stream))
                {
                    return null;
                }

                // Any bytes already buffered beyond the frame are read and discarded. The exchange
                // therefore relies on one frame per request and answer.
                while (stream.DataAvailable)
                {
                    stream.ReadByte();
                }

                UnicodeEncoding encoding = new UnicodeEncoding();
                string strCommand = encoding.GetString(data, 0, MessageLength);

                try
                {
                    inputCommand = CBRecoCommand.FromXml(strCommand);
                }
                catch (Exception e)
                {
                    WriteError(e.Message);
                }
            }
            return inputCommand;
        }

        /// <summary>
        /// Uses the same framing as ReceiveCommand. The header is the byte length of the UTF-16
        /// payload padded to 8 digits; for example, 240 bytes give "00000240".
        /// </summary>
        private void SendCommandAnswer(NetworkStream stream, CBRecoCommand command)
        {
            string strAnswerCommand = command.GetXmlString();

            UnicodeEncoding encoding = new UnicodeEncoding();
            byte[] dataCommand = encoding.GetBytes(strAnswerCommand);

            string strFormat = "D" + 8.ToString();
            string str = dataCommand.Length.ToString(strFormat);

            byte[] dataLength = System.Text.Encoding.ASCII.GetBytes(str);

            byte[] send = new byte[dataLength.Length + dataCommand.Length];
            Array.Copy(dataLength, send, dataLength.Length);
            Array.Copy(dataCommand, 0, send, dataLength.Length, dataCommand.Length);
            stream.Write(send, 0, send.Length);
        }

        /// <summary>
        /// Command names are matched case-insensitively through ToUpperInvariant. tobereleased
        /// becomes true on INITIALIZE and false on RELEASE, so the listening thread knows whether
        /// to force a Release. Only DISCONNECT returns false, which ends the connection after its
        /// answer. An unknown name is logged and the command goes back unchanged.
        /// </summary>
        private bool ProcessCommand(ref CBRecoCommand command, ref bool tobereleased)
        {
            bool keepConnection = true;
            string commandName = command.Name.ToUpperInvariant();
            string progressInfo = "";
            this.WriteLog("Command received: " + commandName);

            switch (commandName)
            {
                case "INITIALIZE":
                    command.Status = this.Initialize(command.Parameters);
                    tobereleased = true;
                    break;
                case "START":
                    command.Status = this.Start();
                    break;
                case "STOP":
                    command.Status = this.Stop();
                    break;
                case "NEXTIMAGE":
                    command.Status = this.NextImage(command.Parameters);
                    break;
                case "RELEASE":
                    tobereleased = false;
                    command.Status = this.Release();
                    break;
                case "GET_STATUS":
                    command.Status = this.Status;
                    // Appends the manager's progress description to the debug log line written
                    // below.
                    progressInfo = " | " + m_TaskManager.Status.ProgressDescription;
                    break;
                case "DISCONNECT":
                    command.Status = this.Status;
                    this.Disconnect();
                    keepConnection = false;
                    break;
                case "INFORMATION":
                    command.Status = this.Status;
                    // INFORMATION replaces the request parameters with the server information
                    // table serialized as XML.
                    command.Parameters = CBRecoCommand.GetInfoXmlString(Information);
                    break;
                case "COMMAND":
                    command.Status = this.Command(command.Parameters);
                    break;
                default:
                    this.WriteError("Command Invalid: " + commandName);
                    break;
            }

            // Needs a task manager, which StartService or Initialize creates.
            TaskState state = m_TaskManager.Status.State;
            this.WriteLog("Command executed: " + commandName + " : " + state + progressInfo, true);
            return keepConnection;
        }

        /// <summary>
        /// The attribute lets the catch blocks below receive corrupted-state exceptions such as
        /// access violations, which .NET Framework does not deliver to ordinary catch blocks. Flow:
        /// wait for a client, accept it, update the information, run the receive–process–answer
        /// loop, and clean up in finally.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void CBRecoServerListeningThread()
        {
            bool connected = false;
            try
            {
                this.WriteLog("Ready for connection...");
                if (!this.WaitForPendingConnection())
                {
                    return;
                }

                using (TcpClient socket = m_Server.AcceptTcpClient())
                {
                    // NoDelay sends the small answer frames at once instead of holding them for
                    // Nagle batching.
                    socket.NoDelay = true;
                    socket.SendBufferSize = 32000;
                    socket.ReceiveBufferSize = 32000;

                    // The client ID is the client's remote port; Connect returns it.
                    m_ClientID = ((IPEndPoint)socket.Client.RemoteEndPoint).Port;
                    string strLog = string.Format("New Client Connected: {0}:{1}",
                                        IPAddress.Parse(((IPEndPoint)socket.Client.RemoteEndPoint).Address.ToString()),
                                        ((IPEndPoint)socket.Client.RemoteEndPoint).Port.ToString());

                    this.WriteLog(strLog);
                    ClientConnected(((IPEndPoint)socket.Client.RemoteEndPoint).Address, ((IPEndPoint)socket.Client.RemoteEndPoint).Port);

                    using (NetworkStream stream = socket.GetStream())
                    {
                        this.SetInformation(socket);

                        if (null != m_Reporter)
                        {
                            m_Reporter.SetServerInformation(Information);
                        }

                        bool keepConnection = true;
                        while (keepConnection)
                        {
                            // A null result means a stop request or a timeout. The connection then
                            // ends without an answer, and finally still runs.
                            CBRecoCommand command = this.ReceiveCommand(stream);
                            if (null == command)
                            {
                                return;
                            }

                            keepConnection = this.ProcessCommand(ref command, ref connected);
                            // Every processed command, DISCONNECT included, gets its answer before
                            // the loop checks keepConnection.
                            this.SendCommandAnswer(stream, command);
                        }
                    }
                }
            }
            catch (SocketException e)
            {
                string str = "Socket Error: " + e;
                WriteError(str);
            }
            catch (Exception e)
            {
                string str = "Error system: " + e;
                WriteError(str);
            }
            finally
            {
                // Also runs on the early return when no client arrived; connected is still false
                // then, so no Release is forced. A run that was initialized and never released is
                // released here, so the manager is not left initialized for the next client.
                this.SetInformation(null);
                if (connected)
                {
                    TaskStatus TaskManagerStatus = (TaskStatus)m_TaskManager.Status;
                    this.WriteLog("Forcing Release on CBRecoServerListeningEnd " + TaskManagerStatus.State.ToString(), true);
                    this.Release();
                }
                string strLog = "RunningEnd " + IsStopping.ToString();
                this.WriteLog(strLog, true);
            }
        }

        /// <summary>
        /// Signature shared by ClientConnected and ClientDisconnected.
        /// </summary>
        public delegate void SignalEventHandler(IPAddress address, int port);
        public delegate void AsyncListeningDelegate();

        /// <summary>
        /// Runs when the worker delegate completes. EndInvoke rethrows any exception that escaped
        /// the worker. IsListening is cleared before IsStopping is reset, which ends the wait loop
        /// in StopService.
        /// </summary>
        private void CBRecoServerListeningEnd(IAsyncResult ar)
        {
            AsyncListeningDelegate del = (AsyncListeningDelegate)ar.AsyncState;

            if (del != null)
            {
                del.EndInvoke(ar);
            }

            IsListening = false;
            string strLog = "CBRecoServerListeningEnd " + IsStopping.ToString();
            this.WriteLog(strLog, true);

            if (!IsStopping)
            {
                ClientDisconnected(null, 0);
            }

            IsStopping = false;
        }

        /// <summary>
        /// Records a general exception as the task manager's status error, with the inner message
        /// in parentheses. For example, "Server Timeout 30 s." becomes the error message. If no
        /// manager exists, storing the error fails silently, and the full exception text is still
        /// logged.
        /// </summary>
        private void ProcessException(Exception ex)
        {
            string errorName = "Error system";
            int errorCode = errorName.GetHashCode();

            String errorMessage = ex.Message;
            if (null != ex.InnerException)
            {
                errorMessage += " (" + ex.InnerException.Message + ")";
            }
            
            TaskError error = new TaskError(errorName, errorMessage, this.GetType().FullName);
            try
            {
                m_TaskManager.Status.Error = error;
            }
            catch (Exception) { }
            
            WriteError(Environment.NewLine + 
                        "##### System Error #####" + Environment.NewLine + 
                        ex);
        }

        /// <summary>
        /// Joins the message and stack trace of the exception and of each inner exception into one
        /// string. It stores the TaskException's ErrorInformation as the manager's status error,
        /// then logs the stored error's message, time stamp, source and stack trace.
        /// </summary>
        private void ProcessException(TaskException ex)
        {
            string errorString = Environment.NewLine;

            try
            {
                errorString = ex.Message;
                errorString += ex.StackTrace;

                Exception innerEx = ex.InnerException;
                while (innerEx != null)
                {
                    errorString += "InnerMessage: " + innerEx.Message;
                    errorString += innerEx.StackTrace;
                    innerEx = innerEx.InnerException;
                }

                m_TaskManager.Status.Error = (TaskError)ex.ErrorInformation;
            }
            catch (Exception) { }

            errorString += Environment.NewLine +
                            "##### Task Error #####" + Environment.NewLine +
                            m_TaskManager.Status.Error.Message + Environment.NewLine +
                            m_TaskManager.Status.Error.TimeStamp + Environment.NewLine +
                            m_TaskManager.Status.Error.Source + Environment.NewLine +
                            m_TaskManager.Status.Error.StackTrace + Environment.NewLine;

            WriteError(errorString);
        }
        
        /// <summary>
        /// Called from every Status read, so results are written back as a side effect of polling.
        /// It acts at most once after each NextImage. It loads "&lt;ScanID&gt;.xml", the raw
        /// request saved by Initialize, updates XP views, writes a STATUS value of OK or FAILED,
        /// and saves the file in place.
        /// </summary>
        private void FinishInputCommand(TaskStatus taskStatus)
        {
            // The exam is finished once the task no longer runs, with the plug-ins' outputs known.
            if (m_InputCommandIsFinished || taskStatus.State == TaskState.Failed || taskStatus.State == TaskState.Started)
            {
                return;
            }
            // Set before the file check, so a missing file does not cause another attempt on each
            // poll.
            m_InputCommandIsFinished = true;

            string scanXmlPath = Path.Combine(m_DestinationPath, m_ScanID + ".xml");
            if (!File.Exists(scanXmlPath))
            {
                return;
            }

            XmlDocument commandDoc = new XmlDocument();
            commandDoc.Load(scanXmlPath);

            UpdateVIEWsinExam(ref commandDoc);
            // Only a STATUS element directly under the document root is reused; otherwise one is
            // appended.
            XmlNode commandStatusNode = commandDoc.DocumentElement.SelectSingleNode("STATUS");
            if (commandStatusNode == null)
            {
                commandStatusNode = commandDoc.CreateElement("STATUS");
                commandDoc.DocumentElement.AppendChild(commandStatusNode);
            }

            XmlAttribute commandStatusAttr = commandStatusNode.Attributes["value"];
            if (commandStatusAttr == null)
            {
                commandStatusAttr = commandDoc.CreateAttribute("value");
                commandStatusNode.Attributes.Append(commandStatusAttr);
            }

            TaskError errorInformation = taskStatus.Error;
            if (errorInformation == null)
            {
                commandStatusAttr.InnerXml = "OK";
            }
            else
            {
                commandStatusAttr.InnerXml = "FAILED";
                XmlDocument errorInformationDoc = new XmlDocument();
                errorInformationDoc.LoadXml(GenericSerializer<TaskError>.GetXmlString(errorInformation));
                XmlElement commandErrorElement = commandDoc.CreateElement("Error");
                // On failure, the serialized TaskError fields are copied as children of an Error
                // element under STATUS.
                commandErrorElement.InnerXml = errorInformationDoc.DocumentElement.InnerXml;
                commandStatusNode.AppendChild(commandErrorElement);
            }
            commandDoc.Save(scanXmlPath);
        }

        /// <summary>
        /// The trailing separator makes fromPath count as a folder, so the result is relative to
        /// its contents. For example, from "C:\Data\S1" to "C:\Data\S1\Pano\" gives "Pano": slashes
        /// become backslashes and the trailing one is trimmed.
        /// </summary>
        private string MakeRelativePath(string fromPath, string toPath)
        {
            Uri fromUri = new Uri(fromPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            Uri toUri = new Uri(toPath);
            string relPath = fromUri.MakeRelativeUri(toUri).ToString();
            relPath = relPath.Replace("/", "\\");
            relPath = relPath.TrimEnd(new []{'\\'});
            return relPath;
        }

        /// <summary>
        /// Asks the task manager for plug-in output folders. When a TDIPanoramaProjection entry
        /// exists, every VIEW element with type XP gets a relpath attribute pointing from the
        /// destination folder to that output. It relies on GetPlugInOutPaths filling the dictionary
        /// it receives as null.
        /// </summary>
        private void UpdateVIEWsinExam(ref XmlDocument commandDoc)
        {
            IDictionary<string, string> pluginOutputPaths = null;
            this.m_TaskManager.GetPlugInOutPaths(ref pluginOutputPaths);

            // if there was no Orthopantom(TDIPanoramaProjection) it is useless to check
            if (!pluginOutputPaths.ContainsKey("TDIPanoramaProjection"))
            {
                return;
            }
            
            XmlNodeList commandNodeList = commandDoc.SelectNodes(".//VIEW[@type='XP']");
            foreach (XmlElement viewElement in commandNodeList)
            {
                string relpath = MakeRelativePath(m_DestinationPath, pluginOutputPaths["TDIPanoramaProjection"]);

                XmlNode attrRelPath = viewElement.SelectSingleNode("@relpath");
                if (attrRelPath == null)
                {
                    // With a null namespace this creates the attribute on the element and returns
                    // it, ready for the value assignment below.
                    attrRelPath = viewElement.SetAttributeNode("relpath", null);
                }
                attrRelPath.Value = relpath;
            }
        }

        /// <summary>
        /// Collects the first ProjectionPlugin name from each Projection_* component in the
        /// request. It then removes every component with a matching name from the saved
        /// "&lt;ScanID&gt;.xml" and saves that file. It returns the new XML when something was
        /// removed and null otherwise; the caller converts the result again.
        /// </summary>
        private string RemoveProjectionComponentsInExam(XmlNode nodeCmdReleasePlugins)
        {
            XmlNodeList projectionListToBeReleased = nodeCmdReleasePlugins.SelectNodes(".//COMPONENT[substring-before(@name,'_')='Projection']");
            if (projectionListToBeReleased.Count <= 0)
            {
                return null;
            }

            List<string> pluginsToBeReleased = new List<string>();
            foreach (XmlNode projectionComp in projectionListToBeReleased)
            {
                // The component's own document serves only as the factory for the parsed
                // description node.
                XmlNode projDataDescriptionNode = GetDataDescriptionNode(projectionComp.OwnerDocument, projectionComp, "Projection");
                if (null != projDataDescriptionNode)
                {
                    XmlNode nodePluginName = projDataDescriptionNode.SelectSingleNode(".//ProjectionPlugin/Name");
                    if (nodePluginName != null)
                    {
                        string strPluginName = nodePluginName.InnerText;
                        pluginsToBeReleased.Add(strPluginName);
                    }
                }
            }

            string filePath = Path.Combine(m_DestinationPath, m_ScanID + ".xml");
            XmlDocument originalCommandDoc = new XmlDocument();
            originalCommandDoc.Load(filePath);

            XmlNodeList projectionList = originalCommandDoc.SelectNodes(".//COMPONENT[substring-before(@name,'_')='Projection']");
            bool Released = false;
            // The list is copied first because nodes are removed from the document while it is
            // being walked.
            foreach (XmlNode projectionComp in projectionList.Cast<XmlNode>().ToList())
            {
                XmlNode projDataDescriptionNode = GetDataDescriptionNode(projectionComp.OwnerDocument, projectionComp, "Projection");
                if (null != projDataDescriptionNode)
                {
                    XmlNode nodePluginName = projDataDescriptionNode.SelectSingleNode(".//ProjectionPlugin/Name");
                    if (nodePluginName != null)
                    {
                        string strPluginName = nodePluginName.InnerText;
                        //if true then remove COMPONENT
                        if (pluginsToBeReleased.Exists(
                            delegate(string s)
                            {
                                // An exact, case-sensitive match on the plug-in name.
                                return s == strPluginName;
                            }))
                        {
                            projectionComp.ParentNode.RemoveChild(projectionComp);
                            Released = true;
                        }
                    }
                }
            }
            
            if (Released)
            {
                originalCommandDoc.Save(filePath);
                return originalCommandDoc.InnerXml;
            }

            return null;
        }

        #endregion

        #region ICBServerRemote Member

        /// <summary>
        /// Returns the remote port recorded by the listening thread, or -1 when no client is
        /// connected.
        /// </summary>
        public int Connect(Hashtable clientProps)
        {
            this.WriteLog("New Client Connected.");
            return m_ClientID;
        }

        /// <summary>
        /// Only resets the client ID. The socket itself closes when the listening thread leaves its
        /// loop after answering DISCONNECT.
        /// </summary>
        public void Disconnect()
        {
            this.WriteLog("Client Disconnected.");
            m_ClientID = -1;
        }

        public Hashtable Information
        {
            // Builds a table without client details on first use, so callers never receive null.
            get {
                if (m_Information == null)
                {
                    this.SetInformation(null);
                }
                return m_Information; 
            }
        }

        /// <summary>
        /// Builds a new table with version, assembly location, config folder and a ClientConnected
        /// flag. It adds ClientIP and ClientPort only for a non-null client, then publishes the
        /// table in a single reference swap.
        /// </summary>
        private void SetInformation(TcpClient client)
        {
            Hashtable info = new Hashtable();
            info.Add("Version", m_ServerConfig.CBRecoVersion);
            info.Add("Location", Assembly.GetExecutingAssembly().Location);
            info.Add("ConfigDir", m_ConfigDir);
            bool isClientConnected = false;
            if (client != null)
            {
                isClientConnected = true;
            }
            info.Add("ClientConnected", isClientConnected.ToString());
            if (isClientConnected)
            {
                info.Add("ClientIP", ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                info.Add("ClientPort", ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString());
            }
            Interlocked.Exchange<Hashtable>(ref this.m_Information, info);
        }

        /// <summary>
        /// Prepares a run. It waits for the current manager with WaitForReadyToInitialize (limit
        /// 200000), clears its error, and picks the exam converter when an EXAM element exists
        /// anywhere, otherwise the service converter. It then creates a new manager instance, saves
        /// the raw parameters as "&lt;ScanID&gt;.xml" and passes the converted command to it.
        /// Errors are stored in the status instead of being thrown.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public string Initialize(string parameters)
        {
            try
            {
                this.InitLogging();

                string serializedTask = null;
                // Cleared before conversion, so a failed conversion leaves no stale scan location
                // for FinishInputCommand or RemoveProjectionComponentsInExam.
                m_ScanID = string.Empty;
                m_DestinationPath = string.Empty;

                if (m_TaskManager != null)
                {
                    m_TaskManager.WaitForReadyToInitialize(200000);
                    m_TaskManager.Status.Error = null;
                }

                XmlDocument commandDoc = new XmlDocument();
                commandDoc.LoadXml(parameters);

                XmlNode commandRoot = commandDoc.SelectSingleNode(".//EXAM");
                if (commandRoot != null)
                {
                    this.WriteLog("Instanciate RecoManager.");
                    serializedTask = this.ConvertCBExamToReco(parameters);
                }
                else
                {
                    this.WriteLog("Instanciate ServiceManager.");
                    serializedTask = this.ConvertCBServiceToService(parameters);
                }

                m_TaskManager = (TaskManager)PluginHost.New("norvaLin.Services.Reconstruction.Reco.RecoManager", typeof(TaskManager));
                // Written only after conversion, because the folder and scan ID come from it. The
                // raw request becomes the file that FinishInputCommand later marks with its
                // STATUS.
                using (TextWriter writer = new StreamWriter(Path.Combine(m_DestinationPath, m_ScanID + ".xml")))
                {
                    writer.Write(parameters);
                    writer.Close();
                }
                this.WriteLog(string.Format("Calling Initialize with {0}", serializedTask), true);
 
                m_TaskManager.Initialize(serializedTask);
                this.WriteLog(string.Format("Initialize Called."));
            }
            catch (TaskException tex)
            {
                ProcessException(tex);
            }
            catch (Exception e)
            {
                ProcessException(e);
            }
            
            // The serialized status also carries any error that ProcessException stored above.
            return Status;
        }

        /// <summary>
        /// Forwards to the manager. Failures are recorded in the returned status and are not
        /// thrown.
        /// </summary>
        public string Start()
        {
            try
            {
                this.WriteLog("Calling Start.", true);
                m_TaskManager.Start();
                this.WriteLog("Start Called.");
            }
            catch (TaskException e)
            {
                ProcessException(e);
            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            return Status;
        }

        /// <summary>
        /// Clears m_InputCommandIsFinished, so the next Status read after the run leaves Started
        /// writes the exam result back. The image XML is deserialized into a TaskImage before it is
        /// forwarded.
        /// </summary>
        public string NextImage(string imageXml)
        {
            try
            {
                m_InputCommandIsFinished = false;
                TaskImage image = GenericSerializer<TaskImage>.FromXmlString(imageXml);
                this.WriteLog(string.Format("Calling NextImage with {0} {1}", image.DataFilename, image.Index), true);
                m_TaskManager.NextDataObject(image);
                this.WriteLog("NextImage Called.");
            }
            catch (TaskException e)
            {
                ProcessException(e);
            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            return Status;
        }

        /// <summary>
        /// Forwards to the manager. Failures are recorded in the returned status and are not
        /// thrown.
        /// </summary>
        public string Stop()
        {
            try
            {
                this.WriteLog("Calling Stop.", true);
                m_TaskManager.Stop();
                this.WriteLog("Stop Called.");
            }
            catch (TaskException e)
            {
                ProcessException(e);
            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            return Status;
        }

        /// <summary>
        /// Skips the call when the manager already reports Released. A client RELEASE followed by
        /// another release request therefore does not release twice.
        /// </summary>
        public string Release()
        {
            try
            {
                this.WriteLog("Calling Release.", true);
                if (((TaskStatus)m_TaskManager.Status).State != TaskState.Released)
                {
                    m_TaskManager.Release();
                    this.WriteLog("Release Called.");
                }
                else
                {
                    this.WriteLog("Don't call Release. Status is already Released.", true);
                }
            }
            catch (TaskException e)
            {
                ProcessException(e);
            }
            catch (Exception e)
            {
                ProcessException(e);
            }

            return Status;
        }

        /// <summary>
        /// Handles a CMD child of the root. The value "copylogfiles" copies logs for a number of
        /// days to the data container path; "releaseplugins" removes projection plug-ins and
        /// updates the running manager. The answer is built with GetXMLAnswerString, not from the
        /// task status.
        /// </summary>
        public string Command(string parameters)
        {
            string strStatusValue = "OK";
            string strErrorMsg = null;
            int nResulterror = 0;
            string strStackTrace = null;
            string strSource = "CBRecoServer";

            try
            {
                XmlDocument commandDoc = new XmlDocument();
                commandDoc.LoadXml(parameters);
                XmlElement commandRoot = commandDoc.DocumentElement;

                // Find Command
                XmlNode commandCmdNode = commandRoot.SelectSingleNode("CMD");
                if (commandCmdNode != null)
                {
                    XmlNode cmdNameNode = commandCmdNode.SelectSingleNode("@name");
                    if (cmdNameNode == null)
                    {
                        strStatusValue = "FAILED";
                        strErrorMsg = "Command without Attribute 'name' received. CBReco cannot handle this.";
                        // ThrowError always throws, so the values set just above are replaced in a
                        // catch block by the error stored on the task manager.
                        this.ThrowError("CBRecoServerCommandINVALID", strErrorMsg);
                    }
                    string nameCmdOrigValue = cmdNameNode.Value;
                    switch (nameCmdOrigValue)
                    {
                        case "copylogfiles":

                            XmlNode node_CmdOrigValue = commandCmdNode.SelectSingleNode("@value");
                            // Throws when no data container path exists, so this case then fails
                            // through the catch blocks, not through the FAILED branch below.
                            string strDCPath = ParseDataContainer(commandRoot);
                            if (!string.IsNullOrEmpty(strDCPath) && null != node_CmdOrigValue)
                            {
                                // The value attribute is the day count passed to the log
                                // collector; text that is not numeric throws and ends up in the
                                // catch.
                                int value = Convert.ToInt32(node_CmdOrigValue.Value);
                                WriteLog(string.Format("Copy LogFiles to {0}", strDCPath));
                                this.CollectRecoLogs(strDCPath, value);
                                return GetXMLAnswerString(strStatusValue, strErrorMsg, nResulterror, strStackTrace, strSource);
                            }

                            strStatusValue = "FAILED";
                            strErrorMsg = "Command without datacontainer received. CBReco cannot handle this.";
                            break;

                        case "releaseplugins":
                            this.WriteLog("case releaseplugins", true);
                            // Failures here are only written to the debug log, so the answer still
                            // reports OK.
                            try
                            {
                                string originalPluginsXML = this.RemoveProjectionComponentsInExam(commandCmdNode);
                                if (!string.IsNullOrEmpty(originalPluginsXML))
                                {
                                    // Converts the trimmed exam again, which also rewrites
                                    // "<ScanID>_cbreco.xml" and resets the scan fields, then
                                    // passes the new command to the manager.
                                    string outString = this.ConvertCBExamToReco(originalPluginsXML);
                                    m_TaskManager.UpdateInputParams(outString);
                                }
                            }
                            catch (Exception ex)
                            {
                                string strException = "Exception" + ex.Message;
                                strException += "@StackTrace: " + ex.StackTrace;
                                this.WriteLog(strException, true);
                            }

                            break;
                        default:
                            strStatusValue = "FAILED";
                            strErrorMsg = string.Format("Unknown Command received: {0}. CBReco cannot handle this.", nameCmdOrigValue);
                            break;
                    }
                }
                else
                {
                    strStatusValue = "FAILED";
                    strErrorMsg = "No Command received. There is no Elemend CMD in xml-File.";
                }

            }
            catch (TaskException e)
            {
                ProcessException(e);
                strStatusValue = "FAILED";
                nResulterror = m_TaskManager.Status.Error.ErrorCode;
                strErrorMsg =m_TaskManager.Status.Error.Message;
                strStackTrace =m_TaskManager.Status.Error.StackTrace;
                strSource =m_TaskManager.Status.Error.Source;
            }
            catch (Exception e)
            {
                ProcessException(e);
                strStatusValue = "FAILED";
                nResulterror = m_TaskManager.Status.Error.ErrorCode;
                strErrorMsg =m_TaskManager.Status.Error.Message;
                strStackTrace =m_TaskManager.Status.Error.StackTrace;
                strSource = m_TaskManager.Status.Error.Source;
            }

            return GetXMLAnswerString(strStatusValue, strErrorMsg, nResulterror, strStackTrace, strSource);
        }

        /// <summary>
        /// The last status that serialized successfully; Status returns it when the current read
        /// fails.
        /// </summary>
        private string m_ManagerStatus;

        /// <summary>
        /// Reading this property also runs FinishInputCommand, so exam results are written back
        /// while clients poll GET_STATUS. If serialization throws, the error is recorded and the
        /// previously cached string is returned.
        /// </summary>
        public string Status
        {
            get {
                string serializedManagerStatus = string.Empty;
                try
                {
                    TaskStatus TaskManagerStatus = (TaskStatus)m_TaskManager.Status; 
                    serializedManagerStatus = GenericSerializer<TaskStatus>.GetXmlString(TaskManagerStatus);
                    FinishInputCommand(TaskManagerStatus);
                }
                catch (Exception e)
                {
                    serializedManagerStatus = string.Empty;
                    ProcessException(e);
                }
                
                if (!string.IsNullOrEmpty(serializedManagerStatus))
                {
                    m_ManagerStatus = serializedManagerStatus;
                }
                return m_ManagerStatus;
            }
        }

        /// <summary>
        /// Hands the day count, the configured log folder and the destination folder to the
        /// collector, then copies the log files.
        /// </summary>
        private void CollectRecoLogs(string strDCPath, int countDays) 
        {
            CBRecoLogCollector logCollector = new CBRecoLogCollector();
            logCollector.CountDays = countDays;
            logCollector.LogFilePath = this.m_ServerParams.LogPath;
            logCollector.DestinationPath = strDCPath;
            logCollector.CopyLogFile();
        }

        #endregion
    }

    #endregion
}
