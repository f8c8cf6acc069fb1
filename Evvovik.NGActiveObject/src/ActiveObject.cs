using System;
using System.Collections;
using System.Threading;

namespace Evvovik.NGActiveObject
{
	/// <summary>
	/// Base for a single-worker queue: subclasses implement HandleObject, items run one at a time
	/// on m_WorkerThread, and a one-shot watchdog replaces a worker stuck longer than
	/// WorkerTimeout.
	/// </summary>
	public abstract class ActiveObject
	{
		protected Queue m_ObjectQueue;
		protected Thread m_WorkerThread;
		private ManualResetEvent m_WorkEvent = new ManualResetEvent(false);
		protected bool m_fStop;
		protected string m_strName;
		private int m_nTimeout = 15000;
		private Timer m_WatchDogTimer;
		private bool m_DoReset;

		public int WorkerTimeout
		{
			get
			{
				return m_nTimeout;
			}
			set
			{
				m_nTimeout = value;
			}
		}

		public ActiveObject()
		{
			m_ObjectQueue = new Queue();
			// Not running until Start or Run creates the worker.
			m_fStop = true;
			m_strName = "ActiveObjectthread";
			// Created disarmed (due time -1); DoWork arms it once per item, so it fires only when
			// one item runs past the timeout.
			m_WatchDogTimer = new Timer(OperationFailed, this, -1, -1);
			m_nTimeout = 15000;
		}

		public void Add(object WorkItem)
		{
			lock (m_ObjectQueue.SyncRoot)
			{
				m_ObjectQueue.Enqueue(WorkItem);
				m_WorkEvent.Set();
			}
		}

		private void DoWork()
		{
			m_fStop = false;
			while (!m_fStop)
			{
				m_WorkEvent.WaitOne();
				m_WorkEvent.Reset();
				while (m_ObjectQueue.Count != 0)
				{
					object obj = null;
					lock (m_ObjectQueue.SyncRoot)
					{
						try
						{
							obj = m_ObjectQueue.Dequeue();
						}
						catch
						{
						}
					}

					if (obj != null)
					{
						// One-shot: period -1 means the timer fires at most once per item after
						// m_nTimeout milliseconds.
						m_WatchDogTimer.Change(m_nTimeout, -1);
						HandleObject(obj);
						m_WatchDogTimer.Change(-1, -1);
					}

					// Set by OperationFailed; leaving the inner loop lets the replaced thread drop back
					// to WaitOne instead of draining the queue alongside the replacement worker.
					if (m_DoReset && m_WorkerThread != Thread.CurrentThread)
					{
						m_DoReset = false;
						break;
					}
				}
			}
		}
		/// <summary>
		/// called when for each item from ObjectQueue is called if the queue is not empty
		/// </summary>
		/// <param name="WorkItem"></param>
		public abstract void HandleObject(object WorkItem);

		/// <summary>
		/// Just launch the thread
		/// </summary>
		public void Start()
		{
			if (IsRunning())
				return;

			m_fStop = false;
			Run();
		}

		/// <summary>
		/// Signals the worker thread to stop and clears the queue
		/// </summary>
		public virtual void Stop()
		{
			lock (m_ObjectQueue.SyncRoot)
			{
				m_fStop = true;
				m_WorkEvent.Set();
				m_ObjectQueue.Clear();
			}
			// Disposed here; Run creates it again.
			if (m_WatchDogTimer != null)
			{
				m_WatchDogTimer.Dispose();
				m_WatchDogTimer = null;
			}
			// give the thread some time to die
			Thread.Sleep(50);
		}
		/// <summary>
		/// Creates and starts the worker thread
		/// </summary>
		public void Run()
		{
			if (m_WatchDogTimer == null)
				m_WatchDogTimer = new Timer(OperationFailed, this, -1, -1);
			m_WorkerThread = new Thread(DoWork);
			m_WorkerThread.Name = m_strName;
			m_fStop = false;
			m_WorkEvent.Reset();
			m_WorkerThread.Start();
			Thread.Sleep(0);
		}

		public bool IsRunning()
		{
			return !m_fStop;
		}

		private void OperationFailed(Object stateInfo)
		{
			m_DoReset = true;
			Thread wt = m_WorkerThread;
			// The replacement worker starts before the old one is aborted, so queued items keep
			// being handled.
			m_WorkerThread = new Thread(DoWork);
			m_WorkerThread.Name = m_strName;
			m_fStop = false;
			m_WorkerThread.Start();
			Thread.Sleep(0);
			m_WorkEvent.Set();

			wt.Abort();
			wt = null;
		}
	}
}
