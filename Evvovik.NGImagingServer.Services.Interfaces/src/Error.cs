/*
 * Holds one error's code, message, time, source and stack trace, and renders them as an ERROR XML
 * fragment. SetFacility turns a service name into a facility number. GetXmlString puts that number
 * into bits 16 and up of small nonzero codes. So the facility must be set before serializing for
 * it to show in the written code.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;

using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// 
	/// </summary>
	public class Error : IError
	{
		private string	m_strMessage;
		private string	m_strTime;
		private string	m_strSource;
		private string	m_strStackTrace;
		private int		m_nHResult;
		/// <summary>
		/// Facility number written into the upper half of the output code. It stays 0 until
		/// SetFacility matches one of its service names.
		/// </summary>
		private int     m_nFacility;

	    public Error( )
		{
			m_nFacility = 0;
		}

		/// <summary>
		/// The facility is not copied here, so it keeps its default of 0.
		/// </summary>
		public Error( IError SourceError )
		{
			m_nHResult			= SourceError.HResult;
			m_strMessage		= SourceError.Message;
			m_strSource			= SourceError.Source;
			m_strStackTrace		= SourceError.StackTrace;
			m_strTime			= SourceError.Time;
		}


		/// <summary>
		/// Overwrites the five values in place but leaves this object's facility alone. A status
		/// whose Name already set the facility keeps it after copying.
		/// </summary>
		public void CopyFrom( IError	SourceError )
		{
			m_nHResult			= SourceError.HResult;
			m_strMessage		= SourceError.Message;
			m_strSource			= SourceError.Source;
			m_strStackTrace		= SourceError.StackTrace;
			m_strTime			= SourceError.Time;
		}

		public void SetFacility( string strServiceName )
		{
			// Resetting first means an unrecognized name clears any earlier mapping. Each name is
			// compared whole, and at most one branch can match.
			m_nFacility = 0;
			// these defines should match the defines in ngis_status.h
			if (strServiceName.CompareTo("SCANSERVER")==0)
				m_nFacility = 18;    // ScanServer
			if (strServiceName.CompareTo("NGIS")==0)
				m_nFacility = 19;    // NgisScanner
			if (strServiceName.CompareTo("SCANCTRL")==0)
				m_nFacility = 17;    // ScanCtrl
			if (strServiceName.CompareTo("TESTSERVICE")==0)
				m_nFacility = 255;   // TestCode
			if (strServiceName.CompareTo("LICENSESERVER")==0)
				m_nFacility = 20;    // License
			if (strServiceName.CompareTo("RECOSERVER")==0)
				m_nFacility = 48;    // RecoData Facility
		}

		#region IError members

		public String Message
		{
			get{return m_strMessage;}
			set {m_strMessage = value;}
		}

		public String Time
		{
			get{return m_strTime;}
			set {m_strTime = value;}
		}

		public String Source
		{
			get{return m_strSource;}
			set {m_strSource = value;}
		}

		public String StackTrace
		{
			get{return m_strStackTrace;}
			set {m_strStackTrace = value;}
		}

		public int HResult
		{
			get{return m_nHResult;}
			set {m_nHResult = value;}
		}

		/// <summary>
		/// Omitting the XML declaration lets this fragment be embedded raw inside a STATUS element.
		/// The combined code is written twice, as the decimal value attribute and as the hex
		/// attribute.
		/// </summary>
		public string GetXmlString()
		{
			StringBuilder sb	= new StringBuilder();

			XmlWriterSettings settings = new XmlWriterSettings();

			settings.Indent = true;
			settings.IndentChars = "    ";
			settings.OmitXmlDeclaration = true;
			using (XmlWriter xwriter = XmlWriter.Create(sb,settings))
			{
				xwriter.WriteStartElement("ERROR");

                // A zero HResult is written as 0 whatever the facility is.
                int nResult = 0;
                if (m_nHResult != 0)
                {
                    // Codes above 0xFFFF, and negative failure codes, are taken to already hold a
                    // facility and are written unchanged. For example, facility 18 with code 5
                    // gives (18 << 16) + 5 = 1179653, hex 00120005.
                    if (m_nHResult > 0xffff || m_nHResult < 0)
                        nResult = m_nHResult;
                    else
				        nResult = (m_nFacility << 16) + m_nHResult;
                }
				xwriter.WriteAttributeString("value", nResult.ToString() );
				// X8 pads to eight hex digits, and a negative code shows its two's-complement
				// form: -1 gives FFFFFFFF.
				xwriter.WriteAttributeString("hex", nResult.ToString("X8"));
				xwriter.WriteWhitespace("\n");
				xwriter.WriteElementString("MESSAGE",	m_strMessage );
				xwriter.WriteWhitespace("\n");
				xwriter.WriteElementString("TIME",		m_strTime );
				xwriter.WriteWhitespace("\n");
				xwriter.WriteElementString("SOURCE",	m_strSource );
				xwriter.WriteWhitespace("\n");
				xwriter.WriteElementString("STACKTRACE",m_strStackTrace );
				xwriter.WriteWhitespace("\n");
				xwriter.WriteEndElement();
				xwriter.Flush();
				xwriter.Close();
			}
			
			return sb.ToString();
		}

		public void Clear()
		{
			// The facility is kept, so a reused error still tags later codes with its service.
			m_strMessage	= "";
			m_strTime		= "";
			m_strSource		= "";
			m_strStackTrace = "";
			m_nHResult		= 0;
		}
		#endregion
	}

}
