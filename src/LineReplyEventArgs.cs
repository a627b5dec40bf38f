/*
 * Carries an asynchronous TAPI reply: the request ID, plus its raw result, which is also exposed
 * as a line error code.
 */
using System;

namespace Valmebex.ModemComms
{
	public class LineReplyEventArgs : EventArgs
	{
		public readonly UInt32 IDRequest;
		public readonly UInt32 status;
        public readonly Tapi.LineErrReturn LineError;
		public LineReplyEventArgs(UInt32 request, UInt32 stat)
		{
			IDRequest = request;
            status = stat;
            LineError = (Tapi.LineErrReturn)stat;
		}
	}
}
