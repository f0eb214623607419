using System;
using System.Text;

namespace PGPWhitespaceFixer
{
	/// <summary>
	/// Rebuilds an armored block from damaged text by peeling off the header line, the footer line
	/// and the checksum in turn, then searching for the point where the payload starts so that its
	/// checksum matches.
	/// </summary>
	public class PgpParserComplicated : IPgpParser
	{

		/// <summary>
		/// Trimming with this set strips both ordinary and non-breaking spaces, which pasted or
		/// mail-rendered text often leaves around the armor lines.
		/// </summary>
		private char[] _charsToTrim = new char[] { ' ', ' ', '\t', '\n', '\r' }; // this includes space, NBSP, tab, CR, LF
		private const string cHeaderSeparator = "-----";

		private string[] _knownHeaderFields = new string[]{
			"Version:",
			"Comment:",
			"MessageID:",
			"Hash:",
			"Charset:"
		};

        #region IPgpParser Members

		/// <summary>
		/// Cuts the last "=" and the four characters after it off the end of the text and returns
		/// those five characters, such as "=abcd". Returns an empty string, leaving the text
		/// unchanged, when there is no "=" or fewer than four characters follow it.
		/// </summary>
		private string ExtractCRC(ref string rawData)
		{
			string result = string.Empty;

			// find last '=' 
			int iCRC = rawData.LastIndexOf("=", StringComparison.Ordinal);
			// If the "=" sits in the last four positions, five characters cannot be taken from it,
			// so this is treated as having no checksum.
			if (iCRC < 0 || iCRC >= rawData.Length - 4)
				return result;

			// extract CRC
			result = rawData.Substring(iCRC, 5);

			// truncate string before CRC
			rawData = rawData.Substring(0, iCRC);

			return result;
		}


		/// <summary>
		/// Returns true only when header, footer and checksum were all found and the payload
		/// decodes and matches the checksum. Header and footer are set on the block even when the
		/// result is false.
		/// </summary>
		public bool Parse(string rawData, PgpBlock pgpBlock)
		{

			// Tags are removed first so that markup between the dashes cannot break header
			// detection.
			rawData = RemoveHtmlTags(rawData);

			pgpBlock.BlockHeader = ExtractHeaderOrFooter(ref rawData);
            pgpBlock.BlockHeader = NormalizeHeaderOrFooter(pgpBlock.BlockHeader);

			bool bRecovered = IsPgpHeaderLine(pgpBlock.BlockHeader);

			if (bRecovered == true)
			{
				// The header has already been cut out of the text, so the next dash-delimited line
				// found is the footer.
				pgpBlock.BlockFooter = ExtractHeaderOrFooter(ref rawData);
				pgpBlock.BlockFooter = NormalizeHeaderOrFooter(pgpBlock.BlockFooter);
                bRecovered = IsPgpHeaderLine(pgpBlock.BlockFooter);
			}

			if (bRecovered == true)
			{
				// The footer must be removed before this step, or the last "=" could be found in
				// the footer text rather than in the checksum line.
				pgpBlock.Base64CRC = ExtractCRC(ref rawData);
				if (string. IsNullOrEmpty(pgpBlock.Base64CRC))
					bRecovered = false;
			}

            int headersEnd = -1;

			if (bRecovered)
			{
				// go backwards, find ':' and count following chars
				int iColon = rawData.LastIndexOf(":", StringComparison.Ordinal);

				// A colon means armor headers such as "Version:" come before the payload. The
				// payload start is unknown, so each offset after the colon is tried until the
				// checksum matches.
				if (iColon > 0)
				{
                    bRecovered = false;
					// we might have to skip some HTML-Tags
					for (int pos = 2; pos < 100 && iColon + pos <= rawData.Length && !bRecovered; pos++)
					{
						// Offset 2 skips the colon and at least one separator character. Offsets
						// up to 99 allow for leftover header text between the colon and the
						// payload, as far as the text goes.
						int length = rawData.Length-(iColon+pos);
						pgpBlock.Base64Data = new StringBuilder(rawData, iColon + pos, length, length);
                        bRecovered = pgpBlock.TestBase64AndCRC();
                        if (bRecovered)
                            headersEnd = iColon + pos;
					}
				}
				else
				{
					// Without a colon the whole remaining text is taken as payload, and no headers
					// are restored.
					pgpBlock.Base64Data = new StringBuilder(rawData);
					bRecovered = pgpBlock.TestBase64AndCRC();
				}
			}

            if (bRecovered && headersEnd >= 0)
            {
                // test for different headers
                string headers = rawData.Substring(0, headersEnd);
                RestoreHeaders(headers, pgpBlock);
            }
			// It was possible to parse the pgp data
			return bRecovered;
		}

        /// <summary>
        /// Splits the header text at each known field name and stores one key/value pair per field.
        /// Text before the first known field is dropped.
        /// </summary>
        private void RestoreHeaders(string headers, PgpBlock pgpBlock)
        {
            while (headers.Length > 0)
            {
                
                int currentField = -1;
                int followingField = -1;
                int fieldNumber = 0;

                // search field: the one that comes first in the text
                for(; fieldNumber < _knownHeaderFields.Length; fieldNumber++)
                    currentField = Earliest(currentField, headers.IndexOf(_knownHeaderFields[fieldNumber]));

                // no valid header found => exit
				if (currentField < 0)
					break;

                // search next field: the nearest one after it
                for (fieldNumber = 0; fieldNumber < _knownHeaderFields.Length; fieldNumber++)
                    followingField = Earliest(followingField, headers.IndexOf(_knownHeaderFields[fieldNumber], currentField + 1));

                // extract field
                string field;
                // followingField is searched from currentField+1, so it is never 0 here and this
                // test means another field was found.
                if (followingField > 0)
                {
                    field = headers.Substring(currentField, followingField - currentField);
                    headers = headers.Substring(followingField);
                }
                else
                {
                    field = headers.Substring(currentField);
                    headers = "";
                }

                // parse field and store results
                string key = "";
                string value = "";
                if (IsPgpHeaderComment(field, ref key, ref value))
                    pgpBlock.AddArmoredHeader(key, value);

            }
        }


