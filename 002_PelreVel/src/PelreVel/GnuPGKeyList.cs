using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FensatecTools;

namespace PelreVel
{
    /// <summary>
    /// This static class returns lists of all public or private keys of the current user.
    /// </summary>
    public static class GnuPGKeyList
    {
        /// <summary>
        /// Sets both (public and private) key lists as "dirty".
        /// Causes a reload of the keyring on next needed access.
        /// </summary>
        public static void SetKeyListsAsDirty()
        {
            // Both caches are reset independently, so a reload of one keyring never forces a
            // reload of the other.
            SetPublicKeyListAsDirty();
            SetPrivateKeyListAsDirty();
        }
        /// <summary>
        /// Sets public key list as "dirty".
        /// Causes a reload of the keyring on next needed access.
        /// </summary>
        public static void SetPublicKeyListAsDirty()
        {
            if (_publicKeys != null)
            {
                _publicKeys.Clear();
            }

            // Setting the field to null, not only clearing it, is what makes the next PublicKeys
            // call query GnuPG again.
            _publicKeys = null;
        }
        /// <summary>
        /// Sets private key list as "dirty".
        /// Causes a reload of the keyring on next needed access.
        /// </summary>
        public static void SetPrivateKeyListAsDirty()
        {
            if (_privateKeys != null)
            {
                _privateKeys.Clear();
            }

            // A null list is what makes the next SecretKeys call read the keyring again; an empty
            // list would reload as well, because SecretKeys also reloads when the count is zero.
            _privateKeys = null;
        }


