using System;
using System.Collections.Generic;
using FensatecTools;

namespace PelreVel
{
    /// <summary>
    /// Base type shared by public keys, secret keys and revocation certificates. A revocation
    /// certificate has no key location.
    /// </summary>
    public abstract class Key
    {
        private string _mailAddress = string.Empty;

        /// <summary>
        /// The expiration date of this key (UTC).
        /// </summary>
        public virtual DateTime ExpireDate { get; internal set; }
        public virtual string QualifiedNameAndKey
        {
            get
            {
                string retVal = this.QualifiedName;
                // A short key id starting with "_" is left out of the display name.
                if (this.ShortKeyID != null && !this.ShortKeyID.StartsWith("_"))
                {
                    retVal += " (" + this.ShortKeyID + ")";
                }
                return retVal;
            }
        }
        public virtual string QualifiedName
        {
            // This throws if UserID is null; use UserIDAsString when the key may have no user id.
            get { return this.UserID.Value; }
        }

        public virtual UserID UserID { get; protected set; }

        public virtual string UserIDAsString
        {
            get
            {
                if (this.UserID == null || this.UserID.Value == null)
                {
                    return "";
                }


                return this.UserID.Value;
            }
        }
        public virtual List<UserID> AdditionalUserIDs { get; protected set; }
        public virtual string Fingerprint { get; set; }
        public virtual string ShortKeyID { get; internal set; }
        public virtual Algorithm Algorithm { get; protected set; }
        public virtual short KeyLength { get; protected set; }
        public virtual string MailAddress
        {
            get
            {
                // lazy load
                // A key without a primary user id has no address.
                if (string.IsNullOrEmpty(this._mailAddress) && UserID != null)
                {
                    this._mailAddress = UserID.MailAddress;
                }
                return this._mailAddress;
            }
        }
        /// <summary>
        /// Determines, wherether this is a public, secret or no key (like in revokation certificates)
        /// <see cref="E:KeyLocation"/>.
        /// </summary>
        public virtual KeyLocation KeyLocation { get; set; }
        
        


