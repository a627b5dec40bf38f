/*
 * Represents one TAPI line device and fills in its capabilities from native calls; the file also
 * holds a list type for lines and the payload of a call-state event. A Line is built from a device
 * ID and its owning Tapi object, and native calls reuse that object's application handle and
 * callback. The negotiated versions and the compatibility flag are not set by Line itself, apart
 * from ExtVersion starting at zero. GetDeviceCaps must run before FillAddressCaps because it sizes
 * the Addresses array. LineOpen stores the handle that LineClose later releases.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Security.Permissions;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// The Line class wraps up the TAPI LINE struct and contains all the methods that can be
	/// used on the line other than events. Instances are obtained from a LineCollection class.
	/// </summary>
	public class Line
	{
		/// <summary>
		/// Not assigned within Line, yet GetDeviceCaps, ConfigureLocation and LineOpen pass it to
		/// TAPI as the API version.
		/// </summary>
		protected internal uint m_TapiNegotiatedVer;
		protected internal Tapi.lineextensionid m_LineExtensionID;
		/// <summary>
		/// LineOpen refuses to run while this is false.
		/// </summary>
		protected internal bool m_IsCompatible;
		private Tapi m_objTapi;
		private string m_ProviderInfo;
		private string m_SwitchInfo;
		private uint m_PermanentLineID;
		private string m_LineName;
		private Tapi.StringFormat m_StringFormat;
		private Tapi.LineAddressMode m_AddressModes;
		private uint m_NumAddresses;
		private Tapi.LineBearerMode m_BearerModes;
		private uint m_MaxRate;
		private Tapi.LineMediaMode m_MediaModes;
		/// <summary>
		/// FillDeviceCaps does not assign this field or the other defaulted capability fields
		/// below, so they keep these starting values after GetDeviceCaps.
		/// </summary>
		private Tapi.LineToneMode m_GenerateToneModes=Tapi.LineToneMode.LINETONEMODE_BUSY;
		private uint m_GenerateToneMaxNumFreq;
		private Tapi.LineDigitMode m_GenerateDigitModes=Tapi.LineDigitMode.LINEDIGITMODE_DTMF;
		private uint m_MonitorToneMaxNumFreq;
		private uint m_MonitorToneMaxNumEntries;
		private Tapi.LineDigitMode m_MonitorDigitModes=Tapi.LineDigitMode.LINEDIGITMODE_DTMF;
		private uint m_GatherDigitsMinTimeout;
		private uint m_GatherDigitsMaxTimeout;
		private uint m_MedCtlDigitMaxListSize;
		private uint m_MedCtlMediaMaxListSize;
		private uint m_MedCtlCallStateMaxListSize;
		private Tapi.LineDevCapFlags m_DevCapFlags=Tapi.LineDevCapFlags.LINEDEVCAPFLAGS_CLOSEDROP;
		private uint m_MaxNumActiveCalls;
		private Tapi.LineAnswerMode m_AnswerMode=Tapi.LineAnswerMode.LINEANSWERMODE_NONE;
		private uint m_RingModes;
		private Tapi.LineDevState m_LineStates=Tapi.LineDevState.LINEDEVSTATE_DISCONNECTED;
		private Tapi.LineFeature m_LineFeatures;
		/// <summary>
		/// Starts true in the constructor and becomes false when GetDeviceCaps gets an OK code but
		/// cannot parse the returned data.
		/// </summary>
		private bool m_LineValid;
		protected internal uint m_ExtVersion;
		private uint m_deviceID;
		private IntPtr m_hLine;
		private Guid m_PermanentLineGuid = Guid.Empty;
		/// <summary>
		/// Null until FillDeviceCaps creates it with NumAddresses slots, which FillAddressCaps then
		/// fills.
		/// </summary>
		private Address[] m_CAddresses;

		
		public Line(Tapi a_objTapi, uint deviceID )
		{
			m_deviceID = deviceID;
			m_objTapi = a_objTapi;
			m_hLine = IntPtr.Zero;
			m_ExtVersion = 0;
			// The handle stays zero until LineOpen, and ExtVersion stays zero until assembly code
			// negotiates one.
			m_LineValid = true;
		}
		/// <summary>
		/// Reads through to the owning Tapi object on each access, so it reflects that object's
		/// current application handle.
		/// </summary>
		public IntPtr hTapi
		{
			get 
			{
				return m_objTapi.hTapi;
			}
		}
		public IntPtr hLine
		{
			get 
			{
				return m_hLine;
			}
			set 
			{
				m_hLine = value;
			}
		}
		public uint DeviceID
		{
			get 
			{
				return m_deviceID;
			}
		}
        
		public uint TapiNegotiatedVer
		{
			get 
			{
				return m_TapiNegotiatedVer;
			}
		}
		public Tapi.lineextensionid LineExtensionID
		{
			get 
			{
				return m_LineExtensionID;
			}
		}
		public uint ExtVersion
		{
			get 
			{
				return m_ExtVersion;
			}
		}
		public bool IsCompatible
		{
			get 
			{
				return m_IsCompatible;
			}
		}
		public string ProviderInfo
		{
			get 
			{
				return m_ProviderInfo;
			}
		}
		public string SwitchInfo
		{
			get 
			{
				return m_SwitchInfo;
			}
		}
		public uint PermanentLineID
		{
			get 
			{
				return m_PermanentLineID;
			}
		}
		public string LineName
		{
			get 
			{
				return m_LineName;
			}
		}
		public Tapi.StringFormat StringFormat
		{
			get 
			{
				return m_StringFormat;
			}
		}
		public Tapi.LineAddressMode AddressModes
		{
			get 
			{
				return m_AddressModes;
			}
		}
		public uint NumAddresses
		{
			get 
			{
				return m_NumAddresses;
			}
		}
		public Tapi.LineBearerMode BearerModes
		{
			get 
			{
				return m_BearerModes;
			}
		}
		public uint MaxRate
		{
			get 
			{
				return m_MaxRate;
			}
		}
		public Tapi.LineMediaMode MediaModes
		{
			get 
			{
				return m_MediaModes;
			}
		}
		public Tapi.LineToneMode GenerateToneModes
		{
			get 
			{
				return m_GenerateToneModes;
			}
		}
		public uint GenerateToneMaxNumFreq
		{
			get 
			{
				return m_GenerateToneMaxNumFreq;
			}
		}
		public Tapi.LineDigitMode GenerateDigitModes
		{
			get 
			{
				return m_GenerateDigitModes;
			}
		}
		public uint MonitorToneMaxNumFreq
		{
			get 
			{
				return m_MonitorToneMaxNumFreq;
			}
		}
		public uint MonitorToneMaxNumEntries
		{
			get 
			{
				return m_MonitorToneMaxNumEntries;
			}
		}
		public Tapi.LineDigitMode MonitorDigitModes
		{
			get 
			{
				return m_MonitorDigitModes;
			}
		}
		public uint GatherDigitsMinTimeout
		{
			get 
			{
				return m_GatherDigitsMinTimeout;
			}
		}
		public uint GatherDigitsMaxTimeout
		{
			get 
			{
				return m_GatherDigitsMaxTimeout;
			}
		}
		public uint MedCtlDigitMaxListSize
		{
			get 
			{
				return m_MedCtlDigitMaxListSize;
			}
		}
		public uint MedCtlMediaMaxListSize
		{
			get 
			{
				return m_MedCtlMediaMaxListSize;
			}
		}
		public uint MedCtlCallStateMaxListSize
		{
			get 
			{
				return m_MedCtlCallStateMaxListSize;
			}
		}
		public Tapi.LineDevCapFlags DevCapFlags
		{
			get 
			{
				return m_DevCapFlags;
			}
		}
		public uint MaxNumActiveCalls
		{
			get 
			{
				return m_MaxNumActiveCalls;
			}
		}
		public Tapi.LineAnswerMode AnswerMode
		{
			get 
			{
				return m_AnswerMode;
			}
		}
		public uint RingModes
		{
			get 
			{
				return m_RingModes;
			}
		}
		public Tapi.LineDevState LineStates
		{
			get 
			{
				return m_LineStates;
			}
		}
		public Tapi.LineFeature LineFeatures
		{
			get 
			{
				return m_LineFeatures;
			}
		}
		public Guid PermanentLineGuid
		{
			get 
			{
				return m_PermanentLineGuid;
			}
		}
		public Address[] Addresses
		{
			get 
			{
				return m_CAddresses;
			}
		}
		public bool LineValid
		{
			get 
			{
				return m_LineValid;
			}
			set 
			{
				m_LineValid = value;
			}
		}
		public override string ToString()
		{
			return LineName;
		}

		/// <summary>
		/// Grows an unmanaged buffer until TAPI reports that all variable-length data fits, then
		/// copies the buffer into a managed array and parses it. Each pass writes the offered size
		/// into dwTotalSize, calls lineGetDevCaps and reads dwNeededSize back. Example with a base
		/// size of 200 and a needed size of 500: pass one offers 200 and gets 500 back, so
		/// totalsize becomes 500 and the loop repeats. Pass two offers and allocates 500, reads a
		/// used size of 500 and stops.
		/// </summary>
		public Tapi.LineErrReturn GetDeviceCaps()
		{
			Tapi.linedevcaps devcaps = new Tapi.linedevcaps();
			int rlength = 1;
			int basesize = Marshal.SizeOf(devcaps);
			int usedsize = basesize;
			int totalsize = basesize;
			bool buffersExhausted = true;
			IntPtr lpBuffer;
			byte[] buffer = null;
			Tapi.LineErrReturn psl=Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL;

			while(buffersExhausted == true)
			{
				// rlength counts the extra bytes beyond the fixed struct plus one, so the size
				// written below equals totalsize; with no extra room it falls back to the base
				// size.
				if((totalsize - usedsize) > 0)
				{
					rlength = ( (totalsize - basesize) +  1);
				}
				else
				{
					rlength = 1;
				}
				devcaps.dwTotalSize = (uint)(rlength+basesize-1);
				lpBuffer = Marshal.AllocHGlobal(totalsize);
				// The fixed struct goes to the start of the buffer so that TAPI reads dwTotalSize
				// and knows how much space it may fill.
				Marshal.StructureToPtr(devcaps,lpBuffer,true);
				psl=TapiAPI.lineGetDevCaps(hTapi,DeviceID,TapiNegotiatedVer,0,lpBuffer);
				Marshal.PtrToStructure(lpBuffer,devcaps);
				// usedsize takes the size offered on this pass, as read back from the buffer.
				usedsize = (int)devcaps.dwTotalSize;
				// A zero needed size gives no hint, so the buffer grows by one more base size
				// instead.
				if(devcaps.dwNeededSize > 0)
				{
					totalsize = (int)devcaps.dwNeededSize;
				}
				else
				{
					totalsize += basesize;
				}
				// Repeats while TAPI succeeded but needs more than was offered, or while it
				// reports the struct too small; any other error ends the loop at once.
				buffersExhausted = (psl == Tapi.LineErrReturn.LINEERR_OK && totalsize > usedsize) || (psl== Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);
				if(buffersExhausted == false)
				{
					// Only the final pass keeps its bytes, and the string offsets in devcaps index
					// into this copy.
					buffer = new byte[usedsize];
					Marshal.Copy(lpBuffer,buffer,0,usedsize);
				}
				// Freed on every pass, including the last, after its bytes have been copied out.
				Marshal.FreeHGlobal(lpBuffer);
			}
			// Parsing runs only on success, and the TAPI code is returned either way, so a parse
			// failure shows only through LineValid.
			if((psl == Tapi.LineErrReturn.LINEERR_OK) && !FillDeviceCaps(devcaps,buffer))
			{
				LineValid = false;
			}
			return psl;
		}

		/// <summary>
		/// Invokes a TAPI dialog box for the configuration of a line device. 
		/// Parameters:
		/// hLine
		/// [in] Handle of an open line device. 
		/// dwDeviceID
		/// [in] Line device ID to be configured. 
		/// hwndOwner
		/// [in] Window handle of the owner window for the dialog box. 
		/// lpszDeviceClass
		/// [in] Pointer to a NULL-terminated character string that identifies the device class name of the line. Device class names are defined by applications. TAPI also defines device class names such as "tapi/line", "wave/in", and "cd_audio." Service providers can also define new or extend existing device class names. See lineGetDevConfig for more information on device class names. 
		/// Return Value
		/// Returns zero if the operation has been successfully issued; otherwise it returns LINEERR_INVALLINEHANDLE, LINEERR_INVALDEVICECLASSLINEERR_INIFILECORRUPT, or LINEERR_NOMEM. 
		/// </summary>
		/// <param name="owner"></param>
		/// <returns></returns>
		public Tapi.LineErrReturn Configure(IntPtr owner)
		{
			// Needs only the device ID, not an open line handle or the negotiated version.
			return TapiAPI.lineConfigDialog(DeviceID,owner,string.Empty);
		}

		public Tapi.LineErrReturn ConfigureLocation(IntPtr owner)
		{
			// Opens the location dialog with an empty address, using the application handle and
			// the negotiated version.
			return TapiAPI.lineTranslateDialog(this.hTapi,DeviceID,TapiNegotiatedVer,owner,string.Empty);
		}

		/// <summary>
		/// Builds one Address for each ID from zero to NumAddresses minus one, queries its
		/// capabilities and marks it valid only on an OK code. The returned code belongs to the
		/// last address, so earlier failures show only through AddressValid; with zero addresses
		/// the result is LINEERR_OK. GetDeviceCaps must have succeeded first, because Addresses is
		/// created there.
		/// </summary>
		public Tapi.LineErrReturn FillAddressCaps()
		{
			Tapi.LineErrReturn psl=Tapi.LineErrReturn.LINEERR_OK;
			Address lAddress;
			for(int i=0;i<NumAddresses;i++)
			{
				lAddress = new Address(this,(uint)i,this.ExtVersion);
				psl = lAddress.GetAddrCaps();
				if(psl == Tapi.LineErrReturn.LINEERR_OK)
				{
					lAddress.AddressValid = true;
				}
				else
				{
					lAddress.AddressValid = false;
				}
				Addresses[i] = lAddress;
			}
			return psl;
		}

		public string GetLineInfoString()
		{
			StringBuilder resultsb = new StringBuilder(600);
			resultsb.Append("Device ID: "+ this.DeviceID + System.Environment.NewLine );
			resultsb.Append("Line Name: "+ this.LineName+ System.Environment.NewLine);
			resultsb.Append("Provider Info: "+ this.ProviderInfo+ System.Environment.NewLine);
			resultsb.Append("Switch Info: "+ this.SwitchInfo+ System.Environment.NewLine);
			resultsb.Append("Address Modes: "+ this.AddressModes+ System.Environment.NewLine);
			resultsb.Append("Bearer Modes: "+ this.BearerModes+ System.Environment.NewLine);
			resultsb.Append("Media Modes: "+ this.MediaModes+ System.Environment.NewLine);
			resultsb.Append("Is Voice Line: "+ this.IsVoiceLine().ToString() + System.Environment.NewLine);
			resultsb.Append("Number of Addresses: "+ this.NumAddresses.ToString()+ System.Environment.NewLine);
			resultsb.Append("Line Features: "+ this.LineFeatures + System.Environment.NewLine);
			// The extension version is printed in hexadecimal, so for example 65536 appears as
			// 10000.
			resultsb.Append("Extension Version: "+ this.ExtVersion.ToString("X")+ System.Environment.NewLine);
			return resultsb.ToString();
		}

		public bool IsVoiceLine()
		{
			// All three bits are required: the voice bearer mode, the interactive voice media mode
			// and the make-call feature; if any one is missing the result is false.
			if( ((this.BearerModes & Tapi.LineBearerMode.LINEBEARERMODE_VOICE)!=0) &&
				((MediaModes & Tapi.LineMediaMode.LINEMEDIAMODE_INTERACTIVEVOICE)!=0) &&
				((LineFeatures &Tapi.LineFeature.LINEFEATURE_MAKECALL)!=0))
				return true;
			else
				return false;
		}


        public Tapi.LineErrReturn LineClose()
        {
            Tapi.LineErrReturn tapiReturn = Tapi.LineErrReturn.LINEERR_OK;
            // Calling this again after a close is harmless: with a zero handle no TAPI call is
            // made and LINEERR_OK is returned.
            if (m_hLine != IntPtr.Zero)
            {
                tapiReturn = TapiAPI.lineClose(hLine);
                // The handle is cleared even if lineClose fails, so this method does not try to
                // close the same handle a second time.
                m_hLine = IntPtr.Zero;
            }
            return tapiReturn;
        }

		/// <summary>
		/// Opens the specified line device. (TAPI Version 2-0) 
		/// </summary>
		/// <param name="deviceID"></param>
		/// <param name="priv">the privileges desired</param>
		/// <returns></returns>
		public Tapi.LineErrReturn LineOpen(uint deviceID, Tapi.LineCallPrivilege priv)
		{
			// Both checks run before any native call, so a rejected open leaves hLine unchanged.
			if(priv == Tapi.LineCallPrivilege.LINECALLPRIVILEGE_NONE)
			{
				return Tapi.LineErrReturn.LINEERR_INVALCALLPRIVILEGE;
			}
			if(!this.IsCompatible)
			{
				return Tapi.LineErrReturn.LINEERR_INCOMPATIBLEAPIVERSION;
			}
			Tapi.linecallparams lcpr = new Tapi.linecallparams();
			// The deviceID argument, not the DeviceID property, selects the device. The handle is
			// written directly into m_hLine, and the media modes come from the last GetDeviceCaps.
			// Events go to the owning Tapi object's callback.
			Tapi.LineErrReturn psl= TapiAPI.lineOpen(m_objTapi.hTapi,deviceID,out m_hLine,this.m_TapiNegotiatedVer,
				this.m_ExtVersion,m_objTapi.CallBack,priv,this.m_MediaModes,lcpr);
			return psl;
		}

		/// <summary>
		/// Copies the fixed fields and decodes the three strings from their offsets and sizes
		/// within the copied buffer, using the decoder for the reported string format. Any
		/// exception makes it return false, and fields assigned before the exception keep their new
		/// values.
		/// </summary>
		private bool FillDeviceCaps(Tapi.linedevcaps devcaps,byte[] buffer)
		{
			try
			{
				m_StringFormat=(Tapi.StringFormat)devcaps.dwStringFormat;
				Decoder utf = Tapi.GetDecoder(m_StringFormat);

				m_ProviderInfo = APIUtils.StringFromByteArray(buffer,(int)devcaps.dwProviderInfoOffset,(int)devcaps.dwProviderInfoSize,utf);
				m_SwitchInfo = APIUtils.StringFromByteArray(buffer,(int)devcaps.dwSwitchInfoOffset,(int)devcaps.dwSwitchInfoSize,utf);
				m_PermanentLineID=devcaps.dwPermanentLineID;
				m_LineName = APIUtils.StringFromByteArray(buffer,(int)devcaps.dwLineNameOffset,(int)devcaps.dwLineNameSize,utf);
				m_AddressModes=(Tapi.LineAddressMode)devcaps.dwAddressModes;
				m_NumAddresses=devcaps.dwNumAddresses;
				m_CAddresses = new Address[m_NumAddresses];
				m_BearerModes= (Tapi.LineBearerMode)devcaps.dwBearerModes;
				m_MaxRate=devcaps.dwMaxRate;
				m_MediaModes=(Tapi.LineMediaMode)devcaps.dwMediaModes;
				m_LineFeatures=(Tapi.LineFeature)devcaps.dwLineFeatures;
			}
			catch
			{
				return false;
			}
			return true;
		}

	}

	public sealed class LineCollection: IEnumerable
	{
		private ArrayList lines;
		internal LineCollection()
		{
			lines = new ArrayList();
		}
		
		/// <summary>
		/// Presizes the list only; Count starts at zero.
		/// </summary>
		internal LineCollection(int numberLines)
		{
			lines = new ArrayList(numberLines);
		}
		
		public IEnumerator GetEnumerator()
		{
			return lines.GetEnumerator();
		}

		public void Add(Line line)
		{
			lines.Add(line);
		}

		public int Count
		{
			get
			{
				return lines.Count;
			}
		}

		public void Clear()
		{
			lines.Clear();
		}

		public void Remove(Line line)
		{
			lines.Remove(line);
		}

		public bool Contains(Line line)
		{
			return lines.Contains(line);
		}
		
		/// <summary>
		/// Valid indexes run from zero to Count minus one, so an empty collection throws for every
		/// index.
		/// </summary>
		public Line Item(int index)
		{
			if(index < 0 || index > lines.Count-1)
			{
				throw new ArgumentOutOfRangeException("index",index,"Needs to between 0 and count -1");
			}
			return (Line)lines[index];
		}

		public Line[] ToArray()
		{
			return (Line[])lines.ToArray(typeof(Line));
		}
	}


	public class CallStateEventArgs : EventArgs
	{
		public readonly IntPtr hcall;
		public readonly Call call;
		public readonly Tapi.LineCallState CallState;
		public readonly uint CallStateDetail;
		public readonly Tapi.LineDisconnectedMode CallStateInfo;
		
		
		public CallStateEventArgs(IntPtr hCall,Call Call, Tapi.LineCallState callState,uint callStateDetail)
		{
			hcall=hCall;
			call=Call;
			CallState=callState;
			CallStateDetail=callStateDetail;
			// The same detail value is also cast to a disconnect mode without checking CallState,
			// so CallStateInfo means something only for states whose detail is a disconnect mode.
			CallStateInfo=(Tapi.LineDisconnectedMode)callStateDetail;
		}
	}

}
