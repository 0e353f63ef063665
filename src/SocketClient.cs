using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MClient
{
    /// <summary>
    /// Client side of a newline-delimited text protocol over TCP. Received bytes are buffered until
    /// a '\n' arrives, and each complete line is raised through MessageReceived.
    /// </summary>
    public class SocketClient : IConnection
    {
        private delegate void OnRawTextReceived();
        /// <summary>
        /// State passed to BeginReceive, so the callback knows which socket and buffer the bytes
        /// arrived in.
        /// </summary>
        public class SocketPacket
        {
            public System.Net.Sockets.Socket thisSocket;
            public byte[] dataBuffer = new byte[1024];
        }

        //The public events that are exposed to a client.
        public event ConnectionEvents.OnMessageReceived MessageReceived;
        public event ConnectionEvents.OnStatusChanged StatusChanged;
        private event OnRawTextReceived RawTextReceived;
        //Represents the client calls Connect() function
        IAsyncResult m_result;
        public AsyncCallback m_pfnCallBack;
        public Socket m_clientSocket;

        //The following objects are used for the data transfer between server and client
        private byte[] m_dataBuffer = new byte[10];

        ManualResetEvent m_waitForCloseAction = new ManualResetEvent(false);

        string remoteIP;
        string remotePort;
        bool persistentConnection;

        /// <summary>
        /// Lines end with '\n'. A trailing '\r' from "\r\n" senders is trimmed off each line before
        /// it is raised.
        /// </summary>
        string TEXTLINE_SPLITER = "\n";

        public SocketClient()
        {
            remoteIP = "127.0.0.1";
            remotePort = "80";
            persistentConnection = false;
        }
        public SocketClient(string remoteIP, string remotePort, bool persistent)
        {
            this.remoteIP = remoteIP;
            this.remotePort = remotePort;
            this.persistentConnection = persistent;
        }

        /// <summary>
        /// Holds the text received so far that does not yet end with a terminator. It is appended
        /// to and drained from the receive callback.
        /// </summary>
        StringBuilder sbReceivedBuffer = new StringBuilder();

        /// <summary>
        /// Raises one MessageReceived per terminator in the buffer. Any text after the last
        /// terminator stays buffered until more data arrives.
        /// </summary>
        void SocketClient_RawTextReceived()
        {
            try
            {
                int iIndexOfSplitter = sbReceivedBuffer.ToString().IndexOf(TEXTLINE_SPLITER);
                while (iIndexOfSplitter >= 0)
                {
                    //extract one line
                    if (iIndexOfSplitter > 0)
                    {
                        string sMsgLine = sbReceivedBuffer.ToString(0, iIndexOfSplitter);
                        string strMessage = sMsgLine.Trim('\r', '\n', '\0');

                        // Fire an event that a line has been read.
                        if (MessageReceived != null)
                            MessageReceived(strMessage);

                        // Only the text before the '\n' is removed, so the terminator becomes
                        // index 0 on the next pass. For "ab\ncd", "ab" is raised, the buffer
                        // becomes "\ncd", and then "cd" remains.
                        //remvoe this string from buffer.
                        sbReceivedBuffer.Remove(0, iIndexOfSplitter);
                    }
                    else
                    {
                        sbReceivedBuffer.Remove(0, 1);
                    }

                    //continue,find next terminator.
                    iIndexOfSplitter = sbReceivedBuffer.ToString().IndexOf(TEXTLINE_SPLITER);
                    //handle bug : some rubbish in buffer always,and cannot find terminator,we must clear it
                    if (iIndexOfSplitter < 0)
                    {
                        // Removing every NUL here keeps stray ones from piling up in the
                        // unterminated tail.
                        sbReceivedBuffer.Replace("\0", string.Empty);
                    }
                }
            }
            catch
            (Exception ex)
            {
                // Any parse or handler failure goes through the reconnect or close policy.
                HandleException(ex);
            }
        }

        /// <summary>
        /// Raises Disconnected even when no socket was open.
        /// </summary>
        public void Close()
        {
            if ( m_clientSocket != null ) 
            { 
                m_clientSocket.Close(); 
                m_clientSocket = null; 
            } 

            if ( Disconnected != null) 
                Disconnected( );
        }

        /// <summary>
        /// Connect to the configured host and port
        /// </summary>
        public bool Connect()
        {
            // Both values are required; without them no socket is created.
            if ( string.IsNullOrEmpty( remoteIP  ) || string.IsNullOrEmpty( remotePort ))
            {
                if (StatusChanged != null)
                    StatusChanged( "IP Address and Port Number are required to connect to the Server\n" );
                return false;
            }
            try { 
                if (StatusChanged != null)
                    StatusChanged("IP Address and Port Number are valid\n");

                // create the socket instance
                m_clientSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );

                // cet the remote IP address
                IPAddress ip = IPAddress.Parse(remoteIP);
                int iPortNo = System.Convert.ToInt32(remotePort);
                // create the end point 
                IPEndPoint ipEnd = new IPEndPoint(ip,iPortNo);
                // connect to the remote host
                if (StatusChanged != null)
                    StatusChanged("Begin Connect\n");

                // Blocking connect. Receiving only starts after it succeeds.
                m_clientSocket.Connect(ipEnd);
                if (m_clientSocket.Connected)
                {

                    // Fire an event that client is connected to server
                    if (Connected != null) Connected();
                    // wait for data asynchronously 
                    if (StatusChanged != null)
                        StatusChanged("Wait For Data\n");

                    WaitForData();
                }
                // Returns true even if Connected is false after the call. In that case no receive
                // is started.
                return true;

            }
            catch(SocketException se)
            {

                string str = "\nConnection failed, is the server running?\n" + se.Message;
                if (StatusChanged != null)
                    StatusChanged( str );

                // With a persistent connection, this sleeps and queues Connect again on a pool
                // thread, which can land back here. Failed attempts do not nest.
                HandleException(se);
                return false;
            }

        }

        public void send( string richTextTxMessage ) 
        {
            try
            {
                // Non-ASCII characters are encoded as '?'. A platform newline is appended, and the
                // receive side splits on its trailing '\n'.
                byte [] byData = System.Text.Encoding.ASCII.GetBytes(richTextTxMessage + Environment.NewLine );
                if (m_clientSocket != null)
                {
                    m_clientSocket.Send(byData);
                }
            }
            catch(SocketException se)
            {
                if (StatusChanged != null)
                    StatusChanged( se.Message );
                HandleException(se);

            }
        }

        /// <summary>
        /// Posts one asynchronous receive of up to 1024 bytes. OnDataReceived posts the next one,
        /// so at most one receive is pending at a time.
        /// </summary>
        public void WaitForData()
        {
            try
            {
                if  ( m_pfnCallBack == null ) 
                { 
                    m_pfnCallBack = new AsyncCallback (OnDataReceived); 
                } 
                SocketPacket theSocPkt = new SocketPacket ();
                theSocPkt.thisSocket = m_clientSocket;

                // now start to listen for any data...
                if (m_clientSocket != null)
                {
                    m_result = m_clientSocket.BeginReceive(theSocPkt.dataBuffer,
                                                           0, theSocPkt.dataBuffer.Length,
                                                            SocketFlags.None,
                                                            m_pfnCallBack,
                                                            theSocPkt);
                }

            }
            catch(SocketException se)
            {
                if (StatusChanged != null)
                    StatusChanged( se.Message );
                HandleException(se);

            }

        }
        void AppendDataReceived(string sData)
        {
            sbReceivedBuffer.Append(sData);
            SocketClient_RawTextReceived();
        }

        public void OnDataReceived( IAsyncResult asyn )
        {
            try
            {
                SocketPacket theSockId = (SocketPacket)asyn.AsyncState ;
                // A zero return means the peer closed the connection; it takes the same failure
                // policy as a reset, and no further receive is posted.
                int iRx  = theSockId.thisSocket.EndReceive (asyn);
                if (iRx == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                // Only the charLen chars decoded make up the string.
                char[] chars = new char[iRx +  1];
                System.Text.Decoder d = System.Text.Encoding.ASCII.GetDecoder();
                int charLen = d.GetChars(theSockId.dataBuffer, 0, iRx, chars, 0);
                System.String szData = new System.String(chars, 0, charLen);
                if (StatusChanged != null)
                    StatusChanged("RAW.:[" + szData + "]" );
                AppendDataReceived(szData);

                // Re-arms the receive only after the lines in this chunk have been raised, so
                // handlers run on the callback thread one chunk at a time.
                WaitForData();

            }
            catch ( ObjectDisposedException )
            {
                // The client closed the socket itself, which is not a failure.
                if (StatusChanged != null)
                    StatusChanged("\nOnDataReceived: Socket has been closed\n");
            }
            catch(SocketException se)
            {
                if (StatusChanged != null)
                    StatusChanged( se.Message );

                // An aborted receive means the client closed the socket itself, which is not a
                // failure either.
                if (se.SocketErrorCode != SocketError.OperationAborted)
                    HandleException(se);
            }
        }

        private string GetIP()
        {
            string strHostName = Dns.GetHostName();
            IPAddress [] addr = Dns.GetHostAddresses(strHostName);
            foreach(IPAddress item in addr)
            {
                // Returns the first address reported for the host, or "" when there are none.
                return item.ToString();
            }
            return "";
        }


        public void Reconnect( )
        {
            this.Close( );
            this.Connect( );
        }

        /// <summary>
        /// Failure policy: a persistent client waits 1 s, then closes and reconnects on a pool
        /// thread, unless the client closed itself meanwhile; otherwise it just closes.
        /// </summary>
        public void HandleException(Exception e)
        {
            if(persistentConnection)
            {
                Thread.Sleep( 1000 ) ;
                if (m_clientSocket != null)
                    ThreadPool.QueueUserWorkItem(o => this.Reconnect( ));
            }
            else
            {
                this.Close(  );

            }
        }

        public void ConnectAndWait()
        {
            if (Connect())
            {
                // Ties up a pool thread until Disconnect signals the event. The receive loop
                // itself does not depend on this thread.
                ThreadPool.QueueUserWorkItem(o => m_waitForCloseAction.WaitOne());
            }
        }

        public void Disconnect()
        {
            // Releases the thread parked by ConnectAndWait before closing the socket.
            m_waitForCloseAction.Set();
            Close();
        }

        public event ConnectionEvents.OnConnected Connected;
        public event ConnectionEvents.OnDisconnected Disconnected;


        public bool isConnected()
        {
            if(m_clientSocket != null && m_clientSocket.Connected)
                return true;
            else
                return false;
        }
    }
}
