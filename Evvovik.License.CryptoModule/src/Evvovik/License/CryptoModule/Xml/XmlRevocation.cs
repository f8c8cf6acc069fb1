/*
 * Models a revocation element for XmlSerializer, holding the client ID, revocation code and dongle
 * serial as string attributes.
 */
namespace Evvovik.License.CryptoModule.Xml
{
    using System.Xml.Serialization;

    public class XmlRevocation
    {
        private string m_ClientID;
        private string m_RevocationCode;
        private string m_DongleSerial;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances when it
        /// deserializes.
        /// </summary>
        public XmlRevocation()
        {
        }

        /// <summary>
        /// Attribute names are matched case-sensitively when deserializing, and an attribute
        /// missing from the XML leaves its property null.
        /// </summary>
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

        [XmlAttribute("revocationCode")]
        public string RevocationCode
        {
            get
            {
                return this.m_RevocationCode;
            }
            set
            {
                this.m_RevocationCode = value;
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
