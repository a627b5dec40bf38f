// Stand-in for Valmebex.Win32, the maker's kernel32 wrapper, which is not part of this
// product: only the members that ModemComms calls, with kernel32's values.
using System;
using System.Runtime.InteropServices;

namespace Valmebex.Win32
{
	[Flags]
	public enum GenericRights : uint
	{
		GenericRead = 0x80000000,
		GenericWrite = 0x40000000
	}

	[Flags]
	public enum ShareMode : uint
	{
	}

	public enum CreationDisposition : uint
	{
		OpenExisting = 3
	}

	[Flags]
	public enum FileAttributes : uint
	{
		Normal = 0x80
	}

	public class Win32API
	{
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Auto, SetLastError = true)]
		private static extern IntPtr CreateFile(string lpFileName, GenericRights dwDesiredAccess, ShareMode dwShareMode,
			IntPtr lpSecurityAttributes, CreationDisposition dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// Opens a file or device with no security attributes
		/// </summary>
		public static IntPtr CreateFile(string lpFileName, GenericRights dwDesiredAccess, ShareMode dwShareMode,
			CreationDisposition dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile)
		{
			return CreateFile(lpFileName, dwDesiredAccess, dwShareMode, IntPtr.Zero, dwCreationDisposition, dwFlagsAndAttributes, hTemplateFile);
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr hObject);
	}
}
