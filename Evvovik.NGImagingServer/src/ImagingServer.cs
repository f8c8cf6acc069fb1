/*
 * Process-wide core that routes client commands to the service plug-ins. Start loads the plug-ins
 * from the Services folder, gives each the server facade and runs Init then Run, remembering those
 * that fail or throw. SendCmd parses a command and picks the plug-in by its service provider
 * address. It adds the client and server addresses from the session properties and queues the work
 * on the thread pool, returning at once. HandleCmd runs the plug-in and turns any exception into a
 * FAILED status with HResult 269. It wraps the result as a RESPONSE with the request's header and
 * passes it to the callback.
 */
using System;
using System.Collections;
using System.Threading;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// Starts the service plug-ins and routes each client command to the plug-in whose address is
    /// the command's service provider; the answer goes back through the caller's callback.
    /// </summary>
    public class ImagingServer
    {
        public delegate void OnCmdFinished(string strResult);

        private static ImagingServer objSingleton;
        private Reporter m_Reporter;
        private ServicePluginManager m_Plugins;
        /// <summary>
        /// Plug-ins that failed Init or Run or threw on start; SendCmd refuses their commands, but
        /// Stop still stops them.
        /// </summary>
        private ArrayList m_FailedServices = new ArrayList();

        private ImagingServer()
        {
            m_Reporter = Reporter.getInstance();
        }

        public static ImagingServer getInstance()
        {
            lock (typeof(ImagingServer))
            {
                if (objSingleton == null)
                    objSingleton = new ImagingServer();
                return objSingleton;
            }
        }

        /// <summary>
        /// Loads the plug-ins, hands each the server facade, then Init and Run. A plug-in whose
        /// Init fails gets no commands.
        /// </summary>
        public void Start()
        {
            m_Plugins = ServicePluginManager.getInstance("Services");
            ServerFacade facade = new ServerFacade();
            foreach (INGService service in m_Plugins.Services)
            {
                try
                {
                    service.ServerFacadeInterface = facade;
                    // Run is called only after a successful Init; a plug-in counts as started only
                    // when both return true.
                    if (service.Init() && service.Run())
                        continue;
                    m_Reporter.Error("Service " + service.strAddress + " could not be started");
                }
                catch (Exception e)
                {
                    m_Reporter.Error("Service " + service.strAddress + " could not be started: " + e.ToString());
                }
                m_FailedServices.Add(service);
            }
        }

        public void Stop()
        {
            if (m_Plugins == null)
                return;
            foreach (INGService service in m_Plugins.Services)
            {
                try
                {
                    // Stop then Exit for each plug-in; one that throws is reported and the rest
                    // are still stopped.
                    service.Stop();
                    service.Exit();
                }
                catch (Exception e)
                {
                    m_Reporter.Error("Service " + service.strAddress + " did not stop cleanly: " + e.Message);
                }
            }
        }

        /// <summary>
        /// False if the command cannot be read or no running plug-in serves its address; else the
        /// plug-in handles it on a worker thread and cbFinished gets the RESPONSE.
        /// </summary>
        public bool SendCmd(ref string strXMLCmd, OnCmdFinished cbFinished)
        {
            if (m_Reporter.WriteCmdLog)
                m_Reporter.CmdLog(strXMLCmd);
            NG_CMD cmd = new NG_CMD();
            // A command that is not valid NGIS, or one that arrives before Start, is refused here.
            if (!cmd.ReadFromString(strXMLCmd) || m_Plugins == null)
                return false;
            INGService service = m_Plugins.FindService(cmd.strServiceProvider);
            if (service == null || m_FailedServices.Contains(service))
            {
                m_Reporter.Warning("No service for address '" + cmd.strServiceProvider + "'");
                return false;
            }
            // For a session unknown to the SessionManager, both addresses keep their empty
            // defaults.
            Hashtable props = SessionManager.getInstance().GetProperties(cmd.ulSessionID);
            if (props != null)
            {
                cmd.strClientIPAddress = Convert.ToString(props["ClientInformation"]);
                cmd.strServerIPAddress = Convert.ToString(props["ServerIPAddress"]);
            }
            // The caller gets true before the plug-in runs; the answer comes later, on a pool
            // thread, through cbFinished.
            ThreadPool.QueueUserWorkItem(delegate { HandleCmd(service, cmd, cbFinished); });
            return true;
        }

        private void HandleCmd(INGService service, NG_CMD request, OnCmdFinished cbFinished)
        {
            // The header is taken from the request before the plug-in runs, so the response keeps
            // the request's session ID and provider whatever the plug-in does.
            string strHeader = request.strXMLHeader;
            string strBody;
            try
            {
                // The plug-in may replace the command through ref; the body is read from whatever
                // command it leaves.
                INGCmd cmd = request;
                service.HandleCmd(ref cmd);
                strBody = cmd.strXMLBody;
            }
            catch (Exception e)
            {
                m_Reporter.Error("Service " + service.strAddress + " failed on a command: " + e.ToString());
                ServiceStatus status = new ServiceStatus();
                status.Name = service.strAddress;
                status.StateDescription = "The request could not be processed";
                status.Error.HResult = 269;
                status.Error.Message = e.Message;
                strBody = "<COMMAND>" + status.GetXmlString("FAILED") + "</COMMAND>";
            }
            // A fresh NG_CMD carrying only the saved header; GetResponse then sets type RESPONSE
            // and the current time.
            NG_CMD response = new NG_CMD();
            response.strXMLHeader = strHeader;
            string strResult = response.GetResponse(strBody);
            if (m_Reporter.WriteCmdLog)
                m_Reporter.CmdLog(strResult);
            cbFinished(strResult);
        }
    }
}
