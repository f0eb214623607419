/*
 * Tests the static GnuPG wrapper end to end against a real gpg. Each test that needs keys builds a
 * fresh GpgHome, whose constructor points the static GnuPG.ConfigDataCallBack at that home. It
 * then makes keys with gpg itself, calls the wrapper, and checks the output with gpg or with the
 * wrapper's status enums. The callback's lambda reads the home's Passphrase and DefaultKey when it
 * runs, not when it is set, so changing them partway through a test affects later calls. The last
 * two tests only parse text and use no home.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using PelreVel;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another. Here that matters because every
    /// GpgHome replaces the static config callback, and one test also sets process-wide XDG
    /// variables.
    /// </summary>
    [Collection("gpg")]
    public class CryptoTests
    {
        /// <summary>
        /// The same value protects Alice's key and is handed to the wrapper as its passphrase, so
        /// signing as Alice succeeds until a test changes it.
        /// </summary>
        private const string AlicePass = "alice-secret";

        /// <summary>
        /// Alice (with a passphrase, the default key) and Bob (without one) in one home.
        /// </summary>
        private static GpgHome TwoKeys(out string alice, out string bob)
        {
            // Alice is made first and becomes the default key, so wrapper signatures are hers.
            // Bob's key has no passphrase, so gpg can decrypt to him directly.
            var home = new GpgHome();
            alice = home.MakeKey("Alice Crypto <alice@crypto.example>", "rsa2048", AlicePass);
            bob = home.MakeKey("Bob Crypto <bob@crypto.example>");
            home.DefaultKey = alice;
            home.Passphrase = AlicePass;
            return home;
        }

        // Encrypt text to others, to oneself and signed.
        [Fact]
        public void EncryptsTextForRecipients()
        {
            using (var home = TwoKeys(out string alice, out string bob))
            {
                // A v4 fingerprint has 40 hex digits, and its last 16 (from index 24 on) are the
                // long key ID that --list-packets prints for the recipient.
                GnuPG.Encrypt(new[] { bob }, "hello bob", out string encrypted, false);
                Assert.Equal(GnuPG.GPGInfo.Encrypted, GnuPG.CheckPGPStyle(encrypted));
                string packets = GnuPG.ListPackets(Encoding.ASCII.GetBytes(encrypted));
                Assert.Contains("keyid " + bob.Substring(24), packets);
                Assert.Equal("hello bob", home.Gpg("--decrypt", encrypted).Trim());
                // Text indented in a mail from its first line on loses the indentation before gpg sees it.
                string indented = string.Join("\r\n", encrypted.Replace("\r", "").TrimEnd().Split('\n').Select(l => "  " + l));
                // Decrypt is private, so reflection calls it. With reflection, out parameters come
                // back in the argument array, which is why the plain text is read from args[1]
                // afterwards.
                var args = new object[] { indented, null, null, null, null, 0, false };
                typeof(GnuPG).GetMethod("Decrypt", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
                Assert.Equal("hello bob", ((string)args[1]).Trim());

                // Encrypted to Alice only. The GOODSIG check shows the wrapper also signed the
                // message, using the default key and its passphrase.
                GnuPG.Encrypt(new[] { alice }, "note to self", out encrypted, true);
                string status = home.Gpg("--passphrase " + AlicePass + " --status-fd 1 --decrypt", encrypted);
                Assert.Contains("note to self", status);
                Assert.Contains("[GNUPG:] GOODSIG " + alice.Substring(24), status);
            }
        }

        // Files, armored and binary, signed or not, decrypted under their real name.
        [Fact]
        public void EncryptsAndDecryptsFiles()
        {
            using (var home = TwoKeys(out string alice, out string bob))
            {
                byte[] plain = Encoding.UTF8.GetBytes("report body\n");
                string armored = Path.Combine(home.Dir, "report.txt.asc");
                GnuPG.EncryptFile(new[] { bob }, plain, true, true, false, armored, "report.txt");
                Assert.StartsWith("-----BEGIN PGP MESSAGE-----", File.ReadAllText(armored));
                byte[] data = File.ReadAllBytes(armored);
                // The name given at encryption is stored in the data and read back without
                // decrypting.
                Assert.Equal("report.txt", GnuPG.GetRealFileName(data));

                // The returned info holds the status text, with "@@@" as the separator that the
                // status-evaluation test splits on.
                string info = GnuPG.DecryptFile(data, out string decrypted, out GnuPG.EncryptionInfo ei, out GnuPG.SignInfo si);
                Assert.Equal(GnuPG.EncryptionInfo.EncryptionOK, ei);
                Assert.Equal(GnuPG.SignInfo.SignOK, si);
                Assert.Equal("report.txt", Path.GetFileName(decrypted));
                Assert.Equal(plain, File.ReadAllBytes(decrypted));
                Assert.Contains("@@@", info);

                string binary = Path.Combine(home.Dir, "data.bin.gpg");
                GnuPG.EncryptFile(new[] { bob }, plain, false, false, false, binary, "data.bin");
                // An OpenPGP binary packet's first byte always has bit 7 set. Armored output
                // starts with '-' (0x2D), which lacks that bit, so this shows the output was not
                // armored.
                Assert.True((File.ReadAllBytes(binary)[0] & 0x80) != 0);
                string path = GnuPG.DecryptFile(File.ReadAllBytes(binary), "data.bin");
                Assert.Equal(plain, File.ReadAllBytes(path));
                GnuPG.DecryptFile(File.ReadAllBytes(binary), out decrypted, out ei, out si);
                Assert.Equal(GnuPG.SignInfo.NotSigned, si);
                // Data with no name to be read decrypts to nothing.
                Assert.Equal("", GnuPG.DecryptFile(Encoding.ASCII.GetBytes("no pgp data"), null));
            }
        }

        // DecryptFileShow hands the decrypted file to the desktop's opener (xdg-open, under
        // Xvfb), which starts the application associated with text files: here one that notes it.
        [Fact]
        public void DecryptFileShowOpensTheDecryptedFile()
        {
            using (var home = TwoKeys(out string alice, out string bob))
            {
                string noted = Path.Combine(home.Dir, "opened.txt");
                string opener = Path.Combine(home.Dir, "opener");
                // The opener is a shell script that copies the file it is given to opened.txt, so
                // the test can see what was opened.
                File.WriteAllText(opener, "#!/bin/sh\ncat \"$1\" > " + noted + "\n");
                System.Diagnostics.Process.Start("chmod", "+x " + opener).WaitForExit();
                Directory.CreateDirectory(Path.Combine(home.Dir, "data", "applications"));
                File.WriteAllText(Path.Combine(home.Dir, "data", "applications", "noter.desktop"),
                    "[Desktop Entry]\nType=Application\nName=Noter\nExec=" + opener + " %f\nMimeType=text/plain;\n");
                Directory.CreateDirectory(Path.Combine(home.Dir, "config"));
                File.WriteAllText(Path.Combine(home.Dir, "config", "mimeapps.list"), "[Default Applications]\ntext/plain=noter.desktop\n");
                // xdg-open looks for .desktop files under XDG_DATA_HOME/applications and for
                // defaults in XDG_CONFIG_HOME/mimeapps.list. Setting these variables on this
                // process makes the opener it starts use the noter entry.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home.Dir, "data"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home.Dir, "config"));
                string encrypted = Path.Combine(home.Dir, "letter.txt.gpg");
                GnuPG.EncryptFile(new[] { bob }, Encoding.ASCII.GetBytes("dear bob"), false, false, false, encrypted, "letter.txt");

                GnuPG.DecryptFileShow(File.ReadAllBytes(encrypted), null);
                // The opener runs without being waited on, so the test polls up to 100 times at
                // 100 ms, about 10 seconds, for the noted file.
                for (int i = 0; i < 100 && !File.Exists(noted); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Equal("dear bob", File.ReadAllText(noted));
                GnuPG.StopTimerRemoveTempFiles(true);
            }
        }

        // Clear-sign text, sign files, verify attached and detached signatures.
        [Fact]
        public void SignsAndVerifies()
        {
            using (var home = TwoKeys(out string alice, out string bob))
            {
                GnuPG.Sign("signed words", out string signed);
                Assert.Equal(GnuPG.GPGInfo.Signed, GnuPG.CheckPGPStyle(signed, false));
                Assert.Contains("[GNUPG:] GOODSIG " + alice.Substring(24), home.Gpg("--status-fd 1 --verify", signed));

                string file = Path.Combine(home.Dir, "contract.txt");
                File.WriteAllText(file, "terms");
                // With true, the detached signature goes to file + ".sig", which is the path the
                // checks below read.
                GnuPG.SignFile(file, true);
                GnuPG.VerifyFile(file + ".sig", file, out GnuPG.SignInfo si, out string info);
                Assert.Equal(GnuPG.SignInfo.SignOK, si);
                // Changing the signed file after signing must turn the same detached signature
                // bad.
                File.WriteAllText(file, "other terms");
                GnuPG.VerifyFile(file + ".sig", file, out si, out info);
                Assert.Equal(GnuPG.SignInfo.SignBad, si);
                // Signing again replaces the old signature.
                GnuPG.SignFile(file, true);
                GnuPG.VerifyFile(file + ".sig", file, out si, out info);
                Assert.Equal(GnuPG.SignInfo.SignOK, si);

                string attached = Path.Combine(home.Dir, "attached.gpg");
                // gpg itself makes the signature here, so the one-argument VerifyFile is tested on
                // a signature the wrapper did not write.
                home.Gpg("--passphrase " + AlicePass + " --output " + attached + " --sign " + file);
                GnuPG.VerifyFile(attached, out si);
                Assert.Equal(GnuPG.SignInfo.SignOK, si);
            }
        }

        [Fact]
        public void WrongPassphraseFailsSigningAndDecryption()
        {
            using (var home = TwoKeys(out string alice, out string bob))
            {
                string file = Path.Combine(home.Dir, "secret.gpg");
                GnuPG.EncryptFile(new[] { alice }, Encoding.ASCII.GetBytes("x"), false, false, false, file, "secret.txt");
                // GpgHome is built without passphrase caching, so gpg-agent does not reuse the
                // right passphrase from the encryption step, and the wrong one is really checked.
                home.Passphrase = "wrong";
                var ex = Assert.ThrowsAny<Exception>(() => GnuPG.Sign("text", out string signed));
                Assert.Contains("[GNUPG:] FAILURE sign", ex.Message);
                // Decryption does not throw like Sign does. It reports failure through ei and
                // leaves no output file behind.
                GnuPG.DecryptFile(File.ReadAllBytes(file), out string decrypted, out GnuPG.EncryptionInfo ei, out GnuPG.SignInfo si, null, "secret.txt.gpg");
                Assert.Equal(GnuPG.EncryptionInfo.EncryptionFailed, ei);
                Assert.False(File.Exists(decrypted));
            }
        }

        [Fact]
        public void StatusEvaluationClassifiesSignaturesEncryptionAndPassphrases()
        {
            // Each call parses gpg status lines only, so no gpg home or keys are involved.
            GnuPG.EvalStatusInfo("[GNUPG:] NEWSIG\n[GNUPG:] GOODSIG 1122334455667788 Alice <a@x>\n[GNUPG:] TRUST_ULTIMATE\n", out var ei, out var si);
            Assert.Equal(GnuPG.SignInfo.SignOK, si);
            Assert.Equal(GnuPG.EncryptionInfo.NotEncrypted, ei);
            string info = GnuPG.EvalStatusInfo("[GNUPG:] BADSIG 1122334455667788 Alice <a@x>\n", out ei, out si);
            Assert.Equal(GnuPG.SignInfo.SignBad, si);
            Assert.Contains("1122334455667788 Alice <a@x>", info.Split(new[] { "@@@" }, StringSplitOptions.None)[0]);
            // ERRSIG together with NO_PUBKEY means the signature could not be checked because the
            // key is missing, which is reported as unknown rather than bad.
            GnuPG.EvalStatusInfo("[GNUPG:] ERRSIG 1122334455667788 1 8 00 1700000000 9\n[GNUPG:] NO_PUBKEY 1122334455667788\n", out ei, out si);
            Assert.Equal(GnuPG.SignInfo.SignUnknown, si);
            GnuPG.EvalStatusInfo("[GNUPG:] DECRYPTION_OKAY\n[GNUPG:] GOODSIG 1 A\n", out ei, out si);
            Assert.Equal(GnuPG.EncryptionInfo.EncryptionOK, ei);
            // A BAD_PASSPHRASE line wins over a later DECRYPTION_OKAY line, and it also marks the
            // signature as bad.
            GnuPG.EvalStatusInfo("[GNUPG:] BAD_PASSPHRASE 1122334455667788\n[GNUPG:] DECRYPTION_OKAY\n", out ei, out si);
            Assert.Equal(GnuPG.EncryptionInfo.EncryptionFailed, ei);
            Assert.Equal(GnuPG.SignInfo.SignBad, si);
            GnuPG.EvalStatusInfo("[GNUPG:] INV_RECP 1 bob@x\n", out ei, out si);
            Assert.Equal(GnuPG.EncryptionInfo.EncryptionFailed, ei);
            GnuPG.EvalStatusInfo("[GNUPG:] BEGIN_ENCRYPTION 2 9\n[GNUPG:] END_ENCRYPTION\n", out ei, out si);
            Assert.Equal(GnuPG.EncryptionInfo.EncryptionOK, ei);
            // A sign FAILURE after BEGIN_SIGNING counts as a bad signature.
            GnuPG.EvalStatusInfo("[GNUPG:] BEGIN_SIGNING H10\n[GNUPG:] FAILURE sign 67108875\n", out ei, out si);
            Assert.Equal(GnuPG.SignInfo.SignBad, si);
            GnuPG.EvalStatusInfo("[GNUPG:] NODATA 1\n", out ei, out si);
            Assert.Equal(GnuPG.EncryptionInfo.EncryptionFailed, ei);
        }

        [Fact]
        public void CheckPgpStyleTellsSignedEncryptedAndNone()
        {
            const string signed = "-----BEGIN PGP SIGNED MESSAGE-----\r\nHash: SHA256\r\n\r\nx\r\n";
            // With false, the signed header must be at the start of the text. With the default, a
            // header on a later line, such as after a quoted line, is also found.
            Assert.Equal(GnuPG.GPGInfo.Signed, GnuPG.CheckPGPStyle(signed, false));
            Assert.Equal(GnuPG.GPGInfo.Signed, GnuPG.CheckPGPStyle("> quoted\n" + signed));
            Assert.Equal(GnuPG.GPGInfo.None, GnuPG.CheckPGPStyle("> quoted\n" + signed, false));
            // An encrypted block counts wherever its header appears in the text.
            Assert.Equal(GnuPG.GPGInfo.Encrypted, GnuPG.CheckPGPStyle("text\n-----BEGIN PGP MESSAGE-----\nabc"));
            Assert.Equal(GnuPG.GPGInfo.Encrypted, GnuPG.CheckPGPStyle("-----BEGIN PGP MESSAGE-----"));
            Assert.Equal(GnuPG.GPGInfo.None, GnuPG.CheckPGPStyle("plain text"));
            Assert.Equal(GnuPG.GPGInfo.None, GnuPG.CheckPGPStyle(" "));
        }
    }
}
