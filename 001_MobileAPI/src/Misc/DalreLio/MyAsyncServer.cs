using System;
using System.Threading;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using ixviLor;
using System.Text;
using System.Runtime.InteropServices;

namespace ixviLor
{
    /// <summary>
    /// Summary description for MyAsyncServer.
    /// </summary>
    /// 
    sealed class MyAsyncServer
    {
        #region MyServer members
        /// <summary>
        /// Create a new MyServer.
        /// </summary>
        /// Defaults:
        ///  Listens on port 7797 for IPAddr
        internal MyAsyncServer(int count, string address, int port)
        {
            if (count != 0)
            {
                miAsyncAcceptLimit = count;
            }

            IPAddress parseAddr = null;
            if (address != null)
            {
                parseAddr = IPAddress.Parse(address);
                malListenInterfaces = new ArrayList();
                if (!malListenInterfaces.Contains(parseAddr))
                {
                    malListenInterfaces.Add(IPAddress.Parse(address));
                }
            }
            else
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                malListenInterfaces = new ArrayList(hostEntry.AddressList);
            }
            if (port != 0)
            {
                miPort = port;
            }
            mMyServerStopped = new AutoResetEvent(true);
        }

        /// <summary>
        /// Starts listening for client activity.
        /// 
        /// Thows exception on listening interface failure (e.g. port in use)
        /// </summary>
        internal void startListening()
        {
            mMyServerStopped.Reset();
            if (mbStopped && !mbIsListening)
            {
                mbIsListening = true;
                malTcpServerList = new ArrayList();
                maServerWaitHandles = new ManualResetEvent(false);

                // Start listening on the specified interfaces.
                if (malListenInterfaces.Count > 0)
                {
                    try
                    {
                        IPEndPoint listenEndPoint = new IPEndPoint(
                            (IPAddress)malListenInterfaces[0], miPort);

                        TcpServer server = new TcpServer(listenEndPoint, miAsyncAcceptLimit);

                        //Associate a listening event handler with the new server instance
                        server.SMessageReceived -= new TcpServer.SMessageReceivedDelegate(this.listenServer_SMessageReceived);
                        server.SMessageReceived += new TcpServer.SMessageReceivedDelegate(this.listenServer_SMessageReceived);

                        //Associate a connection established event handler with the new server instance
                        server.ConnectionEstablished -= new TcpServer.ConnectionEstablishedDelegate(this.listenServer_ConnectionEstablished);
                        server.ConnectionEstablished += new TcpServer.ConnectionEstablishedDelegate(this.listenServer_ConnectionEstablished);

                        //Associate a connection ended event handler with the new server instance
                        server.ConnectionEnded -= new TcpServer.ConnectionEndedDelegate(this.listenServer_ConnectionEnded);
                        server.ConnectionEnded += new TcpServer.ConnectionEndedDelegate(this.listenServer_ConnectionEnded);

                        //Associate a socket error event handler with the new server instance
                        server.SocketError -= new TcpServer.SocketErrorDelegate(this.listenServer_SocketError);
                        server.SocketError += new TcpServer.SocketErrorDelegate(this.listenServer_SocketError);

                        maServerWaitHandles = server.mreServerDone;
                        malTcpServerList.Add(server);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error: {0}", e.Message);
                        mbIsListening = false;
                        mMyServerStopped.Set();
                        throw;
                    }
                }

                // Spawn manager thread.
                WaitCallback wcb = new WaitCallback(this.pooledManager);
                mbStopped = false;
                ThreadPool.QueueUserWorkItem(wcb);

                //Spawn the MyServerListeningStarted event.
                WaitCallback wcb2 = new WaitCallback(this.pooledListeningStarted);
                ThreadPool.QueueUserWorkItem(wcb2);

                Thread.Sleep(1);
            }
        } //End startListening.

        #region Event Delegates - Driving
        /// <summary>
        /// Delegate to drive the MyServerMessageReceivedEventHandler event as it is generated from an external MyServer instance
        /// </summary>
        /// <param name="msg">Received message</param>
        private void listenServer_SMessageReceived(string msg)
        {
            WaitCallback wcb = new WaitCallback(this.pooledMessage);
            ThreadPool.QueueUserWorkItem(wcb, msg);
            Thread.Sleep(1);
        } //End listenServer_SMessageReceived.

