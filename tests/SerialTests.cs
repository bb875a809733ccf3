/*
 * Checks that clsReader works over pseudo-terminal COM ports opened by Pty, covering connecting,
 * sending commands, baud-rate properties and notifications sent back on the serial line. It also
 * checks the static AlienBaudRates conversions. Each Pty is disposed by its using block, so a port
 * exists only for the test that opens it.
 */
using System;
using ixviLor;
using Xunit;

namespace Tests
{
    // The reader on a COM port (L7) and its unprompted messages there (L4), through CAlienComPort2
    // on a pseudo-terminal; the test host preloads stubs/ptyserial.
    public class SerialTests
    {
        [Fact]
        public void ConnectAndCommandOverTheSerialLine()
        {
            // The "--name" argument sets the name that the reader reports, which is asserted
            // through both SendReceive and ReaderName.
            using (new Pty(3, "--name SerialDock"))
            {
                clsReader reader = new clsReader();
                reader.InitOnCom(3);
                Assert.Equal("Connected", reader.Connect());
                Assert.True(reader.IsConnected);
                Assert.Equal("SerialDock", reader.SendReceive("Get ReaderName", false));
                reader.NotifyTime = "7";
                Assert.Equal("7", reader.NotifyTime);
                Assert.Equal("115200", reader.SerialBaudRate);
                reader.ReaderBaudRate = 9600;
                // After ReaderBaudRate is set to 9600, SerialBaudRate reports two rates. The first
                // follows the new reader rate and the host rate stays at 115200.
                Assert.Equal("9600,115200", reader.SerialBaudRate);
                // While connected, setting HostBaudRate throws. The same setter succeeds further
                // down, after Disconnect.
                Assert.Equal("Can't change host Baud Rate when connected to reader.",
                    Assert.Throws<Exception>(() => reader.HostBaudRate = 9600).Message);
                reader.Disconnect();
                Assert.False(reader.IsConnected);

                // OpenCOMport is a second way in. It takes the port name and rate directly instead
                // of using InitOnCom and Connect.
                reader.OpenCOMport("COM3", 115200);
                Assert.Equal("SerialDock", reader.ReaderName);
                reader.Disconnect();
                reader.HostBaudRate = 57600;
                Assert.Equal(57600, reader.HostBaudRate);
            }
        }

        [Fact]
        public void PortWithoutAReader()
        {
            using (new Pty(5, null))
            {
                clsReader reader = new clsReader();
                reader.InitOnCom(5);
                // A Pty with null arguments has no reader behind it. Connect then returns the
                // caught exception as text instead of throwing.
                Assert.Equal("Alien caught exception: Can't initiate communication with reader.", reader.Connect());
                Assert.False(reader.IsConnected);
                // No Pty is opened for port 8, so the failure comes from opening the port itself.
                reader.InitOnCom(8);
                Assert.Equal("Alien caught exception: Can't open COM8:", reader.Connect());
            }
        }

        [Fact]
        public void NotificationsWrittenOnTheLine()
        {
            using (new Pty(6, "--tags E2001111:0"))
            {
                clsReader reader = new clsReader();
                reader.InitOnCom(6);
                Assert.Equal("Connected", reader.Connect());
                // With the "serial" address, notifications come back over the same line that is
                // already connected.
                reader.NotifyAddress = "serial";
                string message = null;
                CBaseReader.MessageReceivedEventHandler handler = m => message = m;
                reader.MessageReceived += handler;
                reader.NotifyNow();
                // Messages arrive asynchronously, so the test polls until the handler has stored
                // one.
                StandIn.WaitUntil(() => message != null);
                Assert.StartsWith("#Alien RFID Reader Auto Notification Message", message);
                Assert.EndsWith("#End of Notification Message\r\n\0", message);

                // Once the handler is removed, messages queue instead. GetCurrentMessages returns
                // how many are queued and hands them out in the array.
                reader.MessageReceived -= handler;
                reader.NotifyNow();
                string[] messages = null;
                StandIn.WaitUntil(() => reader.GetCurrentMessages(out messages) > 0);
                Assert.Contains("Tag:E2001111, ", messages[0]);
            }
        }

        [Fact]
        public void BaudRateConversions()
        {
            // AlienBaudRates is static, shared state. The value is saved here and restored in
            // finally so that other tests see it unchanged.
            int old = AlienBaudRates.PhysicalValue;
            try
            {
                AlienBaudRates.PhysicalValue = 57600;
                // Two pairs are checked: 57600 maps to code 1, and code 4 maps back to 9600.
                Assert.Equal(1, AlienBaudRates.AlienValue);
                AlienBaudRates.AlienValue = 4;
                Assert.Equal(9600, AlienBaudRates.PhysicalValue);
                // AlienValue also accepts a physical rate: 19200 is stored and reads back as code
                // 3.
                AlienBaudRates.AlienValue = 19200;
                Assert.Equal(3, AlienBaudRates.AlienValue);
                Assert.Equal("Unsupported baud rate = 1234", Assert.Throws<Exception>(() => AlienBaudRates.PhysicalValue = 1234).Message);
                Assert.Equal("Invalid baud rate = -1", Assert.Throws<Exception>(() => AlienBaudRates.AlienValue = -1).Message);
                // The two rejected assignments left the rate at the 19200 set earlier.
                Assert.Equal(19200, AlienBaudRates.PhysicalValue);
            }
            finally
            {
                AlienBaudRates.PhysicalValue = old;
            }
        }
    }
}
