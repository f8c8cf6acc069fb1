using System;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// Requests a ticket from LM for a LM function.
	/// This function also supports the function call Register from the product client.
	/// </summary>
	[ComVisible(true)]
	[Guid("16D2F72C-4D49-40a4-AC98-CA1EEF3C2D74")]
	public interface ILMTicket : ILMResponse
	{		
		/// <summary>
		/// Time of the alowed use the ticket.
		/// </summary>
		string EndTime
		{
			// Kept as a string; a RenewTicket call extends it on the server.
			get;
			set;
		}

		/// <summary>
		/// The function that LM executed.
		/// </summary>		
		int Function
		{
			get;
			set;
		}

		/// <summary>
		/// Serial number of the USB key which is licensed.
		/// </summary>		
		string DongleSerial
		{
			get;
			set;
		}

		/// <summary>
		/// SC for LM function. The simultan campare code.
		/// </summary>		
		byte[] DecryptedData
		{
			// Holds the SC bytes produced by LM for this ticket.
			get;
			set;
		}

	}
}
