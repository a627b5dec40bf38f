// Stand-in for DalleRex.CommonData, the maker's activity log library, which is not part of
// this product: only the members that ModemComms calls.
using System;
using System.IO;

namespace DalleRex.CommonData
{
	public enum enActivityMessage
	{
		Error
	}

	/// <summary>
	/// The activity log: one line a message in Activity.log beside the application
	/// </summary>
	public class ActivityFile
	{
		private static ActivityFile m_objInstance = new ActivityFile();
		private string m_strFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Activity.log");

		public static ActivityFile Instance
		{
			get { return m_objInstance; }
		}

		public void SaveLog(string a_strUser, string a_strReference, string a_strMessage, enActivityMessage a_enMessage)
		{
			lock (this)
			{
				File.AppendAllText(m_strFileName, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}{5}",
					DateTime.Now, a_enMessage, a_strUser, a_strReference, a_strMessage, Environment.NewLine));
			}
		}
	}
}
