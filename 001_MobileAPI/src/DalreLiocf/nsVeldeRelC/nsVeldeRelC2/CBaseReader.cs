using System;
using System.Threading;
using System.Diagnostics;
using System.Collections;

namespace ixviLor
{
	public class CBaseReader : IDisposable
	{

		#region Variables

		// specific to this class
		protected internal bool mbDisposing;

        // the serial Port, unused in the CF implmentation
		protected internal Int32 miBaudRate = 115200;

        protected internal String msComPort = "COM1:";

		protected internal volatile Int32 miComTimeout = 60000;

		protected internal Object moInSendReceiveLock = new Object();  
		protected internal Boolean mbInSendReceive;

		protected internal Boolean mbConnected;

		protected internal Queue mQUpdateFlags = new Queue();

		#endregion

		#region Classes

        public delegate void DataReceivedEventHandler(string data);
        public virtual event DataReceivedEventHandler DataReceived;

        public delegate void MessageReceivedEventHandler(string data);
        /// <summary>
        /// this event gets fired whenever we encounter a call back
        /// </summary>
        public virtual event MessageReceivedEventHandler MessageReceived;

        public delegate void ConnectedEventHandler();
        public virtual event ConnectedEventHandler Connected;

        public delegate void DisconnectedEventHandler(string data);
        public virtual event DisconnectedEventHandler Disconnected;

        public delegate void ReaderStateChangedEventHandler(Hashtable state);
        public virtual event ReaderStateChangedEventHandler ReaderStateChanged;

		#endregion

		#region Constructors

		public CBaseReader()
		{   
		}

        #endregion

		public virtual string Connect()
		{
			return "";
		}

        public virtual string Disconnect()
        {
            return "";
        }

        public virtual void Dispose()
        {
        }

		public virtual String SendReceive(String command, bool bPrompt)
		{
			return "";
		}

		#region Wrappers for system & tag commands

		/// <summary>
		/// Executes a reboot command, so the reader will restart.
		/// </summary>
		public String Reboot()
		{
			return SendReceive("Reboot", false);
		}

		/// <summary>
		/// Executes a Wake Up ID command using first supported protocol.  This command "wakes up" tags, allowing them to participate in a subsequent tag list acquisition.  Tags asserted awake
		/// using this command remain awake until the next acquisition cycle.  This command should be used in situations like when tags are stationary inside electromagnetically shielded enclosures
		/// (tags are outside the detection field of a portal in their location rest state). Tags that rest outside a portal field cannot respond to an acquisition cycle.  Using this command, tags can be     
		/// woken up just prior to an acquisition cycle causing them to participate in the next acquisition cycle.  A frequent use of this command is to wake up tags in logistics carts each time   
		/// before they are wheeled through a portal.  
		/// </summary>
		public String WakeTag()
		{
			return SendReceive( "G2Wake", false );
		}

        public String WakeTag(int n)
        {
            return SendReceive("G2Wake " + n, false);
        }

		/// <summary>
		/// Executes Sleep Tag command. Tags asserted asleep using this command remain asleep until woken up again with the Wakeup Tag command, or until they lose power.  This command will sleep only tags that are already awake.  
		/// This command applies to all implemented tag protocols.
		/// </summary>
		/// <returns></returns>
		public String SleepTag()
		{
			return SendReceive("Sleep", false);
		}

		/// <summary>
		/// EPC tag programming - this method programs the first supported protocol tag in the reader's field with a given ID to be the EPC.
		/// </summary>
		public String ProgramTag(String sID)
		{
			return SendReceive("Program Tag = " + sID, false);
		}
			
		/// <summary>
		/// Tag verify - This method verifies the first supported tag in the reader's field
		/// </summary>
		public String VerifyTag()
		{
			return SendReceive("Verify Tag", false);
		}


        /// <summary>
        /// Tag erase - This method erases the first supported tag in the reader's field
        /// </summary>
        public String EraseTag()
		{
			return SendReceive("Erase Tag", false);
		}

		/// <summary>
		/// G2 erase block - erase logical memory or Specific Bits in logical memory of a G2 tag.  
		/// This command will fail for tag types other than Gen2.
		/// </summary>
		/// <param name="bank"></param>
		/// <param name="wordPtr"></param>
		/// <param name="wordCnt"></param>
		/// <returns></returns>
		public String G2Erase(String bank, String wordPtr, String wordCnt)
		{
			return SendReceive("G2Erase = " + bank + " " + wordPtr + " " + wordCnt, false);
		}
			
		/// <summary>
		/// Tag locking -This method locks the first supported tag in the reader's field so that it can no longer be
		/// written to.
		/// </summary>
		public String LockTag(String sPass)
		{
			return SendReceive("Lock Tag = " + sPass, false);
		}

