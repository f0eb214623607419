using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using PelreVel;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyListingTests
    {
        // Key listing on a throwaway gpg home.
        [Fact]
        public void ListsKeysWithUserIdsSubkeysAndSignatures()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Alice Example <alice@example.org>");
                home.Gpg("--quick-add-uid " + fpr + " \"Alice Work <alice@work.example>\"");
                home.Gpg("--passphrase \"\" --quick-add-key " + fpr + " rsa1024 encr 0");
                home.MakeKey("Bob Example <bob@example.org>");
                string colons = home.Gpg("--with-colons --fixed-list-mode --list-keys " + fpr);
                string[] pub = colons.Split('\n').First(l => l.StartsWith("pub:")).Split(':');

                var key = GnuPGKeyList.PublicKeys("alice@example.org").Single();
                Assert.Equal(fpr, key.Fingerprint);
                Assert.Equal(fpr.Substring(24), key.LongKeyID);
                Assert.Equal(fpr.Substring(32), key.ShortKeyID);
                Assert.Equal(Algorithm.RSA, key.Algorithm);
                Assert.Equal(2048, key.KeyLength);
                Assert.Equal(Key.StringToDateTime(pub[5]), key.CreateDate);
                Assert.Equal(DateTime.MaxValue, key.ExpireDate);
                Assert.Equal(new[] { "Alice Example <alice@example.org>", "Alice Work <alice@work.example>" },
                    new[] { key.UserID }.Concat(key.AdditionalUserIDs).Select(u => u.Value).OrderBy(v => v));
                Assert.Equal(1024, key.SubKeys.Single().KeyLength);

                Assert.Equal(2, GnuPGKeyList.PublicKeys().Count);
                Assert.Equal(fpr, GnuPGKeyList.PublicKeysForOneEmail("alice@work.example").Single().Fingerprint);
                Assert.Empty(GnuPGKeyList.PublicKeysForOneEmail("ice@work.example"));
                Assert.False(GnuPGKeyList.PublicKeysForEmails(new[] { "bob@example.org", "carol@example.org" }, out var found));
                Assert.Single(found);
                Assert.True(GnuPGKeyList.PublicKeys(new[] { "alice", "bob" }, out found));
                Assert.Equal(2, found.Count);
                var secret = GnuPGKeyList.SecretKeys("alice").Single();
                Assert.IsType<PrimarySecretKey>(secret);
                Assert.Equal(fpr, GnuPGKeyList.MatchingPublicKey(secret).Fingerprint);

                var signed = GnuPG.ListSignatures(fpr).Single() as PrimaryPublicKey;
                var selfSig = signed.UserID.Signatures.First();
                Assert.Equal(key.LongKeyID, selfSig.LongKeyID);
                Assert.Equal(SigType.CertSubstantial, selfSig.SignatureType);
            }
        }

        private static System.Collections.Generic.List<PrimaryKey> Parse(string colons)
        {
            var m = typeof(GnuPG).GetMethod("GetFromStringWithColons", BindingFlags.NonPublic | BindingFlags.Static);
            return (System.Collections.Generic.List<PrimaryKey>)m.Invoke(null, new object[] { colons, false });
        }

        private const string Good =
            "pub:u:2048:1:AAAAAAAABBBBBBBB:1700000000:1800000000::u:::scESC::::::23::0:\n" +
            "fpr:::::::::0123456789ABCDEF0123AAAAAAAABBBBBBBB:\n" +
            "uid:u::::1700000000::HASH::Good Key <good@example.org>::::::::::0:\n" +
            "sig:::1:AAAAAAAABBBBBBBB:1700000000::::Good Key <good@example.org>:13x::0123:::8:\n" +
            "sub:u:3072:16:CCCCCCCCDDDDDDDD:1700000100::::::e::::::23:\n" +
            "fpr:::::::::FFFF456789ABCDEF0123CCCCCCCCDDDDDDDD:\n";

        [Fact]
        public void ColonParserReadsRecordsAndDropsOnlyABrokenKey()
        {
            var keys = Parse(Good + "pub:u:2048:1:SHORT:1700000000:::u:::scESC:\nuid:u::::::::Broken <b@example.org>:\nsig:::1:1234567812345678:1700000000::::Other:10x:\n" + Good.Replace("AAAAAAAABBBBBBBB", "1111111122222222"));
            Assert.Equal(2, keys.Count);
            var key = (PrimaryPublicKey)keys[0];
            Assert.Equal("0123456789ABCDEF0123AAAAAAAABBBBBBBB", key.Fingerprint);
            Assert.Equal("BBBBBBBB", key.ShortKeyID);
            Assert.Equal(new DateTime(2023, 11, 14, 22, 13, 20, DateTimeKind.Utc), key.CreateDate);
            Assert.Equal(KeyTrustLevel.Ultimate, key.OwnerTrust);
            Assert.Equal("good@example.org", key.MailAddress);
            var sig = key.UserID.Signatures.Single(); // the broken key's signature is not added
            Assert.Equal(SigType.CertSubstantial, sig.SignatureType);
            var sub = key.SubKeys.Single();
            Assert.Equal(Algorithm.ELGE, sub.Algorithm);
            Assert.Equal(3072, sub.KeyLength);
            Assert.Equal("FFFF456789ABCDEF0123CCCCCCCCDDDDDDDD", sub.Fingerprint);
            Assert.Equal("22222222", keys[1].ShortKeyID);

            // A uid or fpr line with too few fields drops only its key.
            string pubAndFpr = string.Join("\n", Good.Split('\n').Take(2)) + "\n";
            Assert.Equal("22222222", Parse(pubAndFpr + "uid:u:\n" + Good.Replace("AAAAAAAABBBBBBBB", "1111111122222222")).Single().ShortKeyID);
            Assert.Equal("22222222", Parse(Good.Replace(":0123456789ABCDEF0123AAAAAAAABBBBBBBB:", "") + Good.Replace("AAAAAAAABBBBBBBB", "1111111122222222")).Single().ShortKeyID);
            // Validity: 'u' is valid, 'i' (invalid) is not.
            Assert.Equal(KeyValidity.Valid, key.Validity);
            Assert.Equal(KeyValidity.Invalid, ((PrimaryPublicKey)Parse(Good.Replace("pub:u:", "pub:i:"))[0]).Validity);
            // A key without user ID has no address.
            Assert.Empty(Parse(pubAndFpr)[0].GetAllEmailAddresses());
        }

        // Key pairs are equal when one of short ID, fingerprint or mail is, and then hash alike.
        [Fact]
        public void KeyPairsAreEqualByAnyOneId()
        {
            var pair = new KeyPair("a@x.example", "A", "11111111", "FPR");
            var sameFingerprint = new KeyPair("b@y.example", "B", "22222222", "fpr");
            Assert.True(pair == sameFingerprint);
            Assert.Single(new HashSet<KeyPair> { pair, sameFingerprint });
        }

        [Fact]
        public void StringToDateTimeReadsUnixAndIsoForms()
        {
            Assert.Equal(new DateTime(2012, 7, 15, 11, 10, 50, DateTimeKind.Utc), Key.StringToDateTime("1342350650"));
            Assert.Equal(new DateTime(2012, 7, 19, 6, 52, 50), Key.StringToDateTime("20120719T065250"));
            Assert.Equal(DateTime.MaxValue, Key.StringToDateTime(""));
            Assert.Equal(DateTime.MaxValue, Key.StringToDateTime("99999999999999999999"));
            Assert.Throws<ArgumentException>(() => Key.StringToDateTime("soon"));
        }
    }
}
