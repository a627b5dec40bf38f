/*
 * Wraps one TAPI call handle and caches the details TAPI reports for it. GetCallInfo asks
 * lineGetCallInfo for the call's info, growing an unmanaged buffer until the reported total covers
 * the needed size, then copies the bytes into a managed array. FillCallInfo records the line
 * handle from that info and looks up the matching Line among the Tapi object's lines to pick a
 * string decoder. It then copies the fixed fields, offset-addressed strings and byte blocks into
 * the properties. AppNewCallEventArgs pairs a Line with a Call for event handlers.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Valmebex.ModemComms
{
	#region public class Call

	/// <summary>
	/// Most properties are plain read-write wrappers, so they hold whatever the last successful
	/// GetCallInfo or any caller assigned.
	/// </summary>
	public class Call
	{
		#region private member variables
		/// <summary>
		/// Supplies the TAPI application handle and the collection of lines that GetLine searches.
		/// </summary>
		private Tapi		m_objTapi						= null;

		private IntPtr			m_hCall							= IntPtr.Zero;
		/// <summary>
		/// Zero until FillCallInfo copies the line handle out of the call info; GetLine matches on
		/// this value.
		/// </summary>
		private IntPtr			m_hLine							= IntPtr.Zero;
		private uint			m_LineDeviceID					= 0;
		private uint			m_AddressID						= 0;
		private uint			m_CallID						= 0;
		private uint			m_RelatedCallID					= 0;
		private Tapi.LineCallParamFlags	m_CallParamFlags				= 0;
		private Tapi.LineCallState		m_CallStates					= Tapi.LineCallState.LINECALLSTATE_DISCONNECTED;
		private Tapi.linedialparams		m_DialParams;
		private Tapi.LineCallOrigin		m_Origin						= 0;
		private Tapi.LineCallReason		m_Reason						= 0;
		/// <summary>
		/// Refreshed only when the reported reason is call completion; otherwise it keeps its
		/// earlier value, initially zero.
		/// </summary>
		private Tapi.LineCallReason		m_CompletionID					= 0;
		private uint			m_NumOwners						= 0;
		private uint			m_NumMonitors					= 0;
		private uint			m_Trunk							= 0;
		private Tapi.LineCallPartyID	m_CallerIDFlags					= 0;
		private string			m_CallerID						= null;
		private string			m_CallerIDName					= null;
		private Tapi.LineCallPartyID	m_CalledIDFlags					= 0;
		private string			m_CalledID						= null;
		private string			m_CalledIDName					= null;
		private Tapi.LineCallPartyID	m_ConnectedIDFlags				= 0;
		private string			m_ConnectedID					= null;
		private string			m_ConnectedIDName				= null;
		private Tapi.LineCallPartyID	m_RedirectionIDFlags			= 0;
		private string			m_RedirectionID					= null;
		private string			m_RedirectionIDName				= null;
		private Tapi.LineCallPartyID	m_RedirectingIDFlags			= 0;
		private string			m_RedirectingID					= null;
		private string			m_RedirectingIDName				= null;
		private string			m_AppName						= null;
		private string			m_DisplayableAddress			= null;
		private string			m_CalledParty					= null;
		private string			m_Comment						= null;
		/// <summary>
		/// Raw byte blocks sliced out of the call-info buffer without decoding, unlike the string
		/// fields above.
		/// </summary>
		private byte[]			m_Display						= null;
		private byte[]			m_UserUserInfo					= null;
		private byte[]			m_DevSpecific					= null;
		#endregion private member variables

		#region constructors

		/// <summary>
		/// Only the Tapi object and call handle are set here; every other value keeps its default
		/// until GetCallInfo succeeds.
		/// </summary>
		public Call(Tapi a_objTapi, IntPtr hCall)
		{
			m_objTapi = a_objTapi;
			m_hCall = hCall;
			m_hLine = IntPtr.Zero;
		}

		#endregion constructors

		#region Public Properties
		public IntPtr	hCall			{ get { return m_hCall; } set { m_hCall = value; } }
		private IntPtr	hTapi			{ get { return m_objTapi.hTapi; } }

		public IntPtr	hLine			{ get { return m_hLine; } }
		public uint		LineDeviceID	{ get { return m_LineDeviceID; } set { m_LineDeviceID = value; } }
		public uint		AddressID		{ get { return m_AddressID; } set { m_AddressID = value; } }
		public uint		CallID			{ get { return m_CallID; } set { m_CallID = value; } }
		public uint		RelatedCallID	{ get { return m_RelatedCallID; } set { m_RelatedCallID = value; } }
		public Tapi.LineCallParamFlags	CallParamFlags	{ get { return m_CallParamFlags; } set {m_CallParamFlags = value; } }
		public Tapi.LineCallState		CallStates		{ get { return m_CallStates; } set { m_CallStates = value; } }
		public Tapi.linedialparams		DialParams		{ get { return m_DialParams; } set { m_DialParams = value; } }
		public Tapi.LineCallOrigin		Origin			{ get { return m_Origin; } set { m_Origin = value;  } }
		public Tapi.LineCallReason		Reason			{ get { return m_Reason; } set { m_Reason = value; } }
		public Tapi.LineCallReason		CompletionID	{ get { return m_CompletionID; } set { m_CompletionID = value; } }
		public uint		NumOwners		{ get { return m_NumOwners; } set { m_NumOwners = value; } }
		public uint		NumMonitors		{ get { return m_NumMonitors; } set { m_NumMonitors = value; } }
		public uint		Trunk			{ get { return m_Trunk; } set { m_Trunk = value; } }
		public Tapi.LineCallPartyID	CallerIDFlags	{ get { return m_CallerIDFlags; } set { m_CallerIDFlags = value; } }
		public string	CallerID		{ get { return m_CallerID; } set { m_CallerID = value; } }
		public string	CallerIDName	{ get { return m_CallerIDName; } set { m_CallerIDName = value; } }
		public Tapi.LineCallPartyID	CalledIDFlags	{ get { return m_CalledIDFlags; } set { m_CalledIDFlags = value; } }
		public string	CalledID		{ get { return m_CalledID; } set { m_CalledID = value; } }
		public string	CalledIDName	{ get { return m_CalledIDName; } set { m_CalledIDName = value; } }
		public Tapi.LineCallPartyID	ConnectedIDFlags	{ get { return m_ConnectedIDFlags; } set { m_ConnectedIDFlags = value; } }
		public string	ConnectedID		{ get { return m_ConnectedID; } set { m_ConnectedID = value; } }
		public string	ConnectedIDName	{ get { return m_ConnectedIDName; } set { m_ConnectedIDName = value; } }
		public Tapi.LineCallPartyID	RedirectionIDFlags	{ get { return m_RedirectionIDFlags; } set { m_RedirectionIDFlags = value; } }
		public string	RedirectionID		{ get { return m_RedirectionID; } set { m_RedirectionID = value; } }
		public string	RedirectionIDName	{ get { return m_RedirectionIDName; } set { m_RedirectionIDName = value; } }
		public Tapi.LineCallPartyID	RedirectingIDFlags	{ get { return m_RedirectingIDFlags; } set { m_RedirectingIDFlags = value; } }
		public string	RedirectingID		{ get { return m_RedirectingID; } set { m_RedirectingID = value; } }
		public string	RedirectingIDName	{ get { return m_RedirectingIDName; } set { m_RedirectingIDName = value; } }
		public string	AppName				{ get { return m_AppName; } set { m_AppName = value; } }
		public string	DisplayableAddress	{ get { return m_DisplayableAddress; } set { m_DisplayableAddress = value; } }
		public string	CalledParty			{ get { return m_CalledParty; } set { m_CalledParty = value; } }
		public string	Comment				{ get { return m_Comment; } set { m_Comment = value; } }
		public byte[]	Display				{ get { return m_Display; } set { m_Display = value; } }
		public byte[]	UserUserInfo		{ get { return m_UserUserInfo; } set { m_UserUserInfo = value; } }
		public byte[]	DevSpecific			{ get { return m_DevSpecific; } set { m_DevSpecific = value; } }
		#endregion
		#region public methods
		/// <summary>
		/// Returns the TAPI result code. When that code is LINEERR_OK the info is copied into the
		/// properties, but a failure inside FillCallInfo does not change the returned code.
		/// </summary>
		public Tapi.LineErrReturn GetCallInfo()
		{
			Tapi.linecallinfo		CallInfo = new Tapi.linecallinfo();
			int multiplier = 1;

			int buffersize = Marshal.SizeOf( CallInfo );

            // Win 95 issue - need to get buffer size first rather than init to sizeof structure
			int oldneededsize = buffersize;
			// Both sizes start at the structure size, so the first pass sends a buffer of exactly
			// that size and lets TAPI report how much it really needs.
			int neededsize = buffersize;
			bool looping = true;
			IntPtr ipBuffer;
			byte[] arrBuffer = null;
			Tapi.LineErrReturn lResult = Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL;
			while (looping)
			{
				// neededsize is the minimum we need, but increase it by the multiplier to make it more likely
				// that we can read the info the second time through
				if (neededsize - oldneededsize > 0)
					multiplier = neededsize - buffersize + 1;
				else
					multiplier = 1;

				// On every pass after the first this equals neededsize: for a structure size of
				// 200 and a reported need of 540, multiplier is 341 and dwTotalSize is 341 + 200 -
				// 1 = 540, the same as the allocation below.
				CallInfo.dwTotalSize = (uint)(multiplier + buffersize - 1);
				ipBuffer = Marshal.AllocHGlobal( neededsize );
				Marshal.StructureToPtr( CallInfo, ipBuffer, true );
				// The call handle is passed as held; it must still be a live TAPI call for this to
				// return LINEERR_OK.
				lResult = TapiAPI.lineGetCallInfo( hCall, ipBuffer );
				Marshal.PtrToStructure( ipBuffer, CallInfo );
				oldneededsize = (int)CallInfo.dwTotalSize;
				neededsize = (int)CallInfo.dwNeededSize;
				// loop if the API returned ok (but possibly we didn't get enough buffer space), 
				// or if the API said we didnt have enough buffer space
				looping = ( lResult == Tapi.LineErrReturn.LINEERR_OK	&& neededsize > oldneededsize ) || (lResult == Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);
				// The loop stops on success with enough room, or on any error other than
				// STRUCTURETOOSMALL. The last buffer is copied in both cases, though only the
				// success path uses it.
				if (!looping)
				{
					arrBuffer = new byte[oldneededsize];
					Marshal.Copy( ipBuffer, arrBuffer, 0, oldneededsize );
				}
				// Each pass frees its own unmanaged buffer, so the managed copy is the only data
				// that outlives the loop.
				Marshal.FreeHGlobal( ipBuffer );
			}

			// Only the byte array copied on the final pass is decoded, and the offsets in CallInfo
			// refer to positions within it.
			if( lResult == Tapi.LineErrReturn.LINEERR_OK )
			{
				// move the CallInfo across to the local fields
				FillCallInfo( CallInfo, arrBuffer );
			}

			return ( lResult );
		}


		/// <summary>
		/// Linear search over the Tapi object's lines by handle. Returns null when none matches,
		/// which includes the time before m_hLine is set unless some line has a zero handle.
		/// </summary>
		public Line GetLine()
		{
		 foreach(Line objLine in m_objTapi.Lines)
		 {
		  if(objLine.hLine == hLine)
		  {
		   return objLine;
		  }
		 }
		 return null;
		}

        #region ToString()

        /// <summary>
        /// Builds a text dump with one field per line; a null string shows as an empty value after
        /// its label.
        /// </summary>
        public string GetCallInfoString()
        {
            StringBuilder sb = new StringBuilder(600);

            sb.Append("Device ID: " + LineDeviceID + Environment.NewLine);
            sb.Append("Address ID: " + this.AddressID + Environment.NewLine); ;
            sb.Append("CALL ID: " + this.CallID + Environment.NewLine);
            sb.Append("Trunk: " + Trunk + Environment.NewLine);
            sb.Append("Caller ID: " + CallerID + Environment.NewLine);
            sb.Append("Caller ID Name: " + CallerIDName + Environment.NewLine);
            sb.Append("Called ID: " + CalledID + Environment.NewLine);
            sb.Append("Called ID Name: " + CalledIDName + Environment.NewLine);
            sb.Append("Called ID: " + CalledID + Environment.NewLine);
            sb.Append("Called ID Name: " + CalledIDName + Environment.NewLine);
            sb.Append("Connected ID: " + ConnectedID + Environment.NewLine);
            sb.Append("Connected ID Name: " + ConnectedIDName + Environment.NewLine);
            sb.Append("Redirection ID: " + RedirectionID + Environment.NewLine);
            sb.Append("Redirection ID Name: " + RedirectionIDName + Environment.NewLine);
            sb.Append("Redirecting ID: " + RedirectingID + Environment.NewLine);
            sb.Append("Redirecting ID Name: " + RedirectingIDName + Environment.NewLine);
            sb.Append("App Name: " + AppName + Environment.NewLine);
            sb.Append("Called Party: " + CalledParty + Environment.NewLine);
            sb.Append("Displayable Address: " + DisplayableAddress + Environment.NewLine);
            sb.Append("Comment: " + Comment + Environment.NewLine);
            // Only the block's length is printed, and this line is left out when no block was
            // read.
            if (DevSpecific != null)
                sb.Append("Length of Dev Specific: " + DevSpecific.Length + Environment.NewLine);
            return sb.ToString();
        }

        #endregion
		#endregion public methods


		#region private displays

		/// <summary>
		/// Returns false if anything throws, such as when no matching Line is found. Fields are
		/// written one at a time, so any assigned before the exception keep their new values.
		/// </summary>
		private bool FillCallInfo(Tapi.linecallinfo callinfo, byte[] buffer)
		{
			try
			{
				// Must come first because GetLine searches by this handle to find the line whose
				// string format drives decoding.
				m_hLine = callinfo.hLine;

				Line l = GetLine();

				// Every string below is decoded with this decoder; a null line makes this throw
				// and ends the fill early.
				Decoder d = Tapi.GetDecoder( l.StringFormat );

				LineDeviceID				= callinfo.dwLineDeviceID;
				AddressID					= callinfo.dwAddressID;
				CallID						= callinfo.dwCallID;
				RelatedCallID				= callinfo.dwRelatedCallID;
				// Raw DWORD values are cast straight to the enum types, so values with no named
				// member are kept as plain numbers.
				CallParamFlags				= (Tapi.LineCallParamFlags)callinfo.dwCallParamFlags;
				CallStates					= (Tapi.LineCallState)callinfo.dwCallStates;
				DialParams					= callinfo.DialParams;
				Origin						= (Tapi.LineCallOrigin)callinfo.dwOrigin;
				Reason						= (Tapi.LineCallReason)callinfo.dwReason;
				if (Reason == Tapi.LineCallReason.LINECALLREASON_CALLCOMPLETION)
				{
					CompletionID			= (Tapi.LineCallReason)callinfo.dwCompletionID;
				}
				NumOwners					= callinfo.dwNumOwners;
				NumMonitors					= callinfo.dwNumMonitors;
				Trunk						= callinfo.dwTrunk;
				CallerIDFlags				= (Tapi.LineCallPartyID)callinfo.dwCallerIDFlags;
				// Each string is read from the copied buffer at the offset and size the structure
				// reports for it.
				CallerID					= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCallerIDOffset,		(int)callinfo.dwCallerIDSize,		d );
				CallerIDName				= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCallerIDNameOffset, (int)callinfo.dwCallerIDNameSize,	d );
				CalledIDFlags				= (Tapi.LineCallPartyID)callinfo.dwCalledIDFlags;
				CalledID					= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCalledIDOffset, 	(int)callinfo.dwCalledIDSize,		d );
				CalledIDName				= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCalledIDNameOffset,	(int)callinfo.dwCalledIDNameSize,	d );
				ConnectedIDFlags			= (Tapi.LineCallPartyID)callinfo.dwConnectedIDFlags;
				ConnectedID					= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwConnectedIDOffset,		(int)callinfo.dwConnectedIDSize,	d );
				ConnectedIDName				= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwConnectedIDNameOffset,	(int)callinfo.dwConnectedIDNameSize,d );
				RedirectionIDFlags			= (Tapi.LineCallPartyID)callinfo.dwRedirectionIDFlags;
				RedirectionID				= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwRedirectionIDOffset,		(int)callinfo.dwRedirectionIDSize,		d );
				RedirectionIDName			= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwRedirectionIDNameOffset,(int)callinfo.dwRedirectionIDNameSize,	d );
				RedirectingIDFlags			= (Tapi.LineCallPartyID)callinfo.dwRedirectingIDFlags;
				RedirectingID				= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwRedirectingIDOffset,	(int)callinfo.dwRedirectingIDSize,		d );
				RedirectingIDName			= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwRedirectingIDNameOffset,(int)callinfo.dwRedirectingIDNameSize,	d );
				AppName						= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwAppNameOffset,			(int)callinfo.dwAppNameSize,		d );
				DisplayableAddress			= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwDisplayableAddressOffset,(int)callinfo.dwDisplayableAddressSize,d );
				CalledParty					= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCalledPartyOffset,		(int)callinfo.dwCalledPartySize,	d );
				Comment						= APIUtils.StringFromByteArray( buffer, (int)callinfo.dwCommentOffset,			(int)callinfo.dwCommentSize,		d );

				// These three are copied as raw bytes from the reported offsets and sizes.
				Display						= APIUtils.subarray( buffer, (int)callinfo.dwDisplayOffset,			(int)callinfo.dwDisplaySize );
				UserUserInfo				= APIUtils.subarray( buffer, (int)callinfo.dwUserUserInfoOffset,	(int)callinfo.dwUserUserInfoSize );
				DevSpecific					= APIUtils.subarray( buffer, (int)callinfo.dwDevSpecificOffset,		(int)callinfo.dwDevSpecificSize );
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
	}

	/// <summary>
	/// Payload for a new-call notification; both fields are readonly, so the line and call stay
	/// fixed once constructed.
	/// </summary>
	public class AppNewCallEventArgs :System.EventArgs
	{
		#region public variables
		public readonly Line line;
		public readonly Call call;
		
		#endregion
		#region public constructors
		public AppNewCallEventArgs(Valmebex.ModemComms.Line Line, Valmebex.ModemComms.Call Call)
		{
			line = Line;
			call = Call;
		}
		#endregion
	}
#endregion
}
