using System;
using System.IO;

namespace Evvovik.NGImagingServer.Services.Interfaces
{
    /// <summary>
    /// This interface provides access to the command object for the plugin
    /// </summary>
    public interface INGCmd
    {
        /// <summary>
        /// Address strings of the two ends of the connection the command came over.
        /// </summary>
        string strClientIPAddress { get;}
        string strServerIPAddress { get;}

        /// <summary>
        /// Read time attribute value of the NGIsHeader element
        /// </summary>
        string Time { set; get; }

        /// <summary>
        /// Read type attribute value of the NGIsHeader element
        /// </summary>
        string Type { set; get;  }

        /// <summary>
        /// The session id 
        /// </summary>
        ulong ulSessionID { get;  }

        /// <summary>
        /// The NGServerHeader element 
        /// </summary>
        string strXMLHeader { set; get;  }

        /// <summary>
        /// The NGIS body element 
        /// </summary>
        string strXMLBody { set; get; }

        /// <summary>
        /// The ServiceProvider element
        /// </summary>
        string strServiceProvider { get; }
        
        /// <summary>
        /// Dump the command string to textstream writer
        /// </summary>
        /// <param name="writer"></param>
        void Dump(TextWriter writer);

        /// <summary>
        /// Get the command string
        /// </summary>
        /// <returns></returns>
        string Dump();

        /// <summary>
        /// Get the full command XML including header and body of NGIS command
        /// </summary>
        /// <returns></returns>
        string GetXMLString();

        /// <summary>
        /// Reads the command order string
        /// </summary>
        /// <param name="strCmd"></param>
        /// <returns></returns>
        bool ReadFromString(string strCmd);
        
        /// <summary>
        /// Read from command logger file replayer
        /// </summary>
        /// <param name="fs"></param>
        /// <returns></returns>
        bool ReadFromFile(FileStream fs);

        /// <summary>
        /// Send the answer (at this point only in Dump mode.
        /// </summary>
        void SendAnswer();    
    }

    /// <summary>
    /// This interface provides access to the server from the plug'in
    /// </summary>
    public interface IServerFacade
    {
        /// <summary>
        /// Plug-ins get their reporter from the server through this facade rather than creating
        /// one.
        /// </summary>
        IReporter GetReporter();
    }

    /// <summary>
    /// This interface provides reporter access to the plugin
    /// </summary>
    public interface IReporter
    {
        void Information(string strInformation);
        void Warning(string strWarning);
        void Error(string strError);
        /// <summary>
        /// CmdLog takes command text; WriteCmdLog says whether command logging is on, so callers
        /// can check before building that text.
        /// </summary>
        void CmdLog(string strCmd);

        bool WriteCmdLog{get;}
    }

    /// <summary>
    /// A single reported message with the time it was made.
    /// </summary>
    public interface IReport
    {
        string strMessage{get;set;}
        DateTime ReportTime {get;set;}
    }
}
