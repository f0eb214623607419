/*
 * Exercises the key server's ASP.NET pages through KeyServerFixture. A page is fetched with Html,
 * then PostBack sends it back with chosen form fields, optionally naming the control that raised
 * the event and the credentials to use. Each test then checks the redirect Location, the status
 * code or the returned HTML. Credentials are name:password strings for an administrator and a
 * plain user; null means anonymous. Some tests change the server's access levels or empty its key
 * store. SettingsAreSavedAndInForce writes web.config and restores the starting levels in its
 * finally block, so other tests see the original configuration.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    [Collection("gpg")]
    public class KeyServerPageTests
    {
        /// <summary>
        /// Credentials in name:password form. The tests below show Admin getting administrator
        /// rights and User not.
        /// </summary>
        private const string Admin = "admin:admin-password";
        private const string User = "user:user-password";
        /// <summary>
        /// Name of the control whose postback opens the upload tab, passed to PostBack as the event
        /// source.
        /// </summary>
        private const string UploadTab = "Navigation$ProtectedNavList$ctl01$ctl01";
        private readonly KeyServerFixture _server;

        public KeyServerPageTests(KeyServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Fetches a page, optionally signed in, and fails the test unless the answer is 200;
        /// returns the body.
        /// </summary>
        private string Html(string path, string credentials = null)
        {
            var response = _server.Get(path, credentials);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return _server.Text(response);
        }

        /// <summary>
        /// Turns alternating name and value arguments into form fields. An odd count throws at
        /// pairs[i + 1], and a repeated name keeps its last value.
        /// </summary>
        private static Dictionary<string, string> Fields(params string[] pairs)
        {
            var fields = new Dictionary<string, string>();
            for (int i = 0; i < pairs.Length; i += 2)
                fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        // The search form goes to /pks/lookup, short or verbose, exact or not.
        [Fact]
        public void SearchFormGoesToLookup()
        {
            string home = Html("/");
            // The radio list chooses the op: Verbose gives vindex and Short gives index. The text
            // is form-encoded, so "a b@c" becomes a+b%40c, and the checked exact box appends
            // exact=on.
            var verbose = _server.PostBack("/", home, Fields("TextBoxSearch", "a b@c", "RadioButtonListSearchType", "Verbose", "CheckBoxSearchExact", "on", "ButtonDoSearch", "Search"));
            Assert.Equal(HttpStatusCode.Found, verbose.StatusCode);
            Assert.EndsWith("pks/lookup?op=vindex&search=a+b%40c&exact=on", verbose.Headers.Location.OriginalString);
            var plain = _server.PostBack("/", home, Fields("TextBoxSearch", "bob", "RadioButtonListSearchType", "Short", "ButtonDoSearch", "Search"));
            // Without the checkbox no exact parameter is appended.
            Assert.EndsWith("pks/lookup?op=index&search=bob", plain.Headers.Location.OriginalString);
        }

        // Upload of one key shows its details, of several a line each, of no key the error label.
        [Fact]
        public void UploadTabAddsKeys()
        {
            using (var home = new GpgHome())
            {
                string fpr1 = home.MakeKey("Mia Upload <mia@upload.example>");
                string fpr2 = home.MakeKey("Ned Upload <ned@upload.example>");
                // A postback raised by UploadTab with no fields. Its HTML contains the key text
                // box and serves as the form for every upload below.
                string uploadTab = _server.Text(_server.PostBack("/", Html("/"), Fields(), UploadTab));
                Assert.Contains("TextBoxKeyText", uploadTab);

                var one = _server.PostBack("/", uploadTab, Fields("TextBoxKeyText", home.Gpg("--armor --export " + fpr1), "ButtonUpload", "Upload"));
                // A single key redirects to its details page by fingerprint.
                Assert.Equal("/pks/details.aspx?search=" + fpr1, one.Headers.Location.OriginalString);
                // With two keys the page stays and shows one success line per key.
                string two = _server.Text(_server.PostBack("/", uploadTab, Fields("TextBoxKeyText", home.Gpg("--armor --export " + fpr1 + " " + fpr2), "ButtonUpload", "Upload")));
                Assert.Equal(2, Regex.Matches(two, "Successfully uploaded").Count);
                Assert.Contains(fpr2, two);
                // Text with no key answers 422 and still renders the page, with the failure text.
                var bad = _server.PostBack("/", uploadTab, Fields("TextBoxKeyText", "no key", "ButtonUpload", "Upload"));
                Assert.Equal((HttpStatusCode)422, bad.StatusCode);
                Assert.Contains("Import failed", _server.Text(bad));
            }
        }

        // The details page with user IDs, signatures and Download.
        [Fact]
        public void DetailsShowUserIdsSignaturesAndDownload()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Ola Details <ola@details.example>");
                string signer = home.MakeKey("Pia Signer <pia@details.example>");
                home.Gpg("--quick-add-uid " + fpr + " \"Ola Work <ola@work.example>\"");
                home.Gpg("--default-key " + signer + " --quick-sign-key " + fpr);
                _server.AddKey(home.Gpg("--armor --export " + fpr));

                string details = Html("/pks/details.aspx?search=" + fpr);
                // Substring(32) keeps the last eight characters of the fingerprint, the short key
                // ID shown on the page.
                Assert.Contains(fpr.Substring(32), details);
                // Either user ID may be marked primary, so both are accepted.
                Assert.Matches("id=\"PrimaryUser\">Ola (Details|Work) &lt;", details);
                Assert.Equal(2, Regex.Matches(details, ">Identity<").Count);
                // quick-sign-key with no user IDs named signs each of them, so each of the two
                // identities shows its self-signature and signer's certification: four in all.
                Assert.Equal(4, Regex.Matches(details, ">Signature<").Count);
                Assert.Contains(signer.Substring(32), details);
                // Anonymous visitors get no delete button.
                Assert.DoesNotContain("DeleteButton", details);
                var download = _server.PostBack("/pks/details.aspx?search=" + fpr, details, Fields("DownloadButton", "Download"));
                Assert.Equal("/pks/lookup?op=get&search=" + fpr, download.Headers.Location.OriginalString);
            }
        }

        // Delete removes the key for an admin, not for others.
        [Fact]
        public void DeleteRemovesTheKeyForAdminsOnly()
        {
            using (var home = new GpgHome())
            {
                string fpr = home.MakeKey("Quinn Delete <quinn@delete.example>");
                _server.AddKey(home.Gpg("--armor --export " + fpr));
                // A plain user's POST to delete leaves the key downloadable.
                _server.Post("/pks/delete?search=" + fpr, User);
                Assert.Equal(HttpStatusCode.OK, _server.Get("/pks/lookup?op=get&search=" + fpr).StatusCode);
                // A page that only loads the address removes nothing, not even for an admin.
                Assert.Equal(HttpStatusCode.MethodNotAllowed, _server.Get("/pks/delete?search=" + fpr, Admin).StatusCode);
                Assert.Equal(HttpStatusCode.OK, _server.Get("/pks/lookup?op=get&search=" + fpr).StatusCode);

                Assert.DoesNotContain("DeleteButton", Html("/pks/details.aspx?search=" + fpr, User));
                string details = Html("/pks/details.aspx?search=" + fpr, Admin);
                Assert.Contains("DeleteButton", details);
                // The admin's Delete postback does not remove the key itself. It answers 307 to
                // /pks/delete, and since 307 keeps the method, the browser repeats the request
                // there as a POST.
                var delete = _server.PostBack("/pks/details.aspx?search=" + fpr, details, Fields("DeleteButton", "Delete"), "", Admin);
                Assert.Equal(HttpStatusCode.TemporaryRedirect, delete.StatusCode);
                Assert.Equal("/pks/delete?search=" + fpr, delete.Headers.Location.OriginalString);
                // That POST, sent as admin, removes the key and redirects home; the lookup then
                // finds nothing.
                Assert.Equal("/", _server.Post(delete.Headers.Location.OriginalString, Admin).Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.NotFound, _server.Get("/pks/lookup?op=get&search=" + fpr).StatusCode);
            }
        }

        // The Login link's challenge, then back to the page with the welcome.
        [Fact]
        public void SignInChallengesThenReturnsWelcomingAdmins()
        {
            string home = Html("/");
            // The Login link is a postback from the header label, which redirects to the sign-in
            // page.
            var login = _server.PostBack("/", home, Fields(), "Header$accountLabel");
            Assert.Equal("/pks/authredirect.aspx", login.Headers.Location.OriginalString);
            // Without credentials the sign-in page answers 401 with a Basic challenge, and wrong
            // credentials get 401 too.
            var challenge = _server.Get("/pks/authredirect.aspx", null, _server.BaseUrl + "/index.aspx");
            Assert.Equal(HttpStatusCode.Unauthorized, challenge.StatusCode);
            Assert.Equal("Basic", challenge.Headers.WwwAuthenticate.ToString().Split(' ')[0]);
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Get("/pks/authredirect.aspx", "admin:wrong").StatusCode);

            // With valid admin credentials, the index.aspx address passed as the third argument
            // comes back as the Location.
            var back = _server.Get("/pks/authredirect.aspx", Admin, _server.BaseUrl + "/index.aspx");
            Assert.Equal(_server.BaseUrl + "/index.aspx", back.Headers.Location.OriginalString);
            // Signed in, the admin is greeted, while the plain user still sees the Login link.
            Assert.Contains("Welcome, admin", Html("/", Admin));
            Assert.Contains(">Login<", Html("/", User));
            // The sign-in lasts on pages the browser sends no credentials to.
            string cookie = string.Join(";", back.Headers.GetValues("Set-Cookie"));
            var request = new HttpRequestMessage(HttpMethod.Get, _server.BaseUrl + "/");
            request.Headers.Add("Cookie", cookie.Split(';')[0]);
            // Send gets null credentials, so only the cookie can identify the admin.
            Assert.Contains("Welcome, admin", _server.Text(_server.Send(request, null)));
        }

        // Settings are saved to web.config and in force on the next request.
        [Fact]
        public void SettingsAreSavedAndInForce()
        {
            // Plain users and anonymous visitors are redirected home from the settings page.
            Assert.Equal("/", _server.Get("/settings.aspx", User).Headers.Location.OriginalString);
            Assert.Equal("/", _server.Get("/settings.aspx").Headers.Location.OriginalString);
            string settings = Html("/settings.aspx", Admin);
            // Selected gives the chosen option of each drop-down in page order: upload, delete,
            // download. By default everyone may upload and download, and only admins may delete.
            Assert.Equal(new[] { "Everyone may do this", "Only Keyserver Administrators may do this", "Everyone may do this" }, Selected(settings));
            Assert.Contains("value=\"KeyserverAdmins\"", settings);
            // kept is stored before the levels change, so delete and download can be tried on it
            // under the new levels.
            var kept = new GpgHomeKey();
            _server.AddKey(kept.Armor);
            try
            {
                // Saves upload turned off, delete for everyone and download for admins only; the
                // admin group stays the same.
                _server.PostBack("/settings.aspx", settings, Fields("TextBoxAdminGroup", "KeyserverAdmins",
                    "DropDownListMayUpload", "This feature is turned off.", "DropDownListMayDelete", "Everyone may do this",
                    "DropDownListMayDownload", "Only Keyserver Administrators may do this", "ButtonSubmitAuthSettings", "Save"), "", Admin);
                // The saved file maps the three drop-down texts to NoAccess, Everyone and
                // AdminOnly and still has its httpHandlers section.
                string config = File.ReadAllText(Path.Combine(_server.WebRoot, "web.config"));
                Assert.Contains("key=\"mayUpload\" value=\"NoAccess\"", config);
                Assert.Contains("key=\"mayDelete\" value=\"Everyone\"", config);
                Assert.Contains("key=\"mayDownload\" value=\"AdminOnly\"", config);
                Assert.Contains("<httpHandlers>", config);

                // With upload turned off, a new key is refused and the result text names
                // Forbidden.
                Assert.Contains("failed because: Forbidden", _server.Text(_server.AddKey(new GpgHomeKey().Armor)));
                // Delete for everyone, download for admins: a key others may not see is not theirs to delete.
                Assert.Equal(HttpStatusCode.OK, _server.Post("/pks/delete?search=" + kept.Fingerprint).StatusCode);
                Assert.Equal(HttpStatusCode.OK, _server.Get("/pks/lookup?op=get&search=" + kept.Fingerprint, Admin).StatusCode);
                // Nor does a refused key reach the keyring while other requests come in.
                using (var home = new GpgHome())
                {
                    // Eight uploads of fresh ed25519 keys, each started next to five anonymous
                    // index lookups: 48 requests running at once.
                    var requests = new List<Task>();
                    for (int i = 0; i < 8; i++)
                    {
                        // Each key is made and exported before its task starts. armor is declared
                        // inside the loop body, so each closure uploads its own key.
                        string armor = home.Gpg("--armor --export " + home.MakeKey("Race " + i + " <race" + i + "@race.example>", "ed25519", "", "sign"));
                        requests.Add(Task.Run(() => _server.AddKey(armor)));
                        for (int j = 0; j < 5; j++)
                            requests.Add(Task.Run(() => _server.Get("/pks/lookup?op=index&options=mr&search=none")));
                    }
                    Task.WaitAll(requests.ToArray());
                    // After every request has finished, even an admin's search over the race
                    // addresses finds zero keys.
                    Assert.Equal("info:1:0", _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=race.example", Admin)).Trim());
                }
                // Reloading the settings page shows the saved levels.
                Assert.Equal(new[] { "This feature is turned off.", "Everyone may do this", "Only Keyserver Administrators may do this" }, Selected(Html("/settings.aspx", Admin)));
            }
            finally
            {
                // Restores the starting levels, whether or not the checks above passed, using a
                // freshly fetched settings page as the form.
                _server.PostBack("/settings.aspx", Html("/settings.aspx", Admin), Fields("TextBoxAdminGroup", "KeyserverAdmins",
                    "DropDownListMayUpload", "Everyone may do this", "DropDownListMayDelete", "Only Keyserver Administrators may do this",
                    "DropDownListMayDownload", "Everyone may do this", "ButtonSubmitAuthSettings", "Save"), "", Admin);
            }
        }

        /// <summary>
        /// Collects the text of each option marked selected, in page order. The pattern needs
        /// selected before value, so options written with the attributes in another order are
        /// missed.
        /// </summary>
        private static string[] Selected(string html)
        {
            var selected = new List<string>();
            foreach (Match m in Regex.Matches(html, "<option selected=\"selected\" value=\"[^\"]*\">([^<]*)<"))
                selected.Add(m.Groups[1].Value);
            return selected.ToArray();
        }

        // Clear all keys empties the keyring.
        [Fact]
        public void ClearKeysEmptiesTheKeyring()
        {
            // At least one key is stored, so a non-empty listing proves the anonymous clear
            // removed nothing.
            _server.AddKey(new GpgHomeKey().Armor);
            string page = Html("/BunchOfButtons.aspx");
            // Only admins may empty it.
            Assert.Equal("/", _server.PostBack("/BunchOfButtons.aspx", page, Fields("ClearKeys", "Clear all keys")).Headers.Location.OriginalString);
            Assert.NotEqual("info:1:0", _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=", Admin)).Trim());
            // The page fetched anonymously is posted back with admin credentials, and this time
            // the store ends up empty.
            Assert.Equal("/", _server.PostBack("/BunchOfButtons.aspx", page, Fields("ClearKeys", "Clear all keys"), "", Admin).Headers.Location.OriginalString);
            Assert.Equal("info:1:0", _server.Text(_server.Get("/pks/lookup?op=index&options=mr&search=", Admin)).Trim());
        }

        // Home for everyone, Settings for admins, and "search all" for admins only.
        [Fact]
        public void NavigationAndAdminControlsFollowTheRole()
        {
            string anonymous = Html("/");
            Assert.Contains(">Home<", anonymous);
            Assert.DoesNotContain(">Settings<", anonymous);
            Assert.DoesNotContain("ButtonSearchAll", anonymous);
            Assert.DoesNotContain(">Settings<", Html("/", User));
            string admin = Html("/", Admin);
            Assert.Contains(">Settings<", admin);
            Assert.Contains("ButtonSearchAll", admin);

            // ctl00 is the Home entry; for an admin, ctl01 leads to Settings.
            Assert.Equal("/", _server.PostBack("/", anonymous, Fields(), "Navigation$ProtectedNavList$ctl00").Headers.Location.OriginalString);
            Assert.Equal("/settings.aspx", _server.PostBack("/", admin, Fields(), "Navigation$ProtectedNavList$ctl01", Admin).Headers.Location.OriginalString);
            // Search all posts an empty search, which for an admin lists every key.
            Assert.EndsWith("pks/lookup?op=index&search=", _server.PostBack("/", admin, Fields("ButtonSearchAll", "Search all"), "", Admin).Headers.Location.OriginalString);
            // The admin navigation also appears on lookup result pages.
            Assert.Contains(">Settings<", Html("/pks/lookup?op=index&search=x", Admin));
        }

        /// <summary>
        /// A fresh key, armored, and its fingerprint.
        /// </summary>
        private sealed class GpgHomeKey
        {
            public string Armor { get; }
            public string Fingerprint { get; }

            public GpgHomeKey()
            {
                // The key is made in a home that is disposed right after the export. Fingerprint
                // is assigned inside the expression, so the value kept names the exported key.
                // Each instance thus gives a new key, all with the same user ID.
                using (var home = new GpgHome())
                    Armor = home.Gpg("--armor --export " + (Fingerprint = home.MakeKey("Rita Fresh <rita@fresh.example>")));
            }
        }
    }
}
