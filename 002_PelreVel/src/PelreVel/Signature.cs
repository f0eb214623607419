using System;

namespace PelreVel
{
    /// <summary>
    /// Class for a signature
    /// </summary>
    [Serializable]
    public class Signature : Key
    {
        #region Contains
        /// <summary>
        /// Determines if the list contains a specific key
        /// </summary>
        /// <param name="list">The list with signatures</param>
        /// <param name="p">The key which should be searched in the list</param>
        /// <returns>True if the key was found in the list</returns>
        public static bool Contains(System.Collections.Generic.List<Signature> list, Key p)
        {
            // Matches on the short (8-character) ID only, so two different signers sharing a short
            // ID count as the same.
            foreach (Signature sig in list)
            {
                if (sig.ShortKeyID == p.ShortKeyID)
                    return true;
            }
            return false;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Signated object
        /// </summary>
        public virtual ISignable Parent { get; protected set; }
        /// <summary>
        /// KeyID of the signator
        /// </summary>
        public virtual string LongKeyID { get; protected set; }

        /// <summary>
        /// Creation date of the signature
        /// </summary>
        public DateTime CreateDate { get; protected set; }
        /// <summary>
        /// Type of the key
        /// </summary>
        public SigType SignatureType { get; protected set; }
        #endregion

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data">gpg data</param>
        /// <param name="parent">Object where the signature should be added</param>
        public Signature(string[] data, ISignable parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("No parent given");
            }
            // The type is checked before the length, so an empty array throws
            // IndexOutOfRangeException rather than ArgumentException.
            if (data[0] != "sig" && data[0] != "rev")
                throw new ArgumentException("This is not a Signature");
            if (data.Length < 11)
                throw new ArgumentException("Wrong field count");
            Parent = parent;
            #region AlgorithmID
            Algorithm = (Algorithm)int.Parse(data[3]);
            #endregion
            #region KeyID, ShortKeyID
            LongKeyID = data[4];
            if (LongKeyID.Length != 16)
                throw new FormatException("KeyID hasn't the correct length");
            ShortKeyID = LongKeyID.Substring(8);

            #endregion
            #region Dates
            CreateDate = StringToDateTime(data[5], DateTimeKind.Utc);
            ExpireDate = StringToDateTime(data[6], DateTimeKind.Utc);
            #endregion
            UserID = new UserID(data[9], KeyTrustLevel.Unknown);
            // Only the first two characters are kept, and they are parsed as a hex signature
            // class. This overwrites the caller's array element.
            data[10] = data[10].Substring(0, 2);
            SignatureType = (SigType)Convert.ToInt32(data[10], 16);
            // A class value not defined in SigType is mapped to SigType.Unkown.
            if (!Enum.IsDefined(typeof(SigType), SignatureType))
            {
                SignatureType = SigType.Unkown;
            }
        }
        #endregion

    }
}
