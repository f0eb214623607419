/*
 * Splits a binary buffer into consecutive packets. Each PgpPacketInfo is read at the running
 * offset, kept if valid, and the offset advances by its total length. ToString lists the kept
 * packets one per line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PGPWhitespaceFixer
{
    public class PgpPacketParser
    {

        readonly List<PgpPacketInfo> _packets = new List<PgpPacketInfo>();

        public PgpPacketParser(byte[] byData)
        {
            var bAbort = false;
            uint currentlength = 0;
            PgpPacketInfo info;
            do
            {
                info = new PgpPacketInfo(byData, currentlength);
                if (info.IsValid())
                {
                    _packets.Add(info);
                    currentlength += info.GetTotalLength();
                    // A packet with zero data length is kept but ends the scan, so no bytes after
                    // it are read.
                    if (info.GetDataLength() == 0)
                    {
                        bAbort = true;
                    }
                }
            } while (info.IsValid() && !bAbort);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var packet in _packets)
            {
                sb.Append(packet.ToString()).Append(Environment.NewLine);
            }
            return sb.ToString();
        }
    }
}
