using System;
using System.IO;
using System.Linq;
using System.Text;
using PelreVel;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyManagementTests
    {
        private readonly KeyServerFixture _server;

        public KeyManagementTests(KeyServerFixture server)
        {
            _server = server;
        }

        // Search, receive and send keys with this project's key server on 127.0.0.1.
        [Fact]
        public void ExchangesKeysWithTheKeyServer()
        {
            string keyserver = "hkp://" + _server.BaseUrl.Substring(7);
            string fpr;
            using (var sender = new GpgHome())
            {
                fpr = sender.MakeKey("Cleo Exchange <cleo@exchange.example>");
                Assert.True(GnuPG.ExportPublicKeysToServer(fpr, out string sent, keyserver));
                Assert.Contains(fpr.Substring(24), _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=cleo@exchange.example")));
            }
            using (var receiver = new GpgHome())
            {
                var found = GnuPG.ListPublicKeysFormServer("cleo@exchange.example", keyserver);
                Assert.Equal(fpr.Substring(24), found.Single().LongKeyID);
                Assert.Equal("Cleo Exchange <cleo@exchange.example>", found.Single().UserID.Value);

                Assert.True(GnuPG.ImportPublicKeysFromServer(fpr, out string info, keyserver));
                Assert.Equal(fpr, GnuPGKeyList.PublicKeys("cleo@exchange.example").Single().Fingerprint);

                string other = Path.Combine(receiver.Dir, "other");
                var keys = GnuPG.ImportPublicKeysFromServer(fpr, keyserver, other);
                Assert.Equal(fpr, keys.Single().Fingerprint);
                Assert.False(GnuPG.ImportPublicKeysFromServer("0x0123456789ABCDEF", out info, keyserver));
            }
        }

        private static string Colons(GpgHome home, string key)
        {
            return home.Gpg("--with-colons --fixed-list-mode --list-keys " + key);
        }

        // A generated pair lands in the caller's keyring with its passphrase and expiry.
        [Fact]
        public void GeneratesKeyPair()
        {
            // gpg signs the new subkey with the passphrase it has just been given, from the agent's cache.
            using (var home = new GpgHome(true))
            {
                var pair = new KeyPair("wanda@gen.example", "Wanda Gen", null, null) { Algorithm = Algorithm.RSA, SubKeyAlgorithm = Algorithm.RSA };
                Assert.True(GnuPG.GenerateKeyPair(ref pair, "wanda-pass", "2y", "test key"));
                string colons = Colons(home, "wanda@gen.example");
                Assert.Contains("Wanda Gen (test key) <wanda@gen.example>", colons);
                Assert.StartsWith("pub:u:2048:1:", colons.Split('\n').First(l => l.StartsWith("pub:")));
                Assert.NotEqual("", colons.Split('\n').First(l => l.StartsWith("pub:")).Split(':')[6]);
                Assert.StartsWith("sub:u:2048:1:", colons.Split('\n').First(l => l.StartsWith("sub:")));
                Assert.EndsWith(pair.ShortKeyID, home.Fingerprint("wanda@gen.example"));
                Assert.Contains(home.Fingerprint("wanda@gen.example") + ":6:", home.Gpg("--export-ownertrust"));
                Assert.Contains("sec", home.Gpg("--list-secret-keys wanda@gen.example"));
                home.Gpg("--passphrase wanda-pass --output /dev/null --clearsign --local-user wanda@gen.example", "text");
            }
        }

        // Trust, sign (local and exportable), change passphrase, expiry, disable, enable, export secret key.
        [Fact]
        public void EditsKeys()
        {
            using (var home = new GpgHome())
            {
                string me = home.MakeKey("Xena Edit <xena@edit.example>", "rsa2048", "xena-pass");
                string other = home.MakeKey("Yuri Other <yuri@edit.example>");
                home.Passphrase = "xena-pass";
                home.DefaultKey = me;

                GnuPG.TrustPublicKey(other, ETrustLevel.Marginal);
                Assert.Contains(other + ":4:", home.Gpg("--export-ownertrust"));
                GnuPG.TrustPublicKey(other, ETrustLevel.NoTrust);
                Assert.Contains(other + ":3:", home.Gpg("--export-ownertrust"));

                GnuPG.SignPublicKey(other, me, true, ESignLevel.NormalChecked);
                string sigs = home.Gpg("--with-colons --list-sigs " + other);
                Assert.Contains(":" + me.Substring(24) + ":", sigs);
                Assert.Contains(":12l:", sigs);
                string third = home.MakeKey("Zack Third <zack@edit.example>");
                home.Gpg("--quick-add-uid " + third + " \"Zack Work <zack@work.example>\"");
                GnuPG.SignPublicKey(third, me, false, ESignLevel.ExcesiveChecked);
                Assert.Equal(2, home.Gpg("--with-colons --list-sigs " + third).Split('\n').Count(l => l.Contains(":13x:") && l.Contains(me.Substring(24))));

                GnuPG.SetExpireDate(me, DateTime.Now.AddDays(30));
                string expires = Colons(home, me).Split('\n').First(l => l.StartsWith("pub:")).Split(':')[6];
                Assert.InRange(Key.StringToDateTime(expires), DateTime.UtcNow.AddDays(29), DateTime.UtcNow.AddDays(31));
                GnuPG.SetExpireDate(me, null);
                Assert.Equal("", Colons(home, me).Split('\n').First(l => l.StartsWith("pub:")).Split(':')[6]);

                GnuPG.DisableKey(other);
                Assert.Contains("D", Colons(home, other).Split('\n').First(l => l.StartsWith("pub:")).Split(':')[11]);
                Assert.True(((PrimaryPublicKey)GnuPGKeyList.PublicKeys(other).Single()).Disabled);
                GnuPG.EnableKey(other);
                Assert.DoesNotContain("D", Colons(home, other).Split('\n').First(l => l.StartsWith("pub:")).Split(':')[11]);

                GnuPG.ChangePassphrase(me, "xena-pass", "new-pass");
                home.Gpg("--passphrase new-pass --output /dev/null --clearsign --local-user " + me, "text");
                home.Passphrase = "new-pass";

                string secret = GnuPG.ExportSecretKey(me);
                Assert.StartsWith("-----BEGIN PGP PRIVATE KEY BLOCK-----", File.ReadAllText(secret));
            }
        }

        // Revocation certificate, read and imported.
        [Fact]
        public void RevokesKeys()
        {
            using (var home = new GpgHome())
            {
                string me = home.MakeKey("Zoe Revoke <zoe@revoke.example>", "rsa2048", "zoe-pass");
                home.Passphrase = "zoe-pass";
                string cert = GnuPG.CreateRevocationCertificate(GnuPGKeyList.SecretKeys(me).Single(), "lost my laptop", 1);
                Assert.Contains("-----BEGIN PGP PUBLIC KEY BLOCK-----", File.ReadAllText(cert));
                string packets = GnuPG.ListPackets(File.ReadAllBytes(cert));
                var revoke = new RevokeCert(packets.Substring(packets.IndexOf(":signature packet:")), cert);
                Assert.Equal(me.Substring(24), revoke.LongKeyID);
                Assert.Equal(ERevoReasonCategory.KeyCompromised, revoke.ReasonCategory);
                Assert.Equal("lost my laptop", revoke.Reason);

                string byFingerprint = GnuPG.CreateRevocationCertificate(me, "superseded");
                Assert.Contains("(revocation reason 0x00 (superseded))", GnuPG.ListPackets(File.ReadAllBytes(byFingerprint)));
                Assert.True(GnuPG.ImportRevCert(cert, out string info));
                Assert.StartsWith("pub:r:", Colons(home, me).Split('\n').First(l => l.StartsWith("pub:")));
                Assert.True(((PrimaryPublicKey)GnuPGKeyList.PublicKeys(me).Single()).Revoked);
            }
        }

        [Fact]
        public void RevocationReasonsReadAsTheirCategories()
        {
            foreach (var (code, category) in new[] { ("0x00", ERevoReasonCategory.NoReason), ("0x01", ERevoReasonCategory.KeySuperseded),
                ("0x02", ERevoReasonCategory.KeyCompromised), ("0x03", ERevoReasonCategory.KeyNoLongerUsed) })
            {
                var cert = new RevokeCert(":signature packet: algo 1, keyid 1122334455667788\n\tversion 4, created 1797206400, md5len 0, sigclass 0x20\n" +
                    "\thashed subpkt 29 len 9 (revocation reason " + code + " (gone))\n\tsubpkt 16 len 8 (issuer key ID 1122334455667788)\n", "x.rev");
                Assert.Equal(category, cert.ReasonCategory);
                Assert.Equal("gone", cert.Reason);
                Assert.Equal("55667788", cert.IssuerShortKeyID);
            }
            Assert.Throws<ArgumentException>(() => new RevokeCert(":public key packet:", "x"));
        }

        // Keyring backup restores keys and owner trust into an empty home.
        [Fact]
        public void BacksUpAndRestoresKeyring()
        {
            string backup = Path.Combine(Path.GetTempPath(), "bk" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(backup);
            try
            {
                string me, other;
                using (var home = new GpgHome())
                {
                    me = home.MakeKey("Abe Backup <abe@backup.example>", "rsa2048", "abe-pass");
                    home.Passphrase = "abe-pass";
                    other = home.MakeKey("Bea Backup <bea@backup.example>");
                    home.Gpg("--import-ownertrust", other + ":5:\n");
                    GnuPG.ExportKeyringData(backup);
                }
                using (var empty = new GpgHome { Passphrase = "abe-pass" })
                {
                    GnuPG.ImportKeyringData(backup);
                    Assert.Contains(me, empty.Gpg("--with-colons --list-secret-keys"));
                    Assert.Contains(other + ":5:", empty.Gpg("--export-ownertrust"));
                }
            }
            finally
            {
                Directory.Delete(backup, true);
            }
        }

        // gpg facts.
        [Fact]
        public void TellsGpgFacts()
        {
            using (var home = new GpgHome())
            {
                File.AppendAllText(Path.Combine(home.Dir, "gpg.conf"), "group friends = alice@example.org bob@example.org\ngroup <Team> = Carl@Example.org\n");
                Assert.Equal(new Version(2, 2), new Version(GnuPG.GetVersion(null, null, true).Major, GnuPG.GetVersion().Minor));
                Assert.Contains("gpg (GnuPG) 2.2", GnuPG.GetVersionString());
                var groups = GnuPG.GetConfiguredGroups();
                Assert.Equal(new[] { "alice@example.org", "bob@example.org" }, groups["friends"].OrderBy(m => m));
                Assert.Equal(new[] { "carl@example.org" }, groups["team"]);
                Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "gnupg"), GnuPG.GetHomeDir());
            }
        }

        // The agent, started with the caller's settings and closed; without a forced
        // restart the check asks WMI, which Mono lacks: gpg then starts its agent itself.
        [Fact]
        public void StartsAndClosesTheAgent()
        {
            using (var home = new GpgHome())
            {
                Directory.CreateDirectory(Path.Combine(home.Dir, "bin"));
                foreach (string name in new[] { "gpg", "gpg-agent" })
                    System.Diagnostics.Process.Start("ln", "-s /usr/bin/" + name + " " + Path.Combine(home.Dir, "bin", name == "gpg" ? "gpg" : "gpg-agent.exe")).WaitForExit();
                home.BinDirectory = Path.Combine(home.Dir, "bin");

                GnuPG.StartGpgAgent(true);
                Assert.Contains("--allow-preset-passphrase", Pgrep(home.Dir));
                GnuPG.CloseGpgAgent();
                Assert.DoesNotContain("--allow-preset-passphrase", Pgrep(home.Dir));
                GnuPG.StartGpgAgent();
                home.MakeKey("Dora Agent <dora@agent.example>");
            }
        }

        private static string Pgrep(string homeDir)
        {
            System.Threading.Thread.Sleep(500);
            var psi = new System.Diagnostics.ProcessStartInfo("pgrep", "-af gpg-agent") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = System.Diagnostics.Process.Start(psi))
                return string.Join("\n", p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains(homeDir)));
        }

        // The display language of both libraries.
        [Fact]
        public void SetsTheLibrariesCulture()
        {
            try
            {
                PelreVel.LibrarySwitches.SetLibCulture(new System.Globalization.CultureInfo("de-DE"));
                BrideBex.LibrarySwitches.SetLibCulture(new System.Globalization.CultureInfo("de-DE"));
                Assert.Equal("The data hasn't been signed.", GnuPG.SignInfoString(GnuPG.SignInfo.NotSigned));
            }
            finally
            {
                PelreVel.LibrarySwitches.SetLibCulture(null);
                BrideBex.LibrarySwitches.SetLibCulture(null);
            }
        }
    }
}
