/*
 * Base type for reader connections whose members are virtual stubs: Open returns 0, the send
 * methods return empty strings or do nothing, and IsConnected reads a volatile flag this class
 * never sets, so subclasses supply the real behavior.
 */
using System;
using System.Threading;

namespace ixviLor
{
    internal class CBaseConnectionToReader
    {
	    #region methods

	    internal virtual bool IsConnected
	    {
		    get { return mbConnected; }
	    }

	    /// <summary>
	    /// No range check is made; zero or negative values are stored as given.
	    /// </summary>
	    internal virtual int Timeout
	    {
            get { return miTimeout; }
            set { miTimeout = value; }
	    }

        internal virtual String ClassName {
		    get { return "CBaseConnectionToReader"; }
	    }

	    #endregion

	    #region Public Methods

        #region Client delegate mshandling

        internal virtual event ConnectDelegate Connected;

        internal virtual event DisconnectDelegate Disconnected;

        /// <summary>
        /// These four events are declared but never raised here; a subclass that overrides them
        /// must raise them itself.
        /// </summary>
        internal virtual event MessageDelegate MessageReceived;

        internal virtual event DataDelegate DataReceived;

        #endregion

        // Source parameters
        private Int32 miTimeout = 60000;      //Default 60 seconds

        private volatile Boolean mbConnected;

        internal CBaseConnectionToReader()
	    {
	    }

	    #region Internal Methods

	    internal virtual Int32 Open() 
	    {
            return 0;
	    }

	    internal virtual void Close()
	    {
	    }

	    internal virtual void Send(String strToSend)
	    {
	    }

	    internal virtual String SendReceiveMessage(String strToSend, bool bPrompt)
	    {
		    return "";
	    }

	    internal virtual String TransactSync(String strToSend) 
	    {
		    return "";
	    }

	    #endregion

        internal virtual void Dispose()
        {
        }

	    #endregion

    }
}
