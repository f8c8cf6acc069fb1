/*
 * Holds one report, made up of a timestamp, message, type and numeric ID, and formats it as text
 * for the reporters. The timestamp defaults to the moment of construction and the type to
 * Information.
 */
using System;
using System.Windows.Forms;
using Evvovik.NGActiveObject;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for Report.
	/// </summary>
	/// 

	public class Report : IReport
	{
		/// <summary>
		/// Each value is a distinct single bit.
		/// </summary>
		public enum Type
		{
			Information = 1,
			Warning = 2,
			Error = 4,
			Cmd = 8
		}

		private DateTime m_ReportTime;
		private String m_strMessage;
		private long m_lID;
		private Type m_Type;

		public Report()
		{
			m_ReportTime = DateTime.Now;
			m_Type = Type.Information;
			m_lID = 0;
		}
		public long ID
		{
			get{ return m_lID; }
			set{ m_lID = value; }
		}
		public override String ToString()
		{
			return Format();
		}
		private String Format()
		{
			// A Cmd report puts its message on its own line after the header and ends with a line
			// break, so message X gives "14:03:07:125 [Cmd] " CRLF "X" CRLF. The time carries no
			// date.
			if(m_Type == Type.Cmd)
				return m_ReportTime.ToString("HH:mm:ss:fff") + " [" + m_Type.ToString() + @"] " + "\r\n" + m_strMessage + "\r\n";		
			else
				return m_ReportTime.ToString("HH:mm:ss:fff") + " [" + m_Type.ToString() + @"] " + m_strMessage;
		}
		public Type ReportType
		{
			get{ return m_Type; }
			set{ m_Type = value; }
		}
		public String strMessage
		{
			get{ return m_strMessage; }
			set{ m_strMessage = value; }
		}
		public DateTime ReportTime
		{
			get{ return m_ReportTime; }
			set{ m_ReportTime = value; }
		}
	}
}