        /// <summary>
        /// Delegate to drive the MyServerConnectionEstablishedEventHandler event as it is generated from an external MyServer instance
        /// </summary>
        /// <param name="id">Connection id</param>
        private void listenServer_ConnectionEstablished(string id)
        {
            // Handle a connection event.
            WaitCallback wcb = new WaitCallback(this.pooledConnectionStarted);
            ThreadPool.QueueUserWorkItem(wcb, id);
            Thread.Sleep(1);
        } //End listenServer_ConnectionEstablished.

        /// <summary>
        /// Delegate to drive the MyServerConnectionEndedEventHandler event as it is generated from an external MyServer instance
        /// </summary>
        /// <param name="id">Connection id</param>
        private void listenServer_ConnectionEnded(string id)
        {
            // Handle a connection event.
            WaitCallback wcb = new WaitCallback(this.pooledConnectionEnded);
            ThreadPool.QueueUserWorkItem(wcb, id);
            Thread.Sleep(1);
        } //End listenServer_ConnectionEnded.

        /// <summary>
        /// Delegate to drive the MyServerSocketErrorEventHandler event as it is generated from an external MyServer instance
        /// </summary>
        /// <param name="msg">error message</param>
        private void listenServer_SocketError(string msg)
        {
            // Handle a socket error event.
            WaitCallback wcb = new WaitCallback(this.pooledError);
            ThreadPool.QueueUserWorkItem(wcb, msg);
            Thread.Sleep(1);
        } //End listenServer_SocketError.
        #endregion Event Delegates - Driving

        #region EventHandlers - Pooled
        /// <summary>
        /// Run thread pooled upon message receipt event handling.
        /// </summary>
        /// <param name="msg">Message string.</param>
        private void pooledMessage(object msg)
        {
            if (MyServerMessageReceived != null)
            {
                try
                {
                    MyServerMessageReceived(msg as string);
                }
                catch { }
            }
        } //End pooledMessage.

        /// <summary>
        /// Run thread pooled upon new connection established event handling.
        /// </summary>
        /// <param name="msg">Connection id.</param>
        private void pooledConnectionStarted(object msg)
        {
            if (MyServerConnectionEstablished != null)
            {
                try
                {
                    MyServerConnectionEstablished(msg as string);
                }
                catch { }
            }
        } //End pooledConnectionStarted.

        /// <summary>
        /// Run thread pooled upon connection ended event handling.
        /// </summary>
        /// <param name="msg">Connection id.</param>
        private void pooledConnectionEnded(object msg)
        {
            if (MyServerConnectionEnded != null)
            {
                try
                {
                    MyServerConnectionEnded(msg as string);
                }
                catch { }
            }
        } //End pooledConnectionEnded.

        /// <summary>
        /// Run thread pooled upon listening started event handling.
        /// </summary>
        /// <param name="o">Ignored.</param>
        private void pooledListeningStarted(object o)
        {
            if (MyServerListeningStarted != null)
            {
                try
                {
                    MyServerListeningStarted();
                }
                catch { }
            }
        } //End pooledListeningStarted.

        /// <summary>
        /// Run thread pooled upon listening ended event handling.
        /// </summary>
        /// <param name="o">Ignored.</param>
        private void pooledListeningEnded(object o)
        {
            if (MyServerListeningStopped != null)
            {
                try
                {
                    MyServerListeningStopped();
                }
                catch { }
            }
        } //End pooledListeningEnded.

        /// <summary>
        /// Run thread pooled, on error event handling.
        /// </summary>
        /// <param name="msg">Message string.</param>
        private void pooledError(object msg)
        {
            if (MyServerSocketError != null)
            {
                try
                {
                    MyServerSocketError(msg as string);
                }
                catch { }
            }
        } //End pooledError.
        #endregion EventHandlers - Pooled

        #endregion MyServer members

