/*
 * XmlSerializer shape for returning a license, with client ID, function number and dongle serial
 * as attributes; unlike a request it has no wrapped key.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlLicenseReturn
	{
		private int m_Function;
		private string m_ClientID;
		/// <summary>
		/// Empty by default, so it is written as an empty attribute when unset.
		/// </summary>
		private string m_DongleSerial = string.Empty;



		public XmlLicenseReturn()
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
