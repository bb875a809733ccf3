/*
 * Declares the COM contracts for working with readers. IReaderInfo describes one reader's
 * connection details. IReaderMonitorCOM returns arrays of IReaderInfo, and IReaderCOM accepts one
 * through WriteSettings, so a listed entry can be passed straight back in. IReaderCOM also carries
 * the command, tag and configuration members. IAlienReaderEvents is the callback set a COM client
 * implements to receive events. The Guid and DispId attributes fix the identities COM clients bind
 * to, so changing any of them breaks clients built against the old values.
 */
using System;
using System.Runtime.InteropServices;

namespace ixviLor
{
	/////////////////////////////////////////////////////////////////
	[Guid("A86CE729-884C-457f-AB3E-61B0A8D5F481"), 
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IReaderInfo
	{
		/// <summary>
		/// Dual interface: early-bound clients reach each member by vtable slot, which follows
		/// declaration order, and late-bound clients reach it through IDispatch by DispId. New
		/// members belong at the end, and existing members must keep their IDs.
		/// </summary>
		[DispId(1)]
		ComInterface InterfaceType {get; set;}
		[DispId(2)]
		string IPAddress {get; set;}
		[DispId(3)]
		int TelnetPort {get; set;}
		[DispId(4)]
		int ComPort {get;set;}
		[DispId(5)]
		string Name {get; set;}
		[DispId(6)]
		string Type {get; set;}
		[DispId(7)]
		int LatestHeartbeat {get; set;}
		[DispId(8)]
		int HeartBeatTime {get; set;}
		[DispId(9)]
		string MACAddress {get; set;}
		[DispId(10)]
		int BaudRate {get; set;}
		[DispId(11)]
		string ReaderVersion {get; set;}
		/// <summary>
		/// Redeclaring Equals gives it its own DispId so IDispatch callers can invoke it. Any
		/// public Equals(object), including the one every class inherits from object, satisfies it.
		/// The jump from 11 to 50 is allowed, since COM only needs each number to be unique.
		/// </summary>
		[DispId(50)]
		bool Equals(object obj);
	}

	////////////////////////////////////////////////////////////

	[Guid("B39B38DD-5D74-4742-A562-30B5475DC02C"), 
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IReaderMonitorCOM
	{
		/// <summary>
		/// The out arrays reach COM callers as SAFEARRAYs of IReaderInfo pointers. GetReaderList
		/// pairs its list with a string result, while the serial and network variants pair theirs
		/// with an int.
		/// </summary>
		[DispId(1)]
		string GetReaderList(out IReaderInfo[] aReaderList);
		[DispId(2)]
		int GetReaderListOnSerial(out IReaderInfo[] aReaderList);
		[DispId(3)]
		int GetReaderListOnNetwork(out IReaderInfo[] aReaderList);
		[DispId(4)]
		void ClearAllReaders();
		[DispId(5)]
		void ClearNetworkReaders();
		[DispId(6)]
		void ClearSerialReaders();
		/// <summary>
		/// IsListening (DispId 24) has no setter, so a COM client can change the listening state
		/// only through these two calls.
		/// </summary>
		[DispId(7)]
		void StartListening();
		[DispId(8)]
		void StopListening();
		[DispId(9)]
		string CheckComPorts();
		/// <summary>
		/// Properties start at DispId 20. IDs 10 to 19 are unused in this interface, so a new
		/// method can take one without clashing.
		/// </summary>
		[DispId(20)]
		int Port {get; set;}
		[DispId(21)]
		int UpdateInterval {get; set;}
		[DispId(22)]
		bool NetworkMonitoring {get; set;}
		[DispId(23)]
		bool ComPortsMonitoring {get; set;}
		[DispId(24)]
		bool IsListening {get;}
	}

	[Guid("D8388E58-2A24-497e-9617-D277827418F0"), 
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IReaderCOM
	{
		/// <summary>
		/// Methods take IDs from 1, properties from 20, connection members from 100, and later
		/// blocks from 120 up to 409. Every ID in this interface must stay unique, because
		/// IDispatch resolves calls by number alone.
		/// </summary>
		[DispId(1)]
		string Connect();
		[DispId(2)]
		string Disconnect();
		[DispId(3)]
		string SendReceive(string strToSend, bool bPrompt);
		[DispId(4)]
		string Reboot();
		[DispId(5)]
		string ClearTagList();
		[DispId(6)]
		string WakeTag();
		[DispId(7)]
		string SleepTag();
		[DispId(8)]
		string ProgramTag(string sID) ;
		[DispId(9)]
		string VerifyTag();
		[DispId(10)]
		string EraseTag();
		[DispId(11)]
		string LockTag(string sPass);
		[DispId(12)]
		string KillTag(string sID, string sPass);
		/// <summary>
		/// The first two parameters come as (bitLen, bitPtr), the reverse of SetAcqC1Mask and
		/// SetAcqG2Mask, which put bitPtr before bitLen. COM callers pass arguments by position, so
		/// each method's own order must be followed.
		/// </summary>
		[DispId(13)]
		void SetAcqMask(string bitLen, string bitPtr, string hexBytes);
		[DispId(14)]
		void SetAcqC1Mask(string bitPtr, string bitLen, string hexBytes);
		[DispId(15)]
		void SetAcqG2Mask(string memoryBank, string bitPtr, string bitLen, string hexBytes);

		//properties
		[DispId(20)]
		string ReaderName {get; set;}
		/// <summary>
		/// ReaderType, ReaderVersion, Timer, UpTime, MaxAntenna and DSPVersion have no setter, so
		/// COM clients can only read them.
		/// </summary>
		[DispId(21)]
		string ReaderType {get;}
		[DispId(22)]
		string ReaderVersion {get;}
		[DispId(23)]
		string ReaderNumber {get; set;}
		[DispId(24)]
		string AntennaSequence {get; set;}
		[DispId(25)]
		string ProgAntenna {get; set;}
		[DispId(26)]
		string Timer {get;}
		[DispId(27)]
		int UpTime {get;}
		[DispId(28)]
		string DateTime{get; set;}
		[DispId(29)]
		string PersistTime {get; set;}
		[DispId(30)]
		string TagListAntennaCombine {get; set;}
		[DispId(31)]
		string AcquireMode {get; set;}
		[DispId(32)]
		string TagList {get;}
		[DispId(33)]
		string TagListFormat {get; set;}
		[DispId(34)]
		string AcqCycles {get; set;}
		[DispId(35)]
		string AcqCount {get; set;}
		[DispId(36)]
		string AcqEnterWakeCount {get; set;}
		[DispId(37)]
		string AcqExitWakeCount {get; set;}
		[DispId(38)]
		string AcqSleepCount {get; set;}
		[DispId(39)]
		string AcqC1Cycles {get; set;}
		[DispId(40)]
		string AcqG2Cycles {get; set;}
		[DispId(41)]
		string AcqC0Cycles {get; set;}
		[DispId(42)]
		string AcqC1Count {get; set;}
		[DispId(43)]
		string AcqG2Count {get; set;}
		[DispId(44)]
		string AcqC0Count {get; set;}
		[DispId(45)]
		string AcqC1EnterWakeCount {get; set;}
		[DispId(46)]
		string AcqC1ExitWakeCount {get; set;}
		[DispId(47)]
		string AcqC1SleepCount {get; set;}
		[DispId(48)]
		string AcqG2Q {get; set;}
		[DispId(49)]
		string Mask {get; set;}
		[DispId(50)]
		int ProgReadAttempts {get; set;}
		[DispId(51)]
		int ProgEraseAttempts {get; set;}
		[DispId(52)]
		int ProgAttempts {get; set;}
		[DispId(53)]
		int MaxAntenna {get;}
		[DispId(54)]
		int TagType {get; set;}
		[DispId(55)]
		int RFAttenuation {get; set;}
		[DispId(60)]
		string AcqC1Mask {get; set;}
		[DispId(61)]
		string AcqG2Mask {get; set;}
		[DispId(62)]
		string AcqG2MaskAction {get; set;}
		[DispId(63)]
		string DSPVersion {get;}

		////////////////////////////////////////////////////////////
		//connection methods
		[DispId(100)]
		bool IsConnected {get;}
		/// <summary>
		/// SerialBaudRate is a string, while HostBaudRate and ReaderBaudRate are ints, so values
		/// cannot move between them without conversion.
		/// </summary>
		[DispId(101)]
		string SerialBaudRate { get; set; }
		[DispId(102)]
		string SerialPort { get; set; }
		[DispId(103)]
		void InitOnCom(int portnum);
		[DispId(104)]
		void InitOnNetwork(string ipaddress, int iport);
		[DispId(105)]
		void Send(string data, bool rawsend);
		[DispId(106)]
		bool Login(string username, string password);
		[DispId(107)]
		int HostBaudRate {get; set;}
		[DispId(108)]
		int ReaderBaudRate {get; set;}
		[DispId(109)]
		string ConnectEasy();
		[DispId(110)]
		void OpenCOMport(string com, int baudrate);
		/// <summary>
		/// The password parameter is object, which COM marshals as a VARIANT, whereas Login takes a
		/// string. A late-bound caller may pass any variant type here.
		/// </summary>
		[DispId(111)]
		void ConnectAndLogin(string ipaddress, int iport, string username, object password);
		[DispId(112)]
		string ClearCommBuffer();
		[DispId(113)]
		string SaveSettings();
		/// <summary>
		/// Takes the same IReaderInfo interface that IReaderMonitorCOM fills its lists with.
		/// </summary>
		[DispId(114)]
		void WriteSettings(IReaderInfo readerInfo);
		[DispId(115)]
		void StartListen();
		[DispId(116)]
		void StopListen();
		[DispId(117)]
		bool KeepNetworkConnectionAlive { get; set; }

		////////////////////////////////////////////////////////////
		//misc methods
		[DispId(120)]
		string Help();
		[DispId(121)]
		string FactorySettings();
		[DispId(122)]
		string Ping(string saddress);
		/// <summary>
		/// Both parsers return their tags through an out ITagInfo array alongside a bool result.
		/// ParseXMLTagList puts its bAppendList flag after the out parameter, so positional callers
		/// supply it third.
		/// </summary>
		[DispId(123)]
		bool ParseTagList(string sTagList, out ITagInfo[] oTagList);
		[DispId(124)]
		bool ParseXMLTagList (string data, out ITagInfo[] aTagList, bool bAppendList);
		[DispId(125)]
		string AutoModeTriggerNow();
		[DispId(126)]
		void AutoModeReset();
		[DispId(127)]
		void NotifyNow();

		////////////////////////////////////////////////////////////
		//miscellaneous get/set properties
		[DispId(130)]
		string Function {get; set;}
		[DispId(131)]
		string Info {get;}
		[DispId(132)]
		string UserName {get; set;}
		[DispId(133)]
		string Password {get; set;}
		[DispId(134)]
		string Antenna {get; set;}
		[DispId(135)]
		string DHCP {get; set;}
		/// <summary>
		/// This IPAddress (DispId 136) and the one on IReaderInfo (DispId 2) are separate members
		/// of separate interfaces and share nothing at the COM level.
		/// </summary>
		[DispId(136)]
		string IPAddress {get; set;}
		[DispId(137)]
		string Gateway {get; set;}
		[DispId(138)]
		string Netmask {get; set;}
		[DispId(139)]
		string DNS {get; set;}
		/// <summary>
		/// Read-only here, although IReaderInfo exposes a settable MACAddress.
		/// </summary>
		[DispId(140)]
		string MACAddress {get;}
		[DispId(141)]
		string NetworkTimeout{get; set;}
		[DispId(142)]
		string CommandPort {get; set;}
		[DispId(143)]
		string UpgradeIPAddress {get; set;}
		[DispId(144)]
		int UpgradePort {get; set;}
		[DispId(145)]
		string NetworkUpgrade {get; set;}
		[DispId(146)]
		string HeartbeatPort {get; set;}
		[DispId(147)]
		string HeartbeatTime {get; set;}
		[DispId(148)]
		string HeartbeatAddress {get; set;}

		[DispId(149)]
		string TimeServer {get; set;}
		[DispId(150)]
		string TimeZone {get; set;}
		[DispId(151)]
		string ExternalOutput {get; set;}
		/// <summary>
		/// ExternalInput can only be read, while ExternalOutput and the invert settings can also be
		/// written.
		/// </summary>
		[DispId(152)]
		string ExternalInput {get;}
		[DispId(153)]
		int InitExternalOutput {get; set;}
		[DispId(154)]
		string InvertExternalInput {get; set;}
		[DispId(155)]
		string InvertExternalOutput {get; set;}
		[DispId(156)]
		int DHCPTimeout {get; set;}
		[DispId(160)]
		string TagListCustomFormat {get; set;}
		[DispId(161)]
		string AutoMode {get; set;}
		[DispId(162)]
		string AutoWaitOutput {get; set;}
		[DispId(163)]
		string AutoStartTrigger {get; set;}
		[DispId(164)]
		string AutoWorkOutput {get; set;}
		[DispId(165)]
		string AutoAction {get; set;}
		[DispId(166)]
		string AutoStopTrigger {get; set;}
		[DispId(167)]
		string AutoStopTimer {get; set;}
		[DispId(168)]
		string AutoTruePause {get; set;}
		[DispId(169)]
		string AutoTrueOutput {get; set;}
		[DispId(170)]
		string AutoFalsePause {get; set;}
		[DispId(171)]
		string AutoFalseOutput {get; set;}
		/// <summary>
		/// AutoModeStatus can only be read, unlike the other Auto* members in this block, which
		/// have setters.
		/// </summary>
		[DispId(172)]
		string AutoModeStatus {get;}

		[DispId(180)]
		string NotifyMode {get; set;}
		[DispId(181)]
		string NotifyFormat {get; set;}
		[DispId(182)]
		string NotifyTime {get; set;}
		[DispId(183)]
		string NotifyHeader {get; set;}
		[DispId(184)]
		string NotifyAddress {get; set;}
		[DispId(185)]
		string NotifyTrigger {get; set;}
		[DispId(186)]
		string NotifyKeepAliveTime {get; set;}
		[DispId(187)]
		int NotifyRetryCount {get; set;}
		[DispId(188)]
		int NotifyRetryPause {get; set;}
		[DispId(189)]
		string MailServer {get; set;}
		[DispId(190)]
		string MailFrom {get; set;}
		[DispId(195)]
		string ProgramPassCode {get; set;}
		[DispId(196)]
		string ProgramID {get; set;}
		[DispId(197)]
		string ProgIncrementOnFail {get; set;}
		[DispId(198)]
		int ProgSuccessFormat {get; set;}
		[DispId(199)]
		int HeartbeatCount {get; set;}

		[DispId(200)]
		int RFLevel {get; set;}
		[DispId(201)]
		string RFModulation {get; set;}
		[DispId(202)]
		string LBT {get; set;}
		/// <summary>
		/// LBTvalue is read-only, while LBT and LBTlimit can be set.
		/// </summary>
		[DispId(203)]
		int LBTvalue {get;}
		[DispId(204)]
		int LBTlimit {get; set;}
		[DispId(205)]
		string TagListMillis {get; set;}
		[DispId(206)]
		int ProgProtocol {get; set;}
		[DispId(207)]
		string HostName {get; set;}
		[DispId(208)]
		int AutoStartPause {get; set;}
		[DispId(209)]
		int AutoStopPause {get; set;}
		[DispId(210)]
		ReaderInfo ReaderSettings {get; set;}
		/// <summary>
		/// DispId 211 here is independent of DispId 24 on IReaderMonitorCOM. Each interface numbers
		/// its own members.
		/// </summary>
		[DispId(211)]
		bool IsListening{get;}

		[DispId(215)]
		int TimeWaitWhenBusy {get;set;}
		[DispId(216)]
		int RetriesWhenBusy {get;set;}
		[DispId(220)]
		int ComTimeOutInterval {get;set;}
		[DispId(221)]
		int ConnectionTime {get;set;}
		[DispId(222)]
		bool ForceUpdates {get;set;}

		[DispId(224)]
		int MaxMessagesCount {get;set;}

		/// <summary>
		/// Messages come back as an out string array, which COM callers receive as a SAFEARRAY of
		/// BSTRs, alongside an int result.
		/// </summary>
		[DispId(240)]
		int GetCurrentMessages(out string[] aMessages);
		[DispId(242)]
		void ClearCurrentMessages();

		[DispId(246)]
		bool Logging {get;set;}

		/////////////////////////////////////////////////
		// new for Vega
		/////////////////////////////////////////////////
		[DispId(250)]
		string ProgramEPC (string epcBytes);

		[DispId(251)]
		string ProgramUser(string userBytes);

		[DispId(252)]
		string ProgramAndLockEPC(string epcBytes);

		[DispId(253)]
		string ProgramAndLockUser(string userBytes);

		[DispId(254)]
		string ProgramKillPwd(string killPwdBytes);

		[DispId(255)]
		string ProgramAccessPwd(string accessPwdBytes);

		/// <summary>
		/// eLockTarget, like eIOType, eNotifyInclude and eG2Bank further down, crosses COM as its
		/// underlying integer value. Reordering or renumbering an enum's members changes what
		/// existing callers send.
		/// </summary>
		[DispId(256)]
		string Lock(eLockTarget lockTarget, string accessPwd);

		[DispId(257)]
		string Unlock(eLockTarget lockTarget, string accessPwd);

		[DispId(260)]
		string ProgEPCData {get; set;}

		[DispId(261)]
		string ProgUserData {get; set;}

		[DispId(262)]
		string ProgG2LockType {get; set;}

		[DispId(263)]
		string ProgEPCDataInc {get; set;}

		[DispId(264)]
		string ProgUserDataInc {get; set;}

		[DispId(265)]
		string ProgC1KillPwd {get; set;}

		[DispId(266)]
		string ProgG2KillPwd {get; set;}

		[DispId(267)]
		string ProgG2AccessPwd {get; set;}

		[DispId(268)]
		string AcqG2AccessPwd {get; set;}

		[DispId(269)]
		string AcqG2Session {get; set;}

		[DispId(270)]
		string TagStreamMode {get; set;}

		[DispId(271)]
		string IOStreamMode {get; set;}

		[DispId(272)]
		string TagStreamAddress {get; set;}

		[DispId(273)]
		string IOStreamAddress {get; set;}

		[DispId(274)]
		string TagStreamKeepAliveTime {get; set;}

		[DispId(275)]
		string IOStreamKeepAliveTime {get; set;}


		[DispId(276)]
		string TagStreamFormat {get; set;}

		[DispId(277)]
		string IOStreamFormat {get; set;}

		[DispId(278)]
		string TagStreamCustomFormat {get; set;}

		[DispId(279)]
		string IOStreamCustomFormat {get; set;}

		[DispId(280)]
		string AcqG2Select {get; set;}

		[DispId(281)]
		string ETSIMode {get; set;}

		[DispId(284)]
		int WWWPort {get; set;}

		[DispId(285)]
		string HostLog {get;}

		[DispId(286)]
		string DebugHost {get; set;}

		[DispId(287)]
		string ProgAlienImageMap {get; set;}

		[DispId(288)]
		string ProgAlienImageNSI {get; set;}

		[DispId(289)]
		string AcqG2TagData {get; set;}

		[DispId(290)]
		eIOType IOType {get; set;}

		[DispId(291)]
		string IOListFormat {get; set;}

		[DispId(292)]
		string IOListCustomFormat {get; set;}

		[DispId(293)]
		eNotifyInclude NotifyInclude {get; set;}

		[DispId(294)]
		int NotifyQueueLimit {get; set;}

		[DispId(295)]
		string IOList {get;}

		[DispId(300)]
		string ClearIOList();

		/// <summary>
		/// The antenna is addressed by name string in both the power getter and setter, and power
		/// is an int named percent.
		/// </summary>
		[DispId(301)]
		int GetAntennaPower(string antennaName);

		[DispId(302)]
		void SetAntennaPower(string antennaName, int percent);

		[DispId(303)]
		string Service(string serviceName, string command);

		/// <summary>
		/// The word pointer and length are strings, not numbers. G2Read returns a string, and
		/// G2Write returns nothing.
		/// </summary>
		[DispId(304)]
		string G2Read(eG2Bank bank, string wordPtr, string wordLen);

		[DispId(305)]
		void G2Write(eG2Bank bank, string wordPtr, string data);

		[DispId(306)]
		void ProgramAlienImage(string map);

		[DispId(307)]
		bool IsAntennaConnected(string antenna);

		/// <summary>
		/// The bool array reaches COM callers as a SAFEARRAY of VARIANT_BOOL values.
		/// </summary>
		[DispId(308)]
		bool[] GetAllAntennaStatus();

		[DispId(309)]
		string HeartbeatNow();

		[DispId(310)]
		void G2Wake(int times);

		/////////////////////////////////////////////////
		// even more new for Vega
		/////////////////////////////////////////////////
		[DispId(400)]
		string SpeedFilter {get;set;}

		/// <summary>
		/// The filter and G2 settings in this block are all string-typed with both getter and
		/// setter.
		/// </summary>
		[DispId(401)]
		string RSSIFilter {get;set;}

		[DispId(402)]
		string AcqG2AntennaCombine {get;set;}

		[DispId(403)]
		string AcqG2Target {get;set;}

		[DispId(408)]
		string AcqG2QMax {get;set;}

		[DispId(409)]
		string ProgDataUnit {get;set;}

		/////////////////////////////////////////////////
	}

	/// <summary>
	/// A COM User will need to implement this interface when handling the reader's events.
	/// </summary>
	[Guid("5C0E4A7B-3D52-4F0B-9E61-7A2B8C4D1E93"),
	 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IAlienReaderEvents
	{
		/// <summary>
		/// IDispatch-only interface: the event source invokes each callback by DispId, so a sink
		/// implementation must keep these exact IDs and signatures.
		/// </summary>
		[DispId(1)]
		void DataReceived(string data);
		[DispId(2)]
		void MessageReceived(string data);
		[DispId(3)]
		void Connected();
		[DispId(4)]
		void Disconnected(string data);
		[DispId(5)]
		void AlienChannelDown(string message);
	}
}
