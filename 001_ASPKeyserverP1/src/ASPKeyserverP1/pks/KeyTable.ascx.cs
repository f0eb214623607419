/*
 * Renders the keys an index request matches as an HTML table, in either a short or a verbose
 * layout. Page_Load asks a GPGKeyManager, bound to the page user's authorisation data, for the
 * index, keeps the keys whose result is OK and passes them through HkpRequestIndex. The Verbose
 * flag, which the hosting page sets before this Load runs, picks the layout. Each layout has a
 * header builder and a row generator, and every row builder adds its cells in the order its header
 * names the columns: seven in the verbose layout, five in the short one.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using PelreVel;
using System.Web.UI;
using KeyServer;
using KeyServer.Formatting;
using KeyServer.KeyStorage;

namespace ASPKeyserverP1.pks
{
    public class KeyTable : UserControl
    {
        /// <summary>
        /// Replaced on every Load with a manager created for the current user, so a value assigned
        /// before Load does not survive it.
        /// </summary>
        public IKeyManager keyManager;

        protected Table ActualKeyTable;

        /// <summary>
        /// True selects the verbose layout and false the short one; it must be set before
        /// Page_Load, as IndexHelper does in its PreLoad handler.
        /// </summary>
        public bool Verbose
        {
            get;
            set;
        }

        /// <summary>
        /// Holds only the keys for which Index returned OpResult.OK, in the order they were
        /// returned; it is rebuilt on each Load.
        /// </summary>
        public List<PrimaryKey> Keys
        {
            get;
            protected set;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            keyManager = new GPGKeyManager(new global::KeyServer.Authentication.ADAuthorisationInfo(this.Page.User));
            HkpRequest request = new HkpRequest(this.Context);
            Keys = new List<PrimaryKey>();
            List<Tuple<PelreVel.PrimaryKey, OpResult>> result = keyManager.Index(request);
            foreach (var res in result)
            {
                // Entries with any other result are left out of the table without a message.
                if (res.Item2 == OpResult.OK)
                    Keys.Add(res.Item1);
            }

            HkpRequestIndex indexReq = new HkpRequestIndex(request, Keys);

            // Header and row builders come in pairs per layout; pairing a header from one layout
            // with rows from the other would misalign the columns.
            if (Verbose)
            {
                ActualKeyTable.Rows.Add(GenerateVindexHeader());
                GenerateVindexRows(ref ActualKeyTable, indexReq.Keys);
            }
            else
            {
                ActualKeyTable.Rows.Add(GenerateSindexHeader());
                GenerateSindexRows(ref ActualKeyTable, indexReq.Keys);
            }
        }

        //construct the header for html table, containing general data about key
        static private TableHeaderRow GenerateVindexHeader()
        {
            // Every verbose row builder must add its seven cells in this order, including the rows
            // that fill only the UID column.
            var result = new TableHeaderRow();
            string[] headers = { "Fingerprint", "Length", "Algorithm", "UID",  "Created", "Expires", "Status" };
            foreach (string header in headers)
            {
                TableHeaderCell cell = new TableHeaderCell();
                cell.Text = header;
                result.Cells.Add(cell);
            }
            return result;
        }

        //construct all rows for KeyTable, containing general data about keys
        static private void GenerateVindexRows(ref Table table, List<PrimaryKey> keys)
        {
            // The foreach casts each key to PrimaryPublicKey, so every key in the list must be one
            // or an InvalidCastException is thrown. For each key the rows appear in this order:
            // the pub row, the key's own signatures, and the signatures on its main user ID. Each
            // additional user ID then gets a uid row followed by its signatures, and each subkey a
            // sub row followed by its signatures. The main user ID has no row of its own because
            // it is shown in the pub row.
            foreach (PrimaryPublicKey key in keys)
            {
                table.Rows.Add(RowForVindexPrimaryKeyHeader(key));
                RowsForVindexSignable(key, table);
                RowsForVindexSignable(key.UserID, table);
                //now, generate rows for primary key additional uids
                foreach (UserID uid in key.AdditionalUserIDs)
                {
                    table.Rows.Add(RowForVindexUid(uid));
                    RowsForVindexSignable(uid, table);
                }

                //now, generate row for every subkey
                foreach (PublicSubKey sub in key.SubKeys)
                {
                    table.Rows.Add(RowForVindexSubKey(sub));
                    RowsForVindexSignable(sub, table);
                }
            }
        }

        static private void RowsForVindexSignable(ISignable signable, Table table)
        {
            // Adds one row per signature, and nothing when the collection is empty.
            foreach (Signature sig in signable.Signatures)
            {
                table.Rows.Add(RowForVindexSignature(sig));
            }
        }

        //constructs table row for subKey
        static private TableRow RowForVindexSubKey(PublicSubKey sub)
        {
            TableRow row = new TableRow();
            // The UID column holds the fixed word "subkey", since a subkey row has no user ID; the
            // fingerprint cell links to the subkey's details page.
            row.CssClass = "sub";

            TableCell idCell = new TableCell();
            idCell.Text = "sub:&nbsp;" + KeyPageHelpers.HtmlForFingerprintOrKeyID(sub, true);
            //find KeyLength
            TableCell length = KeyPageHelpers.CellForLength(sub);
            //find Algorithm
            TableCell algorithm = KeyPageHelpers.CellForAlgorithm(sub.Algorithm);
            //find UID
            TableCell userCell = new TableCell();
            userCell.Text = "subkey";
            userCell.CssClass = "userID";

            //find Created
            TableCell createDate = KeyPageHelpers.CellForCreateDate(sub);

            //find Expires
            TableCell expirationDate = KeyPageHelpers.CellForDate(sub.ExpireDate);

            //find status
            TableCell status = KeyPageHelpers.CellForKeyStatus(sub);

            row.Cells.Add(idCell);
            row.Cells.Add(length);
            row.Cells.Add(algorithm);
            row.Cells.Add(userCell);
            row.Cells.Add(createDate);
            row.Cells.Add(expirationDate);
            row.Cells.Add(status);

            return row;
        }

        
        //Constructs table row for signature
        static private TableRow RowForVindexSignature(Signature sig)
        {
            TableRow row = new TableRow();
            row.CssClass = "sig";
            TableCell idCell = new TableCell();

            // The first cell joins the label from HtmlForSigType with the signer's fingerprint or
            // key ID, and revocations show that label in red. Length is "-" because no key length
            // is shown for a signature.
            idCell.Text = KeyPageHelpers.HtmlForSigType(sig.SignatureType) + ":&nbsp;" + KeyPageHelpers.HtmlForFingerprintOrKeyID(sig, true);
            //find KeyLength
            TableCell length = new TableCell();
            length.Text = "-";
            //find Algorithm
            TableCell algorithm = KeyPageHelpers.CellForAlgorithm(sig.Algorithm);
            //find UID
            TableCell userCell = KeyPageHelpers.CellForUid(sig.UserID);
            //find Created
            TableCell createDate = KeyPageHelpers.CellForCreateDate(sig);
            
            //find Expires
            TableCell expirationDate = KeyPageHelpers.CellForDate(sig.ExpireDate);

            //find status
            TableCell status = KeyPageHelpers.CellForKeyStatus(sig);

            row.Cells.Add(idCell);
            row.Cells.Add(length);
            row.Cells.Add(algorithm);
            row.Cells.Add(userCell);
            row.Cells.Add(createDate);
            row.Cells.Add(expirationDate);
            row.Cells.Add(status);
            return row;
        }

        //constructs table row for primary key additional uis
        static private TableRow RowForVindexUid(UserID uid)
        {
            TableRow row = new TableRow();
            // Only the UID cell carries data; the other six columns hold "-" so that the row still
            // lines up with the seven-column header. The UID links to a new index search.
            row.CssClass = "uidverbose";
            TableCell idCell = new TableCell();
            idCell.Text = "uid:&nbsp;";
            //find KeyLength
            //no
            TableCell length = new TableCell();
            length.Text = "-";
            //find Algorithm
            //no
            TableCell algorithm = new TableCell();
            algorithm.Text = "-";
            //find UID
            TableCell userCell = KeyPageHelpers.CellForUid(uid);
            //find Created
            //no
            TableCell createDate = new TableCell();
            createDate.Text = "-";
            //find Expires
            //no
            TableCell expirationDate = new TableCell();
            expirationDate.Text = "-";

            //find status
            //no
            TableCell status = new TableCell();
            status.Text = "-";

            row.Cells.Add(idCell);
            row.Cells.Add(length);
            row.Cells.Add(algorithm);
            row.Cells.Add(userCell);
            row.Cells.Add(createDate);
            row.Cells.Add(expirationDate);
            row.Cells.Add(status);
            return row;
        }

        //constructs table row for primary key header
        static private TableRow RowForVindexPrimaryKeyHeader(PrimaryPublicKey primKey)
        {
            TableRow row = new TableRow();
            // The pub row shows the key's main user ID, linked to the key's details page by
            // fingerprint rather than to a search.
            row.CssClass = "pubverbose";
            TableCell idCell = new TableCell();
            idCell.Text = "pub:&nbsp;" + KeyPageHelpers.HtmlForFingerprintOrKeyID(primKey, true);
            //find KeyLength
            TableCell length = KeyPageHelpers.CellForLength(primKey);
            //find Algorithm
            TableCell algorithm = KeyPageHelpers.CellForAlgorithm(primKey.Algorithm);
            //find UID
            TableCell userCell = KeyPageHelpers.CellForUid(primKey.UserID, "/pks/details.aspx?search=" + primKey.Fingerprint);
            //find Created
            TableCell createDate = KeyPageHelpers.CellForCreateDate(primKey);
            //find Expires
            TableCell expirationDate = KeyPageHelpers.CellForDate(primKey.ExpireDate);

            //find status
            TableCell status = KeyPageHelpers.CellForKeyStatus(primKey);

            row.Cells.Add(idCell);
            row.Cells.Add(length);
            row.Cells.Add(algorithm);
            row.Cells.Add(userCell);
            row.Cells.Add(createDate);
            row.Cells.Add(expirationDate);
            row.Cells.Add(status);
            
            // Set after the cells are built, this class replaces pubverbose for keys whose
            // Validity is Invalid, the case the legend marks in red.
            if (primKey.Validity == KeyValidity.Invalid)
                row.CssClass = "invalidpubverbose";
            return row;
        }

        //construct the header for html table, containing some keys data and controls
        static private TableHeaderRow GenerateSindexHeader()
        {
            // The last of the five columns has an empty title and holds the download link;
            // short-layout row builders must add their cells in this order.
            var result = new TableHeaderRow();
            string[] headers = { "Status", "User", "Expires", "Verification Code", "" };
            foreach (string header in headers)
            {
                TableHeaderCell cell = new TableHeaderCell();
                cell.Text = header;
                result.Cells.Add(cell);
            }
            return result;
        }

        static private void GenerateSindexRows(ref Table table, List<PrimaryKey> keys)
        {
            // Each key gets its pub row followed by one row per additional user ID; signatures and
            // subkeys are not shown. The same cast rule as in the verbose generator applies to
            // every key.
            foreach (PrimaryPublicKey key in keys)
            {
                table.Rows.Add(RowForSindexPrimaryKeyHeader(key));
                //now, generate subrows for primary key additional uids
                foreach (UserID uid in key.AdditionalUserIDs)
                {
                    table.Rows.Add(RowForSindexUid(uid, key));
                }
            }
        }

        //constructs table row for primary key additional uids
        static private TableRow RowForSindexUid(UserID uid, PrimaryKey parent)
        {
            TableRow row = new TableRow();
            // Only the UID cell is filled and the other four stay empty. The UID links to the
            // parent key's details page, so every row of a key leads to the same page.
            row.CssClass = "uidsimple";
            //find status
            //no
            TableCell statusCell = new TableCell();
            //find UID
            TableCell userCell = KeyPageHelpers.CellForUid(uid, "/pks/details.aspx?search=" + parent.Fingerprint);
            //find Expires
            //no
            TableCell expiresCell = new TableCell();
            //find verification code
            //no
            TableCell codeCell = new TableCell();
            //find download link
            //no
            TableCell downloadCell = new TableCell();

            row.Cells.Add(statusCell);
            row.Cells.Add(userCell);
            row.Cells.Add(expiresCell);
            row.Cells.Add(codeCell);
            row.Cells.Add(downloadCell);
            return row;
        }

        //constructs table row for primary key header
        static private TableRow RowForSindexPrimaryKeyHeader(PrimaryPublicKey primKey)
        {
            TableRow row = new TableRow();
            // Expiry is shown relative to the current time, such as "in 30 days" or "3 days ago.",
            // and as "never" for an ExpireDate of DateTime.MaxValue; the verification-code column
            // holds the linked fingerprint or key ID.
            row.CssClass = "pubsimple";

            //find status
            TableCell status = KeyPageHelpers.CellForKeyStatus(primKey);
            //find UID
            TableCell user = KeyPageHelpers.CellForUid(primKey.UserID, "/pks/details.aspx?search=" + primKey.Fingerprint);
            //find Expires
            TableCell expires = KeyPageHelpers.CellForTimespan(DateTime.Now, primKey.ExpireDate);

            //find verification code
            TableCell id = new TableCell();
            id.Text = KeyPageHelpers.HtmlForFingerprintOrKeyID(primKey);

            //find download link
            TableCell download = KeyPageHelpers.CellForDownload(primKey);

            row.Cells.Add(status);
            row.Cells.Add(user);
            row.Cells.Add(expires);
            row.Cells.Add(id);
            row.Cells.Add(download);

            // As in the verbose layout, an Invalid key switches the class to invalidpubsimple
            // after its cells are built.
            if (primKey.Validity == KeyValidity.Invalid)
                row.CssClass = "invalidpubsimple";
            return row;
        }
    }
}
