/*
 * Code-behind for a page whose one button empties the whole keyring for users in the configured
 * roles, then sends every caller back to the site root.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;
using KeyServer;
using PelreVel;
using KeyServer.KeyStorage;
using KeyServer.Authentication;

namespace ASPKeyserverP1
{
    public class BunchOfButtons : Page
    {
        protected HtmlForm form1;
        protected Button ClearKeys;

        /// <summary>
        /// A new key manager is built for each page instance with fixed authorisation info, so the
        /// role check in ClearKeys_Click is what decides whether Clear runs.
        /// </summary>
        KeyServer.KeyStorage.IKeyManager _keymgr = new KeyServer.KeyStorage.GPGKeyManager(new FixedAuthorisationInfo(true));

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        protected void ClearKeys_Click(object sender, EventArgs e)
        {   
            // Only the admins (the members of allowedRoles) may empty the keyring.
            if (User.IsInRole(ConfigHelper.Instance.AllowedRoles))
                _keymgr.Clear();
            
            Context.Response.Redirect("/");
        }
    }
}
