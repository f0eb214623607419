using System;

namespace PGPWhitespaceFixer
{
    public class PgpParserStandard : IPgpParser
    {
        /// <summary>
        /// A state machine that walks the lines in order: wait for the BEGIN line, then armor
        /// headers up to the first blank line, then base64 data up to the "=" CRC line, then the
        /// END line. Returns true when the END line was reached.
        /// </summary>
        public bool Parse(string sRawData, PgpBlock block)
        {
            bool bHasPGPInformation = false;
            //supports windows and linux line endings
            var data = sRawData.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            PgpBlock.ESection section = PgpBlock.ESection.EWaitingForStart;

            // Input with four lines or fewer is left unparsed and the block stays empty.
            if (data.Length > 4) //armored files have at least five lines
            {
                //parse information
                for (int i = 0; i < data.Length; i++)
                {
                    var sLine = data[i];
                    var sHeader = "";
                    var sValue = "";

                    switch (section)
                    {
                        // No shown transition enters this state, and EDone has no case, so lines
                        // after the footer are ignored.
                        case PgpBlock.ESection.EBase64CRC:
                            break;

                        case PgpBlock.ESection.EWaitingForStart:
                            if (isPgpHeaderLine(sLine))
                            {
                                block.BlockHeader = sLine;
                                section = PgpBlock.ESection.EArmorHeader;
                            }
                            break;

                        case PgpBlock.ESection.EArmorHeader:
                            if (String.IsNullOrWhiteSpace(sLine))
                            {
                                section = PgpBlock.ESection.EBase64Data;
                                // The blank line only ends the headers and is not passed on as
                                // data.
                                continue;
                            }
                            if (isPgpHeaderComment(sLine, ref sHeader, ref sValue))
                            {
                                block.AddArmoredHeader(sHeader, sValue);
                            }
                            break;

                        case PgpBlock.ESection.EBase64Data:
                            // In this section any line starting with "=" is taken as the CRC, so
                            // data must not begin with it.
                            if (sLine.StartsWith("="))
                            {
                                block.SetCRCLine(sLine);
                                section = PgpBlock.ESection.EFooter;
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(sLine))
                                {
                                    continue;
                                }
                                // Lines are rejoined with the platform newline, so LF input comes
                                // out with CRLF.
                                block.Base64Data.Append(sLine).Append(Environment.NewLine);
                            }
                            break;

                        case PgpBlock.ESection.EFooter:
                            if (isPgpHeaderLine(sLine))
                            {
                                block.BlockFooter = sLine;
                                section = PgpBlock.ESection.EDone;
                                bHasPGPInformation = true;
                            }
                            break;
                    }
                }
            }
            return bHasPGPInformation;
        }

        private bool isPgpHeaderLine(string sLine)
        {
            return sLine.StartsWith("-----") && sLine.EndsWith("-----") && sLine.Contains(" PGP ");
        }

        private bool isPgpHeaderComment(string sLine, ref string sKey, ref string sValue)
        {
            bool bResult = false;
            var iIndex = sLine.IndexOf(':');
            // A colon at position 0 gives an empty key and is not a header.
            if (iIndex > 0)
            {
                sKey = sLine.Substring(0, iIndex);
                sValue = sLine.Substring(iIndex + 1);
                bResult = true;
            }
            return bResult;
        }

    }

}
