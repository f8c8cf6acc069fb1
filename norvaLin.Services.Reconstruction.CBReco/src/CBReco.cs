using System;
using System.Net.Sockets;
using norvaLin.Services.Reconstruction.CBReco;
using System.Xml;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Globalization;

namespace norvaLin.Services.Reconstruction.CBReco
{
    /// <summary>
    /// Class which provides the connection to the CBReco Server
    /// </summary>
    public class CBReco:ICBReco
    {
        // number of bytes of the message length leader
        private const int NUM_MSG_LEN_SEND_BYTES = 8;

        // current lock.
        private readonly object m_ListenLock = new object();

        // connection information
        private TcpClient m_Client;
        private NetworkStream m_NetStream;

        // default timeout in seconds
        private int m_ServerTimeoutSpan;

        /// <summary>
        /// Parameterless Constructor
        /// </summary>
        public CBReco()
        {
            m_ServerTimeoutSpan = 20;
        }

        /// <summary>
        /// Used to connect to a specified host and port using the .NET class <see cref="System.Net.Sockets.TcpClient"/>
        /// This method is blocking until we are sure, the server is listening and we can
        /// access the TCPClient's NetworkStream!
        /// </summary>
        /// <param name="host">Host name/IP</param>
        /// <param name="port">Port</param>
        public void Connect(string host, int port)
        {
            // Connect shares the lock with Listen so a reconnect cannot replace the client while a
            // command is in flight.
            lock (m_ListenLock)
            {
                try
                {
                    // A reconnect closes the earlier connection first.
                    ResetTCPClient();
                    m_Client = new TcpClient(host, port);
                    // These one-second socket timeouts bound single blocking reads and writes; the
                    // overall reply wait is governed separately by ServerTimeout.
                    m_Client.ReceiveTimeout = 1000;
                    m_Client.NoDelay = true;
                    m_Client.SendBufferSize = 32000;
                    m_Client.ReceiveBufferSize = 32000;
                    m_NetStream = m_Client.GetStream();
                    m_NetStream.ReadTimeout = 1000;
                    m_NetStream.WriteTimeout = 1000;
                }
                catch (Exception exc)
                {
                    string exceptionMessage = exc.Message;
                    if (exc.InnerException != null)
                    {
                        exceptionMessage += Environment.NewLine;
                        exceptionMessage += exc.InnerException.Message;
                    }
                    // Clears any half-created client so a failed Connect leaves the object in the
                    // same disconnected state as before.
                    ResetTCPClient();
                    throw new CBRecoException(exceptionMessage, exc);
                }
            }
        }

        /// <summary>
        /// Reset after error.
        /// </summary>
        private void ResetTCPClient()
        {
            if (m_NetStream != null)
                m_NetStream.Dispose();
            m_NetStream = null;
            if (m_Client != null)
                m_Client.Close();
            m_Client = null;
        }

