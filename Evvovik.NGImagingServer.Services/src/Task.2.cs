/*
 * Runs a Command on a background thread and then reports its outcome through the EvtPassed or
 * EvtFailed event. setCommand must come before RunAsynchTask; a null command makes Execute throw,
 * which the catch reports like any other exception.
 */
using System;
using System.Windows.Forms;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services
{
	/// <summary>
	/// Summary description for Task.
	/// </summary>
	public class Task
	{
		private System.Threading.Thread m_thrd;
		private Command m_cmd;

		private Evvovik.NGImagingServer.Services.Interfaces.IReporter m_Reporter;

		public delegate void Passed();
		public event Passed EvtPassed;
		
		public delegate void Failed();
		public event Failed EvtFailed;
		
		public Evvovik.NGImagingServer.Services.Interfaces.IReporter Reporter
		{
			set { m_Reporter = value;}
		}
		
		public Task()
		{
		}
		
		/// <summary>
		/// sets the command
		/// </summary>
		/// <param name="cmd"></param>
		public void setCommand(Command cmd)
		{
			m_cmd = cmd;
		}
		
		/// <summary>
        /// Run the Task
		/// </summary>
		/// <returns></returns>
		public void RunAsynchTask()
		{
			m_thrd = new System.Threading.Thread( new System.Threading.ThreadStart( RunTask ) );
			// A background thread does not keep the process alive.
			m_thrd.IsBackground = true;	// thread will be killed when the main thread ends
			m_thrd.Start();
		}
		
		/// <summary>
		/// Run the Task
		/// </summary>
		/// <returns></returns>
		private void RunTask()
		{

			try
			{
				m_cmd.Execute();
			}
			catch(Exception ex)
			{
				// An exception ends the task with neither event raised; it is only reported as an
				// error, and only when a reporter was set.
				if (m_Reporter != null) m_Reporter.Error("Taskexception: "+ex.Message);
				return;
			}
		
            // The handlers are copied to locals so that an unsubscribe on another thread cannot
            // null them between the check and the call.
            Passed passe = EvtPassed;
            Failed failure = EvtFailed;
		    if(m_cmd.passed())
			{
                if (passe == null)
                {
                    return;
                }
                // Handlers on a Control are posted with BeginInvoke to run on that control's
                // thread without waiting. Other handlers run on this worker thread.
                if (passe.Target is Control)
                {
                    Control target = passe.Target as Control;
                    target.BeginInvoke(passe);
                }
                else
                {
                passe();
                }
		    }
		    else
			{
                if (failure == null)
                {
                    return;
                }
                if (failure.Target is Control)
                {
                    Control target = failure.Target as Control;
                    target.BeginInvoke(failure);
                }
                else
                {
                    failure();
                }
			}     
		}
	}
}
