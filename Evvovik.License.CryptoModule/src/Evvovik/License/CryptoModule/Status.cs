/*
 * Standalone status record with state, numeric error code, message and time; it does not derive
 * from LMResponse.
 */
using System.Security;
using System.Security.Cryptography;

namespace Evvovik.License.CryptoModule
{
	public class Status
	{


		/// <summary>
		/// A plain int defaulting to zero, unlike LMResponse, which uses ILMErrorCodes.
		/// </summary>
		private int m_ErrorCode;

		private string m_State = string.Empty;
		private string m_ErrorMessage = string.Empty;
		/// <summary>
		/// Time is text, empty until set.
		/// </summary>
		private string m_Time = string.Empty;




		public Status()
		{

		}

		public string State
		{
			get
			{
				return this.m_State;
			}
			set
			{
				this.m_State = value;
			}
		}

		public int ErrorCode
		{
			get
			{
				return this.m_ErrorCode;
			}
			set
			{
				this.m_ErrorCode = value;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return this.m_ErrorMessage;
			}
			set
			{
				this.m_ErrorMessage = value;
			}
		}

		public string Time
		{
			get
			{
				return this.m_Time;
			}
			set
			{
				this.m_Time = value;
			}
		}
	}
}
