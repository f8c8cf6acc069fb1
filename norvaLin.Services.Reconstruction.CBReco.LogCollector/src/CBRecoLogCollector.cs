/*
 * Copies the last subfolders, in sorted order, of a log directory into a "CBRecoServerLog" folder
 * under DestinationPath, then logs how many folders and files were copied. Callers set
 * DestinationPath, and may change LogFilePath or CountDays, before calling CopyLogFile.
 */
using System;
using norvaLin.Utilities.Logging;
using System.IO;
using System.Collections;

namespace norvaLin.Services.Reconstruction.CBReco
{
    public class CBRecoLogCollector
    {


        private const string RECOLOG_DIR = "CBRecoServerLog";

        private Logger m_CBRecoLogCollectorLogger;
        // log file info
        public string DestinationPath { get { return m_DestinationPath; } set { m_DestinationPath = value; } 
        }
        private string m_DestinationPath;

        // log file info
        public string LogFilePath { get { return m_LogFilePath; } set { m_LogFilePath = value; } 
        }
        private string m_LogFilePath;

        // count days
        public int CountDays { get { return m_CountDays; } set { m_CountDays = value; } 
        }
        private int m_CountDays;

        public CBRecoLogCollector()
        {
            m_DestinationPath = "";
            m_LogFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\evvovik\Log\CBRecoServer";
            this.m_CountDays = 10;
            this.m_CBRecoLogCollectorLogger = new Logger("CBRecoLogCollector");
        }

        public void CopyLogFile()
        {
            // DestinationPath must be non-empty, because this reads its last character.
            if (m_DestinationPath[m_DestinationPath.Length - 1] != Path.DirectorySeparatorChar)
                m_DestinationPath += Path.DirectorySeparatorChar;

            string[] directories = Directory.GetDirectories(m_LogFilePath);

            // With no subfolders the method returns before creating anything or logging.
            if (directories.GetLength(0) < 1)
                return;

            string destination_RecoServer = m_DestinationPath + RECOLOG_DIR;


            if (!Directory.Exists(destination_RecoServer))
                Directory.CreateDirectory(destination_RecoServer);




            ArrayList Folder = new ArrayList(directories);
            // Every path has the same parent, so sorting the full paths orders them by folder
            // name; the loop takes folders from the end of this order.
            Folder.Sort();


            uint count_folder = 0;
            uint count_files = 0;

            // The loop copies indices count through Count-1. For example, 15 folders with
            // CountDays 10 gives count 5, so indices 14 down to 5 are copied (10 folders); 8
            // folders gives count 0, so all are copied.
            int count = Folder.Count - m_CountDays;

            if (Folder.Count - 1 < m_CountDays)
                count = 0;

            for (int i = Folder.Count - 1; i >= count; i--)
            {
                string source_dir = (string)Folder[i];
                string destination_Directory = System.IO.Path.GetFileName(source_dir);

                destination_Directory = Path.Combine(destination_RecoServer, destination_Directory);

                // CreateDirectory also succeeds when the folder already exists.
                Directory.CreateDirectory(destination_Directory);

                // Only the files at the top of each folder are copied, not nested subfolders.
                string[] files = System.IO.Directory.GetFiles(source_dir);

                foreach (string file in files)
                {
                    // A second run into the same destination overwrites the files copied before.
                    System.IO.File.Copy(file, Path.Combine(destination_Directory, Path.GetFileName(file)), true);
                    count_files++;
                }

                count_folder++;
            }

            m_CBRecoLogCollectorLogger.Info(string.Format("Copyied {0} Folder an {1} Files", count_folder, count_files));
        }

    }
}
