/*
 * Response object that carries a confirmation code string on top of the shared LMResponse fields.
 */
using Evvovik.License.CryptoModule.Interfaces;
using Evvovik.License.CryptoModule;

namespace Evvovik.License.CryptoModule
{
	public class LMConfirmationCode: LMResponse, ILMConfirmationCode
	{
		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		private string m_Code = string.Empty;


		public LMConfirmationCode()
		{
		
		}

		#region Properties

		public string Code
		{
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
