/*
 * Holds the parts of an ASCII-armored PGP block and writes them back out in order: header line,
 * optional clear text with separator, armor headers, blank line, Base64 payload, checksum line,
 * footer. TestBase64AndCRC checks a filled block by decoding the payload and comparing its CRC
 * with the checksum line.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace PGPWhitespaceFixer
{
	public class PgpBlock
	{


		public enum ESection
		{
			EWaitingForStart,
			EStartFound,
			ETextBlock,
			EBlockSeperator,
			EArmorHeader,
			EBase64Data,
			EBase64CRC,
			EFooter,
			EDone
		}
		private struct HeaderEntry
		{
			public string Key;
			public string Value;

			public HeaderEntry(string key, string value)
			{
				Key = key;
				Value = value;
			}
		};

		public string BlockHeader { get; set; }
		public string TextBlock { get; set; }
		public string BlockSeparator { get; set; }
		public string Base64CRC { get; set; }
		public string BlockFooter { get; set; }

		public StringBuilder Base64Data = new StringBuilder();
		private List<HeaderEntry> _armoredHeaders = new List<HeaderEntry>();

		/// <summary>
		/// True only when Base64Data decodes and the trimmed checksum line has exactly five
		/// characters, such as "=ABCD". The four characters after the first decode to three bytes,
		/// read big-endian (01 02 03 gives 0x010203), and this must equal CalcCRC of the payload. A
		/// decoding error or a null checksum line is caught and gives false.
		/// </summary>
		public bool TestBase64AndCRC()
		{
			bool bRecovered = false;

			byte[] txt = null;
			byte[] crcOrg = null;
			UInt32 crcProcessed = 0;

			try
			{
				txt = Convert.FromBase64String(Base64Data.ToString());

				if (Base64CRC.Length == 5)
				{
					crcOrg = Convert.FromBase64String(Base64CRC.Substring(1));

					if (crcOrg.Length == 3)
					{
						crcProcessed = crcOrg[2] + 256u * crcOrg[1] + 65536u * crcOrg[0];
					}
				}
			}
			catch 
			{
			}

			if (txt != null && crcOrg!= null)
			{
				UInt32 crcCalc = CalcCRC(txt);
				bRecovered = crcCalc == crcProcessed;
			}


			return bRecovered;
		}

	/// <summary>
	/// 24-bit CRC: each byte is XORed into bits 16 to 23 and then shifted out bit by bit, reducing
	/// whenever bit 24 is set.
	/// </summary>
	public UInt32 CalcCRC(byte[] byData)
	{
		UInt32 uiCrc = 0xB704CEu;
		for (int i = 0; i < byData.Length; i++)
		{
			uiCrc ^= (UInt32)(byData[i] << 16);
			for (int j = 0; j < 8; j++)
			{
				uiCrc <<= 1;
				if ((uiCrc & 0x1000000u) != 0)
					uiCrc ^= 0x1864CFBu;
			}
		}
		return uiCrc & 0xFFFFFFu;
	}
	public void SetCRCLine(string sLine)
	{
		Base64CRC = sLine.Trim();
	}
	public void AddArmoredHeader(string sKey, string sValue)
	{
		_armoredHeaders.Add( new HeaderEntry( sKey.Trim(), sValue.Trim()));
	}
		public string ListPackets()
		{
			byte[] bufferData = Convert.FromBase64String(Base64Data.ToString());
			
			PgpPacketParser packetParser = new PgpPacketParser(bufferData);

			return packetParser.ToString();
		}



		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(BlockHeader).Append(Environment.NewLine);
			if (String.IsNullOrEmpty(TextBlock) == false)
			{
				sb.Append(TextBlock).Append(Environment.NewLine);
				sb.Append(BlockSeparator).Append(Environment.NewLine);

			}

			foreach (HeaderEntry entry in _armoredHeaders)
				sb.Append(entry.Key).Append(": ").Append(entry.Value).Append(Environment.NewLine);
			
			sb.Append(Environment.NewLine);

			// No line break follows the data, so Base64Data must already end with one for the
			// checksum to start its own line.
			sb.Append(Base64Data);
			sb.Append(Base64CRC).Append(Environment.NewLine);
			sb.Append(BlockFooter).Append(Environment.NewLine);

			return sb.ToString();
		}
	}
}
