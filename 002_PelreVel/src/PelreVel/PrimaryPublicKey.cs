using System;
using System.Collections.Generic;

namespace PelreVel
{
    
    /// <summary>
    /// Class for a primary public keys 
    /// </summary>
    [Serializable]
    public sealed class PrimaryPublicKey : PrimaryKey, ISignable
    {

        public KeyTrustLevel Trust { get; private set; }
        /// <summary>
        /// Validity of the key
        /// </summary>
        public KeyValidity Validity { get; private set; }
        /// <summary>
        /// USed owner trust of the key
        /// </summary>
        public KeyTrustLevel OwnerTrust { get; private set; }
        /// <summary>
        /// Determines if the key is disabled
        /// </summary>
        public bool Disabled { get; private set; }

        /// <summary>
        /// Determines if the key is revoked
        /// </summary>
        public bool Revoked { get { return Trust == KeyTrustLevel.Revoked; } }



        /// <summary>
        /// All made signatures on this key by other persons
        /// </summary>
        public List<Signature> Signatures { get; protected set; }

        /// <summary>
        /// Add a made signature for this key
        /// </summary>
        /// <param name="toAdd">The additional signature by other persons</param>
        public void AddSignature(Signature toAdd)
        {
            Signatures.Add(toAdd);
        }
        /// <summary>
        /// searchKeys chooses a shorter field layout with different positions: key ID at 1, length
        /// at 3, dates at 4 and 5, trust at 6. Without it, at least 12 fields are required.
        /// </summary>
        public PrimaryPublicKey(string[] data, bool searchKeys = false)
        {
            #region FieldNumberChecks
            AdditionalUserIDs = new List<UserID>();
            Signatures = new List<Signature>();
            SubKeys = new List<SubKey>();
            if (data.Length < 12 && searchKeys == false)
                throw new ArgumentException("Not enough fields for a primary public key given");
            if (data.Length < 7)
            {
                if (searchKeys)
                {
                    throw new ArgumentException("Not enough fields for a primary public key given");

                }
            }


            #endregion

            if (data[0] != "pub")
                throw new ArgumentException("This is not a primary public key");
            int fieldIndex = searchKeys ? 6 : 1;


            #region Trust
            try
            {
                // The trust field's first character is cast straight to the enum. An empty field
                // throws, and that is reported as FormatException; a key server's empty flags
                // field means no flag, read as unknown as the user IDs of search results are.
                Trust = (KeyTrustLevel)(searchKeys && data[fieldIndex].Length == 0 ? 'o' : data[fieldIndex][0]);

                switch (Trust)
                {
                    case KeyTrustLevel.UnknownOwnerTrust:
                    case KeyTrustLevel.Unknown:
                    case KeyTrustLevel.Undefined:
                        Validity = KeyValidity.Unknown;
                        break;
                    case KeyTrustLevel.Expired:
                    case KeyTrustLevel.Disabled:
                    case KeyTrustLevel.NoTrust:
                    case KeyTrustLevel.Revoked:
                        Validity = KeyValidity.Invalid;
                        break;
                    case KeyTrustLevel.Marginal:
                    case KeyTrustLevel.FullTrust:
                    case KeyTrustLevel.Ultimate:
                        Validity = KeyValidity.Valid;
                        break;
                    default:
                        // 'i' (invalid) and any other character gpg may add
                        Validity = KeyValidity.Invalid;
                        break;
                }

            }
            catch { throw new FormatException("Couldn't get trust"); }
            #endregion

            #region KeyLenght
            fieldIndex = searchKeys ? 3 : 2;
            KeyLength = short.Parse(data[fieldIndex]);
            #endregion
            #region AlgorithmID
            if (searchKeys == false)
                Algorithm = (Algorithm)int.Parse(data[3]);
            #endregion
            #region KeyID, ShortKeyID
            fieldIndex = searchKeys ? 1 : 4;
            LongKeyID = data[fieldIndex];
            // Only 16-character IDs are accepted in normal listings; search results may give 8.
            // Longer values are cut down to their last 16 characters.
            if ((LongKeyID.Length < 8) || (searchKeys == false && LongKeyID.Length < 16))
                throw new FormatException("KeyID hasn't the correct length");
            if (LongKeyID.Length > 16)
                LongKeyID = LongKeyID.Substring(LongKeyID.Length - 16);
            ShortKeyID = LongKeyID.Substring(LongKeyID.Length - 8);

            #endregion
            #region Dates

            fieldIndex = searchKeys ? 4 : 5;
            CreateDate = StringToDateTime(data[fieldIndex], DateTimeKind.Utc);
            fieldIndex = searchKeys ? 5 : 6;
            // An empty expiry field means the key never expires, stored as DateTime.MaxValue.
            if (String.IsNullOrEmpty(data[fieldIndex]))
            {
                ExpireDate = DateTime.MaxValue;
            }
            else
            {
                ExpireDate = StringToDateTime(data[fieldIndex], DateTimeKind.Utc);
            }
            #endregion
            if (searchKeys == false)
            {
                #region OwnerTrust
                try
                {
                    OwnerTrust = (KeyTrustLevel)data[8][0];
                }
                catch
                {
                    throw new FormatException("Couldn't get ownertrust");
                }
                #endregion
                #region Disabled
                if (data[11].Contains("D"))
                    Disabled = true;
                if (Trust == KeyTrustLevel.Disabled || OwnerTrust == KeyTrustLevel.Disabled)
                    Disabled = true;
                // A disabled key is always marked invalid, whatever its trust character gave.
                if (Disabled)
                    Validity = KeyValidity.Invalid;
                #endregion
            }

        }

        /// <summary>
        /// Determines if the key could be used for encryption
        /// </summary>
        /// <returns>True, if the key usable</returns>
        public bool CanBeUsedForEncryption
        {
            get
            {
                if (Disabled || Revoked)
                    return false;
                // Compares against the local date, so a key expiring today still counts as usable
                // until the date changes.
                if (DateTime.Today.CompareTo(ExpireDate) > 0)
                    return false;
                return true;
            }
        }
    }
}
