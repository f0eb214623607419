/*
 * Answers machine-readable HKP lookups as plain text. The index and vindex ops list the keys the
 * caller may see, with an info line followed by a pub line and uid lines for each key. The get op
 * returns the armored key block as a .asc attachment, or 404 when there is none. Any other op gets
 * 501. The page refuses to be requested under its own .aspx path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using PelreVel;
using KeyServer;
using KeyServer.Authentication;
using KeyServer.KeyStorage;

namespace ASPKeyserverP1.pks
{
    public class Mrlookup : System.Web.UI.Page
    {
        private IKeyManager keyManager;

        public override void ProcessRequest(HttpContext context)
        {
            base.ProcessRequest(context);
            keyManager = new GPGKeyManager(new ADAuthorisationInfo(User));

            // A request for the page's own file path gets 404, so it answers only when reached
            // through another address.
            if (context.Request.RawUrl.Split('?')[0] == "/pks/mrlookup.aspx")
            {
                throw new HttpException(404, "Not found");
            }

            HkpRequest request = new HkpRequest(context);
            context.Response.ContentType = "text/plain";

            if (request.Op == "index" || request.Op == "vindex")
            {
                // Keys the caller may not see are dropped without a trace. The index shows only
                // results whose access result is Success.
                List<PrimaryKey> allowedKeys = new List<PrimaryKey>();
                List<Tuple<PrimaryKey, OpResult>> results = keyManager.Index(request);
                foreach (Tuple<PrimaryKey, OpResult> result in results)
                {
                    if (result.Item2 == OpResult.Success)
                    {
                        allowedKeys.Add(result.Item1);
                    }
                }

                HkpRequestIndex indexRequest = new HkpRequestIndex(request, allowedKeys);
                Global.WriteStringToResponse(GenerateIndex(indexRequest), context.Response);
                return;
            }

            if (request.Op == "get")
            {
                // Get returns null when nothing matches, and the ?. then gives a null key block,
                // which leads to the 404 below.
                HkpRequestGet getRequest = new HkpRequestGet(request, keyManager.Get(request)?.Item1);
                if (getRequest.KeyBlock != null)
                {
                    context.Response.ContentType = "application/pgp-keys";
                    // An empty search names the file allkeys.asc. Otherwise the search itself is
                    // used, for example 0x1234ABCD.asc.
                    string fileName = getRequest.Search == string.Empty ? "allkeys" : getRequest.Search;
                    context.Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ".asc");
                    Global.WriteStringToResponse(getRequest.KeyBlock, context.Response);
                    return;
                }
                context.Response.StatusCode = 404;
                WriteErrorDescription();
                return;
            }

            context.Response.StatusCode = 501;
            WriteErrorDescription();
        }

        protected void WriteErrorDescription()
        {
            Global.WriteErrorDescription(this.Context.Response);
        }

        /// <summary>
        /// For example, a count of 3 with the default version gives "info:1:3".
        /// </summary>
        protected string GenerateInfoLine(int count, string version = "1")
        {
            return string.Format("info:{0}:{1}", version, count);
        }

        /// <summary>
        /// The three trailing fields are always empty, so a user ID of "a:b" gives "uid:a%3Ab:::"
        /// plus a newline.
        /// </summary>
        protected string GenerateMrUidIndex(UserID uid)
        {
            // Escaped as data, so that a colon or percent sign in the user ID cannot split the record.
            return string.Format("uid:{0}:{1}:{2}:{3}\n", Uri.EscapeDataString(uid.ValueOriginal), string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Flags collect in the order r, d, e. A key that is revoked and past its expiry date gets
        /// "re", and a key with none of these states gets an empty field.
        /// </summary>
        protected string GenerateMrKeyIndex(PrimaryPublicKey key, bool withFingerPrint)
        {
            StringBuilder builder = new StringBuilder();
            string flags = string.Empty;
            if (key.Revoked)
                flags += "r";
            if (key.Disabled)
                flags += "d";
            if (key.ExpireDate < DateTime.Now)
                flags += "e";

            // Fields are the key ID (or fingerprint), the algorithm number, the key length, the
            // created and expiry Unix timestamps, and the flags.
            builder.AppendFormat("pub:{0}:{1}:{2}:{3}:{4}:{5}\n",
                withFingerPrint ? key.Fingerprint : key.LongKeyID,
                (int)key.Algorithm,
                key.KeyLength,
                Global.ToUnixTimestamp(key.CreateDate),
                Global.ToUnixTimestamp(key.ExpireDate),
                flags);

            builder.Append(GenerateMrUidIndex(key.UserID));
            foreach (UserID uid in key.AdditionalUserIDs)
            {
                builder.Append(GenerateMrUidIndex(uid));
            }
            return builder.ToString();
        }

        protected string GenerateIndex(HkpRequestIndex request)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(GenerateInfoLine(request.Keys.Count));
            // vindex always shows fingerprints; index shows them only when fingerprint=on was
            // sent.
            bool showFingerprint = request.ShowFingerprint || request.Op == "vindex";
            // The info count covers every key in the list, but only PrimaryPublicKey entries get a
            // pub record.
            foreach (object key in request.Keys)
            {
                if (key is PrimaryPublicKey)
                {
                    builder.Append(GenerateMrKeyIndex(key as PrimaryPublicKey, showFingerprint));
                }
            }
            return builder.ToString();
        }
    }
}
