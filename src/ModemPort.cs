/*
 * Drives a dial-up modem through TAPI and exposes the call as a serial port whose handle is the
 * modem's comm handle. One static Tapi instance is shared by all ports. Each constructor
 * subscribes to its events, and every handler acts only when the event's device ID matches the
 * device this port last dialled or set to auto-answer. The handlers update flags that DialNumber
 * and WaitForConnection poll while pumping Windows messages. Connect and HandleOffering call
 * GetModemHandle, whose result GetHandle passes to the serial base class; HangUp drops the call
 * and closes that handle.
 */
using System;
using Microsoft.Win32;
using Valmebex.Win32;

using Valmebex.SerialComms;
using DalleRex.CommonData;

namespace Valmebex.ModemComms
{    
	/// <summary>
	/// Overrides Connect and GetHandle so that the serial base class reads and writes through the
	/// modem's comm handle.
	/// </summary>
	public class ModemPort : SerialPort
	{
        /// <summary>
        /// Starts true, so a new port counts as ready; Idle sets it back to true, while Accepted,
        /// Connected and Disconnected clear it.
        /// </summary>
        private bool m_blnModemReady = true;
        /// <summary>
        /// Static, so every ModemPort shares one TAPI session and line list; the first constructor
        /// creates it unless the Tapi setter has already set one.
        /// </summary>
        private static Tapi m_objTapi;
        private Call m_objCall;
        /// <summary>
        /// Once true, AutoAnswer returns true without contacting TAPI again; only AutoAnswer and
        /// the AutoAnswerFlag setter change it.
        /// </summary>
        private bool m_blnAutoAnswer;
        private bool m_blnCallAnswered;
        private bool m_blnConnected;
        /// <summary>
        /// Set by connect events and cleared by Idle and by an auto-answered Offering;
        /// CheckForAutoAnswerCallBack combines it with the callback and answered flags.
        /// </summary>
        private bool m_blnModemOnline;
        private bool m_blnDialCallBack;
        private bool m_blnDialling;
        /// <summary>
        /// Outcome of a dial attempt. NONE means pending or no error; the other values come from
        /// TAPI disconnect modes, line reply errors or dial failures.
        /// </summary>
        public enum DisconnectError
        {
            NONE,
            NORMAL,
            NODIALTONE,
            NOMODEM,
            NOANSWER,
            CANCELLED,
            OUTOFORDER,
            LINEERR,
            LINEINVALIDHANDLE,
            UNKNOWN,
        }
        private DisconnectError m_enDisconnectErr = DisconnectError.NONE;
        public bool Connected
		{
			get {return m_blnConnected;}
		}
		public bool CallAnswered
		{
			get { return m_blnCallAnswered; }
            set { m_blnCallAnswered = value; }
		}
		public bool AutoAnswerFlag
		{
			get { return m_blnAutoAnswer; }
            set { m_blnAutoAnswer = value; }
		}
        public static Tapi Tapi
        {
            get { return m_objTapi; }
            set { m_objTapi = value; }
        }
		public Call CallObject
		{
			get { return m_objCall; }
		}
        public IntPtr LineHandle
        {
            set { m_iprLineHandle = value; }
            get { return m_iprLineHandle; }
        }
        /// <summary>
        /// Reads straight from the shared Tapi, so a constructor or the Tapi setter must have set
        /// it first.
        /// </summary>
        public static Line[] Lines {
            get {
                return m_objTapi.Lines;
            }
        }
        public bool ModemReady
        {
            get { return m_blnModemReady; }
            set { m_blnModemReady = value; }
        }
        public bool IsDialling
        {
            get { return m_blnDialling; }
            set { m_blnDialling = value; }
        }
        public Locations Locations
        {
            get { return locations; }
        }
        public ModemPort.DisconnectError DisconnectErr
        {
            get { return m_enDisconnectErr; }
            set { m_enDisconnectErr = value; }
        }
        // Events //
        public event Tapi.DiallingEventHandler Dialling;
        /// <summary>
        /// These events are raised from the TAPI handlers only for this port's device, after the
        /// state flags have been updated.
        /// </summary>
        public event Tapi.ConnectEventHandler ModemConnected;
        public event Tapi.DisconnectEventHandler ModemDisconnected;
        public event Tapi.IdleEventHandler ModemIdle;
        // <variables> --------
        private IntPtr m_iprLineHandle = IntPtr.Zero;
        private IntPtr m_hPort = IntPtr.Zero;
        /// <summary>
        /// Filled through the out parameter of Tapi.DialNumber or by an Offering event; the
        /// parameterless HangUp clears it.
        /// </summary>
        public IntPtr CallHandle = IntPtr.Zero;
        private string m_strDialledNumber = "";
        private DialedCall m_objDialledCall = new DialedCall();
        /// <summary>
        /// int.MinValue serves as the "none" value for both the request and the device; DialNumber
        /// and AutoAnswer set real IDs, and Disconnect and failed replies reset them.
        /// </summary>
        private int intRequestID = int.MinValue;
        private int intDevice = int.MinValue;
        private string strDeviceName = "";
        /// <summary>
        /// Remembers the request ID and number of the last connected dial; the parameterless HangUp
        /// compares its number with m_strDialledNumber before dropping the call.
        /// </summary>
        private class DialedCall
        {
            public int RequestID;
            public string DialedNumber = "";
            public DialedCall() { }
            public void AddCall(int requestID, string sNumber)
            {
                this.RequestID = requestID;
                this.DialedNumber = sNumber;
            }
            public void RemoveCall()
            {
                this.RequestID = 0;
                this.DialedNumber = "";
            }
        }
        /// <summary>
        /// Application name passed to TAPI by Initialise.
        /// </summary>
        static string m_strName = "DalleRex PSTN";
        /// <summary>
        /// Static reference to the Call of the most recently constructed port.
        /// </summary>
        public static Call TheCall = null;
        
        
        public ModemPort()
        {
            try
            {
                // Only the first port creates the shared Tapi. Later ports reuse it but still add
                // their own handlers, so every port receives every event and filters by device ID.
                if (m_objTapi == null)
                {
                    m_objTapi = new Tapi();
                }
                m_objCall = new Call(m_objTapi, CallHandle);
                TheCall = m_objCall;
                m_objTapi.Offering += new Tapi.OfferingEventHandler(HandleOffering);
                m_objTapi.Idle += new Tapi.IdleEventHandler(HandleIdle);
                m_objTapi.Accepted += new Tapi.AcceptedEventHandler(HandleAccepted);
                m_objTapi.Connected += new Tapi.ConnectEventHandler(HandleConnect);
                m_objTapi.Disconnected += new Tapi.DisconnectEventHandler(HandleDisconnect);
                m_objTapi.Dialling += new Tapi.DiallingEventHandler(HandleDialling);
                m_objTapi.CallStateEvent += new Tapi.CallStateEventHandler(m_objTapi_CallStateEvent);
                m_objTapi.LineReplyEvent += new Tapi.LineReplyEventHandler(m_objTapi_LineReplyEvent);
                m_objTapi.AppNewCall += new Tapi.AppNewCallEventHandler(m_objTapi_AppNewCall);
                // With a write multiplier of 5 ms per byte and a constant of 1000 ms, a 100-byte
                // write is allowed 5*100+1000 = 1500 ms.
                CommTimeOuts.ReadIntervalTimeout = 0;
                CommTimeOuts.ReadTotalTimeoutMultiplier = 0;
                CommTimeOuts.ReadTotalTimeoutConstant = 0;
                CommTimeOuts.WriteTotalTimeoutMultiplier = 5;
                CommTimeOuts.WriteTotalTimeoutConstant = 1000;
                locations = new Locations(m_objTapi);

                BinaryData = true;
                DeviceHasDuplexResponse = false;
                UseOverlappedIO = true;
            }
            catch (Exception ex)
            {
                // Construction failures are logged, not rethrown, so the object may be only partly
                // set up.
                Error(ex);
            }
        }
        /// <summary>
        /// Builds one log entry from the throwing method's type and name, the source, the exception
        /// type and message, then each inner exception's message. The stack traces are gathered
        /// separately and passed as the third argument.
        /// </summary>
        internal void Error(Exception ex)
        {
            string s = "";
            string tr = ex.StackTrace;
            s += " " + ex.TargetSite.ReflectedType.Name + "." + ex.TargetSite.Name + "; ";
            s += ex.Source + " ";
            s += ex.GetType().ToString() + "\r\n";
            s += ex.Message;
            while (true)
            {
                if (ex.InnerException == null) break;
                ex = ex.InnerException;
                s += "\r\n" + ex.Message;
                tr += "\r\n" + ex.StackTrace;
            }
            ActivityFile.Instance.SaveLog("", s, tr, enActivityMessage.Error);
        }
		private void HandleOffering(object sender,IntPtr Handle,int deviceID) 
        {
            // An Offering for this port's device stores the new call's handle and fetches its comm
            // handle straight away.
            if (intDevice == deviceID)
            {
                CallHandle = Handle;
                GetModemHandle();

                if (m_blnAutoAnswer)
                {
                    m_blnModemOnline = false;
                    m_blnCallAnswered = false;
                    m_blnDialCallBack = true;
                }
                m_blnDialling = false;
            }
        }
        /// <summary>
        /// Idle returns the port to ready, clears the online, answered and dialling state, and then
        /// notifies listeners.
        /// </summary>
        private void HandleIdle(object sender,int intdeviceID) 
        {
            if (intDevice == intdeviceID)
            {
                m_blnModemOnline = false;
                m_blnDialCallBack = true;
                m_blnCallAnswered = false;
                m_blnModemReady = true;
                m_blnDialling = false;
                if (ModemIdle != null)
                {
                    ModemIdle(this, intdeviceID);
                }
            }
        }
        private void HandleAccepted(object sender,int intdeviceID) 
        {
            if (intDevice == intdeviceID)
            {
                m_blnCallAnswered = true;
                m_blnModemReady = false;
                m_blnDialling = false;
            }
        }
		/// <summary>
		/// State is set before ModemConnected is raised, so listeners already see Connected as
		/// true; m_blnConnected is also what ends the waits in DialNumber and WaitForConnection.
		/// </summary>
		private void HandleConnect(object sender,int intdeviceID) 
		{
            if (intDevice == intdeviceID)
            {
                m_blnConnected = true;
                m_blnModemOnline = true;
                m_blnDialCallBack = true;
                m_blnModemReady = false;
                m_blnDialling = false;
                if (ModemConnected != null)
                {
                    ModemConnected(this, intdeviceID);
                }
            }
		}
        private void HandleDisconnect(object Sender,int intdeviceID)
        {

            if (intDevice == intdeviceID)
            {
                m_blnCallAnswered = false;
                m_blnConnected = false;
                if (m_blnDialCallBack && !m_blnCallAnswered && m_blnModemOnline)
                {
                    AutoAnswerCompleted = true;
                }
                m_blnModemReady = false;
                m_blnDialling = false;
                // Clearing the request and device IDs detaches this port, so later events for that
                // device are ignored until DialNumber or AutoAnswer sets intDevice again.
                intRequestID = int.MinValue;
                intDevice = int.MinValue;
                if (ModemDisconnected != null)
                {
                    ModemDisconnected(this, intdeviceID);
                }
            }
        }
        /// <summary>
        /// Sets the flag that DialNumber keeps waiting on after an attempt that did not connect.
        /// </summary>
        private void HandleDialling(object Sender, int intdeviceID)
        {
            if (intDevice == intdeviceID)
            {
                m_blnDialling = true;
                if (Dialling != null)
                {
                    Dialling(this, intdeviceID);
                }
            }
        }
        private void m_objTapi_CallStateEvent(object sender, CallStateEventArgs e)
        {
            // Only disconnected states are examined. Five modes map to their own DisconnectError,
            // the listed rest become UNKNOWN, and unlisted modes leave the value unchanged; any
            // change here ends DialNumber's polling loop.
            if (intDevice != (int)e.call.LineDeviceID) return;
            switch (e.CallState)
            {
                case Tapi.LineCallState.LINECALLSTATE_DISCONNECTED:
                    switch (e.CallStateInfo)
                    {
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_NORMAL: m_enDisconnectErr = DisconnectError.NORMAL; break;
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_NOANSWER: m_enDisconnectErr = DisconnectError.NOANSWER; break;
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_CANCELLED: m_enDisconnectErr = DisconnectError.CANCELLED; break;
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_OUTOFORDER: m_enDisconnectErr = DisconnectError.OUTOFORDER; break;
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_NODIALTONE: m_enDisconnectErr = DisconnectError.NODIALTONE; break;
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_UNKNOWN:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_REJECT:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_PICKUP:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_FORWARDED:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_BUSY:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_BADADDRESS:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_UNREACHABLE:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_CONGESTION:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_INCOMPATIBLE:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_UNAVAIL:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_NUMBERCHANGED:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_TEMPFAILURE:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_QOSUNAVAIL:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_BLOCKED:
                        case Tapi.LineDisconnectedMode.LINEDISCONNECTMODE_DONOTDISTURB:
                            m_enDisconnectErr = DisconnectError.UNKNOWN; break;
                    }
                    break;
                default:
                    break;
            }
        }
        private void m_objTapi_LineReplyEvent(object sender, LineReplyEventArgs e)
        {
            // Matches the reply to the request DialNumber started. A non-OK result drops the
            // device ID so later call events are ignored, and CALLUNAVAIL or RESOURCEUNAVAIL
            // becomes NOMODEM, which also ends DialNumber's wait.
            if ((int)e.IDRequest == intRequestID)
            {
                if (e.LineError != Tapi.LineErrReturn.LINEERR_OK) intDevice = int.MinValue;
                switch (e.LineError)
                {
                    case Tapi.LineErrReturn.LINEERR_CALLUNAVAIL:
                    case Tapi.LineErrReturn.LINEERR_RESOURCEUNAVAIL:
                        m_enDisconnectErr = DisconnectError.NOMODEM; break;
                    default: break;
                }
            }
        }
        private void m_objTapi_AppNewCall(object sender, AppNewCallEventArgs e)
        {
        }
        /// <summary>
        /// Asks TAPI for the call's comm/datamodem ID, returning 0 on success and -1 on a TAPI
        /// error; if an exception is logged it also returns 0. The reply buffer holds a 4-byte
        /// handle followed by a zero-terminated device name.
        /// </summary>
        public int GetModemHandle()
        {
            try
            {
                int rc = 0;
                Tapi.LineErrReturn lne;

                m_hPort = IntPtr.Zero;
                Tapi.varstring vs = new Tapi.varstring();
                // Starts with a 24-byte request; when TAPI reports a larger needed size, the loop
                // retries with a structure of that size.
                vs.dwTotalSize = 24;

                // Find the Hmodm associated with the call
                do
                {
                    // The loop ends with rc 0 once an OK reply fits, or with rc -1 on any error.
                    if ((lne = TapiAPI.lineGetID(m_objCall.hCall, 0, this.CallHandle, 0x00000004, ref vs, "comm/datamodem")) == Tapi.LineErrReturn.LINEERR_OK && vs.dwTotalSize < vs.dwNeededSize)
                    {
                        uint ntmp = vs.dwNeededSize;
                        vs = new Tapi.varstring();
                        vs.dwTotalSize = ntmp;
                    }
                    else
                    {
                        if (lne == Tapi.LineErrReturn.LINEERR_OK)
                        {
                            break;
                        }
                        rc = -1;
                    }
                }
                while (rc == 0);
                if (rc == 0)
                {
                    // The first 4 bytes are read as an unsigned 32-bit value and widened to
                    // IntPtr.
                    m_hPort = (IntPtr)(long)BitConverter.ToUInt32(vs.buffer, 0);
                    strDeviceName = "";
                    int j = 4;
                    // The bytes from offset 4 up to the first zero form the device name, one byte
                    // per char.
                    while ((vs.buffer[j] != 0))
                        strDeviceName += (char)(vs.buffer[j++]);
                }
                return rc;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return 0;
        }


        /// <summary>
        /// Both arguments are ignored: connecting here only means fetching the comm handle, and the
        /// result is true when GetModemHandle returns 0.
        /// </summary>
        override public bool Connect(System.Windows.Forms.IWin32Window owner, SerialPortSettings objSerialPortSettings)
        {
            try
            {
                return GetModemHandle()==0;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return false;
        }
        /// <summary>
        /// The serial base class does its I/O through this handle, which stays zero until
        /// GetModemHandle succeeds.
        /// </summary>
        protected override IntPtr GetHandle()
        {
            return m_hPort;
        }
        /// <summary>
        /// True only when an answered call is online and marked as a callback.
        /// </summary>
        public bool CheckForAutoAnswerCallBack()
        {
            try
            {
                return m_blnDialCallBack && m_blnCallAnswered && m_blnModemOnline;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Locking the shared Tapi keeps concurrent callers from initialising it twice. A zero
        /// count triggers Initialise and a reread; errors go to the console and give 0.
        /// </summary>
        public static int NumberOfDevices()
        {
            try
            {
                lock (m_objTapi)
                {
                    if (m_objTapi.NumberOfdevices != 0)
                    {
                        return Convert.ToInt32(m_objTapi.NumberOfdevices);
                    }
                    else
                    {
                        if (Initialise() == Tapi.LineErrReturn.LINEERR_OK)
                        {
                            return Convert.ToInt32(m_objTapi.NumberOfdevices);
                        }
                        else return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns true at once if auto-answer is already on. Otherwise, when TAPI reports no
        /// devices, it initialises, finds the line named by DeviceName, narrows it with a
        /// driver-name filter and checks it. It then asks TAPI to auto-answer, and on success
        /// records the line's device ID so this port's handlers respond.
        /// </summary>
        public bool AutoAnswer(ModemPortSettings a_objModemPortSettings)
        {
            bool blnAutoAnswer;
            try
            {
                blnAutoAnswer = false;
                if (!m_blnAutoAnswer)
                {
                    if (m_objTapi.NumberOfdevices == 0)
                    {
                        NumberOfDevices();
                        foreach (Line line in m_objTapi.Lines)
                        {
                            if (line.LineName == a_objModemPortSettings.DeviceName)
                            {
                                a_objModemPortSettings.CurrentLine = m_objTapi.GetLineByFilter(line, "Universal Modem Driver");
                                m_objTapi.CheckLine(a_objModemPortSettings.CurrentLine);
                                break;
                            }
                        }
                    }
                    // With no matching line, or with devices already counted and no line preset in
                    // the settings, there is nothing to answer on.
                    if (a_objModemPortSettings.CurrentLine != null)
                    {
                        if (blnAutoAnswer = m_objTapi.AutoAnswer(a_objModemPortSettings.CurrentLine))
                        {
                            m_blnAutoAnswer = true;
                            m_blnCallAnswered = false;
                            intDevice = (int)a_objModemPortSettings.CurrentLine.DeviceID;
                        }
                        else
                        {
                            blnAutoAnswer = false;
                        }
                    }
                    else return false;

                }
                else
                {
                    blnAutoAnswer = true;
                }
                return blnAutoAnswer;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return false;
        }
		/// <summary>
		/// Polls every 200 ms for up to 10 seconds, pumping messages so that TAPI events can reach
		/// HandleConnect.
		/// </summary>
		public bool WaitForConnection()
		{
			try
			{
				DateTime dTime = DateTime.Now.AddSeconds(10);
				while(!m_blnConnected)
				{
					if(DateTime.Now < dTime)
					{
                        System.Threading.Thread.Sleep(200);
                        System.Windows.Forms.Application.DoEvents();
						
					}
					else
					{
						break;
					}
				}
				return m_blnConnected;
			}
			catch (Exception ex)
			{
				Error(ex);
			}
			return false;
        }
        private Locations locations;
        /// <summary>
        /// Closes the line, then shuts down and reinitialises the shared TAPI session and rebuilds
        /// the locations from it; because the session is static, every port is affected.
        /// </summary>
        public void ResetTapi(Line a_objCurrentLine)
        {
            a_objCurrentLine.LineClose();
            m_objTapi.ShutDown();
            Initialise();
            locations = new Locations(m_objTapi);

        }
        /// <summary>
        /// Set by HandleDisconnect; this class never resets it.
        /// </summary>
        public bool AutoAnswerCompleted = false;
        /// <summary>
        /// Blocking dial. If already connected it returns the current error without dialling. A
        /// 45-second timeout with no connection and no error also returns NONE, so callers must
        /// check Connected as well.
        /// </summary>
        public DisconnectError DialNumber(Line a_objCurrentLine, string a_strPhoneNumber)
        {
            try
            {
                if(!m_blnConnected)
                {
                    m_enDisconnectErr = DisconnectError.NONE;
                    Tapi.LineErrReturn lne = m_objTapi.CheckLine(a_objCurrentLine);
                    if (lne != Tapi.LineErrReturn.LINEERR_OK)
                    {
                        a_objCurrentLine.LineClose();
                    }
                    intRequestID = m_objTapi.DialNumber(a_objCurrentLine, a_strPhoneNumber, out this.CallHandle);
                    if (intRequestID < 0)
                    {
                        // TAPI error codes have the high bit set, so a negative request ID is the
                        // error code itself, recovered by reinterpreting its bits.
                        lne = (Tapi.LineErrReturn)(uint)intRequestID;
                        ActivityFile.Instance.SaveLog("", a_strPhoneNumber, "Dialing Error :" + lne.ToString(), enActivityMessage.Error);
                        switch (lne)
                        {
                            case Tapi.LineErrReturn.LINEERR_INVALLINEHANDLE: m_enDisconnectErr = DisconnectError.LINEINVALIDHANDLE; break;
                            default: m_enDisconnectErr = DisconnectError.LINEERR; break;
                        }
                    }
                    else intDevice = (int)a_objCurrentLine.DeviceID;
                    // Waits up to 45 one-second ticks; the loop ends early when HandleConnect sets
                    // m_blnConnected or a call-state or line-reply event sets m_enDisconnectErr.
                    int intcount = 0;
                    TimeSpan tspan = new TimeSpan(0, 0, 1);
                    if (m_enDisconnectErr == DisconnectError.NONE)
                    {
                        while ((intcount < 45) && !m_blnConnected && m_enDisconnectErr == DisconnectError.NONE)
                        {
                            intcount++;
                            System.Threading.Thread.Sleep(tspan);
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                    if (m_blnConnected)
                    {
                        m_strDialledNumber = a_strPhoneNumber;
                        // Recording the number lets the parameterless HangUp accept this call.
                        m_objDialledCall.AddCall(intRequestID, a_strPhoneNumber);
                    }
                    else
                    {
                        // After an attempt that did not connect, keeps pumping messages until the
                        // Idle, Offering, Accepted, Connect or Disconnect handler clears the
                        // dialling flag.
                        while (m_blnDialling)
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
                return m_enDisconnectErr;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return DisconnectError.UNKNOWN;
        }
        /// <summary>
        /// Closes the given comm handle and then drops the given call. It only clears
        /// m_blnConnected and leaves this port's own handles and DialedCall unchanged;
        /// LINEERR_UNINITIALIZED signals a logged exception.
        /// </summary>
        public Tapi.LineErrReturn HangUp(IntPtr a_hPort, IntPtr a_intCallHandle)
        {
            try
            {
                Win32API.CloseHandle(a_hPort);
                Tapi.LineErrReturn lne = m_objTapi.HangUp(a_intCallHandle);
                m_blnConnected = false;
                return lne;
            }
            catch (Exception ex)
            {
                Error(ex);
            }
            return Tapi.LineErrReturn.LINEERR_UNINITIALIZED;
        }
        public void HangUp()
        {
            try
            {
                // The order is: TAPI hang-up, close the comm handle, base Disconnect, then zero
                // both handles so that a second call does nothing.
                if (m_objDialledCall.DialedNumber == m_strDialledNumber && CallHandle != System.IntPtr.Zero) // Ensure that we're attempting to hang up the correct line
                {
                    m_objTapi.HangUp(CallHandle);
                    Win32API.CloseHandle(m_hPort);
                    Disconnect();
                    m_hPort = CallHandle = System.IntPtr.Zero;
                    m_blnConnected = false;
                }
                
            }
            catch (Exception ex)
            {
                Error(ex);
            }
        }
        /// <summary>
        /// Uses the hidden-window option, so TAPI events arrive as window messages, which the
        /// DoEvents loops in DialNumber and WaitForConnection pump.
        /// </summary>
        public static Tapi.LineErrReturn Initialise()
        {
            return m_objTapi.Initialise(m_strName, 0x00020000, IntPtr.Zero, 
                Tapi.LineInitializeExOptions.LINEINITIALIZEEXOPTION_USEHIDDENWINDOW);
        }
	}
}
