/*
 * Feeds fixed reader answers to the static AlneLin parsers and checks the typed results, and
 * checks the file logging of WelbeBex. Tag lists, single tags, notifications, reader settings,
 * heartbeats and IO events are tried in their text and XML forms. The tests also cover the inputs
 * that make a parser return zero or null and those that make it throw. RegistryComPorts and
 * LogLines change shared state, a registry key and the log folder, and undo it in finally blocks.
 */
using System;
using System.Collections;
using System.IO;
using ixviLor;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    // L10 parsing (AlneLin, TagInfo) and L13 logging (WelbeBex).
    public class ParsingTests
    {
        /// <summary>
        /// Two tag lines in the text format, CRLF-ended, with a closing NUL as in a reader answer;
        /// tests below strip the NUL or the data fields where a parser should not see them.
        /// </summary>
        const string TEXT_TAGS = "Tag:E200 1111, Disc:2026/12/10 10:00:00, Last:2026/12/10 10:00:05, Count:4, Ant:1, Proto:2\r\n"
            + "Tag:E200 2222, Disc:2026/12/10 10:00:01, Last:2026/12/10 10:00:06, Count:1, Ant:0, Proto:1, D1:AB, D2:CD\r\n\0";

        [Fact]
        public void TagListsInTextAndXml()
        {
            TagInfo[] tags;
            // Returns the tag count; Proto:1 on the second tag maps to the C1 enum value, and its
            // D1 and D2 fields become TagDataArray in order.
            Assert.Equal(2, AlneLin.ParseTagList(TEXT_TAGS, out tags));
            Assert.Equal("E200 1111", tags[0].TagID);
            Assert.Equal(4, tags[0].ReadCount);
            Assert.Equal(1, tags[0].Antenna);
            Assert.Equal("2026/12/10 10:00:05", tags[0].LastSeenTime);
            Assert.Equal(RFIDProtocol.enumEPCglobalC1, tags[1].Protocol);
            Assert.Equal(new[] { "AB", "CD" }, tags[1].TagDataArray);

            // In the XML form the element names match the TagInfo fields, and Protocol 2 maps to
            // the G2 enum value.
            string xml = "<List><Tag><TagID>E200 3333</TagID><Antenna>2</Antenna><ReadCount>7</ReadCount><Protocol>2</Protocol></Tag></List>\r\n\0";
            Assert.Equal(1, AlneLin.ParseTagList(xml, out tags));
            Assert.Equal("E200 3333", tags[0].TagID);
            Assert.Equal(7, tags[0].ReadCount);
            Assert.Equal(RFIDProtocol.enumEPCglobalG2, tags[0].Protocol);

            // An empty list answer gives zero tags, not an error.
            Assert.Equal(0, AlneLin.ParseTagList("(No Tags)\r\n\0", out tags));
        }

        [Fact]
        public void TagListErrors()
        {
            TagInfo[] tags;
            // One line that is not a tag line makes the whole text list throw, even after a valid
            // first line.
            Exception ex = Assert.Throws<Exception>(() => AlneLin.ParseTextTagList("Tag:E2, Ant:0\r\nGarbage line\r\n", out tags));
            Assert.StartsWith("Unknown tag format: ", ex.Message);
            // Malformed XML is rethrown in an exception whose message names the parser.
            ex = Assert.Throws<Exception>(() => AlneLin.ParseXMLTagList("<List><Tag>", out tags));
            Assert.StartsWith("Exception in AlneLin.ParseXMLTagList: ", ex.Message);
            // An error answer from the reader is not a tag line, yet it yields zero instead of
            // throwing.
            Assert.Equal(0, AlneLin.ParseTextTagList("Error 1: Command not understood.", out tags));
        }

        [Fact]
        public void TagDataAndCustomTags()
        {
            // ParseTagData takes one tag in either form, and the trailing NUL does not end up in
            // the ID; a line that is not a tag gives null.
            Assert.Equal("E2001111", AlneLin.ParseTagData("Tag:E2001111, Ant:3\0").TagID);
            Assert.Equal(3, AlneLin.ParseTagData("<Tag><TagID>E2</TagID><Antenna>3</Antenna></Tag>").Antenna);
            Assert.Null(AlneLin.ParseTagData("IO:DI, Data:1"));

            // Each ${...} placeholder stands for a TagInfo field at that position in every line;
            // ${TX} fills TxAntenna and ${PROTO#} the numeric protocol.
            string format = "Tag:${TAGID}, Disc:${DATE1} ${TIME1}, Last:${DATE2} ${TIME2}, Count:${COUNT}, Ant:${TX}, Proto:${PROTO#}";
            // The format has no slots for the data fields or the NUL, so they are removed from the
            // input first.
            TagInfo[] tags = AlneLin.ParseCustomTagList(format, TEXT_TAGS.Replace(", D1:AB, D2:CD", "").Replace("\0", ""));
            Assert.Equal(2, tags.Length);
            Assert.Equal("E200 2222", tags[1].TagID);
            Assert.Equal("2026/12/10 10:00:01", tags[1].DiscoveryTime);
            Assert.Equal(4, tags[0].ReadCount);
            Assert.Equal(1, tags[0].TxAntenna);
            Assert.Equal(RFIDProtocol.enumEPCglobalC1, tags[1].Protocol);

            // The %-codes match the comma-separated fields by position: E2003333 goes to %i, 2 to
            // %a and 9 to %k.
            TagInfo tag = AlneLin.ParseCustomTag("%i, %a, %k, %p, %l", "E2003333, 2, 9, 2, 5\r\n");
            Assert.Equal("E2003333", tag.TagID);
            Assert.Equal(9, tag.ReadCount);
            Assert.Equal("01 00 01 00 00 00 00 00 00", tag.NSI);
            // An empty list answer gives null rather than an exception, while the two-field input
            // below is rejected with an exception.
            Assert.Null(AlneLin.ParseCustomTag(format, "(No Tags)"));
            Exception ex = Assert.Throws<Exception>(() => AlneLin.ParseCustomTag("%i, %a", "E2003333, 2\r\n"));
            Assert.StartsWith("Can't parse tag: ", ex.Message);
        }

        [Fact]
        public void Notifications()
        {
            // A text notification: a header line, #-prefixed fields, the tag lines and an end
            // line.
            string text = "3f2504e0-4f89-11d3-9a0c-0305e82c3301 #Alien RFID Reader Auto Notification Message\r\n#ReaderName: Dock 1\r\n"
                + "#MACAddress: 00:1B:5F:00:00:01\r\n#Reason: TIMER\r\n" + TEXT_TAGS.Replace("\0", "") + "#End of Notification Message\r\n\0";
            NotifyInfo ni;
            // Returns the tag count and fills the header fields of ni alongside TagList.
            Assert.Equal(2, AlneLin.ParseNotification(text, out ni));
            Assert.Equal("Dock 1", ni.ReaderName);
            Assert.Equal("00:1B:5F:00:00:01", ni.MACAddress);
            Assert.Equal("TIMER", ni.Reason);
            Assert.Equal("E200 2222", ni.TagList[1].TagID);

            // In the XML form the tag list is nested inside the notification element.
            string xml = "<VeldeRel-RFID-Reader-Auto-Notification><ReaderName>Dock 2</ReaderName><Reason>TEST</Reason><VeldeRel-Tag-List>"
                + "<VeldeRel-Tag><TagID>E2004444</TagID><Antenna>1</Antenna></VeldeRel-Tag></VeldeRel-Tag-List></VeldeRel-RFID-Reader-Auto-Notification>\r\n\0";
            Assert.Equal(1, AlneLin.ParseNotification(xml, out ni));
            Assert.Equal("Dock 2", ni.ReaderName);
            Assert.Equal(1, ni.TagList[0].Antenna);

            // Header fields are still read when the list is empty; TagList then stays null and the
            // count is 0.
            Assert.Equal(0, AlneLin.ParseNotification("#Stream header\r\n#MACAddress: 00:11\r\n(No Tags)\r\n\0", out ni));
            Assert.Null(ni.TagList);
            Assert.Equal("00:11", ni.MACAddress);
        }

        [Fact]
        public void ReaderStateAndHeartbeats()
        {
            // Each "name = value" line becomes an entry; the "*" line and the error line are
            // skipped, and "Ready" is kept as a key of its own, giving 3 entries.
            Hashtable state = AlneLin.ParseReaderState("* Current Settings\r\nReaderName = Dock 1\r\nAutoMode (On/Off) = On\r\nError 1: x\r\nReady\r\n");
            Assert.Equal("Dock 1", state["ReaderName"]);
            Assert.Equal("On", state["AutoMode (On/Off)"]);
            Assert.True(state.ContainsKey("Ready"));
            Assert.Equal(3, state.Count);
            // With true, the parenthesised part of the name is dropped, so the key becomes
            // AutoMode.
            Assert.Equal("On", AlneLin.ParseReaderState("AutoMode (On/Off) = On", true)["AutoMode"]);

            ReaderInfo ri;
            // The XML fields map onto ReaderInfo: ReaderName to Name, CommandPort to TelnetPort
            // and HeartbeatTime to HeartBeatTime.
            AlneLin.ParseAlienHeartbeat("<Heartbeat><ReaderName>Dock 1</ReaderName><IPAddress>127.0.0.1</IPAddress><CommandPort>2300</CommandPort>"
                + "<HeartbeatTime>5</HeartbeatTime><MACAddress>00:1B</MACAddress></Heartbeat>\0", out ri);
            Assert.Equal("Dock 1", ri.Name);
            Assert.Equal(2300, ri.TelnetPort);
            Assert.Equal(5, ri.HeartBeatTime);
            Assert.Equal("00:1B", ri.MACAddress);
            // Truncated XML leaves ri null instead of throwing.
            AlneLin.ParseAlienHeartbeat("<Heartbeat><ReaderName>", out ri);
            Assert.Null(ri);
        }

        [Fact]
        public void IOEvents()
        {
            // A text event may start with a MAC address before "IO:"; Time and Data fill Time and
            // Value.
            AlienIOInfo io = AlneLin.ParseAlienIOEvent("00:1B:5F:00:00:01 IO:DI, Time:2026/12/10 10:00:00, Data:3\r\n\0");
            Assert.Equal(eIOType.DI, io.IOType);
            Assert.Equal("2026/12/10 10:00:00", io.Time);
            Assert.Equal("3", io.Value);
            Assert.Equal("00:1B:5F:00:00:01", io.MACAddress);
            // Without that prefix, MACAddress stays null.
            Assert.Null(AlneLin.ParseAlienIOEvent("IO:DO, Data:1").MACAddress);

            // The MAC address at the start of the input applies to every event, so the second
            // line, which has none, still gets it.
            AlienIOInfo[] ios = AlneLin.ParseMultipleIOEvents("00:1B IO:DI, Data:1\nIO:DO, Data:2\n\0");
            Assert.Equal(2, ios.Length);
            Assert.Equal(eIOType.DO, ios[1].IOType);
            Assert.Equal("00:1B", ios[1].MACAddress);
            // XML events may follow one another with no wrapping element, and an XML declaration
            // before the element is accepted too.
            ios = AlneLin.ParseMultipleIOEvents("<IO><Type>DO</Type><Data>5</Data></IO><IO><Type>DI</Type><Data>6</Data></IO>");
            Assert.Equal("6", ios[1].Value);
            Assert.Equal(eIOType.DO, ios[0].IOType);
            Assert.Equal("7", AlneLin.ParseAlienIOEvent("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<IO><Type>DI</Type><Data>7</Data></IO>").Value);

            // Null for the AI type, for a line with no Data field, for a notification header and
            // for truncated XML.
            Assert.Null(AlneLin.ParseAlienIOEvent("IO:AI, Data:1"));
            Assert.Null(AlneLin.ParseAlienIOEvent("IO:DI, Speed:1"));
            Assert.Null(AlneLin.ParseAlienIOEvent("#Alien RFID Reader Auto Notification Message\r\n"));
            Assert.Null(AlneLin.ParseMultipleIOEvents("<IO><Type>DI"));
        }

        [Fact]
        public void RegistryComPorts()
        {
            // The same registry location the monitor scans; CreateSubKey opens it if it already
            // exists.
            RegistryKey builtIn = Registry.LocalMachine.CreateSubKey(@"Drivers\BuiltIn");
            try
            {
                using (RegistryKey com = builtIn.CreateSubKey("TestSerial7"))
                {
                    com.SetValue("Prefix", "COM");
                    com.SetValue("Index", 7);
                }
                using (RegistryKey other = builtIn.CreateSubKey("TestOther"))
                {
                    other.SetValue("Prefix", "USB");
                    other.SetValue("Index", 2);
                }
                // Only subkeys with the COM prefix come back, each as COM plus its index and a
                // colon.
                string[] ports = AlneLin.GetRegistryComs();
                Assert.Contains("COM7:", ports);
                Assert.DoesNotContain("USB2:", ports);
            }
            finally
            {
                // Both keys are removed even when an assertion failed.
                builtIn.DeleteSubKey("TestSerial7");
                builtIn.DeleteSubKey("TestOther");
            }
        }

        [Fact]
        public void LogLines()
        {
            // WelbeBex.Path is static, so the old value is kept and restored in finally for the
            // other tests.
            string old = WelbeBex.Path;
            // A fresh folder for each run, so no earlier log file can affect the checks.
            string folder = Path.Combine(Path.GetTempPath(), "welbebex-" + Guid.NewGuid());
            try
            {
                WelbeBex.Path = folder;
                // With false nothing is written, and the log file is not even created.
                WelbeBex.WriteLine(false, "not logged");
                Assert.False(File.Exists(Path.Combine(folder, "EvnoMex.log")));
                WelbeBex.WriteLine(true, "first line");
                WelbeBex.WriteLine(true, "second line");
                string log = File.ReadAllText(Path.Combine(folder, "EvnoMex.log"));
                // Each line holds a timestamp that starts with a digit, then the thread id and the
                // message, and the second line follows the first in the same file.
                Assert.Matches(@"\d.* Thread: \d+ - first line\r?\n[\s\S]*Thread: \d+ - second line", log);
            }
            finally
            {
                WelbeBex.Path = old;
                // Removes the folder together with the log file in it.
                if (Directory.Exists(folder)) { Directory.Delete(folder, true); }
            }
        }
    }
}
