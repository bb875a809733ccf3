using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests
{
    // The reader stand-in (stubs/reader), run as its own process on a free port of 127.0.0.1.
    sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Run starts every child process in this folder, so the relative StubReader.exe path and
        /// the COM links made by Pty both resolve here.
        /// </summary>
        internal static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        internal readonly int Port = FreePort();
        private readonly Process mProcess;

        static StandIn()
        {
            // cTcpClient keeps two pool threads waiting for each connection.
            ThreadPool.SetMinThreads(64, 64);
        }

        internal StandIn(string args)
        {
            mProcess = Run("mono", "StubReader.exe --port " + Port + " " + args);
            WaitUntil(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch { return false; } });
        }

        internal static Process Run(string file, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Folder };
            return Process.Start(psi);
        }

        internal static int FreePort()
        {
            // Port 0 makes the system pick a free port; stopping the listener releases it so the
            // caller can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static void WaitUntil(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before each wait, so one that is already true returns at
            // once; otherwise it sleeps 50 ms between checks and fails through Assert once the
            // deadline has passed.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting.");
                Thread.Sleep(50);
            }
        }

        internal ixviLor.clsReader Connect()
        {
            ixviLor.clsReader reader = new ixviLor.clsReader();
            reader.ConnectAndLogin("127.0.0.1", Port, "alien", "password");
            return reader;
        }

        public void Dispose()
        {
            // Kill only runs on a process that is still alive; WaitForExit then waits until it is
            // gone, so its port is released before the next test.
            if (!mProcess.HasExited)
            {
                mProcess.Kill();
            }
            mProcess.WaitForExit();
        }
    }

    // A host PC or notify target of a test: a TCP listener that collects what it receives.
    sealed class Listener : IDisposable
    {
        /// <summary>
        /// Port 0 again: each Listener gets its own system-chosen port, read back through Port.
        /// </summary>
        internal readonly TcpListener Socket = new TcpListener(IPAddress.Loopback, 0);
        private readonly System.Text.StringBuilder mReceived = new System.Text.StringBuilder();
        private readonly System.Collections.Generic.List<TcpClient> mClients = new System.Collections.Generic.List<TcpClient>();

        internal Listener()
        {
            Socket.Start();
            // The accept loop runs until Dispose stops the socket, which makes AcceptTcpClient
            // throw and ends the thread through the empty catch.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = Socket.AcceptTcpClient();
                        lock (mClients) { mClients.Add(client); }
                        // One reading thread per accepted client; Read returns 0 or throws once
                        // the peer or Dispose closes the connection, and background threads keep
                        // these loops from holding the test process open.
                        new Thread(() =>
                        {
                            byte[] buffer = new byte[4096];
                            int n;
                            try
                            {
                                while ((n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    // mReceived is shared by every reading thread and by Received,
                                    // so each access takes its lock.
                                    lock (mReceived) { mReceived.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, n)); }
                                }
                            }
                            catch (Exception) { }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        internal int Port { get { return ((IPEndPoint)Socket.LocalEndpoint).Port; } }

        /// <summary>
        /// Returns a copy of all text received so far, from all connections together.
        /// </summary>
        internal string Received { get { lock (mReceived) { return mReceived.ToString(); } } }

        // The host goes away: the listener and every connection it accepted close.
        public void Dispose()
        {
            Socket.Stop();
            lock (mClients) { mClients.ForEach(c => c.Close()); }
        }
    }
}

namespace Tests
{
    // A serial line: socat links COM<n> in the test folder to a pseudo-terminal whose other side
    // is the reader stand-in in serial mode (or, with no reader, a program that never answers).
    sealed class Pty : IDisposable
    {
        private readonly Process mSocat;
        private readonly string mLink;

        internal Pty(int com, string readerArgs)
        {
            mLink = Path.Combine(StandIn.Folder, "COM" + com);
            // With null readerArgs the far end runs sleep 60, which keeps the line open but never
            // answers.
            string exec = readerArgs == null ? "sleep 60" : "mono StubReader.exe --serial " + readerArgs;
            // raw and echo=0 pass bytes through unchanged and without echo; link=COM<n> is a
            // relative path, so the link lands in the working folder that Run sets.
            mSocat = StandIn.Run("socat", "pty,link=COM" + com + ",raw,echo=0 \"EXEC:'" + exec + "'\"");
            // Waiting for the link file means socat has created the pseudo-terminal, so the port
            // can be opened.
            StandIn.WaitUntil(() => File.Exists(mLink));
        }

        public void Dispose()
        {
            if (!mSocat.HasExited)
            {
                mSocat.Kill();
            }
            mSocat.WaitForExit();
            // Removing the link keeps a later port scan from finding a port with no reader behind
            // it.
            File.Delete(mLink);
        }
    }
}
