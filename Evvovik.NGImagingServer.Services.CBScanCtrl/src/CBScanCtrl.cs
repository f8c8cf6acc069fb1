/*
 * Takes XML commands for a scan control service, sends each one to a handler according to which
 * child of COMMAND it holds, and runs at most one scan task at a time in the background. HandleCmd
 * parses the body and routes it to OnScan, OnService, OnStatus, OnStop or OnDeviceCommand. The
 * scan handlers start a Task with a ScanCommand whose status callback, ScanStatusHandler, copies
 * the task's progress into m_ServiceStatus, passes on queued device commands and returns the abort
 * flag. OnStop and a watchdog timer both ask for an abort by setting m_fDoAbort; the watchdog does
 * so when no STATUS request has come for longer than m_MaxTimeout. Commands are accepted only
 * after Init and then Run have moved the state to idle.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using System.Resources;
using Evvovik.NGImagingServer;
using Evvovik.NGImagingServer.Services.Interfaces; 

namespace Evvovik.NGImagingServer.Services
{
	/// <summary>
	/// Errors go back in the reply with HResult codes: 272 busy, 273 not running, 274 unparsable or
	/// unknown command, 275 scan init failed, 276 abort refused or timed out, 277 device command
	/// without a running scan.
	/// </summary>
	public class CBScanCtrl : Evvovik.NGImagingServer.Services.Interfaces.ServiceBase
	{
	
		protected Evvovik.NGImagingServer.Services.Interfaces.IReporter m_Reporter;
		private ScanCommand ScanCmd;
		/// <summary>
		/// OnStop and the watchdog set this flag, and it is cleared when a scan starts or an abort
		/// is refused. It is read from several threads and reaches the task as the return value of
		/// ScanStatusHandler.
		/// </summary>
		private bool m_fDoAbort;
		private Timer m_WatchdogTimer;
		/// <summary>
		/// Every OnStatus call and StartWatchdog refresh this time; the watchdog measures the
		/// silence since this moment.
		/// </summary>
		private DateTime m_dtLastStatusCall;
        /// <summary>
        /// 31 seconds is both the watchdog's allowed gap between STATUS requests and the base for
        /// OnStop's wait, which is 31/3 = 10 seconds.
        /// </summary>
        private TimeSpan m_MaxTimeout;
		/// <summary>
		/// Properties queued for the running task, keyed by name. Access is guarded by SyncRoot
		/// because the request thread writes here while the status callback drains the dictionary.
		/// </summary>
		IDictionary m_Props = new Hashtable();
		
		public CBScanCtrl()
		{
			m_strAddress = "SCANCTRL";
			m_strDescription = "CB Scan Control  (CBScanCtrl.dll Version " + this.GetPluginVersion() + ")";
			m_ServiceStatus.Name = m_strAddress;
			m_fDoAbort = false;
			m_MaxTimeout = new TimeSpan(0,0,31);
		}

		public override void HandleCmd( ref Evvovik.NGImagingServer.Services.Interfaces.INGCmd Cmd)
		{
			string strXMLCmd = Cmd.strXMLBody;
			
			// Only the working, OK and idle states count as running. After Init the state is
			// stateInit, so Run must be called before any command is handled.
			if (m_ServiceStatus.State != Evvovik.NGImagingServer.Services.Interfaces.State.stateWorking &&
			    m_ServiceStatus.State != Evvovik.NGImagingServer.Services.Interfaces.State.stateOK &&
			    m_ServiceStatus.State != Evvovik.NGImagingServer.Services.Interfaces.State.stateIdle)
			{
				m_ServiceStatus.Error.Message = m_strAddress + " not running !";
				m_ServiceStatus.Error.HResult = 273;
				m_ServiceStatus.StateDescription = "Service not running";
				m_ServiceStatus.Value = "FAILED";
				m_ServiceStatus.UpdateStatus(ref strXMLCmd, "COMMAND");
				// Before Init there is no reporter.
				if (m_Reporter != null)
					m_Reporter.Error( m_ServiceStatus.Error.Message );
				Cmd.strXMLBody = strXMLCmd;
				return;
			}

			XmlDocument xdoc;
			try
			{
				xdoc = new XmlDocument();
				// With no resolver the parser fetches no external DTDs or entities named in the
				// command.
				xdoc.XmlResolver = null;
				xdoc.LoadXml(Cmd.strXMLBody);
			}
			catch( XmlException ex )
			{
				m_Reporter.Error( ex.Message );
				m_ServiceStatus.StateDescription = "Invalid command received";
				m_ServiceStatus.Value = "FAILED";
				m_ServiceStatus.Error.Message = "Invalid command received. SCANCTRL cannot handle this command";
				m_ServiceStatus.Error.HResult = 274;
				m_ServiceStatus.UpdateStatus(ref strXMLCmd, "COMMAND");
				Cmd.strXMLBody = strXMLCmd;
				return;
			}
		
			// The elements are checked in a fixed order and the first match wins, so a body
			// holding both EXAM and STOP is treated as a scan.
			XmlNode nodeCmd = xdoc.SelectSingleNode ("/COMMAND/EXAM");
			if (nodeCmd != null)
			{
				string strScanType;
				// A missing value attribute makes GetNamedItem return null and the Value access
				// throw, which falls back to a normal scan.
				try
				{
					XmlNode nodeAttr = nodeCmd.Attributes.GetNamedItem("value");
					strScanType = nodeAttr.Value;
				}
				catch
				{
					strScanType = "normal";
				}
				Cmd.strXMLBody = OnScan(Cmd.strXMLHeader, Cmd.strXMLBody, strScanType);
				return;
			}

			nodeCmd = xdoc.SelectSingleNode ("/COMMAND/SERVICE");
			if (nodeCmd != null)
			{
				Cmd.strXMLBody = OnService(Cmd.strXMLHeader, Cmd.strXMLBody, "SERVICE");
				return;
			}

			nodeCmd = xdoc.SelectSingleNode ("/COMMAND/STATUS");
			if (nodeCmd != null)
			{
				Cmd.strXMLBody = OnStatus("OK");
				return;
			}

			nodeCmd = xdoc.SelectSingleNode ("/COMMAND/STOP");
			if (nodeCmd != null)
			{
				Cmd.strXMLBody = OnStop ( Cmd.strXMLBody );
				return;
			}

			nodeCmd = xdoc.SelectSingleNode ("/COMMAND/DEVICECMD");
			if (nodeCmd != null)
			{
				Cmd.strXMLBody = OnDeviceCommand ( Cmd.strXMLBody );
				return;
			}
			
			// unknown command
			m_ServiceStatus.StateDescription = "Invalid command";
			m_ServiceStatus.Value = "FAILED";
			m_ServiceStatus.Error.Message = "Invalid command received. SCANCTRL cannot handle this command";
			m_ServiceStatus.Error.HResult = 274;
			m_ServiceStatus.UpdateStatus(ref strXMLCmd, "COMMAND");
			Cmd.strXMLBody = strXMLCmd;
		}


		public override bool Run()
		{
			// Idle is the first state in which HandleCmd accepts commands.
			m_ServiceStatus.State = Evvovik.NGImagingServer.Services.Interfaces.State.stateIdle;
			return true;
		}

		public override bool Stop()
		{
			// m_fDoAbort is not set here, so a running task is not told to stop; only the watchdog
			// is removed.
			m_ServiceStatus.State = Evvovik.NGImagingServer.Services.Interfaces.State.stateIdle;

			// stop watchdog timer
			StopWatchdog();
			return true;
		}

		public override bool Init()
		{
			// Any state above stateDontCreated counts as already initialized, so a second Init
			// returns true without fetching the reporter again.
			if (m_ServiceStatus.State > State.stateDontCreated)
				return true;

			try
			{
				m_Reporter = m_Server.GetReporter();
			}
			catch
			{
				m_ServiceStatus.State = State.stateFailed;
				return false;
			}
			m_ServiceStatus.State = State.stateInit;
			return true;
		}

		public override bool Exit()
		{
			// Going back to stateDontCreated lets a later Init fetch the reporter again.
			m_ServiceStatus.State = State.stateDontCreated;
			return true;
		}
		protected string OnScan(string strCmdHeader, string strCmdContent, string strType)
		{
			string strReply = strCmdContent;
			
			// Only one task may run at a time. While busy, the refusal is written on a new
			// ServiceStatus built from m_ServiceStatus, and m_ServiceStatus's own error fields are
			// not assigned.
			if (m_ServiceStatus.State == State.stateWorking)
			{
				m_Reporter.Warning("ScanCtrl: Service can only handle one active scan/reconstruction task");
				ServiceStatus status = new ServiceStatus ( m_ServiceStatus );
				status.Name = m_strAddress;
				status.Error.Message = "SCANCTRL service can only handle one active scan/reconstruction task. Please send request later again";
				status.Error.HResult = 272;
				status.Value = "FAILED";
				status.StateDescription = "Service can only handle one active scan/reconstruction task";
				status.UpdateStatus(ref strReply, "COMMAND");
				return strReply;
			}


			m_ServiceStatus.Clear();
			m_ServiceStatus.Substatus = "";

			// The state turns to working before the command is initialized, so a scan request that
			// arrives in the meantime is refused.
			m_ServiceStatus.State = State.stateWorking;

			// Prepare to start the scan
			Task scantask = new Task();
			scantask.EvtPassed += new Task.Passed(this.ScanFinishedHandler);
			scantask.EvtFailed += new Task.Failed(this.ScanFailedHandler);

			ScanCmd = new ScanCommand();
			ScanCmd.strXMLCmd = strCmdContent;
			ScanCmd.strXMLCmdHeader = strCmdHeader;
			ScanCmd.m_RecoServerType = ScanCommand.RecoServerType.CBReco;
			// strType is the EXAM value attribute; for example, "rescue2" selects RESCUE2 through
			// GetScanType.
			ScanCmd.m_ScanType = GetScanType(strType);
			ScanCmd.m_StatusCallback = new ScanCommand.Status(this.ScanStatusHandler);

			m_ServiceStatus.Progress = 0;
			m_ServiceStatus.StateDescription = "Starting new scan...";
			m_ServiceStatus.Substatus = "";
			m_ServiceStatus.Error.Clear();
			if(m_ServiceStatus.GetSubstatus(0) != null)
				m_ServiceStatus.GetSubstatus(0).State = State.stateWorking;

			m_fDoAbort = false;
			string strError = "";
			// Init returns the command text the task will run. A non-empty strError means it
			// failed, and the error reply is then built from that returned text.
			strReply = ScanCmd.Init(strCmdContent, ref strError);

			if (strError.Length > 0)
			{
				// Falling back to OK rather than working lets the next scan request start.
				m_ServiceStatus.State = State.stateOK;
				m_ServiceStatus.StateDescription = "Scan could not be initialized.";
				m_ServiceStatus.Error.Message = "Scan could not be initialized and will be aborted. Reason: " + strError;
				m_Reporter.Error(m_ServiceStatus.Error.Message);
				m_ServiceStatus.Error.HResult = 275;
				m_ServiceStatus.Value = "FAILED";
				m_ServiceStatus.UpdateStatus(ref strReply, "COMMAND");
				return strReply;
			}


			// The text returned by Init, not the original body, becomes the command the task
			// executes.
			ScanCmd.strXMLCmd = strReply;
			scantask.setCommand(ScanCmd);
			// The watchdog starts before the task, so a task that ends at once stops it.
			StartWatchdog();
			scantask.RunAsynchTask();

			return strReply;
		}
		protected string OnService(string strCmdHeader, string strCmdContent, string strType)
		{
			string strReply = strCmdContent;
			
			// The same one-task rule as in OnScan applies, but here the refusal is written into
			// m_ServiceStatus itself, so it also shows in later STATUS replies.
			if (m_ServiceStatus.State == State.stateWorking)
			{
				m_ServiceStatus.Error.Message = "SCANCTRL service can only handle one active scan/reconstruction task. Please send request later again.";
				m_ServiceStatus.Error.HResult = 272;
				m_Reporter.Warning(m_ServiceStatus.Error.Message);
				m_ServiceStatus.Value = "FAILED";
				m_ServiceStatus.StateDescription = m_ServiceStatus.Error.Message;
				m_ServiceStatus.UpdateStatus(ref strReply, "COMMAND");
				return strReply;
			}


			m_ServiceStatus.Clear();
			m_ServiceStatus.Substatus = "";

			m_ServiceStatus.State = State.stateWorking;

			// Prepare to start the scan
			Task scantask = new Task();
			scantask.EvtPassed += new Task.Passed(this.ScanFinishedHandler);
			scantask.EvtFailed += new Task.Failed(this.ScanFailedHandler);

			ScanCmd = new ScanCommand();
			ScanCmd.strXMLCmd = strCmdContent;
			ScanCmd.strXMLCmdHeader = strCmdHeader;
			ScanCmd.m_RecoServerType = ScanCommand.RecoServerType.CBReco;
			// HandleCmd always passes "SERVICE" here, so this selects ScanType.SERVICE.
			ScanCmd.m_ScanType = GetScanType(strType);
			ScanCmd.m_StatusCallback = new ScanCommand.Status(this.ScanStatusHandler);

			m_ServiceStatus.Clear();
			m_ServiceStatus.Progress = 0;
			m_ServiceStatus.StateDescription = "Starting new service scan...";
			m_ServiceStatus.Substatus = "";
			m_ServiceStatus.Error.Clear();

			m_fDoAbort = false;
			string strError = "";
			strReply = ScanCmd.Init(strCmdContent, ref strError);

			if (strError.Length > 0)
			{
				m_ServiceStatus.State = State.stateOK;
				m_ServiceStatus.StateDescription = "Scan could not be initialized.";
				m_ServiceStatus.Error.Message = "Scan could not be initialized and will be aborted. Reason: " + strError;
				m_Reporter.Error(m_ServiceStatus.Error.Message);
				m_ServiceStatus.Error.HResult = 275;
				m_ServiceStatus.Value = "FAILED";
				m_ServiceStatus.UpdateStatus(ref strReply, "COMMAND");
				return strReply;
			}

			ScanCmd.strXMLCmd = strReply;
			scantask.setCommand(ScanCmd);
			scantask.RunAsynchTask();
			StartWatchdog();

			return strReply;
		}
		protected string OnStatus(string strOverallresult)
		{
			// Each STATUS request resets the watchdog's clock, so a client must poll at least
			// every 31 seconds to keep a scan alive.
			m_dtLastStatusCall = DateTime.Now;

			StringWriter strwriter = new StringWriter();
			XmlTextWriter writer = new XmlTextWriter(strwriter);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("COMMAND");
			writer.WriteWhitespace("\n");
			// WriteRaw inserts the fragment from GetXmlString without escaping it, so it becomes
			// child markup of COMMAND.
			writer.WriteRaw(m_ServiceStatus.GetXmlString(strOverallresult));
			writer.WriteWhitespace("\n");
			writer.WriteEndElement();
			writer.Flush();
			writer.Close();

			return strwriter.ToString();
		}
		protected string OnDeviceCommand(string strCmdContent)
		{
			ServiceStatus status = new ServiceStatus();
			status.Name = m_strAddress;
			string strReply = strCmdContent;

			// Device commands are refused unless a task is running, because they are delivered
			// through the task's status callback.
			if (m_ServiceStatus.State != State.stateWorking )
			{
				m_Reporter.Information("ScanCtrl: DeviceCmd not allowed if no scan is running.");
				status.Error.Message = "ScanCtrl: DeviceCmd not allowed if no scan is running";
				status.Error.HResult = 277;
				status.Value = "FAILED";
				status.StateDescription = "ScanCtrl: DeviceCmd not allowed if no scan is running";
				status.UpdateStatus(ref strReply, "COMMAND");
				return strReply;
			}

			// Only the latest command is kept: a second DEVICECMD that arrives before the next
			// status callback replaces the first under the same key.
			lock(m_Props.SyncRoot)
				m_Props["DEVICECMD"] = strCmdContent;

			m_Reporter.Information("ScanCtrl: received DeviceCmd.");

			status.Value = "OK";
			status.StateDescription = "ScanCtrl: received DeviceCmd";
			status.UpdateStatus(ref strReply, "COMMAND");
			
			return strReply;
		}

		protected string OnStop( string strCmdContent )
		{
			string strReply = strCmdContent;
			m_Reporter.Information ( "Received stop request..." );

			// abort the current scan ( task )
			m_fDoAbort = true;

			// Waitung for all subservices to finish ---------------------------------
			DateTime dtStart = DateTime.Now;
			TimeSpan timeSpan;
			// With the 31 second timeout this gives 31/3 = 10 seconds of waiting, polled every 50
			// ms.
			int nMaxWaitQuarters = m_MaxTimeout.Seconds/3;
			// The loop ends once the task leaves the working state or reports
			// TAG_ABORT_NOT_ACCEPTED as its description. With no scan running it still runs once,
			// sleeps 50 ms and then replies OK.
			do
			{
				timeSpan = DateTime.Now - dtStart;
				if (timeSpan.TotalSeconds > nMaxWaitQuarters )
				{
					// On timeout m_fDoAbort stays set, so the task is still asked to abort at its
					// next status callback.
					m_ServiceStatus.Error.Message = "Abort request not accepted. Timeout while waiting for subservices...";
					m_ServiceStatus.Error.HResult = 276;
					strReply = OnStatus ( "FAILED" );
					return strReply;
				}

				Thread.Sleep(50);
			} while (m_ServiceStatus.State == State.stateWorking  && (m_ServiceStatus.StateDescription.CompareTo("TAG_ABORT_NOT_ACCEPTED") != 0));
			//-------------------------------------------------------------------------

			// If scanning / reconstruction task already finished
			if (m_ServiceStatus.StateDescription.CompareTo("TAG_ABORT_NOT_ACCEPTED") == 0)
			{
				// The task refused the abort, so the flag is cleared and is not sent to it again.
				m_fDoAbort = false;

				// scanning / reconstruction already finished
				m_ServiceStatus.Error.Message = "Abort request not accepted. The running reconstrcution job will be finished.";
				m_ServiceStatus.Error.HResult = 276;
				strReply = OnStatus ( "FAILED" );
			}
			else
			{			
				// Either the abort was accepted or nothing was running, so the watchdog is no
				// longer needed.
				strReply = OnStatus ( "OK" );

				// stop watchdog timer
				StopWatchdog();
			}
			return strReply;
		}

		public override void SendMsg(string strMsg)
		{
		}

		private void ScanFailedHandler()
		{
			m_Reporter.Error("CBScanCtrl task finished with error");
			// Both end handlers set OK so that a new scan is accepted, and both stop the watchdog.
			m_ServiceStatus.State = State.stateOK;

			// stop watchdog timer
			StopWatchdog();
		}

		private void ScanFinishedHandler()
		{
			m_Reporter.Information("CBScanCtrl task finished");
			m_ServiceStatus.State = State.stateOK;

			// stop watchdog timer
			StopWatchdog();
		}

		private bool ScanStatusHandler(Evvovik.NGImagingServer.Services.Interfaces.IServiceStatus status, ref IDictionary Props)
		{
			// The task's status is copied here so that STATUS replies show it; only substatus 0 is
			// copied.
			m_ServiceStatus.State			= status.State;
			m_ServiceStatus.Progress		= status.Progress;
			m_ServiceStatus.StateDescription	= status.StateDescription;
			m_ServiceStatus.SetSubstatus(status.GetSubstatus(0), 0);
			m_ServiceStatus.Error.HResult		= status.Error.HResult;
			m_ServiceStatus.Error.Message		= status.Error.Message;
			m_ServiceStatus.Error.Source		= status.Error.Source;
			m_ServiceStatus.Error.StackTrace	= status.Error.StackTrace;
			m_ServiceStatus.Error.Time		= status.Error.Time;

			UpdateStatusProps(ref Props);
			// The return value tells the task whether to abort, as requested by OnStop or the
			// watchdog.
			return m_fDoAbort;
		}

		private void UpdateStatusProps ( ref IDictionary Props )
		{
			// When nothing is queued, nothing is copied.
			if ( m_Props.Count == 0 )
				return;

			lock ( m_Props.SyncRoot )
			{
				foreach ( DictionaryEntry de in m_Props )
				{
					m_Reporter.Information ( "Send Prop: " + de.Key + "->" + de.Value );
					Props [ de.Key ] = de.Value; 
				}
				// Clearing after copying delivers each queued property to the task exactly once.
				m_Props.Clear ();
			}
		}

		private void StartWatchdog()
		{
			// initialize watchdog timer			
			m_dtLastStatusCall = DateTime.Now;
			TimerCallback tcb = new TimerCallback(OnWatchdogTimer);
			// The first tick comes after 4 s and then every 4 s. The instance is passed as the
			// state object because the callback is static.
			m_WatchdogTimer = new Timer(tcb, this, 4000, 4000);	
		}

		private void StopWatchdog()
		{
			if (m_WatchdogTimer == null)	// no watchdog running
				return;

			// Disposing stops further ticks, and setting the field to null turns a second
			// StopWatchdog call into a no-op.
			m_WatchdogTimer.Dispose();	// dispose watchdog timer
			m_WatchdogTimer = null;
		}

		private static void OnWatchdogTimer(Object state)
		{
			CBScanCtrl ctrl;
			if (state != null)
				ctrl = (CBScanCtrl) state;
			else
				return;				

			// Ticks that arrive while no task is running do nothing.
			if (ctrl.m_ServiceStatus.State != State.stateWorking)
				return;
			DateTime dtNow = DateTime.Now;
			// Calculate the time without receiving status call from Globals
			TimeSpan timeSpan = dtNow.Subtract(ctrl.m_dtLastStatusCall);
			// The check is strictly greater than 31 s. If no STATUS request comes after
			// StartWatchdog, the tick at 28 s passes and the tick at 32 s triggers the abort.
			if (timeSpan > ctrl.m_MaxTimeout)
			{
				ctrl.m_Reporter.Warning("Watchdog: Scanctrl does not receive any STATUS requests. Service will be stopped now...");
				
				// stop the scan/reconstrctuion task
				ctrl.m_fDoAbort = true;

				// stop watchdogtimer
				ctrl.StopWatchdog();
			}
		}

		protected void SetServiceState(State newState, string strNewDescription)
		{
			m_ServiceStatus.State			= newState;
			// An empty description keeps the previous one.
			if (strNewDescription.Length > 0)
				m_ServiceStatus.StateDescription	= strNewDescription;
		}

		protected void SetServerFacade(ServerFacade Facade)
		{
			// Init fetches the reporter through this facade, so it must be set before Init.
			m_Server = Facade;
		}

		private ScanCommand.ScanType GetScanType(string strScanType) 
		{
			// Empty input and any unknown name map to NORMAL. Matching ignores case because of
			// ToUpper, so "Rescue1" gives RESCUE1.
			if (strScanType.Length == 0) {
				return ScanCommand.ScanType.NORMAL;
			}
			string strType = strScanType.ToUpper();
			if (strType.CompareTo("NORMAL") == 0) { 
				return ScanCommand.ScanType.NORMAL;
			} else if (strType.CompareTo("RESCUE1") == 0) { 
				return ScanCommand.ScanType.RESCUE1;
			} else if (strType.CompareTo("RESCUE2") == 0) { 
				return ScanCommand.ScanType.RESCUE2;
			} else if (strType.CompareTo("SERVICE") == 0) { 
				return ScanCommand.ScanType.SERVICE;
			}
			return ScanCommand.ScanType.NORMAL;
		}
	}
}
