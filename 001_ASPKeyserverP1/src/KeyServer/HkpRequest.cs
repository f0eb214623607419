/*
 * Carries the parameters of an HKP request, taken from the query string or given directly. Two
 * subclasses copy a request and add a result: the keys for an index, or the armored block for a
 * get.
 */
using System.Collections.Generic;
using System.Web;
using PelreVel;

namespace KeyServer
{
    public class HkpRequest
    {
        public HkpRequest(HttpContext cont)
        {
            HttpHelper helper = new HttpHelper(cont);
            Search = helper.GetParameter("search");
            Op = helper.GetParameter("op");
            MachineReadable = helper.HasOption("mr");
            // Only the exact value "on" turns these on, and any other value or a missing parameter
            // means false.
            Exact = helper.GetParameter("exact") == "on";
            ShowFingerprint = helper.GetParameter("fingerprint") == "on";
            NoModification = helper.HasOption("nm");
        }

        /// <summary>
        /// Machine-readable output and fingerprints default to on when built in code.
        /// </summary>
        public HkpRequest(string search, string op, bool exact, bool nm, bool mr = true, bool fingerprint = true)
        {
            Search = search;
            Op = op;
            Exact = exact;
            NoModification = nm;
            MachineReadable = mr;
            ShowFingerprint = fingerprint;
        }

        /// <summary>
        /// Copies every field; the subclasses use this to wrap an existing request.
        /// </summary>
        public HkpRequest(HkpRequest original)
        {
            Search = original.Search;
            Op = original.Op;
            MachineReadable = original.MachineReadable;
            Exact = original.Exact;
            ShowFingerprint = original.ShowFingerprint;
            NoModification = original.NoModification;
        }

        public string Search { get; protected set; }

        public string Op { get; protected set; }

        public bool MachineReadable { get; protected set; }

        public bool Exact { get; protected set; }

        public bool ShowFingerprint { get; protected set; }

        public bool NoModification { get; protected set; }

        /// <summary>
        /// A request needs both op and search to be valid.
        /// </summary>
        public bool IsValid()
        {
            return Op != null && Search != null;
        }

        /// <summary>
        /// The search without the "0x" that HKP clients put before key IDs.
        /// </summary>
        public string SearchWithoutHexPrefix
        {
            // Only a lower-case "0x" is stripped, for example "0x1234ABCD" becomes "1234ABCD". A
            // null Search throws here.
            get { return Search.StartsWith("0x") ? Search.Substring(2) : Search; }
        }

        /// <summary>
        /// Whether the search names the key exactly: its primary user ID, mail address, key IDs or fingerprint.
        /// </summary>
        public bool MatchesExactly(PrimaryKey key)
        {
            // Compares against the raw Search with exact, case-sensitive equality, so a search
            // still carrying "0x" matches no key ID.
            return key.UserID.Value == Search || key.UserID.MailAddress == Search || key.ShortKeyID == Search ||
                key.LongKeyID == Search || key.Fingerprint == Search;
        }
    }

    public class HkpRequestIndex : HkpRequest
    {
        public HkpRequestIndex(HkpRequest original, List<PrimaryKey> keys) : base(original)
        {
            Keys = keys;
        }

        public List<PrimaryKey> Keys { get; protected set; }
    }

    public class HkpRequestGet : HkpRequest
    {
        public HkpRequestGet(HkpRequest original, string keyBlock) : base(original)
        {
            KeyBlock = keyBlock;
        }

        public string KeyBlock { get; protected set; }
    }
}
