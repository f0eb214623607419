using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PGPWhitespaceFixer;

namespace PelreVel
{
    /// <summary>
    /// Class to parse pgp files of the following categories:
    /// Secret and public key files
    /// Encrypted files
    /// Signed files
    /// Signature files
    /// Revocations certificates (a special type of signature files)
    /// </summary>
    public class PGPFile
    {
        #region Definitions

        private const string cSecretKeyPacket = ":secret key packet:";
        private const string cPublicKeyPacket = ":public key packet:";
        private const string cSignaturePacket = ":signature packet:";
        private const string cEncDataPacket = ":encrypted data packet:";
        private const string cLiteralDataPacket = ":literal data packet:";
        private const string cCompressedPacket = ":compressed packet:";
        private const string cOnePassSigPacket = ":onepass_sig packet:";

        private const string cRevocationSigClass = "sigclass 0x20";
        /// <summary>
        /// This is a packet that is not really defined in pgp. A message
        /// that is signed by gpg contains this packet instead of version
        /// and other stuff.
        /// </summary>
        private const string cPacketSixtyThree = ":packet 63:";

        [Flags]
        private enum ContentFlags : byte
        {
            Unknown = 0x00,
            Encrypted = 0x01,
            Signed = 0x02,
            PublicKey = 0x04,
            SecretKey = 0x10,
            SignatureFile = 0x20,
            RevoCert = 0x40,
            Error = 0x80
        }

        private ContentFlags _contentFlags;
        private string _packetInfo = string.Empty;
        #endregion
        #region Properties
        public bool IsEncrypted
        {
            get { return _contentFlags.HasFlag(ContentFlags.Encrypted); }
        }

        public bool IsSigned
        {
            get { return _contentFlags.HasFlag(ContentFlags.Signed); }            
        }

        public bool IsSecretKey
        {
            get { return _contentFlags.HasFlag(ContentFlags.SecretKey); }            
        }

        /// <summary>
        /// Decryptable means that the content has to be decrypted or verified.
        /// Eighter the content is encrypted (symmetrically or asymmetrically) or signed.
        /// </summary>
        public bool IsDecryptable
        {
            get { return IsSigned || IsEncrypted; }
        }

        public bool IsPublicKey
        {
            get { return _contentFlags.HasFlag(ContentFlags.PublicKey); }            
        }

        public bool IsKeyFile
        {
            get { return IsSecretKey || IsPublicKey; }
        }

        public bool IsSignatureFile
        {
            get
            {
                return _contentFlags.HasFlag(ContentFlags.SignatureFile) && !IsKeyFile;                
            }
        }
        
        public bool IsUnknown
        {
            get { return !IsEncrypted && !IsSigned && !IsSecretKey && !IsPublicKey && !IsSignatureFile && !IsRevoCert; }
        }

        public bool IsRevoCert
        {
            get { return _contentFlags.HasFlag(ContentFlags.RevoCert); }
        }

        public static bool UseInternalPacketParser { get; set; }

        public string ReformattedContent { get; private set; }
        #endregion
        #region Constructors
        public PGPFile(FileInfo file): this(File.ReadAllBytes(file.FullName))
        {
        }

