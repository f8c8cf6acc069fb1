using System;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// This class was intended for use in 2dConfirmRegister function. The 2dConfirmRegister was used during the two step register procedure of the license client
	/// and almost depricated.
	/// </summary>
	[ComVisible(true)]
	[Guid("3B07DCD8-2E5D-41bc-8034-6231984C4E30")]
	public interface ILMConfirmationCode : ILMResponse
	{
		/// <summary>
		/// confirmation code that return from license server during register procedure of license client.
		/// </summary>
		string Code
		{
			// Inherits Status, ErrorCode and Time from ILMResponse, so a failed confirmation still
			// carries an error code.
			get;
			set;
		}

	}
}
