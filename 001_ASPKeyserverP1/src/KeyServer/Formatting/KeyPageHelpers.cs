/*
 * Builds the HTML fragments and table cells the key tables are made of: dates, time spans,
 * algorithm and signature-type labels, key status, user-ID links, download links, and coloured
 * fingerprints or key IDs. The helpers are static, keep no state and return a new cell or string
 * on each call. DateTime.MaxValue and DateTime.MinValue serve as markers: MaxValue shows as
 * "never", MinValue shows as "?" in dates, and neither ever counts as expired.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Text;
using PelreVel;

namespace KeyServer.Formatting
{
    public static class KeyPageHelpers
    {
        //constructs cell for table with timeframe from start to end (expired / valid / never, etc)
        public static TableCell CellForTimespan(DateTime start, DateTime end)
        {
            // Whole days are counted by truncating toward zero: a span of -2.7 days gives "2 days
            // ago.", 2.7 days gives "in 2 days", and any span under one day in either direction
            // gives 0 days. Only end is checked against MaxValue.
            TableCell cell = new TableCell();
            cell.CssClass = "timespan";
            if (end == DateTime.MaxValue)
            {
                cell.Text = "never";
            }
            else
            {
                TimeSpan span = (end - start);
                if (span < TimeSpan.Zero)
                {
                    cell.Text = "" + -(int)(span.TotalDays) + " days ago.";
                }
                else
                {
                    cell.Text = "in " + (int)(span.TotalDays) + " days";
                }
            }
            return cell;
        }

        //constructs cell with algorithm name
        public static TableCell CellForAlgorithm(Algorithm algo)
        {
            string str;
            // Only DSA, ELGE and RSA get names; every other value shows as "Unknown".
            switch (algo)
            {
                case Algorithm.DSA:
                    str = "DSA";
                    break;
                case Algorithm.ELGE:
                    str = "ElGamal";
                    break;
                case Algorithm.RSA:
                    str = "RSA";
                    break;
                default:
                    str = "Unknown";
                    break;
            }
            return new TableCell()
            {
                CssClass = "algorithm",
                Text = str
            };
        }

        public static string HtmlForSigType(SigType type)
        {
            string sig;
            // The three revocation kinds share one red label, which is markup and has to be
            // inserted unencoded. The certification levels map to sig1 through sig3, and any
            // unlisted type shows as "other".
            switch (type)
            {
                case SigType.BinaryDocument:
                    sig = "sig";
                    break;
                case SigType.CertUnverified:
                    sig = "sig1";
                    break;
                case SigType.CertCasual:
                    sig = "sig2";
                    break;
                case SigType.CertSubstantial:
                    sig = "sig3";
                    break;
                case SigType.Revocation:
                case SigType.RevoSub:
                case SigType.RevoCert:
                    sig = "<font color=\"red\">revok</font>";
                    break;
                case SigType.SubkeyBinding:
                    sig = "sbind";
                    break;
                default:
                    sig = "other";
                    break;
            }
            return sig;
        }

        public static string HtmlForFingerprintOrKeyID(Key key, bool linked = true, string link = null)
        {
            // Prefers the full fingerprint, then a long key ID, then the short key ID. A
            // fingerprint is cut at fixed offsets into blue characters 0 to 23, green 24 to 31 and
            // red 32 to 39, so it needs at least 40 characters or Substring throws. In a
            // 40-character fingerprint the green and red parts together are its last 16
            // characters. When link is null, the anchor points at the details page searched by
            // whichever identifier is shown.
            StringBuilder builder = new StringBuilder();
            if (string.IsNullOrEmpty(key.Fingerprint) == false)
            {
                string realLink = (link != null) ? link : "/pks/details.aspx?search=" + key.Fingerprint;
                if (linked)
                    builder.AppendFormat("<a class=\"fingerprint\" href = \"{3}\"><font color=\"blue\">{0}</font><font color=\"green\">{1}</font><font color=\"red\">{2}</font></a>"
                    , key.Fingerprint.Substring(0, 24), key.Fingerprint.Substring(24, 8), key.Fingerprint.Substring(32, 8), realLink);
                else
                {
                    builder.AppendFormat("<span class=\"fingerprint\"><font color=\"blue\">{0}</font><font color=\"green\">{1}</font><font color=\"red\">{2}</font></span>"
                    , key.Fingerprint.Substring(0, 24), key.Fingerprint.Substring(24, 8), key.Fingerprint.Substring(32, 8));
                }
            }
            else
            {
                
                string keyid = null;
                // A long key ID is looked up only for PrimaryKey, Signature and SubKey; for any
                // other Key, or when that ID is empty, the short key ID is used. A long key ID is
                // split into two 8-character parts, so it needs at least 16 characters.
                if (key is PrimaryKey)
                {
                    keyid = !string.IsNullOrEmpty((key as PrimaryKey).LongKeyID) ? (key as PrimaryKey).LongKeyID : null;
                }
                else if (key is Signature)
                {
                    keyid = !string.IsNullOrEmpty((key as Signature).LongKeyID) ? (key as Signature).LongKeyID : null;
                }
                else if (key is SubKey)
                {
                    keyid = !string.IsNullOrEmpty((key as SubKey).LongKeyID) ? (key as SubKey).LongKeyID : null;
                }

                if (keyid != null)
                {
                    if (linked)
                    {
                        string realLink = (link != null) ? link : "/pks/details.aspx?search=" + keyid;
                        builder.AppendFormat("<a class=\"fingerprint\" href = \"{2}\"><font color=\"green\">{0}</font><font color=\"red\">{1}</font></a>"
                        , keyid.Substring(0, 8), keyid.Substring(8, 8), realLink);
                    }
                    else
                    {
                        builder.AppendFormat("<span class=\"fingerprint\"><font color=\"green\">{0}</font><font color=\"red\">{1}</font></span>"
                        , keyid.Substring(0, 8), keyid.Substring(8, 8));
                    }
                }
                else
                {
                    if (linked == true)
                    {
                        string realLink = (link != null) ? link : "/pks/details.aspx?search=" + key.ShortKeyID;
                        builder.AppendFormat("<a class=\"fingerprint\" href = \"{1}\"><font color=\"red\">{0}</font></a>", key.ShortKeyID, realLink);
                    }
                    else
                    {
                        builder.AppendFormat("<span class=\"fingerprint\"><font color=\"red\">{0}</font></span>", key.ShortKeyID);
                    }
                }
            }
            return builder.ToString();
        }

        //constructs cell with key length
        public static TableCell CellForLength(Key key)
        {
            return new TableCell()
            {
                CssClass = "length",
                Text = key.KeyLength.ToString()
            };
        }

        //constructs cell with link to key owner
        public static TableCell CellForUid(UserID uid, string link = null)
        {
            TableCell cell = new TableCell();
            cell.CssClass = "userID";
            // The displayed text is HTML-encoded, while the default search link uses the
            // URL-encoded mail address, or the whole value when the address is blank. An empty
            // value or the placeholder "[User ID not found]" is shown without a link. A link
            // passed in is used as given and opens in the same window, while the default search
            // opens in a new one.
            string value = HttpUtility.HtmlEncode(uid.Value);
            string defaultLink;
            if (string.IsNullOrWhiteSpace(uid.MailAddress))
                defaultLink = HttpUtility.UrlEncode(uid.Value);
            else
                defaultLink = HttpUtility.UrlEncode(uid.MailAddress);
            if (string.IsNullOrEmpty(uid.Value) || uid.Value == "[User ID not found]")
            {
                cell.Text = value;
            }
            else
            {
                if (link == null)
                {
                    cell.Text = string.Format("<a href=\"/pks/lookup?op=index&search={0}\" target=\"_blank\">{1}</a>", defaultLink, value);
                }
                else
                {
                    cell.Text = string.Format("<a href=\"{0}\">{1}</a>", link, value);
                }
            }
            return cell;
        }

        //constructs cell with key creation date
        public static TableCell CellForCreateDate(PelreVel.Key key)
        {
            string creationDate;

            // The types are tested in the order Signature, PrimaryKey, SubKey, and the first match
            // supplies CreateDate; any other Key gets "-".
            if (typeof(Signature).IsInstanceOfType(key))
            {
                creationDate = HtmlForDate((key as Signature).CreateDate);
            }
            else if (typeof(PrimaryKey).IsInstanceOfType(key))
            {
                creationDate = HtmlForDate((key as PrimaryKey).CreateDate);
            }
            else if (typeof(SubKey).IsInstanceOfType(key))
            {
                creationDate = HtmlForDate((key as SubKey).CreateDate);
            }
            else
            {
                creationDate = "-";
            }
            return new TableCell()
            {
                CssClass = "date",
                Text = creationDate
            };
        }

        //constructs cell with date
        public static TableCell CellForDate(DateTime date)
        {
            string dateString = HtmlForDate(date);
            return new TableCell()
            {
                CssClass = "date",
                Text = dateString
            };
        }

        public static string HtmlForDate(DateTime date)
        {
            if (date == DateTime.MaxValue)
                return "never";
            if (date == DateTime.MinValue)
                return "?";
            // Every other date goes through ToShortDateString, so its layout follows the current
            // thread culture.
            return date.ToShortDateString();
        }

        //constructs cell for key status (Expired, Valid, etc)
        public static TableCell CellForKeyStatus(PelreVel.Key key)
        {
            // Only a PrimaryPublicKey can be reported as revoked. A key counts as expired once the
            // current local time reaches its ExpireDate, unless that is MaxValue or MinValue. When
            // both apply, the two words are joined with ", " through Global.AppendWithSeperator;
            // when neither applies, the cell says "Valid".
            StringBuilder builder = new StringBuilder();
            if (key is PrimaryPublicKey && (key as PrimaryPublicKey).Revoked)
                Global.AppendWithSeperator(builder, "revoked", ", ");
            if (key.ExpireDate != DateTime.MaxValue && key.ExpireDate != DateTime.MinValue && DateTime.Now >= key.ExpireDate)
                Global.AppendWithSeperator(builder, "expired", ", ");
            if (builder.Length == 0)
                builder.Append("Valid");
            return new TableCell()
            {
                CssClass = "status",
                Text = builder.ToString()
            };
        }

        //constructs cell with link for downloading primary key
        public static TableCell CellForDownload(PrimaryKey toDownload)
        {
            // Links to the lookup page with op=get and the key's fingerprint, which Lookup hands
            // to mrlookup.aspx; the cell has no CSS class.
            return new TableCell()
            {
                Text = String.Format("<a href=\"/pks/lookup?op=get&search={0}\"><img alt=\"\" src=\"/static_data/disk.png\"/>&nbsp;Download</a>", toDownload.Fingerprint)
            };
        }
    }
}
