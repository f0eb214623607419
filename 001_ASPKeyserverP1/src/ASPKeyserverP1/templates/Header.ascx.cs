/*
 * Shows members of the configured roles a welcome with their HTML-encoded user name and shows
 * everyone else "Login"; clicking the label redirects to /pks/authredirect.aspx.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;


namespace ASPKeyserverP1.templates { 
public class Header : UserControl{

    protected LinkButton accountLabel;

    protected void Page_Load(object sender, EventArgs e) {
        if (Page.User.IsInRole(ConfigHelper.Instance.AllowedRoles))
        {
            accountLabel.Text = "Welcome, " + HttpUtility.HtmlEncode(Page.User.Identity.Name);
        }
        else
        {
            accountLabel.Text = "Login";
        }
    }

    protected void accountLabel_Click(object sender, EventArgs e)
    {
        Response.Redirect("/pks/authredirect.aspx");
    }
}
}
