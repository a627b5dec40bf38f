/*
 * Each test builds a ModemSetupControl on a real form, over a Tapi config and a folder with two
 * port files, and then checks the controls it finds by name. Show sets the process's current
 * directory, so these tests also depend on running one at a time. Every test closes the form at
 * its end.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Valmebex.ModemComms;
using Valmebex.SerialComms;
using Xunit;

namespace Valmebex.ModemComms.Tests
{
	public class SetupControlTests
	{
		/// <summary>
		/// The search goes into nested controls and takes the first match; a missing name throws on
		/// the empty array, and a wrong type throws on the cast.
		/// </summary>
		static T Find<T>(Control control, string name) where T : Control
		{
			return (T)control.Controls.Find(name, true)[0];
		}

		/// <summary>Shows the control in a folder where the files COM3: and COM7: stand for the serial ports</summary>
		static ModemSetupControl Show(enCommsSettings comms, string deviceName, byte port)
		{
			// Both port files are created in this folder, which the process uses as its current
			// directory from here on.
			Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ModemComms.Tests.ports")).FullName);
			File.WriteAllText("COM3:", "");
			File.WriteAllText("COM7:", "");
			ModemPortSettings modem = new ModemPortSettings();
			modem.DeviceName = deviceName;
			SerialPortSettings serial = new SerialPortSettings();
			serial.Port = port;
			ModemSetupControl control = new ModemSetupControl(true, comms, modem, serial);
			Form form = new Form();
			form.Controls.Add(control);
			// Every test closes this form through FindForm().Close().
			form.Show();
			return control;
		}

		[Fact]
		public void TheControlListsModemsLocationsAndPorts()
		{
			// "current|2" should make Office the selected location.
			Exchange.Use(Exchange.Modem, Exchange.Fax, "location|1|Home|44|20", "location|2|Office|1|212", "current|2");
			ModemSetupControl control = Show(enCommsSettings.esModem, "Standard 56000 bps Modem", 3);
			ComboBox modems = Find<ComboBox>(control, "comboModems"), locations = Find<ComboBox>(control, "comboLocation"),
				ports = Find<ComboBox>(control, "comboPort");

			// The combo holds the same Line objects, in the order of Lines.
			Assert.Equal(new object[] { ModemPort.Lines[0], ModemPort.Lines[1] }, modems.Items.Cast<object>());
			Assert.Equal("Office", locations.SelectedItem.ToString());
			Assert.Equal(2, ports.Items.Count);
			// Port 3 from the serial settings selects "COM3:", one of the two port files.
			Assert.Equal("COM3:", ports.Text);
			Find<Button>(control, "btnSetup").PerformClick();
			Find<Button>(control, "btnProperties").PerformClick();
			// Clicking both buttons must not throw, and the location list keeps its two items.
			Assert.Equal(2, locations.Items.Count);
			ports.SelectedIndex = 1;
			// Index 1 is "COM7:", which comes back as port number 7.
			Assert.Equal(7, control.GetNewSerialSettings().Port);
			Assert.True(control.GetModemSettings());
			Assert.True(control.AlarmReceive);
			// The device name passed to Show picks Lines[0] as the current line.
			Assert.Same(ModemPort.Lines[0], control.GetNewModemSettings().CurrentLine);
			control.FindForm().Close();
		}

		[Fact]
		public void EachRadioButtonEnablesItsControls()
		{
			Exchange.Use(Exchange.Modem, "location|1|Home|44|20");
			// esNormal starts with the port combo enabled and the modem controls disabled;
			// checking radioModem swaps them.
			ModemSetupControl control = Show(enCommsSettings.esNormal, "", 3);

			Assert.True(Find<RadioButton>(control, "radioModem").Enabled);
			Assert.True(Find<ComboBox>(control, "comboPort").Enabled);
			Assert.False(Find<ComboBox>(control, "comboModems").Enabled);
			Find<RadioButton>(control, "radioModem").Checked = true;
			Assert.False(Find<ComboBox>(control, "comboPort").Enabled);
			Assert.True(Find<ComboBox>(control, "comboModems").Enabled);
			Assert.True(Find<ComboBox>(control, "comboLocation").Enabled);
			Assert.True(Find<CheckBox>(control, "chkReceiveAlarm").Enabled);
			Assert.True(Find<Button>(control, "btnSetup").Enabled);
			control.FindForm().Close();
		}

		[Fact]
		public void APreviousDeviceNameSelectsThatModem()
		{
			Exchange.Use(Exchange.Modem, Exchange.Fax);
			// The saved device name selects the matching line, here the second one.
			ModemSetupControl control = Show(enCommsSettings.esModem, "Data Fax Modem", 1);

			Assert.Same(ModemPort.Lines[1], Find<ComboBox>(control, "comboModems").SelectedItem);
			Assert.Equal("Data Fax Modem", control.GetNewModemSettings().DeviceName);
			control.FindForm().Close();
		}

		[Fact]
		public void AModemNoLongerInstalledIsNotSetUp()
		{
			Exchange.Use(Exchange.Modem);
			ModemSetupControl control = Show(enCommsSettings.esModem, "Removed Modem", 3);

			// A device name that matches no line leaves nothing selected, and the buttons below
			// must still click without throwing.
			Assert.Null(Find<ComboBox>(control, "comboModems").SelectedItem);
			Find<Button>(control, "btnSetup").PerformClick();
			Find<Button>(control, "btnProperties").PerformClick();
			control.FindForm().Close();
		}

		[Fact]
		public void WithoutLinesTheModemControlsStayDisabled()
		{
			// With no lines the modem radio and its controls stay disabled even when set to
			// esNormal.
			Exchange.Use();
			ModemSetupControl control = Show(enCommsSettings.esNormal, "", 1);

			Assert.False(Find<RadioButton>(control, "radioModem").Enabled);
			Assert.False(Find<ComboBox>(control, "comboModems").Enabled);
			Assert.False(Find<Button>(control, "btnSetup").Enabled);
			Assert.False(Find<Button>(control, "btnProperties").Enabled);
			control.FindForm().Close();
		}
	}
}
