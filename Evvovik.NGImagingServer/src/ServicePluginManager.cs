/*
 * Scans a folder under the program's base directory for DLLs and creates one instance of every
 * concrete class in them that implements INGService. One manager per folder name is cached in a
 * static table, so every caller asking for the same folder gets the same plug-in objects and the
 * scan happens once. When a DLL fails to load or a plug-in constructor throws, it is reported and
 * the remaining types of that file are skipped. Plug-ins already created from that file stay.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Evvovik.NGImagingServer.Services.Interfaces;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// Loads the service plug-ins (INGService) from a folder beside the program, one instance each,
    /// so that the server and the plug-ins that call each other share the same objects.
    /// </summary>
    public class ServicePluginManager
    {
        private static Hashtable m_Instances = new Hashtable();
        private ArrayList m_Services = new ArrayList();

        private ServicePluginManager(string strFolder)
        {
            Reporter reporter = Reporter.getInstance();
            string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strFolder);
            // A missing folder leaves the manager empty; it is still cached, so the folder is not
            // looked for again.
            if (!Directory.Exists(strPath))
            {
                reporter.Warning("No service plug-in folder " + strPath);
                return;
            }
            foreach (string strFile in Directory.GetFiles(strPath, "*.dll"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(strFile).GetTypes())
                    {
                        if (type.IsClass && !type.IsAbstract && typeof(INGService).IsAssignableFrom(type))
                        {
                            INGService service = (INGService)Activator.CreateInstance(type);
                            m_Services.Add(service);
                            reporter.Information("Service plug-in " + service.strAddress + " loaded from " + strFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    reporter.Error("Cannot load service plug-in " + strFile + ": " + e.Message);
                }
            }
        }

        public static ServicePluginManager getInstance(string strFolder)
        {
            lock (m_Instances)
            {
                // Keyed by the folder string as given and compared case-sensitively, so "Services"
                // and "services" would give two managers.
                if (!m_Instances.ContainsKey(strFolder))
                    m_Instances[strFolder] = new ServicePluginManager(strFolder);
                return (ServicePluginManager)m_Instances[strFolder];
            }
        }

        public ICollection Services
        {
            get { return m_Services; }
        }

        /// <summary>
        /// The plug-in serving the address, or null.
        /// </summary>
        public INGService FindService(string strAddress)
        {
            foreach (INGService service in m_Services)
            {
                // Exact, case-sensitive match; if two plug-ins share an address, the one loaded
                // first wins.
                if (service.strAddress == strAddress)
                    return service;
            }
            return null;
        }
    }
}
