/*
 * Writes reports to the Windows event log under the source NGServer, filtered by severity. Init
 * enables one flag for each severity name found in the settings string, registers the source if it
 * is absent and creates the EventLog that Write uses, so Init must come before Write. Each report
 * type maps to the matching entry type, Cmd reports are dropped, and failed writes are ignored.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Evvovik.NGActiveObject;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for EventLogReporter.
	/// </summary>
	internal class EventLogReporter
	{
		public bool m_IsActive;
		private string m_strSettings;
		private bool m_fError;
		private bool m_fInformation;
		private bool m_fWarning;
		private EventLog m_EventLog;
		public EventLogReporter()
		{
			m_IsActive = false;
			m_fError = false;
			m_fInformation = false;
			m_fWarning = false;
		}
		public void Init(string strSettings)
		{
			m_strSettings = strSettings;

			// This is a case-sensitive substring test, so "Warning,Error" enables warnings and
			// errors but not information.
			if(strSettings.Contains("Information"))
				m_fInformation = true;

			if(strSettings.Contains("Warning"))
				m_fWarning = true;

			if(strSettings.Contains("Error"))
				m_fError = true;

			// create EventLogReporter with necessary event source
			if(!System.Diagnostics.EventLog.SourceExists("NGServer"))
			{
				// Any exception from these event log calls propagates out of Init.
				System.Diagnostics.EventLog.CreateEventSource("NGServer", "NGServer");
			}
			m_EventLog = new System.Diagnostics.EventLog();
			m_EventLog.Source = "NGServer";
		}
		public void Write(Report objReport)
		{
			try
			{
				switch (objReport.ReportType) 
				{
					case Report.Type.Information:
						if(m_fInformation)
							m_EventLog.WriteEntry(objReport.ToString(), 
								System.Diagnostics.EventLogEntryType.Information);
						break;
					case Report.Type.Warning:
						if(m_fWarning)
							m_EventLog.WriteEntry(objReport.ToString(), 
								System.Diagnostics.EventLogEntryType.Warning);
						break;
					case Report.Type.Error:
						if(m_fError)
							m_EventLog.WriteEntry(objReport.ToString(), 
								System.Diagnostics.EventLogEntryType.Error);
						break;
					default:
						break;
				}
			}
			catch
			{
				// unable to write report- take no action
			}
		}
	}
}
