/*
 * Shows a window and tray icon for starting and stopping the "Evvovik Control Server" Windows
 * service and a companion CBRecoService or process, on the local machine or on the one named by
 * the MachineName setting. MainForm_Load reads settings and calls InitializeSCM, which builds both
 * ServiceControllers, maps the remote share through Login, and starts a one-second thread-pool
 * timer. Each timer tick refreshes the service status, updates the buttons and reports status
 * changes. Checking "Show log" opens a TCP connection to the log port, and ConnectCallback and
 * ReceiveDataCallback stream the received text into the rich text box. Callbacks off the UI thread
 * reach the controls through Report, UpdateControls and UpdateLogCheckmark, each of which
 * re-invokes itself on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace Evvovik.NGServerController {
    public partial class MainForm : Form {
        /// <summary>
        /// Message and scroll code passed to SendMessage in Report so the rich text box scrolls to
        /// its last line.
        /// </summary>
        const uint WM_VSCROLL = 0x0115;
        const uint SB_BOTTOM = 7u;
        [DllImport("user32.dll", EntryPoint = "SendMessage", SetLastError = true)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);
        /// <summary>
        /// Replaced by each call to InitializeSCM, so code holding the old controller keeps a stale
        /// one.
        /// </summary>
        private ServiceController m_NGServiceController;
        private ServiceController m_CBRecoServiceController;
        private string m_strMachineName;
        /// <summary>
        /// Host for the log socket: "localhost" when no MachineName is configured, otherwise that
        /// machine name.
        /// </summary>
        private string m_strLogIPAddr;
        private int m_nLogIPPort;
        private Socket m_Client;
        /// <summary>
        /// Receive buffer shared by every receive; only one BeginReceive is outstanding at a time,
        /// so it is reused between callbacks.
        /// </summary>
        private byte[] data = new byte[1024];
        private int size = 1024;
        /// <summary>
        /// Read only in MainForm_Load, so it must be set before the form is first shown.
        /// </summary>
        public bool m_fShowMinimized;
        private bool m_IsConnected;
        private string m_strUNCShare;
        /// <summary>
        /// Guards Login and Logout so the share is connected at most once and disconnected only if
        /// connected.
        /// </summary>
        private bool m_IsConnectedToRemoteMachine = false;
        /// <summary>
        /// Decoded back to strings in Login and passed as the credentials for the share connection.
        /// </summary>
        byte[] m_Password = Encoding.UTF8.GetBytes("PASSWORD_PLACEHOLDER");
        byte[] m_UserName = Encoding.UTF8.GetBytes("USERNAME_PLACEHOLDER");
        private System.Threading.Timer m_RefreshTimer;
        /// <summary>
        /// Starts as ContinuePending, which is neither Running nor Stopped, so the first timer tick
        /// always reports the current status.
        /// </summary>
        private ServiceControllerStatus m_LastServiceStatus;
        /// <summary>
        /// The tray icon gets the context menu, so About, Status and Close stay reachable while the
        /// form is hidden.
        /// </summary>
        public MainForm() {
            InitializeComponent();
            NGServerIcon.ContextMenuStrip = NGContextMenu;
            NGServerIcon.Text = "Evvovik Control Server";
            NGServerIcon.Visible = true;
            m_LastServiceStatus = ServiceControllerStatus.ContinuePending;
        }

        /// <summary>
        /// Close raises FormClosed, which logs out of a remote share.
        /// </summary>
        private void menuExit_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// Hide keeps the form and its timer alive; menuStatus_Click shows it again.
        /// </summary>
        private void btnHide_Click(object sender, EventArgs e) {
            Hide();
        }

        private void NGServerIcon_DoubleClick(object sender, EventArgs e) {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Show is needed because btnHide_Click hid the form; restoring the window state alone does
        /// not show it.
        /// </summary>
        private void menuStatus_Click(object sender, EventArgs e) {
            WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
            Show();
        }

        private void menuAbout_Click(object sender, EventArgs e) {
            About d = new About();
            d.Show();
        }

        /// <summary>
        /// Starts the service and waits up to 20 seconds for Running; a timeout or start error
        /// lands in the catch.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e) {
            try {
                m_NGServiceController.Start();
                WaitForStatus(m_NGServiceController, ServiceControllerStatus.Running, new TimeSpan(0, 0, 20));
                // Checking the box raises CheckedChanged, which opens the log connection before
                // the companion service is started.
                UpdateLogCheckmark(CheckState.Checked);
                UpdateControls();
                StartAdditionalServices();
            }
            catch (Exception ex) {
                if (ex.InnerException != null) {
                    Report("Start failed: " + ex.InnerException.Message);
                }
                else {
                    Report("Start failed: " + ex.Message);
                }
                // Rebuilds the controllers and timer so the next attempt starts from a fresh
                // ServiceController.
                this.InitializeSCM();
            }
        }

        /// <summary>
        /// Mirrors btnStart_Click: waits up to 20 seconds for Stopped, then stops the companion
        /// service or process.
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e) {
            try {
                m_NGServiceController.Stop();
                WaitForStatus(m_NGServiceController, ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 20));
                UpdateControls();
                Report("Evvovik Control Server service status: " + m_NGServiceController.Status);
                StopAdditionalServices();
            }
            catch (Exception ex) {
                if (ex.InnerException != null) {
                    Report("Stop failed: " + ex.InnerException.Message);
                }
                else {
                    Report("Stop failed: " + ex.Message);
                }
                // On failure the box is unchecked, which raises CheckedChanged and closes the log
                // socket.
                UpdateLogCheckmark(CheckState.Unchecked);
                InitializeSCM();
            }
        }

        public delegate void UpdateControlsCallback();
        /// <summary>
        /// Also runs on the timer thread, so it re-invokes itself on the UI thread before touching
        /// the buttons.
        /// </summary>
        private void UpdateControls() {
            if (btnStop.InvokeRequired || btnStart.InvokeRequired) {
                UpdateControlsCallback d = new UpdateControlsCallback(UpdateControls);
                Invoke(d, null);
                return;
            }

            // Stop is offered only while Running and stoppable, Start only while Stopped; in
            // pending states both are off.
            btnStop.Enabled = (m_NGServiceController.Status == ServiceControllerStatus.Running) && (m_NGServiceController.CanStop == true);
            btnStart.Enabled = (m_NGServiceController.Status == ServiceControllerStatus.Stopped);

            // The log box is usable whenever Start is not, e.g. Running or any pending state.
            if (btnStart.Enabled) // if service has been stopped, temporary implementation because logging happens in another Servicecontroller
                checkBoxLog.Enabled = false;
            else
                checkBoxLog.Enabled = true;
        }

        private void MainForm_Load(object sender, EventArgs e) {
            if (m_fShowMinimized)
                WindowState = FormWindowState.Minimized;
            try {
                // A missing MachineName key gives an empty name, which every later check treats as
                // the local machine.
                m_strMachineName = ConfigurationSettings.AppSettings.Get("MachineName") ?? "";
            }
            catch {
                m_strMachineName = "";
            }

            this.InitializeSCM();
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e) {
            // An empty name means the local machine, where no share was connected.
            if (m_strMachineName != "") {
                Logout();
            }
        }

        /// <summary>
        /// Can run more than once (load and after failed start or stop); it rebuilds both
        /// controllers, and Login skips a share already connected.
        /// </summary>
        private void InitializeSCM() {
            m_NGServiceController = new ServiceController();
            m_NGServiceController.ServiceName = "Evvovik Control Server";

            if (m_strMachineName != "") {
                m_NGServiceController.MachineName = m_strMachineName;
                Login(m_strMachineName);
            }
            else {
                toolStripStatus.Text = "Connected to local RCU";
            }

            m_CBRecoServiceController = new ServiceController();
            m_CBRecoServiceController.ServiceName = "CBRecoService";

            if (m_strMachineName != "") {
                m_CBRecoServiceController.MachineName = m_strMachineName;
            }

            try {
                // Reading Status of a service that does not exist throws
                // InvalidOperationException, which the catch reports as not installed.
                UpdateControls();
                TimerCallback cb = new TimerCallback(OnRefreshTimedEvent);
                // A repeated initialisation replaces the earlier timer.
                if (m_RefreshTimer != null)
                    m_RefreshTimer.Dispose();
                // First tick after one second, then every second; OnRefreshTimedEvent pauses it
                // while a tick runs.
                m_RefreshTimer = new System.Threading.Timer(cb, this, 1000, 1000);
            }
            catch {
                Report("Evvovik Control Server service not installed!");
                this.btnStop.Enabled = false;
                this.btnStart.Enabled = true;
                checkBoxLog.Enabled = false;
            }

            try {
                // The LogPort setting defaults to "8081"; non-numeric text throws, and the catch
                // falls back to port 8081 on localhost.
                m_nLogIPPort = Convert.ToInt32(ConfigurationSettings.AppSettings.Get("LogPort") ?? "8081");
                if (m_strMachineName.Length == 0)
                    m_strLogIPAddr = "localhost";
                else
                    m_strLogIPAddr = m_strMachineName;
            }
            catch {
                m_nLogIPPort = 8081; // log host and port
                m_strLogIPAddr = "localhost";
            }

            // Setting Checked raises CheckedChanged, so the log connection opens here when the
            // service is not stopped.
            if (checkBoxLog.Enabled) {
                this.checkBoxLog.CheckState = CheckState.Checked;
            }
        }

        private void Login(string strServerAddress) {
            if (m_IsConnectedToRemoteMachine)
                return;

            // For a server "rcu1" this gives \\rcu1\Datacontainer, which Logout later disconnects.
            m_strUNCShare = @"\\" + strServerAddress + @"\Datacontainer";

            try {
                UTF8Encoding utf8 = new UTF8Encoding();
                NetUtil.NetUseConnect(m_strUNCShare, null, utf8.GetString(m_UserName), utf8.GetString(m_Password));
            }
            catch (Win32Exception ex) {
                Report("Could not access remote RCU: " + ex.Message.ToString());
                toolStripStatus.Text = "Could not access remote RCU: " + ex.Message.ToString();
                // Returns with the flag still false, so the next InitializeSCM tries the
                // connection again.
                return;
            }

            m_IsConnectedToRemoteMachine = true;
            Report("Connected to " + strServerAddress);
            toolStripStatus.Text = "Connected to " + strServerAddress;
        }

        private void Logout() {
            if (m_IsConnectedToRemoteMachine == false)
                return;

            try {
                NetUtil.NetUseDisconnect(m_strUNCShare);
            }
            catch (Win32Exception) {
                Report("Could not disconnect remote computer");
            }

            // The flag is cleared even when disconnecting threw, so Logout is not retried.
            m_IsConnectedToRemoteMachine = false;
            toolStripStatus.Text = "";
        }

        public delegate void ReportCallback(string strReport);

        /// <summary>
        /// Called from socket, timer and UI threads; marshals to the UI thread with a blocking
        /// Invoke.
        /// </summary>
        private void Report(string strReport) {
            if (rtfStatus.InvokeRequired) {
                ReportCallback d = new ReportCallback(Report);
                Invoke(d, new object[] { strReport });
                return;
            }

            string strNewReport = strReport;
            // With MaxLength 2,000,000 the box is cleared once it holds more than 1,999,800
            // characters.
            if (rtfStatus.TextLength > (rtfStatus.MaxLength - 200))
                rtfStatus.Clear();

            // Text containing a level tag is colored by that tag and inserted as is; other text is
            // gray and gets a line break appended.
            if (strNewReport.Contains("[Information]")) {
                rtfStatus.SelectionColor = Color.Green;
            }
            else if (strNewReport.Contains("[Warning]")) {
                rtfStatus.SelectionColor = Color.DarkGreen;
            }
            else if (strNewReport.Contains("[Error]")) {
                rtfStatus.SelectionColor = Color.Red;
            }
            else {
                rtfStatus.SelectionColor = Color.DarkGray;
                strNewReport += "\r\n";
            }

            // Replacing the empty selection at the caret inserts the text in the color just set.
            rtfStatus.SelectedText = strNewReport;
            SendMessage(rtfStatus.Handle, WM_VSCROLL, SB_BOTTOM, 0);
        }

        /// <summary>
        /// Each part ends in a line break and the untagged result gets one more, e.g. "X", "Y"
        /// gives "X\r\nException: Y\r\n\r\n".
        /// </summary>
        private void Report(Exception ex, string strDetails) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(strDetails);
            sb.AppendLine("Exception: " + ex.Message);

            if (ex.InnerException != null)
                sb.AppendLine(ex.InnerException.Message);

            Report(sb.ToString());
        }

        /// <summary>
        /// Both buttons stay disabled during the blocking wait; ServiceController.WaitForStatus
        /// throws on timeout, which the callers catch.
        /// </summary>
        private void WaitForStatus(ServiceController controller, ServiceControllerStatus status, TimeSpan timeOut) {
            this.btnStop.Enabled = false;
            this.btnStart.Enabled = false;

            controller.WaitForStatus(status, timeOut);

            // The callers then call UpdateControls, which resets the buttons from the Running and
            // Stopped rules.
            this.btnStop.Enabled = (controller.Status == status) && (controller.CanStop == true);
            this.btnStart.Enabled = (controller.Status == status);
        }

        private void StartAdditionalServices() {
            try {
                string path = ConfigurationSettings.AppSettings.Get("Recopath");
                string application = ConfigurationSettings.AppSettings.Get("Recoapplication");
                // A non-empty Recopath starts the Recoapplication program in that folder; an empty
                // one starts CBRecoService instead. A missing key makes path null, and the
                // exception is reported by the catch.
                if (path.Length > 0) {
                    Report("Starting " + application + "...");
                    ProcessStartInfo procStartInfo = new ProcessStartInfo(application);
                    procStartInfo.WorkingDirectory = path;
                    Process.Start(procStartInfo);
                }
                else {
                    Report("Starting CBRecoService on " + m_strMachineName);
                    m_CBRecoServiceController.Start();
                }
            }
            catch (Exception ex) {
                Report("Could not start additional services. " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
        }

        private void StopAdditionalServices() {
            // Milliseconds to wait for each killed process to exit.
            int timeout = 10000;
            try {
                string reco = ConfigurationSettings.AppSettings.Get("Recoprocess");
                // A non-empty Recoprocess names processes to kill; an empty one stops
                // CBRecoService instead.
                if (reco.Length > 0) {
                    Process[] procs = Process.GetProcessesByName(reco);
                    foreach (Process proc in procs) {
                        Report("Stopping " + proc.ProcessName + "...");
                        // Kill only requests termination; WaitForExit then waits up to ten seconds
                        // for each process.
                        proc.Kill();
                        if (!proc.WaitForExit(timeout)) {
                            Report("Couldn't stop " + proc.ProcessName + " Please use the task manager to terminate this process manually");
                        }
                        else {
                            Report(proc.ProcessName + " stopped.");
                        }
                    }
                }
                else {
                    Report("Stopping CBRecoService...");
                    m_CBRecoServiceController.Stop();
                }
            }
            catch (Exception ex) {
                Report("Could not stop additional services. " + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }
        }

        /// <summary>
        /// Also raised when code changes CheckState; setting the state it already has raises
        /// nothing, so ConnectCallback's Checked does not reconnect.
        /// </summary>
        private void checkBoxLog_CheckedChanged(object sender, EventArgs e) {
            if (checkBoxLog.CheckState == CheckState.Checked)
                ConnectLogServer();
            else
                DisconnectLogServer();
        }

        private void ConnectLogServer() {
            Report("Connecting Evvovik Control Server...");
            try {
                // A host that does not resolve or has no addresses throws here and is reported;
                // the connect itself uses the host name, not this address.
                IPHostEntry hostInfo = Dns.GetHostEntry(m_strLogIPAddr);
                IPAddress address = hostInfo.AddressList[0];
                Socket newClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The new socket travels as the async state; ConnectCallback stores it in m_Client
                // only once the callback runs.
                newClient.BeginConnect(m_strLogIPAddr, m_nLogIPPort, new AsyncCallback(ConnectCallback), newClient);
            }
            catch (Exception ex) {
                Report(ex, "Could not connect Evvovik Control Server at " + m_strLogIPAddr + ":" + m_nLogIPPort);
            }
        }

        private void DisconnectLogServer() {
            try {
                // Before any connect m_Client is null; that exception and any close error are
                // swallowed.
                m_Client.Close();
            }
            catch {
                // intentionally eaten exception
            }

            Report("Evvovik Control Server disconnected.");
            // When called from CheckedChanged the box is already unchecked, so this raises no
            // further event.
            checkBoxLog.CheckState = CheckState.Unchecked;
            m_IsConnected = false;
        }

        public delegate void UpdateUICallback(CheckState stateLog);
        /// <summary>
        /// The checkbox and m_IsConnected move together; Checked raises CheckedChanged when it
        /// changes, which connects the log socket.
        /// </summary>
        private void UpdateLogCheckmark(CheckState newState) {
            if (checkBoxLog.InvokeRequired) {
                UpdateUICallback d = new UpdateUICallback(UpdateLogCheckmark);
                Invoke(d, new object[] { newState });
                return;
            }

            checkBoxLog.CheckState = newState;

            if (newState == CheckState.Checked)
                m_IsConnected = true;
            else
                m_IsConnected = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread; the state argument is this form, passed in InitializeSCM.
        /// </summary>
        private void OnRefreshTimedEvent(object state) {
            MainForm form = (MainForm)state;
            // Pausing the timer keeps a slow Refresh from overlapping with the next tick.
            form.m_RefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try {
                form.m_NGServiceController.Refresh();

                form.UpdateControls();

                // Reports only transitions, e.g. last ContinuePending and now Running checks the
                // log box and reports once; later Running ticks report nothing.
                if ((form.m_NGServiceController.Status == ServiceControllerStatus.Running) && (form.m_LastServiceStatus != ServiceControllerStatus.Running)) {
                    form.UpdateLogCheckmark(CheckState.Checked);
                    form.Report("Evvovik Control Server service status: " + m_NGServiceController.Status);
                }

                if ((form.m_NGServiceController.Status == ServiceControllerStatus.Stopped) && (form.m_LastServiceStatus != ServiceControllerStatus.Stopped)) {
                    form.Report("Evvovik Control Server service status: " + m_NGServiceController.Status);
                }

                form.m_LastServiceStatus = form.m_NGServiceController.Status;
            }
            catch (Exception ex) {
                // The service or its machine is not reachable now; the next tick tries again.
                form.Report(ex.Message);
            }

            // Restarts the one-second schedule after the tick, whether or not it failed.
            form.m_RefreshTimer.Change(1000, 1000);
        }

        /// <summary>
        /// Runs on an I/O thread once the connect attempt finishes; EndConnect throws
        /// SocketException when the connection is refused.
        /// </summary>
        private void ConnectCallback(IAsyncResult iar) {
            m_Client = (Socket)iar.AsyncState;

            try {
                m_Client.EndConnect(iar);

                // Starts the receive loop that ReceiveDataCallback keeps going.
                m_Client.BeginReceive(data, 0, size, SocketFlags.None,
                new AsyncCallback(ReceiveDataCallback), m_Client);

                UpdateLogCheckmark(CheckState.Checked);
            }
            catch (SocketException) {
                Report("Could not connect Evvovik Control Server !");
                UpdateLogCheckmark(CheckState.Unchecked);
            }
        }

        private void ReceiveDataCallback(IAsyncResult iar) {
            try {
                Socket clientSocket = (Socket)iar.AsyncState;
                if (!clientSocket.Connected) {
                    clientSocket.Close();
                    return;
                }

                // Blocks no further since the receive has already completed; returns the byte
                // count placed in data.
                int recv = clientSocket.EndReceive(iar);
                // Zero bytes: the control server closed the connection.
                if (recv == 0) {
                    clientSocket.Close();
                    Report("Evvovik Control Server Socket has been closed");
                    UpdateLogCheckmark(CheckState.Unchecked);
                    return;
                }
                // Each byte maps to one character, e.g. 300 bytes give a 300-character string,
                // reported as one block.
                string receivedData = Encoding.ASCII.GetString(data, 0, recv);

                if (receivedData.Length > 0)
                    Report(receivedData);

                // Arms the next receive on the same buffer; the loop ends on zero bytes, a closed
                // socket or an exception.
                clientSocket.BeginReceive(data, 0, size, SocketFlags.None,
                    new AsyncCallback(ReceiveDataCallback), clientSocket);
            }
            catch (ObjectDisposedException) {
                // Closing the socket in DisconnectLogServer completes the pending receive with
                // ObjectDisposedException, which lands here.
                Report("Evvovik Control Server Socket has been closed");
                UpdateLogCheckmark(CheckState.Unchecked);

            }
            catch (SocketException ex) {
                Report(ex.Message);
                UpdateLogCheckmark(CheckState.Unchecked);
            }
        }

    }
}
