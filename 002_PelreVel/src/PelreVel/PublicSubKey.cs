/*
 * Builds a public subkey from one "sub" record already split into fields, reading trust, length,
 * algorithm, key IDs, dates and user ID by fixed index. It also links the subkey to its already
 * built primary key.
 */
using System;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Class for a publickey
    /// </summary>
    [Serializable]
    public class PublicSubKey : SubKey
    {

        public KeyTrustLevel Trust { get; private set; }
        /// <summary>
        /// Determines if the key is disabled
        /// </summary>
        public bool Disabled { get; private set; }
        /// <summary>
        /// PrimaryKey over this subkey
        /// </summary>
        public PrimaryPublicKey PrimaryKey { get; private set; }
        public PublicSubKey(string[] data, PrimaryPublicKey primaryKey)
        {
            AdditionalUserIDs = new List<UserID>();

            // The primary key is checked before any field is read.
            if (primaryKey == null)
            {
                throw new ArgumentNullException("Kein Hauptschlüssel übergeben");
            }
            // Ten fields are needed because index 9 holds the user ID.
            if (data.Length < 10)
                throw new ArgumentException("Not enougt fields for an primary public key given");
            if (data[0] != "sub")
                throw new ArgumentException("This is not a subkey");

            #region Trust
            try
            {
                // The first character of field 1 is cast to the enum. An empty field throws there,
                // and that is rethrown as FormatException.
                Trust = (KeyTrustLevel)data[1][0];

            }
            catch { throw new FormatException("Couldn't get trust"); }
            #endregion
            #region KeyLenght
            // short.Parse throws on text that is not a number or on values above 32767.
            KeyLength = short.Parse(data[2]);
            #endregion
            #region AlgorithmID
            Algorithm = (Algorithm)int.Parse(data[3]);
            #endregion
            #region KeyID, ShortKeyID
            // The ID must be exactly 16 characters, and the short ID is its last eight:
            // 0123456789ABCDEF gives 89ABCDEF.
            LongKeyID = data[4];
            if (LongKeyID.Length != 16)
                throw new FormatException("KeyID hasn't the correct length");
            ShortKeyID = LongKeyID.Substring(8);

            #endregion
            #region Dates
            CreateDate = StringToDateTime(data[5], DateTimeKind.Utc);
            ExpireDate = StringToDateTime(data[6], DateTimeKind.Utc);
            #endregion
            UserID = new UserID(data[9], Trust);
            // Disabled comes only from this trust flag.
            if (Trust == KeyTrustLevel.Disabled)
                Disabled = true;
            PrimaryKey = primaryKey;
        }
    }
}
