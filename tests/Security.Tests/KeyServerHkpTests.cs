using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyServerHkpTests
    {
        /// <summary>
        /// Server shared by the tests; keys one test stores may still be there when another runs,
        /// which is why each test uses its own e-mail addresses.
        /// </summary>
        private readonly KeyServerFixture _server;

        public KeyServerHkpTests(KeyServerFixture server)
        {
            _server = server;
        }

        private string Keyserver => "--keyserver hkp://" + _server.BaseUrl.Substring(7) + " ";

        // gpg --send-keys reaches POST /pks/add, and the key is then found.
        [Fact]
        public void SendKeysAddsTheKey()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Erin Send <erin@send.example>");
                home.Gpg(Keyserver + "--send-keys " + fpr);
                // Substring(24) keeps the last 16 characters of a 40-character fingerprint, the
                // long key ID the machine-readable index prints. Finding it shows the send reached
                // the server's store.
                Assert.Contains(fpr.Substring(24), _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=erin@send.example")));

                // Uploading the same key again with x-redirect=on gets a 302 instead of a result
                // page, pointing at an index search by the full fingerprint.
                var redirect = _server.AddKey(home.Gpg("--armor --export " + fpr), "?x-redirect=on");
                Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
                Assert.Equal("/pks/lookup?op=index&search=" + fpr, redirect.Headers.Location.OriginalString);
                // Text holding no key is refused with 422, while a POST with an entirely empty
                // body gets 400.
                Assert.Equal((HttpStatusCode)422, _server.AddKey("this is no key").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, _server.Http.PostAsync(_server.BaseUrl + "/pks/add", new System.Net.Http.StringContent("")).Result.StatusCode);
            }
        }

        // The machine readable index.
        [Fact]
        public void MachineReadableIndexListsKeyAndUserIds()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Frank Index <frank@index.example>");
                // A second user ID on the same key, so the index must show two uid lines under one
                // pub line.
                home.Gpg("--quick-add-uid " + fpr + " \"Frank Other <frank@other.example>\"");
                _server.AddKey(home.Gpg("--armor --export " + fpr));

                string[] lines = _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=frank@index.example")).Split('\n');
                // The info header's last field is the number of keys found, one here.
                Assert.Equal("info:1:1", lines[0]);
                // The fields after the long key ID are pinned to the values the key made by
                // MakeKey yields.
                Assert.StartsWith("pub:" + fpr.Substring(24) + ":1:2048:", lines[1]);
                Assert.Equal(2, lines.Count(l => l.StartsWith("uid:")));
                // User IDs are percent-escaped: space becomes %20, < %3C, @ %40 and > %3E, and the
                // trailing colons close the empty fields after it.
                Assert.Contains("uid:Frank%20Index%20%3Cfrank%40index.example%3E:::", lines);
                // With op=vindex the pub line holds the full fingerprint instead of the long key
                // ID; [1] skips the info line.
                Assert.StartsWith("pub:" + fpr + ":", _server.Text(_server.Get("/pks/lookup?op=vindex&options=mr&search=frank@index.example")).Split('\n')[1]);
            }
        }

        // gpg --recv-keys gets every matching key in one armored block; 404 when none.
        [Fact]
        public void RecvKeysGetsTheKey()
        {
            using (var other = new GpgHome())
            {
                string fpr1 = other.MakeKey("Gina Get <gina@get.example>");
                string fpr2 = other.MakeKey("Gina Two <gina2@get.example>");
                // Both keys go up in one armored export, so one upload stores two keys.
                _server.AddKey(other.Gpg("--armor --export " + fpr1 + " " + fpr2));
                using (var home = new GpgHome())
                {
                    // gpg fetches by fingerprint into a second, empty home, so a key listed there
                    // can only have come from the server.
                    home.Gpg(Keyserver + "--recv-keys " + fpr1);
                    Assert.Contains(fpr1, home.Gpg("--with-colons --list-keys"));

                    // get.example is part of both user IDs, and the answer is a single block of
                    // media type application/pgp-keys; importing it also brings in the second key.
                    var both = _server.Get("/pks/lookup?op=get&search=get.example");
                    Assert.Equal("application/pgp-keys", both.Content.Headers.ContentType.MediaType);
                    home.Gpg("--import", _server.Text(both));
                    Assert.Contains(fpr2, home.Gpg("--with-colons --list-keys"));
                }
                // With no matching key the answer is 404, not an empty block.
                Assert.Equal(HttpStatusCode.NotFound, _server.Get("/pks/lookup?op=get&search=nobody@nowhere.example").StatusCode);
            }
        }

        // The readable index, short and verbose.
        [Fact]
        public void ReadableIndexShowsTheKeyTable()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Hugo Table <hugo@table.example>");
                string signer = home.MakeKey("Ines Signer <ines@table.example>");
                // signer certifies the key before export, so the exported key carries a
                // third-party signature for the verbose index to show.
                home.Gpg("--default-key " + signer + " --quick-sign-key " + fpr);
                _server.AddKey(home.Gpg("--armor --export " + fpr));

                string shortIndex = _server.Text(_server.Get("/pks/lookup?op=index&search=hugo@table.example"));
                // The short index HTML-escapes the angle brackets of the user ID.
                Assert.Contains("Hugo Table &lt;hugo@table.example&gt;", shortIndex);
                Assert.Contains("/pks/lookup?op=get&search=" + fpr, shortIndex);
                // The short index links to the download by fingerprint but has no fingerprint
                // column; vindex adds that column and the signature rows.
                Assert.DoesNotContain("Fingerprint</th>", shortIndex);
                string verbose = _server.Text(_server.Get("/pks/lookup?op=vindex&search=hugo@table.example"));
                Assert.Contains("Fingerprint</th>", verbose);
                Assert.Contains("Cyan:", verbose);
                Assert.Contains("pubverbose", verbose);
                // the certification by another key on the primary user ID
                Assert.Contains("/pks/details.aspx?search=" + signer.Substring(24), verbose);
            }
        }

        // web.config's levels through ADAuthorisationInfo: upload and download for everyone,
        // delete and listing all keys for admins only.
        [Fact]
        public void AnonymousMayUploadAndDownloadButNotDeleteOrListAll()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Lena Rules <lena@rules.example>");
                // Under the default levels an anonymous upload succeeds.
                Assert.Contains("Successfully added", _server.Text(_server.AddKey(home.Gpg("--armor --export " + fpr))));
                // The status of this anonymous delete is not checked, only that the key can still
                // be fetched afterwards.
                _server.Post("/pks/delete?search=" + fpr);
                Assert.Equal(HttpStatusCode.OK, _server.Get("/pks/lookup?op=get&search=" + fpr).StatusCode);
                // An empty search would list every key, yet for an anonymous caller the count is
                // zero even though the key above is stored.
                Assert.Equal("info:1:0", _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=")).Trim());
                // Without a search parameter the delete endpoint answers 400.
                Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/pks/delete").StatusCode);
            }
        }

        // Lookup's dispatch and status codes.
        [Fact]
        public void LookupAnswersBadRequestsWithTheirStatusCodes()
        {
            // An unknown op gets 501, a missing search or a missing op gets 400, and the
            // mrlookup.aspx path gets 404.
            Assert.Equal((HttpStatusCode)501, _server.Get("/pks/lookup?op=frobnicate&search=x").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/pks/lookup?op=index").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/pks/lookup?search=x").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _server.Get("/pks/mrlookup.aspx?op=index&search=x").StatusCode);
        }
    }
}
