/*
 * Implements IKeyManager on a gpg keyring through the static GnuPG wrapper, checking each key
 * against the per-instance authorisation object before it is listed, exported, imported or
 * deleted. The wrapper reads its settings from a static callback, so all instances share one
 * configuration. A static recursive reader-writer lock orders access: List and Get run under the
 * read lock, while Add, Clear and the deletion in Remove take the write lock. Add first imports an
 * upload into a separate temporary home, filters the keys there, and re-imports only the permitted
 * ones into the main keyring. Keys the caller may not download are reported as a null key with
 * Forbidden.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Text;
using PelreVel;
using BrideBex;
using System.Threading;

namespace KeyServer.KeyStorage
{
    /// <summary>
    /// Directly accesses the underlying gpg implementation for reading/writing the public keyrings.
    /// </summary>
    public class GPGKeyManager : IKeyManager
    {
        protected readonly string GPGHomeDir;
        protected readonly string GPGBinDir;
        /// <summary>
        /// Scratch gpg home used by Add; at the start of each Add its files are wiped, except
        /// gpg.conf.
        /// </summary>
        protected readonly string TempHomeDir;

        protected readonly Authentication.IAuthorisationInfo _authInfo;

        private static GnuPG.GetCommentDelegate GetComment = () => {
            return "Key From GuP E Keyserver";
        };
        /// <summary>
        /// The lock is static so every manager instance, whatever its authorisation, shares it.
        /// Recursion support lets Remove call List, which takes the read lock, while already
        /// holding the upgradeable lock.
        /// </summary>
        private static ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public GPGKeyManager(string homeDir, string binDir, Authentication.IAuthorisationInfo authInfo)
        {
            GPGHomeDir = homeDir;
            GPGBinDir = binDir;

            _authInfo = authInfo;

            // Under the write lock, so that it cannot swap the temp home's callback out while Add runs.
            rwLock.EnterWriteLock();
            try
            {
                GnuPG.ConfigDataCallBack = new GnuPG.ConfigDelegate(PelreVel_ConfigDataCallback);
                GnuPG.GetCommentCallBack = GetComment;
            }
            finally
            {
                rwLock.ExitWriteLock();
            }

            // The temp home lives under the TEMP directory and is created on first use; every
            // instance in the process shares it.
            TempHomeDir = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "GupEKeyserver", "gpgHomeTemp");
            if(!Directory.Exists(TempHomeDir))
                Directory.CreateDirectory(TempHomeDir);
        }

        //Default c'tor using defaults.
        public GPGKeyManager(Authentication.IAuthorisationInfo authInfo) : this(
            Path.Combine(HttpRuntime.AppDomainAppPath, "keyring"),
            Path.Combine(HttpRuntime.AppDomainAppPath, "gpgbin"),
            authInfo)
        {
        }

        public List<Tuple<PrimaryKey, OpResult>> Index(HkpRequest request)
        {
            // An exact search with a blank term returns an empty list at once, without listing.
            if (request.Exact && string.IsNullOrWhiteSpace(request.Search))
                return new List<Tuple<PrimaryKey, OpResult>>();

            List<Tuple<PrimaryKey, OpResult>> keys = List(request.Search);

            if (request.Exact)
            {
                for (int i = 0; i < keys.Count; i++)
                {
                    PrimaryKey current = keys[i].Item1;

                    // Null entries are placeholders for forbidden keys and are kept. Stepping i
                    // back after RemoveAt makes the entry that moved into slot i get checked too:
                    // for [A, B, C] with A dropped, B is tested next.
                    if (current != null && !request.MatchesExactly(current))
                    {
                        keys.RemoveAt(i);
                        i--;
                    }
                }
            }
            return keys;
        }

        public List<Tuple<PrimaryKey, OpResult>> List(string search)
        {
            // A blank search means listing everything, which happens only when MayListAll allows
            // it.
            if (string.IsNullOrWhiteSpace(search) && !_authInfo.MayListAll())
                return new List<Tuple<PrimaryKey, OpResult>>();
            
            List<PrimaryKey> keys;

            rwLock.EnterReadLock();
            try
            {
                keys = GnuPG.ListSignatures(search);
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            List<Tuple<PrimaryKey, OpResult>> allowedKeys = new List<Tuple<PrimaryKey, OpResult>>();
            foreach (PrimaryKey key in keys)
            {
                if (!_authInfo.MayDownload(key))
                {
                    // The placeholder keeps the number of matches visible without handing out the
                    // key itself.
                    allowedKeys.Add(new Tuple<PrimaryKey, OpResult>(null, OpResult.Forbidden));
                    continue;
                }

                allowedKeys.Add(new Tuple<PrimaryKey, OpResult>(key, OpResult.Success));
            }
            return allowedKeys;
        }

        public Tuple<string, List<Tuple<PrimaryKey, OpResult>>> Get(HkpRequest request)
        {
            // The read lock stays held through the export and file reads, so no writer can change
            // the keyring between finding the keys and exporting them.
            string key = request.SearchWithoutHexPrefix;

            rwLock.EnterReadLock();
            try
            {
                List<PrimaryKey> keyList = GnuPGKeyList.PublicKeys(key, true, true, true, false);
                if (keyList.Count == 0)
                    return null; //404

                List<Tuple<PrimaryKey, OpResult>> allowedKeys = new List<Tuple<PrimaryKey, OpResult>>();
                List<string> armors = new List<string>();

                foreach (PrimaryKey k in keyList)
                {
                    if (!_authInfo.MayDownload(k))
                    {
                        allowedKeys.Add(new Tuple<PrimaryKey, OpResult>(null, OpResult.Forbidden));
                        continue;
                    }
                    
                    allowedKeys.Add(new Tuple<PrimaryKey, OpResult>(k, OpResult.Success));

                    // ExportPublicKey yields a file path; its text is read back and later joined
                    // into one armored block.
                    string file = GnuPG.ExportPublicKey(k);
                    armors.Add(File.ReadAllText(file));
                }

                string result = Radix64.PublicKeyArmor(Radix64.CombineArmor(armors));

                return new Tuple<string,List<Tuple<PrimaryKey,OpResult>>>(result, allowedKeys); //200
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }
        public List<Tuple<PrimaryKey, OpResult>> Add(HkpAdd addrq)
        {
            byte[] data = UTF8Encoding.UTF8.GetBytes(addrq.Keytext);
            //Use write lock
            rwLock.EnterWriteLock();
            try
            {
                #region Import to tmp dir

                // Swapping the static callback is why the whole method holds the write lock: any
                // other gpg call made meanwhile would reach the temp home instead of the main
                // keyring.
                GnuPG.ConfigDataCallBack = new GnuPG.ConfigDelegate(PelreVel_TmpConfigDataCallback);

                #region Clear data in tmp dir

                //Clear temp dir:
                string[] files = Directory.GetFiles(TempHomeDir);
                // Emptying the temp home first means the import below sees only the keys in this
                // upload; gpg.conf, matched case-insensitively, is kept.
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);
                    string name = info.Name;
                    if (name.ToLower() == "gpg.conf")
                        continue;
                    File.Delete(file);
                }
                #endregion

                bool changed, revSig, subkeyRevSig, expiredSig, unsigned;
                List<PrimaryKey> resultingKeys = GnuPG.ImportPublicKey(data, out changed, out subkeyRevSig, out revSig, out expiredSig, out unsigned);

                List<Tuple<PrimaryKey, OpResult>> result = new List<Tuple<PrimaryKey, OpResult>>();
                List<string> armors = new List<string>();

                foreach (PrimaryKey key in resultingKeys)
                {
                    if (_authInfo.MayUpload(key))
                    {
                        result.Add(new Tuple<PrimaryKey, OpResult>(key, OpResult.Success));

                        string file = GnuPG.ExportPublicKey(key);
                        armors.Add(File.ReadAllText(file));
                    }
                    else
                    {
                        result.Add(new Tuple<PrimaryKey, OpResult>(key, OpResult.Forbidden));
                        // A null armor keeps armors aligned by index with result, so the second
                        // pass can update result[i].
                        armors.Add(null);
                    }
                }

                //Import them in main dir
                GnuPG.ConfigDataCallBack = new GnuPG.ConfigDelegate(PelreVel_ConfigDataCallback);
                // Only permitted keys are re-imported into the main keyring. A failed import turns
                // that entry's Success into Error, and Forbidden entries stay as they are.
                for (int i = 0; i < armors.Count; i++)
                {
                    if (armors[i] != null)
                    {
                        bool success;
                        GnuPG.ImportPublicKey(Encoding.UTF8.GetBytes(armors[i]), out success);
                        result[i] = new Tuple<PrimaryKey, OpResult>(result[i].Item1, success ? OpResult.Success : OpResult.Error );
                    }
                }
                // The changed flag comes from the temp import; when it is false the caller gets
                // null instead of the list.
                if (changed)
                {
                    return result;
                }
                else
                {
                    return null;
                }
                #endregion
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }
        public OpResult Remove(string search)
        {
            //Use upgradable read lock
            rwLock.EnterUpgradeableReadLock();
            try
            {   
                // Only one thread at a time can hold the upgradeable lock while plain readers
                // continue. Two removals therefore cannot both pass the checks below before either
                // of them deletes.
                List<Tuple<PrimaryKey, OpResult>>remove = List(search);
                if (remove.Count == 0)
                    return OpResult.NotFound;
                if (remove.Count != 1)
                    return OpResult.TooMany;

                // A key the user may not download is listed without its data (null).
                if (remove[0].Item1 == null || !_authInfo.MayDelete(remove[0].Item1))
                    return OpResult.Forbidden;
                
                // Upgrading to the write lock only for the delete itself keeps readers out just
                // while gpg changes the keyring.
                rwLock.EnterWriteLock();
                try
                {
                    GnuPG.DeletePublicKey(remove[0].Item1.Fingerprint);
                    return OpResult.Success;
                }
                catch (GnuPGCommandException)
                {
                    // A gpg command failure becomes UnknownError; any other exception propagates
                    // after both locks are released.
                    return OpResult.UnknownError;
                }
                finally
                {
                    rwLock.ExitWriteLock();
                }
            }
            finally
            {
                rwLock.ExitUpgradeableReadLock();
            }
        }

        public void Clear()
        {
            //Use write lock
            rwLock.EnterWriteLock();
            try
            {
                if (!Directory.Exists(GPGHomeDir))
                    return;

                // Only top-level files are deleted: gpg.conf is kept, and subdirectories are left
                // untouched.
                string[] files = Directory.GetFiles(GPGHomeDir);
                foreach (string file in files)
                {
                    FileInfo info = new FileInfo(file);
                    string name = info.Name;


                    if (name.ToLower() == "gpg.conf")
                        continue;

                    File.Delete(file);
                }
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Config for the main keyring; the temp variant below differs only in GpgHomeDir.
        /// </summary>
        private bool PelreVel_ConfigDataCallback(ref GnuPG.GnuPGWrapperConfig data)
        {
            data.AlwaysTrustKeys = false;
            data.BinDirectory = GPGBinDir;
            data.GpgExecutable = "gpg.exe";
            data.DefaultKey = "00000000";
            data.GpgHomeDir = GPGHomeDir;

            return true;
        }
        private bool PelreVel_TmpConfigDataCallback(ref GnuPG.GnuPGWrapperConfig data)
        {
            data.AlwaysTrustKeys = false;
            data.BinDirectory = GPGBinDir;
            data.GpgExecutable = "gpg.exe";
            data.DefaultKey = "00000000";
            data.GpgHomeDir = TempHomeDir;

            return true;
        }
    }
}