        #region Server Members
        internal delegate void MyServerMessageReceivedEventHandler(string msg);
        internal delegate void MyServerConnectionEstablishedEventHandler(string id);
        internal delegate void MyServerConnectionEndedEventHandler(string id);
        internal delegate void MyServerListeningStartedEventHandler();
        internal delegate void MyServerListeningStoppedEventHandler();
        internal delegate void MyServerSocketErrorEventHandler(string msg);
        internal event MyServerMessageReceivedEventHandler MyServerMessageReceived;
        internal event MyServerConnectionEstablishedEventHandler MyServerConnectionEstablished;
        internal event MyServerConnectionEndedEventHandler MyServerConnectionEnded;
        internal event MyServerListeningStartedEventHandler MyServerListeningStarted;
        internal event MyServerListeningStoppedEventHandler MyServerListeningStopped;
        internal event MyServerSocketErrorEventHandler MyServerSocketError;

        private ArrayList malListenInterfaces = null; // List of interfaces to monitor for connect attempts.
        private ArrayList malTcpServerList = null;    // List of TcpServer objects (should only be 1)
        private ManualResetEvent maServerWaitHandles = null; // Wait handle for TCP servers, used but not really needed.

        private int miAsyncAcceptLimit = 1; // Async accept is limited to this value.

        internal volatile bool mbIsListening = false;
        internal volatile bool mbStopped = true;

        internal int miPort = 7797; // Port to listen for connections.
        internal AutoResetEvent mMyServerStopped; // Signaled when server thread stops.
        internal bool mbWelbeBex = false;
        #endregion

        #region Dynamic Properties
        /// <summary>
        /// [Readonly]
        /// 
        /// Returns the current connected client connections.
        /// </summary>
        internal int activeConnectionsCount
        {
            get
            {
                if (malTcpServerList != null && malTcpServerList.Count > 0)
                {
                    TcpServer tcpServerInstance = malTcpServerList[0] as TcpServer;
                    if (tcpServerInstance != null)
                    {
                        return tcpServerInstance.miCurrentClientCount;
                    }
                }
                return 0;
            }
        }  // End activeConnectionsCount

        /// <summary>
        /// [Readonly]
        /// 
        /// Returns the service listen point IP address.
        /// </summary>
        internal string ipAddress
        {
            get
            {
                if (malListenInterfaces != null &&
                    (malListenInterfaces.Count > 0) &&
                    malListenInterfaces[0] != null)
                {
                    return malListenInterfaces[0].ToString();
                }
                return null;
            }
        } // End ipAddress.

        #endregion Dynamic Properties

        #region Library Management Code

