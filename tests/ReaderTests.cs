using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ixviLor;
using Xunit;

namespace Tests
{
    // The library's reader over the network (L1-L6, L8), against the reader stand-in.
    public class ReaderTests
    {
        [Fact]
        public void ConnectLoginAndDisconnect()
        {
            using (StandIn standIn = new StandIn("--name Dock1"))
            {
                clsReader reader = new clsReader();
                // InitOnNetwork only sets the address; Connect opens the socket and Login sends
                // the credentials, as two separate steps.
                reader.InitOnNetwork("127.0.0.1", standIn.Port);
                Assert.Equal("Connected", reader.Connect());
                Assert.True(reader.Login("alien", "password"));
                Assert.True(reader.IsConnected);
                Assert.Equal("Dock1", reader.ReaderName);
                reader.Disconnect();
                Assert.False(reader.IsConnected);

                clsReader intruder = new clsReader();
                // A refused password leaves the reader disconnected and raises this fixed message,
                // and a null password fails the same way.
                Exception ex = Assert.Throws<Exception>(() => intruder.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", "wrong"));
                Assert.Equal("Login failed.  Disconnected.", ex.Message);
                Assert.False(intruder.IsConnected);
                ex = Assert.Throws<Exception>(() => intruder.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", null));
                Assert.Equal("Login failed.  Disconnected.", ex.Message);

                // Nothing listens on a fresh free port: Connect reports this with a string, while
                // ConnectAndLogin throws.
                clsReader nowhere = new clsReader();
                nowhere.InitOnNetwork("127.0.0.1", StandIn.FreePort());
                Assert.Equal("Can't connect", nowhere.Connect());
                Assert.Throws<Exception>(() => nowhere.ConnectAndLogin("127.0.0.1", StandIn.FreePort(), "alien", "password"));
            }
        }

        [Fact]
        public void TypedSettingsAndErrorAnswers()
        {
            using (StandIn standIn = new StandIn(""))
            {
                clsReader reader = standIn.Connect();
                Assert.Equal("Stand-in Reader", reader.SendReceive("Get ReaderName", false));
                reader.ReaderName = "Gate 2";
                Assert.Equal("Gate 2", reader.ReaderName);
                reader.NotifyRetryCount = 3;
                Assert.Equal(3, reader.NotifyRetryCount);
                reader.IOType = eIOType.DIDO;
                Assert.Equal(eIOType.DIDO, reader.IOType);
                reader.NotifyInclude = eNotifyInclude.DIO;
                Assert.Equal(eNotifyInclude.DIO, reader.NotifyInclude);
                // The typed baud rate is stored as a code: 9600 shows as "4" in the raw read below
                // and reads back as 9600 through the property.
                reader.ReaderBaudRate = 9600;
                Assert.Equal("4", reader.SendReceive("Get BaudRate", false));
                Assert.Equal(9600, reader.ReaderBaudRate);

                // An error answer from the reader surfaces as an exception that carries the
                // reader's text.
                Exception ex = Assert.Throws<Exception>(() => reader.SendReceive("Get NoSuchThing", false));
                Assert.Contains("Error 1: Unknown setting: NoSuchThing", ex.Message);
                ex = Assert.Throws<Exception>(() => reader.ReaderBaudRate = 1234);
                Assert.Equal("Unknown value : 1234", ex.Message);
                // A raw set stores a value the typed getter cannot map, so reading IOType throws.
                reader.SendReceive("Set IOType = AI", false);
                Assert.Throws<Exception>(() => reader.IOType);
                reader.Disconnect();
                // Typed properties throw once the reader is disconnected.
                Assert.Throws<Exception>(() => reader.ReaderName);
            }
        }

        [Fact]
        public void TagOperations()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0,E2002222:1"))
            {
                clsReader reader = standIn.Connect();
                // The spaces in the EPC are not kept; the tag list shows the new ID as one hex
                // string.
                reader.ProgramEPC("E2 00 99 99");
                Assert.Contains("Tag:E2009999,", reader.TagList);
                reader.G2Write(eG2Bank.USER, "0", "AB CD EF 01");
                // Offsets and lengths count 16-bit words: two words from word 0 return the four
                // bytes written, and two from word 1 return the last two bytes followed by
                // unwritten bytes that read as 00.
                Assert.Equal("AB CD EF 01", reader.G2Read(eG2Bank.USER, "0", "2"));
                Assert.Equal("EF 01 00 00", reader.G2Read(eG2Bank.USER, "1", "2"));
                // After the EPC bank is locked, reprogramming fails and the reader's error text
                // reaches the exception.
                reader.Lock(eLockTarget.EPC, "00000000");
                Exception ex = Assert.Throws<Exception>(() => reader.ProgramTag("E2001234"));
                Assert.Contains("Tag is locked", ex.Message);
                reader.KillTag("E2002222", "0");
                // This is the second fetch, so the remaining original tag has a count of 2.
                Assert.Contains("Count:2,", reader.TagList);
                // Clearing resets the counts: the next fetch shows Count:1, and the killed tag
                // does not come back.
                reader.ClearTagList();
                string tags = reader.TagList;
                Assert.Contains("Tag:E2009999, ", tags);
                Assert.Contains("Count:1,", tags);
                Assert.DoesNotContain("E2002222", tags);
            }
        }

        [Fact]
        public void TagListsInEachFormat()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0,E2002222:1"))
            {
                clsReader reader = standIn.Connect();
                ITagInfo[] tags;
                // First fetch, so each tag has count 1; ParseTagList returns true on success and
                // fills the tags in list order.
                Assert.True(reader.ParseTagList(reader.TagList, out tags));
                Assert.Equal(new[] { "E2001111", "E2002222" }, Array.ConvertAll(tags, t => t.TagID));
                Assert.Equal(1, tags[1].Antenna);
                // The second fetch raises the first tag's count to 2.
                Assert.Equal(2, reader.ParseTagList(reader.TagList, out tags) ? tags[0].ReadCount : -1);

                TagInfo[] custom = reader.ParseCustomTagList("Tag:${TAGID}, Disc:${DATE1} ${TIME1}, Last:${DATE2} ${TIME2}, Count:${COUNT}, Ant:${TX}, Proto:${PROTO#}", reader.TagList);
                Assert.Equal("E2002222", custom[1].TagID);
                // The third fetch gives 3, and the numeric protocol reported for these tags maps
                // to G2.
                Assert.Equal(3, custom[1].ReadCount);
                Assert.Equal(RFIDProtocol.enumEPCglobalG2, custom[1].Protocol);

                // With the XML format, ParseTagList returns false while ParseXMLTagList reads the
                // list; these are the fourth and fifth fetches, hence the count of 5.
                reader.TagListFormat = "XML";
                Assert.False(reader.ParseTagList(reader.TagList, out tags));
                Assert.True(reader.ParseXMLTagList(reader.TagList, out tags, false));
                Assert.Equal("E2002222", tags[1].TagID);
                Assert.Equal(5, tags[1].ReadCount);
            }
        }