		/// <summary>
		/// G2-specific command that lets you lock each of four user memory blocks, permanently or temporarily. When a block is locked permanently, it cannot be programmed or erased.
		/// This method will fail if the tag is neither Gen2 nor ALR-9800.
		/// </summary>
		public String LockUserBlocks(String blockPtr, String blockMask1, String blockMask2) {
			return SendReceive("LockUserBlocks = " + blockPtr + " " + blockMask1 + " " + blockMask2, false);
		}

		/// <summary>
		/// let's you hide user blocks on a G2v2 alien bap tag, follow by a 8hexbit mask (four bytes).
		/// This method will fail if the tag is not an Alien G2v2 BAP with the proper code base
		/// </summary>
		public String HideAlienUserBlocks(String mask)
		{
			return SendReceive("HideAlienUserBlocks = " + mask, false);
		}

		/// <summary>
		/// Tag kill - This method kills the first supported tag in the reader's field with a given ID.  When
		/// tags are killed, they can never be reprogrammed or
		/// read again.
		/// </summary>
		public String KillTag(String sID, String sPass)
		{
			return SendReceive("Kill Tag = " + sID + " " + sPass, false);
		}



		public String ReaderName
		{
			get
			{
				return SendReceive("Get ReaderName", false);
			}
			set
			{
				SendReceive("Set ReaderName = " + value, false);
			}
		}

		public String ReaderType
		{
			get
			{
				return SendReceive("Get ReaderType", false);
			}
		}

		public virtual String ReaderVersion
		{
			get
			{
				return SendReceive("Get ReaderVersion", false);
			}
		}

		// Get Reader Number lets you check the default value of the reader.
		// Set Reader Number =# sets the reader's default value that prepends every tag that is read.  This allows you to track which reader is present
		public string ReaderNumber
		{
			get
			{
				return SendReceive("Get ReaderNumber", false);
			}
			set
			{
				SendReceive("Set ReaderNumber=" + value, false);
			}
		}

		public String Timer
		{
			get
			{
				return SendReceive("Get Timer", false);
			}
		}

		public String DateTime
		{
			get
			{
				return SendReceive("Get Time", false);
			}
			set
			{
				SendReceive("Set Time=" + value, false);
			}
		}

		public String PersistTime
		{
			get
			{
				return SendReceive("Get PersistTime", false);
			}
			set
			{
				SendReceive("Set PersistTime=" + value, false);
			}
		}

		public String AcquireMode
		{
			get
			{
				return SendReceive("Get AcquireMode", false);
			}
			set
			{
				SendReceive("Set AcquireMode=" + value, false);
			}
		}

		public String TagListFormat
		{
			get
			{
				return SendReceive("Get TagListFormat", false);
			}
			set
			{
				SendReceive("Set TagListFormat=" + value, false);
			}
		}

		public String AcqCycles
		{
			get
			{
				return SendReceive("Get AcqCycles", false);
			}
			set
			{
				SendReceive("Set AcqCycles=" + value, false);
			}
		}

		public String AcqCount
		{
			get
			{
				return SendReceive("Get AcqCount", false);               
			}
			set
			{
				SendReceive("Set AcqCount=" + value, false);
			}
		}

		public String AcqEnterWakeCount
		{
			get
			{
				return SendReceive("Get AcqEnterWakeCount", false);
			}
			set
			{
				SendReceive("Set AcqEnterWakeCount=" + value, false);
			}
		}

		public String AcqExitWakeCount
		{
			get
			{
				return SendReceive("Get AcqExitWakeCount", false);
			}
			set
			{
				SendReceive("Set AcqExitWakeCount=" + value, false);
			}
		}

		public String AcqSleepCount
		{
			get
			{
				return SendReceive("Get AcqSleepCount", false);
			}
			set
			{
				SendReceive("Set AcqSleepCount=" + value, false);
			}
		}

		public String Mask
		{
			get
			{
				return SendReceive("Get Mask", false);
			}
			set
			{
				SendReceive("Set Mask=" + value, false);
			}
		}

		public void SetAcqMask(String bitLen, String bitPtr, String hexBytes)
		{
			SendReceive("set AcqMask = " + bitLen + ", " + bitPtr + ", " + hexBytes, false);
		}

		public String AcqC1Mask
		{
			get
			{
				return SendReceive("Get AcqC1Mask", false);
			}
			set
			{
				SendReceive("Set AcqC1Mask = " + value, false);
			}
		}

		public void SetAcqC1Mask(String bitPtr, String bitLen, String hexBytes)
		{
			SendReceive("set AcqC1Mask = " + bitPtr + ", " + bitLen + ", " + hexBytes, false);
		}

