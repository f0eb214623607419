using System;
using System.Globalization;
using FensatecTools;

namespace PelreVel
{
    public class RevokeCert : Key
    {
        private string _longKeyID;
        /// <summary>
        /// Long version (16 chars) of the Hex KeyID.
        /// </summary>
        public virtual string LongKeyID
        {
            get { return _longKeyID; }
            protected set
            {
                _longKeyID = value;
                // The last 8 hex digits of the 16-digit long id become the short id. A value under
                // 8 characters throws here.
                this.ShortKeyID = value.Substring(8);
            }
        }
        /// <summary>
        /// The Long ID of the Signer.
        /// </summary>
        public virtual string IssuerLongKeyID { get; protected set; }
        /// <summary>
        /// The Short ID of the Signer.
        /// </summary>
        public virtual string IssuerShortKeyID { get; protected set; }
        /// <summary>
        /// The creation date of the revoke certificate.
        /// </summary>
        public DateTime CreateDate { get; protected set; }
        /// <summary>
        /// The stated reason.
        /// </summary>
        public string Reason { get; protected set; }
        /// <summary>
        /// The revoation reason code.
        /// </summary>
        public ERevoReasonCategory ReasonCategory { get; protected set; }
        /// <summary>
        /// Path in Filesystem to the revocation cert file.
        /// </summary>
        public string PathToCert { get; private set; }


        /// <summary>
        /// Creates a new revoke certificate object.
        /// </summary>
        /// <param name="data">The information string from GnuPG.</param>
        /// <param name="path">The path to the revoke certificate file.</param>
        public RevokeCert(string data, string path)
        {
            if (string.IsNullOrEmpty(data))
            {
                throw new ArgumentException("No Data!");
            }

            if (!data.StartsWith(":signature packet:"))
            {
                throw new ArgumentException("No signature packet!");
            }

            this.PathToCert = path;
            // Every copy of the marker is removed, not only the leading one.
            data = data.Replace(":signature packet:", "");

            char[] charsToSplitAt = new[] { ',', '\t' };

            // The packet is split at commas and tabs, and each piece is matched below by its
            // leading or contained keyword.
            string[] props = FensatecString.GetLineInfoObjects(data, charsToSplitAt, true, StringSplitOptions.RemoveEmptyEntries);

            foreach (var curProp in props)
            {
                string curItem = curProp.Trim();

                // The "algo" and "keyid" checks use StartsWith, while the others use Contains,
                // because those items carry their text after other content.
                if (curItem.StartsWith("algo"))
                {
                    this.Algorithm = (Algorithm)int.Parse(curItem.Replace("algo", "").Trim());
                    continue;
                }

                // Long Key ID (of revoced key)
                if (curItem.StartsWith("keyid"))
                {
                    this.LongKeyID = curItem.Replace("keyid", "").Trim();
                    continue;
                }

                // Revokation Reason
                if (curItem.Contains("revocation reason"))
                {
                    int start = curItem.IndexOf("revocation reason") + "revocation reason".Length;
                    // The "(" ends the hex code and starts the reason text.
                    int openParen = curItem.IndexOf("(", start);
                    int end = curItem.IndexOf("))", openParen);
                    // The start position is taken from the untrimmed item, then applied to the
                    // trimmed item. This only lines up when the item has no leading spaces, which
                    // the Trim at the top of the loop ensures.
                    string hexCode = curItem.Trim().Substring(start, openParen - start).Trim().Replace("0x", "");

                    uint res;
                    // A code that fails to parse gives 0 and is left unchecked. Only the low byte
                    // of the code is kept. The packet holds the OpenPGP code (1 superseded,
                    // 2 compromised), the enum gpg's menu order (1 compromised, 2 superseded).
                    UInt32.TryParse(hexCode, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out res);
                    this.ReasonCategory = res == 1 ? ERevoReasonCategory.KeySuperseded : res == 2 ? ERevoReasonCategory.KeyCompromised : (ERevoReasonCategory)(byte)res;
                    // The reason text is taken from inside the parentheses, up to the "))" that
                    // ends it.
                    this.Reason = curItem.Substring(openParen + 1, end - (openParen + 1));
                    continue;
                }

                // LongKeyID of Signing User
                if (curItem.Contains("issuer key ID"))
                {
                    int start = curItem.IndexOf("issuer key ID") + "issuer key ID".Length;
                    int end = curItem.IndexOf(")", start);
                    this.IssuerLongKeyID = curItem.Substring(start, end - start).Trim();
                    this.IssuerShortKeyID = this.IssuerLongKeyID.Substring(this.IssuerLongKeyID.Length - 8);
                    continue;
                }

                // Creation Date
                if (curItem.Contains("sig created"))
                {
                    int start = curItem.IndexOf("sig created") + "sig created".Length;
                    int end = curItem.IndexOf(")", start);
                    string crDate = curItem.Substring(start, end - start).Trim();
                    // This parses with the current culture, so the date format must match the
                    // machine's culture.
                    this.CreateDate = DateTime.Parse(crDate);
                    continue;
                }
            }
        }
        /// <summary>
        /// Retunst the stringt representation of the revocation reason.
        /// </summary>
        /// <param name="reason">The code of the reason as retunred from GnuPG.</param>
        /// <returns>String reprasenting the reason for the revocation (as a localized, human readable string).</returns>
        public static string GetLocalizedRevokeReason(ERevoReasonCategory reason)
        {
            switch (reason)
            {
                case ERevoReasonCategory.KeySuperseded:
                    return Properties.Resources.STR_REV_CERT_KEYSUPERSEDED;

                case ERevoReasonCategory.KeyNoLongerUsed:
                    return Properties.Resources.STR_REV_CERT_KEYNOLONGERUSED;

                case ERevoReasonCategory.KeyCompromised:
                    return Properties.Resources.STR_REV_CERT_KEYCOMPROMISED;

                case ERevoReasonCategory.NoReason:
                default:
                    return Properties.Resources.STR_REV_CERT_NOREASON;
            }
        }
    }
}
