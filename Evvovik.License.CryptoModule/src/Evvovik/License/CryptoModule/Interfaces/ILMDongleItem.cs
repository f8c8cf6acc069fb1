using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// The class is used by the ILMInventory interface. ILMInventory contains a list of all licensed Dongle.
	/// All newly generated activationcode and also all revocationcode are only valid for a particular key, which is specified by the corresponding serial number/
	/// key.
	/// </summary>	
	[ComVisible(true)]
	[Guid("774B399D-412F-40b7-90ED-BACDBDE976D8")]
	public interface ILMDongleItem
	{
		/// <summary>
		/// List of the licensed LM functions.
		/// </summary>		
		IList LicenseList
		{
			// Untyped IList for COM visibility; the element type is not enforced here.
			get;
			set;
		}

		/// <summary>
		/// USB key serial number.
		/// </summary>		
		string DongleSerial
		{
			// Activation and revocation codes are valid only for the dongle with this serial.
			get;
			set;
		}

	}
}
