using System;
using FensatecTools;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Base class for a UserID and a KeyPair
    /// </summary>
    [Serializable]
    public class UserID : ISignable
    {
        private string _value = String.Empty;
        private string _correctEncodedValue;

        private string _lowerValue;

        #region Properties

        /// <summary>
        /// The encoded value of the useratribut
        /// </summary>
        public virtual string Value
        {
            get
            {
                // The decoded value is cached. If decoding throws, the raw value is returned and
                // nothing is cached, so decoding is tried again on the next read.
                if ((_correctEncodedValue == null))
                {
                    try
                    {
                        if (FensatecString.IsUrlEncoded(_value, null))
                            _correctEncodedValue = FensatecString.GetCorrectEncoded(FensatecString.UrlDecode(_value));
                        else
                            _correctEncodedValue = FensatecString.GetCorrectEncoded(_value);
                    }
                    catch
                    {
                        return _value;
                    }
                }
                return _correctEncodedValue;
            }
            // Setting a new value clears both caches so they are rebuilt from it.
            protected set
            {
                _value = value;
                _correctEncodedValue = null;
                _lowerValue = null;
            }
        }

        /// <summary>
        /// The lower encoded value of the useratribut
        /// </summary>
        public virtual string LowerValue
        {
            get
            {
                if (_lowerValue == null)
                {
                    _lowerValue = Value.ToLowerInvariant();
                }
                return _lowerValue;
            }
        }

        /// <summary>
        /// Original value from gpg
        /// </summary>
        public virtual string ValueOriginal
        {
            get
            {
                return _value;
            }
        }
        /// <summary>
        /// Trust level of the useratribut
        /// </summary>
        public virtual KeyTrustLevel Trust { get; protected set; }
        #endregion

        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uid">User ID as string from gpg</param>
        /// <param name="trust">TrustValue</param>
        public UserID(string uid, KeyTrustLevel trust)
        {
            Signatures = new System.Collections.Generic.List<Signature>();
            Value = uid;
            Trust = trust;
        }
        #endregion

        #region Properties
        /// <summary>
        /// The mail address of the uesrID (or an empty string)
        /// </summary>
        public string MailAddress
        {
            get
            {
                string result = string.Empty;
                try
                {
                    string name = Value;
                    // IndexOf returns -1 when "<" is missing, so startMail becomes 0 and the guard
                    // below rejects it.
                    int startMail = name.IndexOf('<') + 1;
                    int endMail = name.IndexOf('>');
                    if (startMail > 0 && endMail > startMail)
                    {
                        result = name.Substring(startMail, endMail - startMail).ToLower();
                    }
                    if (!result.Contains("@"))
                    {
                        result = string.Empty;
                    }
                }
                catch { }
                return result;
            }
        }
        #endregion

        #region ISignable Member
        /// <summary>
        /// All signatures over this userid
        /// </summary>
        public List<Signature> Signatures { get; protected set; }

        /// <summary>
        /// Add a signature made to this userID
        /// </summary>
        /// <param name="toAdd"></param>
        public void AddSignature(Signature toAdd)
        {
            Signatures.Add(toAdd);
        }
        #endregion
    }
}
