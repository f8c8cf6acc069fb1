using System;
using System.IO;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for FileReporter.
	/// </summary>
	internal class FileReporter
	{
		// Data Members
		public bool m_IsActive;
		private string m_strFolderName;
		private string m_strLogPath;
		private string m_strFileName;
		private StreamWriter m_swReportFile;
		private uint m_nLogDays;

		private string m_strSettings;
		private bool m_fError;
		private bool m_fInformation;
		private bool m_fWarning;

		// Construction
		public FileReporter()
		{
			m_IsActive = false;
			m_IsActive = false;
			m_fError = false;
			m_fInformation = false;
			m_fWarning = false;
			m_nLogDays = 0;
			m_strFolderName = "";
			try
			{
				// use default log folder, if not configured by the specialized config file
				m_strLogPath = System.Configuration.ConfigurationManager.AppSettings.Get("ReporterLogfilePath");
				if(m_strLogPath == null)
				{
					m_strLogPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evvovik\Log\SCS\";
				}
				else if(m_strLogPath.Length == 0)
				{
					m_strLogPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Evvovik\Log\SCS\";
				}
				m_nLogDays = (uint) Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings.Get("ReporterLogDays"));
				m_strFileName = m_strLogPath;
				m_strFolderName = System.DateTime.Now.ToString("yyyyMMdd");
				String strFolderPath = Path.Combine(Path.GetFullPath(m_strFileName), m_strFolderName) + @"\";
				if(!Directory.Exists(strFolderPath))
					Directory.CreateDirectory(strFolderPath);
				m_strFileName = strFolderPath + "NGServer.log";
			}
			catch
			{
				// unable to create logfile
			}
		}

		public void Init(string strSettings)
		{
			try
			{
				m_swReportFile = File.AppendText(m_strFileName);
				m_swReportFile.WriteLine("");
				m_swReportFile.WriteLine("");
				m_swReportFile.Flush();
				LimitLogFiles();

			}
			catch(Exception e)
			{
				throw e;
			}
			m_strSettings = strSettings;

			if(strSettings.Contains("Information"))
				m_fInformation = true;

			if(strSettings.Contains("Warning"))
				m_fWarning = true;

			if(strSettings.Contains("Error"))
				m_fError = true;
		}

		public void Write(Report objReport)
		{
			// decide to write it or not
			bool fWrite = false;
			switch (objReport.ReportType) 
			{
				case Report.Type.Information:
					if(m_fInformation)
						fWrite = true;
					break;
				case Report.Type.Warning:
					if(m_fWarning)
						fWrite = true;
					break;
				case Report.Type.Error:
					if(m_fError)
						fWrite = true;
					break;
				default:
					break;
			}
			if(fWrite == true)
			{
				try
				{
					UpdateFileReporter();
					m_swReportFile.WriteLine(objReport.ToString());
					m_swReportFile.Flush();
				}
				catch
				{
				}
			}
		}

		// this method checks whether a new log would start and adjust m_swReportFile accordingly 
		private void UpdateFileReporter()
		{
			try
			{
				String strNewFolderName = System.DateTime.Now.ToString("yyyyMMdd");
				if(strNewFolderName.CompareTo(m_strFolderName) != 0)
				{	// new folder, not yet created
					m_swReportFile.Close();
					String strFolderPath = Path.Combine(Path.GetFullPath(m_strLogPath), strNewFolderName) + @"\";
					if(!Directory.Exists(strFolderPath))
						Directory.CreateDirectory(strFolderPath);
					m_strFileName = strFolderPath + "NGServer.log";
					m_swReportFile = File.AppendText(m_strFileName);
					// Set once the new file is open, so a failed rollover is tried again.
					m_strFolderName = strNewFolderName;
					m_swReportFile.WriteLine("");
					m_swReportFile.WriteLine("");
					m_swReportFile.Flush();
					LimitLogFiles();
				}
			}
			catch(Exception e)
			{
				m_swReportFile.WriteLine("FileReporter exception: " + e.Message.ToString());
				m_swReportFile.Flush();
			}
		}

	  // this method deletes all directories in the log path, which are older than the specified logging period
	  private void LimitLogFiles()
	  {
		  // just to be sure...
		  try
		  {
			  if(m_nLogDays == 0)
				  return; // no log limiation, just return
			  TimeSpan ts = new TimeSpan((int) m_nLogDays,0,0,0);
			  DateTime dtMax = DateTime.Now.Subtract(ts);
			  String strFilePath = Path.GetFullPath(m_strLogPath);
			  String[] strFolders = Directory.GetDirectories(strFilePath);
			  foreach(String strSubFolderPath in strFolders)
			  {
				  if(IsOlder(strSubFolderPath, dtMax))
					  Directory.Delete(strSubFolderPath, true);
			  }
		  }
		  catch(Exception e)
		  {
			  m_swReportFile.WriteLine("FileReporter exception: " + e.Message.ToString());
			  m_swReportFile.Flush();
		  }
	  }

	  // this returns true, if the directory name is older then the given date
	  private bool IsOlder(String strFolderPath, DateTime dtLimit)
	  {
		  // get folder name
		  String strFolderName = Path.GetFileName(strFolderPath);
		  int nYear = Convert.ToInt32(strFolderName.Substring(0, 4));
		  int nMonth = Convert.ToInt32(strFolderName.Substring(4, 2));
		  int nDay = Convert.ToInt32(strFolderName.Substring(6, 2));
		  DateTime dtFolder = new DateTime(nYear, nMonth, nDay);
		  if(dtFolder.CompareTo(dtLimit) < 0)
			  return true;
		  return false;
	  }
	}
}
