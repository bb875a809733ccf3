// Stand-in for the RFID reader, a device this machine lacks. It answers the reader's command
// protocol on a TCP port (or, with --serial, on stdin/stdout, for a pseudo-terminal), sends
// heartbeats, notifications, tag and IO streams, all computed from its settings and from the tags
// and inputs given on its command line:
//   --port N               command port (TCP, on 127.0.0.1)
//   --tags ID:ant,ID:ant   tags in its field, each on an antenna (":ant" may be left out: antenna 0)
//   --inputs v,v,...       digital input values it steps through, one a second
//   --heartbeat host:port  where heartbeats go
//   --serial               one session on stdin/stdout, no login
//   --user U --password P  the login (alien / password)
//   --name NAME --mac MAC  the reader's name and MAC address
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace StubReader
{
    class Tag
    {
        public string Id;
        public int Antenna;
        public int Count;          // reads since the tag list was last cleared
        public DateTime Disc, Last;
        public bool Locked;
        public Dictionary<string, string> Bytes = new Dictionary<string, string>(); // "bank:index" -> "AB"
    }

    // A stream: the TCP connection the reader keeps open to a stream address.
    class Connection
    {
        public TcpClient Client;
        public string Address;
    }

    static class Program
    {
        const int READS = 0, UNIQUE = 1, FAILED_READS = 2, WRITES = 3, FAILED_WRITES = 4, LOCKS = 5, FAILED_LOCKS = 6, KILLS = 7, FAILED_KILLS = 8;
        const string DEFAULTS = "ReaderName=Stand-in Reader|ReaderType=Stand-in RFID Reader|ReaderVersion=1.0|ReaderNumber=255|"
            + "MACAddress=00:1B:5F:00:00:01|IPAddress=127.0.0.1|DHCP=Off|CommandPort=23|NetworkTimeout=90|Username=alien|Password=password|"
            + "HeartbeatAddress=|HeartbeatPort=3988|HeartbeatTime=30|Function=Reader|HostName=stand-in|MaxAntenna=3|AntennaSequence=0|"
            + "TagListFormat=Text|TagListMillis=Off|TagListAntennaCombine=On|PersistTime=-1|AcquireMode=Inventory|BaudRate=0|"
            + "AutoMode=Off|AutoWaitOutput=0|AutoWorkOutput=0|AutoTrueOutput=0|AutoFalseOutput=0|"
            + "NotifyMode=Off|NotifyAddress=|NotifyTime=0|NotifyFormat=Text|NotifyHeader=On|NotifyTrigger=Add|NotifyInclude=Tags|NotifyRetryCount=-1|"
            + "TagStreamMode=Off|TagStreamAddress=|TagStreamFormat=Text|TagStreamKeepAliveTime=30|"
            + "IOStreamMode=Off|IOStreamAddress=|IOStreamFormat=Text|IOStreamKeepAliveTime=30|"
            + "IOType=DI|ExternalOutput=0|InitExternalOutput=0|InvertExternalInput=Off|InvertExternalOutput=Off|RFLevel=300";

        static readonly object Lock = new object();
        static readonly Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Tag> Field = new List<Tag>();
        static readonly long[,] Stats = new long[8, 9];
        static readonly int[] Attenuation = new int[8];
        static int[] Inputs = { 0 };
        static int InputIndex;
        static string PendingNotifyError;
        static Stream SerialOut; // the line, in serial mode
        static readonly Connection TagStream = new Connection(), IOStream = new Connection();

        static void Main(string[] args)
        {
            foreach (string pair in DEFAULTS.Split('|'))
            {
                Settings[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
            }
            bool serial = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--serial": serial = true; break;
                    case "--port": Settings["CommandPort"] = args[++i]; break;
                    case "--user": Settings["Username"] = args[++i]; break;
                    case "--password": Settings["Password"] = args[++i]; break;
                    case "--name": Settings["ReaderName"] = args[++i]; break;
                    case "--mac": Settings["MACAddress"] = args[++i]; break;
                    case "--inputs": Inputs = Array.ConvertAll(args[++i].Split(','), int.Parse); break;
                    case "--heartbeat":
                        string[] hostAndPort = args[++i].Split(':');
                        Settings["HeartbeatAddress"] = hostAndPort[0];
                        Settings["HeartbeatPort"] = hostAndPort[1];
                        break;
                    case "--tags":
                        foreach (string id in args[++i].Split(','))
                        {
                            string[] idAndAntenna = id.Split(':');
                            Field.Add(new Tag { Id = idAndAntenna[0], Antenna = idAndAntenna.Length > 1 ? int.Parse(idAndAntenna[1]) : 0 });
                        }
                        break;
                    default: throw new ArgumentException("Unknown option: " + args[i]);
                }
            }
            new Thread(Ticker) { IsBackground = true }.Start();
            if (serial)
            {
                SerialOut = Console.OpenStandardOutput();
                Session(new StreamReader(Console.OpenStandardInput(), Encoding.ASCII), SerialOut, null);
                return;
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(Settings["CommandPort"]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Login(client)) { IsBackground = true }.Start();
            }
        }

        static string Setting(string name)
        {
            lock (Lock) { return Settings[name]; }
        }

        static bool IsOn(string name)
        {
            return Setting(name).Equals("On", StringComparison.OrdinalIgnoreCase);
        }

        static void Write(Stream output, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
            }
        }

        static void Login(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                StreamReader input = new StreamReader(stream, Encoding.ASCII);
                Write(stream, "Stand-in RFID Reader\r\nUsername>");
                string user = (input.ReadLine() ?? "").TrimStart('\x01');
                Write(stream, "\r\nPassword>");
                string password = (input.ReadLine() ?? "").TrimStart('\x01');
                if (user != Setting("Username") || password != Setting("Password"))
                {
                    Write(stream, "Error: Invalid Username and/or Password.\r\n\0");
                    return;
                }
                Write(stream, "\0");
                Session(input, stream, client);
            }
            catch (Exception)
            {
                // the client went away, or kept silent longer than NetworkTimeout
            }
            finally
            {
                client.Close();
            }
        }

        // Reads commands, one a line, and answers each ending "\r\n\0".
        static void Session(StreamReader input, Stream output, TcpClient client)
        {
            while (true)
            {
                if (client != null)
                {
                    client.ReceiveTimeout = int.Parse(Setting("NetworkTimeout")) * 1000;
                }
                string line = input.ReadLine();
                if (line == null)
                {
                    return;
                }
                if (line == "")
                {
                    Write(output, "\r\nAlien>");
                    continue;
                }
                string command = line.TrimStart('\x01').Trim();
                if (command == "")
                {
                    Write(output, "\0"); // the client's watchdog
                    continue;
                }
                if (command.Equals("Q", StringComparison.OrdinalIgnoreCase))
                {
                    Write(output, "Bye!\r\n\0");
                    return;
                }
                string answer = Answer(command);
                lock (Lock)
                {
                    if (PendingNotifyError != null)
                    {
                        answer = PendingNotifyError + "\r\n" + answer;
                        PendingNotifyError = null;
                    }
                }
                Write(output, answer + "\r\n\0");
                if (command.Equals("NotifyNow", StringComparison.OrdinalIgnoreCase))
                {
                    Notify("TEST");
                }
            }
        }

        static string Answer(string command)
        {
            string name = command, value = null;
            int equals = command.IndexOf('=');
            if (equals >= 0)
            {
                name = command.Substring(0, equals).Trim();
                value = command.Substring(equals + 1).Trim();
            }
            bool get = false;
            if (name.StartsWith("get ", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(4).Trim();
                get = true;
            }
            else if (name.EndsWith("?"))
            {
                name = name.TrimEnd('?').Trim();
                get = true;
            }
            else if (name.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(4).Trim();
            }
            lock (Lock)
            {
                if (get)
                {
                    return Get(name);
                }
                if (value != null && Settings.ContainsKey(name))
                {
                    Settings[name] = value;
                    if (name.Equals("ExternalOutput", StringComparison.OrdinalIgnoreCase))
                    {
                        StreamIO("DO", value);
                    }
                    return Canonical(name) + " = " + value;
                }
                return Command(name.ToLowerInvariant(), value ?? "");
            }
        }

        static string Canonical(string name)
        {
            foreach (string key in Settings.Keys)
            {
                if (key.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return key;
                }
            }
            return name;
        }

        // A setting's value, or what the reader measures: "AntennaStatus" and "RFAttenuation" may name an antenna.
        static string Get(string title)
        {
            string[] words = title.Split(new char[] { ' ' }, 2);
            string name = words[0], argument = words.Length > 1 ? words[1].Trim() : "";
            switch (name.ToLowerInvariant())
            {
                case "taglist":
                    return TagList(Read(), Settings["TagListFormat"]);
                case "tagstats":
                    StringBuilder lines = new StringBuilder();
                    for (int antenna = 0; antenna <= int.Parse(Settings["MaxAntenna"]); antenna++)
                    {
                        lines.Append("A" + antenna);
                        for (int i = 0; i < 9; i++)
                        {
                            lines.Append(", " + Stats[antenna, i]);
                        }
                        lines.Append("\r\n");
                    }
                    return lines.ToString().TrimEnd();
                case "externalinput":
                    return "ExternalInput = " + Inputs[InputIndex];
                case "antennastatus":
                    List<string> connected = new List<string>();
                    foreach (Tag tag in Field)
                    {
                        if (!connected.Contains(tag.Antenna.ToString()))
                        {
                            connected.Add(tag.Antenna.ToString());
                        }
                    }
                    connected.Sort();
                    string status = argument == "" ? string.Join(" ", connected.ToArray()) : (connected.Contains(argument) ? "1" : "0");
                    return title + " = " + status;
                case "rfattenuation":
                    return title + " = " + Attenuation[argument == "" ? 0 : int.Parse(argument)];
            }
            if (!Settings.ContainsKey(title))
            {
                return "Error 1: Unknown setting: " + title;
            }
            return Canonical(title) + " = " + Settings[title];
        }

        // The commands that act on the tags; the first tag in the field is the one programmed.
        static string Command(string name, string value)
        {
            Tag first = Field.Count > 0 ? Field[0] : null;
            int antenna = first == null ? 0 : first.Antenna;
            string[] words = value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (name)
            {
                case "clear taglist":
                    foreach (Tag tag in Field)
                    {
                        tag.Count = 0;
                    }
                    return "Tag List has been cleared.";
                case "notifynow":
                    return "NotifyNow"; // the notification goes out once this is answered
                case "heartbeatnow":
                    Heartbeat();
                    return "HeartbeatNow";
                case "rfattenuation":
                    for (int i = 0; i < Attenuation.Length; i++)
                    {
                        if (words.Length == 1 || i == int.Parse(words[0]))
                        {
                            Attenuation[i] = int.Parse(words[words.Length - 1]);
                        }
                    }
                    return "RFAttenuation = " + value;
                case "program tag":
                case "programepc":
                case "g2write":
                    if (first == null || first.Locked)
                    {
                        Stats[antenna, FAILED_WRITES]++;
                        return first == null ? "Error 3: No tag in the field." : "Error 4: Tag is locked.";
                    }
                    Stats[antenna, WRITES]++;
                    if (name != "g2write")
                    {
                        first.Id = value.Replace(" ", "");
                        return "Program Tag = Success";
                    }
                    string bytes = string.Join("", words, 2, words.Length - 2);
                    for (int i = 0; i < bytes.Length / 2; i++)
                    {
                        first.Bytes[words[0] + ":" + (int.Parse(words[1]) * 2 + i)] = bytes.Substring(i * 2, 2);
                    }
                    return "G2Write = Success";
                case "g2read":
                    if (first == null)
                    {
                        Stats[0, FAILED_READS]++;
                        return "Error 3: No tag in the field.";
                    }
                    Stats[antenna, READS]++;
                    List<string> read = new List<string>();
                    for (int i = int.Parse(words[1]) * 2; i < (int.Parse(words[1]) + int.Parse(words[2])) * 2; i++)
                    {
                        string b;
                        read.Add(first.Bytes.TryGetValue(words[0] + ":" + i, out b) ? b : "00");
                    }
                    return "G2Read = " + string.Join(" ", read.ToArray());
                case "lock tag":
                case "lockepc":
                    if (first == null)
                    {
                        Stats[0, FAILED_LOCKS]++;
                        return "Error 3: No tag in the field.";
                    }
                    Stats[antenna, LOCKS]++;
                    first.Locked = true;
                    return "Lock Tag = Success";
                case "kill tag":
                    Tag killed = Field.Find(t => words.Length > 0 && t.Id == words[0]);
                    if (killed == null)
                    {
                        Stats[0, FAILED_KILLS]++;
                        return "Error 3: No tag in the field.";
                    }
                    Stats[killed.Antenna, KILLS]++;
                    Field.Remove(killed);
                    return "Kill Tag = Success";
            }
            return "Error 1: Command not understood: " + name;
        }

        // One acquisition: every tag in the field is read once.
        static List<Tag> Read()
        {
            foreach (Tag tag in Field)
            {
                if (tag.Count == 0)
                {
                    tag.Disc = DateTime.Now;
                    Stats[tag.Antenna, UNIQUE]++;
                }
                tag.Count++;
                tag.Last = DateTime.Now;
                Stats[tag.Antenna, READS]++;
            }
            return new List<Tag>(Field);
        }

        static string Time(DateTime time)
        {
            return time.ToString(IsOn("TagListMillis") ? "yyyy/MM/dd HH:mm:ss.fff" : "yyyy/MM/dd HH:mm:ss");
        }

        static string TextTag(Tag tag)
        {
            return "Tag:" + tag.Id + ", Disc:" + Time(tag.Disc) + ", Last:" + Time(tag.Last) + ", Count:" + tag.Count + ", Ant:" + tag.Antenna + ", Proto:2";
        }

        static string XmlTag(Tag tag, string element)
        {
            return "<" + element + "><TagID>" + tag.Id + "</TagID><DiscoveryTime>" + Time(tag.Disc) + "</DiscoveryTime><LastSeenTime>" + Time(tag.Last)
                + "</LastSeenTime><Antenna>" + tag.Antenna + "</Antenna><ReadCount>" + tag.Count + "</ReadCount><Protocol>2</Protocol></" + element + ">";
        }

        static string TagList(List<Tag> tags, string format)
        {
            List<string> lines = new List<string>();
            bool xml = format.Equals("XML", StringComparison.OrdinalIgnoreCase);
            foreach (Tag tag in tags)
            {
                lines.Add(xml ? XmlTag(tag, "VeldeRel-RFID-Tag") : TextTag(tag));
            }
            if (xml)
            {
                return "<VeldeRel-RFID-Tag-List>\r\n" + string.Join("\r\n", lines.ToArray()) + "\r\n</VeldeRel-RFID-Tag-List>";
            }
            return lines.Count == 0 ? "(No Tags)" : string.Join("\r\n", lines.ToArray());
        }

        static string Notification(string reason)
        {
            string[] names = { "ReaderName", "ReaderType", "IPAddress", "CommandPort", "MACAddress" };
            List<Tag> tags = Read();
            StringBuilder sb = new StringBuilder();
            if (Settings["NotifyFormat"].Equals("XML", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append("<VeldeRel-RFID-Reader-Auto-Notification>\r\n");
                foreach (string name in names)
                {
                    sb.Append("<" + name + ">" + SecurityElement.Escape(Settings[name]) + "</" + name + ">\r\n");
                }
                sb.Append("<Time>" + Time(DateTime.Now) + "</Time>\r\n<Reason>" + reason + "</Reason>\r\n<VeldeRel-Tag-List>\r\n");
                foreach (Tag tag in tags)
                {
                    sb.Append(XmlTag(tag, "VeldeRel-Tag") + "\r\n");
                }
                return sb.Append("</VeldeRel-Tag-List>\r\n</VeldeRel-RFID-Reader-Auto-Notification>\r\n\0").ToString();
            }
            sb.Append("#Alien RFID Reader Auto Notification Message\r\n");
            foreach (string name in names)
            {
                sb.Append("#" + name + ": " + Settings[name] + "\r\n");
            }
            sb.Append("#Time: " + Time(DateTime.Now) + "\r\n#Reason: " + reason + "\r\n");
            sb.Append(TagList(tags, "Text") + "\r\n#End of Notification Message\r\n\0");
            return sb.ToString();
        }

        // Sends one notification to NotifyAddress: over TCP (host:port), or on the line ("serial").
        static void Notify(string reason)
        {
            string address, notification;
            lock (Lock)
            {
                address = Settings["NotifyAddress"];
                notification = Notification(reason);
            }
            try
            {
                if (address.Equals("serial", StringComparison.OrdinalIgnoreCase) && SerialOut != null)
                {
                    Write(SerialOut, notification);
                    return;
                }
                using (TcpClient client = Connect(address))
                {
                    Write(client.GetStream(), notification);
                }
            }
            catch (Exception ex)
            {
                lock (Lock)
                {
                    PendingNotifyError = "Notify Error: " + ex.Message;
                }
            }
        }

        static TcpClient Connect(string address)
        {
            int colon = address.LastIndexOf(':');
            if (colon < 0)
            {
                throw new Exception("Invalid address: " + address);
            }
            return new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
        }

        static void Heartbeat()
        {
            string[] names = { "ReaderName", "ReaderType", "IPAddress", "CommandPort", "HeartbeatTime", "MACAddress", "ReaderVersion" };
            StringBuilder sb = new StringBuilder("<VeldeRel-RFID-Reader-Heartbeat>\r\n");
            foreach (string name in names)
            {
                sb.Append("<" + name + ">" + SecurityElement.Escape(Settings[name]) + "</" + name + ">\r\n");
            }
            sb.Append("</VeldeRel-RFID-Reader-Heartbeat>\r\n\0");
            if (Settings["HeartbeatAddress"] == "")
            {
                return;
            }
            byte[] datagram = Encoding.ASCII.GetBytes(sb.ToString());
            using (UdpClient udp = new UdpClient())
            {
                udp.Send(datagram, datagram.Length, Settings["HeartbeatAddress"], int.Parse(Settings["HeartbeatPort"]));
            }
        }

        // Keeps a stream connected while its mode is On, and sends its header on connecting.
        static bool KeepStream(Connection stream, string kind)
        {
            string address = Setting(kind + "StreamAddress");
            if (!IsOn(kind + "StreamMode") || stream.Address != address)
            {
                Close(stream);
            }
            if (!IsOn(kind + "StreamMode") || stream.Client != null)
            {
                return stream.Client != null;
            }
            try
            {
                stream.Client = Connect(address);
                stream.Address = address;
                Write(stream.Client.GetStream(), "#Alien RFID " + kind + " Stream\r\n#ReaderName: " + Setting("ReaderName")
                    + "\r\n#MACAddress: " + Setting("MACAddress") + "\r\n\0");
            }
            catch (Exception)
            {
                Close(stream);
            }
            return stream.Client != null;
        }

        static void Send(Connection stream, string line)
        {
            try
            {
                Write(stream.Client.GetStream(), line + "\0");
            }
            catch (Exception)
            {
                Close(stream);
            }
        }

        static void Close(Connection stream)
        {
            if (stream.Client != null)
            {
                stream.Client.Close();
            }
            stream.Client = null;
            stream.Address = null;
        }

        static void StreamIO(string type, string data)
        {
            if (IOStream.Client != null)
            {
                Send(IOStream, "IO:" + type + ", Time:" + Time(DateTime.Now) + ", Data:" + data);
            }
        }

        // Once a second: the inputs step on, timed notifies and heartbeats go out, the streams send.
        static void Ticker()
        {
            for (int second = 0; ; second++)
            {
                try
                {
                    if (second % Math.Max(1, int.Parse(Setting("HeartbeatTime"))) == 0)
                    {
                        lock (Lock) { Heartbeat(); }
                    }
                    int notifyTime = int.Parse(Setting("NotifyTime"));
                    if (IsOn("NotifyMode") && IsOn("AutoMode") && notifyTime > 0 && second % notifyTime == 0)
                    {
                        Notify("TIMER");
                    }
                    if (KeepStream(TagStream, "Tag"))
                    {
                        lock (Lock)
                        {
                            foreach (Tag tag in Read())
                            {
                                bool terse = Settings["TagStreamFormat"].Equals("Terse", StringComparison.OrdinalIgnoreCase);
                                Send(TagStream, terse ? "Tag:" + tag.Id + ", Ant:" + tag.Antenna : TextTag(tag));
                            }
                        }
                    }
                    bool ioStream = KeepStream(IOStream, "IO");
                    lock (Lock)
                    {
                        int previous = Inputs[InputIndex];
                        InputIndex = (InputIndex + 1) % Inputs.Length;
                        if (ioStream && Inputs[InputIndex] != previous)
                        {
                            StreamIO("DI", Inputs[InputIndex].ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Stand-in reader: " + ex.Message);
                }
                Thread.Sleep(1000);
            }
        }
    }
}
