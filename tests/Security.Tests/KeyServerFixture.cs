using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The key server, started as serve/start starts it, on free loopback ports over a copy of the
    /// web root with its own keyring.
    /// </summary>
    public sealed class KeyServerFixture : IDisposable
    {
        /// <summary>
        /// Process started by bash running serve/start; Dispose stops it through this id.
        /// </summary>
        private readonly Process _server;
        public string WebRoot { get; }
        public string BaseUrl { get; }
        public HttpClient Http { get; }

        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Climbs one folder per step until the one holding Security.slnx. There must be
                // one above the test binaries, since at the root GetDirectoryName gives null and
                // the walk stops there.
                while (!File.Exists(Path.Combine(dir, "Security.slnx")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public KeyServerFixture()
        {
            string source = Path.Combine(RepoRoot, "001_ASPKeyserverP1", "src", "ASPKeyserverP1");
            WebRoot = Path.Combine(Path.GetTempPath(), "ks" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The tests change web.config and the keyring, so they work on a throwaway copy, never
            // the source tree.
            Copy(source, WebRoot);
            int port = FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            var psi = new ProcessStartInfo("bash", Path.Combine(RepoRoot, "001_ASPKeyserverP1", "serve", "start")) { UseShellExecute = false };
            psi.EnvironmentVariables["PORT"] = port.ToString();
            psi.EnvironmentVariables["FASTCGI_PORT"] = FreePort().ToString();
            psi.EnvironmentVariables["WEBROOT"] = WebRoot;
            psi.EnvironmentVariables["NO_BUILD"] = "1";
            _server = Process.Start(psi);
            // Redirects are not followed so tests can check Location and the exact 3xx status.
            // Cookies are off, so no sign-in carries over between tests sharing this fixture.
            Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(120) };
            // About 120 tries at 500 ms, roughly a minute. The filter rethrows a connection
            // failure on the last try; a non-OK answer then ends in the exception below.
            for (int i = 0; ; i++)
            {
                try
                {
                    if (Http.GetAsync(BaseUrl + "/pks/lookup?op=index&search=warmup").Result.StatusCode == HttpStatusCode.OK)
                        break;
                }
                catch (AggregateException) when (i < 120) { }
                if (i >= 120) throw new Exception("the key server did not start");
                Thread.Sleep(500);
            }
        }

        public HttpResponseMessage Get(string pathAndQuery, string credentials = null, string referer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + pathAndQuery);
            if (referer != null) request.Headers.Referrer = new Uri(referer);
            return Send(request, credentials);
        }

        public HttpResponseMessage Post(string pathAndQuery, string credentials = null)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, BaseUrl + pathAndQuery), credentials);
        }

        /// <summary>
        /// Sends with HTTP Basic credentials ("user:password") for the sign-in stand-in.
        /// </summary>
        public HttpResponseMessage Send(HttpRequestMessage request, string credentials)
        {
            if (credentials != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return Http.SendAsync(request).Result;
        }

        /// <summary>
        /// Posts a page's form back as a browser does: its hidden fields (view state included),
        /// the given fields, and the event target of a link button.
        /// </summary>
        public HttpResponseMessage PostBack(string pathAndQuery, string html, IDictionary<string, string> fields, string eventTarget = "", string credentials = null)
        {
            var form = new Dictionary<string, string>();
            // Matches only hidden inputs written with attributes in the order type, name, id,
            // value.
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
                form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value);
            // Given fields come after the hidden ones, so they override a hidden field of the same
            // name.
            foreach (var field in fields)
                form[field.Key] = field.Value;
            form["__EVENTTARGET"] = eventTarget;
            form["__EVENTARGUMENT"] = "";
            string action = WebUtility.HtmlDecode(Regex.Match(html, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
            // The action is resolved against the page's address, so a relative action like
            // "./details.aspx?search=X" posted from "/pks/details.aspx" stays under /pks/.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(BaseUrl + pathAndQuery), action))
            {
                Content = new FormUrlEncodedContent(form)
            };
            return Send(request, credentials);
        }

        public string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public HttpResponseMessage AddKey(string keytext, string query = "")
        {
            var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("keytext", keytext) });
            return Http.PostAsync(BaseUrl + "/pks/add" + query, form).Result;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick an unused loopback port, which is released again before
            // the server binds it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(dir);
                // keyring is left out so the server starts with its own empty keyring; obj and
                // gpgbin are not copied either.
                if (name != "obj" && name != "keyring" && name != "gpgbin")
                    Copy(dir, Path.Combine(to, name));
            }
        }

        public void Dispose()
        {
            // Each step has its own try so a failed kill still lets the keyring agents stop and
            // the folder be removed.
            try { Process.Start("kill", _server.Id.ToString()).WaitForExit(); _server.WaitForExit(10000); } catch { }
            // Stops the gpg daemons started for this keyring so none keep running or hold files in
            // the folder being deleted.
            try { Process.Start("gpgconf", "--homedir " + Path.Combine(WebRoot, "keyring") + " --kill all")?.WaitForExit(); } catch { }
            try { Directory.Delete(WebRoot, true); } catch { }
        }
    }

    /// <summary>
    /// Every class in the "gpg" collection shares one server and runs one after another, so keys
    /// added by one test stay visible to the others.
    /// </summary>
    [CollectionDefinition("gpg")]
    public class GpgCollection : ICollectionFixture<KeyServerFixture> { }
}
