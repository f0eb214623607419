using System.Collections.Generic;
using PelreVel;

namespace KeyServer.KeyStorage.Seperated
{
    public interface IKeyParser
    {
        /// <summary>
        /// The keys that an armored block holds.
        /// </summary>
        List<PrimaryKey> ParseKeyBlock(string armor);

        /// <summary>
        /// One armored block with the keys, user IDs and signatures of both.
        /// </summary>
        string MergeKeys(string key1, string key2);

        /// <summary>
        /// Splits an armored block into one armored file per key; returns their paths.
        /// </summary>
        List<string> SeperateArmor(string armor);
    }
}
