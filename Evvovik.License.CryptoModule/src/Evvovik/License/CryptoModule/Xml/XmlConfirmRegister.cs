/*
 * XmlSerializer shape for a registration confirmation, carrying a client ID and response text as
 * attributes.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlConfirmRegister
	{
		private string m_ClientID;
		/// <summary>
		/// Null until set, in which case no response attribute is written.
		/// </summary>
		private string m_Response;



		public XmlConfirmRegister()
		{

		}

		[XmlAttribute("clientID")]
		public string ClientID 
		{
			get 
			{
				return this.m_ClientID;
			}
			set 
			{
				this.m_ClientID = value;
			}
		}

		[XmlAttribute("response")]
		public string Response 
		{
			get 
			{
				return this.m_Response;
			}
			set 
			{
				this.m_Response = value;
			}
		}
	}
}
