using System;
using System.Globalization;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace norvaLin.Utilities.Logging
{
    /// <summary>
    /// A named logger over log4net. All loggers share the appenders: the console (until
    /// DetachConsoleRedirector) and the file log, which goes into one folder per day under the log
    /// path, e.g. &lt;logPath&gt;/20261213/CBRecoServer.log.
    /// </summary>
    public class Logger
    {
        private static readonly Hierarchy s_Hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
        private static readonly PatternLayout s_Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
        private static ConsoleAppender s_ConsoleAppender = new ConsoleAppender();
        private readonly string m_Name;
        private readonly ILog m_Log;

        static Logger()
        {
            s_ConsoleAppender.Layout = s_Layout;
            s_ConsoleAppender.ActivateOptions();
            s_Hierarchy.Root.AddAppender(s_ConsoleAppender);
            s_Hierarchy.Configured = true;
        }

        public Logger(string name)
        {
            m_Name = name;
            m_Log = LogManager.GetLogger(typeof(Logger).Assembly, name);
        }

        public void Debug(string message) { m_Log.Debug(message); }
        public void Info(string message) { m_Log.Info(message); }
        public void Warn(string message) { m_Log.Warn(message); }
        public void Error(string message) { m_Log.Error(message); }

        /// <summary>
        /// Logs into &lt;logPath&gt;/&lt;yyyyMMdd&gt;/&lt;name&gt;.log from now on.
        /// </summary>
        public void AddFileAppender(string logPath)
        {
            FileAppender appender = new FileAppender();
            appender.File = Path.Combine(Path.Combine(logPath, DateTime.Now.ToString("yyyyMMdd")), m_Name + ".log");
            appender.AppendToFile = true;
            appender.Layout = s_Layout;
            appender.ActivateOptions();
            s_Hierarchy.Root.AddAppender(appender);
        }

        public void RemoveAllAppender()
        {
            foreach (IAppender appender in s_Hierarchy.Root.Appenders.ToArray())
                appender.Close();
            s_Hierarchy.Root.RemoveAllAppenders();
        }

        /// <summary>
        /// A log4net level name: ALL, DEBUG, INFO, WARN, ERROR, OFF.
        /// </summary>
        public void SetLevel(string level)
        {
            s_Hierarchy.Root.Level = s_Hierarchy.LevelMap[level];
            s_Hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        /// <summary>
        /// Deletes the day folders under the log path that are older than the given days.
        /// </summary>
        public void CleanFileLog(string logPath, int days)
        {
            DateTime day;
            foreach (string folder in Directory.GetDirectories(logPath))
            {
                if (DateTime.TryParseExact(Path.GetFileName(folder), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    && day < DateTime.Today.AddDays(-days))
                    Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Stops the log going to the console (RemoveAllAppender may have done so already).
        /// </summary>
        public void DetachConsoleRedirector()
        {
            if (s_Hierarchy.Root.Appenders.Contains(s_ConsoleAppender))
                s_Hierarchy.Root.RemoveAppender(s_ConsoleAppender);
        }
    }
}
