/*
 * Keeps one list of readers found in two ways, and raises ReaderAdded the first time each reader
 * appears. StartListening binds a UDP socket on Port and starts a background thread that turns
 * each heartbeat datagram into a ReaderInfo. When COM-port monitoring is on, it also starts a
 * timer that calls CheckComPorts, which tries a clsReader on each port that has no known reader.
 * Both paths end in addReader, and the Get and Clear methods work on the same list under a lock on
 * it, so any thread may call them while discovery runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices; // for GUID
using System.Text;
using System.Threading;

namespace ixviLor {
  // ******************************************************************************
  // clsReaderMonitor class
  // Discovers readers: by the heartbeats they send on the network, and by
  // asking each COM port of the device for a reader.
  // ******************************************************************************

  [ClassInterface(ClassInterfaceType.None),
    Guid("6F1C8B2A-9D34-4E7B-A5C0-2B8E4D7F1A36")]

  public class clsReaderMonitor : IReaderMonitorCOM {
    #region Declarations
    /// <summary>
    /// ReaderAdded is raised on the heartbeat thread or on a timer thread, never on the thread that
    /// called StartListening.
    /// </summary>
    public delegate void ReaderAddedEventHandler(IReaderInfo data);
    public event ReaderAddedEventHandler ReaderAdded;

    /// <summary>
    /// The list is guarded by lock(mReaders) everywhere; it holds readers of both interface types.
    /// </summary>
    private List<ReaderInfo> mReaders = new List<ReaderInfo>();
    private int miPort = 3988;           // the readers' heartbeat port
    private int miUpdateInterval = 30000; // ms between two checks of the COM ports
    private bool mbNetworkMonitoring = true;
    private bool mbComPortsMonitoring = false;
    /// <summary>
    /// Volatile because StartListening and StopListening write it and IsListening may read it from
    /// another thread.
    /// </summary>
    private volatile bool mbIsListening;
    private UdpClient mHeartbeatSocket;
    private Timer mComPortsTimer;
    /// <summary>
    /// Serialises CheckComPorts, so a timer tick and a direct call never probe ports at the same
    /// time.
    /// </summary>
    private readonly object moCheckLock = new object();
    /// <summary>
    /// Set from the constructor's log argument and passed as the first argument of every
    /// WelbeBex.WriteLine call.
    /// </summary>
    private bool mbWelbeBex = false;
    #endregion

    #region Constructor
    public clsReaderMonitor() {
    }

    public clsReaderMonitor(bool log) {
      mbWelbeBex = log;
    }
    #endregion

    #region Methods
    public void StartListening() {
      // A restart first closes the old socket and timer, so the port can be bound again and only
      // one timer runs.
      if(mbIsListening)
        StopListening();
      if(mbNetworkMonitoring) {
        mHeartbeatSocket = new UdpClient();
        // ReuseAddress is set before Bind, where it takes effect, so the port can be bound while
        // another socket uses it.
        mHeartbeatSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        mHeartbeatSocket.Client.Bind(new IPEndPoint(IPAddress.Any, miPort));
        Thread listener = new Thread(listenForHeartbeats);
        listener.IsBackground = true;
        // The socket is handed to the thread as state, so the thread keeps its own reference after
        // StopListening nulls the field.
        listener.Start(mHeartbeatSocket);
      }
      if(mbComPortsMonitoring)
        mComPortsTimer = new Timer(delegate(object o) { CheckComPorts(); }, null, 0, miUpdateInterval);
      mbIsListening = true;
    }

    public void StopListening() {
      mbIsListening = false;
      if(mHeartbeatSocket != null) {
        mHeartbeatSocket.Close();
        mHeartbeatSocket = null;
      }
      if(mComPortsTimer != null) {
        mComPortsTimer.Dispose();
        mComPortsTimer = null;
      }
    }

    private void listenForHeartbeats(object state) {
      UdpClient socket = (UdpClient)state;
      IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
      while(true) {
        string heartbeat;
        try {
          heartbeat = Encoding.ASCII.GetString(socket.Receive(ref from));
        }
        catch(Exception ex) {
          // The socket was closed by StopListening().
          WelbeBex.WriteLine(mbWelbeBex, "clsReaderMonitor stops listening: " + ex.Message);
          return;
        }
        ReaderInfo ri;
        AlneLin.ParseAlienHeartbeat(heartbeat, out ri);
        // A datagram that gives no ReaderInfo is skipped, and the loop waits for the next one.
        if(ri == null)
          continue;
        ri.InterfaceType = ComInterface.enumTCPIP;
        // Environment.TickCount counts milliseconds since the system started, as an int that wraps
        // around after about 24.9 days.
        ri.LatestHeartbeat = Environment.TickCount;
        addReader(ri);
      }
    }

    // Adds a reader not yet in the list and raises ReaderAdded for it;
    // a known reader only gets its latest heartbeat updated.
    private void addReader(ReaderInfo ri) {
      lock(mReaders) {
        // IndexOf compares with ReaderInfo's Equals, so what counts as the same reader depends on
        // that method.
        int index = mReaders.IndexOf(ri);
        if(index >= 0) {
          // For a known reader only the heartbeat time is copied; the other fields of the new
          // ReaderInfo are dropped.
          mReaders[index].LatestHeartbeat = ri.LatestHeartbeat;
          return;
        }
        mReaders.Add(ri);
      }
      // The event is raised after the lock is released, so a slow handler does not hold up other
      // threads that use the list.
      if(ReaderAdded != null) {
        // An exception from a handler is passed to WelbeBex.WriteLine, so it ends neither the
        // heartbeat thread nor the port check.
        try {ReaderAdded(ri);}
        catch(Exception ex) {
          WelbeBex.WriteLine(mbWelbeBex, "Exception in ReaderAdded handler: " + ex.Message);
        }
      }
    }

    // Asks each COM port of the registry that has no known reader for one.
    // Returns the ports where a reader answered, comma-separated.
    public string CheckComPorts() {
      // If the registry read throws, ports stays null and the loop runs over an empty array, so
      // the call returns "".
      string[] ports = null;
      try {
        ports = AlneLin.GetRegistryComs();
      }
      catch(Exception ex) {
        WelbeBex.WriteLine(mbWelbeBex, "clsReaderMonitor found no COM ports: " + ex.Message);
      }
      List<string> found = new List<string>();
      lock(moCheckLock) {
        foreach(string port in ports ?? new string[0]) {
          // For example "COM3:" becomes "3:", then 3. A name that does not parse this way throws
          // outside the try, which ends the whole call.
          int portnum = int.Parse(port.Substring(3).TrimEnd(':'));
          IReaderInfo[] known;
          // The list is fetched again for each port, so readers added by heartbeats or earlier in
          // this loop are counted.
          GetReaderListOnSerial(out known);
          // A port that already has a serial reader is not probed again until ClearSerialReaders
          // removes it.
          if(Array.Exists(known, delegate(IReaderInfo r) { return r.ComPort == portnum; }))
            continue;
          clsReader reader = new clsReader(mbWelbeBex);
          try {
            reader.InitOnCom(portnum);
            // Only the exact answer "Connected" counts as a reader on this port.
            if(reader.Connect() == "Connected") {
              ReaderInfo ri = new ReaderInfo();
              ri.InterfaceType = ComInterface.enumSerial;
              ri.ComPort = portnum;
              ri.BaudRate = reader.HostBaudRate;
              ri.Name = reader.ReaderName;
              addReader(ri);
              found.Add(port);
            }
          }
          catch(Exception ex) {
            WelbeBex.WriteLine(mbWelbeBex, "clsReaderMonitor on " + port + ": " + ex.Message);
          }
          finally {
            // The clsReader is disposed whether or not a reader answered; the monitor keeps only
            // the ReaderInfo.
            reader.Dispose();
          }
        }
      }
      // For example "COM3:,COM5:", or "" when no port answered.
      return string.Join(",", found.ToArray());
    }

    // Returns a line for each reader, with the reader's fields as key=value pairs.
    public string GetReaderList(out IReaderInfo[] aReaderList) {
      aReaderList = getReaders(null);
      StringBuilder sb = new StringBuilder();
      foreach(ReaderInfo ri in aReaderList) {
        List<string> pairs = new List<string>();
        foreach(KeyValuePair<string, string> kvp in ri.GetAllFields())
          pairs.Add(kvp.Key + "=" + kvp.Value);
        // Each reader's line ends with "\r\n", so an empty list gives "".
        sb.Append(string.Join(", ", pairs.ToArray()) + "\r\n");
      }
      return sb.ToString();
    }

    public int GetReaderListOnSerial(out IReaderInfo[] aReaderList) {
      aReaderList = getReaders(ComInterface.enumSerial);
      return aReaderList.Length;
    }

    public int GetReaderListOnNetwork(out IReaderInfo[] aReaderList) {
      aReaderList = getReaders(ComInterface.enumTCPIP);
      return aReaderList.Length;
    }

    private IReaderInfo[] getReaders(ComInterface? type) {
      lock(mReaders) {
        return mReaders.FindAll(delegate(ReaderInfo r) {
          // A null type matches every reader; otherwise only readers of that interface type match.
          return type == null || r.InterfaceType == type;
        }).ConvertAll<IReaderInfo>(delegate(ReaderInfo r) { return r; }).ToArray();
      }
    }

    public void ClearAllReaders() {
      lock(mReaders) {
        mReaders.Clear();
      }
    }

    public void ClearNetworkReaders() {
      lock(mReaders) {
        // A removed network reader is added again, with a new ReaderAdded, at its next heartbeat.
        mReaders.RemoveAll(delegate(ReaderInfo r) { return r.InterfaceType == ComInterface.enumTCPIP; });
      }
    }

    public void ClearSerialReaders() {
      lock(mReaders) {
        // Removed serial readers are probed again at the next CheckComPorts.
        mReaders.RemoveAll(delegate(ReaderInfo r) { return r.InterfaceType == ComInterface.enumSerial; });
      }
    }
    #endregion

    #region Properties
    // The UDP port on which the readers send their heartbeats.
    public int Port {
      get {return miPort;}
      // Read only when StartListening binds the socket, so a new value takes effect at the next
      // StartListening.
      set {miPort = value;}
    }

    // Milliseconds between two checks of the COM ports.
    public int UpdateInterval {
      get {return miUpdateInterval;}
      // Read only when StartListening creates the timer, so a new value takes effect at the next
      // start.
      set {miUpdateInterval = value;}
    }

    public bool NetworkMonitoring {
      get {return mbNetworkMonitoring;}
      // Checked only in StartListening; network monitoring is on by default.
      set {mbNetworkMonitoring = value;}
    }

    public bool ComPortsMonitoring {
      get {return mbComPortsMonitoring;}
      // Checked only in StartListening; COM-port monitoring is off by default.
      set {mbComPortsMonitoring = value;}
    }

    public bool IsListening {
      get {return mbIsListening;}
    }
    #endregion
  }
}
