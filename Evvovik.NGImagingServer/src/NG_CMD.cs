/*
 * Holds an NGIS message as a header object plus the COMMAND body kept as raw XML text, and
 * converts between them and the full NGIS document. ReadFromString parses a whole message, and
 * strXMLHeader reads or writes the header element alone. GetXMLString rebuilds the message from
 * the two parts, and GetResponse turns a request into its response in place. The client and server
 * addresses are not part of the XML; the server sets them from the session.
 */
using System;
using System.IO;
using System.Xml;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// An NGIS command or response:
    /// &lt;NGIS&gt;&lt;NGIS_HEADER sessionid="" type="" time=""&gt;&lt;SERVICEPROVIDER&gt;address&lt;/SERVICEPROVIDER&gt;&lt;/NGIS_HEADER&gt;
    /// &lt;NGIS_BODY&gt;&lt;COMMAND&gt;...&lt;/COMMAND&gt;&lt;/NGIS_BODY&gt;&lt;/NGIS&gt;.
    /// The plug-ins get the COMMAND alone as the body and the NGIS_HEADER element as the header.
    /// </summary>
    public class NG_CMD : INGCmd
    {
        /// <summary>
        /// The attributes and the service provider of the NGIS_HEADER element.
        /// </summary>
        public class Header
        {
            /// <summary>
            /// Taken from the sessionid attribute; 0 until a header is read.
            /// </summary>
            public ulong SESSIONID;
            public string TYPE = "REQUEST";
            public string TIME = "";
            public string SERVICEPROVIDER = "";
        }

        public Header NG_HEADER = new Header();
        /// <summary>
        /// Inner XML of NGIS_BODY, inserted as is, without escaping, when the message is rebuilt.
        /// </summary>
        public string NG_BODY = "";
        private string m_strClientIPAddress = "";
        private string m_strServerIPAddress = "";

        public string strClientIPAddress
        {
            get { return m_strClientIPAddress; }
            set { m_strClientIPAddress = value; }
        }

        public string strServerIPAddress
        {
            get { return m_strServerIPAddress; }
            set { m_strServerIPAddress = value; }
        }

        public string Time
        {
            get { return NG_HEADER.TIME; }
            set { NG_HEADER.TIME = value; }
        }

        public string Type
        {
            get { return NG_HEADER.TYPE; }
            set { NG_HEADER.TYPE = value; }
        }

        public ulong ulSessionID
        {
            get { return NG_HEADER.SESSIONID; }
        }

        public string strServiceProvider
        {
            get { return NG_HEADER.SERVICEPROVIDER; }
        }

        public string strXMLBody
        {
            get { return NG_BODY; }
            set { NG_BODY = value; }
        }

        public string strXMLHeader
        {
            get
            {
                // Built with the DOM so that attribute values and the provider text are
                // XML-escaped in the output.
                XmlDocument doc = new XmlDocument();
                XmlElement header = doc.CreateElement("NGIS_HEADER");
                header.SetAttribute("sessionid", NG_HEADER.SESSIONID.ToString());
                header.SetAttribute("type", NG_HEADER.TYPE);
                header.SetAttribute("time", NG_HEADER.TIME);
                XmlElement provider = doc.CreateElement("SERVICEPROVIDER");
                provider.InnerText = NG_HEADER.SERVICEPROVIDER;
                header.AppendChild(provider);
                return header.OuterXml;
            }
            set
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and external entities in the incoming XML are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(value);
                // The value must contain an NGIS_HEADER element; otherwise ReadHeader gets null
                // and throws.
                ReadHeader((XmlElement)doc.SelectSingleNode("//NGIS_HEADER"));
            }
        }

        private void ReadHeader(XmlElement header)
        {
            // Starts from a fresh Header, so a missing attribute yields an empty string and a
            // missing SERVICEPROVIDER leaves the provider empty.
            NG_HEADER = new Header();
            // Convert.ToUInt64 throws on an empty or non-numeric sessionid; ReadFromString turns
            // that into false.
            NG_HEADER.SESSIONID = Convert.ToUInt64(header.GetAttribute("sessionid"));
            NG_HEADER.TYPE = header.GetAttribute("type");
            NG_HEADER.TIME = header.GetAttribute("time");
            XmlNode provider = header.SelectSingleNode("SERVICEPROVIDER");
            if (provider != null)
                NG_HEADER.SERVICEPROVIDER = provider.InnerText.Trim();
        }

        public string GetXMLString()
        {
            return "<NGIS>" + strXMLHeader + "<NGIS_BODY>" + NG_BODY + "</NGIS_BODY></NGIS>";
        }

        /// <summary>
        /// Reads a whole NGIS command; false if it is no XML or has no NGIS_HEADER.
        /// </summary>
        public bool ReadFromString(string strCmd)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(strCmd);
                ReadHeader((XmlElement)doc.SelectSingleNode("//NGIS_HEADER"));
                XmlNode body = doc.SelectSingleNode("//NGIS_BODY");
                // A missing NGIS_BODY gives an empty body rather than an error.
                NG_BODY = body == null ? "" : body.InnerXml;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a command as written by Dump, e.g. from the command log.
        /// </summary>
        public bool ReadFromFile(FileStream fs)
        {
            // The StreamReader is not disposed, so fs stays open for the caller.
            return ReadFromString(new StreamReader(fs).ReadToEnd());
        }

        public void Dump(TextWriter writer)
        {
            writer.WriteLine(GetXMLString());
        }

        public string Dump()
        {
            return GetXMLString();
        }

        public void SendAnswer()
        {
            Dump(Console.Out);
        }

        /// <summary>
        /// Turns this request into its RESPONSE carrying the given COMMAND.
        /// </summary>
        public string GetResponse(string strBody)
        {
            // Changes this object in place; the header's session ID and provider are kept.
            NG_BODY = strBody;
            NG_HEADER.TYPE = "RESPONSE";
            // Local time in the sortable pattern yyyy-MM-ddTHH:mm:ss, with no time zone.
            Time = DateTime.Now.ToString("s");
            return GetXMLString();
        }
    }
}
