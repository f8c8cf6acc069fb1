/*
 * Message to and from services, pairing an event kind with a string parameter and serializing to
 * XML under a SERVICEMSG root.
 */
using System.Xml.Serialization;
using System.IO;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
	/// <summary>
	/// Message structure for from and to Services
	/// </summary>
	[XmlRoot("SERVICEMSG")]
	public class ServiceMsg
	{
		public enum Event
		{
			CLIENTCONNECT,
			CLIENTDISCONNECT,
			HEADER,
			SESSIONHANDLE
		}

		[XmlElement("EVENT")]
		public Event nEvent;
		[XmlElement("PARAM")]
		public string strParam;

		public ServiceMsg()
		{
		}

		public ServiceMsg(Event nEvent, string strParam)
		{
			this.nEvent = nEvent;
			this.strParam = strParam;
		}

		/// <summary>
		/// xml serializer
		/// </summary>
		/// <returns>serialized message</returns>
		public string Serialize()
		{
			// XmlSerializer writes the enum value of EVENT by name and the parameter as PARAM.
			StringWriter writer = new StringWriter();
			XmlSerializer xmlr = new XmlSerializer( GetType() );
			xmlr.Serialize( writer, this );
			writer.Close();

			return writer.ToString();
		}
	}
}
