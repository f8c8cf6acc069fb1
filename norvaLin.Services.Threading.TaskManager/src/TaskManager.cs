/*
 * Base for plug-in tasks that call a derived class's ProcessDataObject in a loop on a background
 * worker and track a lifecycle on a shared status object. Callers go through ConfigureLogging,
 * Initialize and Start, then feed NextDataObject, then Stop and Release. Each public step checks
 * Status.State and calls a matching abstract On... hook. When the worker loop exits,
 * TaskManagerProcessEnd logs any recorded error and marks the task Ended. Failures are stored as a
 * TaskError on Status.Error: ThrowError also throws, while the Process...Exception helpers do not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using norvaLin.Utilities.Logging;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace norvaLin.Services.Threading
{
    public abstract class TaskManager : ITaskBase, IGenericPlugin
    {
        /// <summary>
        /// Start and Release use their own locks so that each can turn away a concurrent caller
        /// with Monitor.TryEnter instead of waiting.
        /// </summary>
        private readonly object statusLock = new object();
        private readonly object releaseLock = new object();
        private readonly object startLock = new object();
        private readonly object parentLock = new object();
        private Logger m_Logger;
        /// <summary>
        /// Starts null, so Status must be assigned before any lifecycle method, because each of
        /// them reads Status.State.
        /// </summary>
        private TaskStatus m_Status;
        private ITaskBase m_Parent;
        /// <summary>
        /// This class only resets Command to Initialize. The worker loop exits once Command reads
        /// TaskCommand.Stop, so that value must be set by derived or outside code.
        /// </summary>
        private TaskCommand m_Command = TaskCommand.Initialize;
        private readonly object commandLock = new object();

        public delegate void AsyncDelegate();
     

        public abstract ITaskParams Params { get; set; }
       
        public string Name
        {
            // Uses the runtime type, so it reports the derived class's full name.
            get { return this.GetType().FullName; }
        }

        public Logger TaskLogger
        {
            get { return m_Logger; }
            set { m_Logger = value; }
        }

        public ITaskStatus Status
        {
            get { lock (statusLock) return m_Status; }
            // Any ITaskStatus that is not a TaskStatus throws InvalidCastException here. The lock
            // covers only the reference, not the status object's own properties.
            set { lock (statusLock) m_Status = (TaskStatus)value; }
        }


        public ITaskBase Parent
        {
            get { lock (parentLock) return m_Parent; }
            set { lock (parentLock) m_Parent = value; }
        }

        public TaskCommand Command
        {
            get { lock (commandLock) return m_Command; }
            set { lock (commandLock) m_Command = value; }
        }


        /// <summary>
        /// Returns true once the task is Created or Released. It returns false on timeout or
        /// exception.
        /// </summary>
        public bool WaitForReadyToInitialize(int maxwait)
        {
            if ((Status.State == TaskState.Created) ||
                    (Status.State == TaskState.Released))
                return true;
            try
            {
                const int wait = 100;
                int totalwait = 0;

                TaskLogger.Debug("WaitForReadyToInitialize started " + Status.State);
                if (Status.State == TaskState.Started)
                {
                    // For a Started task, Stop only calls OnStop, and the state leaves Started
                    // once TaskManagerProcessEnd sets Ended.
                    Stop();
                    while (Status.State == TaskState.Started)
                    {
                        // With maxwait 10000 the loop sleeps 100 times and gives up on the 101st
                        // pass, when totalwait is 10100. A maxwait below 100 fails before any
                        // sleep.
                        totalwait += wait;
                        if (totalwait > maxwait)
                        {
                            TaskLogger.Debug("WaitForReadyToInitialize time limit reached " + maxwait);
                            return false;
                        }
                        Thread.Sleep(wait);
                    }
                }
                Thread.Sleep(wait);
                // Every other state, such as Initialized, Stopped or Ended, is forced through
                // Release, which sets Released.
                Release();
                Thread.Sleep(wait);
                TaskLogger.Debug("WaitForReadyToInitialize finished " + Status.State);
            }
            catch (Exception ex)
            {
                // When Initialize sees false, ThrowError replaces the error recorded here.
                ProcessException("WaitForReadyToInitialize finished in Exception ", ex);
                return false;
            }
            return true;
        }

        public void ProcessRuntimeWrappedException(string errorName, RuntimeWrappedException ex)
        {
            // Appends the inner message with no separator before the label and, unlike
            // ProcessException, adds no stack traces.
            string errorMessage = ex.Message;
            if (ex.InnerException != null)
                errorMessage += "InnerMessage: " + ex.InnerException.Message;
            TaskError error = new TaskError(errorName, errorMessage, GetType().FullName);
            Status.Error = error;
        }

        public void ProcessException(string errorName, Exception ex)
        {
            // Walks the whole inner chain. For an outer "A" wrapping "B", the text is A, A's stack
            // trace, "InnerMessage: B", then B's stack trace, joined directly.
            string errorMessage = ex.Message;
            errorMessage = errorMessage + ex.StackTrace;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                errorMessage = errorMessage + "InnerMessage: " + ex.Message;
                errorMessage = errorMessage + ex.StackTrace;
            }
            TaskError error = new TaskError(errorName, errorMessage, GetType().FullName);
            Status.Error = error;
        }

        public void ThrowError(string errorName, string errorMsg)
        {
            TaskError error = new TaskError(errorName, errorMsg, GetType().FullName);
            Status.Error = error;
            TaskLogger.Error(error.Message + " [" + errorName + "]");
            // The TaskException carries the error, so if this is thrown inside the worker loop it
            // is caught and copied back to Status.Error.
            throw new TaskException(error);
        }

        public void ConfigureLogging(string name)
        {
            // Must run before Initialize, Start, Stop and NextDataObject, which use TaskLogger
            // without a null check. Only Release tolerates a null logger.
            TaskLogger = new Logger(name);
        }

        public void Initialize(string parameters)
        {
            TaskLogger.Info("Initializing Task. Task.State = " + Status.State);
            // Waits up to about 10 seconds for a running task to end before failing with a
            // TaskException.
            if (!WaitForReadyToInitialize(10000))
                ThrowError("HiTaskManagerInitError",
                                  "Cannot Initialize the task: the task is either already initialized or not released.");

            Status.State = TaskState.Initializing;
            Status.Error = null;
            Command = TaskCommand.Initialize;
            // If OnInitialize throws, the exception reaches the caller and the state stays
            // Initializing until a later Release.
            OnInitialize(parameters);
            Status.State = TaskState.Initialized;
            TaskLogger.Info("Task Initialized.");
        }

        public abstract void OnInitialize(string parameters);

        public void Start()
        {
            // A concurrent second Start returns silently. A ThrowError here still leaves through
            // finally, which exits the lock.
            if (Monitor.TryEnter(startLock))
                try
                {
                    if (Status.State != TaskState.Initialized)
                        ThrowError("HiTaskManagerStartError",
                                          "Cannot Start the task: the task is not in Initialized State.");

                    TaskLogger.Info("Starting Task.");
                    Command = TaskCommand.Initialize;
                    OnStart();
                    // A new TaskStatus built from the old Name replaces the reference, so holders
                    // of the previous object no longer see updates.
                    Status = new norvaLin.Services.Threading.TaskStatus(Status.Name);
                    // Started before the worker runs, so a worker that ends at once leaves Ended.
                    Status.State = TaskState.Started;
                    AsyncDelegate taskManagerDelegate = this.TaskManagerProcessThread;
                    // Runs the loop on a thread-pool thread. The delegate is passed as state so
                    // that the callback can call EndInvoke on it.
                    taskManagerDelegate.BeginInvoke(this.TaskManagerProcessEnd, taskManagerDelegate);
                    TaskLogger.Info("Task Started.");
                }

                finally
                {
                    Monitor.Exit(startLock);
                }
        }

        public abstract void OnStart();

        /// <summary>
        /// On .NET Framework this lets catch (Exception) also receive corrupted-state exceptions
        /// such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void TaskManagerProcessThread()
        {
            try
            {
                while (Command != TaskCommand.Stop)
                    ProcessDataObject();
            }
            catch (TaskException ex)
            {
                Status.Error = (TaskError)ex.ErrorInformation;
            }
            catch (RuntimeWrappedException ruEx)
            {
                string name = "TaskManagerProcessErrorRuntime";
                ProcessRuntimeWrappedException(name, ruEx);
            }
            catch (Exception ex)
            {
                string name = "TaskManagerProcessError";
                ProcessException(name, ex);
            }
            finally
            {
                // OnTaskEnd runs on the worker thread after every exit, normal or failed, before
                // TaskManagerProcessEnd.
                OnTaskEnd();
            }
        }

        /// <summary>
        /// This completion callback is the only place the state becomes Ended, which
        /// WaitForReadyToInitialize polls for.
        /// </summary>
        private void TaskManagerProcessEnd(IAsyncResult ar)
        {
            //Retrieve the delegate.
            AsyncDelegate taskManagerDelegate = (AsyncDelegate)ar.AsyncState;

            //Call EndInvoke to retrieve the results.
            taskManagerDelegate.EndInvoke(ar);

            if (Status.Error != null)
            {
                string message = this.Status.Error.Name + " " + this.Status.Error.TimeStamp;
                message += Environment.NewLine;
                message += Status.Error.Message;
                message += Environment.NewLine;
                message += Status.Error.Source;
                message += Environment.NewLine;
                message += Status.Error.StackTrace;
                TaskLogger.Error(message);
            }
            OnProcessEnd();
            // Set after OnProcessEnd, so a waiter sees Ended only once that hook has returned.
            Status.State = TaskState.Ended;
            TaskLogger.Info("ProcessEnd: Status " + Status.State);
        }

        public void NextDataObject(object dataObject)
        {
            if (Status.State != TaskState.Started)
                ThrowError("HiTaskManagerNextImageError",
                                  "Cannot give the task NextImage: the task is not started.");

            // A null argument, or one that is not a TaskImage, throws here before OnNextDataObject
            // runs.
            TaskImage image = (norvaLin.Services.Threading.TaskImage)dataObject;
            TaskLogger.Info("NextDataObject Called " + image.Index);
            OnNextDataObject(dataObject);
        }

        public abstract void OnNextDataObject(object dataObject);

        public void Stop()
        {
            TaskLogger.Info("Stop Called.");
            OnStop();
            // A Started task is left to its worker and reaches Ended later. Any other state
            // becomes Stopped, then Released after a one-second pause.
            if (Status.State != TaskState.Started)
            {
                Status.State = TaskState.Stopped;
                Thread.Sleep(1000);
                Release();
            }
        }

        public abstract void OnStop();

        public void Release()
        {
            // Checked first without the lock and again inside it, since another thread may release
            // in between. A caller that loses TryEnter returns at once.
            if ((Status.State == TaskState.Created) || (Status.State == TaskState.Released))
                return;
            if (Monitor.TryEnter(releaseLock))
            {
                try
                {
                    if ((Status.State == TaskState.Created) || (Status.State == TaskState.Released))
                        return;
                    if (TaskLogger != null)
                        TaskLogger.Info("Releasing Task.");
                    Status.ProcessedImageNumber = 0;
                    Status.Progress = 0;
                    OnRelease();
                }
                catch (Exception ex)
                {
                    // OnRelease failures are only logged at Debug level, and the finally block
                    // still marks the task Released.
                    if (TaskLogger != null)
                        TaskLogger.Debug("Exception in Release: " + ex.Message);
                }
                finally
                {
                    Status.Error = null;
                    if (TaskLogger != null)
                        TaskLogger.Info("Task Released.");
                    Status.State = TaskState.Released;
                    Monitor.Exit(releaseLock);
                }
            }
        }

        public abstract void OnRelease();

        /// <summary>
        /// Called in a loop on the worker thread until Command reads Stop. An exception from it
        /// ends the loop and is recorded on Status.Error.
        /// </summary>
        public abstract void ProcessDataObject();

        public abstract void OnProcessEnd();

        public abstract void OnTaskEnd();

        public abstract void UpdateInputParams(string parameters);

        public abstract void GetPlugInOutPaths(ref IDictionary<string, string> plugInOutPaths);
    }
}
