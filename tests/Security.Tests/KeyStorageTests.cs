/*
 * Tests the key server's storage classes directly, without HTTP. It covers SeperatedKeyManager
 * over SqlKeystorage on a SQLite file, and GPGKeyManager over a gpg home with fixed authorisation.
 * It also covers the MultiTypeList helper and Radix64 armor with its CRC. Keys come from throwaway
 * GpgHome instances, and GpgBin gives the classes a folder whose gpg.exe links to the system gpg.
 * Managers take HkpAdd and HkpRequest objects, and their results are tuples of key and outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using KeyServer;
using KeyServer.Authentication;
using KeyServer.KeyStorage;
using KeyServer.KeyStorage.Seperated;
using Mono.Data.Sqlite;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyStorageTests
    {
        /// <summary>
        /// A folder with gpg.exe leading to Debian's gpg, as the key server's gpgbin/.
        /// </summary>
        private static string GpgBin(GpgHome home)
        {
            string bin = Path.Combine(home.Dir, "bin");
            Directory.CreateDirectory(bin);
            // Links /usr/bin/gpg as gpg.exe with ln -sf. The -f replaces an existing link, so
            // calling GpgBin twice for one home works. The machine needs ln and /usr/bin/gpg.
            Process.Start("ln", "-sf /usr/bin/gpg " + Path.Combine(bin, "gpg.exe")).WaitForExit();
            return bin;
        }

        // SeperatedKeyManager over SqlKeystorage on a SQLite database.
        [Fact]
        public void SeperatedKeyManagerKeepsKeysInSql()
        {
            using (var other = new GpgHome())
            using (var home = new GpgHome())
            {
                string fpr1 = other.MakeKey("Ivy Sql <ivy@sql.example>");
                string fpr2 = other.MakeKey("Jon Sql <jon@sql.example>");
                string db = Path.Combine(home.Dir, "keys.sqlite");
                using (var connection = new SqliteConnection("Data Source=" + db))
                {
                    var parser = new GPGKeyParser(Path.Combine(home.Dir, "parse"), GpgBin(home));
                    IKeyManager manager = new SeperatedKeyManager(parser, new SqlKeystorage(parser, connection));

                    // Both keys in one armored text; the fingerprints are sorted on both sides, so
                    // the order of the results does not matter.
                    var added = manager.Add(new HkpAdd(false, other.Gpg("--armor --export " + fpr1 + " " + fpr2)));
                    Assert.Equal(new[] { fpr1, fpr2 }.OrderBy(f => f), added.Select(r => r.Item1.Fingerprint).OrderBy(f => f));
                    // Text with no key yields null.
                    Assert.Null(manager.Add(new HkpAdd(false, "no key")));

                    other.Gpg("--quick-add-uid " + fpr1 + " \"Ivy Other <ivy@other.example>\"");
                    manager.Add(new HkpAdd(false, other.Gpg("--armor --export " + fpr1)));
                    // After the key gains a user ID and is uploaded again, a search on the new
                    // address finds that key exactly once.
                    var found = manager.Index(new HkpRequest("ivy@other.example", "index", false, false));
                    Assert.Equal(fpr1, found.Single().Item1.Fingerprint);
                    // With exact set, a bare name that is only part of a user ID matches nothing,
                    // while the short key ID matches.
                    Assert.Empty(manager.Index(new HkpRequest("ivy", "index", true, false)));
                    Assert.Single(manager.Index(new HkpRequest(fpr1.Substring(32), "index", true, false)));

                    // 0x plus the long key ID fetches fpr2; Item1 is armored text that gpg imports
                    // into the second home.
                    var get = manager.Get(new HkpRequest("0x" + fpr2.Substring(24), "get", false, false));
                    home.Gpg("--import", get.Item1);
                    Assert.Contains(fpr2, home.Gpg("--with-colons --list-keys"));
                    Assert.Null(manager.Get(new HkpRequest("nobody", "get", false, false)));

                    // A search matching both keys gives UnknownError and ivy's key survives, as
                    // the reopened store shows. One matching only jon's key succeeds, and that key
                    // is gone.
                    Assert.Equal(OpResult.UnknownError, manager.Remove("sql.example"));
                    Assert.Equal(OpResult.Success, manager.Remove("jon@sql.example"));
                    Assert.Null(manager.Get(new HkpRequest("jon@sql.example", "get", false, false)));
                }
                // A new connection to the same file still holds the remaining key; Clear then
                // empties the store.
                using (var reopened = new SqliteConnection("Data Source=" + db))
                {
                    var parser = new GPGKeyParser(Path.Combine(home.Dir, "parse"), GpgBin(home));
                    IKeyManager manager = new SeperatedKeyManager(parser, new SqlKeystorage(parser, reopened));
                    Assert.Single(manager.Index(new HkpRequest("", "index", false, false)));
                    manager.Clear();
                    Assert.Empty(manager.Index(new HkpRequest("", "index", false, false)));
                }
            }
        }

        [Fact]
        public void GpgKeyManagerIndexMatchesExactlyWhenAsked()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Kim Exact <kim@exact.example>");
                // TEMP is pointed into the throwaway home for GPGKeyManager; the setting applies
                // to the whole test process.
                Environment.SetEnvironmentVariable("TEMP", home.Dir);
                var manager = new GPGKeyManager(home.Dir, GpgBin(home), new FixedAuthorisationInfo(true));

                // Without exact a partial address matches. With exact the search must be the whole
                // address, the full user ID, the fingerprint, or its last 16 or 8 characters.
                Assert.Single(manager.Index(new HkpRequest("kim@exact", "index", false, false)));
                Assert.Empty(manager.Index(new HkpRequest("kim@exact", "index", true, false)));
                foreach (string exact in new[] { "kim@exact.example", "Kim Exact <kim@exact.example>", fpr, fpr.Substring(24), fpr.Substring(32) })
                    Assert.Single(manager.Index(new HkpRequest(exact, "index", true, false)));
                // An exact search for nothing finds nothing.
                Assert.Empty(manager.Index(new HkpRequest("", "index", true, false)));

                var denied = new GPGKeyManager(home.Dir, GpgBin(home), new FixedAuthorisationInfo(false));
                // With authorisation refused, an empty search returns nothing, a real search
                // returns one entry marked Forbidden, and Remove reports Forbidden.
                Assert.Empty(denied.Index(new HkpRequest("", "index", false, false)));
                Assert.Equal(OpResult.Forbidden, denied.Index(new HkpRequest("kim", "index", false, false)).Single().Item2);
                Assert.Equal(OpResult.Forbidden, denied.Remove(fpr));
            }
        }

        // The typed list finds its items by type.
        [Fact]
        public void MultiTypeListFindsItemsByType()
        {
            // Indexes 0 to 4 hold 1, "a", 2.5, "b" and 3.
            var list = new MultiTypeList(new System.Collections.Generic.List<object> { 1, "a", 2.5, "b", 3 });
            // Each type is listed once, in the order first seen.
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(double) }, list.AllTypes());
            Assert.Equal("a", list.FirstOfType<string>());
            // The search starts at index 1, past the 1 at index 0, so the next int is the 3 at
            // index 4.
            Assert.Equal(3, list.FirstOfType<int>(1));
            // Indexes 1 to 3 hold no int, so the default 0 comes back.
            Assert.Equal(0, list.FirstOfType<int>(1, 3));
            Assert.Equal("b", list.LastOfType<string>());
            // Searching back from index 2 passes 2.5 and finds "a" at index 1.
            Assert.Equal("a", list.LastOfType<string>(2));
            // The string indexes 1 and 3 happen to equal the int values 1 and 3 on the next line.
            Assert.Equal(new[] { 1, 3 }, list.AllIndexesOfType(typeof(string)));
            Assert.Equal(new[] { 1, 3 }, list.AllOfType<int>());
            // Every item is an object, so all five count.
            Assert.Equal(5, list.AllOfType<object>().Count);
            // No Uri in the list, so the result is null.
            Assert.Null(list.FirstOfType<Uri>());
        }

        [Fact]
        public void Radix64ArmorsWithCrc24AndRoundTrips()
        {
            // Fixed expected CRC values; the one for "123456789" is also the checksum expected in
            // the armor below.
            Assert.Equal(0xB704CEu, Global.CalcCRC(new byte[0]));
            Assert.Equal(0x21CF02u, Global.CalcCRC(Encoding.ASCII.GetBytes("123456789")));

            // Payload of 200 bytes, 0 to 199.
            byte[] packets = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            string armor = Radix64.PublicKeyArmor(packets);
            Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----\n\n", armor);
            // The checksum line is = followed by the three CRC bytes, high byte first, in base64.
            Assert.Contains("\n=" + Convert.ToBase64String(new byte[] { 0x21, 0xCF, 0x02 }) + "\n", Radix64.PublicKeyArmor(Encoding.ASCII.GetBytes("123456789")));
            Assert.True(armor.Split('\n').All(l => l.Length <= 64));
            // CombineArmor decodes each armored text, one with a Comment header and CRLF line
            // ends, and concatenates the payloads: 400 bytes.
            Assert.Equal(packets.Concat(packets), Radix64.CombineArmor(new[] { armor, "Comment: x\n" + armor.Replace("\n", "\r\n") }));
        }
    }
}
