using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// The server as the plug-ins see it.
    /// </summary>
    public class ServerFacade : IServerFacade
    {
        public IReporter GetReporter()
        {
            return Reporter.getInstance();
        }
    }
}
