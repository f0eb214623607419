/*
 * Handles an HKP key submission. The request is parsed into an HkpAdd and imported through
 * GPGKeyManager, using authorisation built from the current User. The outcome is written as plain
 * text, or as a redirect to the lookup index when the client asked for one and exactly one key
 * went in.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using KeyServer;
using KeyServer.Authentication;

namespace ASPKeyserverP1
{
    public class add : System.Web.UI.Page
    {
        public override void ProcessRequest(HttpContext context)
        {
            // The base call runs the normal page lifecycle first; the key handling below then
            // writes to the same response after it.
            base.ProcessRequest(context);
            
            KeyServer.KeyStorage.IKeyManager keyMgr = new KeyServer.KeyStorage.GPGKeyManager(new ADAuthorisationInfo(User));
            
            HkpAdd addrq = new HkpAdd(context);
            
            if (addrq.IsValid())
            {
                List<Tuple<PelreVel.PrimaryKey, KeyServer.KeyStorage.OpResult>> rs = keyMgr.Add(addrq);
                // Add returns null when the import reports no change, so that case and an empty
                // list both fall to the 422 branch.
                if(rs != null && rs.Count >= 1){
                    //Process response
                    Context.Response.ContentType = "text/plain";

                    // The redirect happens only for x-redirect=on with a single successful key;
                    // with several keys or any failure, the per-key text report is written
                    // instead.
                    if(Context.Request.QueryString.Get("x-redirect") == "on" && rs.Count == 1 && rs[0].Item2 == KeyServer.KeyStorage.OpResult.Success){
                        context.Response.Redirect("/pks/lookup?op=index&search=" + System.Web.HttpUtility.UrlEncode(rs[0].Item1.Fingerprint));
                        return;
                    }

                    foreach (Tuple<PelreVel.PrimaryKey, KeyServer.KeyStorage.OpResult> resp in rs)
                    {
                        if (resp.Item2 == KeyServer.KeyStorage.OpResult.Success)
                        {
                            Global.WriteStringToResponse("Successfully added" + resp.Item1.QualifiedNameAndKey + "\n", context.Response);
                        }
                        else
                        {
                            Global.WriteStringToResponse("Ading of " + resp.Item1.QualifiedNameAndKey + " failed because: " + resp.Item2.ToString() + "\n", context.Response);
                        }
                    }

                }else{
                    Context.Response.StatusCode = 422;
                    Global.WriteStringToResponse("This does not appear to be a key.", context.Response);
                    return;
                }
            }else{
                // An invalid request gets status 400 and a body such as "400\tDescription: "
                // followed by the response's status description.
                context.Response.StatusCode = 400;
                Global.WriteErrorDescription(context.Response);
            }
        }
    }
}