		public String AcqG2Mask
		{
			get
			{
				return SendReceive("Get AcqG2Mask", false);
			}
			set
			{
				SendReceive("Set AcqG2Mask = " + value, false);
			}
		}

		public void SetAcqG2Mask(String memoryBank, String bitPtr, String bitLen, String hexBytes)
		{
			SendReceive("Set AcqG2Mask = " + memoryBank + ", " + bitPtr + ", " + bitLen + ", " + hexBytes, false);
		}

		public String AcqG2MaskAction
		{
			get
			{
				return SendReceive("Get AcqG2MaskAction", false);
			}
			set
			{
				SendReceive("Set AcqG2MaskAction = " + value, false);
			}
		}

		public int ProgReadAttempts
		{
			get
			{
				return Int32.Parse(SendReceive("Get ProgReadAttempts", false));
			}
			set
			{
				SendReceive("Set ProgReadAttempts=" + value.ToString(), false);
			}
		}

		public int ProgEraseAttempts
		{
			get
			{
				return Int32.Parse(SendReceive("Get ProgEraseAttempts", false));
			}
			set
			{
				SendReceive("Set ProgEraseAttempts=" + value.ToString(), false);
			}
		}

		public int ProgAttempts
		{
			get
			{
				return Int32.Parse(SendReceive("Get ProgAttempts", false));
			}
			set
			{
				SendReceive("Set ProgAttempts=" + value.ToString(), false);
			}
		}

		public int UpTime
		{
			get
			{
				return Int32.Parse(SendReceive("Get UpTime", false));
			}
		}

		public int TagType
		{
			get
			{
				return Int32.Parse(SendReceive("Get TagType", false));
			}
			set
			{
				SendReceive("Set TagType=" + value.ToString(), false);
			}
		}

		public int RFAttenuation
		{
			get
			{
				return Int32.Parse(SendReceive("Get RFAttenuation", false));
			}
			set
			{
				SendReceive("Set RFAttenuation = " + value.ToString(), false);
			}
		}

		public String AcqC1Cycles
		{
			get
			{
				return AcqCycles;
			}
			set
			{
				AcqCycles = value;
			}
		}

		public String AcqG2Cycles
		{
			get
			{
				return SendReceive("Get AcqG2Cycles", false);
			}
			set
			{
				SendReceive("Set AcqG2Cycles=" + value, false);
			}
		}

		public String AcqC0Cycles
		{
			get
			{
				return SendReceive("Get AcqC0Cycles", false);
			}
			set
			{
				SendReceive("Set AcqC0Cycles=" + value, false);
			}
		}

		public String AcqC1Count
		{
			get
			{
				return AcqCount;
			}
			set
			{
				AcqCount = value;
			}
		}

		public String AcqG2Count
		{
			get
			{
				return SendReceive("Get AcqG2Count", false);
			}
			set
			{
				SendReceive("Set AcqG2Count = " + value, false);
			}
		}

		public String AcqC0Count
		{
			get
			{
				return SendReceive("Get AcqC0Count", false);
			}
			set
			{
				SendReceive("Set AcqC0Count = " + value, false);
			}
		}

		public String AcqC1EnterWakeCount
		{
			get
			{
				return AcqEnterWakeCount;
			}
			set
			{
				AcqEnterWakeCount = value;
			}
		}

		public String AcqC1ExitWakeCount
		{
			get
			{
				return AcqExitWakeCount;
			}
			set
			{
				AcqExitWakeCount = value;
			}
		}

		public String AcqC1SleepCount
		{
			get
			{
				return AcqSleepCount;
			}
			set
			{
				AcqSleepCount = value;
			}
		}

		public String AcqG2Q
		{
			get
			{
				return SendReceive("Get AcqG2Q", false);
			}
			set
			{
				SendReceive("Set AcqG2Q=" + value, false);
			}
		}

		public String AcqG2QMax
		{
			get
			{
				return SendReceive("Get AcqG2QMax", false);
			}
			set
			{
				SendReceive("Set AcqG2QMax=" + value, false);
			}
		}

		public String AcqG2Session
		{


			get
			{
				return SendReceive("Get AcqG2Session", false);
			}
			set
			{
				SendReceive("Set AcqG2Session=" + value, false);
			}
		}

		public String AcqG2Select
		{
			get
			{
				return SendReceive("Get AcqG2Select", false);
			}
			set
			{
				SendReceive("Set AcqG2Select=" + value, false);
			}
		}

        public virtual String SerialPort
        {
			get
			{
                return msComPort;
			}
			set
			{
				if (!value.EndsWith(":")) 
                {
					msComPort = value + ":";
				} 
                else 
                {
					msComPort = value;
				}
			}
        }
		#endregion

	}
}
