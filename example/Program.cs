/*
 * Lists the modem lines with their addresses and the dialling locations, then uses one ModemPort
 * set to auto-answer on the second line and another to dial that line's first address from the
 * first line. It prints the connection state and call info, hangs up both ends and then shuts down
 * Tapi. With the "setup" argument it instead hosts ModemSetupControl in a form.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Valmebex.ModemComms;
using Valmebex.SerialComms;

/// <summary>
/// Lists the modem lines and dialling locations, then calls one line from another;
/// with the argument "setup", shows ModemSetupControl in a form instead.
/// </summary>
class Program
{
	[STAThread]
	static void Main(string[] args)
	{
		ModemPort answering = new ModemPort();
		if (args.Length > 0 && args[0] == "setup")
		{
			Setup();
			return;
		}
		Console.WriteLine("Lines: " + ModemPort.NumberOfDevices());
		foreach (Line line in ModemPort.Lines)
		{
			Console.Write(line.GetLineInfoString());
			line.FillAddressCaps();
			foreach (Address address in line.Addresses)
				Console.Write(address.GetAddressInfoString());
			Console.WriteLine();
		}
		foreach (Location location in answering.Locations.LocationList)
			Console.WriteLine("Location {0}: {1}{2}", location.PermanentID, location,
				location.PermanentID == answering.Locations.CurrentLocation ? " (current)" : "");

		// Needs at least two lines, because index 1 is read; with fewer, an
		// IndexOutOfRangeException is thrown.
		Line[] lines = ModemPort.Lines;
		ModemPortSettings settings = new ModemPortSettings();
		settings.CurrentLine = lines[1];
		Console.WriteLine("Auto-answer on {0}: {1}", lines[1], answering.AutoAnswer(settings));
		answering.ModemDisconnected += delegate { Console.WriteLine("Answering port: far end hung up"); };

		ModemPort dialling = new ModemPort();
		// FillAddressCaps ran for every line in the listing loop above; an empty Addresses list
		// would throw here.
		string number = lines[1].Addresses[0].AddressString;
		Console.WriteLine("Dial {0} from {1}: {2}", number, lines[0], dialling.DialNumber(lines[0], number));
		Console.WriteLine("Dialling port connected: {0}; answering port connected: {1}, answered: {2}",
			dialling.Connected, answering.Connected, answering.CallAnswered);
		// Copies the dialled call's handle into CallObject before GetCallInfo, so the info read is
		// for this call.
		dialling.CallObject.hCall = dialling.CallHandle;
		dialling.CallObject.GetCallInfo();
		Console.Write(dialling.CallObject.GetCallInfoString());

		dialling.HangUp();
		// Waits half a second before reading DisconnectErr from the answering side.
		Thread.Sleep(500);
		Console.WriteLine("Hung up; dialling port connected: {0}; disconnect reason at the answering port: {1}",
			dialling.Connected, answering.DisconnectErr);
		answering.HangUp(IntPtr.Zero, answering.CallHandle);
		// Runs only after both ports have hung up.
		ModemPort.Tapi.ShutDown();
	}

	static void Setup()
	{
		ModemSetupControl control = new ModemSetupControl(false, enCommsSettings.esModem, new ModemPortSettings(), new SerialPortSettings());
		Form form = new Form();
		form.Text = "Modem setup";
		form.ClientSize = control.Size;
		form.Controls.Add(control);
		Application.Run(form);
		// Runs only after Application.Run returns, which is once the form closes.
		Console.WriteLine("Modem chosen: {0}; modem: {1}; location line: {2}; port: COM{3}; receive alarms: {4}",
			control.GetModemSettings(), control.GetNewModemSettings().DeviceName,
			control.GetNewModemSettings().CurrentLine, control.GetNewSerialSettings().Port, control.AlarmReceive);
	}
}