		/// <summary>
		/// The smaller of two positions, where -1 means not found.
		/// </summary>
		private static int Earliest(int position, int found)
		{
			return found >= 0 && (position < 0 || found < position) ? found : position;
		}

		private static bool IsPgpHeaderLine(string line)
		{
            // Normalized lines contain " PGP " with spaces, for example "-----BEGIN PGP
            // MESSAGE-----".
            return (line != null && line.Trim().StartsWith(cHeaderSeparator) && line.Trim().EndsWith(cHeaderSeparator) && line.Contains(" PGP "));
		}

		private static bool IsPgpHeaderComment(string line, ref string key, ref string value)
		{
			int iColon = line.IndexOf(':');

			// A colon at position 0 would give an empty key, so such a field is rejected.
			if (iColon <= 0)
				return false;

            key = line.Substring(0, iColon);
            value = line.Substring(iColon + 1);

			return true;
		}

        #endregion

		/// <summary>
		/// Drops everything from "&lt;" through the next "&gt;". An unmatched "&lt;" drops the rest
		/// of the text.
		/// </summary>
		private static string RemoveHtmlTags(string textBlock)
		{
			// HTML - Tags identifizieren
			bool bInHtmlTag = false;
			StringBuilder sbResult = new StringBuilder();
			foreach (char ch in textBlock)
			{
				if (ch == '<')
				{
					bInHtmlTag = true;
				}
				else if (bInHtmlTag && ch == '>')
				{
					bInHtmlTag = false;
				}
				else if (!bInHtmlTag)
				{
					sbResult.Append(ch);
				}
			}
			return sbResult.ToString();
		}

		/// <summary>
		/// Removes the first "-----...-----" span from the text and returns it. The text is trimmed
		/// afterwards so that the next search and the checksum search see no edge whitespace.
		/// </summary>
		private string ExtractHeaderOrFooter(ref string textBlock)
		{
			string result = string.Empty;
			// Search for the Start of the Header
			int iFirstChar = textBlock.IndexOf(cHeaderSeparator, StringComparison.Ordinal);
			if (iFirstChar < 0)
				return result;

			// Search for the End of the Header
			int iLastChar = textBlock.IndexOf(cHeaderSeparator, iFirstChar+cHeaderSeparator.Length, StringComparison.Ordinal);
			// The search starts after the first separator, so 0 cannot occur here; this test only
			// rejects "not found".
			if (iLastChar <= 0)
				return result;

			// Header
			result = textBlock.Substring(iFirstChar, iLastChar - iFirstChar + cHeaderSeparator.Length);

			// And remove the Header from the orginal stream
			textBlock = textBlock.Substring(0, iFirstChar) + textBlock.Substring(iLastChar + cHeaderSeparator.Length);

			textBlock = textBlock.Trim(_charsToTrim);

			return result;

		}
		
		/// <summary>
		/// All whitespace is removed and the text upper-cased, then the standard spaces are put
		/// back. For example "-----begin pgp\nmessage-----" becomes "-----BEGIN PGP MESSAGE-----".
		/// </summary>
		private string NormalizeHeaderOrFooter(string headerFooter)
		{
			
			// normalize
			headerFooter = headerFooter.Trim(_charsToTrim);
			headerFooter = headerFooter.Replace("\r","");
			headerFooter = headerFooter.Replace("\n","");
			headerFooter = headerFooter.Replace("\t","");
			headerFooter = headerFooter.Replace(" ","");
			headerFooter = headerFooter.ToUpper();
			// The order matters. "PGPSIGNEDMESSAGE" is replaced before "PGPMESSAGE" would match
			// inside it; otherwise "PGP SIGNEDMESSAGE" would remain and never be fixed.
			headerFooter = headerFooter.Replace("BEGINPGP", "BEGIN PGP");
			headerFooter = headerFooter.Replace("ENDPGP", "END PGP");
			headerFooter = headerFooter.Replace("PGPSIGNATURE", "PGP SIGNATURE");
			headerFooter = headerFooter.Replace("PGPMESSAGE", "PGP MESSAGE");
			headerFooter = headerFooter.Replace("PGPSIGNEDMESSAGE", "PGP SIGNED MESSAGE");
			headerFooter = headerFooter.Replace("PGPPUBLICKEYBLOCK", "PGP PUBLIC KEY BLOCK");
			headerFooter = headerFooter.Replace("PGPPRIVATEKEYBLOCK", "PGP PRIVATE KEY BLOCK");
			headerFooter = headerFooter.Replace("PGPSECRETKEYBLOCK", "PGP SECRET KEY BLOCK");
			headerFooter = headerFooter.Replace("PGPARMOREDFILE", "PGP ARMORED FILE");
			
			return headerFooter;
		}

	}
}
