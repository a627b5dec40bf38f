using System;

using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;

namespace Valmebex.ModemComms
{
	#region public class ModemSetupControl
/// <summary>
/// Lets the user choose between a local serial port and a modem, and pick the modem device, dialing
/// location and alarm-receive option. The settings objects passed in are edited in place and handed
/// back by the Get methods.
/// </summary>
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
		/// <summary>
		/// Defaults: alarm receive off, the comms-settings enum's zero value, and fresh settings
		/// objects.
		/// </summary>
		internal ModemSetupControl() : this(false, 0, new ModemPortSettings(), new Valmebex.SerialComms.SerialPortSettings() )
		{
		}

        /// <summary>
        /// Read only by PopulateControl, which runs from the constructor. Changing it afterwards
        /// does not rebuild the port list.
        /// </summary>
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
            // Any failure while building the control is passed to modemport.Error. The control may
            // then be only partly populated.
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
			// Locations are reloaded only when the dialog returns OK, so a cancelled edit keeps
			// the current list.
			if (CurrentLine != null && CurrentLine.GetLineInfoString() != null)
			{
				if( CurrentLine.ConfigureLocation(this.Handle) == Tapi.LineErrReturn.LINEERR_OK )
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
				// A null selection leaves the previously chosen line in the settings.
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
			// Any setting other than esNormal selects the modem option.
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
                // Lines that are invalid or unnamed are not offered.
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
					// Matching is by the item's ToString text. If nothing matches, nothing is
					// selected, and if several match, the last one wins.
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
					// With no saved device name, the first modem is preselected. The Enabled
					// states set here are overwritten from radioModem at the end of this method,
					// except btnProperties and radioModem.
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
			// Probes COM1 to COM99. With share mode 0 the open fails for ports that are absent or
			// already held elsewhere, and those are skipped. When DetectPorts is false, every
			// number is listed.
			for(intPort = 1; intPort <= 99; intPort++)
			{
				string strPort = string.Format("COM{0}:", intPort);
                IntPtr hCom = DetectPorts ? Valmebex.Win32.Win32API.CreateFile(strPort,
                                            Valmebex.Win32.GenericRights.GenericRead | Valmebex.Win32.GenericRights.GenericWrite,
                                            (Valmebex.Win32.ShareMode)0,
                                            Valmebex.Win32.CreationDisposition.OpenExisting,
                                            Valmebex.Win32.FileAttributes.Normal,
                                            IntPtr.Zero) : (IntPtr)1;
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
				// IDs are port numbers stored as strings, so the saved byte is turned into a
				// string to match one.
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
			// SelectedValue is the ID string, 1 to 99, which fits a byte. With nothing selected it
			// is null, and Convert.ToByte gives 0.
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
			LocationCollection LocationList = ModemLocations.LocationList;
			// Stays -1 when no location matches CurrentLocation, which leaves the combo unselected
			// and Properties disabled.
			int intCurrentIndex = -1;
			int intCount = 0;

			// An empty location list leaves any existing combo items untouched.
			if(LocationList.Count > 0)
			{
				intLocationsCount = LocationList.Count;
				System.Collections.IEnumerator enumerator = LocationList.GetEnumerator();
				
				if(enumerator.MoveNext())
				{
					comboLocation.Items.Clear();

					do
					{
						item = (Location)enumerator.Current;
						comboLocation.Items.Add(item);

						if(ModemLocations.CurrentLocation == item.PermanentID)
						{
							intCurrentIndex = intCount;
						}
						intCount++;
					}
					while(enumerator.MoveNext());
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
			// Properties needs both a location and a modem, while Setup needs only a modem.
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

}
