/*
 * Sink for information, warning, error and command log messages, with a flag for command logging.
 */
namespace Evvovik.NGImagingServer.Services.Interfaces
{
    public interface IReporter
    {
        void Information(string strInformation);

        void Warning(string strWarning);

        void Error(string strError);

        void CmdLog(string strCmd);

        bool WriteCmdLog
        {
            get;
        }
    }
}
