using System;
using System.Linq;
using System.Text;

namespace PGPWhitespaceFixer {
    /// <summary>
    /// NOTE: OpenPGP packets can have two separate variations of length encoding 
    /// (among other format differences).
    /// </summary>
    class PgpPacketInfo {
        protected enum EPacketType {
            PKT_NONE = 0,
            PKT_PUBKEY_ENC = 1,
            PKT_SIGNATURE = 2,
            PKT_SYMKEY_ENC = 3,
            /* One-Pass Signature packet (old). */
            PKT_ONEPASS_SIG = 4,
            /* Secret (private) key big packet. */
            PKT_SECRET_KEY = 5,
            /* Public key big packet. */
            PKT_PUBLIC_KEY = 6,
            /* Secret subkey big packet. */
            PKT_SECRET_SUBKEY= 7,
            /* Compressed Data packet. */
            PKT_COMPRESSED = 8,
            /* Encrypted Data packet. */
            PKT_ENCRYPTED = 9,
            /* Marker packet. */
            PKT_MARKER = 10,
            /* Plaintext (literal) data packet. */
            PKT_PLAINTEXT = 11,
            /* Keyring structure notes (old). */
            PKT_RING_TRUST = 12,
            /* User ID packet. */
            PKT_USER_ID = 13,
            /* Public subkey packet. */
            PKT_PUBLIC_SUBKEY = 14,
            /* Old version of Comment packet. */
            PKT_OLD_COMMENT = 16,
            /* PGP's attribute packet. */
            PKT_ATTRIBUTE = 17,
            /* Integrity protected encrypted data packet.  */
            PKT_ENCRYPTED_MDC = 18,
            /* Modification detection code packet. */
            PKT_MDC = 19,
            /* Comment packet. */
            PKT_COMMENT = 61,
            /* Packet created by gpg for special purposes */
            PKT_GPG_CONTROL = 63,

            /*
              The following is NOT part of the standard and thus not
              included in any public key block.
            */

            /* Revocation Certificate packet.  */
            REVO_CERT = 102

        }


        internal const string cUnknownPacketType = "Unknown Packet Type 0x";

        protected enum ELengthBytes {
            eLB_Unknown = -1,
            eOld_1 = 1,
            eOld_2 = 2,
            eOld_4 = 4,

            eNew_1 = 1,
            eNew_2 = 2,
            eNew_5 = 5
        }

        
        bool _bValidPacket;
        byte _byPacketType;
        byte _byCompressionType = 0;
        UInt32 _uiPacketLength;
        UInt32 _uiHeaderLength;
        protected byte[] _byData = null;


