/*
 * Shows one key's details page. Page_Load looks the key up from the query string through the key
 * manager and demands exactly one result that the caller may see. It then fills the labels and
 * builds the user-ID table, with one row per user ID followed by one row per signature on it. The
 * delete and download buttons pass the key's fingerprint on to the delete and lookup pages. They
 * rely on Page_Load having set the key field earlier in the same request, since Load runs before
 * postback click events.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using ASPKeyserverP1.Helpers;
using PelreVel;
using KeyServer;
using KeyServer.Authentication;
using KeyServer.Formatting;
using KeyServer.KeyStorage;

namespace ASPKeyserverP1.pks
{
    public class Details : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected Panel PanelSettings;
        protected Label PrimaryUser;
        protected Label Fingerprint;
        protected Label CreateDate;
        protected Label ExpireDate;
        protected Table UidTable;
        protected Button DeleteButton;
        protected Button DownloadButton;

        /// <summary>
        /// Built fresh on every request, with permissions taken from the current user.
        /// </summary>
        private IKeyManager _keyMgr;
        private PrimaryPublicKey _key;
        /// <summary>
        /// The access result that the key manager returned with the key; only Success lets the page
        /// render.
        /// </summary>
        private OpResult _accessDescription;

        /// <summary>
        /// The Referer header, or "/" when there is none; the markup uses it as the link back to
        /// the search.
        /// </summary>
        protected string BackToSearchURL { get; set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            _keyMgr = new GPGKeyManager(new ADAuthorisationInfo(User));

            // Only an authenticated user in the configured admin roles sees the settings panel.
            // Everyone else has the delete button hidden.
            if (!User.Identity.IsAuthenticated || !User.IsInRole(ConfigHelper.Instance.AllowedRoles))
            {
                DeleteButton.Visible = false;
            }
            else
            {
                PanelSettings.Visible = true;
            }

            BackToSearchURL = string.IsNullOrEmpty(this.Context.Request.Headers.Get("Referer")) ? "/" : this.Context.Request.Headers.Get("Referer");

            // The lookup takes its search, exact and other options from this request's query
            // string. No match gives 404 and two or more give 400, so the rest of the page can
            // assume a single key.
            List<Tuple<PrimaryKey, OpResult>> results = _keyMgr.Index(new HkpRequest(this.Context));
            if (results.Count == 0)
                throw new HttpException(404, "No Key Found");
            if (results.Count != 1)
                throw new HttpException(400, "Multiple Keys in details");
            if (!(results[0].Item1 is PrimaryPublicKey) && results[0].Item1 != null)
                throw new HttpException(500, "Not a primary public key");

            _key = results[0].Item1 as PrimaryPublicKey;
            _accessDescription = results[0].Item2;

            // Any result other than Success, for example Forbidden from the authorisation checks,
            // ends in a 403 and nothing is filled in.
            if (_accessDescription == OpResult.Success)
            {
                PrimaryUser.Text = HttpUtility.HtmlEncode(_key.UserID.Value);
                Fingerprint.Text = KeyPageHelpers.HtmlForFingerprintOrKeyID(_key, true);
                CreateDate.Text = _key.CreateDate.ToString();
                // DateTime.MaxValue marks a key without an expiry date, so it is shown as "never"
                // rather than as a date.
                ExpireDate.Text = _key.ExpireDate == DateTime.MaxValue ? "never" : _key.ExpireDate.ToString();
                PopulateUidTable();
                return;
            }

            throw new HttpException(403, "You do not have access to see this key.");
        }

        /// <summary>
        /// The header row's five columns must stay in step with the five cells that GenerateUidRows
        /// adds to each row. The primary user ID is listed first, then the additional ones in their
        /// stored order.
        /// </summary>
        private void PopulateUidTable()
        {
            TableHeaderRow headerRow = new TableHeaderRow();
            string[] headers = new string[] { "General", "User", "Created", "Expires", "Verification Code" };
            TableHeaderCell headerCell;
            foreach (string header in headers)
            {
                headerCell = new TableHeaderCell();
                headerCell.Text = header;
                headerRow.Cells.Add(headerCell);
            }
            UidTable.Rows.Add(headerRow);

            GenerateUidRows(_key.UserID, ref UidTable);
            foreach (UserID uid in _key.AdditionalUserIDs)
            {
                GenerateUidRows(uid, ref UidTable);
            }
        }

        /// <summary>
        /// Adds one "Identity" row for the user ID, then one "Signature" row for each of its
        /// signatures. For example, a user ID with two signatures adds three rows, styled
        /// pubsimple, sigdetails and sigdetails.
        /// </summary>
        private void GenerateUidRows(UserID uid, ref Table table)
        {
            TableCell generalCell = new TableCell();
            generalCell.Text = "Identity";
            TableCell userCell = KeyPageHelpers.CellForUid(uid);
            TableCell createdCell = new TableCell();
            createdCell.Text = "-";
            TableCell expiresCell = new TableCell();
            expiresCell.Text = "-";
            TableCell codeCell = new TableCell();
            // Identity rows always show the short form of the owning key, not of the user ID.
            codeCell.Text = KeyPageHelpers.HtmlForFingerprintOrKeyID(_key, false);

            TableRow uidRow = new TableRow();
            uidRow.Cells.Add(generalCell);
            uidRow.Cells.Add(userCell);
            uidRow.Cells.Add(createdCell);
            uidRow.Cells.Add(expiresCell);
            uidRow.Cells.Add(codeCell);
            uidRow.CssClass = "pubsimple";
            table.Rows.Add(uidRow);

            TableCell sigGeneralCell, sigUserCell, sigCreatedCell, sigExpiresCell, sigCodeCell;
            TableRow sigRow;
            foreach (Signature signature in uid.Signatures)
            {
                sigGeneralCell = new TableCell();
                sigGeneralCell.Text = "Signature";
                sigUserCell = KeyPageHelpers.CellForUid(signature.UserID);
                sigCreatedCell = KeyPageHelpers.CellForCreateDate(signature);
                sigExpiresCell = KeyPageHelpers.CellForDate(signature.ExpireDate);
                sigCodeCell = new TableCell();
                //self-signatures only show the short form, foreign signatures the full fingerprint
                sigCodeCell.Text = signature.LongKeyID == _key.LongKeyID
                    ? KeyPageHelpers.HtmlForFingerprintOrKeyID(signature, false)
                    : KeyPageHelpers.HtmlForFingerprintOrKeyID(signature, true);

                sigRow = new TableRow();
                sigRow.Cells.Add(sigGeneralCell);
                sigRow.Cells.Add(sigUserCell);
                sigRow.Cells.Add(sigCreatedCell);
                sigRow.Cells.Add(sigExpiresCell);
                sigRow.Cells.Add(sigCodeCell);
                sigRow.CssClass = "sigdetails";
                table.Rows.Add(sigRow);
            }
        }

        protected void DeleteButton_Click(object sender, EventArgs e)
        {
            // 307 keeps the button's POST, which /pks/delete requires.
            this.Context.Response.StatusCode = 307;
            // The fingerprint is URL-encoded so that it reaches the delete page unchanged as its
            // search parameter. End stops the rest of this page from rendering after the redirect
            // has been set.
            this.Context.Response.RedirectLocation = "/pks/delete?search=" + HttpUtility.UrlEncode(_key.Fingerprint);
            this.Context.Response.End();
        }

        protected void DownloadButton_Click(object sender, EventArgs e)
        {
            // An ordinary redirect, so the browser follows it with a GET. The lookup page then
            // returns the key block for this fingerprint.
            this.Context.Response.Redirect("/pks/lookup?op=get&search=" + HttpUtility.UrlEncode(_key.Fingerprint));
        }
    }
}
