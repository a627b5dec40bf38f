/*
 * Serial settings plus the TAPI line to use. Assigning a non-null CurrentLine copies its name into
 * DeviceName, which AutoAnswer matches against line names when looking up the line.
 */
namespace Valmebex.ModemComms
{
using Valmebex.SerialComms;
	public class ModemPortSettings : SerialPortSettings
	{
        public Line CurrentLine
        {
            get {return m_objCurrentLine;}
            set {
                m_objCurrentLine = value;
                if (m_objCurrentLine != null)
                {
                    m_strDeviceName = m_objCurrentLine.LineName;
                }
            }
        }
        public string DeviceName
        {
            get { return m_strDeviceName; }
            set { m_strDeviceName = value; }
        }
        private Line m_objCurrentLine;
        private string m_strDeviceName = "";
        
		public ModemPortSettings()
		{
		}
	}
}
