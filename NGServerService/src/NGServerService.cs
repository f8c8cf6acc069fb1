/*
 * Runs an imaging server as a Windows service and publishes it to remote clients through .NET
 * Remoting over TCP. Main hands one NGServerService to ServiceBase.Run, whose OnStart calls
 * InitServer. InitServer gets the reporter, server and session manager singletons, starts the
 * server, reads the port from app settings, opens a TCP channel and marshals an NGISRemoteService
 * that wraps the server. OnStop calls ExitServer, which stops the server, releases the remoting
 * objects and passes the saved execution state back to Windows. NGInstaller registers the service
 * to start automatically under LocalSystem.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net.Sockets;
using Evvovik.NGImagingServer;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Services;
using System.ComponentModel;
using System.Security.Permissions;
using System.Security.Principal;
using System.Net.NetworkInformation;
namespace Evvovik.NGServerService
{
    public class NGServerService : System.ServiceProcess.ServiceBase
    {
		/// <summary>
		/// The singletons are fetched in InitServer, so these fields stay null until OnStart has
		/// run.
		/// </summary>
		ImagingServer m_Server;
		Reporter m_Reporter;
        SessionManager m_SessionManager;
        NGISRemoteService m_NGISService;
        /// <summary>
        /// The ObjRef returned by RemotingServices.Marshal is kept so that ExitServer can release
        /// the published object.
        /// </summary>
        ObjRef m_ServiceObj;
		
		[DllImport("ADVAPI32.DLL")]
		public static extern bool SetServiceStatus(IntPtr hServiceStatus, 
			SERVICE_STATUS lpServiceStatus);
		
		private SERVICE_STATUS myServiceStatus;
		
		/// <summary>
		/// Holds the flags that SetThreadExecutionState returned at the end of InitServer, which
		/// are the flags in force before the call; ExitServer passes them back to Windows.
		/// </summary>
		uint m_nLastExecutionState;
 
		internal static class NativeMethods
		{
			[DllImport("kernel32.dll")]
			public static extern uint SetThreadExecutionState(uint esFlags);
			
			/// <summary>
			/// Together with ES_CONTINUOUS this asks Windows to keep the system from sleeping until
			/// the flags are changed again.
			/// </summary>
			public const uint ES_SYSTEM_REQUIRED = 0x00000001;
			public const uint ES_CONTINUOUS = 0x80000000;
		}
	
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
		
        public NGServerService()
        {
            // This call is required by the Windows.NET Component Designer.
            InitializeComponent();
			// These assignments run after InitializeComponent, so this ServiceName replaces the
			// one set there.
			this.CanPauseAndContinue = false;
			this.CanHandlePowerEvent = true;
            this.CanStop = true;
			this.ServiceName = "EvvovikControlServer";
            this.AutoLog = true;
		}
		
		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
			// m_Reporter is assigned only in InitServer, so this line relies on OnStart having run
			// first.
			m_Reporter.Information("Received power status: "+powerStatus.ToString());
			return base.OnPowerEvent(powerStatus);
		}
		protected override void OnStart(string[] args)
		{
			InitServer();
		}
   
		protected override void OnStop()
		{
			ExitServer();
		}
		protected override void OnPause()
		{
		}
		protected override void OnContinue()
		{
			EventLog.WriteEntry("ServiceExample resuming...");
		}

        private void InitServer()
		{
			// If getting or starting a singleton throws, the error goes to the event log and setup
			// still goes on to the remoting steps.
			try
			{
				m_Reporter = Reporter.getInstance();
				m_Server = ImagingServer.getInstance();
                m_SessionManager = SessionManager.getInstance();
				
				m_Reporter.AddConsole();
				m_Server.Start();
			}
			catch( Exception ex)
			{
				EventLog.WriteEntry("Cannot start server!\r\n"+ex.ToString(),EventLogEntryType.Error);
			}
			
			// These defaults stay in force when no setting or no usable interface address is
			// found.
			int iPort = 8080;
			string sIPAddress = "127.0.0.1";
			try
			{
				// A missing NGServerIPPort key gives 8080. A value that is not a number throws,
				// the error is logged and InitServer returns with no channel open.
				iPort = Convert.ToInt32( ConfigurationSettings.AppSettings.Get( "NGServerIPPort" ) ?? "8080" );
			}
			catch( Exception ex)
			{
				m_Reporter.Error(ex.ToString() );
				return;
			}
			try
			{
				NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces ();
				foreach (NetworkInterface current in interfaces)
				{
					if (!current.Description.Contains ("Loopback"))
					{
						IPInterfaceProperties adapterProperties = current.GetIPProperties ();

						UnicastIPAddressInformationCollection uniCast = adapterProperties.UnicastAddresses;
						if (uniCast.Count <= 0)
							break;
						foreach (IPAddressInformation uni in uniCast)
						{
							sIPAddress = uni.Address.ToString ();
							break;
						}
						break;
					}
				}
				IDictionary props = new Hashtable ();
				props["port"] = iPort;
				props["bindTo"] = sIPAddress;

				// With the session manager registered as a tracking handler, it is told whenever
				// objects are marshaled, unmarshaled or disconnected.
				TrackingServices.RegisterTrackingHandler (m_SessionManager);

                // Off sends full exception details to remote callers, not only to local ones.
                RemotingConfiguration.CustomErrorsMode = CustomErrorsModes.Off;
                
                // The channel is built from the port alone, for example listening on 8080.
                TcpServerChannel channel = new TcpServerChannel( iPort );
                
                ChannelServices.RegisterChannel( channel );

                m_NGISService = new NGISRemoteService();
                m_NGISService.NGImagingServer = m_Server;
                m_ServiceObj = RemotingServices.Marshal(m_NGISService, "NGISRemoteService");

                // this conversion would fail if the channel were for example HTTP
                ChannelDataStore cds = (ChannelDataStore)channel.ChannelData;
                // Writes one log entry for each URI the channel listens on.
                foreach(string uri in cds.ChannelUris)
                {
                    m_Reporter.Information("Server Listening at: " + uri);
                }
            }
			catch( Exception ex)
			{
				m_Reporter.Error( ex.ToString() );
				return;
			}
            // Runs only when every earlier step has succeeded.
            m_nLastExecutionState = NativeMethods.SetThreadExecutionState(NativeMethods.ES_CONTINUOUS | NativeMethods.ES_SYSTEM_REQUIRED);
		}
		/// <summary>
		/// Each step checks for null because InitServer can return before every field has been set.
		/// </summary>
		private void ExitServer()
		{
			if( m_Server != null)
			{
				m_Server.Stop();
			}
            if (m_ServiceObj != null)
                RemotingServices.Unmarshal(m_ServiceObj);
            if (m_NGISService != null)
                RemotingServices.Disconnect(m_NGISService);
            // Passes back the flags saved in InitServer. When InitServer returned early, the field
            // still holds its default of zero.
            NativeMethods.SetThreadExecutionState(m_nLastExecutionState);
            // The reporter's threads would keep the process alive after the service stopped.
            if (m_Reporter != null)
                m_Reporter.Stop();
		}
 

		/// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // NGServerService
            // 
            this.ServiceName = "NGServerService";

        }
        #endregion
		
    }

    /// <summary>
    /// RunInstaller(true) lets installation tools find this class and run it when they install the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class NGInstaller : Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
        public NGInstaller()
        {
            //It seems this is required if we want the installer to use this assembly
            // in the .cs file we also need to specify the [RunInstaller(true)] attribute
            InitializeComponent();
            // Create an instance of a ServiceProcessInstaller.
            System.ServiceProcess.ServiceProcessInstaller myProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            // Set the privileges.
            myProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            // Create an instance of a ServiceInstaller.
            System.ServiceProcess.ServiceInstaller myServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            myServiceInstaller.DisplayName = "Evvovik Control Server";
            // The service control manager registers the service under this name.
            myServiceInstaller.ServiceName = "Evvovik Control Server";
            myServiceInstaller.Description = "Evvovik Control Application server";
            // Automatic makes Windows start the service at boot.
            myServiceInstaller.StartType = ServiceStartMode.Automatic;
            // Add installers to collection. 
            this.Installers.Add(myServiceInstaller);
            this.Installers.Add(myProcessInstaller);
        }

    }

    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS record as seven int fields, in the same order, for passing
    /// to SetServiceStatus.
    /// </summary>
    public struct SERVICE_STATUS
    {
       public int serviceType;
       public int currentState;
       public int controlsAccepted;
       public int win32ExitCode;
       public int serviceSpecificExitCode;
       public int checkPoint;
       public int waitHint;
    };


    static class Program {

     /// The main entry point for the process.

       static void Main()
       {
        System.ServiceProcess.ServiceBase[] ServicesToRun;
        ServicesToRun = new System.ServiceProcess.ServiceBase[] { new NGServerService() };
        // Run blocks while the service is running and returns after it has stopped.
        System.ServiceProcess.ServiceBase.Run(ServicesToRun);

      }
   }

	/// <summary>
	/// The values match the Win32 service state constants, from 1 for stopped to 7 for paused.
	/// </summary>
	public enum State
	{
		SERVICE_STOPPED = 0x00000001,
		SERVICE_START_PENDING = 0x00000002,
		SERVICE_STOP_PENDING = 0x00000003,
		SERVICE_RUNNING = 0x00000004,
		SERVICE_CONTINUE_PENDING = 0x00000005,
		SERVICE_PAUSE_PENDING = 0x00000006,
		SERVICE_PAUSED = 0x00000007,
	}

 }
