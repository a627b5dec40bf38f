/*
 * Each test rebuilds the static Tapi on a config of its own through Exchange.Use and then checks
 * what lines, addresses, locations and dialog calls report for it. The config entries are
 * pipe-separated, and the expected values are read back from those fields.
 * ByteHelpersSerializeCutAndDecode needs no config and tests the APIUtils byte helpers on their
 * own.
 */
using System;
using System.Text;
using Valmebex.ModemComms;
using Xunit;

namespace Valmebex.ModemComms.Tests
{
	public class LineTests
	{
		[Fact]
		public void LinesComeWithTheirDeviceCaps()
		{
			// The third line names "ISDN Provider", so it should fail the provider filter below,
			// while the first two share "Universal Modem Driver".
			Exchange.Use(Exchange.Modem, Exchange.Fax, "line|ISDN Adapter|ISDN Provider|Euro-ISDN|5550199|10");
			new ModemPort();

			Assert.Equal(3, ModemPort.NumberOfDevices());
			Line modem = ModemPort.Lines[0];
			Assert.Equal("Standard 56000 bps Modem", modem.LineName);
			Assert.Equal("Universal Modem Driver", modem.ProviderInfo);
			Assert.Equal("Unimodem", modem.SwitchInfo);
			Assert.Equal(Tapi.LineMediaMode.LINEMEDIAMODE_INTERACTIVEVOICE | Tapi.LineMediaMode.LINEMEDIAMODE_DATAMODEM, modem.MediaModes);
			Assert.Equal(Tapi.LineFeature.LINEFEATURE_MAKECALL, modem.LineFeatures);
			Assert.Contains("Line Name: Standard 56000 bps Modem", modem.GetLineInfoString());
			Assert.True(modem.IsVoiceLine());
			Assert.False(ModemPort.Lines[1].IsVoiceLine());
			Assert.Same(modem, ModemPort.Tapi.GetLineByFilter(modem, "Universal Modem Driver"));
			// GetLineByFilter gives back the given line when its provider matches the filter and
			// null otherwise, as the ISDN line shows.
			Assert.Null(ModemPort.Tapi.GetLineByFilter(ModemPort.Lines[2], "Universal Modem Driver"));
		}

		[Fact]
		public void WithoutAConfigThereAreNoLines()
		{
			// Use() writes an empty config; clearing the variable and shutting Tapi down
			// afterwards must still leave a count of zero and an empty Lines list, with no
			// exception.
			Exchange.Use();
			Environment.SetEnvironmentVariable("TAPI32_CONFIG", null);
			ModemPort.Tapi.ShutDown();

			Assert.Equal(0, ModemPort.NumberOfDevices());
			Assert.Empty(ModemPort.Lines);
		}

		[Fact]
		public void DeviceCapsLongerThanTheStructureAreReadWhole()
		{
			// Each field is 63 characters, and each must come back whole and uncut.
			string name = new string('N', 63), provider = new string('P', 63), switchInfo = new string('S', 63);
			Exchange.Use("line|" + name + "|" + provider + "|" + switchInfo + "|1");

			Line line = ModemPort.Lines[0];
			Assert.Equal(name, line.LineName);
			Assert.Equal(provider, line.ProviderInfo);
			Assert.Equal(switchInfo, line.SwitchInfo);
		}

		[Fact]
		public void LineOpenRefusesNoPrivilegeAndAnIncompatibleLine()
		{
			// The second entry has a seventh field, and the test expects that line to come back
			// incompatible.
			Exchange.Use(Exchange.Modem, "line|Old Modem|Universal Modem Driver|Unimodem|5550100|14|10003");
			Line modem = ModemPort.Lines[0], old = ModemPort.Lines[1];

			// With no call privilege the open is refused even on a compatible line.
			Assert.Equal(Tapi.LineErrReturn.LINEERR_INVALCALLPRIVILEGE, modem.LineOpen(modem.DeviceID, Tapi.LineCallPrivilege.LINECALLPRIVILEGE_NONE));
			Assert.True(modem.IsCompatible);
			Assert.False(old.IsCompatible);
			// An incompatible line gets no LineName.
			Assert.Null(old.LineName);
			// Owner privilege still fails on the incompatible line, with
			// LINEERR_INCOMPATIBLEAPIVERSION.
			Assert.Equal(Tapi.LineErrReturn.LINEERR_INCOMPATIBLEAPIVERSION, old.LineOpen(old.DeviceID, Tapi.LineCallPrivilege.LINECALLPRIVILEGE_OWNER));
		}

