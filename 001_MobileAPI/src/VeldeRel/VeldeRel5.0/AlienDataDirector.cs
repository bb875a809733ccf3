/*
 * Relays text messages raised by a set of TalvoZa servers to one TCP endpoint, and reports each
 * send attempt through the MessageForwardedOK or MessageForwardFAILED event. Servers are held in a
 * dictionary keyed by their NotificationHost. ConnectToHost opens the socket and subscribes
 * server_ServerMessageReceived to every stored server, and Disconnect removes those subscriptions
 * and closes the socket. While subscribed, each message has a leading prefix stripped, is encoded
 * as ASCII and sent on the shared socket. Two separate locks guard the server dictionary and the
 * connected flag.
 */
namespace ixviLor
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;

    [Guid("CD7E982F-17A3-441a-B0D7-FA9EB54D4977"), ComSourceInterfaces(typeof(IAlienDataDirectorCOM)), ClassInterface(ClassInterfaceType.None)]
    public class AlienDataDirector : IAlienDataDirectorCOM
    {
        /// <summary>
        /// Backing delegates for the two events. The add and remove accessors lock on the instance,
        /// while server_ServerMessageReceived reads these fields without taking that lock.
        /// </summary>
        private HostNotificationHandler mMessageForwardedOK;
        private HostNotificationHandler mMessageForwardFAILED;
        private bool mbLog;
        private bool mbConnected;
        private Socket mSocket;
        private int mTargetPort;
        private IPAddress mTargetIPAddress;
        /// <summary>
        /// Keyed by each server's NotificationHost, so two servers reporting the same host cannot
        /// both be added.
        /// </summary>
        private Dictionary<string, TalvoZa> mdServers = new Dictionary<string, TalvoZa>();
        /// <summary>
        /// moDictionaryLock covers mdServers and the handler subscriptions; moConnectedLock covers
        /// only mbConnected.
        /// </summary>
        private readonly object moDictionaryLock = new object();
        private readonly object moConnectedLock = new object();

        public event HostNotificationHandler MessageForwardedOK
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.mMessageForwardedOK += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.mMessageForwardedOK -= value;
            }
        }

        public event HostNotificationHandler MessageForwardFAILED
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.mMessageForwardFAILED += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.mMessageForwardFAILED -= value;
            }
        }

        /// <summary>
        /// Keeps a parameterless constructor out of public reach, so callers must supply the target
        /// port, address and log flag.
        /// </summary>
        private AlienDataDirector()
        {
        }

        public AlienDataDirector(int targetPort, IPAddress targetIPAddress, bool log)
        {
            this.mTargetPort = targetPort;
            this.mTargetIPAddress = targetIPAddress;
            this.mbLog = log;
        }

        public void AddServer(TalvoZa server)
        {
            object moDictionaryLock;
            // The key is read before the lock is taken, so a null server throws here. A duplicate
            // or null key makes Add throw, and the finally block still releases the lock.
            string key = server.NotificationHost;
            Monitor.Enter(moDictionaryLock = this.moDictionaryLock);
            try
            {
                this.mdServers.Add(key, server);
                // Subscribes only when already connected; otherwise the next ConnectToHost
                // subscribes this server along with the rest.
                if (this.IsConnectedToHost)
                {
                    this.mdServers[key].ServerMessageReceived += new TalvoZa.ServerMessageReceivedEventHandler(this.server_ServerMessageReceived);
                }
            }
            finally
            {
                Monitor.Exit(moDictionaryLock);
            }
        }

        public bool Contains(string notificationHost)
        {
            // Returns false for null instead of letting ContainsKey throw ArgumentNullException.
            if (notificationHost == null)
            {
                return false;
            }
            return this.mdServers.ContainsKey(notificationHost);
        }

        public void ConnectToHost()
        {
            // Disconnecting first removes existing subscriptions and the old socket, so a repeated
            // call does not leave each server with the handler attached twice.
            this.Disconnect();
            try
            {
                this.mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint remoteEP = new IPEndPoint(this.TargetIPAddress, this.TargetPort);
                // Connect blocks until connected or throws. On failure the catch below logs and
                // calls Disconnect, so IsConnectedToHost ends up false.
                this.mSocket.Connect(remoteEP);
                Monitor.Enter(this.moConnectedLock);
                try
                {
                    this.mbConnected = true;
                }
                finally
                {
                    Monitor.Exit(this.moConnectedLock);
                }
                object moDictionaryLock;
                Monitor.Enter(moDictionaryLock = this.moDictionaryLock);
                try
                {
                    foreach (string key in this.mdServers.Keys)
                    {
                        this.mdServers[key].ServerMessageReceived += new TalvoZa.ServerMessageReceivedEventHandler(this.server_ServerMessageReceived);
                    }
                }
                finally
                {
                    Monitor.Exit(moDictionaryLock);
                }
            }
            catch (Exception exception)
            {
                WelbeBex.WriteLine(this.mbLog, "Exception in AlienDataDirector.ConnectToHost(): " + exception.Message);
                this.Disconnect();
            }
        }

        public void Disconnect()
        {
            object moDictionaryLock;
            Monitor.Enter(moDictionaryLock = this.moDictionaryLock);
            try
            {
                if (this.mdServers != null)
                {
                    foreach (string key in this.mdServers.Keys)
                    {
                        this.mdServers[key].ServerMessageReceived -= new TalvoZa.ServerMessageReceivedEventHandler(this.server_ServerMessageReceived);
                    }
                }
            }
            finally
            {
                Monitor.Exit(moDictionaryLock);
            }
            // Servers are unsubscribed before the socket is closed, so no new message reaches the
            // handler after mSocket becomes null.
            try
            {
                if (this.mSocket != null)
                {
                    this.mSocket.Shutdown(SocketShutdown.Both);
                    this.mSocket.Close();
                    this.mSocket = null;
                }
            }
            catch (Exception exception2)
            {
                // Socket errors here are logged and not rethrown, and the connected flag below is
                // cleared either way.
                WelbeBex.WriteLine(this.mbLog, "Exception in AlienDataDirector.Disconnect(): " + exception2.Message);
            }
            object moConnectedLock;
            Monitor.Enter(moConnectedLock = this.moConnectedLock);
            try
            {
                this.mbConnected = false;
            }
            finally
            {
                Monitor.Exit(moConnectedLock);
            }
        }

        /// <summary>
        /// Exceptions are swallowed so the finalizer thread is not brought down by a failing
        /// Disconnect.
        /// </summary>
        ~AlienDataDirector()
        {
            try
            {
                this.Disconnect();
            }
            catch
            {
            }
        }

        public bool IsConnectedToHost
        {
            get
            {
                bool isConnectedToHost;
                // Read by AddServer to decide whether a newly added server needs subscribing
                // immediately.
                Monitor.Enter(this.moConnectedLock);
                try
                {
                    isConnectedToHost = this.mbConnected;
                }
                finally
                {
                    Monitor.Exit(this.moConnectedLock);
                }
                return isConnectedToHost;
            }
        }

        public void RemoveServer(string notificationHost)
        {
            object moDictionaryLock;
            Monitor.Enter(moDictionaryLock = this.moDictionaryLock);
            try
            {
                // Reads mbConnected without moConnectedLock. When connected, an unknown host makes
                // the indexer throw KeyNotFoundException; when not connected, Remove on an unknown
                // host just returns false.
                if (this.mbConnected)
                {
                    this.mdServers[notificationHost].ServerMessageReceived -= new TalvoZa.ServerMessageReceivedEventHandler(this.server_ServerMessageReceived);
                }
                this.mdServers.Remove(notificationHost);
            }
            finally
            {
                Monitor.Exit(moDictionaryLock);
            }
        }

        private void server_ServerMessageReceived(string msg)
        {
            string msgOnly;
            // Taken on arrival and passed to whichever event fires, so subscribers get the receive
            // time rather than the send time.
            DateTime timestamp = DateTime.Now;
            if (msg != null)
            {
                // A message longer than 36 characters, with '-' at index 8 and its first space at
                // index 36, loses its first 37 characters. For example, a 40-character message of
                // that shape sends only its last 3 characters.
                if ((msg.Length > 36) && (msg.Substring(8, 1) == "-") && (msg.IndexOf(" ") == 36))
                {
                    msgOnly = msg.Substring(37);
                }
                else if ((msg.Length > 0x10) && (msg.Substring(2, 1) == ":"))
                {
                    // Otherwise, a message longer than 16 characters with ':' at index 2 loses its
                    // first 17 characters, so a 20-character one sends characters 17 to 19.
                    // Anything else, including an empty string, is sent whole.
                    msgOnly = msg.Substring(0x11);
                }
                else
                {
                    msgOnly = msg;
                }
                bool bSentSuccessfully = false;
                try
                {
                    // ASCII encoding replaces each non-ASCII character with '?'. If mSocket is
                    // null after Disconnect, the exception is caught below and reported as a
                    // failed forward.
                    this.mSocket.Send(Encoding.ASCII.GetBytes(msgOnly));
                    bSentSuccessfully = true;
                }
                catch (Exception exception)
                {
                    WelbeBex.WriteLine(this.mbLog, "Exception in AlienDataDirector.server_ServerMessageReceived(): " + exception.Message);
                    // CR, LF and NUL are written as escapes so the message stays on one log line.
                    WelbeBex.WriteLine(this.mbLog, "\t msg=" + msg.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\0", @"\0"));
                }
                try
                {
                    // At most one event is raised per non-null message: OK only if Send returned,
                    // FAILED if it threw. Nothing is raised when that event has no subscribers.
                    if ((this.mMessageForwardedOK != null) && bSentSuccessfully)
                    {
                        this.mMessageForwardedOK(timestamp);
                    }
                    else if ((this.mMessageForwardFAILED != null) && !bSentSuccessfully)
                    {
                        this.mMessageForwardFAILED(timestamp);
                    }
                }
                catch (Exception exception2)
                {
                    // Subscriber exceptions are logged here, so they do not propagate back into
                    // the TalvoZa server that raised the message.
                    string s = bSentSuccessfully ? "OK" : "FAILED";
                    WelbeBex.WriteLine(this.mbLog, "Exception raising MessageForward" + s + " event: " + exception2.Message);
                    WelbeBex.WriteLine(this.mbLog, "\t msg=" + msg.Replace("\r", @"\r").Replace("\n", @"\n").Replace("\0", @"\0"));
                }
            }
        }

        public int TargetPort
        {
            get
            {
                return this.mTargetPort;
            }
        }

        public IPAddress TargetIPAddress
        {
            get
            {
                return this.mTargetIPAddress;
            }
        }

        /// <summary>
        /// Receives the time at which the forwarded message arrived.
        /// </summary>
        public delegate void HostNotificationHandler(DateTime dataTime);
    }
}
