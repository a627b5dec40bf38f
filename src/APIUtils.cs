/*
 * Converts between managed objects and raw byte arrays through unmanaged memory, so that
 * structures can be passed to Win32 calls and read back. RawSerialize marshals an object into a
 * temporary global-heap block and copies it out as bytes. GetSize reports the marshalled size that
 * such buffers need. subarray copies a slice through the same kind of block. The two string
 * helpers turn byte buffers into text: one decodes and stops at the first control character, the
 * other widens each byte to a char. All members are static and share no state.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Valmebex.ModemComms
{
	/// <summary>
	/// Used to convert structs to byte[] for running Win32 APIs.
	/// </summary>
	public class APIUtils
	{
		public APIUtils() {}

        //converts any high class object into an array of bytes
        public static byte[] RawSerialize(object anything)
        {
            // Marshal.SizeOf gives the unmanaged layout size, which can differ from the managed
            // size when fields marshal differently; the object's type must have a marshalable
            // layout.
            int rawsize = Marshal.SizeOf(anything);
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            // fDeleteOld is false because the freshly allocated block holds no earlier structure
            // whose owned fields would need freeing.
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawdatas = new byte[rawsize];
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdatas;
        }

        //converts any high class object into an array of bytes
        public static byte[] RawSerialize(object anything, int numBytes)
        {
            // The caller's byte count is used as given, so the returned array has exactly numBytes
            // bytes.
            int rawsize = numBytes;
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            Marshal.StructureToPtr(anything, buffer, false);
            byte[] rawdatas = new byte[rawsize];
            Marshal.Copy(buffer, rawdatas, 0, rawsize);
            Marshal.FreeHGlobal(buffer);
            return rawdatas;
        }

        //gets the size in bytes of a structure
        public static uint GetSize(object anything)
        {
            return (uint)Marshal.SizeOf(anything);
        }

        public static byte[] subarray(byte [] arr, int start, int len)
        {
            // Example: with a 10-byte arr, start 2 and len 3, the result holds the bytes at
            // indexes 2, 3 and 4.
            IntPtr buffer = Marshal.AllocHGlobal(len);
            Marshal.Copy(arr, start, buffer, len);
            byte[] subarr = new byte[len];
            Marshal.Copy(buffer, subarr, 0, len);
            Marshal.FreeHGlobal(buffer);
            return subarr;

        }
        public static string StringFromByteArray(byte[] arr, int offset, int len, Decoder dec)
        {
            // A zero length, an empty source array or a missing decoder all give null rather than
            // an empty string, so callers must check for null.
            if (len == 0 || arr.Length == 0)
            {
                return null;
            }
            if (dec == null)
            {
                return null;
            }
            StringBuilder sbBuffer = new StringBuilder(len);
            // GetCharCount sizes the char array to exactly what the decoder yields, which can be
            // fewer chars than len bytes for multi-byte encodings.
            int numChars = dec.GetCharCount(arr, offset, len);
            char[] chars = new char[numChars];
            dec.GetChars(arr, offset, len, chars, 0);

            for (int i = 0; i < numChars; ++i)
            {
                char currentChar = chars[i];
                // The first control character acts as the terminator: bytes 'A', 'B', 0, 'C'
                // decode to "AB".
                if (Char.GetUnicodeCategory(currentChar) != System.Globalization.UnicodeCategory.Control)
                    sbBuffer.Append(currentChar.ToString());
                else // end of string reached
                {
                    return sbBuffer.ToString();
                }
            }
            return sbBuffer.ToString();
        }
        public static string GetByteArrayToString(byte[] arr)
        {
            int len = arr.Length;
            StringBuilder sbBuffer = new StringBuilder(len);
            for (int i = 0; i < len; ++i)
            {
                // Each byte becomes the char with the same code (0 to 255), with no decoding, so
                // multi-byte text is not reassembled.
                sbBuffer.Append(Convert.ToChar(arr[i]));
            }
            return sbBuffer.ToString();
        }
	}
}
