// Stand-in for Valmebex.SerialComms, the maker's serial port library, which is not part of
// this product: only the members that ModemComms calls, written from its callers.
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Valmebex.Win32;

namespace Valmebex.SerialComms
{
	/// <summary>
	/// Which port the user set up for communications
	/// </summary>
	public enum enCommsSettings
	{
		esNormal,
		esModem
	}

	/// <summary>
	/// Win32 COMMTIMEOUTS: the read and write time-outs of a comm port
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CommTimeOuts
	{
		public uint ReadIntervalTimeout;
		public uint ReadTotalTimeoutMultiplier;
		public uint ReadTotalTimeoutConstant;
		public uint WriteTotalTimeoutMultiplier;
		public uint WriteTotalTimeoutConstant;
	}

	/// <summary>
	/// An ID and the text that a combo box shows for it
	/// </summary>
	public class ComboItem
	{
		private string m_strID;
		private string m_strValue;

		public ComboItem(string id, string value)
		{
			m_strID = id;
			m_strValue = value;
		}
		public string ID
		{
			get { return m_strID; }
		}
		public string Value
		{
			get { return m_strValue; }
		}
	}

	public class SerialPortSettings
	{
		private byte m_bytPort = 1;

		/// <summary>
		/// number of the COM port
		/// </summary>
		public byte Port
		{
			get { return m_bytPort; }
			set { m_bytPort = value; }
		}
	}

	/// <summary>
	/// A serial port opened through its comm handle
	/// </summary>
	public class SerialPort
	{
		public CommTimeOuts CommTimeOuts;
		private bool m_blnBinaryData;
		private bool m_blnDeviceHasDuplexResponse;
		private bool m_blnUseOverlappedIO;
		private IntPtr m_iprHandle = IntPtr.Zero;

		public bool BinaryData
		{
			get { return m_blnBinaryData; }
			set { m_blnBinaryData = value; }
		}
		public bool DeviceHasDuplexResponse
		{
			get { return m_blnDeviceHasDuplexResponse; }
			set { m_blnDeviceHasDuplexResponse = value; }
		}
		public bool UseOverlappedIO
		{
			get { return m_blnUseOverlappedIO; }
			set { m_blnUseOverlappedIO = value; }
		}

		/// <summary>
		/// Opens the COM port that the settings name
		/// </summary>
		public virtual bool Connect(IWin32Window owner, SerialPortSettings objSerialPortSettings)
		{
			m_iprHandle = Win32API.CreateFile(string.Format("COM{0}:", objSerialPortSettings.Port),
				GenericRights.GenericRead | GenericRights.GenericWrite, (ShareMode)0,
				CreationDisposition.OpenExisting, FileAttributes.Normal, IntPtr.Zero);
			return GetHandle() != (IntPtr)(-1);
		}

		protected virtual IntPtr GetHandle()
		{
			return m_iprHandle;
		}

		/// <summary>
		/// Closes the port that Connect opened; a handle that a derived class keeps is its own to close
		/// </summary>
		public void Disconnect()
		{
			if (m_iprHandle != IntPtr.Zero)
			{
				Win32API.CloseHandle(m_iprHandle);
				m_iprHandle = IntPtr.Zero;
			}
		}
	}
}
