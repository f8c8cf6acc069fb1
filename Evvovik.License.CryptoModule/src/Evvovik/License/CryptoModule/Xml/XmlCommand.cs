/*
 * Envelope that XmlSerializer maps to one element with a status and optional child elements, one
 * per command kind. None of the properties carry XmlAttribute, so each becomes a child element
 * named after its property. All children start null and nothing here limits how many are set, so
 * the reader decides which command to act on.
 */
using System.Xml.Serialization;

namespace Evvovik.License.CryptoModule.Xml
{
	public class XmlCommand
	{
		private string m_Status;

		/// <summary>
		/// A null child is left out of the output.
		/// </summary>
		private XmlRegister m_Register;
		private XmlConfirmRegister m_ConfirmRegister;
		private XmlActivation m_Activation;
		private XmlRevocation m_Revocation;
		private XmlInventory m_Inventory;
		private XmlLicenseRequest m_LicenseRequest;
		private XmlLicenseReturn m_LicenseReturn;
		private XmlTicketRenew m_TicketRenew;




		public XmlCommand()
		{

		}

		/// <summary>
		/// Its upper-case name carries through as the element name STATUS under default
		/// XmlSerializer naming.
		/// </summary>
		public string STATUS
		{
			get
			{
				return this.m_Status;
			}
			set
			{
				this.m_Status = value;
			}
		}

		public XmlRegister Register
		{
			get
			{
				return this.m_Register;
			}
			set
			{
				this.m_Register = value;
			}
		}

		public XmlConfirmRegister ConfirmRegister
		{
			get
			{
				return this.m_ConfirmRegister;
			}
			set
			{
				this.m_ConfirmRegister = value;
			}
		}

		public XmlActivation Activation
		{
			get
			{
				return this.m_Activation;
			}
			set
			{
				this.m_Activation = value;
			}
		}

		public XmlRevocation Revocation
		{
			get
			{
				return this.m_Revocation;
			}
			set
			{
				this.m_Revocation = value;
			}
		}

		public XmlInventory Inventory
		{
			get
			{
				return this.m_Inventory;
			}
			set
			{
				this.m_Inventory = value;
			}
		}

		public XmlLicenseRequest LicenseRequest
		{
			get
			{
				return this.m_LicenseRequest;
			}
			set
			{
				this.m_LicenseRequest = value;
			}
		}

		public XmlLicenseReturn LicenseReturn
		{
			get
			{
				return this.m_LicenseReturn;
			}
			set
			{
				this.m_LicenseReturn = value;
			}
		}

		public XmlTicketRenew TicketRenew
		{
			get
			{
				return this.m_TicketRenew;
			}
			set
			{
				this.m_TicketRenew = value;
			}
		}
	}
}
