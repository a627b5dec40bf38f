using System;
using System.IO;
using Valmebex.ModemComms;
using Valmebex.Win32;
using Xunit;

namespace Valmebex.ModemComms.Tests
{
	public class CallTests
	{
		/// <summary>A ModemPort that shows the comm handle it got</summary>
		class Port : ModemPort
		{
			/// <summary>
			/// Exposes the protected GetHandle so a test can close the handle itself.
			/// </summary>
			public IntPtr CommHandle { get { return GetHandle(); } }
		}

		/// <summary>The lines of the activity log beside the tests</summary>
		static string[] ActivityLog()
		{
			// The log is appended to and never cleared, so tests look at its last line or search
			// all of it.
			return File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Activity.log"));
		}

		Port dialling;
		ModemPort answering;
		Line[] lines;

		/// <summary>Three lines; the answering port auto-answers on line 0, the dialling port dials from line 1</summary>
		public CallTests()
		{
			Exchange.Use(Exchange.Modem, Exchange.Fax, Exchange.Spare);
			lines = ModemPort.Lines;
			answering = new ModemPort();
			dialling = new Port();
			ModemPortSettings settings = new ModemPortSettings();
			settings.CurrentLine = lines[0];
			Assert.True(answering.AutoAnswer(settings));
		}

		[Fact]
		public void ADialledCallIsAnswered()
		{
			// These local counters share the field's name, so the port is reached as
			// this.dialling.
			int dialling = 0, connected = 0;
			this.dialling.Dialling += delegate { dialling++; };
			this.dialling.ModemConnected += delegate { connected++; };

			Assert.Equal(ModemPort.DisconnectError.NONE, this.dialling.DialNumber(lines[1], "5550101"));
			Assert.True(this.dialling.Connected);
			Assert.Equal(3, dialling);
			Assert.Equal(1, connected);
		}

		[Fact]
		public void ACallOnAnotherLineLeavesThePortsCallAlone()
		{
			dialling.DialNumber(lines[1], "5550101");
			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, ModemPort.Tapi.CheckLine(lines[2]));
			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, lines[2].LineClose());

