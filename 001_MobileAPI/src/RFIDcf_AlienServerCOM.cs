/*
 * Declares the COM contracts on the receiving side. IAlienServerCOM starts and stops listening,
 * turns notification text into an INotifyInfo and returns current notifications as arrays.
 * IAlienServerEvents is the IDispatch callback set a client implements for message, connection,
 * listening and socket-error events. INotifyInfo and IAlienIOInfo carry the fields of a
 * notification and an I/O event. IAlienDataDirectorCOM registers TalvoZa servers and is keyed by
 * notification host. System.Net is imported for the IPAddress type of TargetIPAddress.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;

namespace ixviLor
{
	/// <summary>
	/// A COM User will need to implement this interface when handling the events.
	/// </summary>
	[Guid("7F896170-F549-4aab-BF63-3900B47C5CD5"),
	 InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IAlienServerEvents
	{
		/// <summary>
		/// Callbacks are invoked through IDispatch by these DispIds, so sink implementations must
		/// keep the numbering.
		/// </summary>
		[DispId(1)]
		void ServerMessageReceived(string msg);
		[DispId(2)]
		void ServerConnectionEstablished(string guid);
		[DispId(3)]
		void ServerConnectionEnded(string guid);
		[DispId(4)]
		void ServerListeningStarted();
		[DispId(5)]
		void ServerListeningStopped();
		[DispId(6)]
		void ServerSocketError(string msg);
	}

	/// <summary>
	/// Information carried by a notification received from a reader.
	/// </summary>
	[Guid("3D234B35-F85E-4259-B76F-36AEEF6E0455"),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface INotifyInfo
	{
		[DispId(1)]
		string ReaderName {get; set;}
		[DispId(2)]
		string ReaderType {get; set;}
		[DispId(3)]
		string IPAddress {get; set;}
		[DispId(4)]
		string CommandPort {get; set;}
		[DispId(5)]
		string Time {get; set;}
		[DispId(6)]
		string Reason {get; set;}
		[DispId(7)]
		string StartTriggerLines {get; set;}
		[DispId(8)]
		string StopTriggerLines {get; set;}
		/// <summary>
		/// Holds the same ITagInfo element type that IReaderCOM's ParseTagList produces, marshalled
		/// to COM as an array.
		/// </summary>
		[DispId(9)]
		ITagInfo[] TagList {get; set;}
		[DispId(10)]
		string MACAddress {get; set;}
	}

	[Guid("DDC1E155-2BC0-4972-9D65-EECC9B84D397"),  
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAlienServerCOM
	{
		[DispId(1)]
		void StartListening();
		[DispId(2)]
		void StopListening();
		/// <summary>
		/// Fills an INotifyInfo from raw notification text, the same interface
		/// GetCurrentNotifications returns in its out array.
		/// </summary>
		[DispId(3)]
		int ParseNotification(string sNotification, out INotifyInfo notifyInfo);
		[DispId(4)]
		int GetAllIPAddressesStrings(out string[] allIPAddresses);
		[DispId(5)]
		int GetCurrentNotifications(out INotifyInfo[] allNotifications);

		[DispId(10)]
		int Port {get; set;}
		[DispId(11)]
		string IPAddressString {get; set;}
		[DispId(12)]
		bool IsListening {get;}
		[DispId(13)]
		int MaxNotifications {get; set;}
		[DispId(14)]
		int ActiveConnectionsCount {get;}
		[DispId(15)]
		string NotificationHost {get; set;}
		[DispId(16)]
		bool Logging {get; set;}
	}

	/// <summary>
	/// Information carried by an I/O event received from a reader.
	/// </summary>
	[Guid("9A3F6C21-84D7-4E5B-A0C2-3B7E1F9D6A48"),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAlienIOInfo
	{
		[DispId(1)]
		eIOType IOType {get; set;}
		[DispId(2)]
		string Time {get; set;}
		[DispId(3)]
		string Value {get; set;}
		[DispId(4)]
		string MACAddress {get; set;}
	}

	[Guid("E7B2D94A-1C63-4F8E-B5A0-6D2C9F3E8B17"),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAlienDataDirectorCOM
	{
		/// <summary>
		/// AddServer takes a TalvoZa object, while RemoveServer and Contains take a
		/// notificationHost string, the same name as IAlienServerCOM's NotificationHost property.
		/// </summary>
		[DispId(1)]
		void AddServer(TalvoZa server);
		[DispId(2)]
		void RemoveServer(string notificationHost);
		[DispId(3)]
		bool Contains(string notificationHost);
		[DispId(4)]
		void ConnectToHost();
		[DispId(5)]
		void Disconnect();

		[DispId(10)]
		bool IsConnectedToHost {get;}
		[DispId(11)]
		int TargetPort {get;}
		/// <summary>
		/// This is a System.Net.IPAddress object, not text, unlike IPAddressString on
		/// IAlienServerCOM.
		/// </summary>
		[DispId(12)]
		IPAddress TargetIPAddress {get;}
	}
}