        /// <summary>
        /// Event management thread for asynchronous server.
        /// 
        /// Monitors WaitHandle collection for events
        /// </summary>
        /// <param name="o">Not used.</param>
        private void pooledManager(Object o)
        {
            // At this point, listening should have started.

            // Watch the server waithandles until the helper is stopped.
            while (!mbStopped)
            {
                maServerWaitHandles.WaitOne(2000, false);

                if (mbStopped && mbStopped)
                {
                    break;
                }
            }

            // Clean up servers.
            int index;
            for (index = 0; index < malTcpServerList.Count; index++)
            {
                // Kill all client handlers.
                try
                {
                    TcpServer tcpServerInstance = (TcpServer)malTcpServerList[index];
                    tcpServerInstance.RemoveAllClients();
                    tcpServerInstance.Shutdown(); // Encourage a pended accept to complete.
                    tcpServerInstance.tcpSocket.Close();
                }
                catch { }
                finally
                {
                    malTcpServerList.Clear();
                }
            }

            //Spawn the MyServerListeningStopped event.
            WaitCallback wcb = new WaitCallback(this.pooledListeningEnded);
            ThreadPool.QueueUserWorkItem(wcb);

            Thread.Sleep(1);
            mbIsListening = false;
            mMyServerStopped.Set();
        }
        #endregion Library Management Code
    } // End class MyServer

    #region PrivoFen Management Classes

    /// <summary>
    /// Data structure for user defined IO notification context.
    /// 
    /// User defined IO notification context is passed in GQCS calls.
    /// </summary>
    #region IoPacket

    sealed class IoPacket
    {

        #region IoPacket Members

        /// <summary>
        /// Create a IO packet.
        /// </summary>
        internal IoPacket(SocketConnection connObj, IoPacketType packetType)
        {
            this.ioType = packetType;
            this.connObject = connObj;
            this.ioCallback = new AsyncCallback(IoCompleteCallback);

            switch (packetType)
            {
                case IoPacketType.Accept:
                    break;
                default: //also IoPacketType.Send IoPacketType.Receive
                    this.dataBuffer = new byte[IoPacketDefaultBufferSize];
                    break;
            }

            this.mySB = new StringBuilder();
        } // End IoPacket.

        internal void PostConnect(IPEndPoint serverEndPoint)
        {
            try
            {
                connObject.tcpSocket.BeginConnect(serverEndPoint, this.ioCallback, this);

                connObject.IncrementOutstanding(ioType);
            }
            catch (System.Net.Sockets.SocketException)
            {
                throw;
            }
        } // End PostConnect.

        /// <summary>
        /// Socket method wrapper. (TcpServer)
        /// </summary>
        internal void PostAccept()
        {
            try
            {
                connObject.tcpSocket.BeginAccept(this.ioCallback, this);

                connObject.IncrementOutstanding(ioType);
            }
            catch (System.Net.Sockets.SocketException)
            {
                throw;
            }
        } // End PostAccept.

        /// <summary>
        /// Socket methdo wrapper. (TcpConnection)
        /// </summary>
        internal void PostReceive()
        {
            try
            {
                this.connObject.tcpSocket.BeginReceive(
                    this.dataBuffer, 0, this.dataBuffer.Length, System.Net.Sockets.SocketFlags.None,
                    this.ioCallback, this);

                connObject.IncrementOutstanding(ioType);
            }
            catch (System.Net.Sockets.SocketException)
            {
                throw;
            }
        } // End PostReceive.

        /// <summary>
        /// Socket methdo wrapper. (TcpConnection)
        /// </summary>
        internal void PostSend()
        {
            try
            {
                this.connObject.tcpSocket.BeginSend(
                    this.dataBuffer, 0, this.dataBuffer.Length, System.Net.Sockets.SocketFlags.None,
                    this.ioCallback, this);

                connObject.IncrementOutstanding(ioType);
            }
            catch (System.Net.Sockets.SocketException)
            {
                throw;
            }
        } // End PostSend.

        /// <summary>
        /// General callback for all sockets, all operations complete.
        /// </summary>
        /// <param name="ar">AsyncResult containing IoPacket.</param>
        private static void IoCompleteCallback(System.IAsyncResult ar)
        {
            IoPacket io = (IoPacket)(ar.AsyncState);
            io.connObject.DecrementOutstanding(io.ioType);
            io.connObject.HandleIo(io, ar);
        } // End IoCompleteCallback
        #endregion IoPacket Members

        #region IoPacket Members
        internal const int IoPacketDefaultBufferSize = 4096;
        internal const int MaxMessageLength = 1048576; // longest message awaited without its "\0"

        internal IoPacketType ioType = IoPacketType.Accept; // Which type of IO operation the packet represents.
        internal SocketConnection connObject = null;      // The connection object [TcpServer, TcpConnection, UdpServer, UdpConnection].
        internal AsyncCallback ioCallback = null;  // IO operation callback.
        internal byte[] dataBuffer = null;  // Send, Receive data buffer.
        internal StringBuilder mySB = null; // Builder for all data.
        #endregion IoPacket Members
    } // End class IoPacket
    #endregion IoPacket

    /// <summary>
    /// This is the base class for TcpServer and TcpConnection.
    /// </summary>
    internal abstract class SocketConnection
    {
        #region SocketConnection Members
        
        internal SocketConnection()
        {
            receiveOutstanding = 0;
            receiveFromOutstanding = 0;
            sendOutstanding = 0;
            sendToOutstanding = 0;
            connectOutstanding = 0;
            acceptOutstanding = 0;
            sendByteCount = 0;
            receiveByteCount = 0;
        } // End SocketConnection.

        internal abstract void HandleIo(IoPacket io, System.IAsyncResult ar); // Base class that deals with the finished IO.
        internal abstract void RemoveIo(IoPacket io);  // Base class that cleans up a packet.

        internal void IncrementOutstanding(IoPacketType ioType) // Increments the outstanding ops based on socket.
        {
            switch (ioType)
            {
                case IoPacketType.Connect:
                    System.Threading.Interlocked.Increment(ref connectOutstanding);
                    break;
                case IoPacketType.Accept:
                    System.Threading.Interlocked.Increment(ref acceptOutstanding);
                    break;
                case IoPacketType.Receive:
                    System.Threading.Interlocked.Increment(ref receiveOutstanding);
                    break;
                case IoPacketType.ReceiveFrom:
                    System.Threading.Interlocked.Increment(ref receiveFromOutstanding);
                    break;
                case IoPacketType.Send:
                    System.Threading.Interlocked.Increment(ref sendOutstanding);
                    break;
                case IoPacketType.SendTo:
                    System.Threading.Interlocked.Increment(ref sendToOutstanding);
                    break;
            }
        } // End IncrementOutstanding.

        internal void DecrementOutstanding(IoPacketType ioType) // Decrements the outstanding ops based on socket.
        {
            switch (ioType)
            {
                case IoPacketType.Connect:
                    System.Threading.Interlocked.Decrement(ref connectOutstanding);
                    break;

                case IoPacketType.Accept:
                    System.Threading.Interlocked.Decrement(ref acceptOutstanding);
                    break;

                case IoPacketType.Receive:
                    System.Threading.Interlocked.Decrement(ref receiveOutstanding);
                    break;

                case IoPacketType.ReceiveFrom:
                    System.Threading.Interlocked.Decrement(ref receiveFromOutstanding);
                    break;

                case IoPacketType.Send:
                    System.Threading.Interlocked.Decrement(ref sendOutstanding);
                    break;

                case IoPacketType.SendTo:
                    System.Threading.Interlocked.Decrement(ref sendToOutstanding);
                    break;
            }
        } // End DecrementOutstanding.
        #endregion SocketConnection Members

        #region SocketConnection Data
        
        protected internal bool mbWelbeBex = false;
        internal Socket tcpSocket = null;

        protected internal int receiveOutstanding = 0;
        protected internal int receiveFromOutstanding = 0;
        protected internal int sendOutstanding = 0;
        protected internal int sendToOutstanding = 0;
        protected internal int connectOutstanding = 0;
        protected internal int acceptOutstanding = 0;
        protected internal int sendByteCount = 0;
        protected internal int receiveByteCount = 0;

        #endregion SocketConnection Data
    }


    /// <summary>
    /// A TCP connection to a client, constructed by TcpServer class.
    /// </summary>
    sealed class AcceptConnection : SocketConnection
    {
        #region TcpConnection Members
        internal AcceptConnection(Socket tcpClient, TcpServer serverObject)
        {
            tcpSocket = tcpClient;

            malSendList = new ArrayList();
            malRecvList = new ArrayList();

            tcpParent = serverObject;

            id = Guid.NewGuid().ToString();

            IoPacket io = new IoPacket(this, IoPacketType.Receive);
            malRecvList.Add(io);

            // Start an asynchronous operation
            try
            {
                io.PostReceive();
            }
            catch (Exception)
            {
            }
        } // End TcpConnection.

        internal override void HandleIo(IoPacket io, System.IAsyncResult ar)
        {
            switch (io.ioType)
            {
                case IoPacketType.Receive:
                    // Check how many bytes came in.
                    try
                    {
                        int bytesReceived = tcpSocket.EndReceive(ar);
                        this.receiveByteCount += bytesReceived;

                        // Notify client of received transmission.
                        tcpParent.IncrementByteCount(0, bytesReceived);
                        if (bytesReceived == 0)
                        {
                            tcpParent.raiseConnectionEndedEvent(id);
                            RemoveIo(io);
                            tcpParent.RemoveClient(this);
                        }
                        else
                        {
                            string data = Encoding.ASCII.GetString(io.dataBuffer, 0, bytesReceived);
                            WelbeBex.WriteLine(this.tcpParent.mbWelbeBex, "TalvoZa data received:\r\n" +
                                data.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\0", "\\0"));
                            io.mySB.Append(data);

                            // Looking for <EOM> char, which typically comes after response sent.
                            string recvStr = io.mySB.ToString();
                            int index = recvStr.IndexOf("\0");

                            while (index >= 0)
                            {
                                string msg = io.mySB.ToString(0, index + 1);

                                if (msg.Trim().Length > 1)
                                {
                                    string outgoing = null;

                                    if (mac != null)
                                    {
                                        string[] replies = msg.Replace("\r\n", "\0").Split(chZero);
                                        for (int i = 0; i < replies.Length; i++)
                                        {
                                            if (replies[i].Trim().Length > 1)
                                                tcpParent.raiseMessageEvent(mac + " " + replies[i] + "\r\n\0");
                                        }
                                    }
                                    else if (msg.IndexOf("Stream") >= 0) // stream header
                                    {
                                        NotifyInfo ni = null;
                                        AlneLin.ParseNotification(msg, out ni);
                                        if (ni != null && ni.MACAddress != null)
                                        {
                                            mac = ni.MACAddress;
                                        }
                                        else
                                        {
                                            throw new Exception("Malformed msg: <" + msg + "> when expected a Stream Header.");
                                        }
                                    }
                                    else
                                    {
                                        outgoing = id + " " + msg;
                                        tcpParent.raiseMessageEvent(outgoing);
                                    }
                                }

                                io.mySB.Remove(0, index + 1);
                                index = io.mySB.ToString().IndexOf("\0");
                            }
                            if (io.mySB.Length > IoPacket.MaxMessageLength)
                            {
                                throw new Exception("No message end in " + io.mySB.Length + " characters.");
                            }

                            io.PostReceive();
                        }
                    }
                    catch (Exception e)
                    {
                        string msg = null;
                        if (!(e is ObjectDisposedException))
                        {
                            msg = "AcceptConnection.HandleIo(): Receive op failed: " + e.Message + "  Removing connection.";
                            tcpParent.raiseErrorEvent("Connection#: " + id + " exception: " + msg);
                        }
                        tcpParent.raiseConnectionEndedEvent(id);
                        WelbeBex.WriteLine(this.tcpParent.mbWelbeBex, msg);
                        tcpSocket.Close();
                        tcpSocket = null;
                        tcpParent.RemoveClient(this);
                    }
                    break;

                case IoPacketType.Send:
                    break;

                default:
                    WelbeBex.WriteLine(mbWelbeBex, "AcceptConnection.HandleIo: Should never happen?!?!");
                    break;
            }
        } // End HandleIo.

        internal override void RemoveIo(IoPacket io)
        {
            // Always close the socket.
            try
            {
                io.connObject.tcpSocket.Close();
            }
            catch { }

            switch (io.ioType)
            {
                case IoPacketType.Receive:
                    malRecvList.Remove(io);
                    break;

                case IoPacketType.Send:
                    malSendList.Remove(io);
                    break;
            }

            io = null;
        } // End RemoveIo.
        #endregion TcpConnection Members

        #region TcpConnection Data
        ArrayList malSendList = null;
        ArrayList malRecvList = null;
        TcpServer tcpParent = null;
        internal string id = null;
        internal string mac = null;

        private static readonly char chZero = Convert.ToChar(0x00);
        #endregion TcpConnection Data
    } // End class TcpConnection

    /// <summary>
    /// A TCP server, creates TcpConnection class objects.
    /// </summary>
    #region TcpServer

    sealed class TcpServer : SocketConnection
    {
        #region TcpServer Members
        internal TcpServer(IPEndPoint listenEndPoint, int asyncListenLimit)
        {
            int linger = 1;

            miServerShutdown = 0;
            miTotalClientCount = 0;
            miCurrentClientCount = 0;

            mreServerDone = new ManualResetEvent(false);

            tcpSocket = new Socket(listenEndPoint.AddressFamily,
                                   SocketType.Stream,
                                   ProtocolType.Tcp);

            tcpSocket.SetSocketOption(SocketOptionLevel.Socket,
                                      SocketOptionName.ReuseAddress,
                                      linger);

            tcpSocket.SetSocketOption(SocketOptionLevel.Socket,
                                      SocketOptionName.Linger,
                                      new LingerOption(true, 0));

            tcpSocket.Bind(listenEndPoint);
            tcpSocket.Listen(int.MaxValue);

            malClientList = new ArrayList();
            malClientSyncList = ArrayList.Synchronized(malClientList);

            malAcceptList = new ArrayList();

            // Post a series of accepts
            for (int count = 0; count < asyncListenLimit; count++)
            {
                IoPacket io = new IoPacket(this, IoPacketType.Accept);
                malAcceptList.Add(io);

                try
                {
                    io.PostAccept();
                }
                catch (Exception)
                {
                }
            }
        } // End TcpServer.

        internal void RemoveClient(AcceptConnection clientObject)
        {
            Monitor.Enter(malClientSyncList.SyncRoot);
            try
            {
                if (malClientSyncList.Contains(clientObject))
                {
                    if (clientObject.tcpSocket != null)
                    {
                        try
                        {
                            clientObject.tcpSocket.Close();
                        }
                        catch { }
                    }
                    malClientSyncList.Remove(clientObject);
                }

                clientObject = null;
                Interlocked.Decrement(ref miCurrentClientCount);
            }
            finally
            {
                Monitor.Exit(malClientSyncList.SyncRoot);
            }
        } // End RemoveClient

        internal void RemoveAllClients()
        {
            Monitor.Enter(malClientSyncList.SyncRoot);
            try
            {
                while (malClientSyncList.Count > 0)
                {
                    RemoveClient(malClientSyncList[malClientSyncList.Count - 1] as AcceptConnection);
                }
            }
            finally
            {
                Monitor.Exit(malClientSyncList.SyncRoot);
            }
        } // End RemoveAllClients.

        internal void Shutdown() // Shutdown the server.
        {
            System.Threading.Interlocked.Increment(ref miServerShutdown);
        } // End Shutdown

        internal override void HandleIo(IoPacket io, System.IAsyncResult ar)
        {
            // Accept IO is the only IO handled for TcpServer.

            switch (io.ioType)
            {
                case IoPacketType.Accept:
                    if (this.miServerShutdown != 0)
                    {
                        io.connObject.RemoveIo(io);
                    }
                    else
                    {
                        try
                        {
                            // End Accept call.
                            try
                            {
                                Socket tcpClient = this.tcpSocket.EndAccept(ar);
                                AcceptConnection clientConnection = new AcceptConnection(tcpClient, this);
                                raiseConnectionEstablishedEvent(clientConnection.id);
                                Monitor.Enter(malClientSyncList.SyncRoot);
                                try
                                {
                                    malClientSyncList.Add(clientConnection);
                                }
                                finally
                                {
                                    Monitor.Exit(malClientSyncList.SyncRoot);
                                }
                                System.Threading.Interlocked.Increment(ref miTotalClientCount);
                                System.Threading.Interlocked.Increment(ref miCurrentClientCount);
                            }
                            catch { }

                            // Acceptor re-uses this IoPacket and posts another accept.
                            io.PostAccept();
                        }
                        catch (Exception)
                        {
                            malAcceptList.Remove(io);
                            io = null;
                        }
                    }
                    break;

                default:
                    break;
            }
        } // End HandleIo.

        internal override void RemoveIo(IoPacket io)
        {
            switch (io.ioType)
            {
                case IoPacketType.Accept:
                    malAcceptList.Remove(io);
                    break;

                default:
                    break;
            }

            io = null;
        } // End RemoveIo.
        #region IncrementByteCount
        internal void IncrementByteCount(int sendCount, int recvCount)
        {
            this.sendByteCount += sendCount;
            this.receiveByteCount += recvCount;
        } // End IncrementByteCount
        #endregion
        #endregion TcpServer Members

        #region Serveral Event Delayegates
        internal delegate void ConnectionEstablishedDelegate(string id);
        internal delegate void SMessageReceivedDelegate(string msg);
        internal delegate void ConnectionEndedDelegate(string id);
        internal delegate void SocketErrorDelegate(string msg);

        internal event SMessageReceivedDelegate SMessageReceived;
        internal event ConnectionEstablishedDelegate ConnectionEstablished;
        internal event ConnectionEndedDelegate ConnectionEnded;
        internal event SocketErrorDelegate SocketError;

        internal void raiseConnectionEstablishedEvent(string id)
        {
            ConnectionEstablished(id);
        }
        internal void raiseConnectionEndedEvent(string id)
        {
            ConnectionEnded(id);
        }
        internal void raiseMessageEvent(string msg)
        {
            SMessageReceived(msg);
        }
        internal void raiseErrorEvent(string msg)
        {
            SocketError(msg);
        }

        #endregion Serveral Event Delayegates

        #region TcpServer Data
        ArrayList malClientList = null; //          List of clients connected (all client objects).
        ArrayList malClientSyncList = null; // Synchronized list of clients connected (all client objects).
        ArrayList malAcceptList = null; // List of pending accepts.

        int miServerShutdown = 0; // Indication to begin server shutdown.

        internal ManualResetEvent mreServerDone = null; // Event when server shutdown done.

        internal int miTotalClientCount = 0; // Total client count for this session.
        internal int miCurrentClientCount = 0; // Number of clients connected now.
        #endregion TcpServer Data
    } // End class TcpServer
    #endregion TcpServer
    #endregion PrivoFen Management Classes

    /// <summary>
    /// Summary description for NotifyInfo.
    /// 
    /// This is the data extenstion to the Notification Event, surfaced within the 
    /// BufferNotifcationArgs and the NotificationArgs when non-null.
    /// </summary>
    #region NotifyInfo

    [ClassInterface(ClassInterfaceType.None)]
    [Guid("0743417D-995C-4b6c-A242-5ED2DA79B961")]
    public class NotifyInfo : INotifyInfo
    {
        #region NotifyInfo Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public NotifyInfo()
            : base()
        {
            // Nothing else to do...
        } // End NotifyInfo.

        /// <summary>
        /// Copy Constructor
        /// </summary>
        /// <param name="ni">The object to copy.</param>
        public NotifyInfo(NotifyInfo ni)
        {
            this.mReaderName = ni.ReaderName;
            this.mReaderType = ni.ReaderType;
            this.mIPAddress = ni.IPAddress;
            this.mCommandPort = ni.CommandPort;
            this.mTime = ni.Time;
            this.mReason = ni.Reason;
            if (ni.TagList != null)
            {
                int len = ni.TagList.Length;
                this.mTagList = new TagInfo[len];
                for (int i = 0; i < len; i++)
                {
                    this.mTagList[i] = (TagInfo)ni.TagList[i];
                }
            }
            this.mMACAddress = ni.MACAddress;
        }// End NotifyInfo.
        #endregion NotifyInfo Constructors

        #region NotifyInfo Properties
        /// <summary>
        /// ReaderName
        /// </summary>
        public string ReaderName
        {
            get { return this.mReaderName; }
            set { this.mReaderName = value; }
        }

        /// <summary>
        /// ReaderType
        /// </summary>
        public string ReaderType
        {
            get { return this.mReaderType; }
            set { this.mReaderType = value; }
        }

        /// <summary>
        /// Reader IP
        /// </summary>
        public string IPAddress
        {
            get { return this.mIPAddress; }
            set { this.mIPAddress = value; }
        }

        /// <summary>
        /// Reader CommandPort
        /// </summary>
        public string CommandPort
        {
            get { return this.mCommandPort; }
            set { this.mCommandPort = value; }
        }

        /// <summary>
        /// Time of the Notification.
        /// </summary>
        public string Time
        {
            get { return this.mTime; }
            set { this.mTime = value; }
        }

        /// <summary>
        /// Reason for the Notification.
        /// </summary>
        public string Reason
        {
            get { return this.mReason; }
            set { this.mReason = value; }
        }

        /// <summary>
        /// Reader's configured Triggers
        /// </summary>
        public string StartTriggerLines
        {
            get { return mStartTriggerLines; }
            set { mStartTriggerLines = value; }
        }
        /// <summary>
        /// Reader's configured Triggers
        /// </summary>
        public string StopTriggerLines
        {
            get { return mStopTriggerLines; }
            set { mStopTriggerLines = value; }
        }

        /// <summary>
        /// List of zero to many Tags for this Notification.
        /// May be NULL.
        /// </summary>
        public ITagInfo[] TagList
        {
            get { return this.mTagList; }
            set { this.mTagList = (TagInfo[])value; }
        }

        /// <summary>
        /// MACAddress
        /// </summary>
        public string MACAddress
        {
            get { return this.mMACAddress; }
            set { this.mMACAddress = value; }
        }
        #endregion NotifyInfo Properties

        #region NotifyInfo Data

        internal string mReaderName;
        internal string mReaderType;
        internal string mIPAddress;
        internal string mCommandPort;
        internal string mTime;
        internal string mReason;
        internal string mStartTriggerLines;
        internal string mStopTriggerLines;
        internal string mMACAddress;
        internal TagInfo[] mTagList;
        #endregion NotifyInfo Data
    } // End class NotifyInfo
    #endregion NotifyInfo
} // End namespace ixviLor
