using System;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Base class for a PrimarySecretKey and a PrimaryPublicKey
    /// </summary>
    public abstract class PrimaryKey : Key
    {
        private string _toStringCache;
        private string _toLowerStringCache;

        /// <summary>
        /// Create date of the primary key
        /// </summary>
        public virtual DateTime CreateDate { get; protected set; }
        /// <summary>
        /// KeyID of the primary key
        /// </summary>
        public virtual string LongKeyID { get; protected set; }
        /// <summary>
        /// SubKeys of the primary key
        /// </summary>
        public virtual List<SubKey> SubKeys { get; protected set; }
        /// <summary>
        /// Add a subkey to the list of subkeys
        /// </summary>
        /// <param name="key">The subkey which should be added</param>
        public virtual void AddSubKey(SubKey key)
        {
            SubKeys.Add(key);
        }



        /// <summary>
        /// The cached text is not reset, so it reflects the field values at the first call.
        /// </summary>
        public override string ToString()
        {
            if (_toStringCache == null)
                _toStringCache = UserID.Value + ", " + ShortKeyID + ", " + LongKeyID + ", " + Fingerprint + ", " + MailAddress + ", ";
            return _toStringCache;
        }
        public string ToLowerString()
        {
            if (_toLowerStringCache == null)
                _toLowerStringCache = ToString().ToLowerInvariant();
            return _toLowerStringCache;
        }
    }
}
