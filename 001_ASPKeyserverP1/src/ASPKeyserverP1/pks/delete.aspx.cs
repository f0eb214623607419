/*
 * Removes a key named by the search query parameter. Both a search parameter and a POST are
 * required: a missing parameter gives 400 and any other method gives 405. The key manager then
 * decides the outcome. Success redirects to the site root, Forbidden ends without a body, and any
 * other result is reported as a plain-text 404.
 */
using System;
using System.Linq;
using System.Web;
using KeyServer;
using KeyServer.Authentication;
using KeyServer.KeyStorage;

namespace ASPKeyserverP1.pks
{
    public class delete : System.Web.UI.Page
    {
        private IKeyManager keyManager;
        protected string RedirectUrl;

        public override void ProcessRequest(HttpContext context)
        {
            // Runs the normal page lifecycle before any of the checks below.
            base.ProcessRequest(context);
            IAuthorisationInfo authInfo = new ADAuthorisationInfo(User);
            keyManager = new GPGKeyManager(authInfo);

            if (context.Request.UrlReferrer == null)
            {
                RedirectUrl = "/";
            }
            else
            {
                // Only the path of the referring page is kept, so its query string is dropped.
                RedirectUrl = context.Request.UrlReferrer.AbsolutePath;
            }

            context.Response.ContentType = "text/plain";
            // This check comes before the method check, so a GET without search gets 400, not 405.
            if (!context.Request.QueryString.AllKeys.Contains("search"))
            {
                context.Response.StatusCode = 400;
                Global.WriteStringToResponse("Delete requires a search parameter.", context.Response);
                return;
            }

            // A key is removed only by a POST (the Delete button on the details page), never by a
            // page that merely loads this address.
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                context.Response.AddHeader("Allow", "POST");
                Global.WriteStringToResponse("Delete requires a POST request.", context.Response);
                return;
            }

            string search = context.Request.QueryString.Get("search");
            OpResult result = keyManager.Remove(search);
            if (result == OpResult.Success)
            {
                context.Response.Clear();
                Global.WriteStringToResponse("Successfully removed key.", context.Response);
                context.Response.Redirect("/");
                return;
            }
            // Only the content type changes here, and nothing is written for a refused delete.
            if (result == OpResult.Forbidden)
            {
                context.Response.ContentType = "text/html";
                return;
            }

            // Every result that is neither Success nor Forbidden ends up here.
            context.Response.Clear();
            context.Response.StatusCode = 404;
            Global.WriteStringToResponse("Could not remove key. (it's hopefully not here)", context.Response);
        }
    }
}
