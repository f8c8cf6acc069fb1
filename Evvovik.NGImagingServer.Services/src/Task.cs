/*
 * Runs one Command on a background thread and reports the outcome through EvtPassed or EvtFailed.
 * Callers set the command, and optionally a reporter, before RunAsynchTask; RunTask calls Execute
 * and then lets the command's passed() pick which event to raise. An exception from Execute goes
 * to the reporter when one is set, and then neither event fires.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer.Services
{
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

        public void RunAsynchTask()
        {
            m_thrd = new Thread(new ThreadStart(RunTask));
            // A background thread does not keep the process alive once the foreground threads end.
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
                if (m_Reporter != null)
                {
                    m_Reporter.Error("Taskexception: " + ex.Message);
                }
                // Neither event fires after a throwing Execute, including when setCommand was
                // never called.
                return;
            }
            
            
            // The delegates are copied so that a handler removed on another thread after this
            // point cannot turn the null checks below stale.
            Passed tmpPassed = passed;
            Failed tmpFailed = failed;
            if (m_cmd.passed())
            {
                if (tmpPassed == null)
                {
                    return;
                }
                // Each handler whose object is a Control runs on its UI thread, every other one on
                // this worker thread.
                foreach (Passed handler in tmpPassed.GetInvocationList())
                {
                    if (handler.Target is Control)
                    {
                        Control c = handler.Target as Control;
                        // BeginInvoke queues the call and returns at once, so this loop does not
                        // wait for the UI thread.
                        c.BeginInvoke(handler);
                    }
                    else
                    {
                        handler();
                    }
                }
            }
            else
            {
                if (tmpFailed == null)
                {
                    return;
                }
                // Failure handlers are dispatched the same way as the passed handlers above.
                foreach (Failed handler in tmpFailed.GetInvocationList())
                {
                    if (handler.Target is Control)
                    {
                        Control c = handler.Target as Control;
                        c.BeginInvoke(handler);
                    }
                    else
                    {
                        handler();
                    }
                }
            }
        }
    }
}
