using System;
using System.Windows.Forms;
using System.Threading;
using Evvovik.NGActiveObject;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Evvovik.NGImagingServer
{
	/// <summary>
	/// Summary description for IP Reporter.
	/// </summary>
	internal class IPReporter
	{
		// Data-Members
		public bool m_IsActive;
		private string m_strSettings;
		private bool m_fError;
		private bool m_fInformation;
		private bool m_fWarning;

		private int m_nPort = 8081;
		// IP connection
		private Socket m_Client;			// client socket for IP connection to writing client
		private bool m_fConnected;		// indicates whether a client has been connected to server
		private Thread m_ServerThread;		// a thread, accepting connections
		private bool m_fStop;

		// public Methods

		public IPReporter()
		{
			m_IsActive = false;
			m_fError = false;
			m_fInformation = false;
			m_fWarning = false;
			m_fStop = false;
		}

		public void Init(string strSettings)
		{
			m_strSettings = strSettings;

			if(m_strSettings.Length == 0) return;

			// evaluate severity flags
			if(strSettings.Contains("Information"))
				m_fInformation = true;

			if(strSettings.Contains("Warning"))
				m_fWarning = true;

			if(strSettings.Contains("Error"))
				m_fError = true;

			// read port for IP reporter from config file
			try
			{
				m_nPort = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings.Get("ReporterWriteIPLogPort") ?? "8081");
			}
			catch
			{
				m_nPort = 8081;		// use default port
			}
		
			m_ServerThread = new Thread(new ThreadStart(this.ThreadFunction));
			m_ServerThread.Start();
		}

		// stopping the ip reporter; this method is called before
		// this DLL is unloaded
		public void Stop()
		{
			// just in case the server thread is still waiting for a new client
			m_fStop = true;
			allDone.Set();
			// if there is an active connection to the server, close it now
			if(m_fConnected)
			{
				try
				{
					m_fConnected = false;
					m_Client.Shutdown(SocketShutdown.Both);
					m_Client.Close();
				}
				catch
				{
				}
			}
		}

		public void Write(Report objReport)
		{
			// Report - check severity and connection status
			bool fWrite = false;
			switch (objReport.ReportType) 
			{
				case Report.Type.Information:
					if(m_fInformation)
						fWrite = true;
					break;
				case Report.Type.Warning:
					if(m_fWarning)
						fWrite = true;
					break;
				case Report.Type.Error:
					if(m_fError)
						fWrite = true;
					break;
				default:
					break;
			}
			// report
			if(fWrite == true && m_fConnected)
			{
				// format report
				string str = objReport.ToString() + "\r\n";
				// write to Client
				Send(m_Client, str);
			}
		}

		// private methods

		// Thread for server: accepts connections until the reporter is stopped
		private void ThreadFunction()
		{
			IPHostEntry iphost = Dns.Resolve(Dns.GetHostName());
			IPAddress addr = iphost.AddressList[0];
			IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, m_nPort);
			Socket sListen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				sListen.Bind(localEndPoint);				// set local address and port
				sListen.Listen(100);					// open connection
				// accept connections until stopped
				while(m_fStop == false)
				{
					// accept new connections
					allDone.Reset();
					sListen.BeginAccept(new AsyncCallback(AcceptCallback), sListen);
					allDone.WaitOne();
				}
				// close connection
				if(sListen != null)
				{
					sListen.Close();
					sListen = null;
				}
			}
			catch
			{
			}
		}

		// callback for accepting connections
		public void AcceptCallback(IAsyncResult ar) 
		{
			// Signal the main thread to continue.
			allDone.Set();

			try
			{
				// Get the socket 
				Socket listener = (Socket) ar.AsyncState;

				// Accept socket
				// Confirm BeginAccept and set callback for new client
				Socket handler = listener.EndAccept(ar);
				m_Client = handler;
				m_fConnected = true;		// a client is now connected

				Send(handler, "Connected to Evvovik Control Server \r\n");
			}
			catch
			{
			}
		}

		// Send info/warning/error messages to the connected client
		private void Send(Socket handler, String data) 
		{
			if(handler.Connected == false)
			{
				m_fConnected = false;
				return;
			}
			// Convert the string data to byte data using ASCII encoding.
			byte[] byteData = System.Text.Encoding.ASCII.GetBytes(data);

			// Begin sending the data to the remote device.
			try
			{
				handler.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), handler);
			}
			catch
			{
			}
		}

		private void SendCallback(IAsyncResult ar) 
		{
			try
			{
				// Retrieve the socket from the state object.
				Socket handler = (Socket) ar.AsyncState;

				// Complete sending the data to the remote device.
				handler.EndSend(ar);
			}
			catch
			{
			}
		}

		// callback, when a client disconnects from the server
		private void DisconnectCallback(IAsyncResult ar)
		{
			// Dispose Client socket
			Socket client = (Socket) ar.AsyncState;
			client.EndDisconnect(ar);
			disconnectDone.Set();
		}

		// ManualResetEvents for synchronous accepting and disconnecting connections
		public static ManualResetEvent allDone = new ManualResetEvent(false);
		public static ManualResetEvent disconnectDone = new ManualResetEvent(false);

	}
}
