using System.Collections.Generic;
using PelreVel;

namespace KeyServer.KeyStorage.Seperated
{
    public interface IKeyStorage
    {
        /// <summary>
        /// Stores the armored block of one key, merged with the stored one; returns its keys.
        /// </summary>
        List<PrimaryKey> Add(string armor);

        /// <summary>
        /// The stored armored blocks whose key IDs, fingerprint or user IDs contain search (all for an empty one).
        /// </summary>
        List<string> Find(string search);

        /// <summary>
        /// Removes the one key that search finds; false when none or several do.
        /// </summary>
        bool Remove(string search);

        void Clear();
    }
}
