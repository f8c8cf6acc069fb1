namespace Evvovik.NGImagingServer.Interfaces
{
    /// <summary>
    /// A client's session with the imaging server, reached over remoting.
    /// </summary>
    public interface ISession
    {
        System.Collections.Hashtable Properties { get; set; }
        string ClientDescription { get; }
        string ReqServerAddress { get; }
        ulong SessionID { get; set; }

        string SendCmd(string strXMLCmd);
        string GetServerInformation();
    }
}
