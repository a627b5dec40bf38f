/*
 * Queries TAPI for one address on a line and keeps the address string, call-info states and call
 * states it reports. GetAddrCaps grows an unmanaged buffer until the reported total covers the
 * needed size. It copies the final bytes into a managed array for FillAddressCaps, which decodes
 * the address text with the owning line's string format. The line handle, device ID and negotiated
 * version all come from the Line given to the constructor, so that Line must be set up before any
 * query.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Valmebex.ModemComms
{
	public class Address
	{
		private uint				m_AddressID				= 0;
		private Line				m_CLine					= null;
		protected internal uint		m_ExtVersion			= 0;
		private string				m_Address				= null;
		private Tapi.LineCallInfoState		m_CallInfoStates		= 0;
		private Tapi.LineCallState			m_CallStates			= Tapi.LineCallState.LINECALLSTATE_DISCONNECTED;
		/// <summary>
		/// Starts true in the constructor, drops to false when the caps buffer cannot be decoded,
		/// and can also be set by callers.
		/// </summary>
		private bool				m_AddressValid			= false;

		#region constructors

		public Address(Line Line, uint AddressID)
		{
			m_CLine = Line;
			m_AddressID = AddressID;
			m_ExtVersion = 0;
			m_AddressValid = true;
		}

		public Address( Line Line, uint AddressID, uint ExtVersion)	: this(Line, AddressID)
		{
			m_ExtVersion = ExtVersion;
		}

		#endregion
	
		public uint		LineDeviceID	{ get { return m_CLine.DeviceID; } }
		public uint		AddressID		{ get { return m_AddressID; } }
		public string	AddressString	{ get { return m_Address; } }
		public Tapi.LineCallInfoState CallInfoStates	{ get { return m_CallInfoStates; } }
		public Tapi.LineCallState CallStates			{ get { return m_CallStates; } }
		public bool		AddressValid	{ get { return m_AddressValid;	} set { m_AddressValid = value; } }
		public uint		ExtVersion		{ get { return m_ExtVersion; } }

		/// <summary>
		/// Borrows the TAPI application handle of the owning line instead of holding one.
		/// </summary>
		private IntPtr	hTapi			{ get { return m_CLine.hTapi; } } 

		/// <summary>
		/// Returns the TAPI result code; the cached fields change only when it is LINEERR_OK and
		/// decoding succeeds.
		/// </summary>
		public Tapi.LineErrReturn GetAddrCaps()
		{
			Tapi.lineaddresscaps	AddrCaps = new Tapi.lineaddresscaps();
			int multiplier = 1;

			AddrCaps.dwLineDeviceID = this.LineDeviceID;
			int buffersize = Marshal.SizeOf( AddrCaps );

            // Win 95 did not return the required buffer size
			// so we guess & loop around at least once to get the required buffer size
			int oldneededsize = buffersize;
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

				// After the first pass this makes dwTotalSize equal the size the API asked for:
				// with a struct size of 100 and a reported need of 260, multiplier is 161 and
				// dwTotalSize is 161 + 100 - 1 = 260, matching the allocation below.
				AddrCaps.dwTotalSize = (uint)(multiplier + buffersize - 1);
				AddrCaps.dwLineDeviceID = this.LineDeviceID;
				ipBuffer = Marshal.AllocHGlobal( neededsize );
				Marshal.StructureToPtr( AddrCaps, ipBuffer, true );
				lResult = TapiAPI.lineGetAddressCaps( this.hTapi, this.LineDeviceID, this.AddressID, m_CLine.TapiNegotiatedVer, this.m_ExtVersion, ipBuffer );
				Marshal.PtrToStructure( ipBuffer, AddrCaps );
				// Read back after the call so the next pass compares the size actually filled
				// against the size needed.
				oldneededsize = (int)AddrCaps.dwTotalSize;
				neededsize = (int)AddrCaps.dwNeededSize;
				// loop if the API returned ok (but possibly we didn't get enough buffer space), 
				// or if the API said we didnt have enough buffer space
				looping = ( lResult == Tapi.LineErrReturn.LINEERR_OK	&& neededsize > oldneededsize ) || (lResult == Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);
				if (!looping)
				{
					// Copies exactly the reported total size, so the offsets in the structure
					// index into this array.
					arrBuffer = new byte[oldneededsize];
					Marshal.Copy( ipBuffer, arrBuffer, 0, oldneededsize );
				}
				Marshal.FreeHGlobal( ipBuffer );
			}

			if( lResult == Tapi.LineErrReturn.LINEERR_OK )
			{
				// A decoding exception leaves the result as LINEERR_OK but marks the address
				// invalid.
				if( false == FillAddressCaps( AddrCaps, arrBuffer ) )
				{
					m_AddressValid = false;
				}
			}
			return ( lResult );
		}

		public string GetAddressInfoString() 
		{ 
			StringBuilder sb = new StringBuilder(600);
			sb.Append( "Device ID: " + m_CLine.DeviceID + Environment.NewLine );
			sb.Append( "Address ID: " + this.AddressID + Environment.NewLine );
			sb.Append( "Address: " + this.AddressString + Environment.NewLine );
			sb.Append( "Call Info States: " + CallInfoStates + Environment.NewLine );
			sb.Append( "Call States: " + CallStates + Environment.NewLine );

			return sb.ToString();
		}
		#region private Fills

		private bool FillAddressCaps( Tapi.lineaddresscaps addrcaps, byte[] buffer )
		{
			try
			{
				Decoder d = Tapi.GetDecoder( m_CLine.StringFormat );
				m_Address		= APIUtils.StringFromByteArray( buffer, (int)addrcaps.dwAddressOffset,			(int)addrcaps.dwAddressSize,		d );
				m_CallInfoStates= addrcaps.dwCallInfoStates;
				m_CallStates	= addrcaps.dwCallStates;
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion
	}
}
