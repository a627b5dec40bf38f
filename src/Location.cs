using System;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// The Location Class wraps the TAPI LINELOCATIONENTRY struct. A Location object is
	/// obtained from a LocationCollection Instance.
	/// </summary>
	public class Location
	{
		internal int   permanentID           =0;
		internal string  name                =string.Empty;
		internal int   countryCode           =0;
		internal string  cityCode            =string.Empty;
		internal int   preferredCardID       =0;
		internal string  localAccessCode     =string.Empty;
		internal string  longDistanceAccessCode=string.Empty;
		internal string  tollPrefixList      =string.Empty;
		internal int   countryID             =0;
		internal int   options               =0;
		internal string  cancelCallWaiting   =string.Empty;

		public Location()
		{

		}

		public int PermanentID
		{
			get 
			{
				return permanentID;
			}
		}

		public override string ToString()
		{
			return name;
		}
	}
}
