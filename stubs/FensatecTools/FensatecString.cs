// Stand-in for the maker's FensatecTools library, which cannot be had: a small working
// replacement with only the members that PelreVel calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace FensatecTools
{
    public static class FensatecString
    {
        /// <summary>
        /// Appends line to text, separated by CRLF when text is not empty.
        /// </summary>
        public static void AddLine(ref string text, string line)
        {
            text = string.IsNullOrEmpty(text) ? line : text + "\r\n" + line;
        }

        /// <summary>
        /// The whole line (without line break) that holds the character at index.
        /// </summary>
        public static string GetLine(string data, int index)
        {
            int start = index <= 0 ? 0 : data.LastIndexOf('\n', index - 1) + 1;
            int end = data.IndexOf('\n', index);
            if (end < 0)
                end = data.Length;
            return data.Substring(start, end - start).TrimEnd('\r');
        }

        public static List<string> GetLines(string data)
        {
            return GetLines(data, StringSplitOptions.None);
        }

        public static List<string> GetLines(string data, StringSplitOptions options)
        {
            if (data == null)
                return new List<string>();
            return data.Replace("\r\n", "\n").Split(new[] { '\n', '\r' }, options).ToList();
        }

        /// <summary>
        /// The fields of line from position start on (0 based), count of them, joined by the first separator.
        /// </summary>
        public static string GetLineInfoSplited(string line, char[] separators, int start, int count)
        {
            string[] fields = line.Split(separators);
            return string.Join(separators[0].ToString(), fields.Skip(start).Take(count));
        }

        /// <summary>
        /// The fields at the given positions (0 based), joined by the first separator; the whole line without positions.
        /// </summary>
        public static string GetLineInfoSplited(string line, char[] separators, int[] positions)
        {
            if (positions == null)
                return line;
            string[] fields = line.Split(separators);
            return string.Join(separators[0].ToString(), positions.Where(p => p >= 0 && p < fields.Length).Select(p => fields[p]));
        }

        public static string[] GetLineInfoObjects(string data, char[] separators, bool trim, StringSplitOptions options)
        {
            IEnumerable<string> parts = data.Split(separators);
            if (trim)
                parts = parts.Select(p => p.Trim());
            if (options == StringSplitOptions.RemoveEmptyEntries)
                parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        public static byte[] GetDataBetween(byte[] data, string start, string end)
        {
            return GetDataBetween(data, Encoding.ASCII.GetBytes(start), Encoding.ASCII.GetBytes(end));
        }

        /// <summary>
        /// The bytes between the first start marker and the next end marker after it; null when either is missing.
        /// </summary>
        public static byte[] GetDataBetween(byte[] data, byte[] start, byte[] end)
        {
            int from = IndexOf(data, 0, start);
            if (from < 0)
                return null;
            from += start.Length;
            int to = IndexOf(data, from, end);
            if (to < 0)
                return null;
            byte[] result = new byte[to - from];
            Array.Copy(data, from, result, 0, result.Length);
            return result;
        }

        public static int FindStringInArray(byte[] data, int start, string text)
        {
            return IndexOf(data, start, Encoding.ASCII.GetBytes(text));
        }

        private static int IndexOf(byte[] data, int start, byte[] pattern)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns every line break (LF, CR or CRLF) into CRLF.
        /// </summary>
        public static string MakeCorrectCrLn(string text)
        {
            if (text == null)
                return null;
            return Regex.Replace(text, "\r\n|\r|\n", "\r\n");
        }

        public static bool IsValidEmail(string address)
        {
            if (string.IsNullOrWhiteSpace(address) || address.Contains(" "))
                return false;
            try
            {
                return new MailAddress(address).Address == address;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// True when text holds %XX escapes (as HKP servers send user IDs).
        /// </summary>
        public static bool IsUrlEncoded(string text, Encoding encoding)
        {
            return text != null && Regex.IsMatch(text, "%[0-9A-Fa-f]{2}");
        }

        /// <summary>
        /// Decodes %XX escapes byte for byte; GetCorrectEncoded then reads the bytes.
        /// </summary>
        public static string UrlDecode(string text)
        {
            return HttpUtility.UrlDecode(text, Encoding.GetEncoding(28591));
        }

        /// <summary>
        /// Text from bytes: UTF-8 when they are valid UTF-8, else the system's code page.
        /// </summary>
        public static string GetCorrectEncoded(byte[] data)
        {
            try
            {
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Default.GetString(data);
            }
        }

        /// <summary>
        /// Decodes gpg's \xNN escapes and reads a string whose characters are single bytes as UTF-8.
        /// </summary>
        public static string GetCorrectEncoded(string text)
        {
            if (text == null)
                return null;
            string unescaped = Regex.Replace(text, @"\\x([0-9A-Fa-f]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
            if (unescaped.Any(c => c > 0xFF) || !unescaped.Any(c => c >= 0x80))
                return unescaped;
            return GetCorrectEncoded(unescaped.Select(c => (byte)c).ToArray());
        }
    }

    public static class FensatecListExtensions
    {
        public static void AddIfNotExists<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }
    }
}