        private static List<PrimaryKey> _publicKeys = new List<PrimaryKey>();
        /// <summary>
        /// All public Keys in keyring of the current user.
        /// </summary>
        /// <param name="filter">Each string passed searches all fields in all key objects. Filter is case insensitive.</param>
        /// <param name="retKeys">The keys that matched any of the given filters.</param>
        /// <returns>true if every filter matched at least one key, false otherwise.</returns>
        public static bool PublicKeys(IEnumerable<string> filter, out List<PrimaryKey> retKeys)
        {
            // The result stays true only if every filter finds at least one key. With an empty
            // filter sequence the loop never runs, so the method returns true with an empty list.
            bool retVal = true;
            retKeys = new List<PrimaryKey>();

            foreach (string curFilter in filter)
            {
                // Each filter is a plain substring search over all listed keys, revoked, disabled
                // and expired ones included.
                List<PrimaryKey> tmpResult = PublicKeys(curFilter, true, true, true, false);
                if (tmpResult != null && tmpResult.Count > 0)
                {
                    foreach (PrimaryKey curTmpKey in tmpResult)
                    {
                        // A key that matches several filters is added only once, so the list holds
                        // each key a single time.
                        retKeys.AddIfNotExists(curTmpKey);
                    }
                    continue;
                }
                // One filter with no hits makes the whole result false, but keys found by the
                // other filters are still returned.
                retVal = false;
            }
            return retVal;
        }
        /// <summary>
        /// The cached key lists go stale 10 seconds after the last load from the keyring.
        /// </summary>
        private static TimeSpan _tspanKeyDecay = new TimeSpan(0, 0, 10);
        private static DateTime _lastAccessPublicKeys;
        /// <summary>
        /// All public Keys in keyring of the current user.
        /// </summary>
        /// <param name="filter">The string passed searches all fields in all key objects. Filter is case insensitive.
        /// Default is: No filter --> all keys are returned.</param>
        /// <param name="listRevoked">Revoked keys default to true.</param>
        /// <param name="listDisabled">Disabled keys default to true.</param>
        /// <param name="listExpired">Expired keys default to true.</param>
        /// <returns>List of the keys filtered. If filters are set to the defaults, all keys are returned!</returns>
        public static List<PrimaryKey> PublicKeys(string filter = "", bool listRevoked = true, bool listDisabled = true, bool listExpired = true, bool isRegExp = false)
        {
            // _lastAccessPublicKeys is set only on reload, not on every read, so the list is
            // refreshed 10 seconds after loading even while it is in constant use. Before the
            // first load the field is DateTime.MinValue, so the check is true at once.
            if (DateTime.Now.Subtract(_lastAccessPublicKeys) > _tspanKeyDecay)
            {
                SetPublicKeyListAsDirty();
            }
            // A list with zero or one key is always fetched again, so a keyring holding a single
            // key is read from GnuPG on every call.
            if (_publicKeys == null || _publicKeys.Count <= 1)
            {
                _publicKeys = GnuPG.ListPublicKeys();
                _lastAccessPublicKeys = DateTime.Now;
            }

            // A copy is filtered, so RemoveAll never shrinks the shared cache.
            List<PrimaryKey> retKeys = new List<PrimaryKey>(_publicKeys);

            if (!listRevoked)
            {
                // Only PrimaryPublicKey entries can be removed here; other key types in the list
                // always pass these three filters.
                retKeys.RemoveAll(pk =>
                    {
                        PrimaryPublicKey pPK = pk as PrimaryPublicKey;
                        if (pPK != null)
                        {
                            if (pPK.Trust == KeyTrustLevel.Revoked)
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                );
            }

            if (!listDisabled)
            {
                retKeys.RemoveAll(pk =>
                {
                    PrimaryPublicKey pPK = pk as PrimaryPublicKey;
                    if (pPK != null)
                    {
                        if (pPK.Disabled == true)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                );
            }

            if (!listExpired)
            {
                retKeys.RemoveAll(pk =>
                {
                    PrimaryPublicKey pPK = pk as PrimaryPublicKey;
                    if (pPK != null)
                    {
                        // The comparison is by calendar day, so a key counts as expired only from
                        // the day after its expiry date. DateTime.Today is local time while
                        // ExpireDate is documented as UTC. A key with no expiry carries
                        // DateTime.MaxValue and is never removed.
                        if (DateTime.Today > pPK.ExpireDate.Date)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                );
            }

            if (string.IsNullOrEmpty(filter))
            {
                return retKeys;
            }

            // The lower-cased copy is only used by the substring branch; the regex branch uses the
            // filter as given and is case sensitive.
            string lowerFilter = filter.ToLowerInvariant();

            if (isRegExp)
            {
                return retKeys.FindAll(pk =>
                {
                    PrimaryPublicKey pPK = pk as PrimaryPublicKey;
                    if (pPK == null)
                    {
                        return false;
                    }

                    // The pattern is used raw, so an invalid pattern makes Regex.IsMatch throw an
                    // ArgumentException out of this method.
                    if (Regex.IsMatch(pk.ToString(), filter))
                    {
                        return true;
                    }

                    // Additional user ids whose Value is null are skipped, because Regex.IsMatch
                    // throws on null input.
                    return pk.AdditionalUserIDs.Exists(addUid => addUid.Value != null && Regex.IsMatch(addUid.Value, filter));
                }
                );
            }
            else
            {
                return retKeys.FindAll(pk =>
                    {
                        PrimaryPublicKey pPK = pk as PrimaryPublicKey;
                        if (pPK == null)
                        {
                            return false;
                        }

                        if (pk.ToLowerString().Contains(lowerFilter))
                        {
                            return true;
                        }

                        // Unlike the regex branch, this one assumes LowerValue is set on every
                        // additional user id.
                        return pk.AdditionalUserIDs.Exists(addUid => addUid.LowerValue.Contains(lowerFilter));
                    }
                );
            }
        }
        /// <summary>
        /// Converts a mail address into a string that won't return mail addresses that only contain the search string
        /// in another mail addess; or empty/no address.
        /// </summary>
        /// <param name="eMail"></param>
        /// <returns></returns>
        public static string MakeEmailSearchString(string eMail)
        {
            // Check if we can really work with this one or not.
            if (!FensatecString.IsValidEmail(eMail.Trim()))
            {
                // Input that is not a valid address is returned untrimmed and unwrapped, so it
                // acts as a plain substring filter.
                return eMail;
            }

            eMail = eMail.Trim();
            if (!eMail.StartsWith("<"))
            {
                eMail = "<" + eMail;
            }
            if (!eMail.EndsWith(">"))
            {
                eMail += ">";
            }
            return eMail;
        }
        /// <summary>
        /// Returns all public keys that match a single specific EMail address.
        /// This function takes additional user ids into account as well.
        /// </summary>
        /// <param name="eMailFilter">The EMail address to search for.</param>
        /// <param name="listRevoked">true: Lists revoked keys too. Defaults to true.</param>
        /// <param name="listDisabled">true: Lists disabled keys too. Defaults to true.</param>
        /// <param name="listExpired">true: Lists expired keys too. Defaults to true.</param>
        /// <returns>A <see cref="List{PrimaryKey}"/>.</returns>
        public static List<PrimaryKey> PublicKeysForOneEmail(string eMailFilter, bool listRevoked = true, bool listDisabled = true, bool listExpired = true)
        {
            // The wrapped address is searched as a plain substring, never as a regex.
            return PublicKeys(MakeEmailSearchString(eMailFilter), listRevoked, listDisabled, listExpired, false);
        }
        /// <summary>
        /// Returns all public keys that match any of the given EMail addresses.
        /// This function takes additional user IDs into account as well.
        /// Revoked, disabled and expired keys are included.
        /// </summary>
        /// <param name="filterEmails">A <see cref="List{String}"/> of all email addresses that shall be used to filter the result.</param>
        /// <returns></returns>
        public static bool PublicKeysForEmails(IEnumerable<string> filterEmails, out List<PrimaryKey> retKeys)
        {
            List<string> filter = new List<string>();

            foreach (string curEMail in filterEmails)
            {
                // Each address is wrapped separately, so the boolean result still reports whether
                // every address found a key.
                filter.Add(MakeEmailSearchString(curEMail));
            }

            return PublicKeys(filter, out retKeys);
        }


        private static List<PrimaryKey> _privateKeys = new List<PrimaryKey>();
        private static DateTime _lastAccessPrivateKeys;
        /// <summary>
        /// All private (aka secret keys) in keyring of the current user.
        /// </summary>
        /// <returns>A <see cref="List{PrimaryKey}"/>.</returns>
        public static List<PrimaryKey> SecretKeys(string filter = "")
        {
            if (DateTime.Now.Subtract(_lastAccessPrivateKeys) > _tspanKeyDecay)
            {
                SetPrivateKeyListAsDirty();
            }
            // Unlike the public list, only an empty list forces a reload here, so a single secret
            // key stays cached.
            if (_privateKeys == null || _privateKeys.Count == 0)
            {
                _privateKeys = GnuPG.ListSecretKeys();
                _lastAccessPrivateKeys = DateTime.Now;
            }

            if (string.IsNullOrEmpty(filter))
            {
                // The caller gets a copy so it cannot change the cache. The filtered path below
                // uses FindAll, which also returns a new list.
                return new List<PrimaryKey>(_privateKeys);
            }

            string lowerFilter = filter.ToLowerInvariant();
            return _privateKeys.FindAll(pk =>
            {
                PrimarySecretKey pSK = pk as PrimarySecretKey;
                if (pSK == null)
                {
                    return false;
                }

                if (pk.ToLowerString().Contains(lowerFilter))
                {
                    return true;
                }

                return pk.AdditionalUserIDs.Exists(addUid => addUid.LowerValue.Contains(lowerFilter));
            }
            );
        }


#region Misc Functions
        /// <summary>
        /// Tries to fin a matching public key object of the provided private key.
        /// Internally the fingerprint will be used.
        /// </summary>
        /// <param name="pKey">The private key object you need the public one of.</param>
        /// <returns>The matching public key object or null if not found.</returns>
        public static PrimaryPublicKey MatchingPublicKey(PrimaryKey pKey)
        {
            if (pKey == null)
            {
                return null;
            }
            try
            {
                // The fingerprint is used as a substring filter over the whole key text, and the
                // first hit is taken. If the fingerprint is null or empty, no filter applies and
                // the first key of the whole keyring is returned.
                List<PrimaryKey> searchResult = PublicKeys(pKey.Fingerprint, true, true, true, false);
                if (searchResult.Count > 0)
                {
                    return searchResult[0] as PrimaryPublicKey;
                }
            }
            catch (Exception e)
            {
                // Lookup failures are logged and turned into a null result, so callers only ever
                // see null.
                FensatecLogger.LogException(e, true, false);
            }

            return null;
        }
#endregion
    }
}
