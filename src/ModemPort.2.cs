using System;

using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;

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

		private IntPtr	hTapi			{ get { return m_CLine.hTapi; } } 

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

				AddrCaps.dwTotalSize = (uint)(multiplier + buffersize - 1);
				AddrCaps.dwLineDeviceID = this.LineDeviceID;
				ipBuffer = Marshal.AllocHGlobal( neededsize );
				Marshal.StructureToPtr( AddrCaps, ipBuffer, true );
				lResult = TapiAPI.lineGetAddressCaps( this.hTapi, this.LineDeviceID, this.AddressID, m_CLine.TapiNegotiatedVer, this.m_ExtVersion, ipBuffer );
				Marshal.PtrToStructure( ipBuffer, AddrCaps );
				oldneededsize = (int)AddrCaps.dwTotalSize;
				neededsize = (int)AddrCaps.dwNeededSize;
				// loop if the API returned ok (but possibly we didn't get enough buffer space), 
				// or if the API said we didnt have enough buffer space
				looping = ( (uint)lResult == (uint)0	&& neededsize > oldneededsize ) || (lResult == Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);
				if (!looping)
				{
					arrBuffer = new byte[oldneededsize];
					Marshal.Copy( ipBuffer, arrBuffer, 0, oldneededsize );
				}
				Marshal.FreeHGlobal( ipBuffer );
			}

			if( (uint)lResult == (uint)0 )
			{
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
				Decoder d = null;
				Tapi.StringFormat	sf = m_CLine.StringFormat;
				d = Tapi.GetDecoder( sf );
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

	#region public class ModemSetupControl
public class ModemSetupControl : System.Windows.Forms.UserControl
	{
        #region Private Members
		private System.ComponentModel.Container components = null;
        private System.Windows.Forms.ComboBox comboModems;
		private System.Windows.Forms.GroupBox grpDefaultComms;
		private System.Windows.Forms.RadioButton radioLocal;
		private System.Windows.Forms.RadioButton radioModem;
		private System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.ComboBox comboPort;
		/// <summary>
		/// current modem port settings configured by user
		/// </summary>
		private ModemPortSettings		m_objModemPortSettings		= null;
		/// <summary>
		/// current serial port settings configured by user
		/// </summary>
		private Valmebex.SerialComms.SerialPortSettings		m_objSerialPortSettings 	= null;
		private System.Windows.Forms.Label lblModem;
		private System.Windows.Forms.CheckBox chkReceiveAlarm;
		private System.Windows.Forms.Button btnSetup;
		private System.Windows.Forms.Label lblLocation;
		private System.Windows.Forms.Button btnProperties;
		private System.Windows.Forms.ComboBox comboLocation;
		private int intLocationsCount;
		#endregion
		
		#region constructor
		internal ModemSetupControl() : this(false, 0, new ModemPortSettings(), new Valmebex.SerialComms.SerialPortSettings() )
		{
		}

        public bool DetectPorts = true;
        ModemPort modemport = new ModemPort();

		/// <summary>
		/// default constructor
		/// </summary>
		/// <param name="a_blnAlarmReceive">current alarm receive setting on user set-up</param>
		/// <param name="a_enCommsSettings">current comms settings on user set-up</param>
		/// <param name="a_objModemPortSettings">current modem port settings configured by user</param>
		/// <param name="a_objSerialPortSettings">current serial port settings configured by user</param>
		public ModemSetupControl( bool  a_blnAlarmReceive,  Valmebex.SerialComms.enCommsSettings a_enCommsSettings, ModemPortSettings  a_objModemPortSettings, Valmebex.SerialComms.SerialPortSettings  a_objSerialPortSettings)
		{
            try
            {
                InitializeComponent();
                m_objModemPortSettings = a_objModemPortSettings;
                m_objSerialPortSettings = a_objSerialPortSettings;
                PopulateControl(a_blnAlarmReceive, a_enCommsSettings);
            }
            catch (System.Exception err)
            {
                modemport.Error(err);
            }
		}
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Get Alarm Receive Setting on user Interface
		/// </summary>
		public bool AlarmReceive
		{
			get{ return chkReceiveAlarm.Checked; }
		}
		#endregion
		
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Valmebex.ModemComms.ModemSetupControl));
			this.comboModems = new System.Windows.Forms.ComboBox();
			this.grpDefaultComms = new System.Windows.Forms.GroupBox();
			this.radioLocal = new System.Windows.Forms.RadioButton();
			this.radioModem = new System.Windows.Forms.RadioButton();
			this.lblPort = new System.Windows.Forms.Label();
			this.comboPort = new System.Windows.Forms.ComboBox();
			this.lblModem = new System.Windows.Forms.Label();
			this.chkReceiveAlarm = new System.Windows.Forms.CheckBox();
			this.btnSetup = new System.Windows.Forms.Button();
			this.lblLocation = new System.Windows.Forms.Label();
			this.comboLocation = new System.Windows.Forms.ComboBox();
			this.btnProperties = new System.Windows.Forms.Button();
			this.grpDefaultComms.SuspendLayout();
			this.SuspendLayout();
			// 
			// comboModems
			// 
			resources.ApplyResources(this.comboModems, "comboModems");
			this.comboModems.Name = "comboModems";
			this.comboModems.SelectedIndexChanged += new System.EventHandler(this.comboModems_SelectedIndexChanged);
			// 
			// grpDefaultComms
			// 
			resources.ApplyResources(this.grpDefaultComms, "grpDefaultComms");
			this.grpDefaultComms.Controls.Add(this.radioLocal);
			this.grpDefaultComms.Controls.Add(this.radioModem);
			this.grpDefaultComms.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.grpDefaultComms.Name = "grpDefaultComms";
			this.grpDefaultComms.TabStop = false;
			// 
			// radioLocal
			// 
			resources.ApplyResources(this.radioLocal, "radioLocal");
			this.radioLocal.Checked = true;
			this.radioLocal.Name = "radioLocal";
			this.radioLocal.TabStop = true;
			this.radioLocal.CheckedChanged += new System.EventHandler(this.radioLocal_CheckedChanged);
			// 
			// radioModem
			// 
			resources.ApplyResources(this.radioModem, "radioModem");
			this.radioModem.Name = "radioModem";
			this.radioModem.CheckedChanged += new System.EventHandler(this.radioModem_CheckedChanged);
			// 
			// lblPort
			// 
			resources.ApplyResources(this.lblPort, "lblPort");
			this.lblPort.Name = "lblPort";
			// 
			// comboPort
			// 
			resources.ApplyResources(this.comboPort, "comboPort");
			this.comboPort.Name = "comboPort";
			// 
			// lblModem
			// 
			resources.ApplyResources(this.lblModem, "lblModem");
			this.lblModem.Name = "lblModem";
			// 
			// chkReceiveAlarm
			// 
			resources.ApplyResources(this.chkReceiveAlarm, "chkReceiveAlarm");
			this.chkReceiveAlarm.Name = "chkReceiveAlarm";
			// 
			// btnSetup
			// 
			resources.ApplyResources(this.btnSetup, "btnSetup");
			this.btnSetup.Name = "btnSetup";
			this.btnSetup.Click += new System.EventHandler(this.btnSetup_Click);
			// 
			// lblLocation
			// 
			resources.ApplyResources(this.lblLocation, "lblLocation");
			this.lblLocation.Name = "lblLocation";
			// 
			// comboLocation
			// 
			resources.ApplyResources(this.comboLocation, "comboLocation");
			this.comboLocation.Name = "comboLocation";
			// 
			// btnProperties
			// 
			resources.ApplyResources(this.btnProperties, "btnProperties");
			this.btnProperties.Name = "btnProperties";
			this.btnProperties.Click += new System.EventHandler(this.btnProperties_Click);
			// 
			// ModemSetupControl
			// 
			resources.ApplyResources(this, "$this");
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.btnProperties);
			this.Controls.Add(this.comboLocation);
			this.Controls.Add(this.lblLocation);
			this.Controls.Add(this.btnSetup);
			this.Controls.Add(this.chkReceiveAlarm);
			this.Controls.Add(this.lblModem);
			this.Controls.Add(this.comboPort);
			this.Controls.Add(this.lblPort);
			this.Controls.Add(this.grpDefaultComms);
			this.Controls.Add(this.comboModems);
			this.Name = "ModemSetupControl";
			this.grpDefaultComms.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		
		#region Private Event Handler
		/// <summary>
		/// Enable local port controls if the radion button 
		/// is checked else disable local controls
		/// </summary>
		private void radioLocal_CheckedChanged(object sender, System.EventArgs e)
		{
			lblPort.Enabled = this.radioLocal.Checked;
			comboPort.Enabled = this.radioLocal.Checked;
		}

		/// <summary>
		/// Enable modem controls if the radion button 
		/// is checked else disable modem controls
		/// </summary>
		private void radioModem_CheckedChanged(object sender, System.EventArgs e)
		{
			lblModem.Enabled = this.radioModem.Checked;
			lblLocation.Enabled = this.radioModem.Checked;
			comboModems.Enabled = this.radioModem.Checked;
			comboLocation.Enabled = this.radioModem.Checked;
			chkReceiveAlarm.Enabled = this.radioModem.Checked;
			btnSetup.Enabled = this.radioModem.Checked;
		}

		/// <summary>
		/// popup modem setting on button setup clicked
		/// </summary>
		private void btnSetup_Click(object sender, System.EventArgs e)
		{
			if (m_objModemPortSettings.CurrentLine != null)
				m_objModemPortSettings.CurrentLine.Configure( this.Handle );
		}
		/// <summary>
		/// popup dialing location setting on button properties clicked
		/// </summary>
		private void btnProperties_Click(object sender, System.EventArgs e)
		{
			Line CurrentLine = comboModems.SelectedItem as Line;
			if (CurrentLine != null && CurrentLine.GetLineInfoString() != null)
			{
				if( (uint)CurrentLine.ConfigureLocation(this.Handle) == (uint)0 )
				{
					FillLocations();
				}
			}
		}
		private void comboModems_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			Line CurrentLine = comboModems.SelectedItem as Line;
			if (CurrentLine != null)
			{
				m_objModemPortSettings.CurrentLine = CurrentLine;
			}
			SetButtonState();
		}
		#endregion
		
		#region Private Methods
		/// <summary>
		/// Populate the modem controls with values. Also 
		/// display communication port settings
		/// </summary>
        /// <param name="a_blnAlarmReceive">Alarm Receive setting</param>
		/// <param name="a_enCommsSettings">Previous settings</param>
		private void PopulateControl(bool a_blnAlarmReceive, Valmebex.SerialComms.enCommsSettings a_enCommsSettings)
		{
			if(a_enCommsSettings == SerialComms.enCommsSettings.esNormal)
			{
				radioLocal.Checked = true;
				radioModem.Checked = false;
			}
			else
			{
				radioLocal.Checked = false;
				radioModem.Checked = true;
			}
            // loop through all the modem devices 
            ModemPort.NumberOfDevices();
            foreach (Line Line in ModemPort.Lines)
            {
                if (Line.LineValid && Line.LineName != null)
                {
                    comboModems.Items.Add(Line);
                }
            }

			//fill comboModems and select previous device
			if(comboModems.Items.Count > 0)	
			{
				if(m_objModemPortSettings.DeviceName != "")
				{
					for(int intLoop = 0; intLoop < comboModems.Items.Count;intLoop++)
					{
						if(comboModems.Items[intLoop].ToString() == m_objModemPortSettings.DeviceName)
						{
							comboModems.SelectedIndex = intLoop;
						}
					}
				}
				else
				{
					comboModems.SelectedIndex = 0;
					lblModem.Enabled = false;
					lblLocation.Enabled = false;
					comboModems.Enabled = false;
					comboLocation.Enabled = false;
					btnSetup.Enabled = false;
					btnProperties.Enabled = false;
				}
			}
			else
			{
				radioModem.Enabled = false;
				lblModem.Enabled = false;
				lblLocation.Enabled = false;
				comboModems.Enabled = false;
				comboLocation.Enabled = false;
				btnSetup.Enabled = false;
				btnProperties.Enabled = false;
			}

			Cursor	previousCursor = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;

			//fill comboLocation and select previous Location
			FillLocations();

			System.Collections.ArrayList acomStrings = new System.Collections.ArrayList();
			
			// loop through all the normal comm ports
			int intPort;
			for(intPort = 1; intPort <= 99; intPort++)
			{
				string strPort = string.Format("COM{0}:", intPort);
                IntPtr hCom = DetectPorts ? Valmebex.Win32.Win32API.CreateFile(strPort,
                                            Valmebex.Win32.GenericRights.GenericRead | Valmebex.Win32.GenericRights.GenericWrite,
                                            (Valmebex.Win32.ShareMode)0,
                                            Valmebex.Win32.CreationDisposition.OpenExisting,
                                            Valmebex.Win32.FileAttributes.Normal,
                                            (IntPtr)0) : (IntPtr)1;
                if (hCom == (IntPtr)(-1)) continue;
                Valmebex.Win32.Win32API.CloseHandle(hCom);

				// store in an ArrayList rather than directly in control so we can sort it afterwards
				acomStrings.Add( new Valmebex.SerialComms.ComboItem( intPort.ToString(), strPort ) );
			}

			if (acomStrings.Count>0)
			{
				comboPort.DataSource		= acomStrings;
				comboPort.DisplayMember	= "Value";
				comboPort.ValueMember	= "ID";
				comboPort.SelectedValue	= m_objSerialPortSettings.Port.ToString();
			}
			else
				comboPort.Enabled = false;

			//enable modem controls only if modem is choosen
			lblModem.Enabled = radioModem.Checked;
			lblLocation.Enabled = radioModem.Checked;
			comboModems.Enabled = radioModem.Checked;
			comboLocation.Enabled = radioModem.Checked;
			chkReceiveAlarm.Checked = a_blnAlarmReceive;
			chkReceiveAlarm.Enabled = radioModem.Checked;
			btnSetup.Enabled = radioModem.Checked;

		}
		
		/// <summary>
		/// Get new modem port setting values
		/// </summary>
		/// <returns></returns>
		public ModemPortSettings GetNewModemSettings()
		{
			return m_objModemPortSettings;
		}

		/// <summary>
		/// Get new serial port setting values
		/// </summary>
		/// <returns></returns>
		public Valmebex.SerialComms.SerialPortSettings GetNewSerialSettings()
		{
			m_objSerialPortSettings.Port = Convert.ToByte( comboPort.SelectedValue );
			return m_objSerialPortSettings;
		}

		/// <summary>
		/// get comms setting value
		/// </summary>
		/// <returns>True if Modem Setting selected</returns>
		public bool GetModemSettings()
		{
			return radioModem.Checked;
		}

		/// <summary>
		/// fill comboLocation and select previous Location
		/// </summary>
		private void FillLocations()
		{
			Locations ModemLocations = modemport.Locations;
			Location item;
			LocationCollection Locations = ModemLocations.LocationList;
			int intCurrentIndex = -1;
			int intCount = 0;

			if(Locations.Count > 0)
			{
				intLocationsCount = Locations.Count;
				System.Collections.IEnumerator GetEnumerator = Locations.GetEnumerator();
				
				if(GetEnumerator.MoveNext())
				{
					comboLocation.Items.Clear();

					do
					{
						item = (Location)GetEnumerator.Current;
						comboLocation.Items.Add(item);

						if(ModemLocations.CurrentLocation == item.PermanentID)
						{
							intCurrentIndex = intCount;
						}
						intCount++;
					}
					while(GetEnumerator.MoveNext());
					comboLocation.SelectedIndex = intCurrentIndex;
					SetButtonState();
				}
			}
		}
		/// <summary>
		/// Sets the state of the setup and location buttons based on the current values of the controls
		/// </summary>
		private void SetButtonState()
		{
			if (comboLocation.SelectedIndex > -1 && comboModems.SelectedIndex > -1)
			{
				btnSetup.Enabled = true;
				btnProperties.Enabled = true;
			}
			else if (comboModems.SelectedIndex > -1)
			{
				btnProperties.Enabled = false;
				btnSetup.Enabled = true;
			}
			else 
			{
				btnProperties.Enabled = false;
				btnSetup.Enabled = false;
			}
		}
		#endregion
	}