        /// <summary>
        /// Break down connection using the CBReco protocol
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // The disconnect command is sent and its reply awaited before the socket is
                // closed.
                Listen("Disconnect", null);
                // delay
                Thread.Sleep(100);
                lock (m_ListenLock)
                {
                    ResetTCPClient();
                }
            }
            catch (Exception exc)
            {
                string exceptionMessage = exc.Message;
                if (exc.InnerException != null)
                {
                    exceptionMessage += Environment.NewLine;
                    exceptionMessage += exc.InnerException.Message;
                }
                throw new CBRecoException(exceptionMessage, exc);
            }
        }


        /// <summary>
        /// Used to receive a given number of data from the server.
        /// </summary>
        /// <param name="size">Number of bytes.</param>
        /// <returns>Received data as an byte array.</returns>
        [HandleProcessCorruptedStateExceptions]
        private byte[] ReceiveData(Int32 size)
        {
            // A size of zero returns an empty array without touching the stream.
            var data = new Byte[size];
            DateTime startTime = System.DateTime.Now;
            Int32 readSize = 0;
            try
            {
                while (readSize < size)
                {
                    // Polling DataAvailable instead of blocking on Read lets the loop enforce
                    // m_ServerTimeoutSpan in whole seconds, independent of the 1000 ms stream
                    // ReadTimeout.
                    if (!m_NetStream.DataAvailable)
                    {
                        Thread.Sleep(100);
                        // The timeout counts from the start of this call, not from the last byte
                        // received, so a slow but steady reply longer than the span still fails.
                        if ((DateTime.Now - startTime).TotalSeconds > m_ServerTimeoutSpan)
                        {
                            throw new CBRecoException("Server TimeOut. Cannot get data.");
                        }
                    }
                    else
                    {
                        // Read may return fewer bytes than requested, so the offset advances by
                        // the actual count until the buffer is full.
                        var readed = m_NetStream.Read(data, readSize, size - readSize);
                        readSize += readed;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout, closes the connection, so later calls fail at
                // the null stream check until Connect is called again.
                ResetTCPClient();
                throw ex;
            }

            return data;
        }


        /// <summary>
        /// Used to start listening of the current CBReco-Server instance.
        /// </summary>
        /// <param name="command">Command we are sending.</param>
        /// <returns>Response from the CBReco server.</returns>
        [HandleProcessCorruptedStateExceptions]
        private CBRecoCommand Listen(CBRecoCommand command)
        {
            // in the first place lock to the current command until get the response from the current server
            // else we will get a iteration problem
            lock (m_ListenLock)
            {
                // check if we are connected
                if (m_NetStream == null)
                {
                    ResetTCPClient();
                    throw new CBRecoException("Broken NetStream connection");
                }

                String sendMessage = command.GetXmlString();
                UnicodeEncoding encoding = new UnicodeEncoding();

                // UnicodeEncoding is UTF-16 little-endian, so every character is two bytes and the
                // length counts bytes, not characters; the reply is decoded with the same
                // encoding.
                Byte[] sendByteData = encoding.GetBytes(sendMessage);

                // The leader is the UTF-16 payload byte count as exactly NUM_MSG_LEN_SEND_BYTES
                // ASCII digits, zero-padded, e.g. 1234 bytes becomes "00001234"; a payload of 10^8
                // bytes or more would need more digits than the leader holds.
                String sendByteLenString = "D" + NUM_MSG_LEN_SEND_BYTES.ToString();
                String sendMessageLen = sendByteData.Length.ToString(sendByteLenString);
                Byte[] sendMessageLeader = System.Text.Encoding.ASCII.GetBytes(sendMessageLen);

                Byte[] dataToSend = new Byte[sendMessageLeader.Length + sendByteData.Length];
                System.Array.Copy(sendMessageLeader, dataToSend, sendMessageLeader.Length);
                System.Array.Copy(sendByteData, 0, dataToSend, sendMessageLeader.Length, sendByteData.Length);

                try
                {
                    m_NetStream.Write(dataToSend, 0, dataToSend.Length);
                }
                catch (Exception exc)
                {
                    // reset the tcp client
                    ResetTCPClient();
                    throw new CBRecoException("Cannot write data to stream", exc);
                }


                // Wait to Receive data from tcp client
                byte[] lengthByte = ReceiveData(NUM_MSG_LEN_SEND_BYTES);
                String lengthString = System.Text.Encoding.ASCII.GetString(lengthByte);
                Int32 length;
                // NumberStyles.None accepts only digits, so a leader with a sign, spaces or other
                // characters is rejected and the connection is dropped rather than read with a
                // wrong length.
                if (!Int32.TryParse(lengthString, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0)
                {
                    ResetTCPClient();
                    throw new CBRecoException("Invalid message length received from server.");
                }

                // read all data up to the end fo the message
                Byte[] receivedByteData = ReceiveData(length);

                // discard any remaining data
                while (m_NetStream.DataAvailable)
                {
                    m_NetStream.ReadByte();
                }

                // we are listening for the response
                string receivedMessage = encoding.GetString(receivedByteData, 0, length);

                // convert the received string in a response
                var response = CBRecoCommand.FromXml(receivedMessage);
                return response;
            }
        }


        /// <summary>
        /// Convenience method for command creation.
        /// </summary>
        /// <param name="commandName">Name of the command.</param>
        /// <param name="commandParameters">Command parameters as Xml.</param>
        /// <returns>Response from the receiving instance.</returns>
        private CBRecoCommand Listen(String commandName, string commandParameters)
        {
            var command = new CBRecoCommand();
            command.Name = commandName;
            // A null parameter leaves Parameters at whatever CBRecoCommand sets by default.
            if (commandParameters != null)
                command.Parameters = commandParameters;
            return Listen(command);
        }

        /// <summary>
        /// Initialize method for use in scripts.
        /// </summary>
        /// <param name="parameters">camera name</param>
        /// <returns>the response message</returns>
        public String Initialize(String parameters)
        {
            return Listen("Initialize", parameters).Status;
        }

        /// <summary>
        /// Start the current Service inside CBReco
        /// </summary>
        /// <returns>The response from the server</returns>
        public String Start()
        {
            return Listen("Start", null).Status;
        }

        /// <summary>
        /// Send the next Image to CBReco
        /// </summary>
        /// <param name="image">path of the image</param>
        /// <returns>The response from the server</returns>
        public String NextImage(String image)
        {
            return Listen("NextImage", image).Status;
        }

        /// <summary>
        /// Release the current Service inside CBReco
        /// </summary>
        /// <returns>The response from the server</returns>
        public String Release()
        {
            return Listen("Release", null).Status;
        }
        
       /// <summary>
       /// Send stop command to the current CBReco specifity
       /// </summary>
       /// <returns>The response message from the server</returns>
        public String Stop()
        {
            return Listen("Stop", null).Status;
        }

        /// <summary>
        /// Sends a generic command to the CBReco server using the command name and a parameter.
        /// </summary>
        /// <param name="parameters">The parameter which is sent with the command.</param>
        /// <returns>The status of the response of the CBReco server.</returns>
        public String Command(String parameters)
        {
            return Listen("Command", parameters).Status;
        }


        /// <summary>
        /// Get the current status of the server
        /// </summary>
        /// <returns>The current status</returns>
        public String Status
        {
            get
            {
                return Listen("get_Status", null).Status;
            }
        }

        /// <summary>
        /// Get the server status information
        /// </summary>
        /// <returns>As a <see cref="System.String"/> containing the information.</returns>
        public String Information
        {
            get
            {
                // Information returns the reply's Parameters, unlike the other calls, which return
                // its Status.
                return Listen("Information", null).Parameters;
            }
        }

        /// <summary>
        /// Timespan before we raise a timeout
        /// </summary>
        public int ServerTimeout
        {
            get
            {
                return m_ServerTimeoutSpan;
            }
            set
            {
                // The value is in seconds and is read on each ReceiveData call, so a change
                // applies to the next wait.
                m_ServerTimeoutSpan = value;
            }
        }
    }
}
