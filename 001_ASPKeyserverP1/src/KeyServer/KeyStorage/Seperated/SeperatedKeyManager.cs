/*
 * Implements key management over a parser and a storage back end. Searches return stored armor
 * texts, which are parsed into keys. Every returned key is marked Success, with no authorisation
 * check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelreVel;

namespace KeyServer.KeyStorage.Seperated
{
    public partial class SeperatedKeyManager : IKeyManager
    {
        protected IKeyParser Parser { get; set; }

        protected IKeyStorage Storage { get; set; }

        public SeperatedKeyManager(IKeyParser parser, IKeyStorage storage)
        {
            Parser = parser;
            Storage = storage;
        }

        /// <summary>
        /// The search goes to storage with any "0x" prefix kept. With exact set, only keys whose
        /// user ID, mail address, key IDs or fingerprint equal the search are kept.
        /// </summary>
        public List<Tuple<PrimaryKey, OpResult>> Index(HkpRequest request)
        {
            List<Tuple<PrimaryKey, OpResult>> keys = new List<Tuple<PrimaryKey, OpResult>>();
            foreach (PrimaryKey key in ParseAll(Storage.Find(request.Search)))
            {
                if (!request.Exact || request.MatchesExactly(key))
                    keys.Add(new Tuple<PrimaryKey, OpResult>(key, OpResult.Success));
            }
            return keys;
        }

        /// <summary>
        /// Returns null when storage finds nothing. Otherwise it returns all found armors combined
        /// into one public-key block, together with their parsed keys.
        /// </summary>
        public Tuple<string, List<Tuple<PrimaryKey, OpResult>>> Get(HkpRequest request)
        {
            List<string> armors = Storage.Find(request.SearchWithoutHexPrefix);
            if (armors.Count == 0)
                return null;
            // This search strips the "0x" prefix, unlike Index, so "0x1234ABCD" is looked up as
            // "1234ABCD".
            List<Tuple<PrimaryKey, OpResult>> keys = ParseAll(armors).ConvertAll(key => new Tuple<PrimaryKey, OpResult>(key, OpResult.Success));
            return new Tuple<string, List<Tuple<PrimaryKey, OpResult>>>(Radix64.PublicKeyArmor(Radix64.CombineArmor(armors)), keys);
        }

        public List<Tuple<PrimaryKey, OpResult>> Add(HkpAdd addrq)
        {
            List<Tuple<PrimaryKey, OpResult>> result = new List<Tuple<PrimaryKey, OpResult>>();
            // Each value from the parser is treated as a file path, and that file's text is what
            // gets stored.
            foreach (string file in Parser.SeperateArmor(addrq.Keytext))
            {
                foreach (PrimaryKey key in Storage.Add(File.ReadAllText(file)))
                    result.Add(new Tuple<PrimaryKey, OpResult>(key, OpResult.Success));
            }
            // An empty result becomes null rather than an empty list.
            return result.Count > 0 ? result : null;
        }

        private List<PrimaryKey> ParseAll(List<string> armors)
        {
            List<PrimaryKey> keys = new List<PrimaryKey>();
            foreach (string armor in armors)
                keys.AddRange(Parser.ParseKeyBlock(armor));
            return keys;
        }

        public OpResult Remove(string search)
        {
            // Any failed removal is reported as UnknownError, whatever the reason.
            if (!Storage.Remove(search))
                return OpResult.UnknownError;
            return OpResult.Success;
        }

        public void Clear()
        {
            Storage.Clear();
        }
    }
}
