/*
 * Hands out session IDs and keeps each session, and the properties its client supplied, in two
 * tables keyed by that ID, all under one lock on the session table. As a remoting tracking handler
 * it removes a session when remoting disconnects that object, so an ID resolves only while its
 * session lives. IDs count up from 1 and are not reused.
 */
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Services;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// Keeps the client sessions under unique IDs with their properties, and drops a session when
    /// remoting disconnects it (its lease expired).
    /// </summary>
    public class SessionManager : ITrackingHandler
    {
        private static SessionManager objSingleton;
        private Hashtable m_Sessions = new Hashtable();
        private Hashtable m_Properties = new Hashtable();
        private ulong m_ulLastID;

        private SessionManager()
        {
        }

        public static SessionManager getInstance()
        {
            lock (typeof(SessionManager))
            {
                if (objSingleton == null)
                    objSingleton = new SessionManager();
                return objSingleton;
            }
        }

        public ulong AddSession(NGISRemoteSession cSession, Hashtable htProperties)
        {
            lock (m_Sessions)
            {
                // Pre-increment, so the first ID is 1 and 0 is never issued.
                ulong ulID = ++m_ulLastID;
                m_Sessions[ulID] = cSession;
                m_Properties[ulID] = htProperties;
                Reporter.getInstance().Information("Session " + ulID + " created for " + cSession.ClientDescription);
                return ulID;
            }
        }

        public void RemoveSession(ulong ulSessionID)
        {
            lock (m_Sessions)
            {
                // Removing an unknown or already removed ID does nothing, so a second removal of
                // the same session is harmless.
                if (!m_Sessions.ContainsKey(ulSessionID))
                    return;
                m_Sessions.Remove(ulSessionID);
                m_Properties.Remove(ulSessionID);
                Reporter.getInstance().Information("Session " + ulSessionID + " removed");
            }
        }

        /// <summary>
        /// The properties the client gave when it created the session, or null for an unknown ID.
        /// </summary>
        public Hashtable GetProperties(ulong ulSessionID)
        {
            lock (m_Sessions)
            {
                // Hashtable returns null for a missing key, which gives the unknown-ID case.
                return (Hashtable)m_Properties[ulSessionID];
            }
        }

        #region ITrackingHandler member

        public void MarshaledObject(object obj, ObjRef or)
        {
        }

        public void UnmarshaledObject(object obj, ObjRef or)
        {
        }

        public void DisconnectedObject(object obj)
        {
            // Any other disconnected remoting object is ignored.
            NGISRemoteSession cSession = obj as NGISRemoteSession;
            if (cSession != null)
                RemoveSession(cSession.SessionID);
        }

        #endregion
    }
}
