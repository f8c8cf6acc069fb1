/*
 * Groups a dongle serial with its list of license items, holding both as plain settable state.
 */
using System.Xml.Serialization;
using System.Collections;
using System.Collections.Generic;
using Evvovik.License.CryptoModule.Interfaces;

namespace Evvovik.License.CryptoModule
{
	public class LMDongleItem : ILMDongleItem
	{

		private IList m_Items = new List<ILMLicenseItem>();
		private string m_DongleSerial = string.Empty;




		public LMDongleItem()
		{

		}




		public IList LicenseList
		{
			get
			{
				return this.m_Items;
			}
			// Keeps the caller's list reference, not a copy, so both sides share later changes.
			set
			{
				this.m_Items = value;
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

	}
}
