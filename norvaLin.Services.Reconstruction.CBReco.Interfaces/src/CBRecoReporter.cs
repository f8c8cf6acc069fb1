/*
 * Keeps a list of observers and sends each log line to all of them, dropping any observer whose
 * WriteLog throws. The server information table is stored and returned as the same reference it
 * was given. As a MarshalByRefObject with a null lease, it can be shared over remoting for the
 * life of the process.
 */
using System;
using System.Collections;

namespace norvaLin.Services.Reconstruction.CBReco
{
	public class CBRecoReporter : 
		MarshalByRefObject, ICBRecoReporter //needed for remoting over the network
	{
		private ArrayList	m_ObserverList;
		private Hashtable	m_ServerInformation;

		/// <summary>
		/// The lock is static, so one lock is shared by every reporter instance.
		/// </summary>
		private static readonly object obsLock = new object();

		public int ObserverCount
		{
			get 
			{
				// The count is read without taking obsLock.
				return m_ObserverList.Count;
			}
		}

		#region ICBRecoReporter Member

		public CBRecoReporter()
		{
			m_ObserverList = new ArrayList();
		}

		public void SetServerInformation(Hashtable serverInfo)
		{
			m_ServerInformation = serverInfo;
		}

		public void Add(ICBRecoObserver observer)
		{
			lock(obsLock)
			{
				m_ObserverList.Add(observer);
			}
		}

		public void Remove(ICBRecoObserver observer)
		{
			lock(obsLock)
			{
				m_ObserverList.Remove(observer);
			}
		}

		public void WriteLog(string log)
		{
			ArrayList removeList;

			lock(obsLock)
			{		
				removeList = new ArrayList();
				foreach(ICBRecoObserver observer in m_ObserverList)
				{	
					// it may be a disconnected client.
					//   This happens when the client disconnected abnormally such as killing application by
					//   user or crashing.
					try
					{
						observer.WriteLog(log);
					}
					catch (Exception)
					{
						// Failed observers are collected here and removed after the loop, because
						// removing from m_ObserverList inside its own foreach would throw.
						removeList.Add(observer);
					}
				}

				// remove unreachable(disconnected) observers.
				foreach(ICBRecoObserver observer in removeList)
				{
					m_ObserverList.Remove(observer);
				}
			}
		}

		public Hashtable ServerInformation
		{
			get{ return m_ServerInformation; }
		}

		public override Object InitializeLifetimeService()
		{
			 // A null lease keeps the remoting object alive instead of letting it expire.
			 return null;
		}

		#endregion
	}
}
