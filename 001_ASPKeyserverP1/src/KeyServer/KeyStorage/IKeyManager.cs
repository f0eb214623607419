using System;
using System.Collections.Generic;
using PelreVel;

namespace KeyServer.KeyStorage
{
    /// <summary>
    /// What the pages ask of a key store, in GPGKeyManager's forms.
    /// </summary>
    public interface IKeyManager
    {
        List<Tuple<PrimaryKey, OpResult>> Index(HkpRequest request);

        /// <summary>
        /// The armored block of every matching key with each key's result; null when none matches.
        /// </summary>
        Tuple<string, List<Tuple<PrimaryKey, OpResult>>> Get(HkpRequest request);

        /// <summary>
        /// A result per key; null when the text holds no key.
        /// </summary>
        List<Tuple<PrimaryKey, OpResult>> Add(HkpAdd addrq);

        OpResult Remove(string search);

        void Clear();
    }
}
