using System;
using System.Windows.Forms;
using Evvovik.NGActiveObject;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for FormReporter.
	/// </summary>
	public class FormReporter
	{
		// data members
		public bool m_IsActive;
		public TextBox  m_textStatus;

		private string m_strSettings;
		private bool m_fError;
		private bool m_fInformation;
		private bool m_fWarning;

		// ctor
		public FormReporter()
		{
			m_IsActive = false;
			m_fError = false;
			m_fInformation = false;
			m_fWarning = false;
		}

		public void Init(string strSettings)
		{
			m_strSettings = strSettings;

			// Same substring rule as the event log: a level is on when its name occurs in the
			// settings, case-sensitive.
			if(strSettings.Contains("Information"))
				m_fInformation = true;

			if(strSettings.Contains("Warning"))
				m_fWarning = true;

			if(strSettings.Contains("Error"))
				m_fError = true;
		}

		// delegate to invoke write report method
		private delegate void UpdateDelegate(Report objReport);

		public void Write(Report objReport)
		{
			bool fWrite = false;
			// report form control, decide to write it or not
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
			// Invoke runs the update on the thread that owns the text box and waits for it; the
			// box needs a created handle by then.
			if(fWrite == true)
			{
				// thread save report to form
				m_textStatus.Invoke(new UpdateDelegate(UpdateFormControl), new object[] { objReport });
			}
		}

		// updates the form control
		private void UpdateFormControl(Report objReport)
		{
			string str = objReport.ToString() + "\r\n";
			// The box is cleared entirely once within 200 characters of MaxLength so appends are
			// not cut off; with the default 32767 it clears past 32567.
			if(m_textStatus.TextLength > m_textStatus.MaxLength - 200)
				m_textStatus.Clear();
			m_textStatus.AppendText(str);
			m_textStatus.Update();
		}
	}
}
