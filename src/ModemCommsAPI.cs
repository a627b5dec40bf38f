using System.Windows.Forms;
using System.Security.Permissions;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// The ModemComms namespace provides an encapsulation
	/// of the interface for the APIs used to control modems.
	/// The current implementation provides an interface for a subset of the APIs needed for
	/// controlling a modem using the Microsoft TAPI APIs.
	/// </summary>
	public class ModemCommsAPI
	{
		/// <summary>
		/// Has no state or members; constructing it does nothing.
		/// </summary>
		public ModemCommsAPI()
		{
		}
	}
}
