/*
 * Exposes a remotely reachable factory that builds NGISRemoteSession objects from a client's
 * property dictionary, registers each one with the session manager and removes sessions by ID. The
 * host must assign the imaging server before sessions are created, because each new session gets
 * the server reference held at that moment. Returning null from InitializeLifetimeService gives
 * this remoting object an unlimited lease.
 */
using Evvovik.NGImagingServer.Interfaces;

namespace Evvovik.NGImagingServer
{
    public class NGISRemoteService : System.MarshalByRefObject, Interfaces.INGISRemoteService
    {
        ImagingServer m_Server;
        SessionManager m_SessionManager;
        Reporter m_Reporter;

        public NGISRemoteService() : base()
        {
            m_Reporter = Reporter.getInstance();
            m_SessionManager = SessionManager.getInstance();
        }

         public override object InitializeLifetimeService()
        {
            return null;
        }


        /// <summary>
        /// If the "ClientInformation" or "ServerIPAddress" key is missing, ToString throws. That
        /// exception, like any failure in AddSession, is swallowed, so the caller gets null instead
        /// of a session.
        /// </summary>
        public ISession CreateSession(System.Collections.IDictionary SessionProperties)
        {
            NGISRemoteSession cSession;
            try
            {
                // das neue Session Objekt wird gebildet, und eine eindeutige ID vergeben
                System.Collections.Hashtable htProperties = new System.Collections.Hashtable(SessionProperties);

                cSession = new NGISRemoteSession(htProperties["ClientInformation"].ToString(), 
                                                 htProperties["ServerIPAddress"].ToString());
                cSession.NGImagingServer = m_Server;
                cSession.Properties = htProperties;
                cSession.SessionID = m_SessionManager.AddSession(cSession, htProperties);
            }
            catch
            { return null; }
            return cSession;
        }

        public void DeleteSession(ulong ulSessionID)
        {
            m_SessionManager.RemoveSession(ulSessionID);
        }

        
        public ImagingServer NGImagingServer
        {
            set { m_Server = value; }
        }

        public SessionManager NGSessionManager 
        {
            set { m_SessionManager = value; }
        }

    }

}
