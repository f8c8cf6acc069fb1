using System;
using System.Windows.Forms;
using Evvovik.NGActiveObject;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Singleton active object distributing reports to the configured reporters.
	/// </summary>
	public class Reporter : ActiveObject, IReporter
	{
		// Singleton object
		private static Reporter objSingleton;
		/// <summary>
		/// Shared across all report types and raised under lock(this), so IDs are unique and start
		/// at 1.
		/// </summary>
		private static long m_lReportID;
		private bool m_WriteCmdLog;

		// objects	of each type of reporter
		private ConsoleReporter m_ConsoleReporter;
		private FormReporter m_FormReporter;
		private FileReporter m_FileReporter;
		private CmdLogReporter m_CmdLogReporter;
		private EventLogReporter m_EventLogReporter;
		private IPReporter m_IPReporter;

		/// <summary>
		/// critical section object
		/// </summary>
		protected readonly Object monitor = new Object();		// defining critical section

		// Construction
		private Reporter()
		{
			m_ConsoleReporter = new ConsoleReporter();
			m_FormReporter = new FormReporter();
			m_FileReporter = new FileReporter();
			m_CmdLogReporter = new CmdLogReporter();
			m_EventLogReporter = new EventLogReporter();
			m_IPReporter = new IPReporter();
			m_lReportID = 0;
			m_WriteCmdLog = false;
			String strSetting = "";

			// get configuration settings for all reporters
			try
			{
				// ConsoleReporter
				strSetting = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteConsole");
				// A reporter is activated only for a present, non-empty setting, which also sets
				// its level filter; the console setting also sets the form reporter's levels.
				if(strSetting != null && strSetting.Length > 0)
				{
					m_ConsoleReporter.Init(strSetting);
					m_ConsoleReporter.m_IsActive = true;
					m_FormReporter.Init(strSetting);		// will be activated in AddForm()
				}

				// FileReporter
				strSetting = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteFile");
				if(strSetting != null && strSetting.Length > 0)
				{
					m_FileReporter.Init(strSetting);
					m_FileReporter.m_IsActive = true;
				}

				// EventLogReporter
				strSetting = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteEventLog");
				if(strSetting != null && strSetting.Length > 0)
				{
					m_EventLogReporter.Init(strSetting);
					m_EventLogReporter.m_IsActive = true;
				}

				// IPReporter
				strSetting = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteIPLog");
				if(strSetting != null && strSetting.Length > 0)
				{
					m_IPReporter.Init(strSetting);
					m_IPReporter.m_IsActive = true;
				}

				// CmdLogReporter
				m_CmdLogReporter.m_IsActive = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteCmdLog"));
				// Convert.ToBoolean gives false when the setting is missing and throws on text
				// other than true/false, which propagates out of the constructor and getInstance.
				if(m_CmdLogReporter.m_IsActive)
				{
					m_WriteCmdLog = true;
					m_CmdLogReporter.Init();
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			m_strName = "Reporter ActiveObject";
		}

		/// <summary>
		/// The first call creates the instance and calls Run; every later call calls Start on the
		/// existing one.
		/// </summary>
		public static Reporter getInstance()
		{
			if (objSingleton == null)
			{
				objSingleton = new Reporter();
				objSingleton.Run();
				return objSingleton;
			}
			else
				objSingleton.Start();

			return objSingleton;
		}

		// stopping the reporter object 
	  // called before DLL is unloaded (destructed)
	  public override void Stop()
	  {
		  // stop reporter IP server
		  if(m_IPReporter.m_IsActive)
			  m_IPReporter.Stop();
		  // stop reporter object
		  base.Stop ();
	  }

		// Overwrite Reporter thread method inherited from ActiveObject
		public override void HandleObject(object WorkItem)
		{
			// cast object to Report
			Report objReport = (Report) WorkItem;
			// Cmd reports go only to the command log and never reach the other reporters, even
			// when that log is off.
			if(objReport.ReportType == Report.Type.Cmd)
			{
				if(m_CmdLogReporter.m_IsActive)
					m_CmdLogReporter.Write(objReport);
				return;
			}
			// write report to all reporters of this container
			if(m_ConsoleReporter.m_IsActive)
				m_ConsoleReporter.Write(objReport);
			if(m_FormReporter.m_IsActive)
				m_FormReporter.Write(objReport);
			if(m_FileReporter.m_IsActive)
				m_FileReporter.Write(objReport);
			if(m_EventLogReporter.m_IsActive)
				m_EventLogReporter.Write(objReport);
			if(m_IPReporter.m_IsActive)
				m_IPReporter.Write(objReport);
		}
			
		private void Write(Report objReport)
		{
			// add report to ActiveObject's worker queue
			this.Add (objReport);
		}

		// method to add console to container
		public void AddConsole()
		{
			// This works without a ReporterWriteConsole setting because ConsoleReporter does not
			// filter by level.
			m_ConsoleReporter.m_IsActive = true;
		}
		// method to add form to container
		public void AddForm(TextBox textOut)
		{
			// The text box is assigned before activation so HandleObject never writes through a
			// null control; without ReporterWriteConsole no level is enabled and nothing appears.
			m_FormReporter.m_textStatus = textOut;
			m_FormReporter.m_IsActive = true;
		}

		// following 4 public methods are interfaces for applications

		public void Information(String strMessage)
		{
			// Locking makes the ID increment and enqueue one step, so IDs enter the queue in
			// increasing order.
			lock(this)
			{
				m_lReportID++;
				Report objReport = new Report();
				objReport.ID = m_lReportID;
				objReport.strMessage = strMessage;
				objReport.ReportType = Report.Type.Information;
				this.Write(objReport);
			}
		}
		public void Warning(String strWarning)
		{
			lock(this)
			{
				m_lReportID++;
				Report objReport = new Report();
				objReport.ID = m_lReportID;
				objReport.strMessage = strWarning;
				objReport.ReportType = Report.Type.Warning;
				this.Write(objReport);
			}
		}
		public void Error(string strError)
		{
			lock(this)
			{
				m_lReportID++;
				Report objReport = new Report();
				objReport.ID = m_lReportID;
				objReport.strMessage = strError;
				objReport.ReportType = Report.Type.Error;
				this.Write(objReport);
			}
		}

		public void CmdLog(string strCmd)
		{
			lock(this)
			{
				m_lReportID++;
				Report objReport = new Report();
				objReport.ID = m_lReportID;
				objReport.strMessage = strCmd;
				objReport.ReportType = Report.Type.Cmd;
				this.Write(objReport);
			}
		}

		// public property of Reporter object
		public bool WriteCmdLog
		{
			// True only when the command log was enabled at construction; it never changes
			// afterwards.
			get{return m_WriteCmdLog;}
		}

	}		// end public class Reporter : ActiveObject
}
