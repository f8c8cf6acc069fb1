/*
 * Holds one license entry: a function number with its total and used licence counts, all plain
 * integers starting at zero.
 */
using System.Xml.Serialization;

using Evvovik.License.CryptoModule.Interfaces;

namespace Evvovik.License.CryptoModule
{
	public class LMLicenseItem : ILMLicenseItem
	{
		#region Local Members
		private int m_Function;
		private int m_LicenceCount;
		private int m_UsedLicenceCount;
		#endregion

		#region Constructor
		/// <summary>
		/// Constructor to create a LicenseItem object
		/// </summary>
		public LMLicenseItem()
		{
		
		}
		#endregion

		#region Properties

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

		public int LicenceCount
		{
			get
			{
				return this.m_LicenceCount;
			}
			set
			{
				this.m_LicenceCount = value;
			}
		}
		/// <summary>
		/// Stored as given; no check ties it to LicenceCount, so any relation between the two is up
		/// to callers.
		/// </summary>
		public int UsedLicenceCount
		{
			get
			{
				return this.m_UsedLicenceCount;
			}
			set
			{
				this.m_UsedLicenceCount = value;
			}
		}
		#endregion
	}
}