		[Fact]
		public void AddressCapsGiveEachLinesNumber()
		{
			Exchange.Use(Exchange.Modem, Exchange.Fax);
			Line fax = ModemPort.Lines[1];

			// FillAddressCaps fills Addresses, and here the one address carries the number field
			// "5550102" of the Fax entry.
			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, fax.FillAddressCaps());
			Address address = Assert.Single(fax.Addresses);
			Assert.Equal("5550102", address.AddressString);
			Assert.True((address.CallStates & Tapi.LineCallState.LINECALLSTATE_CONNECTED) != 0);
			Assert.Contains("Address: 5550102", address.GetAddressInfoString());
		}

		[Fact]
		public void LocationsAndCallingCardsAreReadAtTheirOffsets()
		{
			// "current|7" picks Office by its permanent ID, and the test expects
			// CurrentPreferredCardID 3, the last field of that entry.
			Exchange.Use("location|1|Home|44|20|0", "location|7|Office|1|212|3", "location|9|Cottage|353|1|0",
				"card|3|Direct Dial Card", "card|4|Calling Card", "current|7");
			ModemPort port = new ModemPort();

			Location[] locations = port.Locations.LocationList.ToArray();
			// The list keeps the config's order, and ToString gives the location name.
			Assert.Equal(new[] { 1, 7, 9 }, Array.ConvertAll(locations, l => l.PermanentID));
			Assert.Equal(new[] { "Home", "Office", "Cottage" }, Array.ConvertAll(locations, l => l.ToString()));
			Assert.Equal(7, port.Locations.CurrentLocation);
			Assert.Equal(3, port.Locations.CurrentPreferredCardID);
		}

		[Fact]
		public void AConfigWithoutLocationsGivesAnEmptyList()
		{
			Exchange.Use(Exchange.Modem);

			Assert.Equal(0, new ModemPort().Locations.LocationList.Count);
		}

		[Fact]
		public void DialogsAnswerForTheStandInsLinesOnly()
		{
			Exchange.Use(Exchange.Modem);
			// Device ID 5 is not in the config, so both dialog calls for it must answer
			// LINEERR_BADDEVICEID.
			Line modem = ModemPort.Lines[0], unknown = new Line(ModemPort.Tapi, 5);

			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, modem.Configure(IntPtr.Zero));
			Assert.Equal(Tapi.LineErrReturn.LINEERR_OK, modem.ConfigureLocation(IntPtr.Zero));
			Assert.Equal(Tapi.LineErrReturn.LINEERR_BADDEVICEID, unknown.Configure(IntPtr.Zero));
			Assert.Equal(Tapi.LineErrReturn.LINEERR_BADDEVICEID, unknown.ConfigureLocation(IntPtr.Zero));
		}

		[Fact]
		public void ByteHelpersSerializeCutAndDecode()
		{
			Tapi.lineextensionid id = new Tapi.lineextensionid();
			id.dwExtensionID0 = 0x04030201;
			byte[] raw = APIUtils.RawSerialize(id);
			byte[] text = Encoding.Unicode.GetBytes("ABC\0DEF");

			// The extension ID is four 32-bit fields, 16 bytes in all.
			Assert.Equal(16u, APIUtils.GetSize(id));
			// On a little-endian machine 0x04030201 serializes low byte first, so the first four
			// bytes are 1, 2, 3, 4.
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, APIUtils.subarray(raw, 0, 4));
			// Decoding stops at the first null character, so "ABC\0DEF" gives "ABC".
			Assert.Equal("ABC", APIUtils.StringFromByteArray(text, 0, text.Length, Encoding.Unicode.GetDecoder()));
			// A zero length gives null, not an empty string.
			Assert.Null(APIUtils.StringFromByteArray(text, 0, 0, Encoding.Unicode.GetDecoder()));
			// Bytes 65 and 66 come back as "AB".
			Assert.Equal("AB", APIUtils.GetByteArrayToString(new byte[] { 65, 66 }));
		}
	}
}