        /// <summary>
        /// Converts GnuPG-Date-Strings (based on Unix-Time in secondes) into a  .Net DateTime object.
        /// </summary>
        /// <param name="s">A GnuPG-Date-String containing Unix-Time in secs.</param>
        /// <param name="dtk">The Timezone for the conversion (default: UTC - recommended!).</param>
        /// <returns>The converted date as a DateTime object.</returns>
        public static DateTime StringToDateTime(string s, DateTimeKind dtk = DateTimeKind.Utc)
        {
            if (string.IsNullOrEmpty(s))
            {
                // A missing date means "never": the key is treated as not expiring.
                return DateTime.MaxValue;
            }

            DateTime dtFromString;
            try
            {
                // Check for FileTime format, i.e.: 20120719T065250
                if (s.Contains("T"))
                {
                    // This uses fixed positions in the form yyyyMMddTHHmmss, where the "T" sits at
                    // index 8.
                    int year = int.Parse(s.Substring(0, 4));
                    int month = int.Parse(s.Substring(4, 2));
                    int day = int.Parse(s.Substring(6, 2));
                    int hour = int.Parse(s.Substring(9, 2));
                    int minute = int.Parse(s.Substring(11, 2));
                    int second = int.Parse(s.Substring(13, 2));

                    dtFromString = new DateTime(year, month, day, hour, minute, second, dtk);

                }
                else
                {
                    // Unix time, i.e.: 1342350650
                    dtFromString = new DateTime(1970, 1, 1, 0, 0, 0, dtk);
                    // Seconds are multiplied by 10,000,000 ticks per second. For example
                    // "1342350650" gives 2012-07-15 11:10:50 in the given kind.
                    dtFromString = dtFromString.AddTicks(Int64.Parse(s) * 10000000);
                }
            }
            catch (OverflowException)
            {
                // A value too large for a long, or for the tick count, is treated as no expiry
                // instead of an error.
                return DateTime.MaxValue;
            }
            catch
            {
                // Any other parse failure is rethrown as an ArgumentException, and the original
                // exception is dropped.
                throw new ArgumentException("Failed to convert string to DateTime");
            }

            return dtFromString;
        }
        /// <summary>
        /// Returns the given <see cref="KeyTrustLevel.KeyTrustLevel"/> as a localized string (English and German included).
        /// </summary>
        /// <param name="trust">The <see cref="KeyTrustLevel.KeyTrustLevel"/> to return as a readable, translated String.</param>
        /// <returns>String that describes the given trust level.</returns>
        public static string TrustLevelToString(KeyTrustLevel trust)
        {
            switch (trust)
            {
                case KeyTrustLevel.Disabled:
                    return Properties.Resources.STR_TRUSTLVL_DISABLED;

                case KeyTrustLevel.Expired:
                    return Properties.Resources.STR_TRUSTLVL_EXPIRED;

                case KeyTrustLevel.FullTrust:
                    return Properties.Resources.STR_TRUSTLVL_FULL;

                case KeyTrustLevel.Marginal:
                    return Properties.Resources.STR_TRUSTLVL_MARGINAL;

                case KeyTrustLevel.NoTrust:
                    return Properties.Resources.STR_TRUSTLVL_NO_TRUST;

                case KeyTrustLevel.Revoked:
                    return Properties.Resources.STR_TRUSTLVL_REVOKED;

                case KeyTrustLevel.Ultimate:
                    return Properties.Resources.STR_TRUSTLVL_ULTIMATE;

                case KeyTrustLevel.Undefined:
                    return Properties.Resources.STR_TRUSTLVL_UNDEFINED;

                case KeyTrustLevel.Unknown:
                    return Properties.Resources.STR_TRUSTLVL_UNKNOWN;

                case KeyTrustLevel.UnknownOwnerTrust:
                    return Properties.Resources.STR_TRUSTLVL_UNKNOWN_OWNER_TRUST;
            }
            // Values not listed here give null, not an empty string.
            return null;
        }
        /// <summary>
        /// Returns the given <see cref="KeyValidity.KeyTrustLevel"/> as a localized string (English and German included).
        /// </summary>
        /// <param name="validity">The <see cref="KeyValidity.KeyValidity"/> to return as a readable, translated String.</param>
        /// <returns>String that describes the given validity level.</returns>
        public static string ValidityToString(KeyValidity validity)
        {
            switch (validity)
            {
                case KeyValidity.Unknown:
                    return Properties.Resources.STR_VALIDITY_UNKNOWN;

                case KeyValidity.Invalid:
                    return Properties.Resources.STR_VALIDITY_INVALID;

                case KeyValidity.Valid:
                    return Properties.Resources.STR_VALIDITY_VALID;
            }

            // Unlike TrustLevelToString, an unmatched value gives an empty string.
            return string.Empty;
        }

#region Functions (Public)
        /// <summary>
        /// Adds a <see cref="PelreVel.UserID"/> to this key (filling main UserID first and additional UserIDs afterwards).
        /// </summary>
        /// <param name="uid">The <see cref="PelreVel.UserID"/> to add.</param>
        public void AddUserID(UserID uid)
        {
            // The first user id added becomes the primary one, and all later ones go to
            // AdditionalUserIDs. That list must be created first, or the second call throws.
            if (this.UserID == null)
            {
                this.UserID = uid;
                return;
            }

            this.AdditionalUserIDs.Add(uid);
        }
        /// <summary>
        /// Collects the e-mail addresses from the primary user id (<see cref="PelreVel.Key.UserID"/>)
        /// as well as all additional user ids.
        /// </summary>
        /// <returns>A <see cref="List{String}"/> with all available addresses.</returns>
        public List<string> GetAllEmailAddresses()
        {
            List<string> retVal = new List<string>();

            if (!string.IsNullOrEmpty(this.MailAddress))
            {
                retVal.Add(this.MailAddress);
            }

            if (this.AdditionalUserIDs == null)
            {
                return retVal;
            }

            foreach (UserID curUid in this.AdditionalUserIDs)
            {
                string addMail = curUid.MailAddress;
                if (!string.IsNullOrEmpty(addMail))
                {
                    retVal.Add(addMail);
                }
            }

            return retVal;
        }
        /// <summary>
        /// Collects the e-mail addresses from the primary user ids (<see cref="PelreVel.Key.UserID"/>)
        /// as well as all additional user ids of the provided keys.
        /// </summary>
        /// <param name="keys">A <see cref="IEnumerable{PelreVel.Key}"/> with the keys to get the address from.</param>
        /// <returns></returns>
        public static List<string> GetAllEmailsFromList(IEnumerable<Key> keys)
        {
            List<string> retVal = new List<string>();

            foreach (Key curKey in keys)
            {
                retVal.AddRange(curKey.GetAllEmailAddresses());
            }

            return retVal;
        }
        /// <summary>
        /// Looks for the provided email address in the key. Just checks for its existance.
        /// </summary>
        /// <param name="emailAddressToFind">The email address to search for.</param>
        /// <returns>true if found, false otherwise.</returns>
        public bool FindEmailAddress(string emailAddressToFind)
        {
            List<string> eMails = GetAllEmailAddresses();
            if (eMails != null && eMails.Count > 0)
            {
                // Only the search term is lower-cased: the stored addresses come lower-cased from
                // UserID.MailAddress.
                emailAddressToFind = emailAddressToFind.ToLower();
                foreach (string curMail in eMails)
                {
                    if (curMail == emailAddressToFind)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
#endregion
#region Comparison
        public static int Compare(Key key1, Key key2)
        {
            // This is a culture-sensitive, case-sensitive ordering by user id. A key without a
            // user id sorts as an empty string.
            return String.Compare(key1.UserIDAsString, key2.UserIDAsString);
        }
#endregion
    }
}
