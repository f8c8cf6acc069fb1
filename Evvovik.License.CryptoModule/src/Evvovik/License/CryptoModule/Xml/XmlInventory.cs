/*
 * XmlSerializer shape for an inventory query, identified only by a clientID attribute that is
 * omitted while null.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlInventory
	{
		private string m_ClientID;

		public XmlInventory()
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

	}
}
