using System;
using System.IO;
using System.Threading;
using Valmebex.ModemComms;
using Xunit;

// ModemPort's Tapi is static: the tests take turns
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valmebex.ModemComms.Tests
{
	/// <summary>
	/// Points the TAPI stand-in at a config of the test's own and starts ModemPort's Tapi afresh on it
	/// </summary>
	static class Exchange
	{
		public const string Modem = "line|Standard 56000 bps Modem|Universal Modem Driver|Unimodem|5550101|14";
		public const string Fax = "line|Data Fax Modem|Universal Modem Driver|Unimodem|5550102|10";
		public const string Spare = "line|Spare Modem|Universal Modem Driver||5550103";

		public static void Use(params string[] config)
		{
			// The same file is rewritten by every test, which only works because the tests never
			// run in parallel.
			string path = Path.Combine(Path.GetTempPath(), "ModemComms.Tests.conf");
			File.WriteAllLines(path, config);
			Environment.SetEnvironmentVariable("TAPI32_CONFIG", path);
			// Tapi is static, so the previous test's instance is shut down before a new one reads
			// this config.
			if (ModemPort.Tapi != null)
			{
				ModemPort.Tapi.ShutDown();
			}
			ModemPort.Tapi = new Tapi();
			// Tests read ModemPort.Lines straight after Use, so the devices are counted here.
			ModemPort.NumberOfDevices();
		}

		/// <summary>Waits up to five seconds for what the stand-in delivers from its own thread</summary>
		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 100 && !condition(); i++)
			{
				Thread.Sleep(50);
			}
			// Checked once more so that a condition met during the last sleep still counts.
			return condition();
		}
	}
}
