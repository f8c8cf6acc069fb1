/*
 * Represents one client session that forwards XML commands to the imaging server and turns its
 * asynchronous reply into a blocking call. SendCmd hands the command and a callback to the server,
 * then waits on a manual-reset event until OnCmdFinishedCallback stores the reply and signals, or
 * until the configured number of seconds passes. If the server refuses the command or the wait
 * expires, the request is rebuilt as a RESPONSE carrying a FAILED status. The result field, the
 * event and the command counter are shared between the calling thread and the callback thread.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Xml;

using Evvovik.NGImagingServer.Interfaces;
using Evvovik.NGImagingServer.Services.Interfaces;
using Evvovik.NGImagingServer;


namespace Evvovik.NGImagingServer
{

    public class NGISRemoteSession : System.MarshalByRefObject, ISession
    {
        ImagingServer m_ImagingServer;
        string m_strResult;
        int m_nTimeout;
        

        ulong m_ulSessionID;
        string m_strServerDescription;
        string m_strClientDescription;
        System.Collections.Hashtable m_Properties;
        string m_strReqServerIPAddress;

        #region ISession member

        public System.Collections.Hashtable Properties
        {
            get { return m_Properties; }
            set { m_Properties = value; }
        }

        public string ClientDescription
        {
            get { return m_strClientDescription; }
        }

        public string ReqServerAddress
        {
            get { return m_strReqServerIPAddress; }
        }

        public ulong SessionID
        {
            get { return m_ulSessionID; }
            set { m_ulSessionID = value; }
        }

        #endregion

        ManualResetEvent m_manualEvent = new ManualResetEvent(false);
        /// <summary>
        /// Counts the commands started on this session; each SendCmd callback keeps its own number
        /// and compares it with this value.
        /// </summary>
        private int m_nCmdCount;

        public NGISRemoteSession(string strClientDescription)
            : base()
        {
            m_nTimeout = 10;
            m_ulSessionID = 0;
            m_strClientDescription = strClientDescription;

            try
            {
                // A missing key keeps 10 seconds; a bad value throws and leaves 10 seconds too.
                m_nTimeout = System.Convert.ToInt32(ConfigurationManager.AppSettings.Get("NGServerMaxTimeout") ?? "10");
                m_strServerDescription = ConfigurationManager.AppSettings.Get("NGServerDescription");
            }
            catch
            { }
        }
        /// <summary>
        /// CreateSession uses this constructor; unlike the one-argument form, it also records the
        /// server IP address the client asked for.
        /// </summary>
        public NGISRemoteSession(string strClientDescription, string strServerIPAddress)
            : base()
        {
            m_nTimeout = 10;
            m_ulSessionID = 0;
            m_strClientDescription = strClientDescription;

            try
            {
                m_strReqServerIPAddress = strServerIPAddress;

                m_nTimeout = System.Convert.ToInt32(ConfigurationManager.AppSettings.Get("NGServerMaxTimeout") ?? "10");
                m_strServerDescription = ConfigurationManager.AppSettings.Get("NGServerDescription");
            }
            catch
            { }
        }

        public override object InitializeLifetimeService()
        {
            // Lease times can only be changed while the lease is still in its initial state, hence
            // the check. A new session lives 35 seconds, and each call extends its remaining life
            // to at least 10 seconds.
            ILease lease = (ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == LeaseState.Initial) 
            {
                lease.InitialLeaseTime = System.TimeSpan.FromSeconds(35);
                lease.RenewOnCallTime = System.TimeSpan.FromSeconds(10);
            }
            return lease;
        }


        public string GetServerInformation()
        {
            return m_strServerDescription;
        }

        public string SendCmd(string strXMLCmd)
        {
            m_strResult = "";
            // A late callback of an earlier command is dropped once this one has started.
            int nCmd = Interlocked.Increment(ref m_nCmdCount);
            // Clears any signal left by an earlier command, so the wait below blocks until this
            // command's own reply arrives.
            m_manualEvent.Reset();

            // The closure captures this command's number: if command 1 timed out and command 2 has
            // started, the counter is 2 and command 1's callback is ignored. Because strXMLCmd is
            // passed by ref, the failure builders parse whatever the server left in it.
            if(!m_ImagingServer.SendCmd(ref strXMLCmd, delegate(string strResult) { if (nCmd == m_nCmdCount) OnCmdFinishedCallback(strResult); }))
            {
                m_strResult = OnSendError(strXMLCmd);
                return m_strResult;
            }
            // The TimeSpan arguments are days, hours, minutes and seconds, so a configured value
            // of 10 waits 10 seconds. WaitOne returns true when the event was signalled, so
            // TimedOut is true on success and false when the wait expired.
            bool TimedOut = m_manualEvent.WaitOne(new System.TimeSpan(0, 0, 0, m_nTimeout), false);
            if (!TimedOut)
            {
                // A callback arriving after this point can still overwrite the result field until
                // the next command starts, but this call already returns the timeout response.
                m_strResult = OnTimeout(strXMLCmd);
            }
            return m_strResult;
        }

        /// <summary>
        /// Copies the request into an NG_CMD, replaces its body with a COMMAND element wrapping the
        /// FAILED status XML, marks the header as a RESPONSE and stamps the current local time in
        /// sortable form. Any exception, including a request that cannot be parsed, yields an empty
        /// string.
        /// </summary>
        protected string OnSendError(string strXMLRequest)
        {
            string strResult = "";
            Evvovik.NGImagingServer.NG_CMD cCMD = new NG_CMD();

            try
            {
                cCMD.ReadFromString(strXMLRequest);

                // antwortmeldung

                IServiceStatus cStatus = new Evvovik.NGImagingServer.Services.Interfaces.ServiceStatus();
                IError cError = cStatus.Error;

                cStatus.Name = "NGIS";
                cStatus.StateDescription = "The request could not be processed";

                cError.HResult = 269;
                cError.Message = "Process error";
                System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);

                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                xmlWriter.WriteStartElement("COMMAND");
                // WriteRaw inserts the status XML without escaping, so that text must already be
                // well-formed for the response to parse.
                xmlWriter.WriteRaw(cStatus.GetXmlString("FAILED"));
                xmlWriter.WriteWhitespace("\n");
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
                xmlWriter.Close();
                cCMD.NG_BODY = stringWriter.ToString();
                cCMD.NG_HEADER.TYPE = "RESPONSE";
                cCMD.Time = System.DateTime.Now.ToString("s");

                strResult = cCMD.GetXMLString();
            }
            catch
            { }
            return strResult;
        }

        /// <summary>
        /// Builds the same reply shape as OnSendError; only the status description, the error code
        /// (270 instead of 269) and the message differ.
        /// </summary>
        protected string OnTimeout(string strXMLRequest)
        {
            string strResult = "";
            Evvovik.NGImagingServer.NG_CMD cCMD = new NG_CMD();
            try
            {
                cCMD.ReadFromString(strXMLRequest);

                // antwortmeldung
                IServiceStatus cStatus = new Evvovik.NGImagingServer.Services.Interfaces.ServiceStatus();
                IError cError = cStatus.Error;

                cStatus.Name = "NGIS";
                cStatus.StateDescription  = "Timeout occured while processing request.";

                cError.HResult  = 270;
                cError.Message  = "Timeout";
                System.IO.StringWriter stringWriter = new System.IO.StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);

                xmlWriter.Formatting = System.Xml.Formatting.Indented;
                xmlWriter.WriteStartElement("COMMAND");
                xmlWriter.WriteRaw(cStatus.GetXmlString("FAILED"));          
                xmlWriter.WriteWhitespace("\n");
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
                xmlWriter.Close();
                cCMD.NG_BODY = stringWriter.ToString();                
                cCMD.NG_HEADER.TYPE = "RESPONSE";
                cCMD.Time = System.DateTime.Now.ToString("s");

                strResult = cCMD.GetXMLString();
            }
            catch
            { }
            return strResult;
        }

        /// <summary>
        /// Stores the reply before setting the event, so the waiting SendCmd reads it once
        /// released. A direct call here skips the command-number check made in SendCmd's closure.
        /// </summary>
        public void OnCmdFinishedCallback(string strResult)
        {
            m_strResult = strResult;
            m_manualEvent.Set();
        }

        #region Properties

        public ImagingServer NGImagingServer
        {
            set { m_ImagingServer = value; }
        }


        #endregion

    }
}
