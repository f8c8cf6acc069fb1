using System.IO;
using System.Xml.Serialization;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Summary description for NGServiceMsg.
	/// </summary>
	[XmlRoot("SERVICEMSG")]
	public class ServiceMsg
	{
		/// <summary>
		/// The numeric values are what the EVENT element maps to; inserting a member in the middle
		/// shifts every later value.
		/// </summary>
		public enum Event: int
		{
			CLIENTCONNECT = 0x00,
			CLIENTDISCONNECT,
            HEADER,
            SESSIONHANDLE,
            RECORESTART,
            // The same events under the names the plug-ins send and handle them by.
            Header = HEADER,
            SCS_SESSION_FINISH = HEADER,
            NotifyExamStart = SESSIONHANDLE,
            SCS_SESSION_CHANGED = SESSIONHANDLE,
            cShutdown = RECORESTART,
            NotifyFakeScan
        }

		[XmlElement("EVENT")]
		public Event nEvent;
		
		[XmlElement("PARAM")]
		public string strParam;
		
		
		public ServiceMsg(){}

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="nEvent"></param>
		/// <param name="strParam"></param>
		public ServiceMsg(Event nEvent, string strParam)
		{
			this.nEvent = nEvent;
			this.strParam = strParam;
		}
		
		/// <summary>
		/// Serialize object to XML - string
		/// </summary>
		/// <returns></returns>
		public string Serialize()
		{
			// Closing a StringWriter keeps its buffer, so ToString still returns the written XML
			// after Close.
			StringWriter sRdr = new StringWriter();
			// GetType gives the runtime type, so a derived message serializes with its own fields
			// and element name.
			XmlSerializer ser = new XmlSerializer(this.GetType());
			ser.Serialize(sRdr, this);
			sRdr.Close();
			
			return sRdr.ToString();
		}
	}
}
