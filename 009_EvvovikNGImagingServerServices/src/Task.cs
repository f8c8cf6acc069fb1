using System;
using System.Threading;
using System.Windows.Forms;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services
{
    /// <summary>
    /// Runs one Command on a background thread, then raises EvtPassed or EvtFailed depending on the
    /// result of passed(). If Execute throws, neither event is raised.
    /// </summary>
    public class Task
    {
        Thread m_thrd;
        Command m_cmd;
        private IReporter m_Reporter = null;

        #region Delegates
        public delegate void Passed();
        public delegate void Failed();

        Passed passed;
        Failed failed;
        #endregion

        #region Events
        public event Passed EvtPassed
        {
            add
            {
                passed += value;
            }
            remove
            {
                passed -= value;
            }
        }

        public event Failed EvtFailed
        {
            add
            {
                failed += value;
            }
            remove
            {
                failed -= value;
            }
        }
        #endregion

        public IReporter Reporter
        {
            set
            {
                this.m_Reporter = value;
            }
        }

        public Task()
        {
            
        }

        public void setCommand(Command cmd)
        {
            m_cmd = cmd;
        }

        /// <summary>
        /// setCommand must be called first. Otherwise Execute is called on null, and that exception
        /// is only reported, not rethrown.
        /// </summary>
        public void RunAsynchTask()
        {
            m_thrd = new Thread(new ThreadStart(RunTask));
            // Background thread, so a running command does not keep the process alive at exit.
            m_thrd.IsBackground = true;
			m_thrd.Start();
        }

        private void RunTask()
        {
            try
            {
                m_cmd.Execute();
            }
            catch (Exception ex)
            {
                // The reporter is optional. With none set, the exception is dropped without trace.
                if (m_Reporter != null)
                {
                    m_Reporter.Error("Taskexception: " + ex.Message);
                }
                return;
            }
            
            
            // Copies taken so an unsubscribe on another thread between the null check and the call
            // cannot leave a null delegate.
            Passed tmpPassed = passed;
            Failed tmpFailed = failed;
            if (m_cmd.passed())
            {
                if (tmpPassed == null)
                {
                    return;
                }
                // For a multicast delegate, Target is the last subscriber's object. If that is a
                // Control, every handler runs on its UI thread; otherwise all run on this worker
                // thread.
                if (tmpPassed.Target is Control)
                {
                    Control c = tmpPassed.Target as Control;
                    c.BeginInvoke(tmpPassed);
                }
                else
                {
                    tmpPassed();
                } 
            }
            else
            {
                if (tmpFailed == null)
                {
                    return;
                }
                if (tmpFailed.Target is Control)
                {
                    Control c = tmpFailed.Target as Control;
                    c.BeginInvoke(tmpFailed);
                }
                else
                {
                    tmpFailed();
                } 
            }
        }
    }
}
