/*
 * Describes one reader as a mutable set of fields backed by internal members, which code in the
 * same assembly may also set directly. The copy constructor copies every field; Equals compares
 * only the fields that identify a connection, ignoring name, type, heartbeat values and version;
 * and GetAllFields flattens the record into a string dictionary whose connection keys depend on
 * the interface type. Nothing is locked, so concurrent writers need their own synchronization.
 */
using System;
using System.Collections.Generic;

namespace ixviLor
{
    /// <summary>
    ///NOT thread safe
    /// Contains all possible fields that tag discovery can return.  Not all readers support all features, so
    /// many of these fields may be empty.
    /// </summary>

    [System.Runtime.InteropServices.GuidAttribute("8F78D74C-1053-4469-A89C-C95296507078")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class ReaderInfo : IReaderInfo
    {

        internal ComInterface mInterfaceType;
        internal string mIPAddress;
        internal string mName;
        internal string mType;
        internal Int32 mLatestHeartbeat;
        internal string mMACAddress;
        internal string mReaderVersion;

        /// <summary>
        /// These defaults apply only to new instances; the copy constructor replaces all of them
        /// with the source's values.
        /// </summary>
        internal Int32 mTelnetPort = 23;
        internal Int32 mComPort = 1;
        internal Int32 mHeartBeatTime = 30;
        internal Int32 mBaudRate = 115200;

        public ReaderInfo() { }
        /// <summary>
        /// Reads through the source's properties, so a null argument throws NullReferenceException.
        /// </summary>
        public ReaderInfo( ReaderInfo r )
        {
	        mInterfaceType = r.InterfaceType;
	        mIPAddress = r.IPAddress;
	        mTelnetPort = r.TelnetPort;
	        mComPort = r.ComPort;
	        mName = r.Name;
	        mType = r.Type;
	        mLatestHeartbeat = r.LatestHeartbeat;
	        mHeartBeatTime = r.HeartBeatTime;
	        mMACAddress = r.MACAddress;
	        mBaudRate = r.BaudRate;
	        mReaderVersion = r.ReaderVersion;
        }

        public ComInterface InterfaceType
        {
	        get
	        { 
		        return mInterfaceType;
	        }
	        set
	        { 
		        mInterfaceType = value; 
	        }
        }

        public string IPAddress
        {
            get
            { 
		        return mIPAddress;
            }
            set
            { 
		        mIPAddress = value; 
            }
        }

        public Int32 TelnetPort
        {
            get
            { 
		        return mTelnetPort;
            }
            set
            { 
		        mTelnetPort = value; 
            }
        }

        public Int32 ComPort
        {
	        get
	        { 
		        return mComPort;
	        }
	        set
	        { 
		        mComPort = value; 
	        }
        }

        public String Name
        {
            get
            { 
		        return mName;
            }
            set
            { 
		        mName = value; 
            }
        }

        public string Type
        {
            get
            { 
		        return mType;
            }
            set
            { 
		        mType = value; 
            }
        }

        public Int32 LatestHeartbeat
        {
            get
            { 
		        return mLatestHeartbeat;
            }
            set
            { 
                mLatestHeartbeat = value; 
            }
        }

        public Int32 HeartBeatTime
        {
            get
            { 
		        return mHeartBeatTime;
            }
            set
            { 
                mHeartBeatTime = value; 
            }
        }

        public string MACAddress
        {
            get
            { 
		        return mMACAddress;
            }
            set
            { 
		        mMACAddress = value; 
            }
        }

        public Int32 BaudRate
        {
            get
            { 
                return mBaudRate;
            }
            set
            { 
                mBaudRate = value; 
            }
        }

        public string ReaderVersion
        {
            get
            { 
                return mReaderVersion;
            }
            set
            { 
                mReaderVersion = value; 
            }
        }

        /// <summary>
        /// Returns false for null or any object that is not a ReaderInfo; the string comparisons
        /// use value equality, and two readers differing only in Name or LatestHeartbeat still
        /// compare equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
	        Boolean bRc = false;

	        ReaderInfo r = obj as ReaderInfo;
	        if( r == null ) return bRc;

	        // All six fields, including the serial ones, are compared regardless of interface
	        // type, so two TCP readers with the same address but different BaudRate values are
	        // unequal.
	        if( mInterfaceType != r.InterfaceType ) 
                return bRc;
	        if( mIPAddress != r.IPAddress ) 
                return false;
	        if( mTelnetPort != r.TelnetPort ) 
                return false;
	        if( mComPort != r.ComPort ) 
                return false;
	        if( mMACAddress != r.MACAddress ) 
                return false;
	        if( mBaudRate != r.BaudRate) 
                return false;

	        bRc = true;
	        return bRc;
        }

        /// <summary>
        /// Always returns nine entries: InterfaceType, two connection entries and six descriptive
        /// ones; null string fields become null values rather than being skipped.
        /// </summary>
        public Dictionary<string, string> GetAllFields()
        {
            Dictionary<string, string> kvp = new Dictionary<string, string>();
            kvp.Add("InterfaceType", mInterfaceType.ToString());
            // Only enumTCPIP yields TelnetPort and IPAddress, such as "23" and the stored address;
            // every other interface value yields ComPort and BaudRate, such as "1" and "115200" by
            // default.
            if (mInterfaceType == ComInterface.enumTCPIP)
            {
                kvp.Add("TelnetPort", mTelnetPort.ToString());
                kvp.Add("IPAddress", mIPAddress);
            }
            else
            {
                kvp.Add("ComPort", mComPort.ToString());
                kvp.Add("BaudRate", mBaudRate.ToString());
            }
            kvp.Add("Name", mName);
            kvp.Add("Type", mType);
            kvp.Add("LatestHeartbeat", mLatestHeartbeat.ToString());
            // The key is spelled HeartbeatTime with a lowercase b, unlike the property, so lookups
            // by property name miss it.
            kvp.Add("HeartbeatTime", mHeartBeatTime.ToString());
            kvp.Add("MACAddress", mMACAddress);
            kvp.Add("ReaderVersion", mReaderVersion);
            return kvp;
        }

    }
}
