/*
 * Contract for objects that are handed an INGCmd command through Notify.
 */
using Evvovik.NGImagingServer.Services.Interfaces;



namespace Evvovik.NGImagingServer
{
    public interface ICommandObserver
    {
        void Notify(INGCmd cmd);
    } /* ICommandObserver */
}
