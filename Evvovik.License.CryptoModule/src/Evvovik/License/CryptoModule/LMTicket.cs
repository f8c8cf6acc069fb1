/*
 * Ticket response that extends LMResponse with a function number, end time, dongle serial and a
 * byte payload exposed as DecryptedData.
 */
using System.Xml.Serialization;

using Evvovik.License.CryptoModule.Interfaces;
using Evvovik.License.CryptoModule;


namespace Evvovik.License.CryptoModule
{
	/// <summary>
	/// This class represent the Ticket Structure in the System
	/// </summary>
	public class LMTicket : LMResponse, ILMTicket
	{
		#region Local Members

		private int m_Function;
		private string	m_EndTime = string.Empty; 
		private string  m_DongleSerial = string.Empty; 
		/// <summary>
		/// Starts as a zero-length array, so DecryptedData is never null unless a caller sets it to
		/// null.
		/// </summary>
		private byte[] m_Code = new byte[]{};
		#endregion


		#region Constructor Functions
		/// <summary>
		/// Constructor to create a Ticket object
		/// </summary>
		public LMTicket():base()
		{
		
		}
		#endregion

		#region Properties

		public string EndTime
		{
			get
			{
				return this.m_EndTime;
			}
			set
			{
				this.m_EndTime = value;
			}
		}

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

		public byte[] DecryptedData
		{
			// Returns the stored array itself, so a caller writing into it changes the ticket's
			// data.
			get
			{
				return this.m_Code;
			}
			set
			{
				this.m_Code = value;
			}
		}


		#endregion
	}
}
