/*
 * Appends command-type reports to NGCmd.log inside a per-day folder, named from the current date
 * as yyyyMMdd, under a configured or default log root. The constructor resolves that root, creates
 * today's folder and builds the file path. Init then opens the writer that Write and
 * SetLogfileName share, so Init must run before any Write. Before each entry, SetLogfileName
 * compares the current date with the stored folder name and reopens the writer in the new folder
 * when the day has changed. Errors are swallowed everywhere except in Init, which passes them to
 * its caller.
 */
using System;
using System.IO;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for CmdLogReporter.
	/// </summary>
	internal class CmdLogReporter
	{
		public bool m_IsActive;
		private string m_strLogPath;
		private string m_strFolderName;
		private string m_strFileName;
		private StreamWriter m_swReportFile;

		// Construction
		public CmdLogReporter()
		{
			m_IsActive = false;

			try
			{
				// A missing (null) or an empty ReporterLogfilePath setting both fall back to
				// CommonApplicationData\Evvovik\Log\SCS\.
				m_strLogPath = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterLogfilePath");
				// use the default log folder, if not configured by the specialized configuration file
				if(m_strLogPath == null)
				{
					m_strLogPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evvovik\Log\SCS\";
				}
				else if(m_strLogPath.Length == 0)
				{
					m_strLogPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evvovik\Log\SCS\";
				}
				// SetLogfileName compares this eight-digit year-month-day string with the current
				// date to detect a day change.
				m_strFolderName = System.DateTime.Now.ToString("yyyyMMdd");
				String strFolderPath = Path.Combine(Path.GetFullPath(m_strLogPath), m_strFolderName) + @"\";
				if(!Directory.Exists(strFolderPath))
					Directory.CreateDirectory(strFolderPath);
				// If any earlier step throws, the empty catch leaves this path unset, and Init
				// then fails when it opens the file.
				m_strFileName = strFolderPath + "NGCmd.log";
			}
			catch
			{
			}
		}
		public void Init()
		{
			try
			{
				m_swReportFile = File.AppendText(m_strFileName);
				// Two empty lines separate this run's entries from earlier text in the appended
				// file.
				m_swReportFile.WriteLine("");
				m_swReportFile.WriteLine("");
				m_swReportFile.Flush();
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		public void Write(Report objReport)
		{
			try
			{
				// write only commands
				if(objReport.ReportType == Report.Type.Cmd)
				{
					// Runs before every entry, so an entry written after midnight goes to the new
					// day's folder.
					SetLogfileName();
					m_swReportFile.WriteLine(objReport.ToString());
					m_swReportFile.Flush();
				}
			}
			catch
			{
			}
		}
		private void SetLogfileName()
		{
			try
			{
				String strNewFolderName = System.DateTime.Now.ToString("yyyyMMdd");
				// A non-zero result means the date differs from the folder that is currently open.
				if(strNewFolderName.CompareTo(m_strFolderName) != 0)
				{	// new folder, not yet created
					m_swReportFile.Close();
					String strFolderPath = Path.Combine(Path.GetFullPath(m_strLogPath), strNewFolderName) + @"\";
					if(!Directory.Exists(strFolderPath))
						Directory.CreateDirectory(strFolderPath);
					m_strFileName = strFolderPath + "NGCmd.log";
					m_swReportFile = File.AppendText(m_strFileName);
					// Set once the new file is open, so a failed rollover is tried again.
					m_strFolderName = strNewFolderName;
					m_swReportFile.WriteLine("");
					m_swReportFile.WriteLine("");
					m_swReportFile.Flush();
				}
			}
			catch
			{
			}
		}
	}
}