			Assert.Equal(ModemPort.DisconnectError.UNKNOWN, new ModemPort().DialNumber(lines[2], "5550199"));
			Assert.True(dialling.Connected);
			Assert.Equal(ModemPort.DisconnectError.NONE, dialling.DisconnectErr);
		}

		/// <summary>
		/// Each number gives a fixed outcome; two different numbers both end as UNKNOWN.
		/// </summary>
		[Theory]
		[InlineData("5550103", ModemPort.DisconnectError.NOANSWER)]
		[InlineData("5550199", ModemPort.DisconnectError.UNKNOWN)]
		[InlineData("5550102", ModemPort.DisconnectError.UNKNOWN)]
		public void AnUnansweredCallGivesTheReasonOfItsDisconnection(string number, ModemPort.DisconnectError reason)
		{
			Assert.Equal(reason, dialling.DialNumber(lines[1], number));
			Assert.False(dialling.Connected);
		}

		[Fact]
		public void ARefusedCallIsALineErrorInTheActivityLog()
		{
			// An empty number is refused outright, so the result is LINEERR and the log's last
			// line names the TAPI error.
			Assert.Equal(ModemPort.DisconnectError.LINEERR, dialling.DialNumber(lines[1], ""));
			string[] log = ActivityLog();
			Assert.Contains("Dialing Error :LINEERR_INVALADDRESS", log[log.Length - 1]);
		}

		[Fact]
		public void AFailureInAPortIsLogged()
		{
			// A null line makes CheckLine dereference null; DialNumber returns UNKNOWN instead of
			// throwing, and the exception is logged with its origin.
			Assert.Equal(ModemPort.DisconnectError.UNKNOWN, dialling.DialNumber(null, "5550101"));
			string[] log = ActivityLog();
			Assert.Contains(log, line => line.Contains("Tapi.CheckLine") && line.Contains("NullReferenceException"));
		}

		[Fact]
		public void AConnectedPortGetsTheModemsCommHandle()
		{
			dialling.DialNumber(lines[1], "5550101");

			Assert.True(dialling.Connect(null, new ModemPortSettings()));
			Assert.True(Win32API.CloseHandle(dialling.CommHandle));
			// The second CloseHandle fails, which shows the first closed a real handle.
			Assert.False(Win32API.CloseHandle(dialling.CommHandle));
		}

		[Fact]
		public void HangingUpDropsTheCallAtBothEnds()
		{
			bool idle = false, disconnected = false;
			dialling.ModemIdle += delegate { idle = true; };
			answering.ModemDisconnected += delegate { disconnected = true; };
			dialling.DialNumber(lines[1], "5550101");

			dialling.HangUp();
			Assert.False(dialling.Connected);
			// The events arrive through the TAPI callback rather than inside HangUp, so the test
			// waits for both flags.
			Assert.True(Exchange.WaitFor(() => idle && disconnected));
			Assert.False(answering.Connected);
			Assert.Equal(ModemPort.DisconnectError.NORMAL, answering.DisconnectErr);
			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, answering.HangUp(IntPtr.Zero, answering.CallHandle));
		}

		[Fact]
		public void AnIncomingCallIsAnsweredAutomatically()
		{
			dialling.DialNumber(lines[1], "5550101");

			Assert.True(answering.WaitForConnection());
			Assert.True(answering.CallAnswered);
			Assert.True(answering.Connected);
			Assert.True(answering.CheckForAutoAnswerCallBack());
			answering.HangUp();
			Assert.False(answering.Connected);
			Assert.True(Exchange.WaitFor(() => !dialling.Connected));
		}

		[Fact]
		public void ALiveCallGivesItsInformation()
		{
			dialling.DialNumber(lines[1], "5550101");
			Call call = dialling.CallObject;
			// GetCallInfo reads the call that hCall names, so the live handle is set first.
			call.hCall = dialling.CallHandle;

			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, call.GetCallInfo());
			Assert.Equal(1u, call.LineDeviceID);
			Assert.Equal(Tapi.LineCallOrigin.LINECALLORIGIN_OUTBOUND, call.Origin);
			Assert.Equal("5550101", call.CalledID);
			// CallStates is a set of flags, so CONNECTED is tested with & rather than ==.
			Assert.True((call.CallStates & Tapi.LineCallState.LINECALLSTATE_CONNECTED) != 0);
			Assert.Contains("Caller ID: 5550102", call.GetCallInfoString());
		}

		[Fact]
		public void AResetReadsLinesAndLocationsAfresh()
		{
			// Rewrites the file named by TAPI32_CONFIG with two entries and one location, so the
			// reset finds two lines.
			File.WriteAllLines(Environment.GetEnvironmentVariable("TAPI32_CONFIG"),
				new[] { Exchange.Modem, Exchange.Fax, "location|5|Branch|33|1" });

			dialling.ResetTapi(lines[0]);
			Line[] renewed = ModemPort.Lines;
			Assert.Equal(2, renewed.Length);
			// The reset builds new Line objects rather than reusing the old ones.
			Assert.NotSame(lines[0], renewed[0]);
			Assert.Equal("Branch", dialling.Locations.LocationList.ToArray()[0].ToString());
			Assert.Equal(ModemPort.DisconnectError.NOANSWER, dialling.DialNumber(renewed[0], "5550102"));
		}

		[Fact]
		public void ALineInACallMakesNoSecondCall()
		{
			bool idle = false;
			dialling.ModemIdle += delegate { idle = true; };
			dialling.DialNumber(lines[1], "5550101");

			// A line that is already in a call makes a second port fail with NOMODEM and leaves
			// the first call's DisconnectErr at NONE.
			Assert.Equal(ModemPort.DisconnectError.NOMODEM, new ModemPort().DialNumber(lines[1], "5550101"));
			Assert.Equal(ModemPort.DisconnectError.NONE, dialling.DisconnectErr);
			dialling.HangUp();
			Assert.True(Exchange.WaitFor(() => idle));
		}
	}
}
