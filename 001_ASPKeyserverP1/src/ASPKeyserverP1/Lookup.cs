/*
 * Dispatches a lookup request to another page. Once HkpRequest.IsValid accepts the parsed
 * parameters, machine-readable requests and the get and delete operations go to mrlookup.aspx,
 * while index and vindex go to hrlookupindex.aspx. Any other operation gets status 501 and an
 * invalid request gets 400, each with a plain-text error description.
 */
using System.Linq;
using System.Web;
using System.Web.UI;
using KeyServer;

namespace ASPKeyserverP1
{
    public class Lookup: Page
    {
        public override void ProcessRequest(HttpContext context)
        {
            HkpRequest request = new HkpRequest(context);
            if (request.IsValid())
            {
                // The machine-readable flag is checked before the operation, so when it is set
                // even index and vindex are handled by mrlookup.aspx.
                if (request.MachineReadable)
                {
                    Server.Transfer("/pks/mrlookup.aspx");
                }
                else
                {
                    switch (request.Op)
                    {
                        case "index":
                        case "vindex":
                            Server.Transfer("/pks/hrlookupindex.aspx");
                            break;
                        case "get":
                            Server.Transfer("/pks/mrlookup.aspx");
                            break;
                        case "delete":
                        case "x-delete":
                            Server.Transfer("/pks/mrlookup.aspx");
                            break;
                        default:
                            Context.Response.ContentType = "text/plain";
                            Context.Response.StatusCode = 501;
                            global::KeyServer.Global.WriteErrorDescription(Context.Response);
                            break;
                    }
                }
            }
            else
            {
                Context.Response.ContentType = "text/plain";
                Context.Response.StatusCode = 400;
                global::KeyServer.Global.WriteErrorDescription(Context.Response);
            }
        }
    }
}
