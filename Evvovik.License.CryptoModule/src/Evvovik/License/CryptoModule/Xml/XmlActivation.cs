/*
 * XmlSerializer shape for an activation, mapping client ID, activation code and dongle serial to
 * attributes of one element.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlActivation
	{
		/// <summary>
		/// All three fields start null; XmlSerializer writes no attribute for a null string.
		/// </summary>
		private string m_ClientID;
		private string m_ActivationCode;
		private string m_DongleSerial;




		public XmlActivation()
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

		[XmlAttribute("activationCode")]
		public string ActivationCode 
		{
			get 
			{
				return this.m_ActivationCode;
			}
			set 
			{
				this.m_ActivationCode = value;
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