        public PgpPacketInfo( byte[] byData, UInt32 uiOffset ) {

            // Needs at least three bytes from the offset, so the tag and up to two length bytes
            // can be read without further checks; shorter input leaves the packet invalid.
            if( uiOffset + 2 < byData.Length ) {
                // Bit 7 of the tag byte must be set in every OpenPGP packet header; otherwise this
                // is not a packet start.
                _bValidPacket = (byData[uiOffset] & 0x80) == 0x80;
                if( _bValidPacket ) {
                    _byPacketType = GetPacketType( byData[ uiOffset ] );

                    // Compressed packets skip length decoding, so header and data lengths stay
                    // zero and only the algorithm byte after the tag is kept.
                    if( _byPacketType == (byte)EPacketType.PKT_COMPRESSED ) {
                        _byCompressionType = byData[uiOffset + 1];
                    }
                    else {
                        _bValidPacket = CalcPacketLengths( byData, uiOffset );
                    }
                    
                    if( _bValidPacket ) {
                        // Widened to ulong so that offset plus a large decoded length cannot wrap
                        // and pass the bounds check.
                        if( (ulong)uiOffset + _uiHeaderLength + _uiPacketLength > (ulong)byData.Length ) {
                            _bValidPacket = false;
                        }
                    }

                    if( _bValidPacket ) {
                        // Holds a copy of the header and body only, so later reads index from zero
                        // rather than from the caller's offset.
                        _byData = new byte[_uiHeaderLength + _uiPacketLength];
                        Buffer.BlockCopy( byData, (int)uiOffset, _byData, 0, (int)(_uiHeaderLength + _uiPacketLength) );
                    }

                    if( _bValidPacket && _byPacketType == (byte)EPacketType.PKT_SIGNATURE ) {
                        int iVersion = GetSignatureVersion();
                        // The length-bytes code is -1 when unknown; the range checks below keep
                        // that case from reading outside the buffer.
                        long lSigClassBase = uiOffset + (int)GetNumberOfLengthBytes( byData, uiOffset );
                        if( iVersion == 4 ) {
                            // For version 4 the signature class is the byte right after the
                            // version; 0x20 marks a key revocation.
                            if( lSigClassBase + 2 >= 0 && lSigClassBase + 2 < byData.Length && byData[lSigClassBase + 2] == 0x20 ) {
                                // Shown as a signature with class 0x20.
                                _byPacketType = (byte)EPacketType.REVO_CERT;//display rev certs for debugging purposes
                            }
                        }else if( iVersion == 3 ) {
                            // Version 3 has a length byte before the class, so the class sits one
                            // byte further than in version 4.
                            if( lSigClassBase + 3 >= 0 && lSigClassBase + 3 < byData.Length && byData[lSigClassBase + 3] == 0x20 ) {
                                _byPacketType = (byte)EPacketType.REVO_CERT;//display rev certs for debugging purposes
                            }
                        } else {
                            // Any other version replaces the packet type with the version number
                            // itself, so a zero version shows as the reserved type.
                            _byPacketType = (byte)iVersion;
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Gets the signature version.
        /// </summary>
        /// <returns>The number of the version.</returns>
        public byte GetSignatureVersion() {
            if( _byData == null || _byData.Length == 0 ) {
                return 0;
            }
            // Assumes one tag byte plus the length bytes, so the version is the first body byte;
            // with an unknown length code of -1 this reads index 0.
            int iIndex = (byte)GetNumberOfLengthBytes(_byData,0) + 1;
            return iIndex < _byData.Length ? _byData[ iIndex ] : (byte)0;
        }

        public bool IsValid() { return _bValidPacket; }
        
        /// <summary>
        /// Both parts are at most a few GB, but the sum is not checked for UInt32 overflow here.
        /// </summary>
        public UInt32 GetTotalLength() { return _uiPacketLength + _uiHeaderLength; }
        public UInt32 GetDataLength() { return _uiPacketLength; }
        public UInt32 GetHeaderLength() { return _uiHeaderLength; }


        public override string ToString() {
            StringBuilder o_sb = new StringBuilder();
            o_sb.Append( GetPacketTypeString( _byPacketType ) ).Append( Environment.NewLine );
            o_sb.Append( "Length " ).Append( _uiPacketLength.ToString() ).Append( Environment.NewLine );
            
            return o_sb.ToString();
        }



        protected bool IsNewPacketFormat( byte byFirstByte ) {
            return ( byFirstByte & 0x40 ) == 0x40;
        }

        protected ELengthBytes GetNumberOfLengthBytes( byte[] byData, UInt32 uiOffset ) {
            ELengthBytes o_eLengthBytes = ELengthBytes.eLB_Unknown;

            if( IsNewPacketFormat( byData[uiOffset] ) ) {
                // New format takes its length bytes from the first length octet, as
                // CalcPacketLengths does; the low bits of the tag belong to the tag number.
                int iByte = byData[uiOffset + 1];
                if( iByte < 192 ) o_eLengthBytes = ELengthBytes.eNew_1;
                else if( iByte < 224 ) o_eLengthBytes = ELengthBytes.eNew_2;
                else if( iByte == 255 ) o_eLengthBytes = ELengthBytes.eNew_5;

            } else {
                switch( byData[uiOffset] & 3 ) {//Cut off the first 6 bits
                    case 0: o_eLengthBytes = ELengthBytes.eOld_1; break;
                    case 1: o_eLengthBytes = ELengthBytes.eOld_2; break;
                    case 2: o_eLengthBytes = ELengthBytes.eOld_4; break;
                    default: break;
                }
            }
            
            return o_eLengthBytes;
        }
        
        /// <summary>
        /// Decodes the length which is indicated after the packet type 
        /// and stores it in _uiPacketLength. This value indicates the length 
        /// of the actual value the packet contains
        /// </summary>
        protected bool CalcPacketLengths( byte[] byData, UInt32 uiOffset ) {
            bool bResult = true;

            if( IsNewPacketFormat( byData[uiOffset] ) ) {

                // One-octet form: values 0 to 191 are the length itself.
                if( byData[uiOffset + 1] < 192 ) {  //One octet length
                    _uiPacketLength = byData[uiOffset + 1];
                    _uiHeaderLength = 2;
                } else if( byData[uiOffset + 1] < 224 ) {   //Two octet length
                    // Two-octet form: for example 0xC5 0x10 gives (197-192)*256 + 16 + 192 = 1488.
                    _uiPacketLength = (UInt32)( ( byData[uiOffset + 1] - 192 ) * 256 + byData[uiOffset + 2] + 192 );
                    _uiHeaderLength = 3;
                } else if( byData[uiOffset + 1] == 255 ) {
                    // The outer check only promises three bytes, so the four length bytes need
                    // their own bounds check.
                    if( (ulong)uiOffset + 5 >= (ulong)byData.Length ) {
                        return false;
                    }
                    _uiPacketLength = (UInt32)( byData[uiOffset + 2] * 16777216 + byData[uiOffset + 3] * 65536 + byData[uiOffset + 4] * 256 + byData[uiOffset + 5] );
                    _uiHeaderLength = 6;
                } else { //partial lengths
                    byte byPacketType = GetPacketType( byData[uiOffset] );
                    if( byPacketType != (byte)EPacketType.PKT_PLAINTEXT && byPacketType != (byte)EPacketType.PKT_ENCRYPTED &&
                        byPacketType != (byte)EPacketType.PKT_ENCRYPTED_MDC && byPacketType != (byte)EPacketType.PKT_COMPRESSED ) {
                        bResult = false;

                    }
                    _uiPacketLength = 0;
                }

            } else {
                // Old format: the low two bits choose 1, 2 or 4 length bytes; type 3
                // (indeterminate) leaves both lengths zero and still returns true.
                switch( byData[uiOffset] & 3 ) {//Cut off the first 6 bits
                    case 0:
                        _uiPacketLength = byData[uiOffset + 1];
                        _uiHeaderLength = 2;
                        break;
                    case 1:
                        _uiPacketLength = (UInt32)( byData[uiOffset + 1] * 256 + byData[uiOffset + 2] );
                        _uiHeaderLength = 3;
                        break;
                    case 2:
                        // Four length bytes after the tag need five bytes from the offset, beyond
                        // the three checked by the caller.
                        if( (ulong)uiOffset + 4 >= (ulong)byData.Length ) {
                            return false;
                        }
                        _uiPacketLength = (UInt32)( byData[uiOffset + 1] * 16777216 + byData[uiOffset + 2] * 65536 + byData[uiOffset + 3] * 256 + byData[uiOffset + 4] );
                        _uiHeaderLength = 5;
                        break;
                    default:
                        break;
                }

            }

            return bResult;
        }

        protected byte GetPacketType( byte byFirstByte ) {
            if( IsNewPacketFormat( byFirstByte ) ) {
                // New format: the low six bits give tags 0 to 63.
                return (byte)( byFirstByte & 0x3F ); //Cut off the first 2 bits
            }
            //old format
            return (byte)( ( byFirstByte >> 2 ) & 0x0F ); //Cut off the first 2 bits
        }

        protected static string GetPacketTypeString( byte byPacket ) {
            switch( byPacket ) {
                case 0x0: return "Reserved - a packet tag MUST NOT have this value"; //( The first byte contains information about which type of packet it is and indicates if the packet is in old or new packet format )
                case 0x1: return ":pubkey enc packet:"; // Public-Key Encrypted Session Key Packet   {pubkey enc packet}
                case 0x2: return ":signature packet:";// Signature Packet                          {signature packet}
                case 0x3: return ":symkey enc packet:";// Symmetric-Key Encrypted Session Key Packet {symkey enc packet}
                case 0x4: return ":onepass_sig packet:";// One-Pass Signature Packet                {onepass_sig packet}
                case 0x5: return ":secret key packet:";// Secret-Key Packet                        {secret key packet}
                case 0x6: return ":public key packet:";// Public-Key Packet                        {public key packet}
                case 0x7: return ":secret sub key packet:";// Secret-Subkey Packet                 {secret sub key packet}
                case 0x8: return ":compressed packet:";// Compressed Data Packet                   {compressed packet}
                case 0x9: return ":encrypted data packet:";// Symmetrically Encrypted Data Packet   {encrypted data packet}
                case 0xA: return ":marker packet:";// Marker Packet
                case 0xB: return ":literal data packet:";// Literal Data Packet                    {literal data packet}
                case 0xC: return "Trust Packet";// Trust Packet
                case 0xD: return ":user ID packet:";// User ID Packet                             {user id packet}
                case 0xE: return ":public sub key packet:";// Public-Subkey Packet                 {public sub key packet}
                case 0x11: return "User Attribute Packet";
                case 0x12: return ":encrypted data packet:";// Symmetric Encrypt Packet - Data is partial length {encrypted data packet}
                case 0x13: return "Modification Detection Code Packet";// Packet 19;
                case 0x3F: return ":packet 63:";// Packet 63 Packet created by gpg for special purposes

                // Revocation certificate, not a standard packet type
                case 0x66: return ":signature packet: \nsigclass 0x20";
                default: return cUnknownPacketType + byPacket.ToString( "X" );
            }
        }


    }
}
