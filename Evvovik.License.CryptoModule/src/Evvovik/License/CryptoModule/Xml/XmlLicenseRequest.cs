/*
 * XmlSerializer shape for a license request: client ID, function number, dongle serial and wrapped
 * key as attributes.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlLicenseRequest
	{
		/// <summary>
		/// An int, so the function attribute is always written, as 0 when unset.
		/// </summary>
		private int m_Function;
		private string m_ClientID;
		private string m_WrappedKey;
		/// <summary>
		/// Empty by default, so it serializes as an empty attribute, not an absent one.
		/// </summary>
		private string m_DongleSerial = string.Empty;



		public XmlLicenseRequest()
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

		[XmlAttribute("wrappedKey")]
		public string WrappedKey 
		{
			get 
			{
				return this.m_WrappedKey;
			}
			set 
			{
				this.m_WrappedKey = value;
			}
		}
	}

}
