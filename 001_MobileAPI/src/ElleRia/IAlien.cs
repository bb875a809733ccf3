/*
 * Declares ITagInfo, a dual COM interface that exposes one tag read's data as properties plus two
 * methods, so clients can bind either early through the vtable or late through IDispatch.
 */
using System.Runtime.InteropServices;

namespace ixviLor{

    /// <summary>
    /// The Guid fixes the interface ID; COM clients bind to it and to each DispId, so changing
    /// either breaks existing callers.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.Guid("2B149248-69E7-4ab0-B707-CBF2A0064CFB")]
    public interface ITagInfo
    {
        [DispId(1)] string TagID { set; get; }
        [DispId(2)] string TagCRC { get; set; }
        [DispId(3)] string DiscoveryTime { get; set; }
        [DispId(4)] string LastSeenTime { get; set; }
        [DispId(5)] int Antenna { get; set; }
        [DispId(6)] int ReadCount { get; set; }
        [DispId(7)] int RxAntenna { get; set; }
        [DispId(8)] int TxAntenna { get; set; }
        [DispId(9)] RFIDProtocol Protocol { get; set; }
        [DispId(11)] string NSI { get; set; }
        [DispId(12)] string[] TagDataArray { get; set; }
        [DispId(13)] int PcWord { get; set; }
        [DispId(14)] double Speed { get; set; }
        [DispId(15)] double RSSI { get; set; }
        [DispId(16)] string Direction { get; set; }
        [DispId(17)] string ReaderName { get; set; }
        [DispId(18)] string HostName { get; set; }
        [DispId(19)] string IPAddress { get; set; }
        [DispId(20)] string MAC { get; set; }
        [DispId(21)] float Frequency { get; set; }

        /*************     Methods     *****************/

        //	InsertTagData
        [DispId(50)] void InsertTagData(int idx, string value);

        //	GetField
        [DispId(51)] object GetField(string name);
    }
}
