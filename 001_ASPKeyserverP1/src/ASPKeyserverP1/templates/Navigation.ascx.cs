/*
 * User control that fills a NavigationList with links during the host page's PreLoad. Home is
 * added for everyone and Settings only for users in the configured roles. When AutoHighlight is
 * on, the link for the current path gets the active CSS class. Because this runs in PreLoad, the
 * host page's own Page_Load can add further links to NavList afterwards.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace ASPKeyserverP1.templates
{
    public class Navigation : System.Web.UI.UserControl
    {
        protected NavigationList ProtectedNavList;

        public NavigationList NavList
        {
            get { return ProtectedNavList; }
            set { ProtectedNavList = value; }
        }

        public bool AutoHighlight { get; set; }

        public Navigation()
        {
            AutoHighlight = true;
        }


        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Subscribing to PreLoad from OnInit makes the links exist before any Load handler of
            // the page runs.
            this.Page.PreLoad+=new EventHandler(Page_PreLoad);
        }

        protected void Page_PreLoad(object sender, EventArgs e)
        {
            LinkButton highlight = null;

            LinkButton homebtn = new LinkButton();
            // This is an exact, case-sensitive comparison with the request path; any other
            // spelling of the same page gets no highlight.
            if (this.Request.Path == "/index.aspx")
                highlight = homebtn;
            homebtn.CssClass = "link";
            homebtn.Text = "Home";
            homebtn.Click += new EventHandler(homeButton_Click);
            NavList.Controls.Add(homebtn);

            if (this.Page.User.IsInRole(Helpers.ConfigHelper.Instance.AllowedRoles))
            {
                LinkButton settingsbtn = new LinkButton();
                if (this.Request.Path == "/settings.aspx")
                    highlight = settingsbtn;
                settingsbtn.CssClass = "link";
                settingsbtn.Text = "Settings";
                settingsbtn.Click += new EventHandler(settingsButton_Click);
                NavList.Controls.Add(settingsbtn);
            }

            if (AutoHighlight && highlight != null)
            {
                highlight.CssClass = "linkactive";
            }
        }

        private void homeButton_Click(object sender, EventArgs e)
        {
            this.Response.Redirect("/");
        }
        private void settingsButton_Click(object sender, EventArgs e)
        {
            this.Response.Redirect("/settings.aspx");
        }
    }
}