#endregion
	#region public class Call

	public class Call
	{
		#region private member variables
		private Tapi		m_objTapi						= null;

		private IntPtr			m_hCall							= IntPtr.Zero;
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
		private byte[]			m_Display						= null;
		private byte[]			m_UserUserInfo					= null;
		private byte[]			m_DevSpecific					= null;
		#endregion private member variables

		#region constructors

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
		public Tapi.LineErrReturn GetCallInfo()
		{
			Tapi.linecallinfo		CallInfo = new Tapi.linecallinfo();
			int multiplier = 1;

			int buffersize = Marshal.SizeOf( CallInfo );

            // Win 95 issue - need to get buffer size first rather than init to sizeof structure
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

				CallInfo.dwTotalSize = (uint)(multiplier + buffersize - 1);
				ipBuffer = Marshal.AllocHGlobal( neededsize );
				Marshal.StructureToPtr( CallInfo, ipBuffer, true );
				lResult = TapiAPI.lineGetCallInfo( hCall, ipBuffer );
				Marshal.PtrToStructure( ipBuffer, CallInfo );
				oldneededsize = (int)CallInfo.dwTotalSize;
				neededsize = (int)CallInfo.dwNeededSize;
				// loop if the API returned ok (but possibly we didn't get enough buffer space), 
				// or if the API said we didnt have enough buffer space
				looping = ( (uint)lResult == (uint)0	&& neededsize > oldneededsize ) || (lResult == Tapi.LineErrReturn.LINEERR_STRUCTURETOOSMALL);
				if (!looping)
				{
					arrBuffer = new byte[oldneededsize];
					Marshal.Copy( ipBuffer, arrBuffer, 0, oldneededsize );
				}
				Marshal.FreeHGlobal( ipBuffer );
			}

			if( (uint)lResult == (uint)0 )
			{
				// move the CallInfo across to the local fields
				FillCallInfo( CallInfo, arrBuffer );
			}

			return ( lResult );
		}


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
            if (DevSpecific != null)
                sb.Append("Length of Dev Specific: " + DevSpecific.Length + Environment.NewLine);
            return sb.ToString();
        }

        #endregion
		#endregion public methods


		#region private displays

		private bool FillCallInfo(Tapi.linecallinfo callinfo, byte[] buffer)
		{
			try
			{
				m_hLine = callinfo.hLine;

				Line l = GetLine();

				Decoder d = null;
				Tapi.StringFormat	sf = l.StringFormat;
				d = Tapi.GetDecoder( sf );

				LineDeviceID				= callinfo.dwLineDeviceID;
				AddressID					= callinfo.dwAddressID;
				CallID						= callinfo.dwCallID;
				RelatedCallID				= callinfo.dwRelatedCallID;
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
