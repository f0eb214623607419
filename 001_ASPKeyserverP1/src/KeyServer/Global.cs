/*
 * Static helpers shared by the pages and the key storage: Unix timestamps, writing UTF-8 text
 * straight to an HTTP response, separator-aware string building, hex decoding, a 24-bit CRC and
 * array slicing.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;

namespace KeyServer
{
    public static class Global
    {
        public static string ToUnixTimestamp(DateTime time)
        {
            // DateTime.MaxValue yields an empty string instead of a number.
            if (time == DateTime.MaxValue)
                return string.Empty;

            ulong unixtime;
            DateTime comparison = new DateTime(1970, 1, 1);
            TimeSpan dif = time.Subtract(comparison);

            // The cast drops fractional seconds, and DateTime.Kind is not looked at; e.g.
            // 1970-01-02 00:00:30.9 gives "86430".
            unixtime = (ulong)(dif.TotalSeconds);
            return unixtime.ToString();
        }
        public static void WriteStringToResponse(string msg, HttpResponse response)
        {
            if (msg == null)
            {
                // The status has to be set before writing, since the flush below can send the
                // headers.
                response.StatusCode = 500;
                msg = "500: Internal Server Error (This is a bug).";
            }

            byte[] data = Encoding.UTF8.GetBytes(msg);
            Stream stream = response.OutputStream;
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
        public static StringBuilder AppendWithSeperator(this StringBuilder builder, string toAppend, string seperator = ", ")
        {
            // The separator goes in only when the builder already holds text, so appending "a"
            // then "b" gives "a, b".
            if (builder.Length > 0)
                builder.Append(seperator);
            builder.Append(toAppend);
            return builder;
        }
        public static void WriteErrorDescription(HttpResponse response)
        {
            WriteStringToResponse(response.StatusCode.ToString() + "\tDescription: " + response.StatusDescription, response);
        }

        public static string RepeatString(string str, int timesToRepeat)
        {
            if (timesToRepeat < 0)
                throw new ArgumentException("cannot repeat a string negative times.");

            // Capacity is preset to the final length. For example, ("ab", 3) gives "ababab", and a
            // count of zero gives an empty string.
            StringBuilder builder = new StringBuilder(timesToRepeat * str.Length);
            for (int i = 0; i < timesToRepeat; i++)
            {
                builder.Append(str);
            }

            return builder.ToString();
        }
        public static byte[] HexToByte(string hex)
        {
            byte[] ret = new byte[hex.Length / 2];
            if (hex.Length % 2 != 0)
                throw new FormatException("HexToByte(string) will only accept complete bytes.");
            // Each byte comes from two hex digits in either case, so "0aFF" becomes {0x0A, 0xFF};
            // a non-hex pair makes Convert.ToByte throw.
            for (int i = 0; i < hex.Length; i += 2)
            {
                ret[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return ret;
        }
        public static uint CalcCRC(byte[] byData)
        {
            const uint crc24 = 0xB704CEu;
            uint ulCRC = crc24;

            // Do each byte in the array
            for (int i = 0; i < byData.Length; i++)
            {
                // Each byte is folded into the top eight bits of the 24-bit register and then
                // shifted out bit by bit. Whenever bit 24 is set, 0x1864CFB is XORed in, which
                // also clears that bit.
                ulCRC ^= (uint)byData[i] << 16;

                // Do each bit within the byte
                for (int j = 0; j < 8; j++)
                {
                    ulCRC <<= 1;
                    if ((ulCRC & 0x01000000) != 0)
                        ulCRC ^= 0x1864CFBu;
                }
            }
            return ulCRC & 0x00FFFFFF;
        }
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            // Array.Copy throws if index plus length reaches past the end of data.
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
