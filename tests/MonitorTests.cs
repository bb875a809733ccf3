using System;
using System.Collections.Generic;
using ixviLor;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // Reader discovery (L11): heartbeats from the reader stand-in, and readers on COM ports.
    public class MonitorTests
    {
        [Fact]
        public void HeartbeatsAddEachReaderOnce()
        {
            clsReaderMonitor monitor = new clsReaderMonitor();
            monitor.Port = StandIn.FreePort();
            List<IReaderInfo> added = new List<IReaderInfo>();
            // The event is raised off the test thread, so each addition takes a lock.
            monitor.ReaderAdded += r => { lock (added) added.Add(r); };
            monitor.StartListening();
            Assert.True(monitor.IsListening);
            string heartbeat = "--heartbeat 127.0.0.1:" + monitor.Port;
            using (StandIn first = new StandIn(heartbeat + " --name First"))
            using (StandIn second = new StandIn(heartbeat + " --name Second"))
            {
                StandIn.WaitUntil(() => added.Count == 2);
                IReaderInfo[] readers;
                Assert.Equal(2, monitor.GetReaderListOnNetwork(out readers));
                int firstHeartbeat = readers[0].LatestHeartbeat;
                // A short pause so that the next heartbeat can carry a LatestHeartbeat value
                // different from the one saved above.
                System.Threading.Thread.Sleep(20);
                clsReader reader = (readers[0].Name == "First" ? first : second).Connect();
                reader.HeartbeatNow();
                StandIn.WaitUntil(() => monitor.GetReaderListOnNetwork(out readers) == 2 && readers[0].LatestHeartbeat != firstHeartbeat);
                // Refreshed heartbeats leave the count at 2: a known reader is updated, not added
                // again.
                Assert.Equal(2, added.Count);
                Assert.Equal(ComInterface.enumTCPIP, added[0].InterfaceType);
                Assert.Contains(second.Port, Array.ConvertAll(readers, r => r.TelnetPort));

                string list = monitor.GetReaderList(out readers);
                // One CRLF-ended line per reader, with its fields in the order the Contains check
                // below spells out.
                Assert.Equal(2, list.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
                Assert.Contains("InterfaceType=enumTCPIP, TelnetPort=" + first.Port + ", IPAddress=127.0.0.1, Name=First, ", list);
                Assert.Equal(0, monitor.GetReaderListOnSerial(out readers));

                // Clearing serial readers leaves the two network readers; clearing network readers
                // empties that list, and the next heartbeat adds its reader again, making three
                // additions.
                monitor.ClearSerialReaders();
                Assert.Equal(2, monitor.GetReaderListOnNetwork(out readers));
                monitor.ClearNetworkReaders();
                Assert.Equal(0, monitor.GetReaderListOnNetwork(out readers));
                reader.HeartbeatNow();
                StandIn.WaitUntil(() => added.Count == 3);
                monitor.ClearAllReaders();
                Assert.Equal("", monitor.GetReaderList(out readers));

                monitor.StopListening();
                Assert.False(monitor.IsListening);
                reader.HeartbeatNow();
                // After StopListening a forced heartbeat must not be picked up; 300 ms gives it
                // time to arrive before the count is checked.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(3, added.Count);
            }
        }

        [Fact]
        public void FindsAReaderOnAComPort()
        {
            // Ports are discovered from subkeys of this key that hold a Prefix and an Index.
            RegistryKey builtIn = Registry.LocalMachine.CreateSubKey(@"Drivers\BuiltIn");
            try
            {
                clsReaderMonitor monitor = new clsReaderMonitor();
                // With network monitoring off, only COM ports can add readers here.
                monitor.NetworkMonitoring = false;
                List<IReaderInfo> added = new List<IReaderInfo>();
                monitor.ReaderAdded += r => { lock (added) added.Add(r); };
                // Before the COM4 key exists, the scan finds nothing and returns an empty string.
                Assert.Equal("", monitor.CheckComPorts());
                using (RegistryKey com = builtIn.CreateSubKey("TestSerial4"))
                {
                    com.SetValue("Prefix", "COM");
                    com.SetValue("Index", 4);
                }
                using (new Pty(4, "--name SerialGate"))
                {
                    // The scan returns the ports where it found a new reader, here "COM4:"; the
                    // repeat scan below returns empty because that reader is already known.
                    Assert.Equal("COM4:", monitor.CheckComPorts());
                    Assert.Equal("SerialGate", added[0].Name);
                    Assert.Equal(ComInterface.enumSerial, added[0].InterfaceType);
                    Assert.Equal(4, added[0].ComPort);
                    Assert.Equal(115200, added[0].BaudRate);
                    Assert.Equal("", monitor.CheckComPorts());
                    IReaderInfo[] readers;
                    Assert.Contains("InterfaceType=enumSerial, ComPort=4, BaudRate=115200, Name=SerialGate", monitor.GetReaderList(out readers));

                    monitor.ClearSerialReaders();
                    // After clearing, the monitor's own listening loop scans COM ports and adds
                    // the same reader again, so the event count reaches 2 while the serial list
                    // still holds one reader.
                    monitor.ComPortsMonitoring = true;
                    monitor.StartListening();
                    StandIn.WaitUntil(() => added.Count == 2);
                    monitor.StopListening();
                    Assert.Equal(1, monitor.GetReaderListOnSerial(out readers));
                }
            }
            finally
            {
                // false: no exception if the key is already gone.
                builtIn.DeleteSubKey("TestSerial4", false);
            }
        }
    }
}
