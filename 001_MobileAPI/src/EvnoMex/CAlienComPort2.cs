/*
 * Connects to a reader over a SerialPort. A background thread appends everything that arrives to a
 * shared buffer. SendReadToWithTimeout, and TransactSync on top of it, register the text they wait
 * for, write the command, and block on an event. The reading thread sets that event once it finds
 * the text in the buffer, and hands back everything up to it. moTransactLock lets only one
 * synchronous call wait at a time, and moBufferLock guards the buffer and the msReadTo/msAnswer
 * hand-off between the two threads. Close stops the reading thread before it closes the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ixviLor {
    /// <summary>
    /// Connection to a reader on a serial (COM) port: the serial twin of cTcpClient.
    /// A reading thread collects what the reader sends. A synchronous call waits for
    /// its answer; once listening, every other "\0"-terminated message raises MessageReceived.
    /// </summary>
    internal sealed class CAlienComPort2 : CBaseConnectionToReader {

        private SerialPort mPort;
        private Thread mReader;
        /// <summary>
        /// The trailing ":" of this default is trimmed in Open.
        /// </summary>
        private string msPortName = "COM1:";
        private int miBaudRate = 115200;
        /// <summary>
        /// Used by TransactSync as the longest wait for the terminating "\0".
        /// </summary>
        private int mTimeoutInterval = 60000; // in millisec
        private int miRebootTimeout = 30000; // in millisec
        /// <summary>
        /// Volatile because the reading thread polls it; Close clears it to end the thread's loop.
        /// </summary>
        private volatile bool mbConnected = false;
        /// <summary>
        /// Set only by StartListening and cleared by Close, so each new Open starts without
        /// splitting messages.
        /// </summary>
        private volatile bool mbListening = false;
        private readonly bool mbWelbeBex;
        /// <summary>
        /// Text received that has not yet been handed to a waiting call or to MessageReceived;
        /// guarded by moBufferLock.
        /// </summary>
        private readonly StringBuilder mBuffer = new StringBuilder();
        private readonly Object moBufferLock = new Object();
        private readonly Object moTransactLock = new Object();
        /// <summary>
        /// Reset before each synchronous send, and set by the reading thread when the awaited text
        /// is found.
        /// </summary>
        private readonly ManualResetEvent mreAnswered = new ManualResetEvent(false);
        private string msReadTo; // what the waiting synchronous call reads up to
        /// <summary>
        /// Stays null until the reading thread finds msReadTo, so a null result means timeout.
        /// </summary>
        private string msAnswer;

        #region Events

        /// <summary>
        /// Raised by Open on the calling thread, after the reading thread has started.
        /// </summary>
        internal override event ConnectDelegate Connected;

        /// <summary>
        /// Raised by Close(false) on the caller's thread, or by the reading thread when a read
        /// fails.
        /// </summary>
        internal override event DisconnectDelegate Disconnected;

        /// <summary>
        /// Raised on the reading thread, after the buffer lock is released.
        /// </summary>
        internal override event MessageDelegate MessageReceived;

        /// <summary>
        /// Raised on the reading thread with each raw chunk, only while listening.
        /// </summary>
        internal override event DataDelegate DataReceived;
        #endregion

        internal CAlienComPort2 (bool log) {
            mbWelbeBex = log;
        }

        internal string PortName {
            get { return msPortName; }
            set { msPortName = value; }
        }

        internal int BaudRate {
            get { return miBaudRate; }
            set { miBaudRate = value; }
        }

        internal override int Timeout {
            get { return mTimeoutInterval; }
            set { mTimeoutInterval = value; }
        }

        internal int RebootTimeout {
            get { return miRebootTimeout; }
            set { miRebootTimeout = value; }
        }

        internal override bool IsConnected {
            get { return mbConnected; }
        }

        internal override string ClassName {
            get { return "CAlienComPort2"; }
        }

        internal int Open (string port) {
            // PortName is set even when already connected, in which case Open returns 0 and the
            // open port is not changed.
            PortName = port;
            return Open();
        }

        /// <summary>
        /// Opens the serial port. The ":" of a Windows CE name such as "COM3:" is dropped.
        /// </summary>
        /// <returns>0 - success, otherwise failure.</returns>
        internal override int Open () {
            if (IsConnected) {
                return 0;
            }
            try {
                // For example "COM3:" becomes "COM3".
                mPort = new SerialPort(msPortName.TrimEnd(':'), miBaudRate);
                // A Read with no data throws TimeoutException after 100 ms. The reading thread
                // ignores it, so it re-checks mbConnected at least that often, and Close's Join
                // waits for that.
                mPort.ReadTimeout = 100;
                mPort.Open();
            }
            catch (System.Exception ex) {
                WelbeBex.WriteLine(mbWelbeBex, "CAlienComPort2.Open(): " + ex.Message);
                mPort = null;
                return -1;
            }
            lock (moBufferLock) {
                // Text left over from an earlier connection is dropped, so it cannot become part
                // of the first answer.
                mBuffer.Length = 0;
            }
            // Set before the thread starts, because the thread's loop ends at once while it is
            // false.
            mbConnected = true;
            mReader = new Thread(readThreadEntryPoint);
            mReader.IsBackground = true;
            // The port is passed as state, so a thread from an earlier Open stops once mPort is
            // replaced.
            mReader.Start(mPort);
            if (Connected != null) {
                Connected();
            }
            return 0;
        }

        internal override void Close () {
            // The parameterless Close is silent: it does not raise Disconnected.
            Close(true);
        }

        internal void Close (bool silent) {
            if (mbConnected) {
                mbConnected = false;
                mbListening = false;
                // When the reading thread itself closes after a read error, joining would wait for
                // itself forever, so Join is skipped.
                if (mReader != Thread.CurrentThread) {
                    mReader.Join(); // its read ends within the port's ReadTimeout
                }
                try {
                    // A failure while closing is passed to WelbeBex.WriteLine, not thrown.
                    mPort.Close();
                }
                catch (System.Exception ex) {
                    WelbeBex.WriteLine(mbWelbeBex, "CAlienComPort2.Close(): " + ex.Message);
                }
            }
            // With silent false, Disconnected is raised even if the port was already closed.
            if (!silent && Disconnected != null) {
                Disconnected("Disconnected by user.");
            }
        }

        internal override void Dispose () {
            Close(true);
        }

        /// <summary>
        /// From now on, messages that no synchronous call waits for raise MessageReceived.
        /// </summary>
        internal void StartListening () {
            mbListening = true;
        }

        internal override void Send (string message) {
            if (!IsConnected) {
                // Unlike TransactSync, which returns error text, Send throws when not connected.
                throw new Exception("Not connected.");
            }
            // "\r\n" is shown as the literal text \r\n, so the message stays on one line.
            WelbeBex.WriteLine(mbWelbeBex, "CAlienComPort2 writes: " + message.Replace("\r\n", "\\r\\n"));
            mPort.Write(message);
        }

        /// <summary>
        /// Sends the command and waits for its null-terminated response.
        /// It returns an error message if not connected or on timeout.
        /// </summary>
        internal override string TransactSync (string msg) {
            if (!IsConnected) {
                return "Error: Not connected.";
            }
            // Waits up to Timeout ms, 60000 by default, for the first "\0".
            string response = SendReadToWithTimeout(msg, "\0", mTimeoutInterval);
            if (response == null) {
                return "Error: Timeout waiting for response from the reader.";
            }
            return response;
        }

        /// <summary>
        /// Sends the text and returns what the reader answered up to and including readTo,
        /// or null if that did not come within timeoutMs.
        /// </summary>
        internal string SendReadToWithTimeout (string send, string readTo, int timeoutMs) {
            // A second caller blocks here until the first call has its answer or has timed out.
            lock (moTransactLock) {
                // The target and the reset event are set together under the buffer lock, before
                // the command goes out, so the reading thread cannot see one without the other.
                lock (moBufferLock) {
                    msAnswer = null;
                    msReadTo = readTo;
                    mreAnswered.Reset();
                }
                try {
                    // If the write fails, the error is passed to WelbeBex.WriteLine, and the call
                    // still waits the full timeoutMs and then returns null.
                    Send(send);
                }
                catch (System.Exception ex) {
                    WelbeBex.WriteLine(mbWelbeBex, "CAlienComPort2.SendReadToWithTimeout(): " + ex.Message);
                }
                // The wait's result is not needed, because msAnswer shows whether the answer came.
                mreAnswered.WaitOne(timeoutMs, false);
                lock (moBufferLock) {
                    // Clearing the target keeps an answer that arrives late from being taken for
                    // this call; that text stays in mBuffer.
                    msReadTo = null;
                    return msAnswer;
                }
            }
        }

        private void readThreadEntryPoint (object state) {
            SerialPort port = (SerialPort)state;
            byte[] buffer = new byte[1024];
            // The loop ends when Close clears mbConnected or when a newer Open replaces mPort.
            while (mbConnected && port == mPort) {
                int nRead;
                try {
                    nRead = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException) {
                    // A timeout only means no byte came within 100 ms.
                    continue;
                }
                catch (System.Exception ex) {
                    // Only a failure on the port that is still current closes the connection and
                    // raises Disconnected; failures caused by Close or by a newer port end the
                    // thread quietly.
                    if (mbConnected && port == mPort) {
                        WelbeBex.WriteLine(mbWelbeBex, "CAlienComPort2 read failed: " + ex.Message);
                        Close(true);
                        if (Disconnected != null) {
                            Disconnected("Device disconnected.");
                        }
                    }
                    break;
                }
                // Encoding.ASCII turns each byte above 127 into "?".
                received(Encoding.ASCII.GetString(buffer, 0, nRead));
            }
        }

        private void received (string data) {
            // Messages are gathered under the lock and raised after it is released, so handlers do
            // not hold the buffer.
            List<string> messages = new List<string>();
            lock (moBufferLock) {
                mBuffer.Append(data);
                string current = mBuffer.ToString();
                int index;
                if (msReadTo != null) {
                    // For example, the buffer "Name = X\r\n\0Tag" with readTo "\0" gives index 10.
                    // The answer is the first 11 characters, up to and including "\0", and "Tag"
                    // stays in the buffer.
                    index = current.IndexOf(msReadTo);
                    if (index >= 0) {
                        msAnswer = current.Substring(0, index + msReadTo.Length);
                        mBuffer.Remove(0, msAnswer.Length);
                        msReadTo = null;
                        mreAnswered.Set();
                    }
                }
                // Splitting happens only when no call is waiting and listening is on. Without
                // StartListening, text that no call waited for stays in mBuffer and becomes the
                // start of the next answer, because IndexOf finds the first "\0".
                if (msReadTo == null && mbListening) {
                    current = mBuffer.ToString();
                    while ((index = current.IndexOf('\0')) >= 0) {
                        // Each message keeps its "\0". "A\0B\0C" gives "A\0" and "B\0", and "C"
                        // waits for the rest of its message.
                        messages.Add(current.Substring(0, index + 1));
                        current = current.Substring(index + 1);
                    }
                    mBuffer.Length = 0;
                    mBuffer.Append(current);
                }
            }
            // DataReceived gets the raw chunk, including any bytes that belonged to a synchronous
            // answer.
            if (mbListening && DataReceived != null) {
                DataReceived(data);
            }
            foreach (string message in messages) {
                // Each "\0" is shown as "[\0]", so the text can be written as one readable line.
                WelbeBex.WriteLine(mbWelbeBex, "Raised event for asynchronous message: " + message.Replace("\0", "[\\0]"));
                if (MessageReceived != null) {
                    MessageReceived(message);
                }
            }
        }
    }
}
