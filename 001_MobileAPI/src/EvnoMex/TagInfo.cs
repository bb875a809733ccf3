using System;
using System.Runtime.InteropServices;

namespace ixviLor {
    [Guid("2E188EB9-D87D-4008-8533-CD48C445967D"),
    ClassInterface(ClassInterfaceType.None)]
    public class TagInfo : ITagInfo {

        private string mTagID;
        private string mTagCRC;
        private string mDiscoveryTime;
        private int mAntenna;
        private int mReadCount;
        private string mLastSeenTime;
        private int mRxAntenna;
        private int mTxAntenna;
        private RFIDProtocol mProtocol = RFIDProtocol.enumEPCglobalC1;
        private string msNSI;
        private string[] mTagDataArray;

        private int miPCWORD;
        private double mdSPEED;
        private double mdRSSI;
        private string msDIR;
        private string msNAME;
        private string msHOST;
        private string msIP;
        private string msMAC;
        private float mFrequency = 915f;

        private readonly Object moArrayLock = new object();

        /// <summary>
        /// Creates a new instance of a TagInfo object.
        /// </summary>
        public TagInfo() {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="tag">TagInfo object to copy.</param>
        public TagInfo(TagInfo tag) {
            this.TagID = tag.TagID;
            this.TagCRC = tag.TagCRC;
            this.DiscoveryTime = tag.DiscoveryTime;
            this.Antenna = tag.Antenna;
            this.ReadCount = tag.ReadCount;
            this.LastSeenTime = tag.LastSeenTime;
            this.Protocol = tag.Protocol;
            this.RxAntenna = tag.RxAntenna;
            this.TxAntenna = tag.TxAntenna;
            this.NSI = tag.NSI;
            this.TagDataArray = tag.TagDataArray;
            this.PcWord = tag.PcWord;
            this.Speed = tag.Speed;
            this.RSSI = tag.RSSI;
            this.Direction = tag.Direction;
            this.ReaderName = tag.ReaderName;
            this.HostName = tag.HostName;
            this.IPAddress = tag.IPAddress;
            this.MAC = tag.MAC;
            this.Frequency = tag.Frequency;
        }

        #region Public properties

        /// <summary>
        /// Tag ID
        /// </summary>
        public string TagID {
            get { return mTagID; }
            set { mTagID = value; }
        }

        /// <summary>
        /// Tag CRC
        /// </summary>
        public string TagCRC {
            get { return mTagCRC; }
            set { mTagCRC = value; }
        }

        /// <summary>
        /// DiscoveryTime (to seconds) on the host at the moment when the tag was first seen.
        /// </summary>
        public string DiscoveryTime {
            get { return mDiscoveryTime; }
            set { mDiscoveryTime = value; }
        }

        /// <summary>
        /// LastSeenTime (to seconds) on the host at the moment when the tag was last seen.
        /// </summary>
        public string LastSeenTime {
            get { return mLastSeenTime; }
            set { mLastSeenTime = value; }
        }

        /// <summary>
        /// Antenna where this tag was seen.
        /// </summary>
        public int Antenna {
            get { return mAntenna; }
            set { mAntenna = value; }
        }

        /// <summary>
        /// ReadCount
        /// </summary>
        public int ReadCount {
            get { return mReadCount; }
            set { mReadCount = value; }
        }

        /// <summary>
        /// RxAntenna
        /// </summary>
        public int RxAntenna {
            get { return mRxAntenna; }
            set { mRxAntenna = value; }
        }

        /// <summary>
        /// TxAntenna
        /// </summary>
        public int TxAntenna {
            get { return mTxAntenna; }
            set { mTxAntenna = value; }
        }

        /// <summary>
        /// Gets and sets RFID protocol for this tag.
        /// </summary>
        public RFIDProtocol Protocol {
            get { return mProtocol; }
            set { mProtocol = value; }
        }

        /// <summary>
        /// TagData
        /// </summary>
        [Obsolete("This property is obsolete and replaced by the TagDataArray.")]
        public string TagData {
            get {
                return null;
            }
        }

        /// <summary>
        /// Retrieves NSI associated with this tag. Returns <b>null</b> unless Short Tags are used.
        /// </summary>
        public string NSI {
            get { return msNSI; }
            set { msNSI = value; }
        }

        /// <summary>
        /// Tag data banks.
        /// </summary>
        public string[] TagDataArray {
            get { return mTagDataArray; }
            set { mTagDataArray = value; }
        }

        /// <summary>
        /// PCWORD
        /// </summary>
        public int PcWord {
            get { return miPCWORD; }
            set { miPCWORD = value; }
        }

        /// <summary>
        /// Tag SPEED
        /// </summary>
        public double Speed {
            get { return mdSPEED; }
            set { mdSPEED = value; }
        }

        /// <summary>
        /// Tag RSSI
        /// </summary>
        public double RSSI {
            get { return mdRSSI; }
            set { mdRSSI = value; }
        }

        /// <summary>
        /// User defined value for this tag.
        /// </summary>
        public string Direction {
            get { return msDIR; }
            set { msDIR = value; }
        }

        /// <summary>
        /// Reader's name where this tag was seen. For example: tcp://127.0.0.1:23
        /// </summary>
        public string ReaderName {
            get { return msNAME; }
            set { msNAME = value; }
        }

        /// <summary>
        /// Reader's host name where this tag was seen. For example: YourPC
        /// </summary>
        public string HostName {
            get { return msHOST; }
            set { msHOST = value; }
        }

        /// <summary>
        /// IP address of the EvnoMex client that created this instance of TagInfo object. For example: 172.16.255.92
        /// </summary>
        public string IPAddress {
            get { return msIP; }
            set { msIP = value; }
        }

        /// <summary>
        /// MAC address of the EvnoMex client that created this instance of TagInfo object.
        /// </summary>
        public string MAC {
            get { return msMAC; }
            set { msMAC = value; }
        }

        /// <summary>
        /// If a tag is seen using Frequency Hopping, this value reflects the frequency on which tag was seen.
        /// Otherwize it reflects the frequency on which it is presently set on the reader.
        /// </summary>
        public float Frequency {
            get { return mFrequency; }
            set { mFrequency = value; }
        }

        #endregion

        #region static (Parse) method
        public static TagInfo Parse (string customFormat, string sTag) {
            TagInfo myInfo = null;

            if (sTag == null) {
                return myInfo;
            }

            try {
                if (customFormat != null) {
                    myInfo = AlneLin.ParseCustomTag (customFormat, sTag);
                }
                else {
                    myInfo = AlneLin.ParseTagData (sTag);
                }
            }
            catch {
            }

            return myInfo;
        }
        #endregion

        #region Public methods

        ///<summary>
        ///Method ensures that TagData bank is of a required length and sets requested value at a given index.
        ///</summary>
        ///<remarks>
        ///Normally this method is called each time when new tag is read.
        ///</remarks>
        public void InsertTagData(int idx, string value) {
            try {
                if (mTagDataArray == null) {
                    mTagDataArray = new string[idx + 1];
                }
                else if (mTagDataArray.Length < idx + 1) {
                    mTagDataArray = AlneLin.redimStrings(mTagDataArray, idx + 1);
                }
                mTagDataArray[idx] = value;
            }
            catch {
            }
        }

        #endregion

        #region method (GetField)

        public object GetField (string name) {
            switch (name.ToUpper()) {
                case "TAGID":
                    return mTagID;
                case "DISCOVERYTIME":
                    return mDiscoveryTime;
                case "LASTSEENTIME":
                    return mLastSeenTime;
                case "ANTENNA":
                    return mAntenna;
                case "READCOUNT":
                    return mReadCount;
                case "RXANTENNA":
                    return mRxAntenna;
                case "TXANTENNA":
                    return mTxAntenna;
                case "PROTOCOL":
                    return mProtocol;
                case "NSI":
                    return msNSI;
                case "G2DATA1":
                    if (mTagDataArray != null && mTagDataArray.Length > 0) {
                        return mTagDataArray[0];
                    }
                    break;
                case "G2DATA2":
                    if (mTagDataArray != null && mTagDataArray.Length > 1) {
                        return mTagDataArray[1];
                    }
                    break;
                case "G2DATA3":
                    if (mTagDataArray != null && mTagDataArray.Length > 2) {
                        return mTagDataArray[2];
                    }
                    break;
                case "G2DATA4":
                    if (mTagDataArray != null && mTagDataArray.Length > 3) {
                        return mTagDataArray[3];
                    }
                    break;
                case "TAGDATAARRAY":
                    return mTagDataArray;
                case "PCWORD":
                    return miPCWORD;
                case "SPEED":
                    return mdSPEED;
                case "RSSI":
                    return mdRSSI;
                case "DIRECTION":
                    return msDIR;
                case "READERNAME":
                    return msNAME;
                case "HOSTNAME":
                    return msHOST;
                case "IPADDRESS":
                    return msIP;
                case "MAC":
                    return msMAC;
                case "FREQUENCY":
                    return mFrequency;
                default:
                    return null;
            }
            return null;
        }
        #endregion
    }

}
