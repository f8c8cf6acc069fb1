using System;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// Common parameters that LM always return.
	/// In case of an error within the Dongle, the LM and the NG (with their interfaces), 
	/// the response will return a status Error and a corresponding error code and a error message.
	/// </summary>
	[ComVisible(true)]
	[Guid("B4F3285E-2780-4eed-918A-0BE7DCCF23EB")]
	public interface ILMResponse
	{	
		/// <summary>
		/// [Ticket], [Inventory], [ClientRegister]
		/// </summary>
		string Type
		{
			get;
			set;
		}

		/// <summary>
		/// "OK", "ERROR".
		/// </summary>
		string Status
		{
			// Callers should check this before reading ErrorCode or ErrorMessage.
			get;
			set;
		}

		/// <summary>
		/// error code that LM will return in case of an error.
		/// </summary>		
		ILMErrorCodes ErrorCode
		{
			get;
			set;
		}

		/// <summary>
		/// Localized Message from ErrorCode
		/// </summary>		
		string ErrorMessage
		{
			get;
			set;
		}

		/// <summary>
		/// Time that the message was generated. Local time of the dongle.
		/// </summary>
		string Time
		{
			// Kept as a string in dongle local time, so comparing it with host time needs care.
			get;
			set;
		}

	}
}
