namespace Evvovik.NGImagingServer.Interfaces
{
    /// <summary>
    /// The remoting entry point "NGISRemoteService" that hands out client sessions.
    /// </summary>
    public interface INGISRemoteService
    {
        ISession CreateSession(System.Collections.IDictionary SessionProperties);
        void DeleteSession(ulong ulSessionID);
    }
}
