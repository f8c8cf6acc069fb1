/*
 * Gives services access to the server's reporter.
 */
namespace Evvovik.NGImagingServer.Services.Interfaces
{
    public interface IServerFacade
    {
        IReporter GetReporter();
    }
}
