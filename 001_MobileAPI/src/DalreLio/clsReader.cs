/*
 * Wraps a reader reached either over a serial port or over a TCP client, and offers its text
 * command set as methods and properties. Most commands go through SendReceive, which frames the
 * text, runs one synchronous transaction on the transport chosen by mReaderInfo.InterfaceType,
 * turns error replies into exceptions and cuts the reply down to the text after '='. Traffic the
 * reader sends on its own arrives through transport callbacks, which re-raise it as DataReceived
 * and MessageReceived. Messages with no subscriber are kept in a bounded queue, and notify errors
 * go to AlienChannelDown on the thread pool. Callers select a transport with InitOnCom or
 * InitOnNetwork, then call Connect (and Login on TCP) before sending commands; Disconnect and
 * Dispose detach the handlers and close the ports.
 */
namespace ixviLor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Implements IReaderCOM on top of CBaseReader. The COM attributes name IAlienReaderEvents as
    /// the event source interface, and ClassInterfaceType.None stops a class interface from being
    /// generated automatically.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(IAlienReaderEvents)), Guid("F3B524A4-A1FE-44d7-8838-CBEB7E500942")]
    public class clsReader : CBaseReader, IReaderCOM
    {
        /// <summary>
        /// Signature for AlienChannelDown handlers. The string is the notify-error text found in
        /// the reader's output.
        /// </summary>
        public delegate void AlienChannelDownEventHandler(string message);

        // Fields
        private CBaseReader.ConnectedEventHandler connectedHandler;
        /// <summary>
        /// Backing delegate for DataReceived. Like the other handler fields, it is invoked inside
        /// try/catch, so a subscriber that throws cannot break the transport callback that raised
        /// it.
        /// </summary>
        private CBaseReader.DataReceivedEventHandler dataReceivedHandler;
        private CBaseReader.DisconnectedEventHandler disconnectedHandler;
        private const char zeroChar = '\0';
        /// <summary>
        /// Pause handed to Thread.Sleep between a successful TCP open and raising Connected. It is
        /// set through ConnectionTime and is zero until then.
        /// </summary>
        private int miConnectionTime;
        private volatile bool mbLoggedIn;
        private string mssPassword;
        private string msPassword;
        private volatile bool mbAccumulateTags;
        /// <summary>
        /// When true, SendReceive handles an Error 27 reply by switching AutoMode or DHCP off and
        /// retrying the command instead of throwing.
        /// </summary>
        private volatile bool mbForceUpdates;
        /// <summary>
        /// When this is null, messages from any transport are buffered in mqAccumulatedMessages
        /// instead of being delivered.
        /// </summary>
        private CBaseReader.MessageReceivedEventHandler messageReceivedHandler;
        /// <summary>
        /// Serial transport. Connect, ConnectEasy and openCOMport each replace it with a new
        /// instance, so handler wiring has to follow every replacement.
        /// </summary>
        private CAlienComPort2 mSerialCom = new CAlienComPort2(false);
        /// <summary>
        /// Second serial port, opened only by OpenSerialPortForNotifications. Its messages go to
        /// the same handler as the main port's messages.
        /// </summary>
        private CAlienComPort2 mSecondaryCom = new CAlienComPort2(false);
        /// <summary>
        /// TCP transport, used whenever mReaderInfo.InterfaceType is not enumSerial. Connect and
        /// ConnectEasy create a new instance on each call.
        /// </summary>
        private cTcpClient mTelnetCom = new cTcpClient(false);
        /// <summary>
        /// Holds the interface type, port, address and baud settings. InterfaceType decides which
        /// transport every send, transaction and close uses.
        /// </summary>
        private ReaderInfo mReaderInfo = new ReaderInfo();
        /// <summary>
        /// When true on a TCP link, setting NetworkTimeout also recomputes the TCP client's
        /// RenewInterval.
        /// </summary>
        private volatile bool mbKeepNetworkConnectionAlive = true;
        /// <summary>
        /// First-in, first-out buffer for messages received while nobody handles MessageReceived.
        /// Access is guarded by its SyncRoot, and GetCurrentMessages drains it.
        /// </summary>
        private Queue mqAccumulatedMessages = new Queue();
        /// <summary>
        /// Upper bound for mqAccumulatedMessages. Once the bound is reached, each new message
        /// pushes out one old one.
        /// </summary>
        private volatile int miMaxMessagesCount = 1000;
        private Queue mqAccumulatedUpgradeMessages = new Queue();
        private volatile int miMaxUpgradeMessagesCount = 1000;
        private volatile int miCurrentProgress;
        private volatile bool mbUpgradeCompleted;
        private volatile bool mbUpgradeException;
        private volatile bool mbIsUpgrading;
        private int miTimeWaitWhenBusy = 100;
        private int miRetriesWhenBusy = 10;
        /// <summary>
        /// Orders concurrent Send calls among themselves.
        /// </summary>
        private readonly object moAsyncLock = new object();
        /// <summary>
        /// Held around each single transport transaction in commandResponse, including the extra
        /// transactions SendReceive issues for Error 27 retries.
        /// </summary>
        private readonly object moSyncLock = new object();
        /// <summary>
        /// Makes each SendReceive call, together with any retries it issues, one unit, so the
        /// commands and replies of two callers cannot interleave.
        /// </summary>
        private readonly object moSendReceiveLock = new object();
        private readonly object moCurrentProgressLock = new object();
        private readonly object moUpgradeCompleteLock = new object();
        private readonly object moUpgradeInfoLock = new object();
        private readonly object moIsUpgradingLock = new object();
        private WaitCallback mCallback;
        /// <summary>
        /// Flag passed as the first argument to every WelbeBex.WriteLine call. It is exposed
        /// through the Logging property.
        /// </summary>
        private bool mbWelbeBex;
        /// <summary>
        /// Character with code 1, placed in front of every non-prompt command. Every constructor
        /// sets it.
        /// </summary>
        private char oneChar;
        /// <summary>
        /// Backing delegate for AlienChannelDown. It is invoked only from myPooledEvent, on a
        /// thread-pool thread.
        /// </summary>
        private AlienChannelDownEventHandler channelDownHandler;

        // Events
        public override event CBaseReader.DataReceivedEventHandler DataReceived
        {
            // MethodImplOptions.Synchronized locks the instance during add and remove, so
            // subscriptions made from several threads at once are not lost. Every event accessor
            // in this class uses the same pattern.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.dataReceivedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.dataReceivedHandler -= value;
            }
        }

        /// <summary>
        /// Raised for messages from the main serial port, the notification port or the TCP client.
        /// Serial notify-error messages are the exception: they go to AlienChannelDown instead.
        /// </summary>
        public override event CBaseReader.MessageReceivedEventHandler MessageReceived
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.messageReceivedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.messageReceivedHandler -= value;
            }
        }

        /// <summary>
        /// Raised by Connect, ConnectEasy and openCOMport, and by the serial port's own connected
        /// callback.
        /// </summary>
        public override event CBaseReader.ConnectedEventHandler Connected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.connectedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.connectedHandler -= value;
            }
        }

        /// <summary>
        /// Raised by Disconnect, by the disconnect callback of either transport, by a reply
        /// containing Bye! and by a rejected login.
        /// </summary>
        public override event CBaseReader.DisconnectedEventHandler Disconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.disconnectedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.disconnectedHandler -= value;
            }
        }

        // Methods
        private void mSerialCom_Connected()
        {
            // The link is marked up before subscribers are notified, so a handler that reads the
            // connection flag already sees it set.
            this.mbConnected = true;
            if (this.connectedHandler != null)
            {
                try
                {
                    this.connectedHandler();
                }
                catch { }
            }
        }

        /// <summary>
        /// Disconnect callback of the serial port. It clears the connection flag and passes the
        /// port's message on to Disconnected subscribers, ignoring any exception they throw.
        /// </summary>
        private void mSerialCom_Disconnected(string message)
        {
            this.mbConnected = false;
            if (this.disconnectedHandler != null)
            {
                try
                {
                    this.disconnectedHandler(message);
                }
                catch { }
            }
        }

        /// <summary>
        /// Raw-data callback of the serial port. Unless the object is being disposed, it forwards
        /// the data to DataReceived. It then scans the same data for notify errors; any match is
        /// queued to myPooledEvent, so AlienChannelDown handlers run on a pool thread rather than
        /// inside this callback.
        /// </summary>
        private void mSerialCom_DataReceived(string data)
        {
            if (!this.mbDisposing)
            {
                if (this.dataReceivedHandler != null)
                {
                    try
                    {
                        this.dataReceivedHandler(data);
                        // The log line replaces carriage returns, line feeds and null characters
                        // with visible markers, so each chunk prints on one line. It is written
                        // only after the handler returns without throwing.
                        WelbeBex.WriteLine(this.mbWelbeBex, "clsReader.DataReceived() with data:\r\n" + data.Replace("\r", @"[\r]").Replace("\n", @"[\n]").Replace("\0", @"[\0]"));
                    }
                    catch { }
                }
                // This check sits outside the handler's try block, so notify errors are still
                // forwarded when no DataReceived subscriber exists.
                if ((data.IndexOf("Notify Error:") != -1) || (data.IndexOf("Error: Notify retries exceeded.") != -1))
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.myPooledEvent), data);
                    // Gives up the rest of the current time slice right after queuing the work
                    // item.
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Message callback of the serial port, also wired to the notification port. Notify-error
        /// messages go only to AlienChannelDown. Other messages go to MessageReceived or, when
        /// there is no subscriber, into the bounded queue.
        /// </summary>
        private void mSerialCom_MessageReceived(string data)
        {
            if (!this.mbDisposing)
            {
                // The match text differs slightly from mSerialCom_DataReceived: here any message
                // containing "Notify retries exceeded" matches, with or without a leading
                // "Error:".
                if ((data.IndexOf("Notify Error:") != -1) || (data.IndexOf("Notify retries exceeded") != -1))
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(this.myPooledEvent), data);
                    Thread.Sleep(1);
                }
                else
                {
                    if (this.messageReceivedHandler != null)
                    {
                        try
                        {
                            this.messageReceivedHandler(data);
                        }
                        catch { }
                    }
                    else
                    {
                        this.enqueueMessage(data);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one message to the bounded queue. Anything other than a string is ignored.
        /// </summary>
        private void enqueueMessage(object data)
        {
            if (data is string)
            {
                lock (this.mqAccumulatedMessages.SyncRoot)
                {
                    try
                    {
                        // At the limit the oldest entry is dropped first, so with a limit of 1000
                        // the queue holds the 1000 newest messages. With a limit of 0 or less,
                        // Dequeue is called on an empty queue and throws; the catch swallows the
                        // exception, and the message is not stored.
                        if (this.mqAccumulatedMessages.Count >= this.miMaxMessagesCount)
                        {
                            this.mqAccumulatedMessages.Dequeue();
                        }
                        this.mqAccumulatedMessages.Enqueue(data);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Raw-data callback of the TCP client. Data is not raised as DataReceived while the object
        /// is being disposed, while SendReceive has a command in flight or while the connection
        /// flag is clear.
        /// </summary>
        private void mTelnetCom_DataReceived(string data)
        {
            if (!this.mbDisposing && (!this.mbInSendReceive && (this.mbConnected && (this.dataReceivedHandler != null))))
            {
                try
                {
                    this.dataReceivedHandler(data);
                }
                catch { }
            }
        }

        /// <summary>
        /// Message callback of the TCP client. It follows the serial delivery rule but skips the
        /// notify-error check, so notify errors over TCP reach MessageReceived like any other
        /// message.
        /// </summary>
        private void mTelnetCom_MessageReceived(string data)
        {
            if (!this.mbDisposing)
            {
                if (this.messageReceivedHandler != null)
                {
                    try
                    {
                        this.messageReceivedHandler(data);
                    }
                    catch { }
                }
                else
                {
                    this.enqueueMessage(data);
                }
            }
        }

        /// <summary>
        /// Disconnect callback of the TCP client. Unlike the serial callback, it logs the message
        /// of an exception thrown by a handler instead of discarding it silently.
        /// </summary>
        private void mTelnetCom_Disconnected(string msg)
        {
            this.mbConnected = false;
            WelbeBex.WriteLine(this.mbWelbeBex, "in mTelnetCom_Disconnected() with msg = " + msg);
            if (this.disconnectedHandler != null)
            {
                try
                {
                    this.disconnectedHandler(msg);
                }
                catch (Exception ex)
                {
                    WelbeBex.WriteLine(this.mbWelbeBex, ex.Message);
                }
            }
        }

        // Events
        public event AlienChannelDownEventHandler AlienChannelDown
        {
            // Uses the same synchronized add and remove as the base events. Subscribers receive
            // notify-error text found by the serial callbacks or in a SendReceive reply.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.channelDownHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.channelDownHandler -= value;
            }
        }

        // Methods
        public clsReader()
        {
            this.oneChar = Convert.ToChar((short)1);
            // mbWelbeBex still holds its default of false here, so this constructor behaves like
            // clsReader(false).
            this.commonCtor(this.mbWelbeBex);
        }

        /// <summary>
        /// Same as the default constructor, except that the WelbeBex flag comes from the caller.
        /// </summary>
        public clsReader(bool log)
        {
            this.oneChar = Convert.ToChar((short)1);
            this.commonCtor(log);
        }

        /// <summary>
        /// Prepares a TCP connection to the given address and port without opening it. Connect must
        /// still be called.
        /// </summary>
        public clsReader(string ipAddress, int port)
        {
            this.oneChar = Convert.ToChar((short)1);
            this.commonCtor(false);
            this.InitOnNetwork(ipAddress, port);
        }

        /// <summary>
        /// Same as the two-argument network constructor, with the WelbeBex flag taken from log.
        /// </summary>
        public clsReader(string ipAddress, int port, bool log)
        {
            this.oneChar = Convert.ToChar((short)1);
            this.commonCtor(log);
            this.InitOnNetwork(ipAddress, port);
        }

        /// <summary>
        /// Constructor setup shared by every overload. It stores the WelbeBex flag and builds
        /// mCallback around myPooledEvent.
        /// </summary>
        private void commonCtor(bool log)
        {
            this.mbWelbeBex = log;
            this.mCallback = new WaitCallback(this.myPooledEvent);
            Thread.Sleep(1);
        }

        /// <summary>
        /// Work item run on a thread-pool thread. It raises AlienChannelDown with the state cast to
        /// string, which gives null if the state is not a string. Any exception from a handler is
        /// caught and logged, so it never escapes the pool thread.
        /// </summary>
        private void myPooledEvent(object state)
        {
            WelbeBex.WriteLine(this.mbWelbeBex, "In 'myPooledEvent()' with : " + state + "...");
            if (this.channelDownHandler != null)
            {
                try
                {
                    this.channelDownHandler(state as string);
                }
                catch (Exception ex)
                {
                    WelbeBex.WriteLine(this.mbWelbeBex, "\tException in myPooledEvent(): " + ex.Message);
                }
            }
            WelbeBex.WriteLine(this.mbWelbeBex, "Out of 'myPooledEvent()' - OK.");
        }

        /// <summary>
        /// mbDisposing is set first, so the transport callbacks stop forwarding data while teardown
        /// runs. The method then disconnects, which still raises Disconnected, and disposes each
        /// transport that is not null.
        /// </summary>
        public override void Dispose()
        {
            this.mbDisposing = true;
            this.Disconnect();
            if (this.mSerialCom != null)
            {
                this.mSerialCom.Dispose();
            }
            if (this.mTelnetCom != null)
            {
                this.mTelnetCom.Dispose();
            }
            if (this.mSecondaryCom != null)
            {
                // The notification port is unwired and closed before it is disposed. The call does
                // nothing if disconnect has already closed the port.
                this.CloseSerialPortForNotifications();
                this.mSecondaryCom.Dispose();
            }
        }

        /// <summary>
        /// Closes the active transport and always raises Disconnected with "Disconnected by
        /// client", even if closing failed or the link was already down. Returns the error text
        /// from disconnect, or an empty string.
        /// </summary>
        public override string Disconnect()
        {
            string str = this.disconnect();
            if (this.disconnectedHandler != null)
            {
                try
                {
                    this.disconnectedHandler("Disconnected by client");
                }
                catch { }
            }
            return str;
        }

        /// <summary>
        /// Closes the link with the caller's options and raises no Disconnected event. sendQ
        /// reaches only the TCP close; silent reaches both transports.
        /// </summary>
        public void Disconnect(bool sendQ, bool silent)
        {
            this.disconnect(sendQ, silent);
        }

        /// <summary>
        /// Default close: sendQ is true and silent is false.
        /// </summary>
        private string disconnect()
        {
            return this.disconnect(true, false);
        }

        /// <summary>
        /// Closes the notification port, then removes this object's handlers from the active
        /// transport before closing it, so events raised during the close no longer reach this
        /// class. Any exception becomes the returned message, and the finally block clears both
        /// flags whether or not the close succeeded.
        /// </summary>
        private string disconnect(bool sendQ, bool silent)
        {
            string str = "";
            try
            {
                this.CloseSerialPortForNotifications();
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    if (this.mSerialCom != null)
                    {
                        this.mSerialCom.Connected -= mSerialCom_Connected;
                        this.mSerialCom.Disconnected -= mSerialCom_Disconnected;
                        this.mSerialCom.DataReceived -= mSerialCom_DataReceived;
                        this.mSerialCom.MessageReceived -= mSerialCom_MessageReceived;
                        this.mSerialCom.Close(silent);
                    }
                }
                else if (this.mTelnetCom != null)
                {
                    this.mTelnetCom.DataReceived -= mTelnetCom_DataReceived;
                    this.mTelnetCom.MessageReceived -= mTelnetCom_MessageReceived;
                    this.mTelnetCom.Disconnected -= mTelnetCom_Disconnected;
                    this.mTelnetCom.Close(sendQ, silent);
                }
            }
            catch (Exception ex)
            {
                str = "Alien caught exception: " + ex.Message;
                WelbeBex.WriteLine(this.mbWelbeBex, "clsReader.Close() caught Exception : " + ex.Message);
            }
            finally
            {
                this.mbConnected = false;
                this.mbLoggedIn = false;
            }
            return str;
        }

        /// <summary>
        /// Runs one command and returns the reader's reply as reduced by formatResponse. It throws
        /// when not connected, when the reply is empty (reported as a timeout) and when the reply
        /// contains Error, apart from the cases handled below. A reply containing Bye! marks the
        /// link down and returns an empty string.
        /// </summary>
        public override string SendReceive(string strToSend, bool bPrompt)
        {
            if (!this.mbConnected)
            {
                throw new Exception("Error: Not Connected!");
            }
            lock (this.moSendReceiveLock)
            {
                // While this flag is set, raw TCP data is not raised as DataReceived. The flag is
                // cleared on the normal path and on the exception path.
                this.mbInSendReceive = true;
                string strCmdForReader = strToSend;
                // Prompt commands go out exactly as given. Other commands get a trailing line
                // break if they lack one, and the code-1 character in front: Get Antenna becomes
                // that character, then Get Antenna, then \r\n.
                if (!bPrompt && !strToSend.EndsWith("\r\n"))
                {
                    strCmdForReader = strCmdForReader + "\r\n";
                }
                string response = "";
                string str3 = "";
                try
                {
                    if (!bPrompt)
                    {
                        strCmdForReader = "" + this.oneChar + strCmdForReader;
                    }
                    response = this.commandResponse(strCmdForReader);
                    if ((response == null) || (response == ""))
                    {
                        throw new Exception("Request timeout.");
                    }
                    // The reader ending the session is reported as a disconnect, not as an error.
                    if (response.IndexOf("Bye!") != -1)
                    {
                        this.mbConnected = false;
                        if (this.disconnectedHandler != null)
                        {
                            try
                            {
                                this.disconnectedHandler(response);
                            }
                            catch { }
                        }
                        str3 = "";
                    }
                    else if (response.IndexOf("Error") >= 0)
                    {
                        // If the command contains REBOOT or FACTORYSETTINGS in any letter case, or
                        // the reply contains "* Current Settings", a reply containing Error is
                        // still returned as text.
                        if (strCmdForReader.ToUpper().IndexOf("REBOOT") >= 0
                            || strCmdForReader.ToUpper().IndexOf("FACTORYSETTINGS") >= 0
                            || response.IndexOf("* Current Settings") >= 0)
                        {
                            str3 = this.formatResponse(response);
                        }
                        else if (response.StartsWith("Notify Error:"))
                        {
                            // The backward search starts three characters before the end, so a
                            // match in the final \r\n is excluded and index lands on the line
                            // break before the last line. For "Notify Error: X\r\nAntenna =
                            // 1\r\n\0", the caller gets 1, and "Notify Error: X" goes to
                            // AlienChannelDown on the pool.
                            int index = response.LastIndexOf("\r\n", response.Length - 3);
                            str3 = this.formatResponse(response.Substring(index + 2));
                            ThreadPool.QueueUserWorkItem(new WaitCallback(this.myPooledEvent), response.Substring(0, index));
                            Thread.Sleep(1);
                        }
                        else if ((response.IndexOf("Error 27") >= 0) && this.mbForceUpdates)
                        {
                            // Error 27 with ForceUpdates on, AutoMode case: AutoMode is switched
                            // off, the command is retried and AutoMode is switched back on. DHCP
                            // case: DHCP is switched off and the command is retried, and DHCP
                            // stays off afterwards.
                            if (response.ToLower().IndexOf("while automode is on") > 0)
                            {
                                this.commandResponse("" + this.oneChar + "Set AutoMode = OFF\r\n");
                                response = this.commandResponse(strCmdForReader);
                                this.commandResponse("" + this.oneChar + "Set AutoMode = ON\r\n");
                            }
                            else if (response.ToLower().IndexOf("with dhcp active") > 0)
                            {
                                this.commandResponse("" + this.oneChar + "Set DHCP = OFF\r\n");
                                response = this.commandResponse(strCmdForReader);
                            }
                            // The retried reply is checked for a timeout again. If neither phrase
                            // matched, the original Error 27 reply is formatted and returned
                            // instead of thrown.
                            if ((response == null) || (response == ""))
                            {
                                throw new Exception("Request timeout.");
                            }
                            str3 = this.formatResponse(response);
                        }
                        else
                        {
                            // Any other error reply becomes the exception message unchanged.
                            throw new Exception(response);
                        }
                    }
                    else
                    {
                        str3 = this.formatResponse(response);
                    }
                }
                catch (Exception)
                {
                    this.mbInSendReceive = false;
                    throw;
                }
                this.mbInSendReceive = false;
                return str3;
            }
        }

        /// <summary>
        /// Runs one synchronous transaction on the transport selected by InterfaceType. SendReceive
        /// treats a null or empty result as a timeout.
        /// </summary>
        private string commandResponse(string command)
        {
            lock (this.moSyncLock)
            {
                string str = null;
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    str = this.mSerialCom.TransactSync(command);
                    return str;
                }

                str = this.mTelnetCom.TransactSync(command);
                return str;
            }
        }

        /// <summary>
        /// Removes the reply terminator. When the reply holds exactly one '=', only the trimmed
        /// text after it is kept, so "Antenna = 0 1\r\n\0" gives "0 1". A reply with no '=' or with
        /// several keeps its full text minus \r\n followed by \0, and null stays null.
        /// </summary>
        private string formatResponse(string response)
        {
            if (response == null)
            {
                return null;
            }
            try
            {
                string str;
                string[] strArray = response.Split(new char[] { '=' });
                if (strArray.Length == 0)
                {
                    str = response.Replace("\0", "");
                }
                else if (strArray.GetUpperBound(0) == 1)
                {
                    str = strArray[1].Replace("\r\n" + '\0', "").Trim();
                }
                else
                {
                    str = response.Replace("\r\n" + '\0', "");
                }
                return str;
            }

            catch (Exception ex)
            {
                WelbeBex.WriteLine(this.mbWelbeBex, "clsReader.formatResponse() rethrowing Exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends without waiting for a reply. With rawsend the text goes out unchanged; otherwise
        /// it gets the code-1 prefix and, if missing, a trailing \r\n, the same framing SendReceive
        /// uses. Transport errors are rethrown with "Exception sending data: " in front of the
        /// original message.
        /// </summary>
        public void Send(string data, bool rawsend)
        {
            lock (this.moAsyncLock)
            {
                if (!this.mbConnected)
                {
                    throw new Exception("Not connected");
                }
                string str = "";
                if (rawsend)
                {
                    str = data;
                }
                else
                {
                    if (data.EndsWith("\r\n"))
                    {
                        str = Convert.ToChar((short)1) + data;
                    }
                    else
                    {
                        str = Convert.ToChar((short)1) + data + "\r\n";
                    }
                }
                try
                {
                    if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                    {
                        this.mSerialCom.Send(str);
                    }
                    else
                    {
                        this.mTelnetCom.Send(str);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Exception sending data: " + ex.Message, ex.InnerException);
                }
            }
        }

        /// <summary>
        /// Attaches or detaches this object's handlers on the serial or TCP transport. The argument
        /// only picks the branch by its type; the handlers go on the current mSerialCom or
        /// mTelnetCom field, so that field must already hold the intended instance. Removing with a
        /// new delegate works because delegates to the same method on the same object compare
        /// equal.
        /// </summary>
        private void subscribeToTransportEvents(object transport, bool state)
        {
            if (transport is CAlienComPort2)
            {
                if (state)
                {
                    this.mSerialCom.Connected += new ConnectDelegate(this.mSerialCom_Connected);
                    this.mSerialCom.Disconnected += new DisconnectDelegate(this.mSerialCom_Disconnected);
                    this.mSerialCom.DataReceived += new DataDelegate(this.mSerialCom_DataReceived);
                    this.mSerialCom.MessageReceived += new MessageDelegate(this.mSerialCom_MessageReceived);
                }
                else
                {
                    this.mSerialCom.Connected -= new ConnectDelegate(this.mSerialCom_Connected);
                    this.mSerialCom.Disconnected -= new DisconnectDelegate(this.mSerialCom_Disconnected);
                    this.mSerialCom.DataReceived -= new DataDelegate(this.mSerialCom_DataReceived);
                    this.mSerialCom.MessageReceived -= new MessageDelegate(this.mSerialCom_MessageReceived);
                }
                return;
            }
            if (state)
            {
                this.mTelnetCom.DataReceived += new DataDelegate(this.mTelnetCom_DataReceived);
                this.mTelnetCom.MessageReceived += new MessageDelegate(this.mTelnetCom_MessageReceived);
                this.mTelnetCom.Disconnected += new DisconnectDelegate(this.mTelnetCom_Disconnected);
            }
            else
            {
                this.mTelnetCom.DataReceived -= new DataDelegate(this.mTelnetCom_DataReceived);
                this.mTelnetCom.MessageReceived -= new MessageDelegate(this.mTelnetCom_MessageReceived);
                this.mTelnetCom.Disconnected -= new DisconnectDelegate(this.mTelnetCom_Disconnected);
            }
        }

        /// <summary>
        /// Opens a second serial port with the host baud rate and timeout. Its messages flow
        /// through mSerialCom_MessageReceived and so reach MessageReceived, the queue or
        /// AlienChannelDown just like messages from the main port. Any earlier notification port is
        /// closed first.
        /// </summary>
        internal void OpenSerialPortForNotifications(string com)
        {
            this.CloseSerialPortForNotifications();
            this.mSecondaryCom = new CAlienComPort2(this.mbWelbeBex);
            this.mSecondaryCom.PortName = com;
            this.mSecondaryCom.BaudRate = this.miBaudRate;
            this.mSecondaryCom.Timeout = this.miComTimeout;
            this.mSecondaryCom.MessageReceived += new MessageDelegate(this.mSerialCom_MessageReceived);
            this.mSecondaryCom.Open();
        }

        /// <summary>
        /// Name of the notification port, or null while that port is not connected.
        /// </summary>
        internal string SerialNotifyPortName
        {
            get
            {
                if (!this.mSecondaryCom.IsConnected)
                {
                    return null;
                }
                return this.mSecondaryCom.PortName;
            }
        }

        /// <summary>
        /// Detaches the handler from the notification port and closes it. Does nothing when the
        /// port is null or not connected, so it can be called repeatedly.
        /// </summary>
        internal void CloseSerialPortForNotifications()
        {
            if ((this.mSecondaryCom != null) && this.mSecondaryCom.IsConnected)
            {
                this.mSecondaryCom.MessageReceived -= new MessageDelegate(this.mSerialCom_MessageReceived);
                this.mSecondaryCom.Close(true);
            }
        }

        /// <summary>
        /// Opens the named serial port at the current host baud rate.
        /// </summary>
        public void OpenCOMport(string com)
        {
            this.openCOMport(com, this.miBaudRate);
        }

        /// <summary>
        /// Opens the named serial port at the given baud rate, which also becomes the host baud
        /// rate.
        /// </summary>
        public void OpenCOMport(string com, int baudrate)
        {
            this.openCOMport(com, baudrate);
        }

        /// <summary>
        /// Opens the serial port directly, without the prompt check and Get Readername test that
        /// Connect runs. It closes any open connection, removes the handlers from the old port,
        /// opens a new port and marks the link up. Connected is raised before the new port's
        /// handlers are attached.
        /// </summary>
        private void openCOMport(string com, int baudrate)
        {
            this.miBaudRate = baudrate;
            // A missing colon is added, so "COM3" and "COM3:" both become "COM3:".
            this.msComPort = com.EndsWith(":") ? com : (com + ":");
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.mReaderInfo.InterfaceType = ComInterface.enumSerial;
            if (this.mSerialCom != null)
            {
                this.mSerialCom.Connected -= new ConnectDelegate(this.mSerialCom_Connected);
                this.mSerialCom.Disconnected -= new DisconnectDelegate(this.mSerialCom_Disconnected);
                this.mSerialCom.DataReceived -= new DataDelegate(this.mSerialCom_DataReceived);
                this.mSerialCom.MessageReceived -= new MessageDelegate(this.mSerialCom_MessageReceived);
            }
            this.mSerialCom = new CAlienComPort2(this.mbWelbeBex);
            this.mSerialCom.BaudRate = this.miBaudRate;
            this.mSerialCom.PortName = this.msComPort;
            this.mSerialCom.Timeout = this.miComTimeout;
            this.mSerialCom.Open(this.SerialPort);
            // The single character after "COM" is parsed as the port number, so "COM3:" gives 3.
            this.mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));
            this.mbConnected = true;
            if (this.connectedHandler != null)
            {
                try
                {
                    this.connectedHandler();
                }
                catch { }
            }
            this.mSerialCom.Connected += new ConnectDelegate(this.mSerialCom_Connected);
            this.mSerialCom.Disconnected += new DisconnectDelegate(this.mSerialCom_Disconnected);
            this.mSerialCom.DataReceived += new DataDelegate(this.mSerialCom_DataReceived);
            this.mSerialCom.MessageReceived += new MessageDelegate(this.mSerialCom_MessageReceived);
        }

        /// <summary>
        /// Opens the transport that InterfaceType selects and reports the outcome as a status
        /// string instead of throwing: Already connected, Connected or a failure text. On serial,
        /// the reader must answer a prompt and a Get Readername test before the link counts as
        /// connected; on TCP, Open only has to return zero.
        /// </summary>
        public override string Connect()
        {
            string str = null;
            if (this.mbConnected)
            {
                return "Already connected";
            }
            try
            {
                int num;
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    if (this.mSerialCom != null)
                    {
                        // The old port is unwired and disposed, and the thread then waits 1000 ms
                        // before a new port is created under the same name.
                        WelbeBex.WriteLine(this.mbWelbeBex, "Disposing mSerialCom.");
                        this.subscribeToTransportEvents(this.mSerialCom, false);
                        this.mSerialCom.Dispose();
                        Thread.Sleep(1000);
                    }
                    this.mSerialCom = new CAlienComPort2(this.mbWelbeBex);
                    this.mSerialCom.BaudRate = this.miBaudRate;
                    this.mSerialCom.PortName = this.msComPort;
                    this.mSerialCom.Timeout = this.miComTimeout;
                    // Open must return 0; any other code is treated as a failure and reported
                    // through the catch block.
                    if ((num = this.mSerialCom.Open(this.SerialPort)) != 0)
                    {
                        throw new Exception("Can't open " + this.msComPort);
                    }
                    this.mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));
                    // A bare line break must draw a ">" prompt within the 10000 limit given to the
                    // port. A null result means no prompt arrived, and the port is closed again.
                    if ((str = this.mSerialCom.SendReadToWithTimeout("\r\n", ">", 10000)) == null)
                    {
                        this.mSerialCom.Close(true);
                        this.mbConnected = false;
                        throw new Exception("Can't initiate communication with reader.");
                    }
                    Thread.Sleep(20);
                    // The flag is set before the test command and then recomputed from whether a
                    // reply came back.
                    this.mbConnected = true;
                    string Str = "" + Convert.ToChar((short)1) + "Get Readername\r\n";
                    // Get Readername goes out with the code-1 prefix, and its reply must end in
                    // \r\n\0 within a limit of 1000.
                    string strResponse = this.mSerialCom.SendReadToWithTimeout(Str, "\r\n\0", 1000);
                    this.mbConnected = strResponse != null;
                    if (!this.mbConnected)
                    {
                        this.mSerialCom.Close(true);
                        this.mbConnected = false;
                        WelbeBex.WriteLine(this.mbWelbeBex, "\tclsReader.Connect(): Testing command timed out! - Disconnected.");
                    }
                    else
                    {
                        int index = strResponse.IndexOf("=");
                        // Either a "name = value" reply or "command not understood" shows that a
                        // reader is answering. Only then is Connected raised, are handlers
                        // attached and is listening started, so a failed attempt leaves no
                        // handlers on the port.
                        if ((index >= 0) || (strResponse.ToLower().IndexOf("command not understood") != -1))
                        {
                            str = "Connected";
                            if (this.connectedHandler != null)
                            {
                                try
                                {
                                    this.connectedHandler();
                                }
                                catch { }
                            }
                            this.subscribeToTransportEvents(this.mSerialCom, true);
                            this.mSerialCom.StartListening();
                        }
                        else
                        {
                            this.mSerialCom.Close(true);
                            this.mbConnected = false;
                            WelbeBex.WriteLine(this.mbWelbeBex, "\tclsReader.Connect(): Invalid response to testing command: " + strResponse + " - Disconnected.");
                            return "Can't connect.  Test command returned: " + strResponse;
                        }
                    }
                }
                else
                {
                    if (this.mTelnetCom != null)
                    {
                        this.subscribeToTransportEvents(this.mTelnetCom, false);
                    }
                    // The new TCP client gets the current timeout. The old client's handlers were
                    // removed just before, so the old client no longer calls into this object.
                    this.mTelnetCom = new cTcpClient(this.mbWelbeBex);
                    this.mTelnetCom.Timeout = this.miComTimeout;
                    int num2;
                    if ((num2 = this.mTelnetCom.Open(this.mReaderInfo.IPAddress, this.mReaderInfo.TelnetPort)) == 0)
                    {
                        this.mbConnected = true;
                        str = "Connected";
                        // Waits ConnectionTime before announcing the connection and attaching the
                        // handlers.
                        Thread.Sleep(this.miConnectionTime);
                        if (this.connectedHandler != null)
                        {
                            try
                            {
                                this.connectedHandler();
                            }
                            catch { }
                        }
                        this.subscribeToTransportEvents(this.mTelnetCom, true);
                    }
                    else
                    {
                        str = "Can't connect";
                        this.mbConnected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, an open serial port is closed and the exception text is returned as
                // the status.
                if ((this.mSerialCom != null) && this.mSerialCom.IsConnected)
                {
                    this.mSerialCom.Close(true);
                }
                this.mbConnected = false;
                str = "Alien caught exception: " + ex.Message;
                WelbeBex.WriteLine(this.mbWelbeBex, "clsReader.Open() caught: " + ex.Message);
            }
            return str;
        }

        /// <summary>
        /// Older connect path. On serial it runs only the Get Readername check through TransactSync
        /// and needs an '=' in the reply; on TCP it relies on IsConnected after Open. It returns
        /// status strings like Connect but does not call StartListening on the serial port.
        /// </summary>
        [Obsolete("This method is obsolete.", false)]
        public string ConnectEasy()
        {
            string str = "";
            if (this.mbConnected)
            {
                return "Already connected";
            }
            try
            {
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    if (this.mSerialCom != null)
                    {
                        this.subscribeToTransportEvents(this.mSerialCom, false);
                    }
                    this.mSerialCom = new CAlienComPort2(this.mbWelbeBex);
                    this.mSerialCom.BaudRate = this.miBaudRate;
                    this.mSerialCom.PortName = this.msComPort;
                    this.mSerialCom.Timeout = this.miComTimeout;
                    this.mSerialCom.Open(this.SerialPort);
                    this.mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));
                    Thread.Sleep(10);
                    this.mbConnected = true;
                    string str2 = this.mSerialCom.TransactSync("" + this.oneChar + "Get Readername\r\n");
                    // A null or empty reply, or one without '=', closes the port again and returns
                    // a failure text.
                    if (this.mbConnected && !string.IsNullOrEmpty(str2))
                    {
                        int index = str2.IndexOf("=");
                        if (index >= 0)
                        {
                            str = "Connected";
                            if (this.connectedHandler != null)
                            {
                                try
                                {
                                    this.connectedHandler();
                                }
                                catch { }
                            }
                            this.subscribeToTransportEvents(this.mSerialCom, true);
                        }
                        else
                        {
                            this.mbConnected = false;
                            this.mSerialCom.Close(true);
                            WelbeBex.WriteLine(this.mbWelbeBex, "\tclsReaderOpent(): No Response on open " + this.mSerialCom.PortName + " - Disconnected.");
                            return "Can't connect";
                        }
                    }
                    else
                    {
                        this.mbConnected = false;
                        this.mSerialCom.Close(true);
                        return "Testing string failed when connecting - Disconnected.";
                    }
                }
                else
                {
                    if (this.mTelnetCom != null)
                    {
                        this.subscribeToTransportEvents(this.mTelnetCom, false);
                        // Unlike Connect, this path also disposes the old TCP client before
                        // creating a new one.
                        this.mTelnetCom.Dispose();
                    }
                    this.mTelnetCom = new cTcpClient(this.mbWelbeBex);
                    this.mTelnetCom.Timeout = this.miComTimeout;
                    this.mTelnetCom.Open(this.mReaderInfo.IPAddress, this.mReaderInfo.TelnetPort);
                    this.mbConnected = this.mTelnetCom.IsConnected;
                    if (this.mbConnected)
                    {
                        str = "Connected";
                        Thread.Sleep(this.miConnectionTime);
                        if (this.connectedHandler != null)
                        {
                            try
                            {
                                this.connectedHandler();
                            }
                            catch { }
                        }
                        this.subscribeToTransportEvents(this.mTelnetCom, true);
                    }
                    else
                    {
                        str = "Can't connect";
                        this.mbConnected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                if ((this.mSerialCom != null) && this.mSerialCom.IsConnected)
                {
                    this.mSerialCom.Close(true);
                }
                this.mbConnected = false;
                str = "Alien caught exception: " + ex.Message;
                WelbeBex.WriteLine(this.mbWelbeBex, "clsReader.Open()caught Exception: " + ex.Message);
            }
            return str;
        }

        /// <summary>
        /// Sets up the network target, connects and logs in with one call. It throws "Connection
        /// failed." unless Connect returns exactly "Connected". If the login is refused, it
        /// disconnects before throwing. It does not adjust the TCP renew interval the way Login
        /// does.
        /// </summary>
        public void ConnectAndLogin(string ipaddress, int iport, string username, object password)
        {
            this.InitOnNetwork(ipaddress, iport);
            if (this.Connect() == "Connected")
            {
                if (!this.secureLogin(username, password))
                {
                    this.Disconnect();
                    throw new Exception("Login failed.  Disconnected.");
                }
            }
            else
            {
                throw new Exception("Connection failed.");
            }
        }

        /// <summary>
        /// Returns false when not connected, and true on serial without sending anything. On TCP,
        /// after a successful login it reads NetworkTimeout to set the renew interval; if that step
        /// fails, the result is false even though the login itself succeeded.
        /// </summary>
        public bool Login(string username, string password)
        {
            bool flag = false;
            if (!this.mbConnected)
            {
                return false;
            }
            if (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP)
            {
                flag = this.secureLogin(username, password);
                if (flag)
                {
                    try
                    {
                        this.adjustNetworkRenewInterval(null);
                    }
                    catch (Exception)
                    {
                        flag = false;
                    }
                }
                return flag;
            }
            return true;
        }

        /// <summary>
        /// Sets the TCP client's RenewInterval to the reader's NetworkTimeout minus 5, times 1000,
        /// so a timeout of 90 gives (90 - 5) * 1000 = 85000. With no argument, the value comes from
        /// Get NetworkTimeout, which formatResponse reduces to the number alone. Parse failures and
        /// command failures are rethrown with a "Failed to adjustNetworkRenewInterval" prefix.
        /// </summary>
        private void adjustNetworkRenewInterval(string sTimeout)
        {
            string str = string.IsNullOrEmpty(sTimeout) ? "NULL" : sTimeout;
            WelbeBex.WriteLine(this.mbWelbeBex, "In adjustNetworkRenewInterval() with sTimeout = " + str);
            try
            {
                if (string.IsNullOrEmpty(sTimeout))
                {
                    sTimeout = this.SendReceive("Get NetworkTimeout", false);
                }
                long num = (long.Parse(sTimeout) - 5L) * 1000L;
                // The property is written only when the computed value differs from the current
                // one.
                if (num != this.mTelnetCom.RenewInterval)
                {
                    this.mTelnetCom.RenewInterval = num;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to adjustNetworkRenewInterval.  Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the credentials through the TCP client's login and fails only when the reply
        /// contains "invalid" in any letter case. The reply text starts out as "Invalid login.", so
        /// a null password or an exception from login also counts as a failure. Every failure is
        /// passed to Disconnected subscribers with that text.
        /// </summary>
        private bool secureLogin(object username, object password)
        {
            bool flag = false;
            string str = "Invalid login.";
            string str2 = null;
            string userName = username as string;
            try
            {
                if (password != null)
                {
                    str2 = password as string;
                    this.msPassword = password as string;
                    str = this.mTelnetCom.login(userName, str2);
                }
            }
            catch (Exception ex)
            {
                WelbeBex.WriteLine(this.mbWelbeBex, "Exception in secureLogin(): " + ex.Message);
            }
            finally
            {
                str2 = null;
            }
            if ((str != null) && (str.ToLower().IndexOf("invalid") != -1))
            {
                if (this.disconnectedHandler != null)
                {
                    try
                    {
                        this.disconnectedHandler(str);
                    }
                    catch { }
                }
                flag = false;
                return flag;
            }
            flag = true;
            return flag;
        }

        /// <summary>
        /// Kept for compatibility. Sends nothing and returns null.
        /// </summary>
        [Obsolete("This method is obsolete.")]
        public string ClearCommBuffer()
        {
            string str = null;
            return str;
        }

        /// <summary>
        /// Sends Save and returns the formatted reply.
        /// </summary>
        public string SaveSettings()
        {
            return this.SendReceive("Save", false);
        }

        /// <summary>
        /// Replaces the settings object through ReaderSettings, which also rebuilds SerialPort from
        /// its ComPort. The cast throws if the object is not a ReaderInfo.
        /// </summary>
        public void WriteSettings([In] IReaderInfo readerInfo)
        {
            this.ReaderSettings = (ReaderInfo)readerInfo;
        }

        /// <summary>
        /// Selects serial without changing the port name. Any open connection is closed first, so
        /// the next Connect opens the serial port.
        /// </summary>
        public void InitOnCom()
        {
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.mReaderInfo.InterfaceType = ComInterface.enumSerial;
            this.mbConnected = false;
        }

        /// <summary>
        /// Selects serial on "COM" plus the port number plus a colon, so 4 gives "COM4:".
        /// </summary>
        public void InitOnCom(int portnum)
        {
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.mReaderInfo.ComPort = portnum;
            this.msComPort = "COM" + portnum.ToString() + @":";
            this.mReaderInfo.InterfaceType = ComInterface.enumSerial;
            this.mbConnected = false;
        }

        /// <summary>
        /// As the one-argument overload, and also sets both the host baud rate and the baud rate
        /// stored in mReaderInfo.
        /// </summary>
        public void InitOnCom(int portnum, int baudrate)
        {
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.mReaderInfo.ComPort = portnum;
            this.msComPort = "COM" + portnum.ToString() + @":";
            this.miBaudRate = baudrate;
            this.mReaderInfo.BaudRate = baudrate;
            this.mReaderInfo.InterfaceType = ComInterface.enumSerial;
            this.mbConnected = false;
        }

        /// <summary>
        /// Stores the address and port and selects TCP. Nothing is opened until Connect is called.
        /// </summary>
        public void InitOnNetwork(string ipaddress, int iport)
        {
            if (this.mbConnected)
            {
                this.Disconnect();
            }
            this.mReaderInfo.IPAddress = ipaddress;
            this.mReaderInfo.TelnetPort = iport;
            this.mReaderInfo.InterfaceType = ComInterface.enumTCPIP;
            this.mbConnected = false;
        }

        /// <summary>
        /// Kept for compatibility; does nothing.
        /// </summary>
        [Obsolete("This method is obsolete since if connected the TCP client is always listening.", false)]
        public void StartListen()
        {
        }

        /// <summary>
        /// Kept for compatibility; does nothing.
        /// </summary>
        [Obsolete("This method is obsolete since if connected the TCP client is always listening.", false)]
        public void StopListen()
        {
        }

        /// <summary>
        /// Returns the Help reply after formatResponse, so a reply containing exactly one '=' is
        /// cut to the text after it.
        /// </summary>
        public string Help()
        {
            return this.SendReceive("Help", false);
        }

        /// <summary>
        /// Raises the command timeout to 60000 for FactorySettings, then puts the previous value
        /// back once the reply arrives.
        /// </summary>
        public string FactorySettings()
        {
            int num = this.ComTimeOutInterval;
            this.ComTimeOutInterval = 60000;
            string response = this.SendReceive("FactorySettings", false);
            this.ComTimeOutInterval = num;
            return response;
        }

        /// <summary>
        /// The address is trimmed before being appended to the Ping command.
        /// </summary>
        public string Ping(string saddress)
        {
            return this.SendReceive("Ping " + saddress.Trim(), false);
        }

        /// <summary>
        /// Parses a text tag list only when the reader's TagListFormat reply contains Text, which
        /// costs one extra command round trip. Each parsed entry is wrapped in a new TagInfo.
        /// Returns false, with aTagList left null, when the format differs or nothing was parsed.
        /// </summary>
        public bool ParseTagList(string sTagList, out ITagInfo[] aTagList)
        {
            aTagList = null;
            string strFormat = this.SendReceive("Get TagListFormat", false);
            if (strFormat.IndexOf("Text") == -1)
            {
                return false;
            }
            TagInfo[] info;
            if (AlneLin.ParseTextTagList(sTagList, out info) > 0)
            {
                aTagList = new ITagInfo[info.Length];
                for (int i = 0; i < info.Length; i++)
                {
                    aTagList[i] = new TagInfo(info[i]);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same flow as ParseTagList, but requires XML in the TagListFormat reply and uses the XML
        /// parser from AlneLin.
        /// </summary>
        public bool ParseXMLTagList(string data, out ITagInfo[] aTagList, bool bAppendList)
        {
            aTagList = null;
            string strFormat = this.SendReceive("Get TagListFormat", false);
            if (strFormat.IndexOf("XML") == -1)
            {
                return false;
            }
            TagInfo[] info;
            if (AlneLin.ParseXMLTagList(data, out info) > 0)
            {
                aTagList = new ITagInfo[info.Length];
                for (int i = 0; i < info.Length; i++)
                {
                    aTagList[i] = new TagInfo(info[i]);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Passes the input straight to AlneLin without asking the reader for its format.
        /// </summary>
        public TagInfo[] ParseCustomTagList(string customFormat, string taglist)
        {
            return AlneLin.ParseCustomTagList(customFormat, taglist);
        }

        /// <summary>
        /// Single-tag counterpart of ParseCustomTagList; it also makes no reader round trip.
        /// </summary>
        public TagInfo ParseCustomTag(string customFormat, string tag)
        {
            return AlneLin.ParseCustomTag(customFormat, tag);
        }

        public string ClearTagList()
        {
            return this.SendReceive("Clear TagList", false);
        }

        public string AutoModeTriggerNow()
        {
            return this.SendReceive("AutoModeTriggerNow", false);
        }

        /// <summary>
        /// The reply is discarded; failure is reported only by an exception from SendReceive.
        /// </summary>
        public void AutoModeReset()
        {
            this.SendReceive("AutoModeReset", false);
        }

        /// <summary>
        /// As AutoModeReset, only an exception reports a failure.
        /// </summary>
        public void NotifyNow()
        {
            this.SendReceive("NotifyNow", false);
        }

        /// <summary>
        /// An empty or blank argument sends ProgramEPC alone; otherwise the command becomes
        /// ProgramEPC = bytes. The ProgramUser, ProgramAndLock and password methods below follow
        /// the same rule.
        /// </summary>
        public string ProgramEPC(string epcBytes)
        {
            return this.SendReceive("ProgramEPC" + ((epcBytes == null) || (epcBytes.Trim() == "") ? "" : (" = " + epcBytes)), false);
        }

        public string ProgramUser(string userBytes)
        {
            return this.SendReceive("ProgramUser" + ((userBytes == null) || (userBytes.Trim() == "") ? "" : (" = " + userBytes)), false);
        }

        public string ProgramAndLockEPC(string epcBytes)
        {
            return this.SendReceive("ProgramAndLockEPC" + ((epcBytes == null) || (epcBytes.Trim() == "") ? "" : (" = " + epcBytes)), false);
        }

        public string ProgramAndLockUser(string userBytes)
        {
            return this.SendReceive("ProgramAndLockUser" + ((userBytes == null) || (userBytes.Trim() == "") ? "" : (" = " + userBytes)), false);
        }

        public string ProgramKillPwd(string killPwdBytes)
        {
            return this.SendReceive("ProgramKillPwd" + ((killPwdBytes == null) || (killPwdBytes.Trim() == "") ? "" : (" = " + killPwdBytes)), false);
        }

        public string ProgramAccessPwd(string accessPwdBytes)
        {
            return this.SendReceive("ProgramAccessPwd" + ((accessPwdBytes == null) || (accessPwdBytes.Trim() == "") ? "" : (" = " + accessPwdBytes)), false);
        }

        /// <summary>
        /// Builds Lock followed by the enum member's name, adding " = " and the access password
        /// when one is given.
        /// </summary>
        public string Lock(eLockTarget lockTarget, string accessPwd)
        {
            string str = (accessPwd == null) || (accessPwd.Trim() == "") ? "" : (" = " + accessPwd);
            string str2 = "Lock" + lockTarget.ToString();
            return this.SendReceive(str2 + str, false);
        }

        /// <summary>
        /// Builds the command the same way as Lock, with the Unlock prefix.
        /// </summary>
        public string Unlock(eLockTarget lockTarget, string accessPwd)
        {
            string str = (accessPwd == null) || (accessPwd.Trim() == "") ? "" : (" = " + accessPwd);
            string str2 = "Unlock" + lockTarget.ToString();
            return this.SendReceive(str2 + str, false);
        }

        public string ClearIOList()
        {
            return this.SendReceive("Clear IOList", false);
        }

        /// <summary>
        /// Converts the RFAttenuation reply to a percentage as 2^(-attenuation / 30) * 100,
        /// truncated, so 30 gives 50, 60 gives 25 and 0 gives 100. Results below 4 are reported as
        /// 0; 150, for example, gives 3, which becomes 0.
        /// </summary>
        public int GetAntennaPower(string antennaName)
        {
            if (antennaName == null)
            {
                antennaName = "";
            }
            int num = -1;
            string str = null;
            str = this.SendReceive("get RFAttenuation " + antennaName, false);
            // Any reply containing "error" in any letter case is thrown, including lowercase forms
            // that SendReceive lets through.
            if (str.ToLower().IndexOf("error") != -1)
            {
                throw new Exception(str);
            }
            double num2 = 0.0;
            // When the reply holds a space, only the number after it is parsed, so a reply of "1
            // 30" yields 30.
            int index = str.Trim().IndexOf(" ");
            if (index > 0)
            {
                num2 = double.Parse(str.Substring(index + 1));
            }
            else
            {
                num2 = double.Parse(str.Trim());
            }
            num = (int)(Math.Pow(2.0, -(num2 / 30.0)) * 100.0);
            // A negative attenuation would produce more than 100, and such a value is rejected.
            if (num > 100)
            {
                throw new Exception("Error calculating percent value: " + num + " for attenuation = " + num2);
            }
            if (num < 4)
            {
                num = 0;
            }
            return num;
        }

        /// <summary>
        /// Inverse of GetAntennaPower: the attenuation is -30 * log2(percent / 100), truncated, so
        /// 50 gives 30 and 100 gives 0. Below 4 percent the formula is skipped, which also keeps 0
        /// away from Log10. A non-empty antenna name must parse as an integer.
        /// </summary>
        public void SetAntennaPower(string antennaName, int percent)
        {
            int num = 0;
            if (percent > 100)
            {
                throw new Exception("Value for 'percent' must be <= 100.");
            }
            if (percent < 4)
            {
                string str = this.SendReceive("Get ReaderType", false);
                // If the ReaderType reply contains 780 or 640 the attenuation used is 160;
                // otherwise it is 150.
                num = ((str.IndexOf("780") != -1) || (str.IndexOf("640") != -1)) ? 160 : 150;
            }
            else if (string.IsNullOrEmpty(antennaName))
            {
                antennaName = "";
            }
            else
            {
                int num2 = -1;
                try
                {
                    num2 = int.Parse(antennaName);
                }
                catch { }
                if (num2 == -1)
                {
                    throw new Exception("Invalid antenna name: " + antennaName);
                }
            }
            if (num == 0)
            {
                double num3 = ((double)percent) / 100.0;
                // For 25 percent: log10(0.25) / log10(2) is -2, and -30 * -2 gives an attenuation
                // of 60.
                num = (int)(-30.0 * (Math.Log10(num3) / Math.Log10(2.0)));
            }
            // Antenna "1" at 50 percent sends "RFAttenuation = 1 30". With no antenna name, that
            // part of the command is empty.
            string strCmdFromReader = "RFAttenuation = " + antennaName + " " + num;
            if (strCmdFromReader != null)
            {
                this.SendReceive(strCmdFromReader, false);
            }
        }

        /// <summary>
        /// True only when the formatted reply is exactly "1".
        /// </summary>
        public bool IsAntennaConnected(string antenna)
        {
            return (this.SendReceive("Get AntennaStatus " + antenna, false) == "1");
        }

        /// <summary>
        /// Returns MaxAntenna + 1 flags, where flag i is true when the digits of i appear anywhere
        /// in the AntennaStatus reply. With MaxAntenna 3 and the reply "0 2", the result is true,
        /// false, true, false.
        /// </summary>
        public bool[] GetAllAntennaStatus()
        {
            string str = this.SendReceive("Get MaxAntenna", false);
            int num3 = int.Parse(str.Trim());
            bool[] flagArray = new bool[num3 + 1];
            string str2 = this.SendReceive("Get AntennaStatus", false);
            for (int i = 0; i <= num3; i++)
            {
                if (str2.IndexOf(i.ToString()) != -1)
                {
                    flagArray[i] = true;
                }
            }
            return flagArray;
        }

        public string HeartbeatNow()
        {
            return this.SendReceive(("HeartbeatNow"), false);
        }

        /// <summary>
        /// The count is appended only when it is positive; 0 or less sends G2Wake alone.
        /// </summary>
        public void G2Wake(int times)
        {
            string str = "G2Wake";
            if (times > 0)
            {
                this.SendReceive(str + " " + times.ToString(), false);
            }
            else
            {
                this.SendReceive(str, false);
            }
        }

        public string Service(string serviceName, string command)
        {
            return this.SendReceive(("Service " + serviceName + " " + command), false);
        }

        /// <summary>
        /// AlneLin.convertBank2String converts the bank, and a null result throws before anything
        /// is sent. The word pointer and length go out as given.
        /// </summary>
        public string G2Read(eG2Bank bank, string wordPtr, string wordLen)
        {
            string str = AlneLin.convertBank2String(bank);
            if (str == null)
            {
                throw new Exception("Invalid parameter: bank.");
            }
            return this.SendReceive("G2Read=" + str + " " + wordPtr + " " + wordLen, false);
        }

        /// <summary>
        /// Uses the same bank check as G2Read; the reply is discarded.
        /// </summary>
        public void G2Write(eG2Bank bank, string wordPtr, string data)
        {
            string str = AlneLin.convertBank2String(bank);
            if (str == null)
            {
                throw new Exception("Invalid parameter: bank.");
            }
            this.SendReceive("G2Write=" + str + " " + wordPtr + " " + data, false);
        }

        /// <summary>
        /// An empty or blank map sends ProgramAlienImage alone; otherwise the map follows an '='.
        /// </summary>
        public void ProgramAlienImage(string map)
        {
            if ((map == null) || (map.Trim() == ""))
            {
                this.SendReceive("ProgramAlienImage", false);
            }
            else
            {
                this.SendReceive("ProgramAlienImage=" + map, false);
            }
        }

        /// <summary>
        /// Parses the TagStats? reply line by line. Each line starting with A becomes one entry,
        /// and a final Device entry sums every counter, so lines with ReadCount 5 and 7 give a
        /// Device ReadCount of 12. Other lines are skipped, and a parse failure is logged and
        /// rethrown.
        /// </summary>
        public List<AlienStatistics> GetStatistics()
        {
            List<AlienStatistics> list = new List<AlienStatistics>(5);
            string statistics = this.getStatistics();
            // After trimming, the reply is split at each \r\n, \r or \n.
            string[] strArray = Regex.Split(statistics.Trim(), @"\r\n|\r|\n");
            long readCount = 0;
            long uniqueReadCount = 0L;
            long failedReadCount = 0L;
            long writeCount = 0L;
            long failedWriteCount = 0L;
            long lockCount = 0L;
            long failedLockCount = 0L;
            long killCount = 0L;
            long failedKillCount = 0L;
            for (int i = 0; i < strArray.Length; i++)
            {
                if (strArray[i].StartsWith("A"))
                {
                    try
                    {
                        AlienStatistics item = new AlienStatistics(strArray[i]);
                        readCount += item.ReadCount;
                        uniqueReadCount += item.UniqueReadCount;
                        failedReadCount += item.FailedReadCount;
                        writeCount += item.WriteCount;
                        failedWriteCount += item.FailedWriteCount;
                        lockCount += item.LockCount;
                        failedLockCount += item.FailedLockCount;
                        killCount += item.KillCount;
                        failedKillCount += item.FailedKillCount;
                        list.Add(item);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        WelbeBex.WriteLine(this.mbWelbeBex, ex.Message);
                        throw;
                    }
                }
            }
            list.Add(new AlienStatistics("Device", readCount, uniqueReadCount, failedReadCount, writeCount, failedWriteCount, lockCount, failedLockCount,
              killCount, failedKillCount));
            return list;
        }

        /// <summary>
        /// Returns the entry for the first line whose second character equals antenna, so "1"
        /// matches a line beginning A1. Only one character is compared. Returns null for a null
        /// antenna or when no line matches.
        /// </summary>
        public AlienStatistics GetStatistics(string antenna)
        {
            if (antenna == null)
            {
                return null;
            }
            AlienStatistics item = null;
            string statistics = this.getStatistics();
            string[] strArray = Regex.Split(statistics.Trim(), @"\r\n|\r|\n");
            for (int i = 0; i < strArray.Length; i++)
            {
                string a = strArray[i].Substring(1, 1);
                if (antenna == a)
                {
                    item = new AlienStatistics(strArray[i]);
                    break;
                }
            }
            return item;
        }

        /// <summary>
        /// Both GetStatistics overloads read from this one command.
        /// </summary>
        private string getStatistics()
        {
            return this.SendReceive("TagStats?", false);
        }

        /// <summary>
        /// The four values are joined with single spaces after "BlinkLED = " and sent as given.
        /// </summary>
        public void BlinkLED(string mask1, string mask2, string duration, string count)
        {
            this.SendReceive("BlinkLED = " + mask1 + " " + mask2 + " " + duration + " " + count, false);
        }

        // Properties
        public string Function
        {
            // Like the plain properties that follow, the getter returns SendReceive's formatted
            // reply, normally the text after '='. The setter sends Set plus the name and value and
            // discards the reply, so errors appear only as exceptions from SendReceive.
            get
            {
                return this.SendReceive("Get Function", false);
            }
            set
            {
                this.SendReceive("Set Function = " + value, false);
            }
        }

        public string Info
        {
            get
            {
                return this.SendReceive("I", false);
            }
        }

        public string UserName
        {
            get
            {
                return this.SendReceive("Get UserName", false);
            }
            set
            {
                this.SendReceive("Set UserName=" + value, false);
            }
        }

        public string Password
        {
            get
            {
                return this.SendReceive("Get Password", false);
            }
            set
            {
                this.SendReceive("Set Password=" + value, false);
            }
        }

        public string Antenna
        {
            get
            {
                return this.SendReceive("Get Antenna", false);
            }
            set
            {
                this.SendReceive("Set Antenna=" + value, false);
            }
        }

        /// <summary>
        /// int.Parse throws a FormatException when the reply is not a plain integer. Every int
        /// property below behaves the same way.
        /// </summary>
        public int MaxAntenna
        {
            get
            {
                return int.Parse(this.SendReceive("Get MaxAntenna", false));
            }
        }

        public string AntennaSequence
        {
            get
            {
                return this.SendReceive("Get AntennaSequence", false);
            }
            set
            {
                this.SendReceive("Set AntennaSequence=" + value, false);
            }
        }

        public string ProgAntenna
        {
            get
            {
                return this.SendReceive("Get ProgAntenna", false);
            }
            set
            {
                this.SendReceive("Set ProgAntenna=" + value, false);
            }
        }

        /// <summary>
        /// Setting DHCP, IPAddress, Gateway, Netmask or DNS only sends the command. The connection
        /// settings in mReaderInfo are left unchanged.
        /// </summary>
        public string DHCP
        {
            get
            {
                return this.SendReceive("Get DHCP", false);
            }
            set
            {
                this.SendReceive("Set DHCP=" + value, false);
            }
        }

        public string IPAddress
        {
            get
            {
                return this.SendReceive("Get IPAddress", false);
            }
            set
            {
                this.SendReceive("Set IPAddress=" + value, false);
            }
        }

        public string Gateway
        {
            get
            {
                return this.SendReceive("Get Gateway", false);
            }
            set
            {
                this.SendReceive("Set Gateway=" + value, false);
            }
        }

        public string Netmask
        {
            get
            {
                return this.SendReceive("Get Netmask", false);
            }
            set
            {
                this.SendReceive("Set Netmask=" + value, false);
            }
        }

        public string DNS
        {
            get
            {
                return this.SendReceive("Get DNS", false);
            }
            set
            {
                this.SendReceive("Set DNS=" + value, false);
            }
        }

        public string MACAddress
        {
            get
            {
                return this.SendReceive("Get MACAddress", false);
            }
        }

        /// <summary>
        /// Besides sending the command, the setter recomputes the TCP renew interval from the new
        /// value when the link is TCP and KeepNetworkConnectionAlive is on.
        /// </summary>
        public string NetworkTimeout
        {
            get
            {
                return this.SendReceive("Get NetworkTimeout", false);
            }
            set
            {
                this.SendReceive("Set NetworkTimeout = " + value, false);
                if ((this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP) && this.mbKeepNetworkConnectionAlive)
                {
                    this.adjustNetworkRenewInterval(value);
                }
            }
        }

        public string CommandPort
        {
            get
            {
                return this.SendReceive("Get CommandPort", false);
            }
            set
            {
                this.SendReceive("Set CommandPort=" + value, false);
            }
        }

        public string UpgradeIPAddress
        {
            get
            {
                return this.SendReceive("Get UpgradeIPAddress", false);
            }
            set
            {
                this.SendReceive("Set UpgradeIPAddress=" + value, false);
            }
        }

        public int UpgradePort
        {
            get
            {
                return int.Parse(this.SendReceive("Get UpgradePort", false));
            }
            set
            {
                this.SendReceive("Set UpgradePort=" + value.ToString(), false);
            }
        }

        public string NetworkUpgrade
        {
            get
            {
                return this.SendReceive("Get NetworkUpgrade", false);
            }
            set
            {
                this.SendReceive("Set NetworkUpgrade=" + value, false);
            }
        }

        public string HeartbeatPort
        {
            get
            {
                return this.SendReceive("Get HeartbeatPort", false);
            }
            set
            {
                this.SendReceive("Set HeartbeatPort=" + value, false);
            }
        }

        public string HeartbeatTime
        {
            get
            {
                return this.SendReceive("Get HeartbeatTime", false);
            }
            set
            {
                this.SendReceive("Set HeartbeatTime=" + value, false);
            }
        }

        public string HeartbeatAddress
        {
            get
            {
                return this.SendReceive("Get HeartbeatAddress", false);
            }
            set
            {
                this.SendReceive("Set HeartbeatAddress=" + value, false);
            }
        }

        public string TimeServer
        {
            get
            {
                return this.SendReceive("Get TimeServer", false);
            }
            set
            {
                this.SendReceive("Set TimeServer=" + value, false);
            }
        }

        public string TimeZone
        {
            get
            {
                return this.SendReceive("Get TimeZone", false);
            }
            set
            {
                this.SendReceive("Set TimeZone=" + value, false);
            }
        }

        public string ExternalOutput
        {
            get
            {
                return this.SendReceive("Get ExternalOutput", false);
            }
            set
            {
                this.SendReceive("Set ExternalOutput=" + value, false);
            }
        }

        public string ExternalInput
        {
            get
            {
                return this.SendReceive("Get ExternalInput", false);
            }
        }

        public int InitExternalOutput
        {
            get
            {
                return int.Parse(this.SendReceive("Get InitExternalOutput", false));
            }
            set
            {
                this.SendReceive("Set InitExternalOutput=" + value.ToString(), false);
            }
        }

        public string InvertExternalInput
        {
            get
            {
                return this.SendReceive("Get InvertExternalInput", false);
            }
            set
            {
                this.SendReceive("Set InvertExternalInput=" + value, false);
            }
        }

        public string InvertExternalOutput
        {
            get
            {
                return this.SendReceive("Get InvertExternalOutput", false);
            }
            set
            {
                this.SendReceive("Set InvertExternalOutput=" + value, false);
            }
        }

        /// <summary>
        /// Returns the formatted Get TagList reply.
        /// </summary>
        public string TagList
        {
            get
            {
                string response = this.SendReceive("Get TagList", false);
                if (this.mbAccumulateTags)
                {
                    TagInfo[] infoArray;
                    AlneLin.ParseTagList(response, out infoArray);
                    if (infoArray != null)
                    {
                        int num = infoArray.Length;
                    }
                }
                return response;
            }
        }

        public string TagListCustomFormat
        {
            get
            {
                return this.SendReceive("Get TagListCustomFormat", false);
            }
            set
            {
                this.SendReceive("Set TagListCustomFormat=" + value, false);
            }
        }

        public string TagListAntennaCombine
        {
            get
            {
                string response = this.SendReceive("Get TagListAntennaCombine", false);
                return response;
            }
            set
            {
                this.SendReceive("Set TagListAntennaCombine=" + value, false);
            }
        }

        /// <summary>
        /// SendReceive's Error 27 retry also toggles AutoMode when ForceUpdates is on.
        /// </summary>
        public string AutoMode
        {
            get
            {
                return this.SendReceive("Get AutoMode", false);
            }
            set
            {
                this.SendReceive("Set AutoMode=" + value, false);
            }
        }

        public string AutoWaitOutput
        {
            get
            {
                return this.SendReceive("Get AutoWaitOutput", false);
            }
            set
            {
                this.SendReceive("Set AutoWaitOutput=" + value, false);
            }
        }

        public string AutoStartTrigger
        {
            get
            {
                return this.SendReceive("Get AutoStartTrigger", false);
            }
            set
            {
                this.SendReceive("Set AutoStartTrigger=" + value, false);
            }
        }

        public string AutoWorkOutput
        {
            get
            {
                return this.SendReceive("Get AutoWorkOutput", false);
            }
            set
            {
                this.SendReceive("Set AutoWorkOutput=" + value, false);
            }
        }

        public string AutoAction
        {
            get
            {
                return this.SendReceive("Get AutoAction", false);
            }
            set
            {
                this.SendReceive("Set AutoAction=" + value, false);
            }
        }

        public string AutoStopTrigger
        {
            get
            {
                return this.SendReceive("Get AutoStopTrigger", false);
            }
            set
            {
                this.SendReceive("Set AutoStopTrigger=" + value, false);
            }
        }

        public string AutoStopTimer
        {
            get
            {
                return this.SendReceive("Get AutoStopTimer", false);
            }
            set
            {
                this.SendReceive("Set AutoStopTimer=" + value, false);
            }
        }

        public string AutoTruePause
        {
            get
            {
                return this.SendReceive(("Get AutoTruePause"), false);
            }
            set
            {
                this.SendReceive(("Set AutoTruePause=" + value), false);
            }
        }

        public string AutoTrueOutput
        {
            get
            {
                return this.SendReceive("Get AutoTrueOutput", false);
            }
            set
            {
                this.SendReceive("Set AutoTrueOutput=" + value, false);
            }
        }

        public string AutoFalsePause
        {
            get
            {
                return this.SendReceive("Get AutoFalsePause", false);
            }
            set
            {
                this.SendReceive("Set AutoFalsePause=" + value, false);
            }
        }

        public string AutoFalseOutput
        {
            get
            {
                return this.SendReceive("Get AutoFalseOutput", false);
            }
            set
            {
                this.SendReceive("Set AutoFalseOutput=" + value, false);
            }
        }

        public string AutoModeStatus
        {
            get
            {
                return this.SendReceive("Get AutoModeStatus", false);
            }
        }

        /// <summary>
        /// Notification errors the reader reports reach AlienChannelDown through the serial
        /// callbacks and through SendReceive, not through these properties.
        /// </summary>
        public string NotifyMode
        {
            get
            {
                return this.SendReceive("Get NotifyMode", false);
            }
            set
            {
                this.SendReceive("Set NotifyMode=" + value, false);
            }
        }

        public string NotifyFormat
        {
            get
            {
                return this.SendReceive("Get NotifyFormat", false);
            }
            set
            {
                this.SendReceive("Set NotifyFormat=" + value, false);
            }
        }

        public string NotifyTime
        {
            get
            {
                return this.SendReceive("Get NotifyTime", false);
            }
            set
            {
                this.SendReceive("Set NotifyTime=" + value, false);
            }
        }

        public string NotifyHeader
        {
            get
            {
                return this.SendReceive("Get NotifyHeader", false);
            }
            set
            {
                this.SendReceive("Set NotifyHeader=" + value, false);
            }
        }

        public string NotifyAddress
        {
            get
            {
                return this.SendReceive("Get NotifyAddress", false);
            }
            set
            {
                this.SendReceive("Set NotifyAddress=" + value, false);
            }
        }

        public string NotifyTrigger
        {
            get
            {
                return this.SendReceive("Get NotifyTrigger", false);
            }
            set
            {
                this.SendReceive("Set NotifyTrigger=" + value, false);
            }
        }

        public string NotifyKeepAliveTime
        {
            get
            {
                return this.SendReceive("Get NotifyKeepAliveTime", false);
            }
            set
            {
                this.SendReceive("Set NotifyKeepAliveTime=" + value, false);
            }
        }

        public int NotifyRetryCount
        {
            get
            {
                return int.Parse(this.SendReceive("Get NotifyRetryCount", false));
            }
            set
            {
                this.SendReceive("Set NotifyRetryCount=" + value.ToString(), false);
            }
        }

        public int NotifyRetryPause
        {
            get
            {
                return int.Parse(this.SendReceive("Get NotifyRetryPause", false));
            }
            set
            {
                this.SendReceive("Set NotifyRetryPause=" + value.ToString(), false);
            }
        }

        public string MailServer
        {
            get
            {
                return this.SendReceive("Get MailServer", false);
            }
            set
            {
                this.SendReceive("Set MailServer=" + value, false);
            }
        }

        public string MailFrom
        {
            get
            {
                return this.SendReceive("Get MailFrom", false);
            }
            set
            {
                this.SendReceive("Set MailFrom=" + value, false);
            }
        }

        public string ProgramPassCode
        {
            get
            {
                return this.SendReceive("Get ProgramPassCode", false);
            }
            set
            {
                this.SendReceive("Set ProgramPassCode=" + value, false);
            }
        }

        public string ProgramID
        {
            get
            {
                return this.SendReceive("Get ProgramID", false);
            }
            set
            {
                this.SendReceive("Set ProgramID=" + value, false);
            }
        }

        public string ProgIncrementOnFail
        {
            get
            {
                return this.SendReceive("Get ProgIncrementOnFail", false);
            }
            set
            {
                this.SendReceive("Set ProgIncrementOnFail=" + value, false);
            }
        }

        public int ProgSuccessFormat
        {
            get
            {
                return int.Parse(this.SendReceive("Get ProgSuccessFormat", false));
            }
            set
            {
                this.SendReceive("Set ProgSuccessFormat=" + value.ToString(), false);
            }
        }

        public int HeartbeatCount
        {
            get
            {
                return int.Parse(this.SendReceive("Get HeartbeatCount", false));
            }
            set
            {
                this.SendReceive("Set HeartbeatCount=" + value.ToString(), false);
            }
        }

        public int AutoStartPause
        {
            get
            {
                return int.Parse(this.SendReceive("Get AutoStartPause", false));
            }
            set
            {
                this.SendReceive("Set AutoStartPause=" + value.ToString(), false);
            }
        }

        public int AutoStopPause
        {
            get
            {
                return int.Parse(this.SendReceive("Get AutoStopPause", false));
            }
            set
            {
                this.SendReceive("Set AutoStopPause=" + value.ToString(), false);
            }
        }

        public int RFLevel
        {
            get
            {
                return int.Parse(this.SendReceive("Get RFLevel", false));
            }
            set
            {
                this.SendReceive("Set RFLevel=" + value.ToString(), false);
            }
        }

        public string RFModulation
        {
            get
            {
                return this.SendReceive("Get RFModulation", false);
            }
            set
            {
                this.SendReceive("Set RFModulation=" + value, false);
            }
        }

        public string LBT
        {
            get
            {
                return this.SendReceive("Get LBT", false);
            }
            set
            {
                this.SendReceive("Set LBT=" + value, false);
            }
        }

        public int LBTvalue
        {
            get
            {
                return int.Parse(this.SendReceive("Get LBTvalue", false));
            }
        }

        public int LBTlimit
        {
            get
            {
                return int.Parse(this.SendReceive("Get LBTlimit", false));
            }
            set
            {
                this.SendReceive("Set LBTlimit=" + value.ToString(), false);
            }
        }

        public string TagListMillis
        {
            get
            {
                return this.SendReceive("Get TagListMillis", false);
            }
            set
            {
                this.SendReceive("Set TagListMillis=" + value, false);
            }
        }

        public int ProgProtocol
        {
            get
            {
                return int.Parse(this.SendReceive("Get ProgProtocol", false));
            }
            set
            {
                this.SendReceive("Set ProgProtocol=" + value.ToString(), false);
            }
        }

        public string HostName
        {
            get
            {
                return this.SendReceive("Get HostName", false);
            }
            set
            {
                this.SendReceive("Set HostName=" + value, false);
            }
        }

        public string ProgEPCData
        {
            get
            {
                return this.SendReceive("Get ProgEPCData", false);
            }
            set
            {
                this.SendReceive("Set ProgEPCData = " + value, false);
            }
        }

        public string ProgUserData
        {
            get
            {
                return this.SendReceive("Get ProgUserData", false);
            }
            set
            {
                this.SendReceive("Set ProgUserData = " + value, false);
            }
        }

        /// <summary>
        /// The getter accepts only off, success, fail or always, in any letter case, and throws
        /// with the reply otherwise. The setter throws when the reply contains "error" in any
        /// letter case.
        /// </summary>
        public string ProgEPCDataInc
        {
            get
            {
                string str1 = this.SendReceive("Get ProgEPCDataInc", false);
                if (this.checkProgIncrement(str1.ToLower()))
                {
                    return str1;
                }
                throw new Exception(str1);
            }
            set
            {
                string str = this.SendReceive("Set ProgEPCDataInc = " + value, false);
                if (str.ToLower().IndexOf("error") != -1)
                {
                    throw new Exception(str);
                }
            }
        }

        /// <summary>
        /// Expects lowercase input; both callers lowercase the reply before passing it in.
        /// </summary>
        private bool checkProgIncrement(string r)
        {
            if (!(r == "off" || r == "success" || r == "fail" || r == "always"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the same checks as ProgEPCDataInc, for the user-data increment.
        /// </summary>
        public string ProgUserDataInc
        {
            get
            {
                string str1 = this.SendReceive("Get ProgUserDataInc", false);
                if (this.checkProgIncrement(str1.ToLower()))
                {
                    return str1;
                }
                throw new Exception(str1);
            }
            set
            {
                string str = this.SendReceive("Set ProgUserDataInc = " + value.ToString(), false);
                if (str.ToLower().IndexOf("error") != -1)
                {
                    throw new Exception(str);
                }
            }
        }

        public string ProgG2LockType
        {
            get
            {
                return this.SendReceive("Get ProgG2LockType", false);
            }
            set
            {
                this.SendReceive("Set ProgG2LockType = " + value, false);
            }
        }

        public string ProgC1KillPwd
        {
            get
            {
                return this.SendReceive("Get ProgC1KillPwd", false);
            }
            set
            {
                this.SendReceive("Set ProgC1KillPwd = " + value, false);
            }
        }

        public string ProgG2KillPwd
        {
            get
            {
                return this.SendReceive("Get ProgG2KillPwd", false);
            }
            set
            {
                this.SendReceive("Set ProgG2KillPwd = " + value, false);
            }
        }

        public string ProgG2AccessPwd
        {
            get
            {
                return this.SendReceive("Get ProgG2AccessPwd", false);
            }
            set
            {
                this.SendReceive("Set ProgG2AccessPwd = " + value, false);
            }
        }

        public string AcqG2AccessPwd
        {
            get
            {
                return this.SendReceive("Get AcqG2AccessPwd", false);
            }
            set
            {
                this.SendReceive("Set AcqG2AccessPwd = " + value, false);
            }
        }

        /// <summary>
        /// The stream settings are passed through unchanged; nothing in this class opens a listener
        /// for the streamed data.
        /// </summary>
        public string TagStreamMode
        {
            get
            {
                return this.SendReceive("Get TagStreamMode", false);
            }
            set
            {
                this.SendReceive("Set TagStreamMode=" + value, false);
            }
        }

        public string IOStreamMode
        {
            get
            {
                return this.SendReceive("Get IOStreamMode", false);
            }
            set
            {
                this.SendReceive("Set IOStreamMode=" + value, false);
            }
        }

        public string TagStreamAddress
        {
            get
            {
                return this.SendReceive("Get TagStreamAddress", false);
            }
            set
            {
                this.SendReceive("Set TagStreamAddress=" + value, false);
            }
        }

        public string IOStreamAddress
        {
            get
            {
                return this.SendReceive("Get IOStreamAddress", false);
            }
            set
            {
                this.SendReceive("Set IOStreamAddress=" + value, false);
            }
        }

        public string TagStreamFormat
        {
            get
            {
                return this.SendReceive("Get TagStreamFormat", false);
            }
            set
            {
                this.SendReceive("Set TagStreamFormat=" + value, false);
            }
        }

        public string IOStreamFormat
        {
            get
            {
                return this.SendReceive("Get IOStreamFormat", false);
            }
            set
            {
                this.SendReceive("Set IOStreamFormat=" + value, false);
            }
        }

        public string TagStreamKeepAliveTime
        {
            get
            {
                return this.SendReceive("Get TagStreamKeepAliveTime", false);
            }
            set
            {
                this.SendReceive("Set TagStreamKeepAliveTime=" + value, false);
            }
        }

        public string IOStreamKeepAliveTime
        {
            get
            {
                return this.SendReceive("Get IOStreamKeepAliveTime", false);
            }
            set
            {
                this.SendReceive("Set IOStreamKeepAliveTime=" + value, false);
            }
        }

        public string TagStreamCustomFormat
        {
            get
            {
                return this.SendReceive("Get TagStreamCustomFormat", false);
            }
            set
            {
                this.SendReceive("Set TagStreamCustomFormat=" + value, false);
            }
        }

        public string IOStreamCustomFormat
        {
            get
            {
                return this.SendReceive("Get IOStreamCustomFormat", false);
            }
            set
            {
                this.SendReceive("Set IOStreamCustomFormat=" + value, false);
            }
        }

        /// <summary>
        /// The getter lowercases the reply and matches it against a numeric code 1 to 4 or a type
        /// name; anything else throws with the reply text. The setter sends DI|DO for DIDO and the
        /// enum member's name for the others.
        /// </summary>
        public eIOType IOType
        {
            get
            {
                string strIOType = this.SendReceive("Get IOType", false);
                switch (strIOType.ToLower())
                {
                    case "1":
                    case "DI":
                    case "di":
                        return eIOType.DI;

                    case "2":
                    case "DO":
                    case "do":
                        return eIOType.DO;

                    case "3":
                    case "DIO":
                    case "dio":
                        return eIOType.DIO;

                    case "4":
                    case "DI|DO":
                    case "di|do":
                        return eIOType.DIDO;
                }
                throw new Exception(strIOType);
            }
            set
            {
                string strIOType = null;
                if (value == eIOType.DIDO)
                {
                    strIOType = "DI|DO";
                }
                else
                {
                    strIOType = value.ToString();
                }
                this.SendReceive("Set IOType=" + strIOType, false);
            }
        }

        public string IOListFormat
        {
            get
            {
                return this.SendReceive("Get IOListFormat", false);
            }
            set
            {
                this.SendReceive("Set IOListFormat=" + value, false);
            }
        }

        public string IOListCustomFormat
        {
            get
            {
                return this.SendReceive("Get IOListCustomFormat", false);
            }
            set
            {
                this.SendReceive("Set IOListCustomFormat=" + value, false);
            }
        }

        /// <summary>
        /// The reply is lowercased and mapped to one of five names; anything else throws with the
        /// lowered reply. The setter sends the enum member's name.
        /// </summary>
        public eNotifyInclude NotifyInclude
        {
            get
            {
                string str = this.SendReceive("Get NotifyInclude", false).ToLower();
                switch (str.ToLower())
                {
                    case "tags":
                        return eNotifyInclude.Tags;

                    case "all":
                        return eNotifyInclude.All;

                    case "dio":
                        return eNotifyInclude.DIO;

                    case "di":
                        return eNotifyInclude.DI;

                    case "do":
                        return eNotifyInclude.DO;
                }
                throw new Exception(str);
            }
            set
            {
                this.SendReceive("Set NotifyInclude=" + value.ToString(), false);
            }
        }

        public int NotifyQueueLimit
        {
            get
            {
                return int.Parse(this.SendReceive("Get NotifyQueueLimit", false));
            }
            set
            {
                this.SendReceive("Set NotifyQueueLimit = " + value.ToString(), false);
            }
        }

        public string IOList
        {
            get
            {
                return this.SendReceive("Get IOList", false);
            }
        }

        public string DSPVersion
        {
            get
            {
                return this.SendReceive("Get DspVersion", false);
            }
        }

        public string ETSIMode
        {
            get
            {
                return this.SendReceive("Get ETSIMode", false);
            }
            set
            {
                this.SendReceive("Set ETSIMode = " + value.ToString(), false);
            }
        }

        public int DHCPTimeout
        {
            get
            {
                return int.Parse(this.SendReceive("Get DHCPTimeout", false));
            }
            set
            {
                this.SendReceive("Set DHCPTimeout=" + value.ToString(), false);
            }
        }

        public int WWWPort
        {
            get
            {
                return int.Parse(this.SendReceive("Get WWWPort", false));
            }
            set
            {
                this.SendReceive("Set WWWPort=" + value.ToString(), false);
            }
        }

        public string HostLog
        {
            get
            {
                return this.SendReceive("Get HostLog", false);
            }
        }

        public string DebugHost
        {
            get
            {
                return this.SendReceive("Get DebugHost", false);
            }
            set
            {
                this.SendReceive("Set DebugHost=" + value, false);
            }
        }

        public string ProgAlienImageMap
        {
            get
            {
                return this.SendReceive("Get ProgAlienImageMap", false);
            }
            set
            {
                this.SendReceive("Set ProgAlienImageMap = " + value, false);
            }
        }

        public string ProgAlienImageNSI
        {
            get
            {
                return this.SendReceive("Get ProgAlienImageNSI", false);
            }
            set
            {
                this.SendReceive("Set ProgAlienImageNSI = " + value, false);
            }
        }

        public string AcqG2TagData
        {
            get
            {
                return this.SendReceive("Get AcqG2TagData", false);
            }
            set
            {
                this.SendReceive("Set AcqG2TagData = " + value, false);
            }
        }

        public string SpeedFilter
        {
            get
            {
                return this.SendReceive("Get SpeedFilter", false);
            }
            set
            {
                this.SendReceive("Set SpeedFilter = " + value, false);
            }
        }

        public string RSSIFilter
        {
            get
            {
                return this.SendReceive("Get RSSIFilter", false);
            }
            set
            {
                this.SendReceive("Set RSSIFilter = " + value, false);
            }
        }

        public string AcqG2AntennaCombine
        {
            get
            {
                return this.SendReceive("Get AcqG2AntennaCombine", false);
            }
            set
            {
                this.SendReceive("Set AcqG2AntennaCombine = " + value, false);
            }
        }

        public string AcqG2Target
        {
            get
            {
                return this.SendReceive("Get AcqG2Target", false);
            }
            set
            {
                this.SendReceive("Set AcqG2Target = " + value, false);
            }
        }

        public string MyData
        {
            get
            {
                return this.SendReceive("Get MyData", false);
            }
            set
            {
                this.SendReceive("Set MyData = " + value, false);
            }
        }

        public string ProgDataUnit
        {
            get
            {
                return this.SendReceive("Get ProgDataUnit", false);
            }
            set
            {
                this.SendReceive("Set ProgDataUnit = " + value, false);
            }
        }

        /// <summary>
        /// These internal AutoMode and AutoSeek properties follow the same Get and Set pattern as
        /// the public ones.
        /// </summary>
        internal string AutoModeType
        {
            get
            {
                return this.SendReceive("Get AutoModeType", false);
            }
            set
            {
                this.SendReceive("Set AutoModeType = " + value, false);
            }
        }

        internal string AutoSeekTimer
        {
            get
            {
                return this.SendReceive("Get AutoSeekTimer", false);
            }
            set
            {
                this.SendReceive("Set AutoSeekTimer = " + value, false);
            }
        }

        internal string AutoSeekPause
        {
            get
            {
                return this.SendReceive("Get AutoSeekPause", false);
            }
            set
            {
                this.SendReceive("Set AutoSeekPause = " + value, false);
            }
        }

        internal string AutoSeekRFLevel
        {
            get
            {
                return this.SendReceive("Get AutoSeekRFLevel", false);
            }
            set
            {
                this.SendReceive("Set AutoSeekRFLevel = " + value, false);
            }
        }

        /// <summary>
        /// Reads or replaces the flag passed to WelbeBex.WriteLine. Transports created earlier were
        /// given the old value when they were constructed.
        /// </summary>
        public bool Logging
        {
            get
            {
                return this.mbWelbeBex;
            }
            set
            {
                this.mbWelbeBex = value;
            }
        }

        /// <summary>
        /// The setter replaces the whole settings object, including InterfaceType, and rebuilds
        /// SerialPort from its ComPort. ComPort 2 gives "COM2:", which parses back to 2.
        /// </summary>
        public ReaderInfo ReaderSettings
        {
            get
            {
                return this.mReaderInfo;
            }
            set
            {
                this.mReaderInfo = value;
                this.SerialPort = "COM" + this.mReaderInfo.ComPort.ToString() + @":";
            }
        }

        /// <summary>
        /// Returns the cached flag without asking the transport, unlike IsConnected.
        /// </summary>
        [Obsolete("This property is obsolete.  Please use IsConnected instead.", false)]
        public bool IsListening
        {
            get
            {
                return this.mbConnected;
            }
        }

        /// <summary>
        /// Refreshes the cached connection flag from the active transport and returns it; the other
        /// members read the cached flag as it stands.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    this.mbConnected = this.mSerialCom.IsConnected;
                    return this.mbConnected;
                }
                this.mbConnected = this.mTelnetCom.IsConnected;
                return this.mbConnected;
            }
        }

        /// <summary>
        /// Marked obsolete as an error, so code that uses it does not compile; the getter returns
        /// null.
        /// </summary>
        [Obsolete("This property is obsolete.", true)]
        public Hashtable ReaderState
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Obsolete as an error; the getter returns false.
        /// </summary>
        [Obsolete("This property is obsolete.", true)]
        public bool ReaderStateMonitoring
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Obsolete as an error; the getter returns 0.
        /// </summary>
        [Obsolete("This property is obsolete.", true)]
        public int ReaderStateUpdateInterval
        {
            get
            {
                return 0;
            }
        }

        [Obsolete("This property is obsolete.", false)]
        public int TimeWaitWhenBusy
        {
            get
            {
                return this.miTimeWaitWhenBusy;
            }
            set
            {
                this.miTimeWaitWhenBusy = value;
            }
        }

        [Obsolete("This property is obsolete.", false)]
        public int RetriesWhenBusy
        {
            get
            {
                return this.miRetriesWhenBusy;
            }
            set
            {
                this.miRetriesWhenBusy = value;
            }
        }

        /// <summary>
        /// The new timeout is pushed to both transports at once, and Connect copies it into every
        /// transport it creates later.
        /// </summary>
        public int ComTimeOutInterval
        {
            get
            {
                return this.miComTimeout;
            }
            set
            {
                this.miComTimeout = value;
                if (this.mSerialCom != null)
                {
                    this.mSerialCom.Timeout = value;
                }
                if (this.mTelnetCom != null)
                {
                    this.mTelnetCom.Timeout = value;
                }
            }
        }

        /// <summary>
        /// Milliseconds to wait after a TCP open before Connected is raised.
        /// </summary>
        public int ConnectionTime
        {
            get
            {
                return this.miConnectionTime;
            }
            set
            {
                this.miConnectionTime = value;
            }
        }

        /// <summary>
        /// The setter adds a missing colon and updates mReaderInfo.ComPort from the single
        /// character after "COM".
        /// </summary>
        public override string SerialPort
        {
            get
            {
                return this.msComPort;
            }
            set
            {
                if (!value.EndsWith(":"))
                {
                    this.msComPort = value + @":";
                }
                else
                {
                    this.msComPort = value;
                }
                this.mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));
            }
        }

        /// <summary>
        /// Always true.
        /// </summary>
        [Obsolete("This property is obsolete.  The TCP client will always quit on a socket failure.", false)]
        public bool QuitOnSocketFailure
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Turns the Error 27 retries in SendReceive on or off.
        /// </summary>
        public bool ForceUpdates
        {
            get
            {
                return this.mbForceUpdates;
            }
            set
            {
                this.mbForceUpdates = value;
            }
        }

        /// <summary>
        /// The getter reports the reader's rate, followed by a comma and the host's rate when the
        /// two differ: a reader at 9600 and a host at 115200 give "9600,115200".
        /// </summary>
        public string SerialBaudRate
        {
            get
            {
                int num = this.ReaderBaudRate;
                if (num != this.miBaudRate)
                {
                    return (num.ToString() + "," + this.miBaudRate.ToString());
                }
                return num.ToString();
            }
            set
            {
                // int.Parse throws on text that is not a number, before anything is sent to the
                // reader.
                int num = int.Parse(value);
                // The steps run in order: set the reader's rate, send Save, send Reboot without
                // waiting for a reply, then close the link, wait and reopen it at the new rate.
                this.ReaderBaudRate = num;
                this.SaveSettings();
                this.Send("Reboot", false);
                // Both transports use the serial port's RebootTimeout as the wait before
                // reopening.
                int timeout = this.mSerialCom.RebootTimeout;
                if (this.mReaderInfo.InterfaceType == ComInterface.enumSerial)
                {
                    try
                    {
                        this.mSerialCom.Close(true);
                    }
                    catch { }
                    Thread.Sleep(timeout);
                    this.miBaudRate = num;
                    this.mSerialCom.BaudRate = num;
                    this.mSerialCom.Open();
                }
                else
                {
                    try
                    {
                        this.mTelnetCom.Close(false, true);
                    }
                    catch { }
                    Thread.Sleep(timeout);
                    this.miBaudRate = num;
                    this.mSerialCom.BaudRate = num;
                    this.mTelnetCom.Open();
                }
            }
        }

        /// <summary>
        /// While connected, the host rate can be set to its current value, but a different value
        /// throws until the link is closed.
        /// </summary>
        public int HostBaudRate
        {
            get
            {
                return this.miBaudRate;
            }
            set
            {
                if (this.mbConnected && (value != this.miBaudRate))
                {
                    throw new Exception("Can't change host Baud Rate when connected to reader.");
                }
                this.miBaudRate = value;
            }
        }

        /// <summary>
        /// The reader may answer with a code from 0 to 4 or with the rate itself. Both forms map to
        /// the same integer, and any other reply throws. The setter is the inverse: it accepts only
        /// those five integers and sends the matching code.
        /// </summary>
        public int ReaderBaudRate
        {
            get
            {
                string str = this.SendReceive("Get BaudRate", false);
                int num = 0;
                switch (str.Trim())
                {
                    case "0":
                    case "115200":
                        num = 0x1c200;
                        break;

                    case "1":
                    case "57600":
                        num = 0xe100;
                        break;

                    case "2":
                    case "38400":
                        num = 0x9600;
                        break;

                    case "3":
                    case "19200":
                        num = 0x4b00;
                        break;

                    case "4":
                    case "9600":
                        num = 0x2580;
                        break;

                    default:
                        throw new Exception("Unknown value received from reader: " + str);
                }
                return num;
            }
            set
            {
                string str = null;
                switch (value)
                {
                    case 0x1c200:
                        str = "0";
                        break;

                    case 0xe100:
                        str = "1";
                        break;

                    case 0x9600:
                        str = "2";
                        break;

                    case 0x4b00:
                        str = "3";
                        break;

                    case 0x2580:
                        str = "4";
                        break;

                    default:
                        throw new Exception("Unknown value : " + value.ToString());
                }
                this.SendReceive("Set BaudRate = " + str, false);
            }
        }

        /// <summary>
        /// The setter passes the flag to the TCP client immediately. When turning it on while
        /// connected over TCP, it also reads NetworkTimeout to set the renew interval.
        /// </summary>
        public bool KeepNetworkConnectionAlive
        {
            get
            {
                return this.mbKeepNetworkConnectionAlive;
            }
            set
            {
                this.mTelnetCom.KeepNetworkConnectionAlive = value;
                this.mbKeepNetworkConnectionAlive = value;
                if ((value && (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP)) && this.mbConnected)
                {
                    this.adjustNetworkRenewInterval(null);
                }
            }
        }

        /// <summary>
        /// A lower limit takes effect only gradually, because each new message removes just one old
        /// one. A queue of 1000 stays at 1000 after the limit is set to 10, until it is drained.
        /// </summary>
        public int MaxMessagesCount
        {
            get
            {
                return this.miMaxMessagesCount;
            }
            set
            {
                this.miMaxMessagesCount = value;
            }
        }

        /// <summary>
        /// Drains the whole queue into sa in arrival order while holding the queue lock, and
        /// returns the count. With nothing queued, sa is an empty array and the result is 0.
        /// </summary>
        public int GetCurrentMessages(out string[] sa)
        {
            int count = 0;
            lock (this.mqAccumulatedMessages.SyncRoot)
            {
                count = this.mqAccumulatedMessages.Count;
                sa = new string[count];
                if (count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        sa[i] = this.mqAccumulatedMessages.Dequeue() as string;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Discards all buffered messages under the same lock that enqueueMessage uses.
        /// </summary>
        public void ClearCurrentMessages()
        {
            lock (this.mqAccumulatedMessages.SyncRoot)
            {
                this.mqAccumulatedMessages.Clear();
            }
        }
    }
}
