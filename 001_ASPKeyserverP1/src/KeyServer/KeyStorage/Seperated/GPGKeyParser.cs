/*
 * Uses a gpg keyring as a scratch area to parse, merge and split armored key blocks. Each method
 * imports its input, reads or exports what gpg produced, then deletes those keys again. A static
 * lock runs these import-and-delete sequences one at a time across all instances. The constructor
 * points the static GnuPG wrapper at this parser's home directory.
 */
using System.Collections.Generic;
using System.Text;
using PelreVel;
using System.IO;

namespace KeyServer.KeyStorage.Seperated
{
    public class GPGKeyParser : IKeyParser
    {
        protected readonly string GPGHomeDir;
        protected readonly string GPGBinDir;

        private static GnuPG.GetCommentDelegate GetComment = () => {
            return "Key From GuP E Keyserver";
        };
        public bool PelreVel_ConfigDataCallback(ref GnuPG.GnuPGWrapperConfig data)
        {
            data.AlwaysTrustKeys = false;
            data.BinDirectory = GPGBinDir;
            data.GpgExecutable = "gpg.exe";
            data.DefaultKey = "00000000";
            data.GpgHomeDir = GPGHomeDir;

            return true;
        }
        public GPGKeyParser(string homeDir, string binDir)
        {
            this.GPGHomeDir = homeDir;
            this.GPGBinDir = binDir;
            
            GnuPG.ConfigDataCallBack = new GnuPG.ConfigDelegate(PelreVel_ConfigDataCallback);
            GnuPG.GetCommentCallBack = GetComment;
        }

        /// <summary>
        /// The lock is static because every instance shares the wrapper's static configuration and
        /// keyring.
        /// </summary>
        private static object _gpgLock = new object();
        public List<PrimaryKey> ParseKeyBlock(string armor)
        {
            lock (_gpgLock)
            {
                byte[] data = UTF8Encoding.UTF8.GetBytes(armor);
                List<PrimaryKey> existing = GnuPG.ImportPublicKey(data, out _, out _, out _, out _, out _);
                foreach (PrimaryKey key in existing)
                {
                    // Each imported key is deleted at once, so the parsed key objects are returned
                    // without the keys staying in the keyring.
                    GnuPG.DeletePublicKey(key.Fingerprint);
                }
                return existing;
            }
        }

        public string MergeKeys(string key1, string key2)
        {
            lock (_gpgLock)
            {
                List<PrimaryKey> resulting = new List<PrimaryKey>();
                // Importing both blocks into one keyring lets gpg combine two copies of the same
                // key, but the collected list can then name a fingerprint twice.
                resulting.AddRange(GnuPG.ImportPublicKey(Encoding.Default.GetBytes(key1), out bool _));
                resulting.AddRange(GnuPG.ImportPublicKey(Encoding.Default.GetBytes(key2), out bool _));

                List<PrimaryKey> unique = new List<PrimaryKey>();
                foreach (PrimaryKey key in resulting)
                {
                    // This keeps the first entry per fingerprint, so each merged key is exported
                    // only once.
                    if (unique.FindAll(inList => inList.Fingerprint == key.Fingerprint).Count == 0)
                        unique.Add(key);
                }

                List<string> armors = new List<string>();
                foreach (PrimaryKey key in unique)
                {
                    string file = GnuPG.ExportPublicKey(key);
                    armors.Add(File.ReadAllText(file));
                    GnuPG.DeletePublicKey(key.Fingerprint);
                }
                return Radix64.PublicKeyArmor(Radix64.CombineArmor(armors));
            }
        }

        public List<string> SeperateArmor(string armor)
        {
            lock (_gpgLock)
            {
                List<string> files = new List<string>();

                byte[] data = UTF8Encoding.UTF8.GetBytes(armor);
                List<PrimaryKey> existing = GnuPG.ImportPublicKey(data, out _, out _, out _, out _, out _);
                foreach (PrimaryKey key in existing)
                {
                    // The export file paths are returned, not their text; the files stay in place
                    // after the key is deleted.
                    files.Add(GnuPG.ExportPublicKey(key));
                    GnuPG.DeletePublicKey(key.Fingerprint);
                }
                return files;
            }
        }
    }
}
