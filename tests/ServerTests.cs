/*
 * Tests the TalvoZa server on a free loopback port, fed by a reader from StandIn. Without
 * handlers, notifications and IO events are queued and drained through GetCurrent calls. With
 * handlers, raw messages and connection and stop events are raised instead. Further tests cover
 * the rules for setting NotificationHost and Port, and AlienDataDirector forwarding messages from
 * an added server to a Listener host until that host goes away.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ixviLor;
using Xunit;

namespace Tests
{
    // The notification and stream server TalvoZa (L9) and the data director (L12).
    public class ServerTests
    {
        static TalvoZa StartServer()
        {
            TalvoZa server = new TalvoZa(StandIn.FreePort(), "127.0.0.1");
            server.StartListening();
            Assert.True(server.IsListening);
            return server;
        }

        [Fact]
        public void QueuesNotificationsAndIOEventsWithoutAHandler()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0 --inputs 0,1 --mac 00:1B:5F:00:00:07"))
            using (TalvoZa server = StartServer())
            {
                clsReader reader = standIn.Connect();
                reader.NotifyAddress = server.NotificationHost;
                reader.NotifyFormat = "XML";
                reader.NotifyNow();
                reader.IOStreamAddress = server.NotificationHost;
                reader.IOStreamMode = "On";
                // The queues are drained only once the server reports exactly one active
                // connection.
                StandIn.WaitUntil(() => server.ActiveConnectionsCount == 1);

                List<INotifyInfo> notifications = new List<INotifyInfo>();
                List<IAlienIOInfo> events = new List<IAlienIOInfo>();
                // Each poll appends whatever is queued at that moment, since a single GetCurrent
                // call may return only part of the traffic. At least two IO events are needed so
                // that the values of the two configured inputs can be compared.
                StandIn.WaitUntil(() =>
                {
                    INotifyInfo[] n;
                    IAlienIOInfo[] io;
                    server.GetCurrentNotifications(out n);
                    server.GetCurrentIOEvents(out io);
                    notifications.AddRange(n);
                    events.AddRange(io);
                    return notifications.Count > 0 && events.Count > 1;
                });
                Assert.Equal("Stand-in Reader", notifications[0].ReaderName);
                Assert.Equal("E2001111", notifications[0].TagList[0].TagID);
                Assert.Equal(eIOType.DI, events[0].IOType);
                Assert.Equal("00:1B:5F:00:00:07", events[0].MACAddress);
                // The "--inputs 0,1" option should give two events with different values.
                Assert.NotEqual(events[0].Value, events[1].Value);
                reader.IOStreamMode = "Off";
                StandIn.WaitUntil(() => server.ActiveConnectionsCount == 0); // every closed connection is counted off

                using (System.Net.Sockets.TcpClient peer = new System.Net.Sockets.TcpClient("127.0.0.1", server.Port))
                {
                    StandIn.WaitUntil(() => server.ActiveConnectionsCount == 1);
                    // The payload is 1048577 bytes, one more than 1048576, and contains no
                    // terminator.
                    byte[] endless = System.Text.Encoding.ASCII.GetBytes(new string('x', 1048577));
                    peer.GetStream().Write(endless, 0, endless.Length);
                    StandIn.WaitUntil(() => server.ActiveConnectionsCount == 0); // a message never ended is dropped
                }
            }
        }

        [Fact]
        public void RaisesEventsAndPrefixesStreamsWithTheMacAddress()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0 --mac 00:1B:5F:00:00:08"))
            using (TalvoZa server = StartServer())
            {
                List<string> messages = new List<string>();
                int connections = 0, stopped = 0;
                // The handler runs on server threads while the test polls the list, so both sides
                // lock it.
                server.ServerMessageReceived += m => { lock (messages) messages.Add(m); };
                server.ServerConnectionEstablished += id => connections++;
                server.ServerListeningStopped += () => stopped++;
                clsReader reader = standIn.Connect();
                reader.TagStreamAddress = server.NotificationHost;
                reader.TagStreamFormat = "Terse";
                reader.TagStreamMode = "On";
                StandIn.WaitUntil(() => { lock (messages) return messages.Count > 0; });
                // A stream message starts with the reader's MAC address and a space, and ends with
                // CRLF and a NUL.
                Assert.Equal("00:1B:5F:00:00:08 Tag:E2001111, Ant:0\r\n\0", messages[0]);
                // Only one connection is counted, because the tag stream stays on a single
                // connection.
                Assert.Equal(1, connections);

                reader.NotifyAddress = server.NotificationHost;
                reader.NotifyNow();
                StandIn.WaitUntil(() => { lock (messages) return messages.Exists(m => m.Contains("#Reason: TEST")); });
                string notification = messages.Find(m => m.Contains("#Reason: TEST"));
                INotifyInfo info;
                // ParseNotification returns the number of notifications it parsed, one here, and
                // fills info. The parsed MAC address shows it copes with the prefix in front of
                // the notification.
                Assert.Equal(1, server.ParseNotification(notification, out info));
                Assert.Equal("00:1B:5F:00:00:08", info.MACAddress);
                // The raw message keeps the connection id before the first space, so the text
                // handed to ParseNotification starts with that id.
                Assert.Equal(36, notification.IndexOf(' ')); // the connection's id comes first

                server.StopListening();
                Assert.False(server.IsListening);
                // The stop event may be raised after StopListening returns, so the test waits for
                // it.
                StandIn.WaitUntil(() => stopped == 1);
                string[] addresses;
                // Returns how many local addresses were found and hands them out in the array.
                Assert.True(server.GetAllIPAddressesStrings(out addresses) > 0);
            }
        }

        [Fact]
        public void NotificationHostRules()
        {
            using (TalvoZa server = StartServer())
            {
                int port = StandIn.FreePort();
                // Setting NotificationHost while listening moves the server to the new port and
                // keeps it listening. Setting Port directly while listening throws, as the next
                // assertion shows.
                server.NotificationHost = "127.0.0.1:" + port;
                Assert.Equal(port, server.Port);
                Assert.True(server.IsListening);
                Assert.Equal("Can't change port when listening.", Assert.Throws<Exception>(() => server.Port = 1).Message);
                // Neither rejected value, one with no port and one with a non-numeric port,
                // changes the port, as the final assertion confirms.
                Assert.Equal("Bad value: nowhere", Assert.Throws<Exception>(() => server.NotificationHost = "nowhere").Message);
                Assert.Equal("Bad value: 127.0.0.1:x", Assert.Throws<Exception>(() => server.NotificationHost = "127.0.0.1:x").Message);
                Assert.Equal(port, server.Port);
            }
        }

        [Fact]
        public void DataDirectorForwardsToTheHost()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0"))
            using (TalvoZa server = StartServer())
            using (Listener host = new Listener())
            {
                AlienDataDirector director = new AlienDataDirector(host.Port, IPAddress.Loopback, false);
                int ok = 0, failed = 0;
                director.MessageForwardedOK += t => ok++;
                director.MessageForwardFAILED += t => failed++;
                // Servers are registered by object but looked up and removed by their
                // NotificationHost string.
                director.AddServer(server);
                Assert.True(director.Contains(server.NotificationHost));
                director.ConnectToHost();
                Assert.True(director.IsConnectedToHost);

                clsReader reader = standIn.Connect();
                reader.NotifyAddress = server.NotificationHost;
                reader.NotifyNow();
                StandIn.WaitUntil(() => host.Received.Contains("#End of Notification Message"));
                Assert.StartsWith("#Alien RFID Reader Auto Notification Message", host.Received);
                // Exactly one forward succeeded: the single notification.
                Assert.Equal(1, ok);

                // After the host listener is disposed, the loop sends notifications every 200 ms
                // until the director reports a failed forward, since one send may not reveal that
                // the host is gone.
                host.Dispose();
                StandIn.WaitUntil(() =>
                {
                    reader.NotifyNow();
                    System.Threading.Thread.Sleep(200);
                    return failed > 0;
                });

                // The director is disconnected first, then the server is removed by its host
                // string.
                director.Disconnect();
                Assert.False(director.IsConnectedToHost);
                director.RemoveServer(server.NotificationHost);
                Assert.False(director.Contains(server.NotificationHost));
            }
        }
    }
}
