/*
 * Keeps one process-wide list of the data containers under the configured root folder and creates
 * new ones there. The constructor creates the root if needed and loads every subfolder that has a
 * readable DataContainer.xml; unreadable ones are reported as warnings and skipped. A new
 * container gets an ID one above the highest known. When FindContainer does not know a path, it
 * reloads the list from disk once, so containers that appeared on disk since the last load can be
 * found. CreateDataContainer and FindContainer lock on the instance, and Load replaces the list as
 * a whole.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace Evvovik.NGImagingServer
{
    /// <summary>
    /// The data containers under the root folder of the settings (DataContainersRootPath): it
    /// knows the containers there by their DataContainer.xml and creates new ones.
    /// </summary>
    public class DataContainers
    {
        private static DataContainers objSingleton;
        private readonly string m_strRootPath;
        private readonly string m_strRootPathAlias;
        private ArrayList m_Containers = new ArrayList();

        private DataContainers()
        {
            m_strRootPath = ConfigurationManager.AppSettings.Get("DataContainersRootPath");
            m_strRootPathAlias = ConfigurationManager.AppSettings.Get("DataContainersRootPathAlias");
            // CreateDirectory does nothing if the root already exists; the root must exist before
            // Load lists its subfolders.
            Directory.CreateDirectory(m_strRootPath);
            Load();
        }

        public static DataContainers getInstance()
        {
            lock (typeof(DataContainers))
            {
                if (objSingleton == null)
                    objSingleton = new DataContainers();
                return objSingleton;
            }
        }

        /// <summary>
        /// The root as other machines reach it; the root itself when no alias is set.
        /// </summary>
        public string RootPathAlias
        {
            get { return string.IsNullOrEmpty(m_strRootPathAlias) ? m_strRootPath : m_strRootPathAlias; }
        }

        private void Load()
        {
            ArrayList containers = new ArrayList();
            XmlSerializer serializer = new XmlSerializer(typeof(DataContainer));
            foreach (string strFolder in Directory.GetDirectories(m_strRootPath))
            {
                string strFile = Path.Combine(strFolder, "DataContainer.xml");
                if (!File.Exists(strFile))
                    continue;
                try
                {
                    using (FileStream stream = File.OpenRead(strFile))
                    {
                        DataContainer container = (DataContainer)serializer.Deserialize(stream);
                        container.CheckFoldername();
                        containers.Add(container);
                    }
                }
                catch (Exception e)
                {
                    Reporter.getInstance().Warning("Data container " + strFolder + " not readable: " + e.Message);
                }
            }
            // The list is swapped in whole after the scan, so containers whose folder or XML has
            // vanished drop out.
            m_Containers = containers;
        }

        public DataContainer CreateDataContainer(string strComment, string strCreator, string strVersion)
        {
            lock (this)
            {
                // IDs start at 1 and follow the highest known one, e.g. known IDs 3 and 7 give 8;
                // gaps are not reused.
                long lID = 1;
                foreach (DataContainer known in m_Containers)
                    lID = Math.Max(lID, known.m_lID + 1);
                DataContainer container = new DataContainer(m_strRootPath);
                // When Create fails, nothing is added and the caller gets null.
                if (!container.Create(strComment, lID, strCreator, strVersion))
                    return null;
                m_Containers.Add(container);
                return container;
            }
        }

        /// <summary>
        /// The container of the folder, looked for again under the root when not known; null if
        /// there is none.
        /// </summary>
        public DataContainer FindContainer(string strFullPath)
        {
            lock (this)
            {
                DataContainer container = Find(strFullPath);
                if (container == null)
                {
                    // A miss reloads from disk once; a second miss returns null.
                    Load();
                    container = Find(strFullPath);
                }
                return container;
            }
        }

        private DataContainer Find(string strFullPath)
        {
            string strPath = Normalise(strFullPath);
            foreach (DataContainer container in m_Containers)
            {
                if (Normalise(container.m_strFullPath) == strPath)
                    return container;
            }
            return null;
        }

        /// <summary>
        /// Makes paths comparable. Backslashes become the platform separator, the path is made
        /// absolute and a trailing separator is dropped. So on Unix "data\5\" and "data/5" both
        /// become the same absolute path under the current directory.
        /// </summary>
        private static string Normalise(string strPath)
        {
            return Path.GetFullPath(strPath.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}
