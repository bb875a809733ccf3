/*
 * Groups the enumerations used elsewhere: socket operation kinds, reader connection interfaces,
 * programming result formats and increment modes, notification and I/O filters, RFID protocol
 * classes, and Gen-2 lock targets, lock types and memory banks.
 */
namespace ixviLor
{
    /// <summary>
    /// Has no access modifier, so it is internal to the assembly, unlike the public enums that
    /// follow.
    /// </summary>
    enum IoPacketType
    {
        Accept,
        Connect,
        Send,
        SendTo,
        Receive,
        ReceiveFrom,
    }

    //
    // Reader connection interfaces
    //
    public enum ComInterface
    {
        enumTCPIP,
        enumSerial,
    }

    public enum eProgramSuccessFormat
    {
        Success,
        TagData,
    }

    public enum eProgIncrement
    {
        /// <summary>
        /// Explicit values pin each member's number, so reordering the members keeps 0 to 3
        /// unchanged.
        /// </summary>
        Off = 0,
        Success = 1,
        Fail = 2,
        Always = 3,
    }

    public enum eNotifyInclude
    {
        Tags,
        All,
        DIO,
        DI,
        DO,
    }

    public enum eIOType
    {
        DI,
        DO,
        DIO,
        DIDO,
    }

    //
    // RFID Protocols
    //
    public enum RFIDProtocol
    {
        enumEPCglobalC0,    // Class-0
        enumEPCglobalC1,    // Class-1
        enumEPCglobalG2,    // Class-1 Generation-2

    }

    //
    // Gen-2 lock target constants
    // 
    public enum eLockTarget
    {
        EPC,
        User,
        KillPwd,
        AccessPwd,
    }

    //
    // Gen-2 lock type constants
    //
    public enum eLockType
    {
        Lock,
        PermaLock,
        PermaUnlock,
    }

    //
    // Gen-2 bank type constants
    //
    public enum eG2Bank
    {
        RESERVED,
        EPC,
        TID,
        USER,
    }
}
