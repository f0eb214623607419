/*
 * Treats two signatures as equal when their long key IDs match, and hashes that same ID so
 * hash-based collections agree with Equals.
 */
using System.Collections.Generic;

namespace PelreVel
{
    /// <summary>
    /// The default implementation of the signatur class
    /// </summary>
    public class SignaturEqualityComparer : IEqualityComparer<Signature>
    {
        #region IEqualityComparer<Signature> Member

        public bool Equals(Signature signatur, Signature compareSignatur)
        {
            // The static string.Equals compares ordinally and case-sensitively, so "ab" and "AB"
            // differ.
            return string.Equals(signatur.LongKeyID, compareSignatur.LongKeyID);
        }

        public int GetHashCode(Signature signatur)
        {
            return signatur.LongKeyID.GetHashCode();
        }

        #endregion
    }
}
