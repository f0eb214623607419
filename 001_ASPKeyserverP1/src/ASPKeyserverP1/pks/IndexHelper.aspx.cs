/*
 * Code-behind for the index page that Lookup transfers index and vindex requests to. It sets the
 * KeyTable's mode from the op parameter, shows the settings panel only to users in the configured
 * roles, and fills the legend and the title.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;
using KeyServer;

namespace ASPKeyserverP1.pks
{
    public class IndexHelper : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Panel PanelSettings;
        protected Label Legend;
        protected KeyTable _KeyTable;

        protected void Page_PreLoad(object sender, EventArgs e)
        {
            // PreLoad runs before the Load events of the page and its child controls, so
            // KeyTable.Page_Load already sees this mode when it builds its rows.
            _KeyTable.Verbose = Context.Request.QueryString.Get("op") == "vindex";
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (User.Identity.IsAuthenticated && User.IsInRole(ConfigHelper.Instance.AllowedRoles))
                PanelSettings.Visible = true;
            else
                PanelSettings.Visible = false;
            // Only a request whose path is exactly /pks/hrlookupindex, with no extension, is
            // refused with 404.
            if (Request.Url.AbsolutePath == "/pks/hrlookupindex")
                throw new HttpException(404, "Not found");
            if (_KeyTable.Verbose)
            {
                Legend.Text = "<font color=\"red\">Red:</font> the Key is invalid<br/>" +
                "<font color=\"cyan\">Cyan:</font> the Key is valid<br/>" +
                "<font color=\"green\">Green:</font> this is an additional UID<br/>"+
                "<font color=\"#BBBB00\">Yellow:</font> this is a subkey<br/><br/>";
            }
            else
            {
                Legend.Text = "";
            }
            HkpRequest request = new HkpRequest(Context);
            // HTML-encoded because the search term comes from the request.
            Title = "Search results for \"" + HttpUtility.HtmlEncode(request.Search) + "\"";
        }
    }
}
