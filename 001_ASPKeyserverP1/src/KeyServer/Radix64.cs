using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PelreVel;

namespace KeyServer
{
    /// <summary>
    /// ASCII armor (RFC 4880, 6.2) of public key blocks.
    /// </summary>
    public static class Radix64
    {
        private const string PublicKeyFooter = "-----END PGP PUBLIC KEY BLOCK-----";

        /// <summary>
        /// The binary packets of all armored blocks, one after the other.
        /// </summary>
        public static byte[] CombineArmor(IEnumerable<string> armors)
        {
            MemoryStream packets = new MemoryStream();
            foreach (string armor in armors)
            {
                byte[] data = Dearmor(armor);
                packets.Write(data, 0, data.Length);
            }
            return packets.ToArray();
        }

        /// <summary>
        /// The binary content of one armored block: the base64 lines between the blank line after
        /// the armor headers and the CRC line.
        /// </summary>
        public static byte[] Dearmor(string armor)
        {
            StringBuilder body = new StringBuilder();
            bool inBlock = false, inBody = false;
            foreach (string rawLine in armor.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("-----BEGIN PGP"))
                    inBlock = true;
                else if (line.StartsWith("-----END PGP"))
                    break;
                else if (inBlock && !inBody && line.Length == 0)
                    inBody = true;
                else if (inBody && line.StartsWith("="))
                    break;
                else if (inBody)
                    body.Append(line);
            }
            return Convert.FromBase64String(body.ToString());
        }

        /// <summary>
        /// Armors the packets as one PGP PUBLIC KEY BLOCK with its CRC-24 line.
        /// </summary>
        public static string PublicKeyArmor(byte[] packets)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(GnuPG.GPG_PUBLICKEY_HEADER).Append("\n\n");
            string base64 = Convert.ToBase64String(packets);
            for (int i = 0; i < base64.Length; i += 64)
                builder.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append("\n");
            uint crc = Global.CalcCRC(packets);
            builder.Append("=").Append(Convert.ToBase64String(new[] { (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc })).Append("\n");
            builder.Append(PublicKeyFooter).Append("\n");
            return builder.ToString();
        }
    }
}
