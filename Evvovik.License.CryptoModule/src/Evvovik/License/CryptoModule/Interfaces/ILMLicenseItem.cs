using System;
using System.Runtime.InteropServices;

namespace Evvovik.License.CryptoModule.Interfaces
{
	/// <summary>
	/// The class is used by the ILMInventory interface.
	/// ILMInventory contains a list of all licensed Dongle.
	/// All newly generated activationcode and also all revocationcode are only valid for a particular key, which is specified by the corresponding serial number/
	/// key.
	/// </summary>	
	[ComVisible(true)]
	[Guid("EC2B3A80-9C1E-4164-AFF3-8A4A3E23C6B5")]
	public interface ILMLicenseItem
	{
		/// <summary>
		/// LM function that is licensed.
		/// </summary>		
		int Function
		{
			// Matches the function number passed to RequestTicket, RenewTicket and ReturnTicket.
			get;
			set;
		}

		/// <summary>
		/// Counter for the licenses
		/// </summary>		
		int LicenceCount
		{
			get;
			set;
		}

		/// <summary>
		/// Counter for used licenses
		/// </summary>		
		int UsedLicenceCount
		{
			// Used count is reported separately from LicenceCount; for example 5 licensed and 3
			// used leaves 2 free.
			get;
			set;
		}

	}
}
