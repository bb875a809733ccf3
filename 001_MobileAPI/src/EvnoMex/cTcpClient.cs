/*
 * Talks to a reader over one TCP socket using Windows CE native events. Open connects, and login
 * writes the username and password directly to the socket, then starts a read and a write thread.
 * Send and TransactSync queue commands; the write thread sends them and records each in an
 * expecting queue. The read thread receives data, splits it on NUL characters and pairs each reply
 * with the oldest sent command. TransactSync callers get their reply through a shared slot; all
 * other replies raise MessageReceived. Close sets the stop event, which ends both threads. A timer
 * sends a Chr(1) keepalive and disconnects on a bad reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;

namespace ixviLor {
    /// <summary>
    /// Holds the state for one BeginSend or BeginReceive: the socket, a 1024-byte buffer, and text
    /// received so far; cmdCall is set for writes and null for reads.
    /// </summary>
    internal sealed class SocketStateObject {
        internal const int BUFFER_SIZE = 1024;
        private Socket _workSocket; // Client socket.
        internal byte[] buffer;
        /// <summary>
        /// readCallback keeps the unconsumed tail of received text in sb, and length tracks its
        /// character count, which matches the byte count because decoding is ASCII.
        /// </summary>
        internal StringBuilder sb = new StringBuilder(); // Raw return data
        internal int length = 0; // Return data length
        internal readonly commandCall cmdCall;

        // Constructor
        internal SocketStateObject (Socket _socket, commandCall cc) {
            this.buffer = new byte[BUFFER_SIZE];
            this._workSocket = _socket;
            this.cmdCall = cc;
        }

        internal Socket WorkSocket {
            get { return this._workSocket; }
        }
    }

    /// <summary>
    /// A queued command and whether a caller blocks for its reply (true from TransactSync, false
    /// from Send).
    /// </summary>
    internal sealed class commandCall {
        internal readonly string _cmd;
        internal readonly bool _sync;

        internal commandCall (string cmd, bool sync) {
            this._cmd = cmd;
            this._sync = sync;
        }
    }

    internal sealed class cTcpClient : CBaseConnectionToReader {

        /// <summary>
        /// Hand-off slot from readCallback to TransactSync, guarded by moSyncResponseLock and
        /// signalled through areResponseReady.
        /// </summary>
        private string msSyncResponse;
        /// <summary>
        /// Commands from Send and TransactSync waiting for the write thread, guarded by mWriteLock.
        /// </summary>
        private Queue mqWrite = new Queue();
        private readonly Object mWriteLock = new Object();
        /// <summary>
        /// Commands already passed to BeginSend, in send order; each NUL-terminated reply dequeues
        /// one.
        /// </summary>
        private Queue mqExpecting = new Queue();
        private readonly Object moExpectingQueueLock = new Object();
        private readonly Object moSyncResponseLock = new Object();
        private AutoResetEvent areResponseReady = new AutoResetEvent(false);
        private readonly Object moTransactLock = new Object();
        private bool mbConnected = false;
        private readonly Object moIsConnectedLock = new Object();
        private bool mbIsLogged = false;
        private readonly char charOne = Convert.ToChar(1); // = Chr(1)
        private int mTimeoutInterval = 60000; // in millisec
        private int miPort = 23;
        private Socket mSocket;
        private readonly Object moStopwatchLock = new Object();
        private bool mbSilent = false;
        private bool mbKeepNetworkConnectionAlive = true;
        private readonly Object moKeepAliveLock = new Object();
        private string msIPAddress;
        /// <summary>
        /// Keepalive period in milliseconds (85000 = 85 s), also used as the timer's due time.
        /// </summary>
        private long mRenewInterval = 85000;
        private readonly Object moRenewLock = new Object();
        private string msUsername;
        private string msPassword;
        /// <summary>
        /// Set while the timer callback runs so an overlapping tick returns at once.
        /// </summary>
        private bool mbInsideTimer = false;
        private System.Threading.Timer mRenewTimer;
        private readonly bool mbWelbeBex;
        /// <summary>
        /// The stop event is manual-reset, so once set it stays set and releases both thread loops;
        /// the other two are auto-reset and wake one wait per signal.
        /// </summary>
        private IntPtr mStopAsyncRequestMRE;
        private IntPtr mResumeMainReceiveARE;
        private IntPtr mGotNewCommandARE;

        #region Win CE interop
        [DllImport("coredll.dll", CharSet = CharSet.Unicode, EntryPoint = "WaitForMultipleObjects")]
        internal static extern int WaitForMultipleObjects(
            int count,
            IntPtr[] handle,
            bool waitAll,
            uint milliseconds
            );

        [DllImport("coredll.dll", CharSet = CharSet.Unicode, EntryPoint = "CloseHandle")]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("coredll.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateEvent")]
        internal static extern IntPtr CreateEvent(IntPtr eventAttributes, bool isManualReset, bool initialState, string eventName);

        [DllImport("coredll.dll", EntryPoint = "EventModify")]
        internal static extern int EventModify(IntPtr handle, EventModification eventAction);
        #endregion

        internal enum EventModification {
            EventPulse = 1,
            EventReset = 2,
            EventSet = 3
        }

        /// <summary>
        /// Waits with no timeout (0xFFFFFFFF is INFINITE) and returns the index of the signalled
        /// handle; both callers put the stop event at index 0. An empty array returns -2.
        /// </summary>
        internal static int WaitAny(IntPtr[] waitHandleArray, bool waitForAll) {
            int waitHandleCount = waitHandleArray.Length;
            if (waitHandleArray == null || waitHandleCount == 0)
                return (-2);
            return (int)WaitForMultipleObjects(waitHandleCount, waitHandleArray, waitForAll, 0xFFFFFFFF);
        }

        internal bool KeepNetworkConnectionAlive {
            get {
                bool result;
                lock (moKeepAliveLock) {
                    result = this.mbKeepNetworkConnectionAlive;
                }
                return result;
            }
            set {
                lock (moKeepAliveLock) {
                    this.mbKeepNetworkConnectionAlive = value;
                }
            }
        }

        /// <summary>
        /// The setter restarts the timer with due time 0, so a keepalive runs immediately and then
        /// every interval.
        /// </summary>
        internal long RenewInterval {
            get {
                long result;
                lock (moRenewLock) {
                    result = this.mRenewInterval;
                }
                return result;
            }
            set {
                lock (moRenewLock) {
                    this.mRenewInterval = value;
                    mRenewTimer.Change(0, mRenewInterval);
                }
            }
        }

        internal bool IsListening {
            get {
                return this.IsConnected;
            }
        }

        internal string IPAddress {
            get { return this.msIPAddress; }
            set { this.msIPAddress = value; }
        }

        internal int Port {
            get { return this.miPort; }
            set { this.miPort = value; }
        }

        internal override bool IsConnected {
            get {
                bool result;
                lock (moIsConnectedLock) {
                    result = this.mbConnected;
                }
                return result;
            }
        }

        /// <summary>
        /// Write-only counterpart of IsConnected, using the same lock.
        /// </summary>
        private bool isConnected {
            set {
                lock (moIsConnectedLock) {
                    this.mbConnected = value;
                }
            }
        }

        internal override int Timeout {
            get { return mTimeoutInterval; }
            set { mTimeoutInterval = value; }
        }

        internal override string ClassName {
            get { return "cTcpClient"; }
        }

        #region Events

        internal override event DisconnectDelegate Disconnected;

        internal override event MessageDelegate MessageReceived;

        internal override event DataDelegate DataReceived;
        #endregion

        #region Raise Events

        /// <summary>
        /// The connected flag is cleared before handlers run, so handlers see the client as
        /// disconnected.
        /// </summary>
        private void raiseDisconnected (string msg) {
            isConnected = false;
            if (Disconnected != null) {
                Disconnected (msg);
            }
        }

        private void raiseMessageReceived (string msg) {
            if (MessageReceived != null) {
                MessageReceived (msg);
            }
        }

        private void raiseDataReceived (string data) {
            if (DataReceived != null) {
                DataReceived (data);
            }
        }
        #endregion


        /// <summary>
        /// Constructor.
        /// </summary>
        internal cTcpClient (bool log) {
            // The timer is created disabled; it starts from RenewInterval or after each send in
            // the write thread.
            mbWelbeBex = log;
            TimerCallback cb = new TimerCallback(renewTimer_Elapsed);
            mRenewTimer = new System.Threading.Timer(cb, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            // The stop event starts unset; startAsyncEvents resets it again before each thread
            // start.
            mStopAsyncRequestMRE = CreateEvent(IntPtr.Zero, true, false, "StopAsynchRequestMRE");
            mResumeMainReceiveARE = CreateEvent(IntPtr.Zero, false, false, "ResumeMainReceiveARE");
            mGotNewCommandARE = CreateEvent(IntPtr.Zero, false, false, "GotNewCommandARE");
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~cTcpClient() {
            // The finalizer runs Dispose so the native event handles are released.
            Dispose();
        }

        /// <summary>
        /// Stops the timer while working, so ticks do not pile up during a transaction that may
        /// wait up to Timeout ms. It does nothing when keepalive is off, the socket is disconnected
        /// or login has not succeeded.
        /// </summary>
        private void renewTimer_Elapsed (object state) {
            if (mbInsideTimer) {
                return;
            }
            lock (moRenewLock) {
                mbInsideTimer = true;
                mRenewTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                if (!KeepNetworkConnectionAlive || !IsConnected || !mbIsLogged) {
                    mbInsideTimer = false;
                    return;
                }

                // A healthy reply is exactly one NUL character. Any other text, including
                // TransactSync's timeout or not-connected error strings, closes silently and
                // raises Disconnected.
                string response = TransactSync(System.Convert.ToString(charOne) + "\r\n");
                if (response != '\0'.ToString()) {
                    Close(false, true);
                    raiseDisconnected("Watchdog failed.  Closing socket...");
                    mbInsideTimer = false;
                    return;
                }

                // Re-arms the timer only after a good keepalive.
                mRenewTimer.Change(mRenewInterval, mRenewInterval);
                mbInsideTimer = false;
            }
        }

        /// <summary>
        /// Closes the socket first if connected, then releases the three native handles; each
        /// CloseHandle has its own try so one failure does not skip the others.
        /// </summary>
        internal override void Dispose() {
            if (IsConnected) {
                Close ();
            }

            try {
                CloseHandle(mStopAsyncRequestMRE);
            }
            catch {
                WelbeBex.WriteLine (true, "Exception closing mStopAsyncRequestMRE.");
            }

            try {
                CloseHandle(mGotNewCommandARE);
            }
            catch {
                WelbeBex.WriteLine (true, "Exception closing mGotNewCommandARE.");
            }

            try {
                CloseHandle(mResumeMainReceiveARE);
            }
            catch {
                WelbeBex.WriteLine (true, "Exception closing mResumeMainReceiveARE.");
            }
        }

        /// <summary>
        /// Opens TCP socket to the reader.
        /// </summary>
        /// <param name="hostName">Can be a hostname or IP address.</param>
        /// <param name="serviceport">Service port, default is 23.</param>
        /// <returns>0 - success, otherwise failure.</returns>
        internal int Open (string hostName, int serviceport) {
            // Already connected returns 0 without reconnecting, even if hostName differs.
            if (IsConnected) {
                return 0;
            }

            if (hostName != null) {
                try {
                    IPEndPoint myEndPoint = new IPEndPoint (System.Net.IPAddress.Parse (hostName), serviceport);

                    mSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    mSocket.Connect(myEndPoint);
                }
                catch (System.Exception ex) {
                    WelbeBex.WriteLine (mbWelbeBex, "myClient.Open()1: " + ex.Message);
                    return -1;
                }
                // The endpoint is stored only after a successful connect, so the parameterless
                // Open reconnects to the same address.
                isConnected = true;
                msIPAddress = hostName;
                miPort = serviceport;
                return 0;
            }

            WelbeBex.WriteLine (mbWelbeBex, "myClient.Open()2: Invalid parameter: IP Address.");
            return -1;
        }

        internal override int Open () {
            return this.Open(this.msIPAddress, this.miPort);
        }

        /// <summary>
        /// Runs before the async threads exist, so it writes directly with syncSend and reads with
        /// readToEnd. It returns null on success, or error text. readToEnd reads only bytes already
        /// available, so the 10 ms sleeps are all the waiting done; the replies after the greeting
        /// and the username are read and discarded.
        /// </summary>
        internal string login(string username, string password) {

            if ((username == null) || (password == null)) {
                return "Invalid parameter.";
            }

            Thread.Sleep(10);

            string ss = readToEnd();

            string sOut = syncSend(System.Convert.ToString(charOne) + username + "\r\n");
            if (sOut != null) {
                return sOut;
            }

            Thread.Sleep(10);

            ss = readToEnd();

            sOut = syncSend(System.Convert.ToString(charOne) + password + "\r\n"); // = Chr(1) + sPassword + Termln;
            if (sOut != null) {
                return sOut;
            }

            Thread.Sleep(10);

            // Lets check response
            sOut = readToEnd();
            // readToEnd never returns null, so this check always runs. If nothing arrived within
            // 10 ms it returns "", which does not end with NUL, so login returns an empty string
            // rather than null. Any reply containing "invalid" in any case also fails.
            if (sOut != null) {
                if (!sOut.EndsWith('\0'.ToString()) || sOut.ToLower().IndexOf("invalid") >= 0) {
                    return sOut;
                }
            }

            // The threads start before mbIsLogged is set. The credentials are kept so the
            // parameterless login can repeat them.
            startAsyncEvents();

            mbIsLogged = true;
            msUsername = username;
            msPassword = password;
            
            return null;
        }

        internal string login () {
            return login(this.msUsername, this.msPassword);
        }

        /// <summary>
        /// Returns null after a successful send or the exception message on failure. ASCII encoding
        /// turns characters outside ASCII into '?'.
        /// </summary>
        private string syncSend(string msg) {

            byte[] byteMsg = ASCIIEncoding.ASCII.GetBytes(msg);

            try {
                mSocket.Send(byteMsg);
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "syncSend(): " + ex.Message);
                return ex.Message;
            }

            Thread.Sleep(2);
            return null;
        }

        /// <summary>
        /// Reads 256-byte chunks while the socket reports available bytes, and returns whatever was
        /// collected even if an exception stops the loop.
        /// </summary>
        private string readToEnd() {
            StringBuilder sb = new StringBuilder();
            try {

                while (mSocket.Available > 0) {
                    Byte[] buffer = new Byte[256];
                    int nRead = mSocket.Receive(buffer);
                    if (nRead == 0) {
                        break;
                    }
                    string myString = ASCIIEncoding.ASCII.GetString(buffer, 0, nRead);
                    WelbeBex.WriteLine (mbWelbeBex, myString.Replace ("\r\n", "[\\r\\n]").Replace ("\0", "[\\0]"));
                    sb.Append (myString);
                }
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "readToEnd(): " + ex.Message);
            }
            return sb.ToString ();
        }

        internal bool isLogged {
            get { return mbIsLogged; }
        }

        internal override void Close () {
            Close(false, true);
        }

        /// <summary>
        /// Runs under moIsConnectedLock; Send's own IsConnected check re-enters that lock on the
        /// same thread, which Monitor allows. Setting the stop event ends both thread loops, and
        /// the flags, socket and timer are cleared. Disconnected is raised whenever silent is
        /// false, even if the client was already disconnected.
        /// </summary>
        internal void Close (bool sendQ, bool silent) {
            lock (moIsConnectedLock) {
                if (mbConnected) {
                    try {
                        if (sendQ) {
                            Send(Convert.ToString(charOne) + "Q\r\n");
                            Thread.Sleep(2);
                        }
                        EventModify(mStopAsyncRequestMRE, EventModification.EventSet);
                        mbConnected = false;
                        mbIsLogged = false;
                        if (mSocket != null) {
                            try {
                                mSocket.Shutdown(SocketShutdown.Both);
                                System.Threading.Thread.Sleep(1);
                                mSocket.Close();
                            }
                            catch (System.Exception ex) {
                                WelbeBex.WriteLine(mbWelbeBex, "myClient.Disconnet(): " + ex.Message);
                            }
                            mSocket = null;
                        }
                    }
                    catch {
                    }
                    mRenewTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                if (!silent) {
                    raiseDisconnected ("Disconnected by user.");
                }
            }
        }

        /// <summary>
        /// Throws if not connected; otherwise appends CRLF if missing, queues the command as
        /// non-sync and wakes the write thread without waiting. Its reply later arrives through
        /// MessageReceived.
        /// </summary>
        internal override void Send (string message) {
            if (!IsConnected) {
                throw new Exception ("Not connected.");
            }
            if (!message.EndsWith ("\r\n")) {
                message += "\r\n";
            }
            lock (mWriteLock) {
                try {
                    mqWrite.Enqueue(new commandCall (message, false));
                    EventModify(mGotNewCommandARE, EventModification.EventSet);
                }
                catch (System.Exception ex) {
                    WelbeBex.WriteLine (mbWelbeBex, "myClient.Send()2: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Waits for stop (index 0) or a new-command signal. Because that event is auto-reset,
        /// several Sends before a wake give one signal, but each pass drains the whole queue, so no
        /// command is left behind.
        /// </summary>
        private void writeThreadEntryPoint (Object state) {
            try {
                Queue myQ = new Queue();

                while (true) {
                    IntPtr[] HandleArray = new IntPtr[2];
                    HandleArray[0] = mStopAsyncRequestMRE;
                    HandleArray[1] = mGotNewCommandARE;

                    int ix = -1;
                    ix = WaitAny(HandleArray, false);
                    if (ix == 0) {
                        break;
                    }
                    if (mSocket == null || !mSocket.Connected) {
                        Close (false, true);
                        raiseDisconnected ("Device disconnected.");
                        break;
                    }

                    // Commands are copied under mWriteLock into a local queue so socket sends
                    // happen outside the lock.
                    lock (mWriteLock) {
                        try {
                            myQ.Clear ();
                            foreach (commandCall myMessage in mqWrite) {
                                WelbeBex.WriteLine (mbWelbeBex, "Got new command to write: " + myMessage._cmd.Replace ("\0", "[\\0]").Replace (charOne, '•').Replace ("\r\n", "\\r\\n"));
                                myQ.Enqueue (myMessage);
                            }
                            mqWrite.Clear ();
                        }
                        catch (System.Exception ex) {
                            WelbeBex.WriteLine (mbWelbeBex, "myClient.writeThreadEntryPoint()2: " + ex.Message);
                        }
                    }
                    // Write data to the socket...
                    try {
                        // Send queued in ASCII streams...
                        foreach (commandCall cmd in myQ) {
                            byte[] byteWrite = ASCIIEncoding.ASCII.GetBytes (cmd._cmd);
                            // Create the state object.
                            SocketStateObject state1 = new SocketStateObject (mSocket, cmd);
                            // The command enters mqExpecting before BeginSend, so its entry exists
                            // before any reply to it can be read.
                            lock (moExpectingQueueLock) {
                                mqExpecting.Enqueue (cmd);
                            }
                            // Begin sending the data to the remote device.
                            mSocket.BeginSend (byteWrite, 0, byteWrite.Length, 0, new AsyncCallback (writeCallback), state1);
                            // Restarting the timer after each send means a keepalive only goes out
                            // after a full interval with no sends.
                            mRenewTimer.Change (mRenewInterval, mRenewInterval);
                        }
                    }
                    catch (System.Exception ex) {
                        WelbeBex.WriteLine (mbWelbeBex, "myClient.writeThreadEntryPoint()5: " + ex.Message);
                    }
                }
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "myClient.writeThreadEntryPoint()6: " + ex.Message);
            }
        }

        /// <summary>
        /// Completes one asynchronous send; a failure closes silently and raises Disconnected.
        /// </summary>
        private void writeCallback (IAsyncResult ar) {
            SocketStateObject state = (SocketStateObject) ar.AsyncState;
            Socket mySocket = state.WorkSocket;
            try {
                // Retrieve the socket from the state object.
                if (mySocket == null || !mySocket.Connected) {
                    return;
                }
                // Complete sending the data to the remote device.
                int iBytesSent = mySocket.EndSend (ar);
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "myClient.writeCallback(): " + ex.Message);
                Close (false, true);
                raiseDisconnected ("Device disconnected.");
            }
        }

        /// <summary>
        /// Keeps one receive chain at a time: it starts a BeginReceive with fresh state, then waits
        /// until readCallback signals that its buffer is fully consumed (resume) or until stop
        /// (index 0). It also exits when the socket is gone or BeginReceive throws.
        /// </summary>
        private void readThreadEntryPoint (Object state) {
            try {
                IntPtr[] HandleArray;
                int ix;

                do {
                    HandleArray = new IntPtr[2];
                    HandleArray[0] = mStopAsyncRequestMRE;
                    HandleArray[1] = mResumeMainReceiveARE;

                    if (mSocket == null || !mSocket.Connected) {
                        break;
                    }

                    try {
                        SocketStateObject state1 = new SocketStateObject (mSocket, null);
                        // Begin receiving the data from the remote device.
                        mSocket.BeginReceive (state1.buffer, 0, SocketStateObject.BUFFER_SIZE, 0, new AsyncCallback (readCallback), state1);
                    }
                    catch (System.Exception ex) {
                        WelbeBex.WriteLine (mbWelbeBex, "myClient.readThreadEntryPoint()1: " + ex.Message);
                        break;
                    }

                    ix = -1;
                    ix = WaitAny (HandleArray, false);
                }
                while (ix != 0);
            } catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "myClient.readThreadEntryPoint()2: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: if "OK\0EVT\0pa" arrives (length 9), the first NUL is at 2, giving "OK\0", and
        /// readingFrom becomes 3. The next NUL is at 6, giving "EVT\0", and readingFrom becomes 7.
        /// The last search finds no NUL, so 7 characters are removed, leaving "pa" with length 2.
        /// </summary>
        private void readCallback (IAsyncResult ar) {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            SocketStateObject state = (SocketStateObject)ar.AsyncState;
            Socket mySocket = state.WorkSocket;
            try {
                // Retrieve the socket from the state object.
                if (mySocket == null || !mySocket.Connected) {
                    return;
                }

                // Read data from the remote device.
                int bytesRead = mySocket.EndReceive (ar);

                if (bytesRead > 0) {
                    // New data in the state object

                    string myMessage = Encoding.ASCII.GetString (state.buffer, 0, bytesRead);

                    // DataReceived gets each raw chunk except one that is a single NUL, such as a
                    // bare keepalive reply.
                    if (myMessage != '\0'.ToString())
                    {
                        raiseDataReceived(myMessage);
                    }

                    state.sb.Append (myMessage);
                    state.length += bytesRead;

                    string currentBuffer = state.sb.ToString ();

                    int readingFrom = 0;
                    // see if it has the terminating token ...
                    int iToken = -1;
                    iToken = currentBuffer.IndexOf ('\0', readingFrom, state.length - readingFrom);
                    while (iToken != -1) {
                        // The extracted reply keeps its trailing NUL.
                        string cmd = currentBuffer.Substring (readingFrom, iToken - readingFrom + 1);

                        commandCall cc = null;
                        lock (moExpectingQueueLock) {
                            // Each terminated reply dequeues the oldest sent command. A reply to a
                            // TransactSync command fills the sync slot; a reply to a Send command,
                            // or any reply when the queue is empty, raises MessageReceived.
                            if (mqExpecting.Count > 0) {
                                cc = mqExpecting.Dequeue () as commandCall;
                            }
                        }
                        if (cc != null && cc._sync) {
                            // We have a terminated response for this command.
                            // SYNCHRONOUS EVENT
                            lock (moSyncResponseLock) {
                                msSyncResponse = cmd;
                            }
                            areResponseReady.Set ();
                            WelbeBex.WriteLine (mbWelbeBex, "Returning synchronous message: " + cmd.Replace ("\0", "[\\0]"));
                        } else {
                            // We have a terminated response without a command matching it, 
                            // so it must be an asynch message.
                            // ASYNCHRONOUS EVENT
                            raiseMessageReceived(cmd);
                            WelbeBex.WriteLine (mbWelbeBex, "Raised event for asynchronous message: " + cmd.Replace ("\0", "[\\0]"));
                        }

                        readingFrom = iToken + 1;
                        // Stops once every received character has been consumed.
                        if (readingFrom >= state.length) {
                            break;
                        }
                        // Reset for next time...
                        iToken = currentBuffer.IndexOf ('\0', readingFrom, state.length - readingFrom);
                    }
                    // remove processed part of the string from the buffer
                    if (readingFrom > 0) {
                        state.sb.Remove (0, readingFrom);
                        state.length -= readingFrom;
                    }

                    // If a partial reply remains, receiving continues into the same state so the
                    // tail is joined with the next chunk. Otherwise the read thread is released,
                    // and it starts a new state with an empty buffer.
                    try {
                        // Get the rest of the data if any...
                        if (state.length > 0) {
                            mySocket.BeginReceive (state.buffer, 0, SocketStateObject.BUFFER_SIZE, 0, new AsyncCallback (readCallback), state);
                        } else {
                            EventModify (mResumeMainReceiveARE, EventModification.EventSet);
                        }
                    }
                    catch (System.Exception ex) {
                        WelbeBex.WriteLine (mbWelbeBex, "myClient.readCallback()13: " + ex.Message);
                    }
                } else {
                    // EndReceive returning zero bytes means the peer closed the connection.
                    Close (false, true);
                    raiseDisconnected ("Connection closed.");
                }
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine (mbWelbeBex, "readCallback()14: " + ex.Message);
            }
        }

        /// <summary>
        /// The stop event is manual-reset and stays set after a Close, so it must be reset or the
        /// new threads would exit immediately.
        /// </summary>
        private void startAsyncEvents () {
            // Set first one to false
            EventModify(mStopAsyncRequestMRE, EventModification.EventReset);

            ThreadPool.QueueUserWorkItem(readThreadEntryPoint);
            ThreadPool.QueueUserWorkItem(writeThreadEntryPoint);

            Thread.Sleep(1);
        }

        private void stopAsyncEvents () {
            EventModify (mStopAsyncRequestMRE, EventModification.EventSet);

            Thread.Sleep(1);
        }

        /// <summary>
        /// Queues the command and waits for its null-terminated response.
        /// It returns an error message if not connected or if 
        /// response has not been recieved within mTimeoutInterval.
        /// </summary>
        /// <param name="msg">Command to send to the reader.</param>
        /// <returns>string</returns>
        internal override string TransactSync (string msg) {
            // Appends CRLF if missing. moTransactLock lets only one caller wait on
            // areResponseReady at a time. The command is queued before the connection check, and a
            // disconnected client returns an error string. A timeout returns error text; otherwise
            // the result is the reply including its trailing NUL, for example "\0" for a
            // keepalive.
            if (!msg.EndsWith ("\r\n")) {
                msg += "\r\n";
            }
            string returnValue = null;

            lock (moTransactLock) {
                // Lock here to ensure that multiple threads of synchronous calls
                // can't get each other's data.
                // Send the message
                lock (mWriteLock) {
                    try {
                        mqWrite.Enqueue (new commandCall (msg, true));
                        EventModify (mGotNewCommandARE, EventModification.EventSet);
                    } catch (System.Exception ex) {
                        WelbeBex.WriteLine (mbWelbeBex, "myClient.TransactSync()2: " + ex.Message);
                    }
                }
                if (!IsConnected) {
                    return ("Error: Not connected.");
                }
                if (!areResponseReady.WaitOne (mTimeoutInterval, false)) {
                    // timeout ...
                    returnValue = "Error: Timeout waiting for response from the reader.";
                } else {
                    lock (moSyncResponseLock) {
                        returnValue = msSyncResponse;
                        // Cleared after reading so a later call cannot pick up this reply again.
                        msSyncResponse = null;
                    }
                }
            }
            // A null result is only logged; the caller receives null.
            if (returnValue == null) {
                WelbeBex.WriteLine (mbWelbeBex, "myClient.TransactSync()3 returns NULL.");
            }
            return returnValue;
        }
    }
}
