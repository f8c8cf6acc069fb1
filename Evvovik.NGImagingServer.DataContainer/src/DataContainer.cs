/*
 * Manages one capture folder on disk, named after its creation time to the millisecond, and its
 * metadata. The metadata is written to DataContainer.xml inside that folder on each Serialize
 * call. The root-path constructor must run before Create, because it sets the root path and the
 * reporter. The parameterless constructor, which XmlSerializer uses when reading a file back, sets
 * neither. Once a container exists or has been loaded, IsValid checks its folder layout,
 * GetXmlString gives a summary for callers, and the ContainsXML overloads search every XML file
 * below the folder.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Evvovik.NGImagingServer
{
    [Serializable]
    public class DataContainer
    {
        [XmlElement(ElementName = "FullPath")]
        public string m_strFullPath;
        [XmlElement(ElementName = "ID")]
        public Int64 m_lID;
        [XmlElement(ElementName = "DateCreated")]
        public System.DateTime m_DateCreated;
        [XmlElement(ElementName = "Comment")]
        public string m_strComment;
        [XmlElement(ElementName = "Type")]
        public string m_strType;
        [XmlElement(ElementName = "State")]
        public CONTAINER_STATE m_State;
        [XmlElement(ElementName = "Totalbytes")]
        public Int64 m_ltotal;
        [XmlElement(ElementName = "Availablebytes")]
        public Int64 m_lavailable;
        [XmlElement(ElementName = "Foldername")]
        public string m_strFoldername;
        [XmlElement(ElementName = "Creator")]
        public string m_strCreator;
        [XmlElement(ElementName = "Version")]
        public string m_strVersion;
        /// <summary>
        /// Private, so XmlSerializer does not write it, and a loaded container has no root path.
        /// </summary>
        private string m_strRootPath;
        [NonSerialized]
        private Reporter m_Reporter;

        public enum CONTAINER_STATE
        {
            initialized,
            working,
            ready,
            finished,
            // The names ScanCommand sets; the file keeps the names above.
            SCANNING = working,
            FINISHED = finished
        }

        public DataContainer()
        {
            m_strType = "3D";
            m_strVersion = "1.1";
            m_strCreator = "";
        }

        public DataContainer(string strRootPath)
        {
            m_strRootPath = strRootPath;
            m_strFoldername = "";

            // Trimming the trailing backslash keeps the concatenation in Create from doubling it:
            // "D:\data\" becomes "D:\data", and the full path becomes "D:\data\<folder>\".
            if (m_strRootPath.EndsWith("\\"))
                m_strRootPath = m_strRootPath.Substring(0, m_strRootPath.Length - 1);

            m_Reporter = Reporter.getInstance();
            m_State = CONTAINER_STATE.initialized;
        }

        /// <summary>
        /// The ANSI entry point fills, in order, bytes free to the caller, total bytes and total
        /// free bytes for the given directory's volume.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
        private static extern long GetDiskFreeSpaceEx(string lpDirectoryName,
           out long lpFreeBytesAvailableToCaller, out long lpTotalNumberOfBytes,
            out long lpTotalNumberOfFreeBytes);

        public bool Create(string strComment, long lID, string strCreator, string strVersion)
        {
            m_strComment = strComment;
            m_lID = lID;
            m_DateCreated = System.DateTime.Now;
            m_strType = "3D";
            m_strCreator = strCreator;
            m_strVersion = strVersion;

            // The folder name comes from the creation time, so two containers get distinct names
            // only if they are created at least a millisecond apart.
            m_strFoldername = m_DateCreated.ToString("yyyyMMdd_HHmmss_fff");
            m_strFullPath = System.IO.Path.GetFullPath(m_strRootPath) + "\\" + m_strFoldername + "\\";
            // Keeps consecutive Create calls on one thread at least 10 ms apart, so each gets a
            // new timestamp and folder name.
            System.Threading.Thread.Sleep(10);
            
            try
            {
                // A folder with this timestamp already in place makes Create return false before
                // anything is written.
                if (System.IO.Directory.Exists(m_strFullPath))
                {
                    m_Reporter.Error("Path already exists: " + m_strFullPath);
                    return false;
                }

                // This call also creates the folder, which Serialize below needs in order to
                // create the file.
                RetrieveSystemInformation();
            }
            catch (System.Exception e)
            {
                // Errors here are only logged, and execution continues to Serialize and returns
                // true.
                m_Reporter.Error(e.ToString());
            }

            Serialize();
            m_Reporter.Information("New DC: Folder=" + m_strFoldername + " Comment=" + strComment + " Creator=" + m_strCreator);
            return true;
        }

        private void Serialize()
        {
            // m_strFullPath already ends with a backslash, so the file name is appended directly.
            // File.Create truncates any earlier file, so each call rewrites the whole state.
            FileStream f = File.Create(System.IO.Path.GetFullPath(m_strFullPath) + "DataContainer.xml");
            XmlSerializer serializer = new XmlSerializer(GetType());
            serializer.Serialize(f, this);
            f.Close();
        }

        public void SetState(CONTAINER_STATE newState)
        {
            // Each state change is persisted at once by rewriting DataContainer.xml.
            m_State = newState;
            Serialize();
        }

        /// <summary>
        /// Produces a different shape from Serialize: a DATACONTAINER element with attributes, a
        /// nested DISKSPACE element and no XML declaration.
        /// </summary>
        public string GetXmlString()
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.IndentChars = "    ";
            XmlWriter writer = XmlWriter.Create(sb, settings);

            writer.WriteStartElement("DATACONTAINER");
            writer.WriteAttributeString("fullpath", m_strFullPath);
            writer.WriteAttributeString("foldername", m_strFoldername);
            writer.WriteAttributeString("id", m_lID.ToString());
            writer.WriteAttributeString("comment", m_strComment);
            // Time is given to the second. The milliseconds that appear in the folder name are
            // dropped.
            writer.WriteAttributeString("created", m_DateCreated.ToString("yyyy-MM-ddTHH:mm:ss"));
            writer.WriteAttributeString("type", m_strType);
            writer.WriteAttributeString("creator", m_strCreator);
            writer.WriteAttributeString("version", m_strVersion);
            writer.WriteAttributeString("state", m_State.ToString());
            writer.WriteStartElement("DISKSPACE");
            writer.WriteAttributeString("totalbytes", m_ltotal.ToString());
            writer.WriteAttributeString("availablebytes", m_lavailable.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();

            writer.Flush();
            writer.Close();
            return sb.ToString();
        }

        public void RetrieveSystemInformation()
        {
            try
            {
                long lTotalNumberOfFreeBytes;
                // CreateDirectory returns the existing directory if it is already there. Its Root
                // gives the drive root, for example "D:\", to query.
                System.IO.DirectoryInfo di = System.IO.Directory.CreateDirectory(m_strFullPath);
                string strDir = di.Root.ToString();

                // Available bytes go to m_lavailable and total bytes to m_ltotal. The total free
                // count is discarded.
                GetDiskFreeSpaceEx(strDir, out m_lavailable, out m_ltotal, out lTotalNumberOfFreeBytes);
            }
            catch (System.Exception e)
            {
                // Failures leave the disk-space fields at their previous values.
                m_Reporter.Error(e.Message);
            }
        }

        /// <summary>
        /// strReason is written only when the result is false.
        /// </summary>
        public bool IsValid(ref string strReason, int nMaxDatacontainers)
        {
            bool bRetVal = true;

            // A limit of zero turns off all checks, and every container counts as valid.
            if (nMaxDatacontainers == 0)
                return true;
            // A "Service" container still in the working state is reported as an orphan before the
            // disk is checked.
            if (m_State == CONTAINER_STATE.working && m_strComment.CompareTo("Service") == 0)
            {
                bRetVal = false;
                strReason = "Orphan service datacontainer";
                return bRetVal;
            }

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(m_strFullPath);
            if (!di.Exists)
            {
                strReason = "Referenced folder does not exist anymore: " + m_strFullPath;
                return false;
            }

            // Only the first folder matching "*_raw" is checked for .img files.
            System.IO.DirectoryInfo[] diChildren = di.GetDirectories("*_raw");
            if (diChildren.Length > 0)
            {
                System.IO.FileInfo[] fiFiles = diChildren[0].GetFiles("*.img");
                if (fiFiles.Length == 0)
                {
                    bRetVal = false;
                    strReason = "Missing raw image files inside " + diChildren[0].FullName;
                }
            }
            else
            {
                bRetVal = false;
                strReason = "Missing raw image folder inside " + m_strFullPath;
            }

            return bRetVal;
        }

        /// <summary>
        /// Recursively adds the sizes of files in all subfolders to those of this folder's own
        /// files.
        /// </summary>
        private long GetDirectorySize(string directory)
        {
            long result = 0;

            foreach (string subdir in Directory.GetDirectories(directory))
                result += GetDirectorySize(subdir);

            DirectoryInfo di = new DirectoryInfo(directory);

            foreach (FileInfo fi in di.GetFiles())
                result += fi.Length;

            return result;
        }

        public void CheckFoldername()
        {
            // Only fills in a missing name, which happens when a loaded file had no Foldername
            // element. It needs m_strFullPath to be non-null.
            if (m_strFoldername != null) return;
            if (m_strFullPath.Length == 0) return;

            string strPath = m_strFullPath;
            if (strPath.EndsWith("\\"))
                strPath = strPath.Substring(0, strPath.Length - 1);

            // For "D:\data\abc\", the trimmed path is "D:\data\abc", and the last backslash gives
            // "abc". A path with no backslash after index 0 gives "".
            int index = strPath.LastIndexOf('\\');
            if (index > 0)
                strPath = strPath.Substring(index + 1);
            else
                strPath = "";

            m_strFoldername = strPath;
        }

        /// <summary>
        /// strQuery is an XPath expression evaluated against each file's root element. The search
        /// includes DataContainer.xml itself and stops at the first match.
        /// </summary>
        public bool ContainsXML(string strQuery)
        {
            string[] strXMLFiles = System.IO.Directory.GetFiles(m_strFullPath, "*.xml", System.IO.SearchOption.AllDirectories);
            foreach (string strXMLFile in strXMLFiles)
            {
                if (FindInXmlFile(strXMLFile, strQuery) == true)
                    return true;
            }
            return false;
        }

        public bool ContainsXML(string strKey, string strValue)
        {
            string[] strXMLFiles = System.IO.Directory.GetFiles(m_strFullPath, "*.xml", System.IO.SearchOption.AllDirectories);
            foreach (string strXMLFile in strXMLFiles)
            {
                if (FindInXmlFile(strXMLFile, strKey, strValue) == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries four XPath patterns in order. With key "Mode" and value "Fast", it matches an
        /// element Mode whose text contains Fast, any element whose Mode attribute contains Fast,
        /// any element whose value attribute contains Mode="Fast", and any element whose name
        /// attribute contains Mode and whose value attribute contains Fast.
        /// </summary>
        private bool FindInXmlFile(string strXMLFile, string strKey, string strValue)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(strXMLFile);

                XmlNodeList nodeList;
                XmlNode rootNode = doc.DocumentElement;
                string strQuery;

                // Key and value are inserted as they are. A value with an apostrophe yields an
                // invalid query, which the catch turns into false.
                strQuery = "//" + strKey + "[contains(.,'" + strValue + "')]";
                nodeList = rootNode.SelectNodes(strQuery);
                if (nodeList.Count > 0)
                    return true;
                strQuery = "//*[contains(@" + strKey + ",'" + strValue + "')]";
                nodeList = rootNode.SelectNodes(strQuery);
                if (nodeList.Count > 0)
                    return true;
                strQuery = "//*[contains(@value,'" + strKey + "=\"" + strValue + "\"')]";
                nodeList = rootNode.SelectNodes(strQuery);
                if (nodeList.Count > 0)
                    return true;
                strQuery = "//*[contains(@name,'" + strKey + "') and contains(@value,'" + strValue + "')]";
                nodeList = rootNode.SelectNodes(strQuery);
                if (nodeList.Count > 0)
                    return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }

        private bool FindInXmlFile(string strXMLFile, string strQuery)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(strXMLFile);
                XmlNodeList nodeList;

                XmlNode rootNode = doc.DocumentElement;
                nodeList = rootNode.SelectNodes(strQuery);
                if (nodeList.Count > 0)
                    return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            return false;
        }
    }
}
