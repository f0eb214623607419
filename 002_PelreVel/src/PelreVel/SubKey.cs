using System;
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// Base class for subkeys
    /// </summary>
    [Serializable]
    public abstract class SubKey : Key, ISignable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected SubKey()
        {
            // Derived constructors run after this one, so Signatures is never null in subclasses.
            Signatures = new System.Collections.Generic.List<Signature>();
        }
        /// <summary>
        /// Create date of the subkey
        /// </summary>
        public virtual DateTime CreateDate { get; protected set; }
        /// <summary>
        /// KeyID of the subkey
        /// </summary>
        public virtual string LongKeyID { get; protected set; }

        /// <summary>
        /// All made signatures on this subkey by other persons
        /// </summary>
        public List<Signature> Signatures { get; protected set; }

        /// <summary>
        /// Add a signature on this subkey by another person
        /// </summary>
        /// <param name="toAdd">A signature object</param>
        public void AddSignature(Signature toAdd)
        {
            Signatures.Add(toAdd);
        }
    }
}
