using System;
using System.Runtime.InteropServices;

namespace ixviLor {
    /// <summary>
    /// One I/O event of a reader: the kind of I/O (DI or DO), when it happened,
    /// the value of the lines and, on a stream, the reader's MAC address.
    /// </summary>
    [Guid("4B8D2E6F-0A17-4C93-8E5D-F1A2C3B4D5E6"),
    ClassInterface(ClassInterfaceType.None)]
    public class AlienIOInfo : IAlienIOInfo {

        private eIOType mIOType;
        private string mTime;
        private string mValue;
        private string mMACAddress;

        public eIOType IOType {
            get { return mIOType; }
            set { mIOType = value; }
        }

        public string Time {
            get { return mTime; }
            set { mTime = value; }
        }

        public string Value {
            get { return mValue; }
            set { mValue = value; }
        }

        public string MACAddress {
            get { return mMACAddress; }
            set { mMACAddress = value; }
        }
    }
}
