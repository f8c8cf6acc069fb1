/*
 * Serializable error record whose constructors both capture the current time and the stack trace
 * at the moment of construction.
 */
using System;

namespace norvaLin.Services.Reconstruction.CBReco
{
	[Serializable()]
	public class TaskError : ITaskError
	{
		#region Members

		private string m_TimeStamp;
		private string m_Source;
		private string m_Name;
		private string m_Message;
		private string m_StackTrace;
		private int    m_ErrorCode;

		#endregion

		#region Properties

		public string TimeStamp { set{ m_TimeStamp=value; } get{ return m_TimeStamp;}}
		public string Source { set{ m_Source=value; } get{ return m_Source;}}
		public string Name { set{ m_Name=value; } get{ return m_Name;}}
		public string Message { set{ m_Message=value; } get{ return m_Message;}}
		public string StackTrace { set{ m_StackTrace=value; } get{ return m_StackTrace;}}
		public int    ErrorCode { set{ m_ErrorCode = value; } get { return m_ErrorCode; } }

		#endregion

		#region Constructors

        public TaskError()
        {
            m_Name = string.Empty;
            m_Message = string.Empty;
            m_Source = string.Empty;
            // This uses the current culture's default date format and leaves ErrorCode at 0,
            // unlike the three-argument constructor.
            m_TimeStamp = DateTime.Now.ToString();
            // Environment.StackTrace records where this object was built, not where any exception
            // was thrown.
            m_StackTrace = System.Environment.StackTrace;
        }

        public TaskError(string errorName, string message, string source)
        {
            m_Name = errorName;
            m_Message = message;
            m_Source = source;
            // The stamp is digits only, to the minute: year, month, day, 24-hour hour and minute,
            // twelve characters in all.
            m_TimeStamp = DateTime.Now.ToString("yyyyMMddHHmm");
            m_StackTrace = System.Environment.StackTrace;
            m_ErrorCode = 3207168;
        }
        #endregion
    }	
}
