// Stand-in for Windows sign-in against Active Directory, which cannot be had here: HTTP Basic
// credentials are checked against users.txt beside this assembly, and the user's groups become
// the roles that User.IsInRole asks for.
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace BasicSignIn
{
    public class BasicSignInModule : IHttpModule
    {
        private const string CookieName = "BasicSignIn";

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => Authenticate(((HttpApplication)sender).Context);
            application.EndRequest += (sender, e) => Challenge(((HttpApplication)sender).Context);
        }

        private static void Authenticate(HttpContext context)
        {
            // A browser sends Basic credentials only below the path that asked for them, so the
            // module keeps them in a cookie for the other pages, as a Windows sign-in would last.
            string header = context.Request.Headers["Authorization"];
            HttpCookie cookie = context.Request.Cookies[CookieName];
            string encoded;
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                encoded = header.Substring(6).Trim();
            else if (cookie != null)
                encoded = cookie.Value;
            else
                return;
            string[] credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(encoded)).Split(new[] { ':' }, 2);
            }
            catch (FormatException)
            {
                return;
            }
            if (credentials.Length != 2)
                return;
            foreach (string line in File.ReadAllLines(Path.Combine(HttpRuntime.BinDirectory, "users.txt")))
            {
                string[] fields = line.Split(':');
                if (fields.Length == 3 && !line.StartsWith("#") && fields[0] == credentials[0] && fields[1] == credentials[1])
                {
                    string[] groups = fields[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(g => g.Trim()).ToArray();
                    context.User = new GenericPrincipal(new GenericIdentity(fields[0], "Basic"), groups);
                    if (cookie == null || cookie.Value != encoded)
                        context.Response.Cookies.Add(new HttpCookie(CookieName, encoded) { HttpOnly = true, Path = "/" });
                    return;
                }
            }
        }

        /// <summary>
        /// An anonymous request that authorization refused gets a Basic challenge.
        /// </summary>
        private static void Challenge(HttpContext context)
        {
            if (context.Response.StatusCode == 401 && (context.User == null || !context.User.Identity.IsAuthenticated))
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Security key server\"");
        }

        public void Dispose()
        {
        }
    }
}
