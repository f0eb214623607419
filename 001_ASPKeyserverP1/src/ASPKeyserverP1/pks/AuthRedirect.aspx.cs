/*
 * Sends the browser back to the page named in its Referer header, or to the site root when that
 * header is missing or empty.
 */
using System.Web;

namespace ASPKeyserverP1.pks
{
    public class AuthRedirect : System.Web.UI.Page
    {
        public override void ProcessRequest(HttpContext context)
        {
            string referrer = context.Request.UrlReferrer != null ? context.Request.UrlReferrer.ToString() : null;
            if (string.IsNullOrEmpty(referrer))
            {
                context.Response.Redirect("/");
                return;
            }
            context.Response.Redirect(referrer);
        }
    }
}
