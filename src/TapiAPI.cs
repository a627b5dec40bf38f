/*
 * Declares the Tapi32.dll line functions that Line and related classes call, as static extern
 * methods that hold no state of their own. Many entry points name their wide-character variant
 * explicitly, and all but two return Tapi.LineErrReturn codes. Functions that return
 * variable-length data take an IntPtr, so the caller allocates and sizes the unmanaged buffer, as
 * Line.GetDeviceCaps does. The callback delegate given at initialization or open is what TAPI uses
 * to report events.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// Summary description for TapiAPI.
	/// </summary>
	public class TapiAPI
	{
		/// <summary>
		/// Every other member is static, so calls need no instance.
		/// </summary>
		public TapiAPI()
		{
		}

		#region TAPI API Methods
		#region DLL Imports

		/// <summary>
		/// Both this function and lineAnswer take the user-user info as a raw byte array, with its
		/// length in dwSize.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineAccept",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineAccept(IntPtr hCall, byte[] UserUserInfo, uint dwSize);

		[DllImport("Tapi32.dll",EntryPoint="lineAnswer",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineAnswer(IntPtr hCall, byte[] UserUserInfo, uint dwSize);

		/// <summary>
		/// Line.LineClose calls this only with a nonzero handle and clears its own copy afterwards.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineClose",CharSet = CharSet.Auto,SetLastError = true,PreserveSig=true)]
		internal static extern Tapi.LineErrReturn lineClose(IntPtr hLine);

		/// <summary>
		/// Invokes a TAPI dialog box for the configuration of a line device. Parameters:
		/// </summary>
		/// <param name="dwDeviceID">[in] Line device ID to be configured. </param>
		/// <param name="hwndOwner">[in] Window handle of the owner window for the dialog box. </param>
		/// <param name="lpszDeviceClass">[in] Pointer to a NULL-terminated character string that identifies the device class name of the line. Device class names are defined by applications. TAPI also defines device class names such as "tapi/line", "wave/in", and "cd_audio." Service providers can also define new or extend existing device class names. See lineGetDevConfig for more information on device class names. </param>
		[DllImport("Tapi32.dll",EntryPoint="lineConfigDialogW",CharSet = CharSet.Auto)]
		internal static extern Tapi.LineErrReturn lineConfigDialog(uint dwDeviceID,IntPtr hwndOwner,string lpszDeviceClass);

		[DllImport("Tapi32.dll",EntryPoint="lineDeallocateCall",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineDeallocateCall(IntPtr hLine);

		/// <summary>
		/// Returns a plain int instead of a LineErrReturn, so values outside that enum, such as
		/// asynchronous request identifiers, pass through unchanged.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineDevSpecific",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern int lineDevSpecific(IntPtr hLine, uint dwAddressID, IntPtr hCall, IntPtr lpParams, uint dwSize);

		[DllImport("Tapi32.dll",EntryPoint="lineDrop",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineDrop(IntPtr hCall, string UserInfo, uint dwSize);

		[DllImport("Tapi32.dll",EntryPoint="lineGetAddressCapsW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetAddressCaps(IntPtr hLineApp, uint dwDeviceID, uint dwAddressID, uint dwAPIVersion, uint dwExtVersion, IntPtr lpAddressCaps);

		[DllImport("Tapi32.dll",EntryPoint="lineGetCallInfoW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetCallInfo(IntPtr hCall, IntPtr lpCallInfo);

		[DllImport("Tapi32.dll",EntryPoint="lineGetCountryW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetCountry(
			int dwCountryID, 
			int dwAPIVersion,
			IntPtr lpLineCountryList
			);

		/// <summary>
		/// The buffer must begin with a linedevcaps struct whose dwTotalSize states how many bytes
		/// TAPI may write; the needed size comes back in the same struct.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineGetDevCapsW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetDevCaps(
			IntPtr hLineApp,
			uint dwDeviceID,
			uint dwAPIVersion,
			uint dwExtVersion,
			IntPtr lpLineDevCaps
			);

		[DllImport("Tapi32.dll",EntryPoint="lineGetDevConfig",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetDevConfig(uint dwDeviceID,ref Tapi.varstring DeviceConfig,string DeviceClass);

		[DllImport("Tapi32.dll",EntryPoint="lineGetID",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineGetID(
			IntPtr hLine, 
			uint dwAddressID, 
			IntPtr hCall, 
			uint dwSelect, 
			ref Tapi.varstring DeviceID, 
			string DeviceClass
			);

		/// <summary>
		/// Uses the ANSI entry point and marshals the friendly name as ANSI, unlike the
		/// wide-character imports around it. The delegate must stay referenced by managed code for
		/// as long as TAPI can call it, because the marshaler does not keep it alive.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineInitialize",CharSet = CharSet.Ansi,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineInitialize(out IntPtr hLineApp, 
			IntPtr hAppHandle, 
			Tapi.LineCallBack lCalllBack, 
			string FriendlyAppName, 
			out uint NumDevices, 
			ref uint APIVersion
			);

		/// <summary>
		/// Like lineInitialize, but also takes an options struct by reference, which TAPI may read
		/// and update.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineInitializeExW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineInitializeEx(
			out IntPtr hLineApp, 
			IntPtr hAppHandle, 
			Tapi.LineCallBack lCalllBack, 
			string FriendlyAppName, 
			out uint NumDevices, 
			ref uint APIVersion, 
			ref Tapi.lineinitializeexparams lineExInitParams
		);

		/// <summary>
		/// Returns an int so that a positive request identifier for the asynchronous call can be
		/// read directly; the call handle arrives through the out parameter.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineMakeCallW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern int lineMakeCall(IntPtr hLine  ,  out IntPtr hCall  ,  string DestAddress  ,  uint CountryCode  , IntPtr lpCallParams );

		/// <summary>
		/// Returns, through out parameters, a version that both sides support within the low and
		/// high bounds, together with the provider's extension ID.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineNegotiateAPIVersion",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineNegotiateAPIVersion(IntPtr hLineApp, uint dwDeviceID, uint dwAPILowVersion, uint dwAPIHighVersion, out uint lpdwAPIVersion, out Tapi.lineextensionid lpExtensionID);

		[DllImport("Tapi32.dll",EntryPoint="lineNegotiateExtVersion",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineNegotiateExtVersion(
			IntPtr hLineApp, 
			uint dwDeviceID, 
			uint dwAPIVersion, 
			uint dwExtLowVersion,
			uint dwExtHighVersion, 
			out uint dwExtVersion
			);

		/// <summary>
		/// The line handle comes back through an out parameter, which Line.LineOpen binds straight
		/// to its handle field. The callback delegate follows the same lifetime rule as in
		/// lineInitialize.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineOpenW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineOpen(
			IntPtr hLineApp, 
			uint dwDeviceID, 
			out IntPtr hLine, 
			uint dwAPIVersion, 
			uint dwExtVersion, 
			Tapi.LineCallBack dwCallbackInstance, 
			Tapi.LineCallPrivilege dwPrivileges, 
			Tapi.LineMediaMode dwMediaModes, 
			Tapi.linecallparams lpCallParams
			);

		/// <summary>
		/// The two flag sets choose which line and address state changes TAPI reports through the
		/// callback.
		/// </summary>
		[DllImport("Tapi32.dll", EntryPoint = "lineSetStatusMessages", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineSetStatusMessages(
			IntPtr hLine, 
			Tapi.LineDevState dwLineStates, 
			Tapi.LineAddressState dwAddressStates
			);

		[DllImport("Tapi32.dll",EntryPoint="lineShutdown",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineShutdown(IntPtr hTapi);

		/// <summary>
		/// Writes its result into the caller's buffer behind lpTranslateOutput, which is sized the
		/// same way as the other variable-length outputs.
		/// </summary>
		[DllImport("Tapi32.dll",EntryPoint="lineTranslateAddressW",CharSet = CharSet.Auto,SetLastError = true)]
		internal static extern Tapi.LineErrReturn lineTranslateAddress(
			IntPtr hLineApp, 
			uint dwDeviceID, 
			uint dwAPIVersion, 
			string AddressIn, 
			uint dwCard, 
			uint dwTranslateOptions, 
			IntPtr lpTranslateOutput
			);

		/// <summary>
		/// Declared public, unlike most imports here, and with a lowercase file name, which Windows
		/// resolves to the same library because file lookup ignores case.
		/// </summary>
		[DllImport("tapi32.dll",EntryPoint="lineTranslateDialogW",CharSet = CharSet.Auto)]
		public static extern Tapi.LineErrReturn lineTranslateDialog(
			IntPtr hLineApp, 
			uint dwDeviceID, 
			uint dwAPIVersion, 
			IntPtr hwndOwner, 
			string lpszAddressIn);

		[DllImport("Tapi32.dll",EntryPoint="lineGetTranslateCapsW",CharSet = CharSet.Auto,SetLastError = true)]
		public static extern Tapi.LineErrReturn lineGetTranslateCaps(
			IntPtr hLineApp, 
			uint dwAPIVersion, 
			IntPtr lpTranslateCaps
			);
		#endregion
		#endregion
	}
}
