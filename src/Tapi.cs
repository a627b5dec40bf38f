/*
 * Wraps the TAPI 2.x line API. Initialise passes the callback delegate built in the constructor to
 * lineInitializeEx, then builds one Line for each reported device, negotiating its version and
 * reading its caps. Callers open lines with CheckLine, dial with DialNumber, drop calls with
 * HangUp, and mark lines for automatic answering with AutoAnswer. TAPI reports back through
 * LineCallBackHandler, which raises LineReplyEvent for completed requests and AppNewCall for calls
 * handed to a line, and passes call-state changes to HandleCallState. HandleCallState raises a
 * general CallStateEvent plus a narrower event for the states it names. ShutDown resets the shared
 * handle, device count, line list and auto-answer list, so Initialise must run before the other
 * calls and again after ShutDown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// The Tapi class wraps a TAPI 2.x line application: it initialises TAPI, keeps the lines
	/// in a LineCollection, places, answers and drops calls, and turns the messages of its
	/// LineCallBack into events.
	/// </summary>
	public class Tapi
	{
		#region enums
		/// <summary>
		/// Results of the lineXxx calls. LINEERR_OK is 0 and every named error is at or above
		/// 0x80000000, so each error is negative when read as a signed int; HangUp relies on this
		/// to tell an error from a positive request ID.
		/// </summary>
		public enum LineErrReturn : uint
		{
			LINEERR_OK						= 0,
			LINEERR_BADDEVICEID				= 0x80000002,
			LINEERR_CALLUNAVAIL				= 0x80000005,
			LINEERR_INCOMPATIBLEAPIVERSION	= 0x8000000C,
			LINEERR_INVALADDRESS			= 0x80000010,
			LINEERR_INVALADDRESSID			= 0x80000011,
			LINEERR_INVALAPPHANDLE			= 0x80000014,
			LINEERR_INVALCALLHANDLE			= 0x80000018,
			LINEERR_INVALCALLPRIVILEGE		= 0x8000001A,
			LINEERR_INVALCALLSELECT			= 0x8000001B,
			LINEERR_INVALCALLSTATE			= 0x8000001C,
			LINEERR_INVALDEVICECLASS		= 0x80000023,
			LINEERR_INVALLINEHANDLE			= 0x8000002B,
			LINEERR_RESOURCEUNAVAIL			= 0x8000004B,
			LINEERR_STRUCTURETOOSMALL		= 0x8000004D,
			LINEERR_UNINITIALIZED			= 0x80000050
		}

		/// <summary>TAPI messages that the LineCallBack handles</summary>
		public enum LineMessage : uint
		{
			/// <summary>
			/// Values come from the raw dwMessage of the callback; any other message matches no
			/// case in LineCallBackHandler and is ignored.
			/// </summary>
			LINE_CALLSTATE	= 2,
			LINE_REPLY		= 12,
			LINE_APPNEWCALL	= 23
		}

		/// <summary>
		/// Initialise passes this as dwOptions of lineinitializeexparams; with the hidden-window
		/// option TAPI delivers its messages to the callback delegate.
		/// </summary>
		public enum LineInitializeExOptions : uint
		{
			LINEINITIALIZEEXOPTION_USEHIDDENWINDOW	= 1
		}

		/// <summary>
		/// The dwStringFormat of TAPI structures; GetDecoder turns each value into a Decoder.
		/// </summary>
		public enum StringFormat : uint
		{
			STRINGFORMAT_ASCII		= 1,
			STRINGFORMAT_DBCS		= 2,
			STRINGFORMAT_UNICODE	= 3
		}

		[Flags]
		public enum LineCallPrivilege : uint
		{
			LINECALLPRIVILEGE_NONE		= 0x1,
			LINECALLPRIVILEGE_MONITOR	= 0x2,
			LINECALLPRIVILEGE_OWNER		= 0x4
		}

		/// <summary>
		/// Single-bit states. HandleCallState switches on the exact value in dwParam1, so a state
		/// with no case there, such as RINGBACK, raises only CallStateEvent; the flags form lets
		/// state sets such as a call's CallStates be tested with &amp;.
		/// </summary>
		[Flags]
		public enum LineCallState : uint
		{
			LINECALLSTATE_IDLE			= 0x1,
			LINECALLSTATE_OFFERING		= 0x2,
			LINECALLSTATE_ACCEPTED		= 0x4,
			LINECALLSTATE_DIALTONE		= 0x8,
			LINECALLSTATE_DIALING		= 0x10,
			LINECALLSTATE_RINGBACK		= 0x20,
			LINECALLSTATE_CONNECTED		= 0x100,
			LINECALLSTATE_PROCEEDING	= 0x200,
			LINECALLSTATE_DISCONNECTED	= 0x4000
		}

		/// <summary>
		/// For a DISCONNECTED state this mode arrives as the detail value of HandleCallState and
		/// reaches handlers only through CallStateEventArgs.
		/// </summary>
		[Flags]
		public enum LineDisconnectedMode : uint
		{
			LINEDISCONNECTMODE_NORMAL			= 0x1,
			LINEDISCONNECTMODE_UNKNOWN			= 0x2,
			LINEDISCONNECTMODE_REJECT			= 0x4,
			LINEDISCONNECTMODE_PICKUP			= 0x8,
			LINEDISCONNECTMODE_FORWARDED		= 0x10,
			LINEDISCONNECTMODE_BUSY				= 0x20,
			LINEDISCONNECTMODE_NOANSWER			= 0x40,
			LINEDISCONNECTMODE_BADADDRESS		= 0x80,
			LINEDISCONNECTMODE_UNREACHABLE		= 0x100,
			LINEDISCONNECTMODE_CONGESTION		= 0x200,
			LINEDISCONNECTMODE_INCOMPATIBLE		= 0x400,
			LINEDISCONNECTMODE_UNAVAIL			= 0x800,
			LINEDISCONNECTMODE_NODIALTONE		= 0x1000,
			LINEDISCONNECTMODE_NUMBERCHANGED	= 0x2000,
			LINEDISCONNECTMODE_OUTOFORDER		= 0x4000,
			LINEDISCONNECTMODE_TEMPFAILURE		= 0x8000,
			LINEDISCONNECTMODE_QOSUNAVAIL		= 0x10000,
			LINEDISCONNECTMODE_BLOCKED			= 0x20000,
			LINEDISCONNECTMODE_DONOTDISTURB		= 0x40000,
			LINEDISCONNECTMODE_CANCELLED		= 0x80000
		}

		/// <summary>
		/// Used as the type of lineaddresscaps.dwCallInfoStates.
		/// </summary>
		[Flags]
		public enum LineCallInfoState : uint
		{
			LINECALLINFOSTATE_ORIGIN	= 0x100,
			LINECALLINFOSTATE_CALLERID	= 0x8000,
			LINECALLINFOSTATE_CALLEDID	= 0x10000
		}

		[Flags]
		public enum LineAddressMode : uint
		{
			LINEADDRESSMODE_ADDRESSID	= 0x1
		}

		[Flags]
		public enum LineAddressState : uint
		{
		}

		[Flags]
		public enum LineBearerMode : uint
		{
			LINEBEARERMODE_VOICE	= 0x1
		}

		[Flags]
		public enum LineMediaMode : uint
		{
			LINEMEDIAMODE_INTERACTIVEVOICE	= 0x4,
			LINEMEDIAMODE_DATAMODEM			= 0x10
		}

		[Flags]
		public enum LineFeature : uint
		{
			LINEFEATURE_MAKECALL	= 0x8
		}

		[Flags]
		public enum LineToneMode : uint
		{
			LINETONEMODE_BUSY	= 0x4
		}

		[Flags]
		public enum LineDigitMode : uint
		{
			LINEDIGITMODE_DTMF	= 0x2
		}

		[Flags]
		public enum LineDevCapFlags : uint
		{
			LINEDEVCAPFLAGS_CLOSEDROP	= 0x20
		}

		[Flags]
		public enum LineAnswerMode : uint
		{
			LINEANSWERMODE_NONE	= 0x1
		}

		[Flags]
		public enum LineDevState : uint
		{
			LINEDEVSTATE_DISCONNECTED	= 0x8
		}

		[Flags]
		public enum LineCallParamFlags : uint
		{
		}

		[Flags]
		public enum LineCallOrigin : uint
		{
			LINECALLORIGIN_OUTBOUND	= 0x1,
			LINECALLORIGIN_INBOUND	= 0x80
		}

		[Flags]
		public enum LineCallReason : uint
		{
			LINECALLREASON_DIRECT			= 0x1,
			LINECALLREASON_CALLCOMPLETION	= 0x80
		}

		[Flags]
		public enum LineCallPartyID : uint
		{
			LINECALLPARTYID_ADDRESS	= 0x8
		}

		[Flags]
		public enum LineCardOption : uint
		{
		}
		#endregion

		#region structures
		/// <summary>
		/// lineNegotiateAPIVersion fills one of these for each line in Initialise, as that line's
		/// extension ID.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct lineextensionid
		{
			public uint dwExtensionID0;
			public uint dwExtensionID1;
			public uint dwExtensionID2;
			public uint dwExtensionID3;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct lineinitializeexparams
		{
			/// <summary>
			/// hEvent is pointer-sized, so Marshal.SizeOf gives 24 bytes in a 32-bit process and 32
			/// in a 64-bit one (28, padded to 8-byte alignment); Initialise puts that size into
			/// dwTotalSize.
			/// </summary>
			public uint dwTotalSize;
			public uint dwNeededSize;
			public uint dwUsedSize;
			public uint dwOptions;
			public IntPtr hEvent;
			public uint dwCompletionKey;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct linedialparams
		{
			/// <summary>
			/// Embedded by value in linedevcaps, linecallinfo and linecallparams, so its four
			/// fields take 16 bytes inline in each.
			/// </summary>
			public uint dwDialPause;
			public uint dwDialSpeed;
			public uint dwDigitDuration;
			public uint dwWaitForDialtone;
		}

		/// <summary>VARSTRING, with its variable part in buffer</summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct varstring
		{
			/// <summary>
			/// The fixed header is six uints (24 bytes) and buffer adds 512, so Marshal.SizeOf
			/// gives 536. dwStringOffset counts from the start of the structure, so offset 24 is
			/// buffer[0].
			/// </summary>
			public uint dwTotalSize;
			public uint dwNeededSize;
			public uint dwUsedSize;
			public uint dwStringFormat;
			public uint dwStringSize;
			public uint dwStringOffset;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public byte[] buffer;
		}

		/// <summary>LINETRANSLATECAPS</summary>
		[StructLayout(LayoutKind.Sequential)]
		public class linetranslatecaps
		{
			/// <summary>
			/// A class with sequential layout, so P/Invoke passes it by reference. Only the fixed
			/// header is declared; the location and card lists lie at LocationListOffset and
			/// CardListOffset, as arrays of LineLocationEntry and LineCardEntry.
			/// </summary>
			public uint TotalSize;
			public uint NeededSize;
			public uint UsedSize;
			public uint NumLocations;
			public uint LocationListSize;
			public uint LocationListOffset;
			public uint CurrentLocationID;
			public uint NumCards;
			public uint CardListSize;
			public uint CardListOffset;
			public uint CurrentPreferredCardID;
		}

		/// <summary>LINELOCATIONENTRY</summary>
		public struct LineLocationEntry
		{
			/// <summary>
			/// There is no StructLayout attribute, but C# structs are sequential by default, so
			/// each entry reads as 17 four-byte fields, 68 bytes.
			/// </summary>
			public int PermanentLocationID;
			public int LocationNameSize;
			public int LocationNameOffset;
			public int CountryCode;
			public int CityCodeSize;
			public int CityCodeOffset;
			public int PreferredCardID;
			public int LocalAccessCodeSize;
			public int LocalAccessCodeOffset;
			public int LongDistanceAccessCodeSize;
			public int LongDistanceAccessCodeOffset;
			public int TollPrefixListSize;
			public int TollPrefixListOffset;
			public int CountryID;
			public int Options;
			public int CancelCallWaitingSize;
			public int CancelCallWaitingOffset;
		}

		/// <summary>LINECARDENTRY</summary>
		public struct LineCardEntry
		{
			/// <summary>
			/// Sequential by default like LineLocationEntry: 11 four-byte fields, 44 bytes an
			/// entry.
			/// </summary>
			public int PermanentCardID;
			public int CardNameSize;
			public int CardNameOffset;
			public int CardNumberDigits;
			public int SameAreaRuleSize;
			public int SameAreaRuleOffset;
			public int LongDistanceRuleSize;
			public int LongDistanceRuleOffset;
			public int InternationalRuleSize;
			public int InternationalRuleOffset;
			public int Options;
		}

		/// <summary>LINEDEVCAPS (TAPI 2.0)</summary>
		[StructLayout(LayoutKind.Sequential)]
		public class linedevcaps
		{
			/// <summary>
			/// These three size fields lead every structure TAPI fills: dwTotalSize is the space
			/// the caller provides, dwNeededSize the space TAPI wants, and dwUsedSize what it
			/// wrote. When needed exceeds total, the variable part is incomplete and a larger block
			/// is required.
			/// </summary>
			public uint dwTotalSize;
			public uint dwNeededSize;
			public uint dwUsedSize;
			public uint dwProviderInfoSize;
			public uint dwProviderInfoOffset;
			public uint dwSwitchInfoSize;
			public uint dwSwitchInfoOffset;
			public uint dwPermanentLineID;
			public uint dwLineNameSize;
			public uint dwLineNameOffset;
			public uint dwStringFormat;
			public uint dwAddressModes;
			public uint dwNumAddresses;
			public uint dwBearerModes;
			public uint dwMaxRate;
			public uint dwMediaModes;
			public uint dwGenerateToneModes;
			public uint dwGenerateToneMaxNumFreq;
			public uint dwGenerateDigitModes;
			public uint dwMonitorToneMaxNumFreq;
			public uint dwMonitorToneMaxNumEntries;
			public uint dwMonitorDigitModes;
			public uint dwGatherDigitsMinTimeout;
			public uint dwGatherDigitsMaxTimeout;
			public uint dwMedCtlDigitMaxListSize;
			public uint dwMedCtlMediaMaxListSize;
			public uint dwMedCtlToneMaxListSize;
			public uint dwMedCtlCallStateMaxListSize;
			public uint dwDevCapFlags;
			public uint dwMaxNumActiveCalls;
			public uint dwAnswerMode;
			public uint dwRingModes;
			public uint dwLineStates;
			public uint dwUUIAcceptSize;
			public uint dwUUIAnswerSize;
			public uint dwUUIMakeCallSize;
			public uint dwUUIDropSize;
			public uint dwUUISendUserUserInfoSize;
			public uint dwUUICallInfoSize;
			public linedialparams MinDialParams;
			public linedialparams MaxDialParams;
			public linedialparams DefaultDialParams;
			public uint dwNumTerminals;
			public uint dwTerminalCapsSize;
			public uint dwTerminalCapsOffset;
			public uint dwTerminalTextEntrySize;
			public uint dwTerminalTextSize;
			public uint dwTerminalTextOffset;
			public uint dwDevSpecificSize;
			public uint dwDevSpecificOffset;
			public uint dwLineFeatures;
			public uint dwSettableDevStatus;
			public uint dwDeviceClassesSize;
			public uint dwDeviceClassesOffset;
		}

		/// <summary>LINEADDRESSCAPS (TAPI 2.0)</summary>
		[StructLayout(LayoutKind.Sequential)]
		public class lineaddresscaps
		{
			public uint dwTotalSize;
			public uint dwNeededSize;
			public uint dwUsedSize;
			public uint dwLineDeviceID;
			public uint dwAddressSize;
			public uint dwAddressOffset;
			public uint dwDevSpecificSize;
			public uint dwDevSpecificOffset;
			public uint dwAddressSharing;
			public uint dwAddressStates;
			/// <summary>
			/// Typed as enums instead of uint; both are 4 bytes wide, so the layout matches.
			/// </summary>
			public LineCallInfoState dwCallInfoStates;
			public uint dwCallerIDFlags;
			public uint dwCalledIDFlags;
			public uint dwConnectedIDFlags;
			public uint dwRedirectionIDFlags;
			public uint dwRedirectingIDFlags;
			public LineCallState dwCallStates;
			public uint dwDialToneModes;
			public uint dwBusyModes;
			public uint dwSpecialInfo;
			public uint dwDisconnectModes;
			public uint dwMaxNumActiveCalls;
			public uint dwMaxNumOnHoldCalls;
			public uint dwMaxNumOnHoldPendingCalls;
			public uint dwMaxNumConference;
			public uint dwMaxNumTransConf;
			public uint dwAddrCapFlags;
			public uint dwCallFeatures;
			public uint dwRemoveFromConfCaps;
			public uint dwRemoveFromConfState;
			public uint dwTransferModes;
			public uint dwParkModes;
			public uint dwForwardModes;
			public uint dwMaxForwardEntries;
			public uint dwMaxSpecificEntries;
			public uint dwMinFwdNumRings;
			public uint dwMaxFwdNumRings;
			public uint dwMaxCallCompletions;
			public uint dwCallCompletionConds;
			public uint dwCallCompletionModes;
			public uint dwNumCompletionMessages;
			public uint dwCompletionMsgTextEntrySize;
			public uint dwCompletionMsgTextSize;
			public uint dwCompletionMsgTextOffset;
			public uint dwAddressFeatures;
			public uint dwPredictiveAutoTransferStates;
			public uint dwNumCallTreatments;
			public uint dwCallTreatmentListSize;
			public uint dwCallTreatmentListOffset;
			public uint dwDeviceClassesSize;
			public uint dwDeviceClassesOffset;
			public uint dwMaxCallDataSize;
			public uint dwCallFeatures2;
			public uint dwMaxNoAnswerTimeout;
			public uint dwConnectedModes;
			public uint dwOfferingModes;
			public uint dwAvailableMediaModes;
		}

		/// <summary>LINECALLINFO (TAPI 2.0)</summary>
		[StructLayout(LayoutKind.Sequential)]
		public class linecallinfo
		{
			public uint dwTotalSize;
			public uint dwNeededSize;
			public uint dwUsedSize;
			/// <summary>
			/// hLine is pointer-sized: later fields start at byte 16 in a 32-bit process and at
			/// byte 24 in a 64-bit one, where hLine is aligned to 16 and takes 8 bytes.
			/// </summary>
			public IntPtr hLine;
			public uint dwLineDeviceID;
			public uint dwAddressID;
			public uint dwBearerMode;
			public uint dwRate;
			public uint dwMediaMode;
			public uint dwAppSpecific;
			public uint dwCallID;
			public uint dwRelatedCallID;
			public uint dwCallParamFlags;
			public uint dwCallStates;
			public uint dwMonitorDigitModes;
			public uint dwMonitorMediaModes;
			public linedialparams DialParams;
			public uint dwOrigin;
			public uint dwReason;
			public uint dwCompletionID;
			public uint dwNumOwners;
			public uint dwNumMonitors;
			public uint dwCountryCode;
			public uint dwTrunk;
			public uint dwCallerIDFlags;
			public uint dwCallerIDSize;
			public uint dwCallerIDOffset;
			public uint dwCallerIDNameSize;
			public uint dwCallerIDNameOffset;
			public uint dwCalledIDFlags;
			public uint dwCalledIDSize;
			public uint dwCalledIDOffset;
			public uint dwCalledIDNameSize;
			public uint dwCalledIDNameOffset;
			public uint dwConnectedIDFlags;
			public uint dwConnectedIDSize;
			public uint dwConnectedIDOffset;
			public uint dwConnectedIDNameSize;
			public uint dwConnectedIDNameOffset;
			public uint dwRedirectionIDFlags;
			public uint dwRedirectionIDSize;
			public uint dwRedirectionIDOffset;
			public uint dwRedirectionIDNameSize;
			public uint dwRedirectionIDNameOffset;
			public uint dwRedirectingIDFlags;
			public uint dwRedirectingIDSize;
			public uint dwRedirectingIDOffset;
			public uint dwRedirectingIDNameSize;
			public uint dwRedirectingIDNameOffset;
			public uint dwAppNameSize;
			public uint dwAppNameOffset;
			public uint dwDisplayableAddressSize;
			public uint dwDisplayableAddressOffset;
			public uint dwCalledPartySize;
			public uint dwCalledPartyOffset;
			public uint dwCommentSize;
			public uint dwCommentOffset;
			public uint dwDisplaySize;
			public uint dwDisplayOffset;
			public uint dwUserUserInfoSize;
			public uint dwUserUserInfoOffset;
			public uint dwHighLevelCompSize;
			public uint dwHighLevelCompOffset;
			public uint dwLowLevelCompSize;
			public uint dwLowLevelCompOffset;
			public uint dwChargingInfoSize;
			public uint dwChargingInfoOffset;
			public uint dwTerminalModesSize;
			public uint dwTerminalModesOffset;
			public uint dwDevSpecificSize;
			public uint dwDevSpecificOffset;
			public uint dwCallTreatment;
			public uint dwCallDataSize;
			public uint dwCallDataOffset;
			public uint dwSendingFlowspecSize;
			public uint dwSendingFlowspecOffset;
			public uint dwReceivingFlowspecSize;
			public uint dwReceivingFlowspecOffset;
		}

		/// <summary>LINECALLPARAMS (TAPI 2.0)</summary>
		[StructLayout(LayoutKind.Sequential)]
		public class linecallparams
		{
			/// <summary>
			/// The caller fills this structure, so it carries only dwTotalSize and not the needed
			/// and used sizes of the structures TAPI fills.
			/// </summary>
			public uint dwTotalSize;
			public uint dwBearerMode;
			public uint dwMinRate;
			public uint dwMaxRate;
			public uint dwMediaMode;
			public uint dwCallParamFlags;
			public uint dwAddressMode;
			public uint dwAddressID;
			public linedialparams DialParams;
			public uint dwOrigAddressSize;
			public uint dwOrigAddressOffset;
			public uint dwDisplayableAddressSize;
			public uint dwDisplayableAddressOffset;
			public uint dwCalledPartySize;
			public uint dwCalledPartyOffset;
			public uint dwCommentSize;
			public uint dwCommentOffset;
			public uint dwUserUserInfoSize;
			public uint dwUserUserInfoOffset;
			public uint dwHighLevelCompSize;
			public uint dwHighLevelCompOffset;
			public uint dwLowLevelCompSize;
			public uint dwLowLevelCompOffset;
			public uint dwDevSpecificSize;
			public uint dwDevSpecificOffset;
			public uint dwPredictiveAutoTransferStates;
			public uint dwTargetAddressSize;
			public uint dwTargetAddressOffset;
			public uint dwSendingFlowspecSize;
			public uint dwSendingFlowspecOffset;
			public uint dwReceivingFlowspecSize;
			public uint dwReceivingFlowspecOffset;
			public uint dwDeviceClassSize;
			public uint dwDeviceClassOffset;
			public uint dwDeviceConfigSize;
			public uint dwDeviceConfigOffset;
			public uint dwCallDataSize;
			public uint dwCallDataOffset;
			public uint dwNoAnswerTimeout;
			public uint dwCallingPartyIDSize;
			public uint dwCallingPartyIDOffset;
		}
		#endregion

		#region delegates and events
		/// <summary>
		/// The signature TAPI calls. dwDevice is a line or call handle depending on the message,
		/// and the three params carry message-specific values as pointer-sized integers.
		/// </summary>
		public delegate void LineCallBack(uint dwDevice, uint dwMessage, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2, IntPtr dwParam3);
		/// <summary>
		/// Only Offering carries the call handle; the other narrow events give just the device ID
		/// read from the call's information.
		/// </summary>
		public delegate void OfferingEventHandler(object sender, IntPtr hCall, int deviceID);
		public delegate void IdleEventHandler(object sender, int deviceID);
		public delegate void AcceptedEventHandler(object sender, int deviceID);
		public delegate void ConnectEventHandler(object sender, int deviceID);
		public delegate void DisconnectEventHandler(object sender, int deviceID);
		public delegate void DiallingEventHandler(object sender, int deviceID);
		public delegate void CallStateEventHandler(object sender, CallStateEventArgs e);
		public delegate void LineReplyEventHandler(object sender, LineReplyEventArgs e);
		public delegate void AppNewCallEventHandler(object sender, AppNewCallEventArgs e);

		public event OfferingEventHandler Offering;
		public event IdleEventHandler Idle;
		public event AcceptedEventHandler Accepted;
		public event ConnectEventHandler Connected;
		public event DisconnectEventHandler Disconnected;
		public event DiallingEventHandler Dialling;
		public event CallStateEventHandler CallStateEvent;
		public event LineReplyEventHandler LineReplyEvent;
		public event AppNewCallEventHandler AppNewCall;
		#endregion

		#region private member variables
		/// <summary>
		/// Set by lineInitializeEx in Initialise and zeroed by ShutDown.
		/// </summary>
		private IntPtr m_hTapi = IntPtr.Zero;
		/// <summary>
		/// Device count from lineInitializeEx; the lines built from it have device IDs 0 to count
		/// minus 1.
		/// </summary>
		private uint m_NumberOfdevices = 0;
		private LineCollection m_objLines = new LineCollection();
		/// <summary>
		/// Lines whose offered calls HandleCallState answers; AutoAnswer fills it without
		/// duplicates and ShutDown empties it.
		/// </summary>
		private LineCollection m_objAutoAnswerLines = new LineCollection();
		/// <summary>
		/// The same delegate instance goes to lineInitializeEx. Holding it in a field keeps it
		/// reachable, because the garbage collector cannot see the native copy of the function
		/// pointer that TAPI keeps.
		/// </summary>
		private LineCallBack m_objCallBack;
		#endregion

		public Tapi()
		{
			// Built once, so every Initialise passes the same delegate.
			m_objCallBack = new LineCallBack(LineCallBackHandler);
		}

		#region Public Properties
		public IntPtr hTapi { get { return m_hTapi; } }
		public uint NumberOfdevices { get { return m_NumberOfdevices; } }
		public Line[] Lines { get { return m_objLines.ToArray(); } }
		/// <summary>the callback given to TAPI, kept here while TAPI holds it</summary>
		public LineCallBack CallBack { get { return m_objCallBack; } }
		#endregion

		#region public methods
		/// <summary>
		/// Initialises TAPI and reads the caps of every line device
		/// </summary>
		public LineErrReturn Initialise(string appName, uint apiVersion, IntPtr hInstance, LineInitializeExOptions options)
		{
			lineinitializeexparams initParams = new lineinitializeexparams();
			// TAPI reads dwTotalSize to learn how large the block is, so it must be set before the
			// call.
			initParams.dwTotalSize = (uint)Marshal.SizeOf(initParams);
			initParams.dwOptions = (uint)options;
			// The version goes by ref as a local copy, so a value TAPI writes back does not change
			// apiVersion, which the negotiation below still uses as its upper bound.
			uint version = apiVersion;
			LineErrReturn lne = TapiAPI.lineInitializeEx(out m_hTapi, hInstance, m_objCallBack, appName, out m_NumberOfdevices, ref version, ref initParams);
			// Cleared whatever the result, so a failed initialise leaves no lines from an earlier
			// run.
			m_objLines.Clear();
			for (uint i = 0; lne == LineErrReturn.LINEERR_OK && i < m_NumberOfdevices; i++)
			{
				Line line = new Line(this, i);
				// Negotiates between 0x00010004 and the caller's apiVersion. A line outside that
				// range is still added, marked incompatible, and its negotiated version and
				// extension ID go into its own fields.
				line.m_IsCompatible = TapiAPI.lineNegotiateAPIVersion(m_hTapi, i, 0x00010004, apiVersion,
					out line.m_TapiNegotiatedVer, out line.m_LineExtensionID) == LineErrReturn.LINEERR_OK;
				// Called for every line, compatible or not.
				line.GetDeviceCaps();
				m_objLines.Add(line);
			}
			return lne;
		}

		/// <summary>
		/// Shuts TAPI down and forgets the lines
		/// </summary>
		public LineErrReturn ShutDown()
		{
			// The fields are reset even when lineShutdown fails, so afterwards the object always
			// looks uninitialised.
			LineErrReturn lne = TapiAPI.lineShutdown(m_hTapi);
			m_hTapi = IntPtr.Zero;
			m_NumberOfdevices = 0;
			m_objLines.Clear();
			// Auto-answer choices do not survive a shutdown; AutoAnswer must be called again after
			// the next Initialise.
			m_objAutoAnswerLines.Clear();
			return lne;
		}

		/// <summary>
		/// Opens the line as owner unless it is open
		/// </summary>
		public LineErrReturn CheckLine(Line line)
		{
			// A non-zero hLine counts as open, whatever privilege it was opened with; a null line
			// throws NullReferenceException here.
			if (line.hLine != IntPtr.Zero)
			{
				return LineErrReturn.LINEERR_OK;
			}
			return line.LineOpen(line.DeviceID, LineCallPrivilege.LINECALLPRIVILEGE_OWNER);
		}

		/// <summary>
		/// Returns the line when its provider info contains the filter, else null
		/// </summary>
		public Line GetLineByFilter(Line line, string filter)
		{
			// IndexOf(string) is culture-sensitive and throws on a null filter; an empty filter
			// matches any line whose provider info is not null.
			if (line.ProviderInfo != null && line.ProviderInfo.IndexOf(filter) >= 0)
			{
				return line;
			}
			return null;
		}

		/// <summary>
		/// Opens the line and answers the calls offered on it; true when the line is open
		/// </summary>
		public bool AutoAnswer(Line line)
		{
			// Returns false without recording the line if the line cannot be opened.
			if (CheckLine(line) != LineErrReturn.LINEERR_OK)
			{
				return false;
			}
			// Contains keeps the list free of duplicates when AutoAnswer is called twice for one
			// line.
			if (!m_objAutoAnswerLines.Contains(line))
			{
				m_objAutoAnswerLines.Add(line);
			}
			return true;
		}

		/// <summary>
		/// Places a call; returns the request ID, or the negative LINEERR
		/// </summary>
		public int DialNumber(Line line, string number, out IntPtr hCall)
		{
			// Address ID 0 and null call params leave TAPI's defaults in force. A positive result
			// is a request ID; a later LINE_REPLY carries it in dwParam1 and the outcome in
			// dwParam2, and reaches callers as LineReplyEvent.
			return TapiAPI.lineMakeCall(line.hLine, out hCall, number, 0, IntPtr.Zero);
		}

		/// <summary>
		/// Drops the call; a request ID returned by TAPI counts as success
		/// </summary>
		public LineErrReturn HangUp(IntPtr hCall)
		{
			LineErrReturn lne = TapiAPI.lineDrop(hCall, null, 0);
			// A positive value is a pending request ID and maps to OK. Errors are negative as int
			// and pass through unchanged: 0x80000018 reads as -2147483624 and is returned as
			// LINEERR_INVALCALLHANDLE.
			return (int)lne > 0 ? LineErrReturn.LINEERR_OK : lne;
		}

		public static Decoder GetDecoder(StringFormat format)
		{
			// DBCS uses the system's default encoding. Any other value, 0 included, yields null,
			// so callers must check before decoding.
			switch (format)
			{
				case StringFormat.STRINGFORMAT_ASCII: return Encoding.ASCII.GetDecoder();
				case StringFormat.STRINGFORMAT_DBCS: return Encoding.Default.GetDecoder();
				case StringFormat.STRINGFORMAT_UNICODE: return Encoding.Unicode.GetDecoder();
				default: return null;
			}
		}
		#endregion

		#region private methods
		/// <summary>
		/// Turns the TAPI messages into events
		/// </summary>
		private void LineCallBackHandler(uint dwDevice, uint dwMessage, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2, IntPtr dwParam3)
		{
			switch ((LineMessage)dwMessage)
			{
				case LineMessage.LINE_REPLY:
					if (LineReplyEvent != null)
					{
						// dwParam1 is the request ID and dwParam2 the result. IntPtr has an
						// explicit conversion to long but none to uint, so each value goes through
						// long and is truncated to its low 32 bits, which keeps a value such as
						// 0x80000010 intact in a 64-bit process.
						LineReplyEvent(this, new LineReplyEventArgs((uint)(long)dwParam1, (uint)(long)dwParam2));
					}
					break;
				case LineMessage.LINE_APPNEWCALL:
					// For this message dwDevice is the line handle, so the lines are searched for
					// a match; dwParam2 is the handle of the new call.
					foreach (Line line in Lines)
					{
						if (line.hLine == (IntPtr)dwDevice && AppNewCall != null)
						{
							AppNewCall(this, new AppNewCallEventArgs(line, new Call(this, dwParam2)));
						}
					}
					break;
				case LineMessage.LINE_CALLSTATE:
					// Here dwDevice is the call handle, dwParam1 the new state and dwParam2 its
					// detail, such as the disconnect mode.
					HandleCallState((IntPtr)dwDevice, (LineCallState)(long)dwParam1, (uint)(long)dwParam2);
					break;
			}
		}

		private void HandleCallState(IntPtr hCall, LineCallState state, uint detail)
		{
			// A new Call wraps the handle for each message. GetCallInfo runs first, while the
			// handle is still valid, so the device ID is known even for IDLE, which releases the
			// handle below.
			Call call = new Call(this, hCall);
			call.GetCallInfo();
			int deviceID = (int)call.LineDeviceID;
			if (CallStateEvent != null)
			{
				// CallStateEvent fires for every state, before the narrow event and before any
				// auto-answer.
				CallStateEvent(this, new CallStateEventArgs(hCall, call, state, detail));
			}
			switch (state)
			{
				case LineCallState.LINECALLSTATE_OFFERING:
					// Whether to answer depends on the line the call information names being in
					// m_objAutoAnswerLines; the answer is requested before the Offering handlers
					// run.
					if (m_objAutoAnswerLines.Contains(call.GetLine()))
					{
						TapiAPI.lineAnswer(hCall, null, 0);
					}
					if (Offering != null) Offering(this, hCall, deviceID);
					break;
				case LineCallState.LINECALLSTATE_ACCEPTED:
					if (Accepted != null) Accepted(this, deviceID);
					break;
				case LineCallState.LINECALLSTATE_DIALTONE:
				// Each of these three states raises Dialling separately, so a call that passes
				// through all three raises it three times.
				case LineCallState.LINECALLSTATE_DIALING:
				case LineCallState.LINECALLSTATE_PROCEEDING:
					if (Dialling != null) Dialling(this, deviceID);
					break;
				case LineCallState.LINECALLSTATE_CONNECTED:
					if (Connected != null) Connected(this, deviceID);
					break;
				case LineCallState.LINECALLSTATE_DISCONNECTED:
					if (Disconnected != null) Disconnected(this, deviceID);
					break;
				case LineCallState.LINECALLSTATE_IDLE:
					// The handle is released before the Idle handlers run, so they get only the
					// device ID and must not use the call.
					TapiAPI.lineDeallocateCall(hCall);
					if (Idle != null) Idle(this, deviceID);
					break;
			}
		}
		#endregion
	}
}
