using System;
using System.Collections.Generic;

namespace PelreVel
{

    /// <summary>
    /// Data structure for a simple and generic gpg key
    /// </summary>
    [Serializable]
    public class KeyPair : Key
    {
        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="adresse">Emailaddress of the key</param>
        /// <param name="name">Name of the key's owner</param>
        /// <param name="key">KeyID</param>
        /// <param name="fingerprint">Fingerprint of the key</param>
        public KeyPair(string adresse, string name, string key, string fingerprint)
        {
            AdditionalUserIDs = new List<UserID>();
            MailAdress = adresse;
            UserID = new UserID(name, KeyTrustLevel.Ultimate);
            ShortKeyID = key;
            Fingerprint = fingerprint;
        }
        #endregion
        #region Operators
        /// <summary>
        /// Operator !=
        /// </summary>
        /// <param name="data1">Left side of the operatior</param>
        /// <param name="data2">Right side of the operatior</param>
        /// <returns>True if the objects aren't equal</returns>
        public static bool operator !=(KeyPair data1, KeyPair data2)
        {
            // This resolves to the KeyPair == operator, not reference equality, so != is its exact
            // negation.
            if (data1 == data2)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Operator !=
        /// </summary>
        /// <param name="data1">Left side of the operatior</param>
        /// <param name="str">Right side of the operatior</param>
        /// <returns>True if the objects aren't equal</returns>
        public static bool operator !=(KeyPair data1, string str)
        {
            if (data1 == str)
            {
                return false;
            }
            return true;
        }
        #endregion
        #region Property

        /// <summary>
        /// Algorithm type of the key
        /// </summary>
        public virtual Algorithm Algorithm { get; set; }
        /// <summary>
        /// Algorithm type of the key
        /// </summary>
        public virtual Algorithm SubKeyAlgorithm { get; set; }
        /// <summary>
        /// Length of the key
        /// </summary>
        public virtual int KeyLength { get; set; }
        /// <summary>
        /// Length of the key
        /// </summary>
        public virtual int SubKeyLength { get; set; }
        /// <summary>
        /// Mailadress of the key
        /// </summary>
        public string MailAdress { get; private set; }
        public override string QualifiedName
        {
            get
            {
                // The name alone gives "<name>", the mail alone gives the bare address, and both
                // give "\"name\" <mail>".
                if (UserID != null && !String.IsNullOrEmpty(UserID.Value) && String.IsNullOrEmpty(MailAdress))
                {
                    return "<" + UserID.Value + ">";
                }
                if ((UserID == null || String.IsNullOrEmpty(UserID.Value)) && !String.IsNullOrEmpty(MailAdress))
                    return MailAdress;

                // Reached when both values are set, and also when both are empty, which gives
                // "\"\" <>". A null UserID here throws.
                return "\"" + UserID.Value + "\" <" + MailAdress + ">";
            }
        }
        public override string QualifiedNameAndKey
        {
            get
            {
                string qualifiedName = QualifiedName;
                if (ShortKeyID != null)
                    qualifiedName += " (" + ShortKeyID + ")";
                return qualifiedName;
            }
        }
        #endregion

        #region Compare
        /// <summary>
        /// Determines if the objects are equal
        /// </summary>
        /// <param name="pair1">Left side of the compare</param>
        /// <param name="pair2">Right side of the compare</param>
        /// <returns>True if the objects are equal</returns>
        public static bool operator ==(KeyPair pair1, KeyPair pair2)
        {
            // Equal if any one of short ID, fingerprint or mail matches, so equality is not
            // transitive. A null field matches nothing; a null operand throws inside and returns
            // false.
            try
            {
                if (pair1.ShortKeyID != null && pair1.ShortKeyID.ToLower() == pair2.ShortKeyID?.ToLower())
                    return true;
                if (pair1.Fingerprint != null && pair1.Fingerprint.ToUpper() == pair2.Fingerprint?.ToUpper())
                    return true;
                if (pair1.MailAdress != null && pair1.MailAdress.ToLower() == pair2.MailAdress?.ToLower())
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines if a keypair and a string are equal
        /// </summary>
        /// <param name="data1">The keypair</param>
        /// <param name="str">The string</param>
        /// <returns>True if both arguments are equal</returns>
        public static bool operator ==(KeyPair data1, string str)
        {
            // The string is put into every field, so it matches a key whose short ID, fingerprint
            // or mail equals it.
            KeyPair p = new KeyPair(str, str, str, str);
            return (data1 == p);
        }
        #endregion
        /// <summary>
        /// Determines if both objects are equal
        /// </summary>
        /// <param name="obj">The object which should be compared</param>
        /// <returns>Return True if both objects are equals</returns>
        public override bool Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (obj is KeyPair)
                return (this == (obj as KeyPair));
            return (this == obj.ToString());
        }
        /// <summary>
        /// The same for every key pair
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // == is true when any one of short ID, fingerprint or mail matches, so no hash built
            // from the key data is the same for all equal objects; one constant is.
            return 0;
        }
    }
}
