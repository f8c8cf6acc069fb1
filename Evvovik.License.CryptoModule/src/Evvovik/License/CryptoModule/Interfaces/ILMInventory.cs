using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// Requests informations about the contents of the Dongle.
	/// </summary>
	[ComVisible(true)]
	[Guid("0329E65A-1B65-44be-A344-AD0AFB568600")]
	public interface ILMInventory : ILMResponse
	{
		/// <summary>
		/// List of USB keys
		/// </summary>		
		IList DongleList
		{
			// Untyped IList for COM visibility; the element type is not enforced by the interface.
			get;
			set;
		}

	}
}