        [Fact]
        public void NotifyErrorRaisesAlienChannelDown()
        {
            using (StandIn standIn = new StandIn(""))
            {
                clsReader reader = standIn.Connect();
                string channelDown = null;
                reader.AlienChannelDown += m => channelDown = m;
                reader.NotifyAddress = "127.0.0.1:" + StandIn.FreePort();
                reader.NotifyNow();
                // The command connection still answers after the failed notification.
                Assert.Equal("Stand-in Reader", reader.ReaderName);
                // The failure reaches the client as an event raised outside this call, so the test
                // waits for it.
                StandIn.WaitUntil(() => channelDown != null);
                Assert.StartsWith("Notify Error: ", channelDown);
            }
        }

        [Fact]
        public void Statistics()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0,E2002222:1,E2003333:1"))
            {
                clsReader reader = standIn.Connect();
                // Two fetches: antenna 0 sees its one tag twice and antenna 1 its two tags twice.
                string tags = reader.TagList + reader.TagList;
                // A successful program, a lock, then a program refused because of that lock; the
                // statistics below count all three on A0.
                reader.ProgramTag("E2009999");
                reader.LockTag("0");
                Assert.Throws<Exception>(() => reader.ProgramTag("E2008888"));

                List<AlienStatistics> stats = reader.GetStatistics();
                // One entry for each antenna from A0 to A3, then Device for the totals.
                Assert.Equal(new[] { "A0", "A1", "A2", "A3", "Device" }, stats.ConvertAll(s => s.Name).ToArray());
                Assert.Equal(2, stats[0].ReadCount);
                Assert.Equal(1, stats[0].UniqueReadCount);
                Assert.Equal(1, stats[0].WriteCount);
                Assert.Equal(1, stats[0].FailedWriteCount);
                Assert.Equal(1, stats[0].LockCount);
                Assert.Equal(4, stats[1].ReadCount);
                // Device sums the antennas: 2 plus 4 reads, and 1 plus 2 unique tags.
                Assert.Equal(6, stats[4].ReadCount);
                Assert.Equal(3, stats[4].UniqueReadCount);
                // A single antenna is looked up by name; an antenna with no entry gives null.
                AlienStatistics one = reader.GetStatistics("1");
                Assert.Equal(2, one.UniqueReadCount);
                Assert.Equal(0, one.WriteCount);
                Assert.Null(reader.GetStatistics("7"));
            }
        }

