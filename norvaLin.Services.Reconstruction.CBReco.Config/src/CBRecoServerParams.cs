/*
 * Carries server connection settings (host, port, timeout) and logging settings (folder, level,
 * retention days) as plain serializable properties; the constructor sets defaults and no setter
 * checks its value.
 */
using System;

namespace norvaLin.Services.Reconstruction.CBReco {
    [Serializable]
    public class CBRecoServerParams
    {
        private string m_ServerName;

        public string ServerName
        {
            get { return m_ServerName; }
            set { m_ServerName = value; }
        }

        private int m_ServerPort;

        public int ServerPort
        {
            get { return m_ServerPort; }
            set { m_ServerPort = value; }
        }

        private int m_ServerTimeout;

        public int ServerTimeout
        {
            get { return m_ServerTimeout; }
            set { m_ServerTimeout = value; }
        }
        private string m_LogPath;

        public string LogPath
        {
            get { return m_LogPath; }
            set { m_LogPath = value; }
        }

        private string m_LogLevel;

        public string LogLevel
        {
            get { return m_LogLevel; }
            set { m_LogLevel = value; }
        }

        private int m_LogDays;

        public int LogDays
        {
            get { return m_LogDays; }
            set { m_LogDays = value; }
        }

        public CBRecoServerParams()
        {
            m_ServerName = "localhost";
            // The setter takes any int, so nothing here keeps the port within the valid 0–65535
            // range.
            m_ServerPort = 7500;
            m_ServerTimeout = -1;
            // The fixed subfolder is appended by plain string concatenation onto the common
            // application data folder, and its trailing backslash lets a file name be appended
            // directly.
            this.m_LogPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                             @"\evvovik\Log\CBRecoServer\";
            // The level is a free-form string that this class never checks against a set of known
            // levels.
            this.m_LogLevel = "ALL";
            this.m_LogDays = 50;
        }
    }
}
