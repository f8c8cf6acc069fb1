/*
 * Models a register element for XmlSerializer, with the client ID and library version written as
 * XML attributes.
 */
namespace Evvovik.License.CryptoModule.Xml
{
    using System.Xml.Serialization;

    public class XmlRegister
    {
        private string m_ClientID;
        private string m_LibVersion;

        public XmlRegister()
        {
        }

        /// <summary>
        /// The XML name is clientID, set by this attribute, so renaming the property does not
        /// change the XML.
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

        /// <summary>
        /// The XML name is all lowercase, libversion, unlike the property name.
        /// </summary>
        [XmlAttribute("libversion")]
        public string LibVersion
        {
            get
            {
                return this.m_LibVersion;
            }
            set
            {
                this.m_LibVersion = value;
            }
        }
    }
}
