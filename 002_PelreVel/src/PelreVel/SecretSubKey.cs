/*
 * Builds a secret subkey from one "ssb" record split into fields and links it to its primary
 * secret key. The record's trust field is not read, and the user ID is given ultimate trust.
 */
using System;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Class for secret sub keys
    /// </summary>
    [Serializable]
    public class SecretSubKey : SubKey
    {
        /// <summary>
        /// The primary key under this subkey
        /// </summary>
        public PrimarySecretKey PrimaryKey { get; private set; }

        public SecretSubKey(string[] data, PrimarySecretKey primaryKey)
        {
            AdditionalUserIDs = new List<UserID>();

            if (primaryKey == null)
            {
                throw new ArgumentNullException("Kein Hauptschlüssel übergeben");
            }
            if (data.Length < 10)
                throw new ArgumentException("Not enougt fields for an primary public key given");
            if (data[0] != "ssb")
                throw new ArgumentException("This is not a subkey");


            #region KeyLenght
            // Field 1 is skipped; length and algorithm must parse as integers or the constructor
            // throws.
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
            UserID = new UserID(data[9], KeyTrustLevel.Ultimate);
            PrimaryKey = primaryKey;
        }
    }
}
