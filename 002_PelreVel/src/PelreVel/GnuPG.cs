/*
 * Wraps the gpg command-line tool for text, files, keys and the gpg agent. Each operation builds a
 * GnuPGWrapperConfig, which fills itself through the replaceable ConfigDataCallBack. The operation
 * copies that config's paths, home directory, timeout and passphrase into a GnuPGWrapper created
 * in a using block, runs one gpg command, and reads the "[GNUPG:]" status log the wrapper
 * collects. EvalStatusInfo and its helpers turn that log into EncryptionInfo and SignInfo values
 * plus localized text lines, which InitResources loads lazily into static arrays indexed by those
 * values. Static state shared across calls includes the cached version text, the callback
 * delegates, the last started agent process, and a timer-driven list of decrypted temp files.
 * Colon listings are parsed into PrimaryKey trees, and commands that change keys mark the
 * GnuPGKeyList caches dirty so later lookups reload.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using FensatecTools;
using BrideBex;
using System.Windows.Forms;

namespace PelreVel
{
    /// <summary>
    /// Static facade with no instance state. A method that runs gpg creates its own GnuPGWrapper
    /// inside a using block, so no wrapper outlives a call. What does persist between calls is the
    /// static fields: the version cache, the resource arrays, the callbacks, the agent process, and
    /// the temp-file list with its timer.
    /// </summary>
    public static class GnuPG
	{
        #region Delegates
        /// <summary>
        /// Liste von Feldern, die von der Konfigurationsroutine abgefragt werden
        /// </summary>
        [Flags]
        public enum EGetData : byte
        {
            /// <summary>
            /// Flag bits that tell a GnuPGWrapperConfig which values a caller may read. A getter
            /// guarded by IsSettingAllowed throws when its bit is absent from the mask. The type is
            /// a byte, and the eight single bits 0x01 through 0x80 occupy its whole range.
            /// </summary>
            BinDirectory = 0x1,
            GpgHomeDir = 0x1 << 1,
            EncryptToMyself = 0x1 << 2,
            Passphrase = 0x1 << 3,
            DefaultKey = 0x1 << 4,
            Comment = 0x1 << 5,
            GpgTimeout = 0x1 << 6,
            AlwaysTrustKeys = 0x1 << 7,

            /// <summary>
            /// BaseData leaves out Passphrase and DefaultKey, so both of those getters throw on a
            /// config built with it. BaseWithPassphrase and BaseWithDefaultKey each add one of them
            /// back.
            /// </summary>
            BaseData = BinDirectory | GpgHomeDir | EncryptToMyself | Comment | GpgTimeout | AlwaysTrustKeys,
            BaseWithPassphrase = BaseData | Passphrase,
            BaseWithDefaultKey = BaseData | DefaultKey,
            /// <summary>
            /// Lists Comment a second time, but BaseData already contains it, so the value is
            /// simply all eight bits, 0xFF.
            /// </summary>
            AllData = BaseData | Passphrase | DefaultKey | Comment
        }

        /// <summary>
        /// Numeric values matter. EvalStatusInfo tests "&gt; 0" to mean "some encryption status was
        /// found", and uses 1 and 2 directly as indexes into S_ENC_REPLIES.
        /// </summary>
        public enum EncryptionInfo
        {
            NotEncrypted = 0,
            EncryptionFailed = 1,
            EncryptionOK = 2
        }

        /// <summary>
        /// CheckPGPStyle returns only None, Signed or Encrypted.
        /// </summary>
        public enum GPGInfo
        {
            None = 0,
            Signed = 1,
            Encrypted = 2,
            PGPMime = 3,
            PGPHtml = 4,
            PGPAttachments = 5
        }

        /// <summary>
        /// Values above NotSigned index S_SIG_REPLIES, which has four entries. EvalStatusInfo sets
        /// SignUnknown only when a NO_PUBKEY status is present, and that replaces any result found
        /// before it.
        /// </summary>
        public enum SignInfo
        {
            NotSigned = 0,
            SignBad = 1,
            SignUnknown = 2,
            SignOK = 3
        }

        /// <summary>
        /// Settings for a single gpg call. The constructor records the mask of values the caller
        /// will need and passes the object to ConfigDataCallBack to be filled. After that, each
        /// guarded getter throws unless its bit was requested, so a caller that forgot to ask for,
        /// say, Passphrase fails when reading it rather than passing an unset value on.
        /// </summary>
        public class GnuPGWrapperConfig
        {
            /// <summary>
            /// The EGetData mask set by the constructor or by SetDataType; IsSettingAllowed
            /// compares requests against it.
            /// </summary>
            private EGetData _currentGetData;

            /// <summary>
            /// Without an argument the mask is BaseData, so reading Passphrase or DefaultKey on
            /// such a config throws.
            /// </summary>
            public GnuPGWrapperConfig(EGetData eGetType = EGetData.BaseData)
            {
                SetDataType(eGetType);
                // A local copy is needed because ConfigDataCallBackFunc takes a ref parameter, and
                // this cannot be passed by ref. The reference is not null, so
                // ConfigDataCallBackFunc only sets the mask and calls the host callback; it does
                // not construct another config, so there is no recursion. If the callback assigned
                // a different object to the ref, that object would be dropped, because this
                // instance is what the caller keeps.
                GnuPGWrapperConfig data = this;
                ConfigDataCallBackFunc(ref data, this._currentGetData);
            }

            internal void SetDataType(EGetData eGetType)
            {
                this._currentGetData = eGetType;
            }

            /// <summary>
            /// True as soon as any bit of eSetType is in the mask, so a combined value passes when
            /// only one of its bits is present. Example: mask BaseData (0xE7) and Passphrase (0x08)
            /// give 0, so the result is false. Mask BaseWithPassphrase (0xEF) and Passphrase give
            /// 0x08, so it is true.
            /// </summary>
            public bool IsSettingAllowed(EGetData eSetType)
            {
                if ((eSetType & this._currentGetData) == 0)
                {
                    return false;
                }
                return true;
            }

            #region Properties

            /// <summary>
            /// Not gated by the mask, like GpgExecutable. Both getters only refuse null or empty
            /// text, so every config must receive a directory and an executable name from the
            /// callback before gpg can be run.
            /// </summary>
            public string BinDirectory
            {
                get
                {
                    if (string.IsNullOrEmpty(_binDirectory))
                    {
                        throw new Exception("GnuPGWrapperConfig: BinDirectory is empty");
                    }
                    return _binDirectory;
                }
                set
                {
                    _binDirectory = value;
                }
            }
            public string GpgExecutable
            {
                get
                {
                    if (string.IsNullOrEmpty(_gpgExecutable))
                    {
                        throw new Exception("GnuPGWrapperConfig: GPGExecutable is empty");
                    }
                    return _gpgExecutable;
                }
                set
                {
                    _gpgExecutable = value;
                }
            }
            /// <summary>
            /// Only the mask is checked. The stored value, null included, is returned as it is.
            /// </summary>
            public string Passphrase
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.Passphrase))
                    {
                        throw new Exception("GnuPGWrapperConfig: Passphrase is needed, but not set");
                    }
                    return _passphrase;
                }
                set
                {
                    _passphrase = value;
                }
            }
            /// <summary>
            /// Besides the mask check, every read validates the key against the secret keyring. The
            /// text must not be blank, GnuPGKeyList.SecretKeys must find at least one match, and
            /// the first match's ShortKeyID must occur inside the stored text. Encrypt and Sign
            /// translate any GnuPGException whose message contains "Default Key" into
            /// STR_MISSING_KEY_EXCEPTION, so the two messages below must keep that wording.
            /// </summary>
            public string DefaultKey
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.DefaultKey))
                    {
                        throw new Exception("GnuPGWrapperConfig: DefaultKey is needed, but not set");
                    }
                    if (string.IsNullOrWhiteSpace(_defaultKey))
                    {
                        throw new GnuPGException("GnuPGWrapperConfig: Default Key is not set");
                    }
                    // Each read of DefaultKey runs this lookup again, and Encrypt, EncryptFile,
                    // Sign and SignFile read it once per call.
                    List<PrimaryKey> capturedList = GnuPGKeyList.SecretKeys(_defaultKey);
                    // Example: a stored long ID whose last eight characters equal the first
                    // match's ShortKeyID passes. A filter whose first match has a different short
                    // ID fails with "not available", even if some later match would fit.
                    if ((capturedList == null) || capturedList.Count < 1 || !_defaultKey.Contains(capturedList[0].ShortKeyID))
                    {
                        throw new GnuPGException("GnuPGWrapperConfig: Default Key is not available");
                    }
                    return _defaultKey;
                }
                set
                {
                    _defaultKey = value;
                }
            }
            /// <summary>
            /// The field starts at -1, and the dummy callback also writes -1. That value is passed
            /// on unchanged to ProcessTimeOutMilliseconds unless a host callback sets a real
            /// timeout.
            /// </summary>
            public int GpgTimeout
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.GpgTimeout))
                    {
                        throw new Exception("GnuPGWrapperConfig: GpgTimeout is needed, but not set");
                    }
                    return _gpgTimeout;
                }
                set
                {
                    _gpgTimeout = value;
                }
            }
            /// <summary>
            /// Starts as an empty string, not null. GetAgentDefaultParameterList leaves out
            /// --homedir when it is empty.
            /// </summary>
            public string GpgHomeDir
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.GpgHomeDir))
                    {
                        throw new Exception("GnuPGWrapperConfig: GnuPGHomeDir is needed, but not set");
                    }
                    return _gpgHomeDir;
                }
                set
                {
                    _gpgHomeDir = value;
                }
            }
            public bool EncryptToMyself
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.EncryptToMyself))
                    {
                        throw new Exception("GnuPGWrapperConfig: EncryptToMyself is needed, but not set");
                    }
                    return _encryptToMyself;
                }
                set
                {
                    _encryptToMyself = value;
                }
            }
            /// <summary>
            /// Only Encrypt reads this value; EncryptFile sets AllwaysTrust to true without
            /// consulting it.
            /// </summary>
            public bool AlwaysTrustKeys
            {
                get
                {
                    if (!IsSettingAllowed(EGetData.AlwaysTrustKeys))
                    {
                        throw new Exception("GnuPGWrapperConfig: AlwaysTrustKeys is needed, but not set");
                    }
                    return _alwaysTrustKeys;
                }
                set
                {
                    _alwaysTrustKeys = value;
                }
            }
            #endregion
            private string _binDirectory;
            private string _gpgExecutable;
            private string _passphrase;
            private string _defaultKey;
            private bool _encryptToMyself;
            private bool _alwaysTrustKeys;
            /// <summary>
            /// -1 until a callback assigns a value.
            /// </summary>
            private int _gpgTimeout = -1;
            /// <summary>
            /// Empty rather than null, so IsNullOrEmpty checks on the home directory work without a
            /// null guard.
            /// </summary>
            private string _gpgHomeDir = string.Empty;

        }
        /// <summary>
        /// The callback receives the config by ref with its mask already set and is expected to
        /// fill the fields. The constructor ignores the returned bool.
        /// </summary>
        public delegate bool ConfigDelegate(ref GnuPGWrapperConfig data);
        /// <summary>
        /// Invoked by EvalPassphraseInfo whenever gpg reports a bad or missing passphrase, so a
        /// host can drop whatever passphrase it keeps.
        /// </summary>
        public delegate void ResetPassPhraseDelegate();
		/// <summary>
		/// Its result becomes GnuPGWrapper.Comment in Encrypt, Sign, SignFile, both exports and
		/// CreateRevocationCertificate.
		/// </summary>
		public delegate string GetCommentDelegate();
        /// <summary>
        /// The value is in minutes: GetAgentDefaultParameterList multiplies it by 60 to obtain the
        /// agent's seconds.
        /// </summary>
        public delegate int GetPassphraseCachingTimeDelegate();
        #endregion //Delegates

        #region Const Strings

        /// <summary>
        /// EvalTrustInfo matches these five with Contains and returns 0 to 4 in exactly this order.
        /// S_TRUST_LEVELS is filled in the same order, so the two lists must stay aligned.
        /// </summary>
        private const string S_TRUST_UNDEFINED_SEARCH = "[GNUPG:] TRUST_UNDEFINED";
		private const string S_TRUST_NEVER_SEARCH 	  = "[GNUPG:] TRUST_NEVER";
        private const string S_TRUST_MARGINAL_SEARCH = "[GNUPG:] TRUST_MARGINAL";
        private const string S_TRUST_FULLY_SEARCH     = "[GNUPG:] TRUST_FULLY";
		private const string S_TRUST_ULTIMATE_SEARCH  = "[GNUPG:] TRUST_ULTIMATE";

        /// <summary>
        /// The signature tokens end in a space, so only the complete token followed by its
        /// arguments matches. EvalStatusInfo reads the key ID from the fields after the token.
        /// </summary>
        private const string S_GOODSIG_SEARCH         = "[GNUPG:] GOODSIG ";
        private const string S_VALIDSIG_SEARCH        = "[GNUPG:] VALIDSIG ";
		private const string S_BADSIG_SEARCH          = "[GNUPG:] BADSIG ";
		private const string S_ERRSIG_SEARCH          = "[GNUPG:] ERRSIG ";
		private const string S_EXPSIG_SEARCH          = "[GNUPG:] EXPSIG ";
		private const string S_EXPKEYSIG_SEARCH       = "[GNUPG:] EXPKEYSIG ";
		private const string S_REVKEYSIG_SEARCH       = "[GNUPG:] REVKEYSIG ";
		private const string S_NO_PUBKEY_SEARCH       = "[GNUPG:] NO_PUBKEY ";
		private const string S_NO_SECKEY_SEARCH       = "[GNUPG:] NO_SECKEY ";

        /// <summary>
        /// Both are tested with Contains; when both occur, DECRYPTION_OKAY is checked first and
        /// wins.
        /// </summary>
        private const string S_DECRYPTION_FAILED_SEARCH = "[GNUPG:] DECRYPTION_FAILED";
        private const string S_DECRYPTION_OKAY_SEARCH = "[GNUPG:] DECRYPTION_OKAY";

		/// <summary>
		/// EvalPassphraseInfo checks these in order good, bad, missing, and the first one found
		/// decides.
		/// </summary>
		private const string S_GOOD_PASSPHRASE_SEARCH = "[GNUPG:] GOOD_PASSPHRASE";
		public  const string S_BAD_PASSPHRASE_SEARCH  = "[GNUPG:] BAD_PASSPHRASE";
		public  const string S_MISSING_PASSPHRASE_SEARCH  = "[GNUPG:] MISSING_PASSPHRASE";

		private const string S_IMPORTED_SEARCH = "[GNUPG:] IMPORTED";
        private const string S_IMPORT_OK_SEARCH = "[GNUPG:] IMPORT_OK";
        private const string S_IMPORT_PROBLEM_SEARCH = "[GNUPG:] IMPORT_PROBLEM";

        private const string S_BEGIN_SIGNING_SEARCH = "[GNUPG:] BEGIN_SIGNING";
		private const string S_SIG_CREATED_SEARCH = "[GNUPG:] SIG_CREATED";

		private const string S_BEGIN_ENCRYPTION_SEARCH = "[GNUPG:] BEGIN_ENCRYPTION";
		private const string S_END_ENCRYPTION_SEARCH = "[GNUPG:] END_ENCRYPTION";

		private const string S_KEYEXPIRED_SEARCH = "[GNUPG:] KEYEXPIRED";
		public  const string S_INV_RECP_SEARCH = "[GNUPG:] INV_RECP";
		private const string S_INV_SGNR_SEARCH = "[GNUPG:] INV_SGNR";

        /// <summary>
        /// Searched only by EvalStatusInfoRevCertImport, which reads numeric fields from every
        /// matching line.
        /// </summary>
        private const string S_IMPORT_REC_CERT_RES = "[GNUPG:] IMPORT_RES";

        /// <summary>
        /// EvalStatusInfo examines these three only after neither an encryption nor a signature
        /// outcome has been set.
        /// </summary>
        private const string S_NODATA = "[GNUPG:] NODATA";
        private const string S_UNEXPECTED = "[GNUPG:] UNEXPECTED";
        private const string S_BADARMOR = "[GNUPG:] BADARMOR";
        /// <summary>
        /// Replaced with the key's display name in the import messages of EvalStatusInfoImport.
        /// </summary>
        private const string FirstPlaceHolder = @"{0}";
        private const string SecondPlaceHolder = @"{1}";
        public const string cHtmlMail_FileName = "pgpexch.htm";

        /// <summary>
        /// Matches LF or CRLF, so armored text with Unix line endings is recognized as well.
        /// </summary>
        private const string cLineEnding = @"\r?\n";
        private const string cLineEndingOptional = @"(" + cLineEnding + @")?";
        /// <summary>
        /// The leading ^ anchors to the very start of the body, because the patterns are used
        /// without RegexOptions.Multiline. Only blank space ending in one line break may come
        /// before the header. \s* can itself span line breaks, so several blank lines are accepted
        /// too.
        /// </summary>
        private const string cWhiteSpaceAndLineEndingOptional = @"^(\s*" + cLineEnding + @")?";

        /// <summary>
        /// Example: "  \r\n-----BEGIN PGP SIGNED MESSAGE-----\r\n" matches this pattern.
        /// "Hi\r\n-----BEGIN PGP SIGNED MESSAGE-----\r\n" matches only the PrefixText variant,
        /// which has no anchor and finds the header anywhere.
        /// </summary>
        private const string cFindSignaturWithWitheSpaceAllowed = cWhiteSpaceAndLineEndingOptional + @"-----BEGIN PGP SIGNED MESSAGE-----" + cLineEnding;
        private const string cFindSignaturWithPrefixTextAllowed = cLineEndingOptional + @"-----BEGIN PGP SIGNED MESSAGE-----" + cLineEnding;

        private const string cFindEncryptionWithWitheSpaceAllowed = cWhiteSpaceAndLineEndingOptional + @"-----BEGIN PGP MESSAGE-----" + cLineEnding;
        private const string cFindEncryptionWithPrefixTextAllowed = cLineEndingOptional + @"-----BEGIN PGP MESSAGE-----" + cLineEnding;
        /// <summary>
        /// The line break after the header is optional here as well. Since every other part is
        /// optional too, this pattern matches wherever the header text occurs at all, even when
        /// text follows it on the same line.
        /// </summary>
        private const string cFindEncryptionWithoutLineEndings = cLineEndingOptional + @"-----BEGIN PGP MESSAGE-----" + cLineEndingOptional;

        /// <summary>
        /// The name with ".exe" is used for the WMI query and the file path.
        /// Process.GetProcessesByName expects the name without extension, hence the second
        /// constant.
        /// </summary>
        private const string cAgentExecutableName = "gpg-agent.exe";
        private const string cAgentExecutableFriendlyName = "gpg-agent";

        /// <summary>
        /// Cache for GetVersionString; empty means "not read yet". It is kept across calls, even
        /// when a caller passes another gpg path, until forceRefresh clears it.
        /// </summary>
        private static string _gpgVersion = string.Empty;

        #endregion //Const Strings

        #region Static Strings
        /// <summary>
        /// MISSING_RECEIPIENTS is also the message ExportPublicKey and ExportSecretKey throw when
        /// gpg reports that nothing was exported.
        /// </summary>
        public const string NO_GPGDATA = "Keine GPG-Daten gefunden!";
        public const string MISSING_RECEIPIENTS_PUBLIC_KEY = "Es ist nicht für jeden Empfänger ein Public Key vorhanden!";
        public const string MISSING_RECEIPIENTS = "Es wurden keine Empfänger übergeben!";

        /// <summary>
        /// GetBodyOfSignedMessage, SetCharsetIntoPgpMailbody and GetCharsetFromPgpMailbody compare
        /// whole lines with these constants, so trailing spaces on an armor line prevent a match.
        /// </summary>
        public const string GPG_SIGNATURE_HEADER = "-----BEGIN PGP SIGNED MESSAGE-----";
        public const string GPG_PUBLICKEY_HEADER = "-----BEGIN PGP PUBLIC KEY BLOCK-----";
        public const string GPG_SECRETKEY_HEADER = "-----BEGIN PGP SECRET KEY BLOCK-----";
        public const string GPG_ENCRYPTION_HEADER = "-----BEGIN PGP MESSAGE-----";
        public const string GPG_ENCRYPTION_FOOTER = "-----END PGP MESSAGE-----";
        public const string GPG_SIGNATURE_FOOTER_BEGIN = "-----BEGIN PGP SIGNATURE-----";
        public const string GPG_SIGNATURE_FOOTER_END = "-----END PGP SIGNATURE-----";

        /// <summary>
        /// Set at the end of InitResources. The arrays below stay null until then, which is why
        /// each method that indexes them calls InitResources first.
        /// </summary>
        private static bool _stringsInitialized;
        /// <summary>
        /// Indexed with EvalTrustInfo's result, 0 to 4.
        /// </summary>
        private static string[] S_TRUST_LEVELS;
        private static string[] S_SIG_REPLIES;
        private static string[] S_ENC_REPLIES;
        /// <summary>
        /// [0] good, [1] bad, [2] missing passphrase, as appended by EvalPassphraseInfo.
        /// </summary>
        private static string[] S_PWD_REPLIES;
        /// <summary>
        /// [0] is added for a missing public key; [1] for a missing secret key, and only after a
        /// failed decryption.
        /// </summary>
        private static string[] S_KEY_REPLIES;
        private static string[] S_HINT_REPLIES;
        private static string[] S_SIGNING_REPLIES;
        private static string[] S_ENCRYPTION_REPLIES;
        /// <summary>
        /// Indexed with the NODATA reason after values above 4 and non-numeric text have been
        /// mapped to 0.
        /// </summary>
        private static string[] S_NODATA_REPLIES;
        private static string[] S_OTHER_ERROR_REPLIES;
        /// <summary>
        /// Indexed directly with the INV_RECP reason code when it lies between 0 and 11. Any other
        /// code falls back to S_ENCRYPTION_REPLIES[3] followed by the raw code.
        /// </summary>
        private static string[] S_INVALID_RECP_REPLIES;
        #endregion Static Strings

		#region PelreVel - Strings lesen

		/// <summary>
		/// Loads every reply array from the generated resources once. forceReload reads them again,
		/// and because the generated resource class looks strings up for the current UI culture, a
		/// reload picks up a changed language.
		/// </summary>
		public static void InitResources(bool forceReload = false)
		{
		    // Without forceReload, a second call costs only this flag test, which is why the Eval
		    // methods can call it freely.
		    if ((!forceReload) && _stringsInitialized)
		        return;

		    S_TRUST_LEVELS = new[] {
		        Properties.Resources.STR_TRUST_1,
		        Properties.Resources.STR_TRUST_2,
		        Properties.Resources.STR_TRUST_3,
		        Properties.Resources.STR_TRUST_4,
		        Properties.Resources.STR_TRUST_5 };
		    S_SIG_REPLIES = new[] {
		        Properties.Resources.STR_SIG_1,
		        Properties.Resources.STR_SIG_2,
		        Properties.Resources.STR_SIG_3,
		        Properties.Resources.STR_SIG_4 };
		    S_ENC_REPLIES = new[] {
		        Properties.Resources.STR_CRYPT_1,
		        Properties.Resources.STR_CRYPT_2,
		        Properties.Resources.STR_CRYPT_3 };
		    S_PWD_REPLIES = new[] {
		        Properties.Resources.STR_PWD_1,
		        Properties.Resources.STR_PWD_2,
		        Properties.Resources.STR_PWD_3 };
		    S_KEY_REPLIES = new[] {
		        Properties.Resources.STR_KEY_INFO_1,
		        Properties.Resources.STR_KEY_INFO_2 };
		    S_HINT_REPLIES = new[] {
		        Properties.Resources.STR_HINT_1,
		        Properties.Resources.STR_HINT_2 };
		    S_SIGNING_REPLIES = new[] {
		        Properties.Resources.STR_SIG_REQUEST_1,
		        Properties.Resources.STR_SIG_REQUEST_2,
		        Properties.Resources.STR_SIG_REQUEST_3,
		        Properties.Resources.STR_SIG_REQUEST_4 };
		    S_ENCRYPTION_REPLIES = new[] {
		        Properties.Resources.STR_ENC_REQUEST_1,
		        Properties.Resources.STR_ENC_REQUEST_2,
		        Properties.Resources.STR_ENC_REQUEST_3,
		        Properties.Resources.STR_ENC_REQUEST_4,
		        Properties.Resources.STR_ENC_REQUEST_5 };
		    S_INVALID_RECP_REPLIES = new[] {
		        Properties.Resources.STR_INVALID_RECP_REASON_1,
		        Properties.Resources.STR_INVALID_RECP_REASON_2,
		        Properties.Resources.STR_INVALID_RECP_REASON_3,
		        Properties.Resources.STR_INVALID_RECP_REASON_4,
		        Properties.Resources.STR_INVALID_RECP_REASON_5,
		        Properties.Resources.STR_INVALID_RECP_REASON_6,
		        Properties.Resources.STR_INVALID_RECP_REASON_7,
		        Properties.Resources.STR_INVALID_RECP_REASON_8,
		        Properties.Resources.STR_INVALID_RECP_REASON_9,
		        Properties.Resources.STR_INVALID_RECP_REASON_10,
		        Properties.Resources.STR_INVALID_RECP_REASON_11,
		        Properties.Resources.STR_INVALID_RECP_REASON_12 };
		    S_NODATA_REPLIES = new[] {
		        Properties.Resources.STR_NODATA_0,
		        Properties.Resources.STR_NODATA_1,
		        Properties.Resources.STR_NODATA_2,
		        Properties.Resources.STR_NODATA_3,
		        Properties.Resources.STR_NODATA_4,
		    };
		    S_OTHER_ERROR_REPLIES = new[] {
		        Properties.Resources.STR_UNEXPECTED,
		        Properties.Resources.STR_BADARMOR
		    };

		    // Set last, so if a resource lookup throws, the flag stays false and the next call
		    // tries the whole load again.
		    _stringsInitialized = true;
		}

        /// <summary>
        /// Returns the selected space-separated fields of the first line that contains searchString,
        /// or "" when the string is absent. Callers treat a non-empty result as "status present".
        /// </summary>
        private static string EvalStatusInfoStr(string data, string searchString, int[] positions = null)
		{
            // Loads the arrays in case this is the first status evaluation.
            InitResources();
            // Ordinal search that uses only the first occurrence of the token in the log.
            int startIndex = data.IndexOf(searchString, StringComparison.Ordinal);
			if (startIndex <= -1)
				return "";

            // The complete line holding the match is split at spaces, and the fields named in
            // positions come back as text. EvalStatusInfo asks for field 2 of NODATA, the reason
            // number in "[GNUPG:] NODATA 2", and for field 1 of UNEXPECTED and BADARMOR. For those
            // two, a non-empty result only shows that the token is present.
            string line = FensatecString.GetLine(data, startIndex);
            return FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, positions);
		}

        /// <summary>
        /// Walks every IMPORT_RES line of the log. The command counts as successful when field 2 of
        /// any line is at least 1. The message comes from the last line alone: the success text
        /// when field 10 is at least 1, otherwise the already-revoked text. Null or empty input
        /// returns the input itself together with false.
        /// </summary>
        private static string EvalStatusInfoRevCertImport(string data, out bool outParCommandResult)
        {
            outParCommandResult = false;
            if (string.IsNullOrEmpty(data))
                return data;
            string result = "";
            InitResources();
            int i = 0;
            string localData = data;
            while ((i = localData.IndexOf(S_IMPORT_REC_CERT_RES, i, StringComparison.Ordinal)) > -1)
            {
                string line = FensatecString.GetLine(localData, i);
                string partString = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 2, 1);
                // int.Parse throws FormatException when the field is not numeric, and that
                // exception leaves the method.
                if (int.Parse(partString) >= 1)
                    outParCommandResult = true;
                partString = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 10, 1);
                result = int.Parse(partString) >= 1 ? Properties.Resources.STR_REV_CERT_SUCCESS : Properties.Resources.STR_REV_CERT_ALREDY_REVOKED;
                // Moving one character past the current match lets IndexOf find the next
                // IMPORT_RES line instead of the same one again, so the loop ends.
                ++i;
            }
            return result;
        }

        /// <summary>
        /// Reads every IMPORT_OK line. Field 2 is a number whose bits set the out flags, and field
        /// 3 is looked up with GnuPGKeyList.PublicKeys. Each key found is added to the result once.
        /// Example: field 2 of 17 is 0x11, which makes newKey and privateKey true and leaves merged
        /// false, because 17 &amp; 0x0E is 0. There is no null check, so data must be a string.
        /// </summary>
        private static List<PrimaryKey> ChangedKeysFromImportString(string data, out bool outParCommandResult, out bool unchanged,
            out bool newKey, out bool merged, out bool privateKey)
        {
            List<PrimaryKey> changedKeys = new List<PrimaryKey>();
            int i = 0;
            string localData = data;
            unchanged = false;
            newKey = false;
            merged = false;
            privateKey = false;
            while ((i = localData.IndexOf(S_IMPORT_OK_SEARCH, i, StringComparison.Ordinal)) > -1)
            {
                string line = FensatecString.GetLine(localData, i);
                string partString = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 2, 1);
                // Only an exact "0" sets unchanged. The parses below throw FormatException for
                // non-numeric text, and that propagates to the caller.
                if (partString == "0")
                    unchanged = true;
                if ((int.Parse(partString) & 0x01) > 0)
                    newKey = true;
                if ((int.Parse(partString) & 0x0E) > 0) //0x02,0x04,0x08
                    merged = true;
                if ((int.Parse(partString) & 0x10) > 0)
                    privateKey = true;
                // Field 3 holds the key identifier that is looked up; an empty field adds nothing
                // to the list.
                partString = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 3, 1);
                if (!string.IsNullOrEmpty(partString))
                {
                    List<PrimaryKey> keyList = GnuPGKeyList.PublicKeys(partString);
                    foreach (PrimaryKey primaryKey in keyList)
                    {
                        // Contains relies on PrimaryKey's equality. It keeps one entry when
                        // several IMPORT_OK lines name the same key.
                        if (!changedKeys.Contains(primaryKey))
                        {
                            changedKeys.Add(primaryKey);
                        }
                    }
                }
                ++i;
            }

            // Any recognized flag, unchanged included, counts as success. A log without any
            // IMPORT_OK line returns false and an empty list.
            if (newKey || merged || privateKey || unchanged)
                outParCommandResult = true;
            else
                outParCommandResult = false;

            return changedKeys;
        }

        /// <summary>
        /// Decodes the same flags as ChangedKeysFromImportString but builds one message instead of
        /// a key list. Null or empty data returns the data with a false result.
        /// </summary>
        private static string EvalStatusInfoImport(string data, out bool outParCommandResult)
        {
            outParCommandResult = false;
            if (string.IsNullOrEmpty(data))
                return data;
            string result = "";
            string keyId = "";
            bool unchanged = false;
            bool newKey = false;
            bool merged = false;
            bool privateKey = false;

            InitResources();
            int i = 0;
            string localData = data;
            string line;
            while ((i = localData.IndexOf(S_IMPORT_OK_SEARCH, i, StringComparison.Ordinal)) > -1)
            {
                line = FensatecString.GetLine(localData, i);
                keyId = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 2, 1);
                if (keyId == "0")
                    unchanged = true;
                if ((int.Parse(keyId) & 0x01) > 0)
                    newKey = true;
                if ((int.Parse(keyId) & 0x0E) > 0) //0x02,0x04,0x08
                    merged = true;
                if ((int.Parse(keyId) & 0x10) > 0)
                    privateKey = true;
                // After the loop, keyId holds the last IMPORT_OK line's key: the qualified name
                // and key of its first public key match, or the raw field 3 when nothing matches.
                keyId = FensatecString.GetLineInfoSplited(line, new char[] { ' ' }, 3, 1);
                if (!string.IsNullOrEmpty(keyId))
                {
                    List<PrimaryKey> keyList = GnuPGKeyList.PublicKeys(keyId);
                    if (keyList.Count > 0)
                        keyId = keyList[0].QualifiedNameAndKey;
                }
                ++i;
            }

            // Message precedence: new key (with a private-key variant), then unchanged, then
            // merged (with a private-key variant), then private key only. Example: one line with
            // flags 0 and another with 1 set both unchanged and newKey, and the new-key text wins.
            string sKeyChangedMessage = "";
            if (newKey)
            {
                sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_NEW_PUBLIC;
                if (privateKey)
                {
                    sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_NEW_PUBLIC_AND_PRIVATE;
                }
            }
            else if (unchanged)
            {
                sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_UNCHANGED;
            }
            else if (merged && !newKey)
            {
                sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_UPDATED_PUBLIC;
                if (privateKey)
                {
                    sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_UPDATED_PUBLIC_AND_PRIVATE;
                }
            }
            else if (privateKey)
            {
                sKeyChangedMessage = Properties.Resources.STR_KEY_IMPORT_NEW_PRIVATE;
            }
            // Only {0} is replaced. With no flags at all the message stays empty, and only the
            // failure line below is added.
            sKeyChangedMessage = sKeyChangedMessage.Replace(FirstPlaceHolder, keyId);

            FensatecString.AddLine(ref result, sKeyChangedMessage);

            // Order matters here. unchanged joins the success result only after the
            // STR_KEY_IMPORT_4 check, so an import in which every key was unchanged returns true
            // yet still carries that extra line.
            if (newKey || merged || privateKey)
                outParCommandResult = true;
            if (!outParCommandResult)
                FensatecString.AddLine(ref result, Properties.Resources.STR_KEY_IMPORT_4);
            if (unchanged)
                outParCommandResult = true;
            return result;
        }

        /// <summary>
        /// Signature-only view of the full evaluation; the encryption outcome it computes is
        /// discarded.
        /// </summary>
        private static string EvalStatusInfo(string data, out SignInfo outSigInfo)
		{
            InitResources();
            EncryptionInfo outEncInfo;
            return EvalStatusInfo(data, out outEncInfo, out outSigInfo);
        }

        /// <summary>
        /// Reads a status log in a fixed order. First the signature tokens, then decryption, then
        /// trust. Only when neither outcome is set does it look at invalid recipients and
        /// encryption tokens, then at signing tokens, then at NODATA, UNEXPECTED and BADARMOR.
        /// Passphrase results come last and can override both outcomes. The returned text is the
        /// localized lines, a "@@@" line and the raw log.
        /// </summary>
        public static string EvalStatusInfo(string data, out EncryptionInfo outEncInfo, out SignInfo outSigInfo)
        {
			string info = "";			
			string keyId = "";
			outSigInfo = SignInfo.NotSigned;
			outEncInfo = EncryptionInfo.NotEncrypted;
			
			InitResources();

            // For an empty log both outs keep their "not set" values, and only the default text is
            // returned, without the "@@@" line or a log.
            if (string.IsNullOrEmpty(data))
                return Properties.Resources.STR_DEFAULT_EVALSTATUSINFO_RETURN_STR;

			int index;
			string line;
            // Good tokens are tested before bad ones, so a log containing both yields SignOK. The
            // assignments inside the conditions leave index at the position of the first token
            // that matched. When none matches, index holds -1 from the last search, and that is
            // what the key-ID step below depends on.
            if ((index = data.IndexOf(S_GOODSIG_SEARCH, StringComparison.Ordinal)) > -1 || (index = data.IndexOf(S_VALIDSIG_SEARCH, StringComparison.Ordinal)) > -1)
				outSigInfo = SignInfo.SignOK;
            else if ((index = data.IndexOf(S_BADSIG_SEARCH, StringComparison.Ordinal)) > -1 ||
					(index = data.IndexOf(S_ERRSIG_SEARCH, StringComparison.Ordinal)) > -1 ||
					(index = data.IndexOf(S_EXPSIG_SEARCH, StringComparison.Ordinal)) > -1 ||
					(index = data.IndexOf(S_EXPKEYSIG_SEARCH, StringComparison.Ordinal)) > -1 ||
					(index = data.IndexOf(S_REVKEYSIG_SEARCH, StringComparison.Ordinal))>-1)
				outSigInfo = SignInfo.SignBad;
			
			// NO_PUBKEY replaces any result found above with SignUnknown. index is not reset, so a
			// bad-signature line found above still supplies the key ID.
			if (data.Contains(S_NO_PUBKEY_SEARCH))
			{
                FensatecString.AddLine(ref info, S_KEY_REPLIES[0]); // in any case do this
				outSigInfo = SignInfo.SignUnknown;
			}
		
			if (index > -1)
			{
				line = FensatecString.GetLine(data, index);
				// Takes the fields that follow the status token on that line, such as the key ID
				// and user ID of a GOODSIG line. They are appended after the signature text.
				keyId = FensatecString.GetLineInfoSplited(line, new char[]{' '}, 2, 10);
			}
			
			// "> 0" excludes NotSigned, and the value then picks the text. Example: SignOK (3)
			// selects the fourth entry of S_SIG_REPLIES.
			if (outSigInfo > 0)
                FensatecString.AddLine(ref info, S_SIG_REPLIES[(int) outSigInfo] + keyId);
		 
			// When both tokens appear, DECRYPTION_OKAY wins over DECRYPTION_FAILED.
			if (data.Contains(S_DECRYPTION_OKAY_SEARCH))
				outEncInfo = EncryptionInfo.EncryptionOK;
			else if (data.Contains(S_DECRYPTION_FAILED_SEARCH))
				outEncInfo = EncryptionInfo.EncryptionFailed;

			if (outEncInfo > 0)
                FensatecString.AddLine(ref info, S_ENC_REPLIES[(int) outEncInfo]);

            // The missing-secret-key hint is added only when decryption failed.
            if ((outEncInfo == EncryptionInfo.EncryptionFailed) && data.Contains(S_NO_SECKEY_SEARCH))
                FensatecString.AddLine(ref info, S_KEY_REPLIES[1]);

			// Trust is reported no matter what the outcomes are; -1 means the log has no trust
			// token.
			int iTrust = EvalTrustInfo(data);
			if (iTrust > -1)
                FensatecString.AddLine(ref info, S_TRUST_LEVELS[iTrust]);

			// Reached only when the log had no signature and no decryption token, which is the
			// case for logs of encrypt or sign runs. Their tokens are therefore interpreted only
			// here.
			if ((outEncInfo == 0) && (outSigInfo == 0))
			{
				index = 0;
				bool bAnyNotOK = true;
				// Each INV_RECP line marks the encryption as failed and adds two lines: the
				// generic failure text and a reason. bAnyNotOK becomes false once any such line
				// exists, which suppresses the extra generic line at the end of this block.
				while ((index = data.IndexOf(S_INV_RECP_SEARCH, index, StringComparison.Ordinal)) > -1)
				{
					bAnyNotOK = false;
					outEncInfo = EncryptionInfo.EncryptionFailed;
                    FensatecString.AddLine(ref info, S_ENCRYPTION_REPLIES[1]);
					
					line = FensatecString.GetLine(data, index);
					string reasonCode = FensatecString.GetLineInfoSplited(line, new char[]{' '}, 2, 1);
					string recipient = FensatecString.GetLineInfoSplited(line, new char[]{' '}, 3, 1);
					int iReason;
					// Example: a line "[GNUPG:] INV_RECP 1 <recipient>" gives reason 1 and appends
					// S_INVALID_RECP_REPLIES[1] + ": <recipient>". A code of 14, or text, appends
					// the fallback text followed by the raw code.
					if (Int32.TryParse(reasonCode, out iReason) && (iReason >= 0) && (iReason < S_INVALID_RECP_REPLIES.Length))
                        FensatecString.AddLine(ref info, S_INVALID_RECP_REPLIES[iReason] + ": " + recipient);
					else
                        FensatecString.AddLine(ref info, S_ENCRYPTION_REPLIES[3] + ": " + reasonCode + " " + recipient);
					
					++index;
				}
				
				// BEGIN_ENCRYPTION alone means encryption started but did not finish.
				// END_ENCRYPTION is tested after it and turns the result into EncryptionOK, even
				// after INV_RECP lines. A complete run therefore leaves both the started and the
				// finished lines in the message.
				if (data.Contains(S_BEGIN_ENCRYPTION_SEARCH))
				{
					outEncInfo = EncryptionInfo.EncryptionFailed;
                    FensatecString.AddLine(ref info, S_ENCRYPTION_REPLIES[1]);
				}
				
				if (data.Contains(S_END_ENCRYPTION_SEARCH))
				{
					outEncInfo = EncryptionInfo.EncryptionOK;
                    FensatecString.AddLine(ref info, S_ENCRYPTION_REPLIES[2]);
				}
				
				if (bAnyNotOK && outEncInfo == EncryptionInfo.EncryptionFailed)
                    FensatecString.AddLine(ref info, S_ENCRYPTION_REPLIES[3]);
 				
 				keyId = "";
            }

            // Signing tokens count only when no encryption outcome was set. For sign-and-encrypt
            // runs the encryption tokens alone decide, and the signature stays NotSigned unless
            // the passphrase check changes it.
            if ((outEncInfo == 0) && (outSigInfo == 0))
            {
				// Same pattern as for encryption: BEGIN_SIGNING sets SignBad, and SIG_CREATED,
				// tested second, upgrades it to SignOK.
				if (data.Contains(S_BEGIN_SIGNING_SEARCH))
				{
					outSigInfo = SignInfo.SignBad;
                    FensatecString.AddLine(ref info, S_SIGNING_REPLIES[1]);
					keyId = "";
				}
				
				if (data.Contains(S_SIG_CREATED_SEARCH))
				{
					outSigInfo = SignInfo.SignOK;
                    FensatecString.AddLine(ref info, S_SIGNING_REPLIES[2]);
					keyId = "";
				}
				
				// The generic signing failure line is added only when SIG_CREATED never appeared.
				if (outSigInfo == SignInfo.SignBad)
                    FensatecString.AddLine(ref info, S_SIGNING_REPLIES[3]);
                if (!string.IsNullOrEmpty(keyId))
                    FensatecString.AddLine(ref info, keyId);
			}

            // Last resort for logs that contained none of the tokens above, such as input without
            // any armor.
            if ((outEncInfo == 0) && (outSigInfo == 0))
            {
				string sValue = EvalStatusInfoStr(data, S_NODATA, new int[] {2});
				if (!string.IsNullOrEmpty(sValue))
				{
					int iReason;
					// Values above 4 and non-numeric text become 0. Example: reason 2 marks the
					// encryption failed, reason 4 marks the signature bad, and reason 7 is
					// reported with the reason-0 text and marks the encryption failed.
					if (!int.TryParse(sValue, out iReason) || iReason > 4)
						iReason = 0;
					if (iReason < 4) //also ok: 3=trusted empty message there is no need to throw an exception
						outEncInfo = EncryptionInfo.EncryptionFailed;
					else if (iReason == 4)
						outSigInfo = SignInfo.SignBad;
                    FensatecString.AddLine(ref info, S_NODATA_REPLIES[iReason]);
				}
				// Only the presence of the token matters; the field read is not evaluated further.
				sValue = EvalStatusInfoStr(data, S_UNEXPECTED, new int[] {1});
				if (!string.IsNullOrEmpty(sValue))
				{
					outEncInfo = EncryptionInfo.EncryptionFailed;
                    FensatecString.AddLine(ref info, S_OTHER_ERROR_REPLIES[0]);
				}
				sValue = EvalStatusInfoStr(data, S_BADARMOR, new int[] { 1 });
				if (!string.IsNullOrEmpty(sValue))
				{
					outEncInfo = EncryptionInfo.EncryptionFailed;
					FensatecString.AddLine(ref info, S_OTHER_ERROR_REPLIES[1]);
				}
			}
			// Passphrase results are evaluated last and without throwing. A bad or missing
			// passphrase sets both outcomes to failed, whatever was found above, and calls
			// ResetPassPhraseCallBack.
			string sPassphraseErrors = EvalPassphraseInfo(data, ref outEncInfo, ref outSigInfo, false); 
			if (!string.IsNullOrEmpty(sPassphraseErrors))
                FensatecString.AddLine(ref info, sPassphraseErrors);
			
			if (string.IsNullOrEmpty(info))
                FensatecString.AddLine(ref info, Properties.Resources.STR_DEFAULT_EVALSTATUSINFO_RETURN_STR);

			// The "@@@" line separates the summary from the raw log appended after it.
			// EvalPassphraseInfo builds its exception text with the same separator.
			FensatecString.AddLine(ref info, "@@@");
			FensatecString.AddLine(ref info, data);  //additional detailed message	
			return info;
		}

        /// <summary>
        /// Returns 0 to 4 for the first trust token found in the order undefined, never, marginal,
        /// fully, ultimate. That order comes from the checks, not from the token positions in the
        /// log. Returns -1 when none is present.
        /// </summary>
        public static int EvalTrustInfo(string data)
		{
			int retVal = -1;
			InitResources();

			if (data.Contains(S_TRUST_UNDEFINED_SEARCH))
				retVal = 0;
			else if (data.Contains(S_TRUST_NEVER_SEARCH))
				retVal = 1;
            else if (data.Contains(S_TRUST_MARGINAL_SEARCH))
				retVal = 2;
			else if (data.Contains(S_TRUST_FULLY_SEARCH))
				retVal = 3;
			else if (data.Contains(S_TRUST_ULTIMATE_SEARCH))
				retVal = 4;

			return retVal;
		}

		/// <summary>
		/// Throwing form used after operations that must stop when the passphrase failed. The local
		/// outcome values it passes are discarded.
		/// </summary>
		private static string EvalPassphraseInfo(string data, bool throwPassphraseException = true)
		{
			EncryptionInfo ei = EncryptionInfo.NotEncrypted;
			SignInfo si = SignInfo.NotSigned;

			InitResources();
			return EvalPassphraseInfo(data, ref ei, ref si, throwPassphraseException);
		}
		
		/// <summary>
		/// GOOD_PASSPHRASE takes precedence: when it is present, BAD_PASSPHRASE and
		/// MISSING_PASSPHRASE are not examined. By default the method only reports;
		/// throwPassphraseException makes a failure throw.
		/// </summary>
		private static string EvalPassphraseInfo(string data, ref EncryptionInfo refEncInfo, ref SignInfo refSigInfo, bool throwPassphraseException = false)
		{
			string additionalInfo = "";
			bool passphraseIsBad = false;
			InitResources();

			if (data.Contains(S_GOOD_PASSPHRASE_SEARCH))
                FensatecString.AddLine(ref additionalInfo, S_PWD_REPLIES[0]);
			else if (data.Contains(S_BAD_PASSPHRASE_SEARCH))
			{
			    // The reset happens before a possible throw, so it still runs when the exception
			    // propagates to the caller.
			    ResetPassPhraseCallBack();
				refSigInfo = SignInfo.SignBad;
				refEncInfo = EncryptionInfo.EncryptionFailed;
                FensatecString.AddLine(ref additionalInfo, S_PWD_REPLIES[1]);
				passphraseIsBad = true;
			}
			else if (data.Contains(S_MISSING_PASSPHRASE_SEARCH) && !data.Contains(S_GOOD_PASSPHRASE_SEARCH))
			{
			    ResetPassPhraseCallBack();
				refSigInfo = SignInfo.SignBad;
				refEncInfo = EncryptionInfo.EncryptionFailed;
                FensatecString.AddLine(ref additionalInfo, S_PWD_REPLIES[2]);
				passphraseIsBad = true;
			}

			if (passphraseIsBad)
            {
                // The exception text has the same layout as EvalStatusInfo's result: summary
                // lines, "@@@", then the raw log.
                if (throwPassphraseException)
                {
                    if (!string.IsNullOrEmpty(additionalInfo))
                        FensatecString.AddLine(ref additionalInfo, "@@@");
                    FensatecString.AddLine(ref additionalInfo, data); //additional detailed message	
                    throw new GnuPGException(additionalInfo);
                }
            }
			return additionalInfo;
		}

		#endregion PelreVel - Strings lesen
		
        #region NotSigned - SignBad - SignUnknown - SignOK

        /// <summary>
        /// Returns null only for a value outside the enum, such as a cast integer.
        /// </summary>
        public static string SignInfoString(SignInfo si)
        {
            switch (si)
            {
                case SignInfo.NotSigned:
                    return Properties.Resources.STR_SIGNINFO_NOTSIGNED;
                case SignInfo.SignBad:
                    return Properties.Resources.STR_SIGNINFO_SIGNBAD;
                case SignInfo.SignOK:
                    return Properties.Resources.STR_SIGNINFO_SIGNOK;
                case SignInfo.SignUnknown:
                    return Properties.Resources.STR_SIGNINFO_SIGNUNKNOWN;
            }
            return null;
        }

        #endregion NotSigned - SignBad - SignUnknown - SignOK

		#region NotEncrypted - EncryptionFailed - EncryptionOK

        /// <summary>
        /// Returns null only for a value outside the enum.
        /// </summary>
        public static string EncryptionInfoString(EncryptionInfo ei)
        {
            switch (ei)
            {
                case EncryptionInfo.EncryptionFailed:
                    return Properties.Resources.STR_ENCINFO_ENCRYPTIONFAILED;
                case EncryptionInfo.EncryptionOK:
                    return Properties.Resources.STR_ENCINFO_ENCRYPTIONOK;
                case EncryptionInfo.NotEncrypted:
                    return Properties.Resources.STR_ENCINFO_NOTENCRYPTED;
            }
            return null;
        }

        #endregion NotEncrypted - EncryptionFailed - EncryptionOK

        #region List keys

        /// <summary>
        /// Builds key trees from gpg's colon listing by remembering the most recent primary key,
        /// key and signable item. sub and ssb lines attach to the last pub or sec, uid lines to the
        /// last primary key, fpr lines to whichever key came last, and sig and rev lines to the
        /// last key or user ID. With searchKeys the input is keyserver search output, where the
        /// user ID is field 1 and no trust letter is read.
        /// </summary>
        private static List<PrimaryKey> GetFromStringWithColons(string withColons, bool searchKeys = false)
        {
            List<PrimaryKey> pkList = new List<PrimaryKey>();
            List<string> lines = FensatecString.GetLines(withColons, StringSplitOptions.RemoveEmptyEntries);
            PrimaryPublicKey currentPublicKey = null;
            PrimarySecretKey currentSecretKey = null;
            PrimaryKey currentPrimaryKey = null;
            Key currentKey = null;
            ISignable currentSignable = null;
            foreach (string line in lines)
            {
                string[] fields = line.Split(':');
                // Lines with fewer than two fields, such as blank or plain text lines, are
                // skipped.
                if (fields.Length >= 2)
                {
                    string recordType = fields[0];

                    try
                    {
                        switch (recordType)
                        {
                            case "pub":
                                // If the key line is malformed, the following sub and uid lines
                                // find currentPublicKey or currentKey as null and fail inside their
                                // own try blocks, so the whole broken key is left out.
                                try
                                {
                                    currentPublicKey = new PrimaryPublicKey(fields, searchKeys);
                                    currentKey = currentPrimaryKey = currentPublicKey;
                                    currentSignable = currentPublicKey;
                                    // The key is added before its user IDs are parsed; a failing
                                    // uid line later removes it again.
                                    pkList.Add(currentPublicKey);
                                }
                                catch
                                {
                                    currentPublicKey = null;
                                    currentKey = null;
                                    currentSignable = null;
                                }
                                break;

                            case "sub":
                                try
                                {
                                    // currentKey now points at the subkey, so a following fpr line
                                    // sets the subkey's fingerprint, not the primary key's.
                                    currentKey = new PublicSubKey(fields, currentPublicKey);
                                    // currentSignable also moves to the subkey, so signature lines
                                    // after a sub line belong to the subkey.
                                    currentSignable = currentKey as PublicSubKey;
                                    currentPublicKey.AddSubKey(currentKey as PublicSubKey);
                                }
                                catch
                                {
                                    currentKey = null;
                                }
                                break;

                            case "sec":
                                try
                                {
                                    // Unlike pub, a sec line does not change currentSignable.
                                    currentSecretKey = new PrimarySecretKey(fields);
                                    currentKey = currentPrimaryKey = currentSecretKey;
                                    pkList.Add(currentSecretKey);
                                }
                                catch
                                {
                                    currentSecretKey = null;
                                    currentKey = null;
                                }
                                break;

                            case "ssb":
                                try
                                {
                                    currentKey = new SecretSubKey(fields, currentSecretKey);
                                    // Without a preceding sec line, currentSecretKey is null,
                                    // AddSubKey throws, and the catch drops this subkey.
                                    currentSecretKey.AddSubKey(currentKey as SecretSubKey);
                                }
                                catch
                                {
                                    currentKey = null;
                                }
                                break;

                            // tru lines are ignored.
                            case "tru":
                                break;

                            case "uid":
                                try
                                {
                                    if (currentKey == null)
                                        throw new FormatException("A UserID needs to be preceeded by a Key!");
                                    // Normal listings carry the user ID in field 9, and the first
                                    // character of field 1 is cast to KeyTrustLevel. Keyserver
                                    // search output carries the user ID in field 1, and the level
                                    // is fixed to 'o', the same level an empty field 1 gets.
                                    int userIdIndex = (searchKeys ? 1 : 9);
                                    KeyTrustLevel keyTrustLevel = (searchKeys || string.IsNullOrEmpty(fields[1]) ? (KeyTrustLevel)('o') : (KeyTrustLevel)fields[1][0]);
                                    currentSignable = new UserID(fields[userIdIndex], keyTrustLevel);
                                    // A uid after a sub line still goes to the primary key,
                                    // because only currentPrimaryKey is used here. currentSignable
                                    // switches to the new user ID, so the sig lines that follow
                                    // attach to it.
                                    currentPrimaryKey.AddUserID(currentSignable as UserID);
                                }
                                catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is IndexOutOfRangeException || ex is FormatException)
                                {
                                    // A uid line with too few fields, or one without its key, makes the whole current key
                                    // unusable, so the key is taken out of the result again.
                                    pkList.Remove(currentKey as PrimaryKey);
                                    currentKey = null;
                                }
                                break;

                            case "fpr":
                                try
                                {
                                    // A fingerprint line without a preceding key is ignored. Too
                                    // few fields drop only a primary key; a subkey with a broken
                                    // fingerprint line keeps its place.
                                    if (currentKey != null)
                                        currentKey.Fingerprint = fields[9];
                                }
                                catch (Exception ex) when (ex is ArgumentOutOfRangeException || ex is IndexOutOfRangeException)
                                {
                                    if (currentKey is PrimaryKey)
                                    {
                                        pkList.Remove(currentKey as PrimaryKey);
                                        currentKey = null;
                                    }
                                }
                                break;

                            case "rev": //revocation
                            case "sig": //signature
                                try
                                {
                                    // currentKey now holds the signature, so a following fpr line
                                    // is applied to the signature object.
                                    currentKey = new Signature(fields, currentSignable);
                                    currentSignable.AddSignature(currentKey as Signature);
                                }
                                catch
                                {
                                    // An unparsable signature, or one with nothing to attach to,
                                    // is skipped and parsing continues with the next line.
                                    continue;
                                }
                                break;
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        FensatecLogger.LogString("ERROR: Out of Memory!!! in GnuPG.GetFromStringWithColons(). Returning only the things, that have been extracted", FensatecLogger.EFensatecLogType.Error);
                        break;
                    }
                }
            }
            return pkList;
        }

        #endregion List keys

        #region Info- und Config-Methoden

        /// <summary>
        /// Runs gpg's version command and caches the output, followed by a separator line, the
        /// GnuPG language value from the current user's registry, and the directory used. Later
        /// calls return the cache whatever arguments they pass, unless forceRefresh is set.
        /// </summary>
        public static string GetVersionString(string pathToGnuPG = null, string gpgExecutable = null, bool forceRefresh = false)
        {
            if (forceRefresh)
                _gpgVersion = string.Empty;
            if (!string.IsNullOrEmpty(_gpgVersion))
                return _gpgVersion;

            string retVal;
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // BaseData is enough because the version run needs no passphrase or default key.
                // The callback runs even when both paths are passed, because the home directory
                // and the timeout still come from it.
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.Command = Commands.Version;

                gpgw.BinDirectory = pathToGnuPG ?? gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gpgExecutable ?? gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;

                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                try
                {
                    gpgw.Execute(out retVal, 0, new string[0]);
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                    throw;
                }
                string sLang = (string)FensatecRegistry.GetCurUserKeyVal(@"SOFTWARE\GNU\GnuPG", "Lang");
                FensatecString.AddLine(ref retVal, @"----------------------------------------------");
                FensatecString.AddLine(ref retVal, @"GnuPG Language: " + sLang);
                FensatecString.AddLine(ref retVal, @"GnuPG Path: " + (pathToGnuPG ?? gnuPGConf.BinDirectory));
            }
            // A failed run throws before this line, so nothing is cached and the next call runs
            // gpg again.
            _gpgVersion = retVal;
            return retVal;
        }

        /// <summary>
        /// Gets the version of the installed gpg executable
        /// </summary>
        /// <param name="pathToGnuPG">if no path is given, the path from the configuration is used</param>
        /// <param name="gpgExecutable">if no executable name is given, the name from the configuration is used</param>
        /// <param name="forceRefresh"></param>
        /// <returns></returns>
        public static Version GetVersion(string pathToGnuPG = null, string gpgExecutable = null, bool forceRefresh = false)
        {
            // Any failure, including a failed gpg run or unreadable output, yields null.
            try
            {
                string version = GetVersionString(pathToGnuPG, gpgExecutable, forceRefresh);
                // Multiline lets ^ and $ match at each output line. The first line starting with
                // "gpg" supplies the first number that begins with 1 to 9 and has at least one
                // dotted part. Example: a line "gpg (GnuPG) " followed by three dotted numbers
                // yields those three as the Version. Without a match, Group 1 is empty, new
                // Version("") throws, and null is returned.
                Match m = Regex.Match(version, @"^gpg[^0-9]*([1-9](?:\.[0-9]+)+).*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                return new Version(m.Groups[1].Value);
            }
            catch
            {
                // StartGpgAgent treats null the same as a version below 2 and starts nothing.
                return null;
            }
        }

        /// <summary>
        /// Lookup order: the GNUPGHOME user variable, then HomeDir under the current user's GnuPG
        /// registry key, then the same value under the local machine key, then the gnupg folder
        /// below the roaming application data folder. Exceptions are logged and give an empty
        /// string.
        /// </summary>
        public static string GetHomeDir()
        {
            try
            {
                // Use environment variable if set
                string homeDir = Environment.GetEnvironmentVariable("GNUPGHOME", EnvironmentVariableTarget.User);
                if (!string.IsNullOrEmpty(homeDir))
                {
                    return homeDir;
                }
                // OpenSubKey returns null when the key does not exist, so each registry branch is
                // skipped rather than failing.
                using (RegistryKey rkCurUser = Registry.CurrentUser.OpenSubKey(@"Software\GNU\GnuPG\"))
                {
                    if (rkCurUser != null)
                    {
                        homeDir = (string)rkCurUser.GetValue("HomeDir");
                        if (!string.IsNullOrEmpty(homeDir))
                        {
                            return homeDir;
                        }
                    }
                }

                using (RegistryKey rkLocMachine = Registry.LocalMachine.OpenSubKey(@"Software\GNU\GnuPG\"))
                {
                    if (rkLocMachine != null)
                    {
                        homeDir = (string)rkLocMachine.GetValue("HomeDir");
                        if (!string.IsNullOrEmpty(homeDir))
                        {
                            return homeDir;
                        }
                    }
                }
                // Path.Combine with the non-empty "gnupg" never returns an empty string. This
                // branch therefore returns, and the final empty result only follows a logged
                // exception.
                homeDir = GetDefaultHomeDirBelowAppData();
                if (!string.IsNullOrEmpty(homeDir))
                {
                    return homeDir;
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
            return string.Empty;
        }

        public static string GetDefaultHomeDirBelowAppData()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"gnupg");
        }

        /// <summary>
        /// Returns a GPGInfo value for a given body.
        /// Uses this Method in modules, that do not check each body
        /// </summary>
        /// <param name="body"></param>
        /// <param name="isPrefixTextAllowed">
        /// if true allows gpg prefix as some code from some projects does additional encodings or 
        /// some user forgot to put back the encrypted or signed text on a clean position
        /// </param>
        /// <returns>if the body is a signed or encrypted gpg message this method returns Signed or Encrypted, otherwise None</returns>
        public static GPGInfo CheckPGPStyle(string body, bool isPrefixTextAllowed = true)
        {
            // Null, empty and blank bodies are never treated as armored.
            if (string.IsNullOrWhiteSpace(body))
                return GPGInfo.None;

            // isPrefixTextAllowed affects only the signed check; both encryption patterns accept
            // text before the header.
            string regExp = isPrefixTextAllowed ? cFindSignaturWithPrefixTextAllowed : cFindSignaturWithWitheSpaceAllowed;

            // Signed is tested first, so a signed message that also contains an encrypted block is
            // reported as Signed.
            if (Regex.IsMatch(body, regExp))
            {
                return GPGInfo.Signed;
            }
            // This encryption check requires a line break after the header; the next one drops
            // that requirement.
            if (Regex.IsMatch(body, cFindEncryptionWithPrefixTextAllowed))
            {
                return GPGInfo.Encrypted;
            }
            if (Regex.IsMatch(body, cFindEncryptionWithoutLineEndings)) // encryption tolerates more than one line ending at the beginning or end and requires the given formatting
                return GPGInfo.Encrypted;
            return GPGInfo.None;
        }

        #endregion

        #region private-Methoden

        /// <summary>
        /// Gets the signed message with all Hyphen Spaces (2d 20) removed from the beginning of a line and without any footer and header.
        /// This message is prepared for verification.
        /// 
        /// Hyphen Spaces are ordinary dashes, followed by a space, these are received correctly.
        /// If the dash is followed by more than one space, the strings will be not recognized correctly.
        /// </summary>
        /// <param name="input">The received signed message</param>
        /// <returns>The body that has to be verified</returns>
        private static string GetBodyOfSignedMessage(string input)
        {
            // Walks the lines once, editing the list in place. A header line is removed together
            // with its armor headers up to the first empty or single-space line. A signature block
            // is removed through its end line, plus one blank line before it. A dash-escaped line
            // loses its leading "- ". A missing end marker or any exception returns the input
            // unchanged.
            List<string> lines = FensatecString.GetLines(input);
            uint counter = 0;
            bool failed = false;

            try
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i];
                    if (line == GPG_SIGNATURE_HEADER)
                    {
                        Nullable<int> indexOfEmptyLine;
                        indexOfEmptyLine = null;
                        for (int j = i + 1; j < lines.Count && !indexOfEmptyLine.HasValue; j++)
                        {
                            if (lines[j] == string.Empty || lines[j] == " ")
                            {
                                indexOfEmptyLine = j;
                            }
                        }
                        if (!indexOfEmptyLine.HasValue)
                        {
                            failed = true;
                            break;
                        }

                        // Example: a header at index 3 with the first empty line at index 6
                        // removes indexes 3 to 6, four lines. i-- followed by the loop's i++ then
                        // examines the line that moved into index 3.
                        lines.RemoveRange(i, indexOfEmptyLine.Value - i + 1);

                        //hide and pgpmime
                        counter++;
                        i--;
                        continue;
                    }

                    //pgpmime-footer
                    if (line == GPG_SIGNATURE_FOOTER_BEGIN)
                    {
                        Nullable<int> indexOfSignatureEnd;
                        indexOfSignatureEnd = null;
                        for (int j = i + 1; j < lines.Count && !indexOfSignatureEnd.HasValue; j++)
                        {
                            if (lines[j] == GPG_SIGNATURE_FOOTER_END)
                            {
                                indexOfSignatureEnd = j;
                            }
                        }
                        if (!indexOfSignatureEnd.HasValue)
                        {
                            failed = true;
                            break;
                        }
                        int indexOfBegin = i;
                        // When the signature block starts at index 0, lines[i - 1] throws, and the
                        // catch makes the method return the input unchanged.
                        if (lines[i - 1] == string.Empty || lines[i - 1] == " ")
                        {
                            indexOfBegin -= 1;
                        }

                        lines.RemoveRange(indexOfBegin, indexOfSignatureEnd.Value - indexOfBegin + 1);

                        //hide and pgpmime
                        counter--;
                        // i -= 2 followed by the loop's i++ resumes at index i-1. That is the
                        // first line after the block when the blank line before it was removed as
                        // well; otherwise it is the line before the block.
                        i -= 2;
                        continue;
                    }

                    // Dash-escaped lines lose one "- " prefix. Example: "- -----BEGIN X" becomes
                    // "-----BEGIN X", and "- - a" becomes "- a".
                    if (line.StartsWith("- "))
                    {
                        lines[i] = line.Substring(2);
                        continue;
                    }
                }
            }
            catch
            {
                failed = true;
            }
            if (failed)
            {
                return input;
            }
            // A final empty entry is dropped before the lines are joined with CRLF.
            if (lines.Count > 0 && lines[lines.Count - 1] == string.Empty)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Clears a mimemessage to prepare it for signature verifiying
        /// </summary>
        /// <param name="byMime">mimemessage with signature and headers</param>
        /// <returns>ready to verify signed content</returns>
        private static string GetSignedMessageWithBoundaryCheckBytes(byte[] byMime)
        {
            // Works on raw bytes so the signed part keeps its exact byte content. The header text
            // between the first two "Content-Type" occurrences must mention
            // "application/pgp-signature". Its boundary value, with two 0x2D bytes put in front,
            // is then searched in the whole message, and the bytes between its first two
            // occurrences are returned. Anything missing gives an empty string.
            byte[] byMimeHeaderFields = FensatecString.GetDataBetween(byMime, @"Content-Type", @"Content-Type");
            if (byMimeHeaderFields != null && byMimeHeaderFields.Length > 0)
            {
                int index = FensatecString.FindStringInArray(byMimeHeaderFields, 0, @"application/pgp-signature");
                if (index > -1)
                {
                    // Reads the quoted boundary value; an unquoted boundary parameter is not
                    // found, and the result is empty.
                    byte[] boundary = FensatecString.GetDataBetween(byMimeHeaderFields, @"boundary=""", @"""");
                    if (boundary != null && boundary.Length > 0)
                    {
                        List<byte> lst = boundary.ToList();
                        lst.Insert(0, 0x2D);
                        lst.Insert(0, 0x2D);
                        boundary = lst.ToArray();
                        // The bytes between the first and second occurrence of the boundary make
                        // up the first MIME part.
                        byte[] signatureBlock = FensatecString.GetDataBetween(byMime, boundary, boundary);
                        if (signatureBlock != null && signatureBlock.Length > 0)
                        {
                            List<byte> lstSignatureContent = signatureBlock.ToList();
                            //0x0d 0x0a for windows   (13 Charecter Return = 10 Line Feed)
                            //  0x0a for Linux
                            if (lstSignatureContent[0] == 0x0d)
                                lstSignatureContent.RemoveAt(0);
                            if (lstSignatureContent[0] == 0x0a)
                                lstSignatureContent.RemoveAt(0);
                            // The CR check runs only when the CR is second to last. Example:
                            // content ending in CR LF loses both, and content ending in LF alone
                            // loses just the LF.
                            if ((lstSignatureContent.Count - 2) >= 0 && lstSignatureContent[lstSignatureContent.Count - 2] == 0x0d)
                                lstSignatureContent.RemoveAt(lstSignatureContent.Count - 2);
                            if ((lstSignatureContent.Count - 1) >= 0 && lstSignatureContent[lstSignatureContent.Count - 1] == 0x0a)
                                lstSignatureContent.RemoveAt(lstSignatureContent.Count - 1);
                            // Encoding.ASCII turns bytes above 0x7F into '?', so only 7-bit
                            // content is returned unchanged.
                            return Encoding.ASCII.GetString(lstSignatureContent.ToArray());
                        }
                    }
                }

            }
            return string.Empty;
        }

        /// <summary>
        /// Checks wether the given file is signed/encrypted
        /// </summary>
        /// <param name="data">File to check</param>
        /// <returns>Whether file is conntaining a signature </returns>
        internal static bool IsFileEncrypted(byte[] data)
        {
            // The answer comes from PGPFile's IsEncrypted for these bytes.
            var file = new PGPFile(data);
            return file.IsEncrypted;
        }

        #endregion private-Methoden

        #region EncryptedFile (.gpg .pgp) - Stuff

        public static bool HasKnownGPGExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            string fileNameLower = fileName.ToLower();
            // Case-insensitive test of the end of the name. Example: "mail.ASC" matches, and
            // "mail.asc.txt" does not.
            return fileNameLower.EndsWith(".gpg") || fileNameLower.EndsWith(".pgp") || fileNameLower.EndsWith(".asc");
        }

        public static string RemoveGpgExtensions(string fileName)
        {
            if (HasKnownGPGExtension(fileName))
            {
                // GetFileNameWithoutExtension also drops any directory part, so a full path ending
                // in ".gpg" comes back as a bare name. A name without a known extension is
                // returned unchanged, path included.
                return Path.GetFileNameWithoutExtension(fileName);
            }
            return fileName;
        }

        #endregion EncryptedFile (.gpg .pgp) - Stuff

        #region Groups

        /// <summary>
        /// Parses the "cfg:group:" lines of gpg's list-config output into a map from lower-cased
        /// alias to lower-cased, trimmed member list. Errors are logged, and the entries parsed up
        /// to that point are returned.
        /// </summary>
        public static Dictionary<string, List<string>> GetConfiguredGroups()
        {
            Dictionary<string, List<string>> dictRetVal = new Dictionary<string, List<string>>();
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.Command = Commands.ListConfig;

                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;

                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                try
                {
                    string output;
                    gpgw.Execute(out output, 0, new string[0]);
                    List<string> confLines = FensatecString.GetLines(output);
                    foreach (string confLine in confLines)
                    {
                        if (confLine.StartsWith("cfg:group:"))
                        {
                            // Example: "cfg:group:<Team>:KeyA;KeyB" gives the alias "team" with
                            // members "keya" and "keyb"; the angle brackets are removed below.
                            string groupRecord = confLine.Substring(10);
                            int separatorIndex = groupRecord.IndexOf(@":", StringComparison.Ordinal);
                            // A record without a colon gives separatorIndex -1. Substring then
                            // throws, and the catch ends the parsing of all remaining lines.
                            string groupAlias = groupRecord.Substring(0, separatorIndex++);
                            List<string> groupMembers = new List<string>(groupRecord.Substring(separatorIndex).Split(';'));
                            if (!string.IsNullOrEmpty(groupAlias) && groupAlias[0] == '<' && groupAlias[groupAlias.Length - 1] == '>')
                            {
                                groupAlias = groupAlias.Substring(1, groupAlias.Length - 2);
                            }
                            groupMembers = groupMembers.ConvertAll(x => x.ToLower().Trim());
                            // A later line with the same alias replaces the earlier member list.
                            dictRetVal[groupAlias.ToLower().Trim()] = groupMembers;
                        }
                    }
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
            }
            return dictRetVal;
        }

        #endregion Groups

        #region Packets

        /// <summary>
        /// With listOnly the list command runs without a passphrase. Otherwise the passphrase is
        /// requested from the config and passed along, which GetRealFileName relies on to see the
        /// literal data packet inside an encrypted file.
        /// </summary>
        public static string ListPackets(byte[] content, bool listOnly = true)
        {
            string retVal;
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // The mask follows listOnly, so the Passphrase getter is allowed only in the
                // branch that reads it.
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(listOnly ? EGetData.BaseData : EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                if (listOnly)
                {
                    gpgw.Command = Commands.ListPacketsOnly;
                }
                else
                {
                    gpgw.Command = Commands.ListPackets;
                    gpgw.Passphrase = gnuPGConf.Passphrase;
                }
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                try
                {
                    gpgw.Execute(out retVal, content, 0, new string[0]);
                }
                catch (Exception)
                {
                    // When the run fails, any partial output is still returned; only an empty
                    // output rethrows.
                    retVal = gpgw.Output;
                    if (string.IsNullOrEmpty(retVal))
                        throw;
                }
                // Runs after the output has been captured and throws on a bad or missing
                // passphrase, so a caller never receives a listing from a failed passphrase.
                EvalPassphraseInfo(gpgw.LastStatusString, true);
            }
            return retVal;
        }

        #endregion Packets

        #region Agent

        /// <summary>
        /// The agent process started last; only StartGpgAgent assigns it.
        /// </summary>
        private static Process _gpgAgentProcess;

        public static void CloseGpgAgent()
        {
            try
            {
                // Every process named gpg-agent that this session can see is killed, not only one
                // started here. A failing kill is logged, and the loop continues with the next
                // process.
                var gpgAgents = Process.GetProcessesByName(cAgentExecutableFriendlyName);
                foreach (Process gpgAgent in gpgAgents)
                {
                    try
                    {
                        gpgAgent.Kill();
                    }
                    catch (Exception ex)
                    {
                        FensatecLogger.LogException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Acts only for gpg 2 or later. Unless forced, the agent is restarted only when
        /// MisconfiguredAgentRunning reports that no agent is running or that one runs with other
        /// arguments.
        /// </summary>
        public static void StartGpgAgent(bool forceRestart = false)
        {
            try
            {
                GnuPGWrapperConfig gpgConf = new GnuPGWrapperConfig(EGetData.BaseData);
                // forceRefresh true replaces the cached version text, so the configured directory
                // decides the version, not a path passed earlier.
                Version version = GetVersion(gpgConf.BinDirectory, gpgConf.GpgExecutable, true);
                if (version == null || version.Major < 2)
                {
                    return;
                }

                if (!forceRestart && !MisconfiguredAgentRunning())
                {
                    return; //Agent is running and everything is fine
                }
                // Agents are killed before it is known whether an agent executable exists.
                CloseGpgAgent();

                string agentExecutable = Path.Combine(gpgConf.BinDirectory, cAgentExecutableName);

                // Without gpg-agent.exe next to gpg, nothing is started, even though running
                // agents were already killed above.
                if (!File.Exists(agentExecutable))
                {
                    return;
                }
                _gpgAgentProcess = new Process();
                _gpgAgentProcess.StartInfo.FileName = agentExecutable;
                // Uses the same argument list that MisconfiguredAgentRunning compares against, so
                // an agent started here passes the next check.
                _gpgAgentProcess.StartInfo.Arguments = GetAgentDefaultParameterString(gpgConf);
                _gpgAgentProcess.StartInfo.WorkingDirectory = gpgConf.BinDirectory;
                _gpgAgentProcess.StartInfo.UseShellExecute = false;
                _gpgAgentProcess.StartInfo.CreateNoWindow = true;

                try
                {
                    _gpgAgentProcess.Start();
                }
                catch
                {
                    //is not important
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
        }

        private static bool MisconfiguredAgentRunning()
        {
            bool retVal = false;

            // WMI query for every process with that name; CommandLine and ExecutablePath are the
            // two columns compared below.
            string sQuery = string.Format(@"select CommandLine, ExecutablePath from Win32_Process where Name='{0}'", cAgentExecutableName);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(sQuery))
            using (ManagementObjectCollection objectCollection = searcher.Get())
            {
                // No agent at all counts as misconfigured, so that StartGpgAgent goes on to start
                // one.
                if (objectCollection.Count == 0)
                {
                    return true;    //agent must be started
                }

                GnuPGWrapperConfig gpgConf = new GnuPGWrapperConfig(EGetData.BaseData);

                List<string> defaultArgs = GetAgentDefaultParameterList(gpgConf);
                foreach (ManagementObject o in objectCollection)
                {
                    string cmdExePath = o["ExecutablePath"].ToString().ToLowerInvariant();
                    string cmdLineArgs = o["CommandLine"].ToString().ToLowerInvariant();
                    // Each expected argument is removed from the lower-cased command line. A
                    // single missing argument marks the process misconfigured and stops the
                    // argument loop.
                    foreach (string argument in defaultArgs)
                    {
                        string argLower = argument.ToLowerInvariant();
                        if (cmdLineArgs.Contains(argLower))
                        {
                            cmdLineArgs = cmdLineArgs.Replace(argLower, string.Empty).Trim();
                        }
                        else
                        {
                            retVal = true;
                            break;
                        }
                    }
                    // Example: a command line consisting of the quoted path "<dir>\gpg-agent.exe"
                    // followed by exactly the expected arguments is left with the quoted path.
                    // Removing the quotes leaves the path, which must equal ExecutablePath. Any
                    // extra argument leaves text behind and makes the two differ.
                    cmdLineArgs = cmdLineArgs.Replace("\"", "").Trim();
                    if (cmdLineArgs != cmdExePath)
                    {
                        retVal = true;
                    }
                    if (retVal)
                    {
                        break;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// Joins the list with single spaces, so a started agent's command line contains each
        /// argument exactly as MisconfiguredAgentRunning later searches for it.
        /// </summary>
        private static string GetAgentDefaultParameterString(GnuPGWrapperConfig gpgConf)
        {
            string retVal = string.Empty;
            List<string> args = GetAgentDefaultParameterList(gpgConf);
            foreach (string arg in args)
            {
                retVal += arg + @" ";
            }
            return retVal.Trim();
        }

        private static List<string> GetAgentDefaultParameterList(GnuPGWrapperConfig gpgConf)
        {
            List<string> passphraseParameters = new List<string>();
            passphraseParameters.Add(@"--daemon");
            passphraseParameters.Add(@"--allow-preset-passphrase");
            if (!string.IsNullOrEmpty(gpgConf.GpgHomeDir))
            {
                // The home directory is quoted here, and the same quoted form is searched for in a
                // running agent's command line.
                passphraseParameters.Add(string.Format(@"--homedir ""{0}""", gpgConf.GpgHomeDir));
            }
            // Minutes from the callback, sign dropped, times 60. Example: the default 5 gives
            // --default-cache-ttl 300 and --max-cache-ttl 86400; 0 gives 86400 for both; 2000
            // gives 120000 for both.
            int seconds = Math.Abs(GetPassphraseCachingTime()) * 60;
            if (seconds == 0)
            {
                seconds = 24 * 60 * 60; // 24h
            }
            passphraseParameters.Add(string.Format(@"--default-cache-ttl {0}", seconds));
            // The maximum lifetime is never below 24 hours and never below the default lifetime.
            passphraseParameters.Add(string.Format(@"--max-cache-ttl {0}", Math.Max(seconds, 24 * 60 * 60)));
            return passphraseParameters;
        }

        #endregion Agent

        #region CallBack-Functions (pure wrapper methods to omit static c'tor)

        /// <summary>
        /// Default callback. It leaves BinDirectory and GpgExecutable empty, so their getters throw
        /// until a host installs its own ConfigDataCallBack. It also stores an empty DefaultKey,
        /// which that getter refuses.
        /// </summary>
        private static bool ConfigDelegateDummy(ref GnuPGWrapperConfig confData)
        {
            confData.BinDirectory = "";
            confData.GpgExecutable = "";
            confData.DefaultKey = "";
            confData.Passphrase = null;
            confData.EncryptToMyself = true;
            confData.GpgTimeout = -1;
            confData.GpgHomeDir = "";
            confData.AlwaysTrustKeys = true;
            return true;
        }

        /// <summary>
        /// With a non-null reference only the mask is set before the host callback runs.
        /// </summary>
        private static bool ConfigDataCallBackFunc(ref GnuPGWrapperConfig confData, EGetData eSetType)
        {
            if (confData == null)
            {
                // For a null reference, the new config's constructor already calls back into this
                // method, so the host callback runs twice: once inside the constructor and once
                // more below.
                confData = new GnuPGWrapperConfig(eSetType);
            }
            else
            {
                confData.SetDataType(eSetType);
            }
            return ConfigDataCallBack(ref confData);
        }

        private static ConfigDelegate _configDataCallBackDelegate = ConfigDelegateDummy;
        /// <summary>
        /// Assigning null does not break callers: the getter then falls back to the dummy. The
        /// other three callback properties below work the same way.
        /// </summary>
        public static ConfigDelegate ConfigDataCallBack
        {
            get { return _configDataCallBackDelegate ?? ConfigDelegateDummy; }
            set { _configDataCallBackDelegate = value; }
        }

        private static void ResetPassPhraseDummy() { }
        private static ResetPassPhraseDelegate _resetPassPhraseCallBackFunc = ResetPassPhraseDummy;
        public static ResetPassPhraseDelegate ResetPassPhraseCallBack
        {
            get { return _resetPassPhraseCallBackFunc ?? ResetPassPhraseDummy; }
            set { _resetPassPhraseCallBackFunc = value; }
        }

        private static string GetCommentCallBackDummy() { return string.Empty; }
        private static GetCommentDelegate _getCommentCallBackFunc = GetCommentCallBackDummy;
        public static GetCommentDelegate GetCommentCallBack
        {
            get { return _getCommentCallBackFunc ?? GetCommentCallBackDummy; }
            set { _getCommentCallBackFunc = value; }
        }

        /// <summary>
        /// Default of 5 minutes, which GetAgentDefaultParameterList turns into a 300-second cache
        /// lifetime.
        /// </summary>
        private static int GetPassphraseCachingTimeDummy() { return 5; }
        private static GetPassphraseCachingTimeDelegate _getPassphraseCachingTimeFunc = GetPassphraseCachingTimeDummy;
        public static GetPassphraseCachingTimeDelegate GetPassphraseCachingTime
        {
            get { return _getPassphraseCachingTimeFunc ?? GetPassphraseCachingTimeDummy; }
            set { _getPassphraseCachingTimeFunc = value; }
        }
        #endregion //CallBack-Functions

        /// <summary>
        /// Returns the filename that is stored in the encrypted file.
        /// When decrypting an encrypted file using the gpg command line software the resulting file is named 
        /// after the name that has been stored within the encrypted file.
        /// This method returns that name as it is.
        /// Attention: It does not use any character, that is illegal in a windows filesystem.
        /// So resulting file names for saving a file have to be cleaned.
        /// </summary>
        /// <param name="encryptedFileData"></param>
        /// <returns></returns>
        public static string GetRealFileName(byte[] encryptedFileData)
		{
			// Lists the packets with the passphrase, keeps the text after the first ":literal data
			// packet:", and takes the part after name=" up to the next quote. Each \xNN escape is
			// turned into its byte, the bytes are decoded with GetCorrectEncoded, and every
			// character that is invalid in file names or paths is replaced with '_'. Any failure
			// returns null.
			string retVal;
			try
			{
				string packetList = ListPackets(encryptedFileData, false);
				// When the marker or "name=" is missing, IndexOf gives -1 and Substring throws;
				// the catch turns this into a null result.
				retVal = packetList.Substring(packetList.IndexOf(":literal data packet:"));
				retVal = retVal.Substring(retVal.IndexOf("name=") + 6); //  length of your underline part is 6

				retVal = retVal.Substring(0, retVal.IndexOf(@""""));   //end of "
				
				List<byte> lst = new List<byte>();
				int idx;
				for (idx = 0; idx < retVal.Length;)
				{
					bool normalByte = true;

					//filename contains a byte where the hex char in UTF-8 Format is coded like \xe8 this must be replaced by its correct code which will result in
					// the individual byte
					int bytesLeft = retVal.Length - idx;
					// Example: for "x\xe9y" the loop adds the byte for 'x', the byte 0xE9 and the
					// byte for 'y'. The \x prefix is only examined when more than two characters
					// remain.
					if ((bytesLeft > 2) && (retVal.Substring(idx, 2) == @"\x"))
					{
                        normalByte = false;
						string hexCode = retVal.Substring(idx + 2, 2);
						int iCode = Convert.ToInt16(hexCode, 16);
                        lst.Add(Convert.ToByte(iCode));
                        idx += 4;
					}
					if (normalByte)
					{
                        // Convert.ToByte(char) throws for characters above 255, which leads to the
                        // null result.
                        lst.Add(Convert.ToByte(retVal[idx]));
						++idx;
					}
				}
                // The escaped bytes are collected first and decoded together, so a character
                // spread over several \x escapes is rebuilt as one character.
                retVal = FensatecString.GetCorrectEncoded(lst.ToArray());

				// Example on Windows: "a:b?.txt" becomes "a_b_.txt".
				string sInvalidPathChars = new String(Path.GetInvalidFileNameChars()) + new String(Path.GetInvalidPathChars());
				foreach (char badChar in sInvalidPathChars)
					retVal = retVal.Replace(badChar.ToString(), "_");
			}
			catch
			{
				retVal = null;
			}

			return retVal;
		}
		
		/// <summary>
		/// Decrypts an armored block that may be embedded in other text. Text before the header and
		/// after the footer is cut off and kept. The indentation taken from the prefix is removed
		/// from the block and added again after every CRLF of the result, so the plain text takes
		/// the place the block had. The outcome comes from the status log, and bForcePwdException
		/// turns a passphrase failure into an exception.
		/// </summary>
		private static void Decrypt(string sEncrypted, out string sDecrypted, out EncryptionInfo ei, out SignInfo si, out string moreInfo,
            int codePage, bool bForcePwdException = false)
		{
			moreInfo = "";
			ei = EncryptionInfo.NotEncrypted;
			si = SignInfo.NotSigned;
			
			string sPGPHtmlHeader = string.Empty, sPGPHtmlFooter = string.Empty;
            string sWhiteSpaces = string.Empty;

			// The block must contain GPG_ENCRYPTION_HEADER. Otherwise IndexOf returns -1 and
			// Substring(0, -1) throws ArgumentOutOfRangeException out of the method.
			if (!sEncrypted.StartsWith(GPG_ENCRYPTION_HEADER))
			{
				// Some mail styles uses divs with whitespaces due to indent of message body.
				// Some mail components adds prefix characters
				// We need to delete these whitespaces or prefix bytes and add them later to the decrypted string because charsets could be different
                sPGPHtmlHeader = sEncrypted.Substring(0, sEncrypted.IndexOf(GPG_ENCRYPTION_HEADER));
				// The indentation is taken to be what follows the last CRLF before the header, for
				// example spaces that a mail client added to each quoted line; without a CRLF, the
				// whole prefix.
				int iLastLineBreak = sPGPHtmlHeader.LastIndexOf("\r\n");
				sWhiteSpaces = iLastLineBreak < 0 ? sPGPHtmlHeader : sPGPHtmlHeader.Substring(iLastLineBreak + 2);
				// Example: a prefix of "Hi\r\n  " gives sWhiteSpaces "  ", and the block then
				// starts at the header.
				sEncrypted = sEncrypted.Substring(sPGPHtmlHeader.Length);

				// A missing footer gives footer length minus one, which fails the first test, so
				// no footer is split off. A footer at the very end fails the second test, because
				// nothing follows it.
				int iFooter = sEncrypted.IndexOf(GPG_ENCRYPTION_FOOTER) + GPG_ENCRYPTION_FOOTER.Length;
				if (iFooter > GPG_ENCRYPTION_FOOTER.Length && iFooter < sEncrypted.Length)
				{
					sPGPHtmlFooter = sEncrypted.Substring(iFooter);
					sEncrypted = sEncrypted.Remove(iFooter);
				}

	            // Lines containing only white space become empty lines, so the blank line after
	            // the armor headers is seen as empty even when it was indented.
	            sEncrypted = Regex.Replace(sEncrypted, @"\r\n\s*\r\n", "\r\n\r\n");
				if (!string.IsNullOrEmpty(sWhiteSpaces))
				{
					// Removes the white spaces from entire message completely!
					sEncrypted = sEncrypted.Replace(sWhiteSpaces, string.Empty);
	            }
			}

            using (GnuPGWrapper gpgw = new GnuPGWrapper())
			{
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.Decrypt;
                gpgw.Passphrase = gnuPGConf.Passphrase;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                
                bool bStatusEvaluated = false;
				try
				{
                    if (sEncrypted.ToLowerInvariant().Contains(@"version: openpgp.js"))
                    {
                        //Mailvelope 2.2.0 openpgp.js - GnuPG assumes utf8 on mime messages http://wiki.gnupg.org/EmailEncryption#Mime
                        //So the charset information within the pgp header is not taken into account
                        // this is desired behaviour as an application is not meant to change the resulting content type of a 
                        // mime message. mime messages are not covered by 2822
                        codePage = Encoding.UTF8.CodePage;
                    }
					// A Charset header inside the armor, as written by SetCharsetIntoPgpMailbody,
					// takes precedence. Otherwise utf8 is requested only for the UTF-8 code page.
					string sCharset = GetCharsetFromPgpMailbody(sEncrypted, GPG_ENCRYPTION_HEADER);	// FensatecPGP4Outlook specific encryption
					if (!string.IsNullOrWhiteSpace(sCharset))	// but only FensatecPGP4Outlook writes an encryption specific charset information
						gpgw.Charset = sCharset;
					else if (codePage == Encoding.UTF8.CodePage)
						gpgw.Charset = "utf8";
                    // UTF8 values are mixed up. 
                    // this tiny hack is neccessary due to a bug in gpg :
                    // If an empty line is encountered in armor lines of size > 8, Charset information for UTF8 which is encoded with an non breaking 
                    // space in the given sample is not decoded any more.
                    //gpgvtest: armor: BEGIN PGP MESSAGE
                    //gpgvtest: armor header: Version: 1.(GnuPG v1.4.13 (MingW32))
                    //gpgvtest: armor header: Charset: utf8
                    //gpgvtest: armor: BEGIN PGP SIGNED MESSAGE
                    //gpgvtest: armor header: Hash: SHA1
                    //gpgvtest: armor: <empty line>

                    // summary: when decrypting a result gpg reports:
                    //gpg:invalid armor header: 1.(GnuPG v1.4.13 (MingW32))
                    //gpg:invalid armor header: Charset: utf8
                    if (codePage == Encoding.UTF8.CodePage)
                    {
                        sEncrypted = "\n" + sEncrypted; 
                    }
					// On failure, the prepended line break stays in sEncrypted, so the text
					// returned in place of plain text starts with it too.
					gpgw.Execute(out sDecrypted, codePage, new string[] {sEncrypted});
				}
				catch (GnuPGException ex)
				{
                    FensatecLogger.LogException(ex);
					// Only GnuPGException is handled here. Any other exception from Execute leaves
					// the method, and the using block disposes the wrapper.
					moreInfo = EvalStatusInfo(gpgw.LastStatusString, out ei, out si);
					bStatusEvaluated = true;
					// An error exit whose log still reports DECRYPTION_OKAY counts as success, and
					// the wrapper's Output is used with its line breaks normalized by
					// MakeCorrectCrLn.
					if (ei == EncryptionInfo.EncryptionOK)
						sDecrypted = FensatecString.MakeCorrectCrLn(gpgw.Output);
					else
					{
						ei = EncryptionInfo.EncryptionFailed;   //sometime the failed info does not come with the errors
						if (moreInfo == Properties.Resources.STR_DEFAULT_EVALSTATUSINFO_RETURN_STR) //no further info
						{
                            FensatecString.AddLine(ref moreInfo, " ");
							FensatecString.AddLine(ref moreInfo, ex.Message);
						}
						// On failure the cleaned encrypted text is returned in place of plain
						// text, so callers must check the EncryptionInfo result.
						sDecrypted = sEncrypted;
					}
				}
				// Runs for success and failure alike. Example: sWhiteSpaces "  " and result
				// "a\r\nb" give the prefix, then "a\r\n  b", then the footer text.
				sDecrypted = sPGPHtmlHeader + sDecrypted.Replace("\r\n", "\r\n" + sWhiteSpaces) + sPGPHtmlFooter;
				if (!bStatusEvaluated)
					moreInfo = EvalStatusInfo(gpgw.LastStatusString, out ei, out si);
				// Evaluated after moreInfo has been set. With the flag, a passphrase failure then
				// throws with the raw log in its message.
				if (bForcePwdException)
                    EvalPassphraseInfo(gpgw.LastStatusString, true);
			}
		}

		/// <summary>
		/// returns the decrypted filename for the passed file
		/// </summary>
		/// <param name="content"></param>
		/// <param name="fileDecrypted"></param>
		/// <param name="ei"></param>
		/// <param name="si"></param>
        /// <param name="useThisFilename">
        /// When stretching a file (that means when adding an additional encryption layer) or when encrypting a file or
        /// when decrypting from an externall application passing -o (which is the gpg parameter for the output filename)
        /// the outputfile must be given. 
        /// This happens if this file has been saved using Fensatec4OL. Additionally the encoded name (encoded with GnuPg+t parameter)
        /// is used.
        /// Normaly the filename is taken from the encrypted file that comes from another pgp client.
        /// </param>
        /// <param name="realFilename">is used if useThisFilename is empty to save the file in the workpath</param>
		/// <returns>Detailed information</returns>
		public static string DecryptFile(byte[] content, out string fileDecrypted, out EncryptionInfo ei, out SignInfo si,
            string useThisFilename = null, string realFilename = null)
		{
			// Decrypts to a temp file and moves it to the target only when the status reports
			// success. The target is useThisFilename as given, or else the name stored in the
			// packet (or realFilename without .gpg, .pgp or .asc) inside the temp folder. The
			// status summary is returned in every case.
			using (GnuPGWrapper gpgw = new GnuPGWrapper())
			{
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Passphrase = gnuPGConf.Passphrase;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();

                bool bUseRealName = false;
                string sRealName = string.Empty;
				// With no name given, the packet's stored name is tried first. If that name is
				// empty, realFilename without its gpg extension is used instead.
				if (string.IsNullOrEmpty(useThisFilename))
				{
					try
					{
						sRealName = GetRealFileName(content);
						if (!string.IsNullOrEmpty(sRealName))
							bUseRealName = true;
					}
					catch (Exception e)
					{
						FensatecLogger.LogException(e);
					}
				    // When both the packet name and realFilename are empty, the check below
				    // throws.
				    realFilename = bUseRealName ? sRealName : RemoveGpgExtensions(realFilename);
					fileDecrypted = Path.Combine(FensatecFileDirectory.GetGpg4oTempPath(), realFilename);
				}
				else
				    fileDecrypted = realFilename = useThisFilename;

				if (string.IsNullOrEmpty(realFilename))
					throw new Exception("Es konnte kein Dateiname ermittelt werden und es wurde auch keiner übergeben");

                // The names are also equal when realFilename is rooted, since Path.Combine then
                // returns it unchanged. Example: an existing "<dir>\report.pdf" makes the target
                // "<dir>\report2.pdf".
                if (fileDecrypted.ToLower() == realFilename.ToLower())
                {
                    FileInfo fi = new FileInfo(fileDecrypted);
                    if (fi.Exists)
                        fileDecrypted = Path.Combine(fi.DirectoryName, Path.GetFileNameWithoutExtension(fi.Name) + "2" + fi.Extension);
                }

                // The target is cleared before gpg runs, so an older file of that name is gone
                // even when decryption fails.
                File.Delete(fileDecrypted);

				si = SignInfo.NotSigned;
				ei = EncryptionInfo.NotEncrypted;

                gpgw.Command = Commands.DecryptFile;
                string tempFileName = FensatecFileDirectory.GetGpgp4oTempFilename();
                // gpg writes to a fresh temp name; the target appears only through the move below.
                gpgw.OutputFile = tempFileName;
                string localDataOutput;
                try
                {
                    gpgw.Execute(out localDataOutput, content, 0, new string[0]);
                }
                catch (GnuPGException)
                {
                }

                // The outcome is taken from the status log, so the GnuPGException swallowed above
                // does not decide the result.
                string msg = EvalStatusInfo(gpgw.LastStatusString, out ei, out si);

                try
                {
                    if (ei == EncryptionInfo.EncryptionOK && File.Exists(tempFileName))
                    {
                        // The target was deleted above, so File.Move does not run into an existing
                        // file. If the move still throws IOException, the temp file is deleted
                        // while ei stays EncryptionOK, which is why the two-argument overload also
                        // checks that the target exists.
                        File.Move(tempFileName, fileDecrypted);
                    }
                }
                catch (IOException)
                {
                    File.Delete(tempFileName);
                }
                // Decryption that did not succeed leaves no temp output behind.
                if (ei != EncryptionInfo.EncryptionOK && File.Exists(tempFileName))
                {
                    File.Delete(tempFileName);
                }

                return msg;
			}
		}

		/// <summary>
		/// Simply decrypts a file to a given name. Using passphraseTimeout to prevent from password dialogs while decrypting
		/// attachment data in HTML mail
		/// </summary>
        /// <param name="data">file</param>
        /// <param name="realFileName">possibly unencrypted name of file</param>
		/// <returns>path of the decrypted file, empty if nothing was decrypted</returns>
		public static string DecryptFile(byte[] data, string realFileName)
		{
			// Returns the decrypted path, or "" when nothing was decrypted. It throws
			// GnuPGException only when gpg reported a failed decryption.
			try
			{
				if (string.IsNullOrEmpty(realFileName))
				    realFileName = GetRealFileName(data);
			}
            catch (Exception e)
            {
                FensatecLogger.LogException(e);
            }
            // Without a name to write to, nothing is decrypted.
            if (string.IsNullOrEmpty(realFileName))
                return "";

            string fileDecrypted = realFileName;
		    // A name outside the temp folder is placed inside it. A path already below the temp
		    // folder is kept, as is a rooted name, which Path.Combine returns unchanged.
		    if (!fileDecrypted.ToLower().StartsWith(FensatecFileDirectory.GetGpg4oTempPath().ToLower()))
				fileDecrypted = Path.Combine(FensatecFileDirectory.GetGpg4oTempPath(), realFileName);	// Pfad anhängen

            bool useNewName = false;
			// The names are equal only when realFileName already is the final path. A fresh temp
			// name is then used, so the input file is not written over, and that temp file is
			// deleted again on failure.
			if (fileDecrypted.ToUpper() == realFileName.ToUpper())	//ist es eine gpg-verschlüsselte Datei ohne gpg-Extension?
            {
                fileDecrypted = FensatecFileDirectory.GetGpgp4oTempFilename();
                useNewName = true;
            }

            EncryptionInfo ei = EncryptionInfo.NotEncrypted;
		    string moreInfo = "";
			try
			{
				FensatecLogger.LogString("Anhang entschlüsseln ...", FensatecLogger.EFensatecLogType.Version);

				File.Delete(fileDecrypted);
                SignInfo si;
                // The file was deleted just before, so the called overload keeps this exact name
                // instead of adding "2" to it.
                moreInfo = DecryptFile(data, out fileDecrypted, out ei, out si, fileDecrypted, null);
				if (ei == EncryptionInfo.EncryptionOK && File.Exists(fileDecrypted))
                {
                    FensatecLogger.LogString("entschlüsselt", FensatecLogger.EFensatecLogType.Version);
				    return fileDecrypted;
                }
			}
			catch (Exception e)
			{
                FensatecLogger.LogException(e);
			}
            // Only a generated temp target is removed here.
            if (useNewName)
                File.Delete(fileDecrypted);
            // Only a failure reported by gpg throws, with the status summary as the message. Other
            // problems, and a NotEncrypted status, return "".
            if (ei == EncryptionInfo.EncryptionFailed)
                throw new GnuPGException(moreInfo);
            return "";
		}

        /// <summary>
        /// Files opened by DecryptFileShow. Each timer pass deletes them and keeps any entry whose
        /// deletion throws, such as a file still in use, for the next pass.
        /// </summary>
        private static List<FileInfo> _tempfilesToRemove = new List<FileInfo>();
        public static void DecryptFileShow(byte[] data, string realFileName)
        {
            // The timer is created on first use. Because it is a Windows Forms timer, it ticks on
            // the creating thread, which needs a message loop.
            if (_timerRemoveTempfiles == null)
            {
                _timerRemoveTempfiles = new Timer();
                _timerRemoveTempfiles.Tick += TimerRemoveTempFiles_Tick;
                _timerRemoveTempfiles.Interval = 30000;
            }
            // Stop then Start restarts the 30-second interval, so the first deletion pass comes 30
            // seconds after the latest call.
            _timerRemoveTempfiles.Stop();
            _timerRemoveTempfiles.Start();

            string filePlain = DecryptFile(data, realFileName);
            if (string.IsNullOrEmpty(filePlain))
                return;
            FileInfo fi = new FileInfo(filePlain);
            if (!fi.Exists)
                return;

            // Lower-cased, with its leading dot, for the substring test below.
            string ext = fi.Extension.ToLower();
            // Programs, installers and scripts that the shell would run. Contains, not equality, so
            // ".exe", ".com" and ".bat" also match names such as ".combined". The user must
            // confirm, and the default button is No.
            string[] executableExtensions = { "exe", "com", "bat", "cmd", "scr", "pif", "cpl", "msi", "msp", "vbs", "vbe",
                "js", "wsf", "wsh", "ps1", "hta", "jar", "lnk", "reg", "sh", "desktop", "run", "py", "pl" };
            if (executableExtensions.Any(ext.Contains))
            {
                string message = Properties.Resources.STR_EXEFILE_WARNING;
                message = message.Replace("{0}", Path.GetFileName(filePlain));
                DialogResult res = MessageBox.Show(message, Properties.Resources.STR_EXEFILE_WARNING_CAPTION, MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (res != DialogResult.Yes)
                {
                    // A file the user declines is deleted at once and never opened.
                    fi.Delete();
                    return;
                }
            }
            _tempfilesToRemove.Add(fi);
            FensatecFileDirectory.DeleteOnReboot(fi.FullName);
            
            Process procDecrypted = new Process();
            // On Windows this relies on UseShellExecute keeping its .NET Framework default of
            // true, so the shell opens the document with its associated program.
            procDecrypted.StartInfo.FileName = fi.FullName;
            // Mono cannot shell-execute a document (it answers "Access denied"): the desktop's
            // opener is called with the file instead.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                procDecrypted.StartInfo.FileName = "xdg-open";
                procDecrypted.StartInfo.Arguments = "\"" + fi.FullName + "\"";
                procDecrypted.StartInfo.UseShellExecute = false;
            }
            procDecrypted.EnableRaisingEvents = true;
            procDecrypted.Start();
        }

        /// <summary>
        /// TimerRemoveTempFiles_Tick is starting again each time this method is called. After timer ticked the DecryptedFiles are going to be deleted
        /// </summary>
        private static Timer _timerRemoveTempfiles;

        /// <summary>
        /// With deleteFilesBeforeStop, one deletion pass runs first. That pass restarts the timer,
        /// so it must come before the Stop here.
        /// </summary>
        public static void StopTimerRemoveTempFiles(bool deleteFilesBeforeStop)
        {
            if (deleteFilesBeforeStop)
                TimerRemoveTempFilesAction();
            if (_timerRemoveTempfiles != null)
                _timerRemoveTempfiles.Stop();
        }

        private static void TimerRemoveTempFiles_Tick(Object sender, EventArgs e)
        {
            TimerRemoveTempFilesAction();
        }

        private static void TimerRemoveTempFilesAction()
        {
            // Without a timer, DecryptFileShow has never run, so the list is empty as well.
            if (_timerRemoveTempfiles == null) 
                return;

            // Stopped during the pass and started again at its end, so the timer keeps ticking
            // every 30 seconds after the first call.
            _timerRemoveTempfiles.Stop();

            // Runs backwards, so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _tempfilesToRemove.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (_tempfilesToRemove[i].Exists)
                        _tempfilesToRemove[i].Delete();
                    _tempfilesToRemove.RemoveAt(i);
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
            }

            _timerRemoveTempfiles.Start();
        }

        /// <summary>
        /// Encrypts text for the recipients and, with bSign, signs it with the default key. With
        /// EncryptToMyself the default key is added as a further recipient. A failed or unsigned
        /// result found in the status log throws GnuPGException with the EvalStatusInfo text; on
        /// success a Charset armor header is inserted.
        /// </summary>
        public static void Encrypt(IEnumerable<string> alRecipients, string sDecrypted, out string sEncrypted, bool bSign, int codepage = 0, bool hideGnupgHeaders = false)
		{
			sEncrypted = "";

            using (GnuPGWrapper gpgw = new GnuPGWrapper())
			{
				string sSignPwd = null;
				string sMe;
                GnuPGWrapperConfig gnuPGConf;
			    try
			    {
			        // Reading DefaultKey checks the key against the secret keyring even for
			        // unsigned mail, because BaseWithDefaultKey includes that bit. A missing key
			        // raises a GnuPGException containing "Default Key", which is rethrown below as
			        // STR_MISSING_KEY_EXCEPTION.
			        gnuPGConf = new GnuPGWrapperConfig(bSign ? EGetData.AllData : EGetData.BaseWithDefaultKey);
			        sMe = gnuPGConf.DefaultKey;

                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
			        gpgw.BinDirectory = gnuPGConf.BinDirectory;
			        gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
			        gpgw.HomeDir = gnuPGConf.GpgHomeDir;
			        // sMe was already validated by the DefaultKey getter, so the extra recipient
			        // is a key present in the secret keyring.
			        if (gnuPGConf.EncryptToMyself)
			            gpgw.EncryptTo = sMe;
			        gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
			        gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
			        if (bSign)
			        {
			            gpgw.Command = Commands.SignAndEncrypt;
			            gpgw.Originator = sMe;
			            sSignPwd = gnuPGConf.Passphrase;
			            gpgw.Passphrase = sSignPwd;
			        }
			        else
			            gpgw.Command = Commands.Encrypt;
			        gpgw.Recipients = alRecipients;
			        gpgw.AllwaysTrust = gnuPGConf.AlwaysTrustKeys;
			        gpgw.AsciiArmor = true;
			        // The comment text comes from the host callback; the dummy gives an empty
			        // string.
			        gpgw.Comment = GetCommentCallBack();
                    gpgw.HideGnuPGHeaders = hideGnupgHeaders;
			        gpgw.Execute(out sEncrypted, codepage, new[] {sDecrypted});
			    }
			    catch (GnuPGCommandException ex)
			    {
			        FensatecLogger.LogException(ex);
			    }
			    catch (GnuPGException ex)
			    {
			        FensatecLogger.LogException(ex);
			        if (ex.Message.Contains("Default Key"))
			            throw new GnuPGException(Properties.Resources.STR_MISSING_KEY_EXCEPTION);
			        throw;
			    }

				EncryptionInfo encInfo;
				SignInfo signInfo;
				// Example: a log with INV_RECP for one recipient and no END_ENCRYPTION gives
				// EncryptionFailed and throws.
				string sMessage = EvalStatusInfo(gpgw.LastStatusString, out encInfo, out signInfo);

				if (encInfo == EncryptionInfo.EncryptionFailed || signInfo == SignInfo.SignBad)
				{
					throw new GnuPGException(sMessage);
				}

                // Inserted before the first empty line after the armor header, using the wrapper's
                // Charset after the run.
                sEncrypted = SetCharsetIntoPgpMailbody(sEncrypted, GPG_ENCRYPTION_HEADER, gpgw.Charset);
			}
		}

        /// <summary>
        /// Encrypts bytes into pathToFile through the wrapper's output file and returns pathToFile
        /// as passed, so null when none was given. Trust is switched on regardless of
        /// AlwaysTrustKeys.
        /// </summary>
        public static string EncryptFile(IEnumerable<string> alRecipients, byte[] decryptedData, bool signFile, bool armor = false,
            bool hideGnuPGHeaders = false, string pathToFile = null, string fileName = "")
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // DefaultKey is read outside any try, so a missing default key surfaces as the raw
                // GnuPGException, without the translation Encrypt applies.
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(signFile ? EGetData.AllData : EGetData.BaseWithDefaultKey);
                string sMe = gnuPGConf.DefaultKey;
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                if (gnuPGConf.EncryptToMyself)
                    gpgw.EncryptTo = sMe;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                if (signFile)
                {
                    string sSignPwd = gnuPGConf.Passphrase;
                    gpgw.Command = Commands.SignAndEncryptFile;
                    gpgw.Originator = sMe;
                    gpgw.Passphrase = sSignPwd;
                }
                else
                    gpgw.Command = Commands.EncryptFile;
                gpgw.Recipients = alRecipients;
                gpgw.AllwaysTrust = true;
                gpgw.AsciiArmor = armor;
                // Headers can be hidden only for ASCII armor output.
                gpgw.HideGnuPGHeaders = (armor && hideGnuPGHeaders);
                gpgw.SetFileName = fileName;
                gpgw.OutputFile = pathToFile;
                string localDataOutput;
                try
                {
                    gpgw.Execute(out localDataOutput, decryptedData, Encoding.Default.CodePage, new string[0]);
                }
                catch (GnuPGCommandException ex)
                {
                    FensatecLogger.LogException(ex);
                }

                EncryptionInfo encInfo;
                SignInfo signInfo;
                // Only GnuPGCommandException was swallowed above; the status log alone decides
                // whether to throw.
                string sMessage = EvalStatusInfo(gpgw.LastStatusString, out encInfo, out signInfo);

                if (encInfo == EncryptionInfo.EncryptionFailed || signInfo == SignInfo.SignBad)
                {
                    throw new GnuPGException(sMessage);
                }
            }
            return pathToFile;
        }

		private static void Verify(string sSigned, out SignInfo si, int codePage)
		{
            string moreInfo;
            Verify(sSigned, out si, codePage, out moreInfo);
        }
        
        /// <summary>
        /// Verifies inline-signed text. Every exception from the run is swallowed, and the result
        /// comes only from the status log, so an empty log yields NotSigned and the default text.
        /// </summary>
        private static void Verify(string sSigned, out SignInfo si, int codePage, out string moreInfo, bool forcePwdException = false)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // Default mask BaseData: verification needs neither a passphrase nor a default
                // key.
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig();
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.Verify;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
					string sCharset = GetCharsetFromPgpMailbody(sSigned, GPG_SIGNATURE_HEADER);	// FensatecPGP4Outlook specific signature
					if (!string.IsNullOrWhiteSpace(sCharset))	// but only FensatecPGP4Outlook writes a signature specific charset information
						gpgw.Charset = sCharset;
					else if (codePage == Encoding.UTF8.CodePage)
						gpgw.Charset = "utf8";
                    // A line break is always prepended here, whereas Decrypt adds it only for
                    // UTF-8.
                    sSigned = "\n" + sSigned;
                    string localOutput;
                    gpgw.Execute(out localOutput, codePage, new[] { sSigned });
                }
                catch (Exception)
                {
                }
                // With forcePwdException, a passphrase failure throws after moreInfo has been
                // filled.
                moreInfo = EvalStatusInfo(gpgw.LastStatusString, out si);
                if (forcePwdException)
                    EvalPassphraseInfo(gpgw.LastStatusString, true);
            }
        }

		private static void VerifyDetached(string signed, string signatureFile, out SignInfo si)
		{
            string moreInfo;
            VerifyDetached(signed, signatureFile, out si, out moreInfo /*unused*/);
        }
        
        /// <summary>
        /// Checks a detached signature: the signature file path goes into the wrapper's Originator
        /// property, and the signed text is the input. Exceptions are swallowed, and the result
        /// comes from the status log.
        /// </summary>
        private static void VerifyDetached(string signed, string signatureFile, out SignInfo si, out string moreInfo, bool forcePwdException = false)
        {
            moreInfo = "";
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.Verify;
                    gpgw.Originator = signatureFile;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string localOutput;
                    gpgw.Execute(out localOutput, 0, new[] {signed});
                }
                catch (Exception)
                {
                }
                // moreInfo starts empty, so AddLine effectively sets it to the evaluation text.
                FensatecString.AddLine(ref moreInfo, EvalStatusInfo(gpgw.LastStatusString, out si));
                if (forcePwdException)
                    EvalPassphraseInfo(gpgw.LastStatusString, true);
            }
        }

        public static void VerifyFile(string file, out SignInfo si)
        {
            string moreInfo;
            VerifyFile(file, out si, out moreInfo /*unused*/);
        }

        /// <summary>
        /// Verifies a file named through gpgw.FileName. Exceptions from the run are swallowed, and
        /// the result comes from the status log.
        /// </summary>
        public static void VerifyFile(string file, out SignInfo si, out string moreInfo)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig();
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.VerifyFile;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.FileName = file;
                    string localOutput;
                    gpgw.Execute(out localOutput, 0, new string[] { });
                }
                catch (Exception)
                {
                }
                moreInfo = EvalStatusInfo(gpgw.LastStatusString, out si);
            }
        }

        /// <summary>
        /// Verifies a signature of a given file
        /// </summary>
        /// <param name="signatureFile"></param>
        /// <param name="signedFile"></param>
        /// <param name="si"></param>
        /// <param name="moreInfo"></param>
        public static void VerifyFile(string signatureFile, string signedFile, out SignInfo si, out string moreInfo)
        {
            // The signature goes into FileName and the signed data into SecondFileName. Failures
            // are read from the status log exactly as in the single-file overload.
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig();
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.VerifyFile;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.FileName = signatureFile;
                    gpgw.SecondFileName = signedFile;
                    string localOutput;
                    gpgw.Execute(out localOutput, 0, new string[] { });
                }
                catch (Exception)
                {
                }
                moreInfo = EvalStatusInfo(gpgw.LastStatusString, out si);
            }
        }

        /// <summary>
        /// Signs text with the default key. A bad or missing passphrase throws GnuPGException from
        /// EvalPassphraseInfo. Any other result without SIG_CREATED throws a plain Exception with
        /// the status text, and success inserts a Charset header.
        /// </summary>
        public static void Sign(string textToSign, out string signedText, int codepage = 0, bool hideGnuPGHeaders = false)
		{
			signedText = textToSign;
            // AllData grants every getter, so the passphrase read here does not throw even when it
            // is null.
            GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.AllData);
            string sSignPwd = gnuPGConf.Passphrase;

            using (GnuPGWrapper gpgw = new GnuPGWrapper())
			{
				try
				{
					gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
					gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
					gpgw.BinDirectory = gnuPGConf.BinDirectory;
					gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
					gpgw.HomeDir = gnuPGConf.GpgHomeDir;
					// DefaultKey is read inside the try, so its GnuPGException reaches the
					// "Default Key" translation below.
					gpgw.Originator = gnuPGConf.DefaultKey;
					gpgw.Command = Commands.Sign;
					gpgw.AsciiArmor = true;
					gpgw.Comment = GetCommentCallBack();
					gpgw.Passphrase = sSignPwd;
					gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.HideGnuPGHeaders = hideGnuPGHeaders;
					gpgw.Execute(out signedText, codepage, new[] { textToSign });
				}
				catch (GnuPGCommandException ex)
				{
				    FensatecLogger.LogException(ex);
				}
				catch (GnuPGException ex)
				{
				    FensatecLogger.LogException(ex);
				    if (ex.Message.Contains("Default Key"))
				        throw new GnuPGException(Properties.Resources.STR_MISSING_KEY_EXCEPTION);
				    throw;
				}
				// Runs before the signature check, so a passphrase problem is reported as such
				// rather than as a generic signing failure.
				EvalPassphraseInfo(gpgw.LastStatusString, true);

				SignInfo si;
				string msg = EvalStatusInfo(gpgw.LastStatusString, out si);

				if (si != SignInfo.SignOK)
				{
					throw new Exception(msg);
				}
                // For signed text, the Charset line goes into the signature's armor block, before
                // the first empty line after "-----BEGIN PGP SIGNATURE-----".
                signedText = SetCharsetIntoPgpMailbody(signedText, GPG_SIGNATURE_FOOTER_BEGIN, gpgw.Charset);
			}
		}

        /// <summary>
        /// Signs a file
        /// </summary>
        /// <param name="file">Path to file to sign</param>
        public static void SignFile(string file, bool armor = false, bool hideGnuPGHeaders = false)
        {
            GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.AllData);
            string sSignPwd = gnuPGConf.Passphrase;
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // Output goes to a temp name first, so an existing signature is replaced only
                // after gpg has finished writing.
                string tempFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Originator = gnuPGConf.DefaultKey;
                    gpgw.AsciiArmor = armor;
                    gpgw.Comment = GetCommentCallBack();
                    gpgw.Passphrase = sSignPwd;
                    gpgw.Command = Commands.SignFile;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.HideGnuPGHeaders = (armor && hideGnuPGHeaders);
                    gpgw.OutputFile = tempFile;
                    string output;
                    gpgw.Execute(out output, 0, new string[] { file });
                    // A signature made before is replaced, as gpg itself replaces its output file.
                    File.Delete(file + ".sig");
                    File.Move(tempFile, file + ".sig");
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
                // A passphrase failure throws before the signature result is examined.
                EvalPassphraseInfo(gpgw.LastStatusString, true);

                SignInfo si;
                string msg = EvalStatusInfo(gpgw.LastStatusString, out si);

                if (si != SignInfo.SignOK)
                {
                    throw new Exception(msg);
                }
            }
        }

        /// <summary>
        /// Sets the charset into the encrypted or signed mailbody.
        /// </summary>
        /// <param name="mailbody">mailbody that represents the contents from the mail body property.</param>
        /// <param name="beginningBlock"></param>
        /// <param name="charsetname">name of the charset.</param>
        private static string SetCharsetIntoPgpMailbody(string mailbody, string beginningBlock, string charsetname)
        {
            // Inserts "Charset: <name>" before the first empty line after the first line equal to
            // beginningBlock, which is the end of that block's armor headers, and joins the lines
            // with CRLF. Example: header, "Version: x", "", data with "utf8" gives header,
            // "Version: x", "Charset: utf8", "", data. Without the block line or an empty line
            // after it, only the line endings change.
            string sCharset = string.Empty;
            List<string> listMailbody = FensatecString.GetLines(mailbody);
            for (int nIndex = 0; nIndex < listMailbody.Count; nIndex++)
            {
                if (listMailbody[nIndex] == beginningBlock)
                {
                    for (int nIndexCharset = nIndex + 1; nIndexCharset < listMailbody.Count; nIndexCharset++)
                    {
                        if (listMailbody[nIndexCharset] == "")
                        {
                            sCharset = string.Format("Charset: {0}", charsetname);
                            listMailbody.Insert(nIndexCharset, sCharset);
                            break;
                        }
                    }
                }
                // A non-empty sCharset shows that the line was inserted and the outer loop can
                // stop.
                if (!string.IsNullOrEmpty(sCharset))
                {
                    break;
                }
            }
            return string.Join("\r\n", listMailbody);
        }

        /// <summary>
        /// Gets the charset from pgp_body.
        /// </summary>
        /// <param name="mailbody">The mailbody.</param>
        /// <param name="beginningBlock"></param>
        /// <returns>The Charset-Name in lower case letters</returns>
        private static string GetCharsetFromPgpMailbody(string mailbody, string beginningBlock)
        {
            // Searches forward from the first block-start line for a line starting with
            // "Charset:". The search is not limited to the armor headers, so any later line of
            // that form is taken. The value is returned trimmed, with its case unchanged.
            string sCharset = string.Empty;
            List<string> listMailbody = FensatecString.GetLines(mailbody);
            for (int nIndex = 0; nIndex < listMailbody.Count; nIndex++)
            {
                if (listMailbody[nIndex] == beginningBlock)
                {
                    for (int nIndexCharset = nIndex + 1; nIndexCharset < listMailbody.Count; nIndexCharset++)
                    {
                        if (listMailbody[nIndexCharset].StartsWith("Charset:"))
                        {
                            sCharset = listMailbody[nIndexCharset].Replace("Charset:", "").Trim();
                            break;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(sCharset))
                {
                    break;
                }
            }
            return sCharset;
        }

        /// <summary>
        /// Generates a key pair in batch mode into two temporary keyrings named in a parameter
        /// file. It then imports them into the configured home and sets the new key to ultimate
        /// trust. Any failing step makes the result false. The parameter file, which holds the
        /// passphrase as plain text, and both keyrings are deleted in the finally block.
        /// </summary>
        public static bool GenerateKeyPair(ref KeyPair keypair, string passphrase, string expire = "0", string comment = "")
        {
            bool retVal = true;
            string tmpFile = string.Empty;
            string contents = string.Empty;
            string tmpSecring = string.Empty;
            string tmpPubring = string.Empty;
            try
            {
                // A zero key length sets both lengths to 2048; a zero subkey length alone sets
                // just that one.
                if (keypair.KeyLength == 0)
                    keypair.KeyLength = keypair.SubKeyLength = 2048;
                if (keypair.SubKeyLength == 0)
                    keypair.SubKeyLength = 2048;

                tmpFile = FensatecFileDirectory.GetGpgp4oTempFilename();

                // Only a name is taken from each helper, preferring the short form and falling
                // back to the full name.
                using (TempFileHelper tfh = new TempFileHelper("tmpSecRing.gpg"))
                {
                    tmpSecring = tfh.GetShortName();
                    if (string.IsNullOrEmpty(tmpSecring))
                        tmpSecring = tfh.Filename;
                }

                using (TempFileHelper tfh = new TempFileHelper("tmpPubRing.gpg"))
                {
                    tmpPubring = tfh.GetShortName();
                    if (string.IsNullOrEmpty(tmpPubring))
                        tmpPubring = tfh.Filename;
                }

                contents += string.Format("Key-Type: {0}", keypair.Algorithm) + "\r\n";
                contents += string.Format("Key-Length: {0}", keypair.KeyLength) + "\r\n";
                // Any subkey algorithm other than RSA is written as ELG-E.
                contents += string.Format("Subkey-Type: {0}", keypair.SubKeyAlgorithm == Algorithm.RSA ? "RSA" : "ELG-E") + "\r\n";
                contents += string.Format("Subkey-Length: {0}", keypair.SubKeyLength) + "\r\n";
                if (!string.IsNullOrEmpty(passphrase))
                {
                    // Without a passphrase, no Passphrase line is written.
                    contents += string.Format("Passphrase: {0}", passphrase) + "\r\n";
                }
                contents += string.Format("Name-Real: {0}", keypair.UserID.ValueOriginal) + "\r\n";
                if (!string.IsNullOrEmpty(comment))
                {
                    contents += string.Format("Name-Comment: {0}", comment) + "\r\n";
                }
                contents += string.Format("Name-Email: {0}", keypair.MailAdress) + "\r\n";
                contents += string.Format("Expire-Date: {0}", expire) + "\r\n";
                contents += string.Format("%pubring {0}", tmpPubring) + "\r\n";
                contents += string.Format("%secring {0}", tmpSecring) + "\r\n"; //%secring is deprecated, but there is no keyring dataformat v1 support
                // Written as UTF-8 without a byte-order mark, so the first parameter line starts
                // exactly with "Key-Type".
                FensatecFileDirectory.WriteFile(tmpFile, contents, new UTF8Encoding(false));

                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                string localOutput;
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    try
                    {
                        gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                        // Batch mode lets gpg read all answers from the parameter file passed as
                        // input.
                        gpgw.Batch = true;
                        gpgw.Command = Commands.GenerateKey;
                        gpgw.BinDirectory = gnuPGConf.BinDirectory;
                        gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                        gpgw.HomeDir = gnuPGConf.GpgHomeDir;

                        // wait unlimited time for generating key, because of option "instant save key"
                        gpgw.ProcessTimeOutMilliseconds = Int32.MaxValue;
                        gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();

                        gpgw.Execute(out localOutput, 0, new[] { tmpFile });
                    }
                    catch (Exception ex)
                    {
                        retVal = false;
                        FensatecLogger.LogException(ex);
                        FensatecLogger.LogString("GenerateKey:\r\n" + gpgw.LastStatusString, FensatecLogger.EFensatecLogType.Error);
                    }
                }
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    try
                    {
                        // The import is skipped when generation failed; retVal carries that result
                        // across the two wrappers.
                        if (retVal)
                        {
                            gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                            gpgw.Batch = true;
                            gpgw.Command = Commands.ImportKeyFile;
                            gpgw.BinDirectory = gnuPGConf.BinDirectory;
                            gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                            gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                            gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                            // gpg 2 ignores %secring and keeps the secret key in the home's agent.
                            gpgw.FileName = File.Exists(tmpSecring) ? tmpSecring : null;
                            gpgw.SecondFileName = tmpPubring;
                            gpgw.Execute(out localOutput, 0, new string[] { });
                        }
                    }
                    catch (Exception ex)
                    {
                        retVal = false;
                        FensatecLogger.LogException(ex);
                        FensatecLogger.LogString("ImportKeyFile:\r\n" + gpgw.LastStatusString, FensatecLogger.EFensatecLogType.Error);
                    }

                    try
                    {
                        if (retVal)
                        {
                            string result = gpgw.LastStatusString;
                            // The key ID is the first word after "[GNUPG:] IMPORTED ". Missing
                            // markers throw, which the catch turns into a false result.
                            int iKeyIDTempStart = result.IndexOf("[GNUPG:] IMPORTED ");
                            if (iKeyIDTempStart == -1)
                                throw new Exception("KeyImport failed: Missing phrase \"[GNUPG:] IMPORTED \"");
                            iKeyIDTempStart += "[GNUPG:] IMPORTED ".Length;
                            int spaceAfterKeyID = result.IndexOf(" ", iKeyIDTempStart, StringComparison.Ordinal);
                            if (spaceAfterKeyID == -1)
                                throw new Exception("KeyImport failed: Didn't find import end\"[GNUPG:] IMPORTED \"");
                            result = result.Substring(iKeyIDTempStart, spaceAfterKeyID - iKeyIDTempStart).Trim();
                            // Keeps the characters from index 8 onwards. Example: a 16-character
                            // ID yields its last 8 as ShortKeyID.
                            keypair.ShortKeyID = result.Substring(8);
                            // TrustPublicKey receives the full ID; its exceptions also make the
                            // result false.
                            TrustPublicKey(result, ETrustLevel.Ultimate);
                        }
                    }
                    catch (Exception ex)
                    {
                        retVal = false;
                        FensatecLogger.LogException(ex);
                        FensatecLogger.LogString("TrustPublicKey:\r\n" + gpgw.LastStatusString, FensatecLogger.EFensatecLogType.Error);
                    }
                }
                // Reached after both runs whether or not they succeeded, so the key lists reload.
                // An exception outside the inner try blocks skips it.
                GnuPGKeyList.SetKeyListsAsDirty();
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                retVal = false;
            }
            finally
            {
                // Each path is deleted only when a name was obtained; File.Delete does not fail
                // for a file that does not exist.
                if (!string.IsNullOrEmpty(tmpFile))
                    File.Delete(tmpFile);
                if (!string.IsNullOrEmpty(tmpSecring))
                    File.Delete(tmpSecring);
                if (!string.IsNullOrEmpty(tmpPubring))
                    File.Delete(tmpPubring);
            }
            return retVal;
        }

        /// <summary>
        /// Lists the public keys of another home directory; any failure gives an empty list.
        /// </summary>
        internal static List<PrimaryKey> ListPublicKeys(string homedir)
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = homedir;
                    gpgw.Command = Commands.ListPublicKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string result;
                    gpgw.Execute(out result, 0, new string[] { });
                    return GetFromStringWithColons(result);
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        internal static List<PrimaryKey> ListPublicKeys()
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.ListPublicKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string result;
                    gpgw.Execute(out result, 0, new string[] { });
                    return GetFromStringWithColons(result);
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        /// <summary>
        /// Keyserver search: the filter is the search term, and the results are parsed with
        /// searchKeys true. Any failure gives an empty list.
        /// </summary>
        public static List<PrimaryKey> ListPublicKeysFormServer(string filter, string keyserver = @"hkp://pool.sks-keyservers.net:11371")
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.KeyServer = keyserver;
                    gpgw.Command = Commands.SearchKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = filter;
                    string result;
                    // The single input line "q" answers gpg's selection prompt, so gpg ends after
                    // the listing.
                    gpgw.Execute(out result, 0, new[] { "q" });
                    return GetFromStringWithColons(result, true);
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        internal static List<PrimaryKey> ListSecretKeys()
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.ListSecretKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string result;
                    gpgw.Execute(out result, 0, new string[] { });
                    return GetFromStringWithColons(result);
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        /// <summary>
        /// Short form that discards the detailed import flags.
        /// </summary>
        public static List<PrimaryKey> ImportPublicKey(byte[] data, out bool success)
        {
            bool unchanged, newKey, merged, privateKey;
            return ImportPublicKey(data, out success, out unchanged, out newKey, out merged, out privateKey);
        }

        public static List<PrimaryKey> ImportPublicKey(byte[] data, out bool outParCommandResult, 
            out bool unchanged, out bool newKey, out bool merged, out bool privateKey)
        {
            // Returns the keys named by IMPORT_OK lines, looked up in the public key list,
            // together with the flags decoded from the same lines.
            return ChangedKeysFromImportString(ImportPublicKeyRaw(data), 
                out outParCommandResult, out unchanged, out newKey, out merged, out privateKey);
        }

        /// <summary>
        /// Returns the status log even after a failed, logged run, so the evaluators still see
        /// partial results.
        /// </summary>
        private static string ImportPublicKeyRaw(byte[] data)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.Command = Commands.ImportKeyFile;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string output;
                    gpgw.Execute(out output, data, 0, new string[] { });
                    // The public key list is marked dirty only after a run without exceptions.
                    GnuPGKeyList.SetPublicKeyListAsDirty();
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
                return gpgw.LastStatusString;
            }
        }

        public static bool ImportPublicKey(byte[] data, out string moreInfo)
        {
            bool retVal;
            // Same import as the list form, but summarized as a localized message.
            moreInfo = EvalStatusInfoImport(ImportPublicKeyRaw(data), out retVal);
            return retVal;
        }

        /// <summary>
        /// Imports a revocation certificate from a file. The status is evaluated even after a
        /// logged failure, and both key lists are marked dirty only on success.
        /// </summary>
        public static bool ImportRevCert(string file, out string moreInfo)
        {
            bool outParCommandResult;
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                try
                {
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.Command = Commands.ImportRevocationCertificate;
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    string output;
                    gpgw.Execute(out output, 0, new string[] { file });
                    GnuPGKeyList.SetKeyListsAsDirty();
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
                moreInfo = EvalStatusInfoRevCertImport(gpgw.LastStatusString, out outParCommandResult);
                return outParCommandResult;
            }
        }

        /// <summary>
        /// Exports the first key that matches the filter; "" when nothing matches.
        /// </summary>
        public static string ExportPublicKey(string filter)
        {
            List<PrimaryKey> lstKeys = GnuPGKeyList.PublicKeys(filter);
            if (lstKeys.Count > 0)
                return ExportPublicKey(lstKeys[0]);
            return "";
        }

        /// <summary>
        /// Writes the armored key to a file in the temp folder named by FilenameForKeyExport and
        /// returns that path. "nothing exported" in gpg's error text becomes a GnuPGException with
        /// MISSING_RECEIPIENTS. Null keys and keys without a short ID return "".
        /// </summary>
        public static string ExportPublicKey(PrimaryKey key)
        {
            if (key == null)
                return string.Empty;
            string keyId = key.ShortKeyID;
            if (string.IsNullOrEmpty(keyId))
                return string.Empty;

            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.ExportPublicKey;
                gpgw.AsciiArmor = true;
                gpgw.Comment = GetCommentCallBack();
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = keyId;
                var fileName = FensatecFileDirectory.GetGpg4oTempPath() + PelreVelCommon.FilenameForKeyExport(key, PelreVelCommon.EFilenameTypeForExport.PublicKey);
                gpgw.OutputFile = fileName;
                string output;
                gpgw.Execute(out output, 0, new string[] {});
                // The test is case-insensitive, as LastError is lower-cased first.
                if (gpgw.LastError.ToLower().Contains("nothing exported"))
                    throw new GnuPGException(MISSING_RECEIPIENTS);

                return fileName;
            }
        }

        public static string ExportSecretKey(string filter)
        {
            var lstKeys = GnuPGKeyList.SecretKeys(filter);
            if (lstKeys.Count > 0)
                return ExportSecretKey(lstKeys[0]);
            return "";
        }

        /// <summary>
        /// Like ExportPublicKey, but for the secret key, which also needs the configured
        /// passphrase.
        /// </summary>
        public static string ExportSecretKey(PrimaryKey key)
        {
            if (key == null)
                return string.Empty;
            string keyid = key.ShortKeyID;
            if (string.IsNullOrEmpty(keyid))
                return string.Empty;

            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                // BaseWithPassphrase, so reading the Passphrase getter below is allowed.
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                // GnuPG 2 asks for the passphrase to export a protected secret key.
                gpgw.Passphrase = gnuPGConf.Passphrase;
                gpgw.Command = Commands.ExportSecretKey;
                gpgw.AsciiArmor = true;
                gpgw.Comment = GetCommentCallBack();
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = keyid;
                var outFilePath = FensatecFileDirectory.GetGpg4oTempPath() + PelreVelCommon.FilenameForKeyExport(key, PelreVelCommon.EFilenameTypeForExport.PrivateKey);
                gpgw.OutputFile = outFilePath;
                string output;
                gpgw.Execute(out output, 0, new string[] { });
                if (gpgw.LastError.ToLower().Contains("nothing exported"))
                    throw new GnuPGException(MISSING_RECEIPIENTS);

                return outFilePath;
            }
        }

        /// <summary>
        /// Only GnuPGCommandException is caught; other exceptions, including config errors,
        /// propagate. The public key list is marked dirty only after a successful run.
        /// </summary>
        public static void DeletePublicKey(string key)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                try
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.DeleteKey;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = key;
                    string output;
                    gpgw.Execute(out output, 0, new string[] {});
                    GnuPGKeyList.SetPublicKeyListAsDirty();
                }
                catch (GnuPGCommandException ex)
                {
                    FensatecLogger.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Drives gpg's interactive key edit through input lines: an empty line, the trust level's
        /// numeric value, "y" to confirm, and "quit". Example: a level whose byte value is 5 sends
        /// "5". Failures propagate to the caller.
        /// </summary>
        public static void TrustPublicKey(string key, ETrustLevel trustLevel)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.TrustKey;
                gpgw.Batch = false;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = key;
                string output;
                // Batch is off, so these answers are read as a dialog.
                gpgw.Execute(out output, 0, new[] { "", ((byte)trustLevel).ToString(CultureInfo.InvariantCulture), "y", "quit" });
                GnuPGKeyList.SetPublicKeyListAsDirty();
            }
        }

        /// <summary>
        /// Refuses unknown or revoked keys before gpg starts. The answers depend on the number of
        /// user IDs: with several, an extra "y" before the level answers gpg's question about
        /// signing all of them.
        /// </summary>
        public static void SignPublicKey(string keyId, string keyToSignWith, bool local, ESignLevel signLevel)
        {
            List<PrimaryKey> listPublicKeys = GnuPGKeyList.PublicKeys(keyId);
            if (listPublicKeys.Count == 0)
            {
                throw new ArgumentException("Key " + keyId + " does not exist", "key");
            }
            PrimaryPublicKey primaryKey = listPublicKeys[0] as PrimaryPublicKey;
            if (primaryKey != null && primaryKey.Trust == KeyTrustLevel.Revoked)
            {
                throw new GnuPGException("The key " + keyId + " has been revoked!");
            }
            // An empty AdditionalUserIDs list means the key has a single user ID.
            bool singleUserId = listPublicKeys[0].AdditionalUserIDs.Count == 0;
           
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.AllData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Passphrase = gnuPGConf.Passphrase;
                gpgw.Originator = keyToSignWith;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.Command = local ? Commands.LocalSignKey : Commands.SignKey;
                gpgw.Batch = false;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = keyId;
                string output;
                try
                {
                    // The answer sequences must match gpg's prompts exactly; one missing answer
                    // shifts every later one.
                    if (singleUserId)
                    {
                        gpgw.Execute(out output, 0, new[] {"", ((byte) signLevel).ToString(CultureInfo.InvariantCulture), "y"});
                    }
                    else
                    {
                        gpgw.Execute(out output, 0, new[]
                        {
                            "",
                            "y",
                            ((byte) signLevel).ToString(CultureInfo.InvariantCulture),
                            "y"
                        });
                    }
                }
                catch (GnuPGCommandException ex)
                {
                    FensatecLogger.LogException(ex);
                }
                // A passphrase failure throws first, then the GOOD_PASSPHRASE and exit-code test
                // below decides.
                string statusLog = gpgw.LastStatusString;
                EvalPassphraseInfo(statusLog, true);
                // Success is judged by GOOD_PASSPHRASE, or by gpg's exit code where gpg 2 does not
                // report it. Failure throws with the raw status log as the message.
                string sOutput = EvalStatusInfoStr(statusLog, "GOOD_PASSPHRASE");
                if (string.IsNullOrEmpty(sOutput) && gpgw.Exitcode != 0)
                    throw new GnuPGException(statusLog);
                GnuPGKeyList.SetPublicKeyListAsDirty();
            }
        }

        /// <summary>
        /// Answers the passwd dialog with the old passphrase. GnuPG 1 then needs a second run to
        /// enter the new one, while GnuPG 2 asks for the new passphrase in the same run.
        /// </summary>
        public static void ChangePassphrase(string key, string oldPassphrase, string newPassphrase)
        {
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Passphrase = oldPassphrase;
                gpgw.Command = Commands.ChangePassphrase;
                gpgw.PassphraseFileDescriptor = null;
                gpgw.Batch = false;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = key;
                string output;
                // GetVersion uses the cached version text. A null result makes version.Major throw
                // NullReferenceException before gpg runs.
                Version version = GetVersion();
                // GnuPG 2 (with loopback pinentry) reads the new passphrase right after the old one.
                gpgw.Execute(out output, 0, new[] { "", version.Major == 1 ? oldPassphrase : newPassphrase, "save" });
                // For version 1, the old passphrase must have been accepted; otherwise
                // EvalPassphraseInfo throws, and the second run with the new passphrase does not
                // happen.
                if (version.Major == 1)
                {
                    EvalPassphraseInfo(gpgw.LastStatusString, true);
                    gpgw.Execute(out output, 0, new[] { "", newPassphrase, "save" });
                    EvalPassphraseInfo(gpgw.LastStatusString, true);
                }
            }
        }

        public static void SetExpireDate(string key, DateTime? newExpireDate)
        {
            // The date is compared with local DateTime.Now, so it is treated as local time.
            if (newExpireDate.HasValue && newExpireDate.Value < DateTime.Now)
            {
                throw new ArgumentException("The ExpireDate must be in the future", "newExpireDate");
            }
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.SetExpireDate;
                gpgw.PassphraseFileDescriptor = null;
                gpgw.Batch = false;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                gpgw.KeyFilter = key;
                string output;
                // A null date is sent as "0", which the gpg prompt takes as no expiry.
                string expireString = @"0"; // never
                if (newExpireDate.HasValue)
                {
                    DateTime d = newExpireDate.Value;
                    // Fifteen characters: year, month and day, a literal T, then hours, minutes
                    // and seconds.
                    expireString = d.ToString("yyyyMMdd'T'HHmmss");
                }
                // gpg asks for the passphrase after the new date, to sign the changed key.
                gpgw.Execute(out output, 0, new[] {"", expireString, gnuPGConf.Passphrase, "save" });
            }
        }

        /// <summary>
        /// Parses the signature listing into key trees; any failure gives an empty list.
        /// </summary>
        public static List<PrimaryKey> ListSignatures(string filter = "")
        {
            try
            {
                return GetFromStringWithColons(ListSignaturesAsString(filter));
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        /// <summary>
        /// Returns the raw colon output, or "" after a logged failure.
        /// </summary>
        public static string ListSignaturesAsString(string filter = "")
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.ListSignatures;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = filter;
                    string result;
                    gpgw.Execute(out result, 0, new string[] {});
                    return result;
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs the edit command with an empty line and then "quit". Errors are logged, not thrown,
        /// and both key lists are marked dirty only on success.
        /// </summary>
        public static void EnableKey(string selectedKey)
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.EnableKey;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = selectedKey;
                    string result;
                    gpgw.Execute(out result, 0, new[] { "", @"quit" });
                    GnuPGKeyList.SetKeyListsAsDirty();
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Same answers and error handling as EnableKey, with the disable command.
        /// </summary>
        public static void DisableKey(string selectedKey)
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.DisableKey;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = selectedKey;
                    string result;
                    gpgw.Execute(out result, 0, new[] { "", @"quit" });
                    GnuPGKeyList.SetKeyListsAsDirty();
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Receives keys into the given home directory, then returns every public key of that
        /// directory, not just the ones received.
        /// </summary>
        public static List<PrimaryKey> ImportPublicKeysFromServer(string publicKeys, string keyserver, string homedir)
        {
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = homedir;
                    gpgw.KeyServer = keyserver;
                    gpgw.Command = Commands.ReceiveKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = publicKeys;
                    string unused;
                    gpgw.Execute(out unused /*unused*/, 0, new string[] { });
                    // The configured home directory is not used; both the receive and the listing
                    // use homedir.
                    return ListPublicKeys(homedir);
                }
            }
            catch (Exception ex)
            {
                FensatecLogger.LogException(ex);
                return new List<PrimaryKey>();
            }
        }

        /// <summary>
        /// Summarizes the import status as a message. Any exception gives false with the
        /// exception's message as moreInfo.
        /// </summary>
        public static bool ImportPublicKeysFromServer(string publicKeys, out string moreInfo, string keyserver = @"hkp://pool.sks-keyservers.net:11371")
        {
            bool retVal;
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.KeyServer = keyserver;
                    gpgw.Command = Commands.ReceiveKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = publicKeys;
                    string unused;
                    gpgw.Execute(out unused /*unused*/, 0, new string[] { });
                    // Keys already present appear as unchanged, and that still counts as success.
                    moreInfo = EvalStatusInfoImport(gpgw.LastStatusString, out retVal);
                    GnuPGKeyList.SetPublicKeyListAsDirty();
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                moreInfo = ex.Message;
                FensatecLogger.LogException(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns true unless an exception occurs; gpg's output text becomes moreInfo.
        /// </summary>
        public static bool ExportPublicKeysToServer(string publicKeys, out string moreInfo,
            string keyserver = @"hkp://pool.sks-keyservers.net:11371")
        {
            bool returnCode = true;
            moreInfo = "";
            try
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseData);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.KeyServer = keyserver;
                    gpgw.Command = Commands.SendKeys;
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.KeyFilter = publicKeys;
                    string result;
                    gpgw.Execute(out result, 0, new string[] {});
                    if (returnCode)
                    {
                        moreInfo = result;
                    }
                }
            }
            catch (Exception ex)
            {
                returnCode = false;
                moreInfo = ex.Message;
                FensatecLogger.LogException(ex);
            }
            return returnCode;
        }

        /// <summary>
        /// Looks up the first secret key matching the fingerprint; "" when none matches.
        /// </summary>
        public static string CreateRevocationCertificate(string fingerprint, string reason = "")
        {
            var lstKeys = GnuPGKeyList.SecretKeys(fingerprint);
            if (lstKeys.Count > 0)
                return CreateRevocationCertificate(lstKeys[0], reason);
            return "";
        }

        /// <summary>
        /// Writes an armored revocation certificate to the temp folder and returns its path. With
        /// an empty key ID nothing runs and "" is returned.
        /// </summary>
        public static string CreateRevocationCertificate(PrimaryKey key, string reason = "", int reasonCategory = 0)
        {
            string keyId = key.ShortKeyID;
            string rvPath = string.Empty;
            if (!String.IsNullOrEmpty(keyId))
            {
                using (GnuPGWrapper gpgw = new GnuPGWrapper())
                {
                    GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                    gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                    gpgw.BinDirectory = gnuPGConf.BinDirectory;
                    gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                    gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                    gpgw.Command = Commands.CreateRevocationCertificate;
                    gpgw.AsciiArmor = true;
                    gpgw.Batch = false;
                    gpgw.Comment = GetCommentCallBack();
                    gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                    gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                    gpgw.Passphrase = gnuPGConf.Passphrase;
                    gpgw.PassphraseFileDescriptor = null;
                    gpgw.KeyFilter = keyId;
                    rvPath = FensatecFileDirectory.GetGpg4oTempPath() + 
                             PelreVelCommon.FilenameForKeyExport(key, PelreVelCommon.EFilenameTypeForExport.RevocationCertificate);
                    gpgw.OutputFile = rvPath;
                    string result;
                    // Answers in order: an empty line, "y", the reason category, the reason text,
                    // then a line break and "y", so an empty line ends the reason text before the
                    // final confirmation.
                    gpgw.Execute(out result, 0, new[] { "", @"y", reasonCategory.ToString(), reason, "\ny" });
                    string statusLog = gpgw.LastStatusString;
                    EvalPassphraseInfo(statusLog, true);
                    // As in SignPublicKey, failure (no GOOD_PASSPHRASE and a failing exit code)
                    // throws with the raw log.
                    string sOutput = EvalStatusInfoStr(statusLog, "GOOD_PASSPHRASE");
                    if (string.IsNullOrEmpty(sOutput) && gpgw.Exitcode != 0)
                        throw new GnuPGException(statusLog);
                }
            }
            return rvPath;
        }

        /// <summary>
        /// when called, must be called before each other export/import
        /// </summary>
        public static void ExportKeyringData(string gpgKeyringTempPath)
        {
            // Writes three files into gpgKeyringTempPath, which must already exist: owner trust as
            // otrust.txt, all public keys as public.key, and all secret keys as secret.key. No key
            // filter is set, so the whole keyring is exported. One wrapper serves all three runs,
            // and failures propagate.
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.ExportOwnertrust;
                gpgw.Batch = false;
                gpgw.ProcessTimeOutMilliseconds = gnuPGConf.GpgTimeout;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                string result;
                gpgw.Execute(out result, 0, new string[] {});
                // Owner trust is taken from Output, as no output file is set until the next step.
                File.WriteAllText(Path.Combine(gpgKeyringTempPath, "otrust.txt"), gpgw.Output);

                // The same wrapper is reused; only the command and the output file change for this
                // run.
                gpgw.Command = Commands.ExportPublicKey;
                gpgw.OutputFile = Path.Combine(gpgKeyringTempPath, "public.key");
                gpgw.Execute(out result, 0, new string[] {});

                // GnuPG 2 asks for the passphrase to export a protected secret key.
                gpgw.Passphrase = gnuPGConf.Passphrase;
                gpgw.Command = Commands.ExportSecretKey;
                gpgw.OutputFile = Path.Combine(gpgKeyringTempPath, "secret.key");
                gpgw.Execute(out result, 0, new string[] {});
            }
        }

        /// <summary>
        /// Imports the public keys, secret keys and owner trust from a temporary folder
        /// </summary>
        /// <param name="gpgKeyringTempPath">path to all the gpg stuff exported</param>
        public static void ImportKeyringData(string gpgKeyringTempPath)
        {
            // Reads the three files written by ExportKeyringData in the order public keys, secret
            // keys, owner trust. Each run has its own try, so one failure does not stop the rest.
            // Both key lists are marked dirty only when the owner-trust import succeeds.
            using (GnuPGWrapper gpgw = new GnuPGWrapper())
            {
                GnuPGWrapperConfig gnuPGConf = new GnuPGWrapperConfig(EGetData.BaseWithPassphrase);
                gpgw.LoggingMethod = new GnuPGWrapper.LoggingDelegate(FensatecLogger.LogString);
                gpgw.BinDirectory = gnuPGConf.BinDirectory;
                gpgw.GPGExecutable = gnuPGConf.GpgExecutable;
                gpgw.HomeDir = gnuPGConf.GpgHomeDir;
                gpgw.Command = Commands.ImportKeyFile;
                gpgw.Batch = false;
                gpgw.StatusFile = FensatecFileDirectory.GetGpgp4oTempFilename();
                string result;
                // No timeout is set on this wrapper, so every run uses the wrapper's own default.
                try
                {
                    gpgw.Execute(out result, 0, new[] {Path.Combine(gpgKeyringTempPath, "public.key")});
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
                // GnuPG 2 asks for the passphrase to import a protected secret key.
                gpgw.Passphrase = gnuPGConf.Passphrase;
                try
                {
                    gpgw.Execute(out result, 0, new[] {Path.Combine(gpgKeyringTempPath, "secret.key")});
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
                try
                {
                    // The command changes only for the third run; the first two both use the
                    // key-file import.
                    gpgw.Command = Commands.ImportOwnertrust;
                    gpgw.Execute(out result, 0, new[] {Path.Combine(gpgKeyringTempPath, "otrust.txt")});
                    GnuPGKeyList.SetKeyListsAsDirty();
                }
                catch (Exception ex)
                {
                    FensatecLogger.LogException(ex);
                }
            }
        }
    }
}