        public PGPFile(string text): this(Encoding.ASCII.GetBytes(text))
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="content">clearsigned message or binary data</param>
        public PGPFile(byte[] content)
        {
            string sContent = "";
            try
            {
                //Binary data has to start with "1XXXXXXX" where X is either 0 or 1
                if ((content[0] & 0x80) == 0x80)
                {
                    if (UseInternalPacketParser)
                    {
                        PGPWhitespaceFixer.PgpPacketParser packetParser = new PgpPacketParser(content);
                        _packetInfo = packetParser.ToString();
                    }
                    // The internal parser does not unpack compressed packets or know every packet
                    // type, so such output is replaced by the gpg packet listing, which sees
                    // inside them.
                    if (_packetInfo.Contains(cCompressedPacket) || _packetInfo.Contains("Unknown Packet Type 0x") || !UseInternalPacketParser)
                    {
                        _packetInfo = GnuPG.ListPackets(content, true);
                        FensatecTools.FensatecLogger.LogString("External PacketParser used: " + FormatPacketInfoForLog(_packetInfo), FensatecTools.FensatecLogger.EFensatecLogType.Debug, false, false);
                    }
                    else
                    {
                        FensatecTools.FensatecLogger.LogString("Internal PacketParser used: " + FormatPacketInfoForLog(_packetInfo), FensatecTools.FensatecLogger.EFensatecLogType.Debug, false, false);
                    }
                }
                else
                {
                    // The text is kept for the style check of signed messages, whichever parser lists
                    // the packets.
                    sContent = Encoding.ASCII.GetString(content);
                    if (UseInternalPacketParser)
                    {
                        var packetParser = new PGPWhitespaceFixer.PgpParserComplicated();
                        //check whether there are two armored blocks
                        var beginMarker = Regex.Escape("-----BEGIN");
                        var endMarker = Regex.Escape("-----END");
                        int beginCount = Regex.Matches(sContent, beginMarker).Count;
                        int endCount = Regex.Matches(sContent, endMarker).Count;
                        // One BEGIN and one END line means a single armored block. A clearsigned
                        // message has two BEGIN and one END, so it takes the multi-block path
                        // below.
                        if (beginCount + endCount == 2)
                        {
                            //this is the normal path
                            var block = new PgpBlock();
                            packetParser.Parse(sContent, block);
                            _packetInfo += block.ListPackets();
                            ReformattedContent = block.ToString();
                        }
                        else
                        {
                            var blocks = new List<PgpBlock>();
                            var data = new StringBuilder(sContent);
                            //begins of armor && ends of armor
                            var index = 0;
                            for (var i = 0; i < beginCount; i++)
                            {
                                var beginofarmor = sContent.IndexOf("-----BEGIN", index);
                                var endofarmor = sContent.IndexOf("-----END", index);
                                var endofendofarmor = sContent.IndexOf("\n", endofarmor);
                                // The last END line may end the text without a newline.
                                if (endofendofarmor < 0)
                                    endofendofarmor = sContent.Length;
                                // A clearsigned header starts a block whose text is not armor, so
                                // only the marker is recorded and the search jumps to the
                                // following BEGIN, the signature block.
                                if (sContent.IndexOf("-----BEGIN PGP SIGNED MESSAGE-----") == beginofarmor)
                                {
                                    _packetInfo += "\n "+cPacketSixtyThree;
                                    // Adding 5 steps past the current "-----BEGIN" so the same
                                    // header is not found again.
                                    index = sContent.IndexOf("-----BEGIN", beginofarmor + 5);
                                }
                                else
                                {
                                    // The block runs from BEGIN through the end of its END line,
                                    // up to but not including the newline.
                                    var tmparmor = new char[(endofendofarmor - beginofarmor)];
                                    data.CopyTo(beginofarmor, tmparmor, 0, (endofendofarmor - beginofarmor));
                                    string sBlock = new string(tmparmor);
                                    var block = new PgpBlock();
                                    blocks.Add(block);
                                    packetParser.Parse(sBlock, block);                                    
                                    index = endofendofarmor;
                                }
                            }
                            foreach (var pgpBlock in blocks)
                            {
                                _packetInfo += pgpBlock.ListPackets();
                                ReformattedContent += pgpBlock.ToString();
                            }                            
                        }
                    }
                    // Only compressed packets force the external listing here; unlike the binary
                    // path, unknown packet types do not.
                    if (_packetInfo.Contains(cCompressedPacket) || !UseInternalPacketParser)
                    {
                        _packetInfo = GnuPG.ListPackets(content, true);
                        FensatecTools.FensatecLogger.LogString("External PacketParser used: " + FormatPacketInfoForLog(_packetInfo), FensatecTools.FensatecLogger.EFensatecLogType.Debug, false, false);
                    }
                    else
                    {
                        FensatecTools.FensatecLogger.LogString("Internal PacketParser used: " + FormatPacketInfoForLog(_packetInfo), FensatecTools.FensatecLogger.EFensatecLogType.Debug, false, false);
                    }
                }
            }
            catch
            {
                _contentFlags = ContentFlags.Error;
            }
            // Classification is skipped when nothing was listed, so the flags stay Unknown.
            if (_packetInfo != string.Empty && !_contentFlags.HasFlag(ContentFlags.Error))
            {
                EvalContentInfo(sContent);
            }
        }

        private string FormatPacketInfoForLog(string packetInfo)
        {
            packetInfo = packetInfo.Replace("\r\n\r\n", "\r\n").Trim();
            // Keeps the log line short: a listing longer than 100 characters is cut to its first
            // 99.
            if (packetInfo.Length > 100)
            {
                packetInfo = packetInfo.Substring(0, 99).Trim();
            }
            return packetInfo;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Flags are only ever OR-ed together, so one file can be, for example, both a public key
        /// and signed. Signed must be settled before the signature check, because a signature
        /// packet counts as a detached signature only when nothing marked the content as signed.
        /// </summary>
        private void EvalContentInfo(string scontent)
        {
            bool bPublicKey = _packetInfo.Contains(cPublicKeyPacket);
            if (bPublicKey)
                _contentFlags |= ContentFlags.PublicKey;

            bool bSecretKey = _packetInfo.Contains(cSecretKeyPacket);
            if (bSecretKey)
                _contentFlags |= ContentFlags.SecretKey;

            //The following packet types are specific for signed or encrypted binary files.
            if (_packetInfo.Contains(cOnePassSigPacket))
                _contentFlags |= ContentFlags.Signed;

            //Packet type 63 indicates that this is a normal ascii signed file.
            if (_packetInfo.Contains(cPacketSixtyThree))
            {
                // The packet 63 marker alone is not trusted; gpg must also report the text as
                // signed.
                var style = GnuPG.CheckPGPStyle(scontent, false);
                if (style == GnuPG.GPGInfo.Signed)
                {
                    _contentFlags |= ContentFlags.Signed;
                }
            }

            int iSignature = _packetInfo.IndexOf(cSignaturePacket);
            //If there is a signature and the content flags are not set to signed yet, then
            //this is a signature file and not a signed file
            if (iSignature != -1 && !_contentFlags.HasFlag(ContentFlags.Signed))
            {
                //search for a special signature type to identify
                //revocation certificates
                if (_packetInfo.Contains(cRevocationSigClass))
                {
                    _contentFlags |= ContentFlags.RevoCert;
                }                
                else
                {
                    _contentFlags |= ContentFlags.SignatureFile;
                }
            }

            if (_packetInfo.Contains(cEncDataPacket))
                _contentFlags |= ContentFlags.Encrypted;

            //If we haven't identified a file yet and there is a literaldatapacket, this might
            //be a normally signed file (so we have literaldatapacket instead of PacketSixtyThree) because
            //PandaPGP doesn't output PacketSixtyThree
            if (_contentFlags == ContentFlags.Unknown && _packetInfo.Contains(cLiteralDataPacket))
            {
                var style = GnuPG.CheckPGPStyle(scontent, false);
                if (style == GnuPG.GPGInfo.Signed)
                {
                    _contentFlags |= ContentFlags.Signed;
                }
            }
        }
        #endregion
    }
}
