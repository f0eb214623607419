/*
 * Code-behind for the start page, which switches a MultiView between a search form and a
 * key-upload form. Page_Load rebuilds the Search and Upload links on every request and inserts
 * them into the shared Navigation control, and their handlers pick the view and the highlight.
 * Searching redirects to the HKP lookup URL. Uploads go straight to GPGKeyManager and either
 * redirect to the key's details page or list per-key results in the upload view.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;
using KeyServer;
using KeyServer.KeyStorage;
using KeyServer.Authentication;
using PelreVel;
using System.Text;

namespace ASPKeyserverP1
{
    public class index : System.Web.UI.Page
    {
        /*
         * Buttons:
         */
        protected LinkButton LinkButtonUpload;
        protected LinkButton LinkButtonSearch;

        /*
         * Templates:
         */
        protected templates.NavigationList NavList;
        protected templates.Navigation Navigation;

        /* 
         * Views:
         */
        protected MultiView MultiViewMainContent;
        protected View viewSearch;
        protected TextBox TextBoxSearch;
        protected Button ButtonDoSearch;
        protected RadioButtonList RadioButtonListSearchType;
        protected CheckBox CheckBoxSearchExact;
        protected Button ButtonSearchAll;

        protected View viewUpload;
        protected Label LabelImportResult;
        protected TextBox TextBoxKeyText;
        protected Button ButtonUpload;

        //-------------------------
        protected void Page_Load(object sender, EventArgs e)
        {
            string roles = ConfigHelper.Instance.AllowedRoles;
            // The list-all button is shown only to authenticated members of the configured roles;
            // GPGKeyManager.List still applies its own MayListAll check to a blank search.
            if (User.Identity.IsAuthenticated && User.IsInRole(roles))
            {
                ButtonSearchAll.Visible = true;
            }
            else
            {
                ButtonSearchAll.Visible = false;
            }

            // These links are dynamic controls, so they must be recreated and rewired on every
            // request, postbacks included, or their Click events would not fire. Both start with
            // Search marked active; a click handler, which runs after Load, then sets the classes
            // for the view it picks.
            LinkButtonSearch = new LinkButton();
            LinkButtonSearch.Text = "Search";
            LinkButtonSearch.CssClass = "linkactive";
            LinkButtonSearch.Click += new EventHandler(LinkButtonSearch_Click);

            LinkButtonUpload = new LinkButton();
            LinkButtonUpload.Text = "Upload";
            LinkButtonUpload.CssClass = "link";
            LinkButtonUpload.Click += new EventHandler(LinkButtonUpload_Click);

            NavList = new templates.NavigationList();
            NavList.Controls.Add(LinkButtonSearch);
            NavList.Controls.Add(LinkButtonUpload);

            // Navigation's PreLoad handler runs before this and appends Home, plus Settings for
            // role members. Inserting at position 1 therefore places these links after the first
            // child of that list.
            Navigation.NavList.Controls.AddAt(1, NavList);
            //---------------------------------
        }

        protected void LinkButtonSearch_Click(object sender, EventArgs e)
        {
            MultiViewMainContent.ActiveViewIndex = 0;
            LinkButtonSearch.CssClass = "linkactive";
            LinkButtonUpload.CssClass = "link";
        }
        protected void LinkButtonUpload_Click(object sender, EventArgs e)
        {
            MultiViewMainContent.ActiveViewIndex = 1;
            LinkButtonSearch.CssClass = "link";
            LinkButtonUpload.CssClass = "linkactive";
        }
        protected void accountLabel_Click(object sender, EventArgs e)
        {
            Response.Redirect("/pks/authredirect.aspx");
        }
        protected void SubmitSearch(object sender, EventArgs e)
        {
            // Index 0 picks the plain index operation; any other index, including -1 when nothing
            // is selected, picks vindex. Example: text "a b", second option and exact ticked gives
            // pks/lookup?op=vindex&search=a+b&exact=on.
            string op = RadioButtonListSearchType.SelectedIndex == 0 ? "index" : "vindex";
            string exact = "";
            if (CheckBoxSearchExact.Checked)
                exact += "&exact=on";

            Response.Redirect("pks/lookup?op=" + op + "&search=" + HttpUtility.UrlEncode(TextBoxSearch.Text) + exact);
        }

        protected void ButtonUpload_Click(object sender, EventArgs e)
        {
            KeyServer.KeyStorage.IKeyManager keyMgr = new KeyServer.KeyStorage.GPGKeyManager(new ADAuthorisationInfo(User));
            HkpAdd add = new HkpAdd(false, TextBoxKeyText.Text);
            // Add returns null when the import reports no change, which lands in the 422 branch
            // below together with an empty result.
            List<Tuple<PrimaryKey, OpResult>> rs = keyMgr.Add(add);
            if (rs != null && rs.Count >= 1)
            {
                // A lone successful key goes straight to its details page; any other outcome is
                // reported line by line.
                if (rs.Count == 1 && rs[0].Item2 == OpResult.Success)
                {
                    Response.Redirect("/pks/details.aspx?search=" + HttpUtility.UrlEncode(rs[0].Item1.Fingerprint));
                    return;
                }
                //viewUpload
                StringBuilder sb = new StringBuilder();
                foreach (Tuple<PrimaryKey, OpResult> res in rs)
                {
                    string str;
                    if (res.Item2 == OpResult.Success)
                        str = "Successfully uploaded.";
                    else if (res.Item2 == OpResult.Forbidden)
                        str = "You are not allowed to upload that key.";
                    else
                        str = "An Error occured.";

                    // The fingerprint fills {0} twice, as link target and as link text, followed
                    // by a non-breaking space and the status message.
                    sb.AppendFormat("<a class=\"link\" href=\"/pks/details.aspx?search={0}\">{0}</a>:&nbsp;{1}<br/>", res.Item1.Fingerprint, str);
                }
                
                
                LabelImportResult.Text = sb.ToString();
                LabelImportResult.Visible = true;
                // Hiding the text box leaves only the result list visible in the upload view.
                TextBoxKeyText.Visible = false;
            }
            else
            {
                Context.Response.StatusCode = 422;
                LabelImportResult.Text = "<span style=\"color:white;background:#FF8484\">Import failed. please check the key you entered.</span><br/>";
                LabelImportResult.Visible = true;
            }
        }

        protected void ButtonSearchAll_Click(object sender, EventArgs e)
        {
            Response.Redirect("pks/lookup?op=index&search=");
        }
    }
}
