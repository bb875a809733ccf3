using System;
using System.Runtime.InteropServices;

namespace ixviLor
{
	/// <summary>
	/// Represents information about an update (that is currently/was performed on some
	/// other host).
	/// </summary>

	[Guid("E2F53DCD-C0D2-4699-A7EA-A3F09C5A06AA"),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]
	 public interface IAlienUpgradeInfo
	{
		/// <summary>
		/// Percent complete of the current stage of the update.
		/// </summary>
		[DispId(1)]
		int PercentDone {get ; set;}

		/// <summary>
		/// Message describing the current state of the update.
		/// </summary>
		[DispId(2)]
		string Message {get ; set;}

		/// <summary>
		/// When true the update can be cancelled.
		/// </summary>
		[DispId(3)]
		bool CanCancel {get ; set;}

		/// <summary>
		/// Value indicating the code returned by the file upload portion of the update.
		/// </summary>
		[DispId(4)]
		int UploadResult {get ; set;}

		/// <summary>
		/// Value indicating the code returned by the entire update
		/// </summary>
		[DispId(5)]
		int UpgradeResult {get ; set;}

		/// <summary>
		/// When true the host has regained communication with the reader.
		/// </summary>
		[DispId(6)]
		bool Reconnected {get ; set;}
		
		/// <summary>
		/// When true the reader state has been restored.
		/// </summary>
		[DispId(7)]
		bool StateRestored {get ; set;}

		/// <summary>
		/// When true the update has been cancelled
		/// </summary>
		[DispId(8)]
		bool Cancelled {get ; set;}

		/// <summary>
		/// When true the update is finished
		/// </summary>
		[DispId(9)]
		bool Completed {get ; set;}

		/// <summary>
		/// COM-Visible version of ToString.
		/// </summary>
		[DispId(20)]
		string ToString();
	}
}
