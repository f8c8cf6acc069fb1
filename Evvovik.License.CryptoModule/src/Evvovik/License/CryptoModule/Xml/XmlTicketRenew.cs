/*
 * XmlSerializer shape for renewing a ticket, with the same client ID, function and dongle serial
 * attributes as a license return.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlTicketRenew
	{
		/// <summary>
		/// Always written, as 0 when unset, since an int cannot be null.
		/// </summary>
		private int m_Function;
		private string m_ClientID;
		private string m_DongleSerial = string.Empty;



		public XmlTicketRenew()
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

		[XmlAttribute("function")]
		public int Function 
		{
			get 
			{
				return this.m_Function;
			}
			set 
			{
				this.m_Function = value;
			}
		}

		[XmlAttribute("dongleSerial")]
		public string DongleSerial 
		{
			get 
			{
				return this.m_DongleSerial;
			}
			set 
			{
				this.m_DongleSerial = value;
			}
		}

	}
}
