/*
 * Reads query-string parameters, the comma-separated options parameter and url-encoded POST fields
 * for one HTTP context. The POST body is parsed on first use and kept for later calls.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;

namespace KeyServer
{
    public class HttpHelper
    {
        private NameValueCollection _postVariables;

        public HttpHelper(HttpContext context)
        {
            Context = context;
        }

        public string GetParameter(string paramName)
        {
            // A missing parameter gives null, which callers tell apart from an empty value.
            if (Context.Request.QueryString.AllKeys.Contains(paramName))
                return Context.Request.QueryString.Get(paramName);
            return null;
        }

        public bool HasOption(string option)
        {
            string options = GetParameter("options");
            if (options == null)
                return false;
            // The options value is split on commas and each part must equal the option exactly.
            // For example, "mr,nm" contains "nm", but "mr, nm" does not.
            string[] optionList = options.Split(new char[] { ',' });
            return optionList.Contains(option);
        }

        public string GetPostVariable(string key)
        {
            if (PostVariables == null)
                return null;
            if (!PostVariables.AllKeys.Contains(key))
                return null;
            return PostVariables.Get(key);
        }

        public NameValueCollection PostVariables
        {
            get
            {
                // The body is read only once, and only for POST. Other methods give null, so
                // GetPostVariable returns null for every key.
                if (_postVariables == null && Context.Request.HttpMethod == "POST")
                {
                    StreamReader reader = new StreamReader(Context.Request.InputStream);
                    _postVariables = HttpUtility.ParseQueryString(reader.ReadToEnd());
                }
                return _postVariables;
            }
        }

        protected HttpContext Context { get; set; }
    }
}
