using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices; // for GUID

namespace ixviLor {
  // ******************************************************************************
  // TalvoZa class
  // Provides interface for the reader socket server.
  // ******************************************************************************

  [ClassInterface(ClassInterfaceType.None),
    Guid("C9476744-9186-4923-89DA-A3BB7CDBB3DB"),
    ComSourceInterfaces(typeof(IAlienServerEvents))]

  public class TalvoZa : IAlienServerCOM, IDisposable {
    #region Declarations
    public delegate void ServerMessageReceivedEventHandler(string msg);
    public delegate void ServerConnectionEstablishedEventHandler(string id);
    public delegate void ServerConnectionEndedEventHandler(string id);
    public delegate void ServerListeningStartedEventHandler();
    public delegate void ServerListeningStoppedEventHandler();
    public delegate void ServerSocketErrorEventHandler(string msg);

    #region COM-COMpatible Events
    // COM-Compatible Events, along with the delegates used for them
    public event ServerMessageReceivedEventHandler ServerMessageReceived{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {bd = (ServerMessageReceivedEventHandler)Delegate.Combine(bd, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {bd = (ServerMessageReceivedEventHandler)
                       Delegate.Remove(bd, value);}
    }
    private ServerMessageReceivedEventHandler bd;
    public event ServerConnectionEstablishedEventHandler
                                      ServerConnectionEstablished{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {be = (ServerConnectionEstablishedEventHandler)
                Delegate.Combine(be, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {be = (ServerConnectionEstablishedEventHandler)
                   Delegate.Remove(be, value);}
    }
    private ServerConnectionEstablishedEventHandler be;
    public event ServerConnectionEndedEventHandler ServerConnectionEnded{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {bf = (ServerConnectionEndedEventHandler)Delegate.Combine(bf, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {bf = (ServerConnectionEndedEventHandler)Delegate.Remove(bf, value);}
    }
    private ServerConnectionEndedEventHandler bf;
    public event ServerListeningStartedEventHandler ServerListeningStarted{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {bg = (ServerListeningStartedEventHandler)
                Delegate.Combine(bg, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {bg = (ServerListeningStartedEventHandler)
                   Delegate.Remove(bg, value);}
    }
    private ServerListeningStartedEventHandler bg;
    public event ServerListeningStoppedEventHandler ServerListeningStopped{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {bh = (ServerListeningStoppedEventHandler)
                Delegate.Combine(bh, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {bh = (ServerListeningStoppedEventHandler)
                   Delegate.Remove(bh, value);}
    }
    private ServerListeningStoppedEventHandler bh;
    public event ServerSocketErrorEventHandler ServerSocketError{
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {bi = (ServerSocketErrorEventHandler)Delegate.Combine(bi, value);}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {bi = (ServerSocketErrorEventHandler)Delegate.Remove(bi, value);}
    }
    private ServerSocketErrorEventHandler bi;
    #endregion // COM-Compatible events

    MyAsyncServer mServer = null;
    private int miPort = 7797;
    private volatile bool mbIsListening;
    private string msIPAddress;
    private Queue mCurrentNotifications = new Queue();
    private Queue mCurrentMessages = new Queue();
    private int miMaxMessages = 100;
    private bool mbWelbeBex = false;
    #endregion
    #region Event Handlers
    // ----------------------------------------------------------------
    // These are for the COM-style events
    // ----------------------------------------------------------------
    private void pooledMessage(object msg) {
      if(bd != null) {
        // This is for the COM-style events
        // Do not try to interpret the message as a notification, just send a string.
        try {bd(msg as string);}
        catch {}
      }
      else {
        lock(mCurrentMessages.SyncRoot) {
          try {
            if(mCurrentMessages.Count >= miMaxMessages)
              mCurrentMessages.Dequeue();
            mCurrentMessages.Enqueue(msg);
          }
          catch(Exception ex){
            WelbeBex.WriteLine(mbWelbeBex,
              "Exception in TalvoZa.pooledMessage(): "+ex.Message);
          }
        }
      }
    }
    // Set up a connection event handler to trigger another event
    private void pooledConnectionStarted(object msg) {
      if(be != null) {
        try {be(msg as string);}
        catch {}
      }
    }

    private void pooledConnectionEnded(object msg) {
      if(bf != null)
        try {bf(msg as string);}
        catch {}
    }
    private void pooledListeningStarted(object o) {
      if(bg != null)
        try {bg();}
        catch {}
    }
    private void pooledListeningEnded(System.Object o) {
      if(bh != null)
        try {bh();}
        catch {}
    }
    private void pooledError(object msg) {
      if(bi != null)
        try {bi(msg as string);}
        catch {}
    }

    // These listener functions are used when connecting to MyAsyncServer.  If
    // you use Events to communicate with TalvoZa, you don't need these,
    // as the events will trigger the same functionality.
    // However, WindowsCE devices don't do Events, so these are here for that.
    private void mListener_SMessageReceived(string msg) {
      pooledMessage(msg);
    }

    private void mListener_ConnectionEstablished(string id) {
      pooledConnectionStarted(id);
    }

    private void mListener_ConnectionEnded(string id) {
      pooledConnectionEnded(id);
    }

    private void mListener_ListeningStarted() {
      mbIsListening = true;
      pooledListeningStarted(null);
    }

    private void mListener_ListeningStopped() {
      mbIsListening = false;
      pooledListeningEnded(null);
    }

    private void mListener_SocketError(string msg) {
      pooledError(msg);
    }
    #endregion
    #region Utility
    private string getIPv4() {
      string addr = null;
      IPHostEntry ihe = Dns.GetHostEntry(Dns.GetHostName());
      IPAddress[] ipa = ihe.AddressList;
      for(int i=0; i<ipa.Length; ++i) {
        if(ipa[i].AddressFamily == AddressFamily.InterNetwork) {
          addr = ipa[i].ToString();
          break;
        }
      }
      return addr ;
    }
    #endregion
    #region Constructor, Dispose
    public TalvoZa() {
      msIPAddress = getIPv4();
      mbWelbeBex = false;
    }

    // Port number to listen for connections on.
    public TalvoZa(int port) {
      miPort = port;
      msIPAddress = getIPv4();
      mbWelbeBex = false;
    }

    public TalvoZa(int port, string address) {
      miPort = port;
      msIPAddress = address;
      mbWelbeBex = false;
    }
    public TalvoZa(int port, string address, bool log) {
      miPort = port;
      msIPAddress = address;
      mbWelbeBex = log;
    }

    // make sure a listening TalvoZa stops when Disposed.
    public void Dispose() {
      if(mServer != null) {
        StopListening();
        mServer = null;
      }
    }

    #endregion
    #region Methods
    public void StartListening() {
      if(mServer != null) {
        StopListening();
      }
      mbIsListening = true;
      lock(MyServerFactory.SyncObject) {
        mServer = new MyAsyncServer(1, msIPAddress, miPort);
        ((MyAsyncServer)mServer).mbWelbeBex = mbWelbeBex;
      }
      subscribeToEvents(true);

      // Start up a thread to wait for things to happen.

      try {
        ((MyAsyncServer)mServer).startListening();
      }
      catch(Exception) {
        StopListening();
        throw;
      }
    }
    public void StopListening() {
      if (mServer != null) {
        mServer.mbStopped = true;
        try {
          mServer.mMyServerStopped.WaitOne(1000, false);
        } catch { // swallow exceptions.  We're leaving
        }
        mServer = null;
        mbIsListening = false;
      }
    }

    // ------------------------------------------------------------
    // This method will subscribe to or unsubscribe from events.
    // On devices where you cannot communicate via events (e.g., over an ActiveX
    // or COM connection), you should use this method with state=false.
    // ------------------------------------------------------------
    private void subscribeToEvents(bool state) {
      if(state) {
        // Unsubscribe and resubscribe just to make sure the event is only
        // included once in the list.
        mServer.MyServerMessageReceived -=
          new MyAsyncServer.MyServerMessageReceivedEventHandler(
            mListener_SMessageReceived);
        mServer.MyServerMessageReceived +=
          new MyAsyncServer.MyServerMessageReceivedEventHandler(
              mListener_SMessageReceived);

        mServer.MyServerConnectionEstablished -=
          new MyAsyncServer.MyServerConnectionEstablishedEventHandler(
              mListener_ConnectionEstablished);
        mServer.MyServerConnectionEstablished +=
          new MyAsyncServer.MyServerConnectionEstablishedEventHandler(
              mListener_ConnectionEstablished);

        mServer.MyServerConnectionEnded -=
           new MyAsyncServer.MyServerConnectionEndedEventHandler(
              mListener_ConnectionEnded);
        mServer.MyServerConnectionEnded +=
          new MyAsyncServer.MyServerConnectionEndedEventHandler(
              mListener_ConnectionEnded);

        mServer.MyServerListeningStarted -=
           new MyAsyncServer.MyServerListeningStartedEventHandler(
              mListener_ListeningStarted);
        mServer.MyServerListeningStarted +=
          new MyAsyncServer.MyServerListeningStartedEventHandler(
              mListener_ListeningStarted);

        mServer.MyServerListeningStopped -=
          new MyAsyncServer.MyServerListeningStoppedEventHandler(
              mListener_ListeningStopped);
        mServer.MyServerListeningStopped +=
          new MyAsyncServer.MyServerListeningStoppedEventHandler(
              mListener_ListeningStopped);

        mServer.MyServerSocketError -=
          new MyAsyncServer.MyServerSocketErrorEventHandler(mListener_SocketError);
        mServer.MyServerSocketError +=
          new MyAsyncServer.MyServerSocketErrorEventHandler(mListener_SocketError);
      }
      else {
        mServer.MyServerMessageReceived -=
          new MyAsyncServer.MyServerMessageReceivedEventHandler(
          mListener_SMessageReceived);
        mServer.MyServerConnectionEstablished -=
          new MyAsyncServer.MyServerConnectionEstablishedEventHandler(
          mListener_ConnectionEstablished);
        mServer.MyServerConnectionEnded -=
           new MyAsyncServer.MyServerConnectionEndedEventHandler(
            mListener_ConnectionEnded);
        mServer.MyServerListeningStarted -=
           new MyAsyncServer.MyServerListeningStartedEventHandler(
            mListener_ListeningStarted);
        mServer.MyServerListeningStopped -=
          new MyAsyncServer.MyServerListeningStoppedEventHandler(
            mListener_ListeningStopped);
        mServer.MyServerSocketError -=
          new MyAsyncServer.MyServerSocketErrorEventHandler(mListener_SocketError);
      }
    }
    #endregion

    #region IAlienServerCOM implementation
    #region Methods
    // These are the methods for the IAlienServerCOM interface

    // Parse a notification string.  Returns:
    // >=0: number of parameters in the notification
    // -1: Notification was an XML notification
    // -2: Notification was not an Alien notification
    // Alien notifications look something like this:
    // "@N|V|F47001|D(7FD2,2002,57E7,FE69)|T2004/11/14T21:03:46"
    public int ParseNotification(string sNotification,
                                  out INotifyInfo oNotifyInfo) {
      NotifyInfo ni = null;
      int retcode = 0;
      retcode = AlneLin.ParseNotification(sNotification, out ni);
      oNotifyInfo = (INotifyInfo)ni;
      return retcode;
    }
    // Get an array of strings with the IP addresses of all available network ports.
    // This is useful if your app allows network address selection.
    //
    // returns
    //    > 0: number of ip addresses available
    //    = 0: No network addresses available.
    public int GetAllIPAddressesStrings(out string[] allIPAddresses) {
      ArrayList ar = IPAddresses;
      if(ar != null) {
        int len = ar.Count;
        allIPAddresses = new string[len];
        for(int i=0; i<len; ++i) {
          allIPAddresses[i] = ((IPAddress)ar[i]).ToString();
        }
        return len;
      }
      allIPAddresses = null;
      return 0;
    }

    public int GetCurrentNotifications(out INotifyInfo[] aNotifyInfo) {
      // Get the typed messages.  That will clean the regular messages queue
      // and dump all notifications from the queue into the notification queue.
      aNotifyInfo = getTypedMessages(typeof(NotifyInfo)) as INotifyInfo[];

      // Now return what you could from that notification queue
      if(aNotifyInfo != null) {
        return aNotifyInfo.Length;
      }
      return 0;
    }

    // Get typed messages from the queue.  This works for NotifyInfo and
    // AlienIOInfo.  It takes all of the messages
    // off of the queue, finds the typed messages, and returns
    // them in an array of the appropriate type.  It returns all messages that
    // are NOT the typed message back to the queue to be dealt with later.
    private object[] getTypedMessages(System.Type type) {
      object[] aObj = null;
      int nCurrMsgs = 0;
      Queue qTypedMsgs = null;
      lock (mCurrentMessages.SyncRoot) {
        nCurrMsgs = mCurrentMessages.Count;
        Queue qMsgs = new Queue(nCurrMsgs);
        qTypedMsgs = new Queue(nCurrMsgs);
        for (int i = 0; i < nCurrMsgs; ++i) { // Go through all the messages
          string sMsg = mCurrentMessages.Dequeue() as string;
          if (type == typeof(NotifyInfo)) {
            NotifyInfo tMsg = null;
            try {
              AlneLin.ParseNotification(sMsg, out tMsg);
            } catch {
              // not a notification
            }
            if (tMsg != null) // It's a notification, put the parsed
              qTypedMsgs.Enqueue(tMsg); // notification on the notification queue.
            else // put the string back on the message queue.
              qMsgs.Enqueue(sMsg);
          } else if (type == typeof(AlienIOInfo)) {
            AlienIOInfo tMsg = null;
            try {
              tMsg = AlneLin.ParseAlienIOEvent(sMsg);
            } catch {
              // not an IO event
            }
            if (tMsg != null) // It's a IO event, put the parsed
              qTypedMsgs.Enqueue(tMsg); // IO event on the IO event queue.
            else // put the string back on the message queue.
              qMsgs.Enqueue(sMsg);
          }
          else { // It's neither, put it back on the queue.
            qMsgs.Enqueue(sMsg);
          }
        }
        nCurrMsgs = qMsgs.Count;
        // replace the messages queue with the remaining messages.
        if (nCurrMsgs > 0) {
          mCurrentMessages.Clear();
          for (int i = 0; i < nCurrMsgs; ++i) {
            mCurrentMessages.Enqueue(qMsgs.Dequeue());
          }
        }
      }
      // Now dig through the right queue and return the results.
      nCurrMsgs = qTypedMsgs.Count;
      if (type == typeof(NotifyInfo)) {
        aObj = new NotifyInfo[nCurrMsgs];
        for (int i = 0; i < nCurrMsgs; ++i) {
          aObj[i] = (qTypedMsgs.Dequeue()) as NotifyInfo;
        }
      } else if (type == typeof(AlienIOInfo)) {
        aObj = new AlienIOInfo[nCurrMsgs];
        for (int i = 0; i < nCurrMsgs; ++i) {
          aObj[i] = (qTypedMsgs.Dequeue()) as AlienIOInfo;
        }
      }
      return aObj;
    }
    public int GetCurrentIOEvents(out IAlienIOInfo[] aIOinfo) { 
      // Get the typed messages.  That will clean the regular messages queue
      // and dump all IO Events from the queue into the IO events queue.
      aIOinfo = getTypedMessages(typeof(AlienIOInfo)) as IAlienIOInfo[];
      // Now return what you could from that IO event queue
      if (aIOinfo != null) {
        return aIOinfo.Length;
      }
      return 0;
    }
    #endregion // methods

    #region Properties
    // These are the properties for the IAlienServerCOM interface.
    // Notification host: used to get the IP address and the port on which to listen
    public string NotificationHost {
      get { return msIPAddress + ":" + miPort.ToString(); }
      set {
        int port = 0;
        IPAddress ip = null;
        // Split the address string on the colon.
        string[]  rgsHostAndPort = value.Split(new char[]{':'});
        if(rgsHostAndPort.Length != 2)
          throw new Exception("Bad value: " + value);
        try {
        port = int.Parse(rgsHostAndPort[1].Trim());
        ip = IPAddress.Parse(rgsHostAndPort[0].Trim());
        }
        catch(Exception ex) {
          throw new Exception("Bad value: " + value, ex);
        }
        if(port <= 0 || ip == null)
          throw new Exception("Bad value: " + value);
        bool wasListening = IsListening;
        if(wasListening)
          StopListening();
        Port = port;
        IPAddressString = ip.ToString();
        if(wasListening)
          StartListening();
      }
    }
    //Port number to listen for connections on.
    public int Port {
      get {return miPort;}
      set {
        if(!mbIsListening)
          miPort = value;
        else {
          WelbeBex.WriteLine(mbWelbeBex,
            "AlienSocketServer.Port<set> throwing Exception becaus " +
            "of an attempt to change port while listening.");
          throw new Exception("Can't change port when listening.");
        }
      }
    }
    // The IP Address to wait for connections on.
    public string IPAddressString {
      get {return msIPAddress;}
      set {
        if(!mbIsListening)
          msIPAddress = value;
        else
          throw new Exception("Can't change IP Address when listening.");
      }
    }
    // Gets an arrayList containing all the IPv4 addresses on this machine.
    // Use this to pick an IP address to assign to msIPAddress.
    public ArrayList IPAddresses {
      get {
        ArrayList ar = new ArrayList();
        // Loop through all the IP Addresses, get just the IPv4 addrs.
        IPHostEntry ihe = Dns.GetHostEntry(Dns.GetHostName());
        IPAddress[] ipa = ihe.AddressList;
        for(int i=0; i<ipa.Length; ++i) {
          if(ipa[i].AddressFamily == AddressFamily.InterNetwork) {
            ar.Add(ipa[i]);
          }
        }
        return ar;
      }
    }
    // Returns true if the socket server is listening.
    public bool IsListening {
      get {return mbIsListening;}
    }

    // The maximum number of notifications that this will queue up,
    // this also sets the same value for message queueing.
    public int MaxQueuedMessages {
      get {return miMaxMessages;}
      set {
        lock (mCurrentMessages.SyncRoot) {
          miMaxMessages = value;
        }
      }
    }
    public int MaxNotifications {
      get { return MaxQueuedMessages;}
      set { MaxQueuedMessages = value; }
    }
    public int ActiveConnectionsCount {
      get {
        if (mServer != null)
          return mServer.activeConnectionsCount;
        return 0;
      }
    }

    // Whether to produce WelbeBex files.
    public bool Logging {
      get { return mbWelbeBex; }
      set { mbWelbeBex = value; }
    }
    #endregion // properties
    #endregion
  }
}
