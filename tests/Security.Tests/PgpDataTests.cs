/*
 * Checks how PGPFile tells public and secret keys, signatures, encrypted messages, revocations,
 * clearsigned text and plain text apart. Each check runs once through gpg and once through
 * PGPFile's own packet parser, chosen by the static UseInternalPacketParser flag. It also checks
 * how PgpParserStandard and PgpParserComplicated read armored text into a PgpBlock and verify its
 * base64 and CRC. Every input is made by gpg in a throwaway home, and blocks rebuilt by the
 * parsers are handed back to gpg to import.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PelreVel;
using PGPWhitespaceFixer;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class PgpDataTests
    {
        // PGPFile tells what a file or text holds, with gpg's and with its own packet parser.
        [Fact]
        public void PgpFileTellsWhatDataHolds()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Uma Data <uma@data.example>");
                // The signing commands below run after DefaultKey is set to the new key.
                home.DefaultKey = fpr;
                string publicKey = home.Gpg("--armor --export " + fpr);
                string secretKey = home.Gpg("--armor --passphrase \"\" --export-secret-keys " + fpr);
                string file = Path.Combine(home.Dir, "doc.txt");
                File.WriteAllText(file, "doc");
                string signature = home.Gpg("--armor --output - --detach-sign " + file);
                string message = home.Gpg("--armor --always-trust --recipient " + fpr + " --output - --encrypt " + file);
                // gpg's stored revocation certificate has a colon before its BEGIN line; removing
                // it yields plain armor.
                Func<string, string> revocationOf = f => File.ReadAllText(Path.Combine(home.Dir, "openpgp-revocs.d", f + ".rev")).Replace(":-----BEGIN", "-----BEGIN");
                string revocation = revocationOf(fpr);
                string binaryKey = Path.Combine(home.Dir, "key.gpg");
                home.Gpg("--output " + binaryKey + " --export " + fpr);
                string clearsigned = home.Gpg("--clearsign", "signed text\n");
                // The revocation in the new packet format: tag 0xC2 and a one-octet length.
                string edFpr = home.MakeKey("Ed New <ed@data.example>", "ed25519", "", "sign");
                string revFile = Path.Combine(home.Dir, "ed.rev");
                home.Gpg("--output " + revFile + " --dearmor", revocationOf(edFpr));
                byte[] rev = File.ReadAllBytes(revFile);
                // 0x88 is an old-format header: bits 10, tag 0010 (2, a signature) and length type
                // 00, a one-octet length. 0xC2 is bits 11 with tag 000010, the same tag in new
                // format. The next octet still reads as a one-octet length while it is below 192.
                Assert.Equal(0x88, rev[0]);
                rev[0] = 0xC2;
                // The CRC is recomputed over the changed bytes, or the armor would fail its
                // checksum.
                uint crc = new PgpBlock().CalcCRC(rev);
                // Base64 on a single unwrapped line, then = and the three CRC bytes, high byte
                // first.
                string newFormatRevocation = "-----BEGIN PGP PUBLIC KEY BLOCK-----\n\n" + Convert.ToBase64String(rev) + "\n=" +
                    Convert.ToBase64String(new[] { (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }) + "\n-----END PGP PUBLIC KEY BLOCK-----\n";

                foreach (bool internalParser in new[] { false, true })
                {
                    // The flag is static, so the finally block sets it back to false for the rest
                    // of the process.
                    PGPFile.UseInternalPacketParser = internalParser;
                    try
                    {
                        Assert.True(new PGPFile(publicKey).IsPublicKey);
                        Assert.True(new PGPFile(new FileInfo(binaryKey)).IsPublicKey);
                        Assert.True(new PGPFile(secretKey).IsSecretKey);
                        Assert.True(new PGPFile(signature).IsSignatureFile);
                        Assert.True(new PGPFile(message).IsEncrypted);
                        var revo = new PGPFile(revocation);
                        Assert.True(revo.IsRevoCert, "revocation, internal parser: " + internalParser);
                        Assert.False(revo.IsSignatureFile);
                        Assert.True(new PGPFile("just text").IsUnknown);
                        Assert.True(new PGPFile(clearsigned).IsSigned, "clearsigned, internal parser: " + internalParser);
                        Assert.True(new PGPFile(clearsigned.TrimEnd()).IsSigned, "clearsigned without final newline, internal parser: " + internalParser);
                        Assert.True(new PGPFile(newFormatRevocation).IsRevoCert, "new format revocation, internal parser: " + internalParser);
                    }
                    finally
                    {
                        PGPFile.UseInternalPacketParser = false;
                    }
                }
                // GnuPG.ListPackets on the armored bytes returns gpg's packet listing.
                Assert.Contains(":public key packet:", GnuPG.ListPackets(Encoding.ASCII.GetBytes(publicKey)));
            }
        }

        /// <summary>
        /// Runs one parser over the text into a new block and returns the block.
        /// </summary>
        private static PgpBlock Parse(IPgpParser parser, string text)
        {
            var block = new PgpBlock();
            parser.Parse(text, block);
            return block;
        }

        // The parsers repair an armored block whose whitespace was mangled and check its CRC.
        [Fact]
        public void ParsersRepairMangledArmorAndCheckCrc()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Vera Armor <vera@armor.example>");
                string armored = home.Gpg("--armor --export " + fpr);
                // The standard parser reads the lines as they are; the complicated one also
                // repairs whitespace that a mail client added or removed.
                string mangled = armored.Replace("\n", "  \r\n ").Replace("\r\n \r\n", "\r\n");
                var blocks = new[] { Parse(new PgpParserStandard(), armored), Parse(new PgpParserComplicated(), mangled) };
                foreach (var block in blocks)
                {
                    // Both the clean and the repaired block pass the base64 and CRC check, list a
                    // public key packet and import into a fresh home.
                    Assert.True(block.TestBase64AndCRC());
                    Assert.Contains(":public key packet:", block.ListPackets());
                    using (var other = new GpgHome())
                        Assert.Contains("imported: 1", other.GpgStatus("--import", block.ToString()));
                }

                string lines = armored.Replace("\r", "");
                // Drops the blank line between the armor header and the data.
                string noBlankLine = lines.Replace("-----\n\n", "-----\n");
                Assert.False(Parse(new PgpParserStandard(), noBlankLine).TestBase64AndCRC());
                Assert.True(Parse(new PgpParserComplicated(), noBlankLine).TestBase64AndCRC());
                // The first \n= starts the checksum line, and crcLine is the index of its =. The
                // line is rebuilt as =AAAA up to the next newline.
                int crcLine = lines.IndexOf("\n=") + 1;
                string wrongCrc = lines.Substring(0, crcLine) + "=AAAA" + lines.Substring(lines.IndexOf('\n', crcLine));
                var bad = new PgpBlock();
                new PgpParserStandard().Parse(wrongCrc, bad);
                // The wrong checksum fails the check even though the data is intact.
                Assert.False(bad.TestBase64AndCRC());
                // A short payload whose checksum fits at no offset is no block.
                Assert.False(new PgpParserComplicated().Parse("-----BEGIN PGP MESSAGE-----\nVersion: x\n\nAAAA\n=abcd\n-----END PGP MESSAGE-----\n", new PgpBlock()));
            }
        }
    }
}
