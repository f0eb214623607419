using FensatecTools;
using System;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Built from one colon-split "sec" record of gpg's machine-readable key listing.
    /// </summary>
    public class PrimarySecretKey: PrimaryKey
    {
        /// <summary>
        /// Represents a primary secret key. Only an array of strings is required while
        /// all the data is parsed from the input string array. 
        /// </summary>
        /// <param name="data">
        /// The format is described in http://gnupg.org/documentation/manuals/gnupg-devel/Machine_002dreadable-output.html#Machine_002dreadable-output
        /// </param>
        public PrimarySecretKey(string[] data)
            : base()
        {
            AdditionalUserIDs = new List<UserID>();
            SubKeys = new List<SubKey>();
            // At least 10 fields are required even though only indices up to 6 are read.
            if (data.Length < 10)
            {
                throw new ArgumentException("Not enough fields for an primary secret key given");
            }
            if (data[0] != "sec")
            {
                throw new ArgumentException("This is not a primary secret key");
            }
            // short.Parse and Int32.Parse throw on an empty or non-numeric field, so a bad record
            // fails here as well.
            KeyLength = short.Parse(data[2]);
            Algorithm = (Algorithm)Int32.Parse(data[3]);
            LongKeyID = data[4];
            if (LongKeyID.Length != 16)
            {
                throw new FormatException("KeyID hasn't the correct length");
            }
            // The short key ID is the last 8 hex digits of the 16-digit long ID.
            ShortKeyID = LongKeyID.Substring(8);
            CreateDate = StringToDateTime(data[5], System.DateTimeKind.Utc);
            // An empty expiry field means the key never expires, stored as DateTime.MaxValue.
            if (String.IsNullOrEmpty(data[6]))
            {
                ExpireDate = DateTime.MaxValue;
            }
            else
            {
                ExpireDate = StringToDateTime(data[6], System.DateTimeKind.Utc);
            }
        }

    }
}
