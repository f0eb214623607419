/*
 * Admin page for the keyserver's access settings. Anyone outside the configured admin roles is
 * redirected to the root before the page runs. On first load the form shows the current admin
 * roles and the upload, delete and download levels. Submitting writes them back to the shared
 * ConfigHelper instance, which ADAuthorisationInfo reads by default.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;

namespace ASPKeyserverP1.templates
{
    public class Settings : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Panel PanelSettings;
        protected TextBox TextBoxAdminGroup;
        protected DropDownList DropDownListMayUpload;
        protected DropDownList DropDownListMayDelete;
        protected DropDownList DropDownListMayDownload;
        protected Button ButtonSubmitAuthSettings;

        /// <summary>
        /// The role check comes before base.ProcessRequest, so for non-admins none of the page's
        /// events run.
        /// </summary>
        public override void ProcessRequest(HttpContext context)
        {
            if (!User.IsInRole(ConfigHelper.Instance.AllowedRoles))
            {
                context.Response.Redirect("/");
                return;
            }
            base.ProcessRequest(context);
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Filling the lists only on the first load keeps the user's posted choices intact for
            // the click handler.
            if (!IsPostBack)
            {
                RefreshAuthItems();
            }
        }

        /// <summary>
        /// Changes take effect for later permission checks that read the shared instance. Saving a
        /// role list the current user is not in locks them out of this page on the next request.
        /// </summary>
        protected void ButtonSubmitAuthSettings_Click(object sender, EventArgs e)
        {
            ConfigHelper.Instance.AllowedRoles = TextBoxAdminGroup.Text;
            ConfigHelper.Instance.UploadAccessLevel = AccessLevelFromIndex(DropDownListMayUpload.SelectedIndex);
            ConfigHelper.Instance.DownloadAccessLevel = AccessLevelFromIndex(DropDownListMayDownload.SelectedIndex);
            ConfigHelper.Instance.DeleteAccessLevel = AccessLevelFromIndex(DropDownListMayDelete.SelectedIndex);
        }

        private void RefreshAuthItems()
        {
            TextBoxAdminGroup.Text = ConfigHelper.Instance.AllowedRoles;

            int selectedIndex;
            DropDownListMayDelete.Items.Clear();
            DropDownListMayDelete.Items.AddRange(AccessLevelDescriptions(ConfigHelper.Instance.DeleteAccessLevel, out selectedIndex));
            DropDownListMayDelete.SelectedIndex = selectedIndex;

            DropDownListMayUpload.Items.Clear();
            DropDownListMayUpload.Items.AddRange(AccessLevelDescriptions(ConfigHelper.Instance.UploadAccessLevel, out selectedIndex));
            DropDownListMayUpload.SelectedIndex = selectedIndex;

            DropDownListMayDownload.Items.Clear();
            DropDownListMayDownload.Items.AddRange(AccessLevelDescriptions(ConfigHelper.Instance.DownloadAccessLevel, out selectedIndex));
            DropDownListMayDownload.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// The items' positions must match AccessLevelFromIndex: Everyone is 0, AdminOnly is 1 and
        /// NoAccess is 2. An unknown level gives -1, which leaves no item selected.
        /// </summary>
        private ListItem[] AccessLevelDescriptions(ConfigHelper.AccessLevel currentLevel, out int indexOfCurrentLevel)
        {
            ListItem[] items = new ListItem[]
            {
                new ListItem("Everyone may do this"),
                new ListItem("Only Keyserver Administrators may do this"),
                new ListItem("This feature is turned off.")
            };

            switch (currentLevel)
            {
                case ConfigHelper.AccessLevel.AdminOnly:
                    indexOfCurrentLevel = 1;
                    break;
                case ConfigHelper.AccessLevel.NoAccess:
                    indexOfCurrentLevel = 2;
                    break;
                case ConfigHelper.AccessLevel.Everyone:
                    indexOfCurrentLevel = 0;
                    break;
                default:
                    indexOfCurrentLevel = -1;
                    break;
            }
            return items;
        }

        /// <summary>
        /// Reverses the mapping in AccessLevelDescriptions. Any other index, such as -1 when
        /// nothing is selected, throws.
        /// </summary>
        private ConfigHelper.AccessLevel AccessLevelFromIndex(int index)
        {
            if (index == 0)
                return ConfigHelper.AccessLevel.Everyone;
            if (index == 1)
                return ConfigHelper.AccessLevel.AdminOnly;
            if (index == 2)
                return ConfigHelper.AccessLevel.NoAccess;
            throw new ArgumentException("invalid index!");
        }
    }
}