        [Fact]
        public void AntennaPowerAndStatus()
        {
            using (StandIn standIn = new StandIn("--tags E2001111:0,E2002222:1"))
            {
                clsReader reader = standIn.Connect();
                // Power is a percentage: 50 on antenna 1 reads back raw as attenuation 30 and as
                // 50 through GetAntennaPower, while antenna 0, never set, reports 100.
                reader.SetAntennaPower("1", 50);
                Assert.Equal("30", reader.SendReceive("Get RFAttenuation 1", false));
                Assert.Equal(50, reader.GetAntennaPower("1"));
                Assert.Equal(100, reader.GetAntennaPower("0"));
                // An empty antenna name sets the reader-wide RFAttenuation instead; 2 percent
                // gives 150.
                reader.SetAntennaPower("", 2);
                Assert.Equal(150, reader.RFAttenuation);
                // A null name reads as 0 rather than throwing.
                Assert.Equal(0, reader.GetAntennaPower(null));
                Assert.Equal("Invalid antenna name: x", Assert.Throws<Exception>(() => reader.SetAntennaPower("x", 50)).Message);
                // Percentages above 100 are refused.
                Assert.Throws<Exception>(() => reader.SetAntennaPower("1", 101));

                // The seeded tags sit on antennas 0 and 1, and those two report connected while 2
                // and 3 do not.
                Assert.True(reader.IsAntennaConnected("1"));
                Assert.False(reader.IsAntennaConnected("2"));
                Assert.Equal(new[] { true, true, false, false }, reader.GetAllAntennaStatus());
            }
        }

        [Fact]
        public void WatchdogKeepsTheConnection()
        {
            using (StandIn standIn = new StandIn(""))
            {
                clsReader reader = standIn.Connect();
                string disconnected = null;
                reader.Disconnected += m => disconnected = m;
                // The stand-in drops a connection that stays silent for NetworkTimeout seconds;
                // the watchdog then exchanges every (NetworkTimeout - 5) seconds.
                reader.NetworkTimeout = "6";
                Thread.Sleep(8000);
                Assert.Null(disconnected);
                Assert.True(reader.IsConnected);
                reader.KeepNetworkConnectionAlive = false;
                StandIn.WaitUntil(() => disconnected != null);
                Assert.False(reader.IsConnected);
            }
        }

        [Fact]
        public void WatchdogClosesTheConnectionOnAWrongAnswer()
        {
            // A bare listener plays the reader, so the test writes every answer itself.
            TcpListener fake = new TcpListener(IPAddress.Loopback, 0);
            fake.Start();
            clsReader reader = new clsReader();
            reader.InitOnNetwork("127.0.0.1", ((IPEndPoint)fake.LocalEndpoint).Port);
            Assert.Equal("Connected", reader.Connect());
            using (Socket peer = fake.AcceptSocket())
            {
                // Bounds each read, so a missing line fails the test instead of hanging it.
                peer.ReceiveTimeout = 10000;
                StreamReader input = new StreamReader(new NetworkStream(peer));
                // Login blocks while it waits for answers, so it runs on another task while this
                // thread plays the reader.
                Task<bool> login = Task.Run(() => reader.Login("alien", "password"));
                // The two lines the login sends are read and ignored; a lone NUL, the terminator
                // that ends each answer here, then completes the reply the client waits for.
                input.ReadLine();
                input.ReadLine();
                peer.Send(new byte[] { 0 });
                // Login goes on to ask for the timeout, which sets the watchdog period; with 6
                // that period is one second.
                Assert.EndsWith("Get NetworkTimeout", input.ReadLine());
                peer.Send(System.Text.Encoding.ASCII.GetBytes("NetworkTimeout = 6\r\n\0"));
                Assert.True(login.Result);
                Assert.Equal("\x01", input.ReadLine()); // the watchdog
                // An answer other than the expected one makes the watchdog close the socket, so
                // the next read sees the end of the stream.
                peer.Send(System.Text.Encoding.ASCII.GetBytes("Error\r\n\0"));
                Assert.Null(input.ReadLine()); // the socket is closed
                Assert.False(reader.IsConnected);
            }
            fake.Stop();
        }
    }
}
