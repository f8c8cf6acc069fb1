/*
 * Prints each report's formatted text to the console: Information reports go to standard output,
 * and every other type goes to standard error. Init only stores the settings string, which Write
 * never reads.
 */
using System;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for ConsoleReporter.
	/// </summary>
	public class ConsoleReporter
	{
		public bool m_IsActive;
		private string m_strSettings;

		// ctor
		public ConsoleReporter()
		{
			m_IsActive = false;
		}

		public void Init(string strSettings)
		{
			m_strSettings = strSettings;
		}

		public void Write(Report objReport)
		{
			if(objReport.ReportType == Report.Type.Information)
			{
				Console.WriteLine(objReport.ToString());
			}
			else 
			{
				Console.Error.WriteLine(objReport.ToString());
			}
		}
	}
}
