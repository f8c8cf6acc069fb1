/*
 * Base response shared by LMConfirmationCode and LMTicket, holding type, status, time and error
 * details as settable state with no validation.
 */
using System;
using Evvovik.License.CryptoModule.Interfaces;
namespace Evvovik.License.CryptoModule
{
	public class LMResponse : ILMResponse
	{
		private string m_Type = string.Empty;
		private string m_Status = string.Empty;
		/// <summary>
		/// Time is kept as text and never parsed here.
		/// </summary>
		private string m_Time = string.Empty;
		private string m_ErrorMessage = string.Empty;
		/// <summary>
		/// Unlike the string fields, this stays null until set, so readers must check it before
		/// use.
		/// </summary>
		private ILMErrorCodes m_ErrorCode;


		public LMResponse()
		{
		
		}

		#region Properties

		public string Type
		{
			get
			{
				return this.m_Type;
			}
			set
			{
				this.m_Type = value;
			}
		}
		public string Status
		{
			get
			{
				return this.m_Status;
			}
			set
			{
				this.m_Status = value;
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
		public ILMErrorCodes ErrorCode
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

		#endregion

	}
}
