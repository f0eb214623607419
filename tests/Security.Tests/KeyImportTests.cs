using System.IO;
using System.Linq;
using System.Text;
using PelreVel;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyImportTests
    {
        // Import (new, unchanged, merged, secret), export and delete on a throwaway gpg home.
        [Fact]
        public void ImportsExportsAndDeletesKeys()
        {
            using (var other = new GpgHome())
            using (var home = new GpgHome())
            {
                string fpr = other.MakeKey("Carol Example <carol@example.org>");
                byte[] pub = Encoding.ASCII.GetBytes(other.Gpg("--armor --export " + fpr));

                Assert.True(GnuPG.ImportPublicKey(pub, out string moreInfo));
                Assert.Contains("Carol Example", moreInfo);
                var keys = GnuPG.ImportPublicKey(pub, out bool ok, out bool unchanged, out bool newKey, out bool merged, out bool secret);
                Assert.True(ok && unchanged && !newKey && !merged && !secret);
                Assert.Equal(fpr, keys.Single().Fingerprint);

                other.Gpg("--quick-add-uid " + fpr + " \"Carol Work <carol@work.example>\"");
                GnuPG.ImportPublicKey(Encoding.ASCII.GetBytes(other.Gpg("--armor --export " + fpr)), out ok, out unchanged, out newKey, out merged, out secret);
                Assert.True(ok && merged && !newKey && !unchanged);
                Assert.Single(GnuPGKeyList.PublicKeys("carol@work.example"));

                GnuPG.ImportPublicKey(Encoding.ASCII.GetBytes(other.Gpg("--armor --passphrase \"\" --export-secret-keys " + fpr)), out ok, out unchanged, out newKey, out merged, out secret);
                Assert.True(ok && secret);

                string file = GnuPG.ExportPublicKey("carol@example.org");
                Assert.EndsWith(PelreVelCommon.FilenameForKeyExport(GnuPGKeyList.PublicKeys(fpr).Single()), file);
                Assert.StartsWith("-----BEGIN PGP PUBLIC KEY BLOCK-----", File.ReadAllText(file));

                GnuPG.DeletePublicKey(fpr);
                Assert.Empty(GnuPGKeyList.PublicKeys("carol"));
                Assert.DoesNotContain(fpr, home.Gpg("--with-colons --list-keys"));
            }
        }

        [Fact]
        public void ImportOfTextThatIsNoKeyFails()
        {
            using (new GpgHome())
            {
                GnuPG.ImportPublicKey(Encoding.ASCII.GetBytes("no key here"), out bool ok, out _, out _, out _, out _);
                Assert.False(ok);
                Assert.False(GnuPG.ImportPublicKey(Encoding.ASCII.GetBytes("no key here"), out string moreInfo));
                Assert.Contains("total number processed", moreInfo);
            }
        }
    }
}
