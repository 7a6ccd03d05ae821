/*
 * Converts between a URL query string and a NameValueCollection, URL-decoding values when parsing
 * and URL-encoding them when building.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Collections.Specialized;

namespace MomClientS
{
    public class HttpRequest
    {
        public HttpRequest()
        {
        }

        public static NameValueCollection parseURLQuery(string q)
        {
            NameValueCollection result = new NameValueCollection();
            // Example: "?a=1&b=x%20y&c&d=1=2" yields a="1" and b="x y"; "c" and "d=1=2" do not
            // split into exactly two parts and are dropped.
            foreach (var item in q.Split('&'))
            {
                var nameAndValue = item.Split('=');
                if (nameAndValue.Length == 2)
                {
                    // Removes every '?' from the name, not only a leading one; names are never
                    // URL-decoded.
                    nameAndValue[0] = nameAndValue[0].Replace("?", "");
                    result.Add(nameAndValue[0], HttpUtility.UrlDecode(nameAndValue[1]));
                }
            }
            return result;
        }

        public static string createQuery(NameValueCollection data)
        {
            StringBuilder result = new StringBuilder();
            foreach (string key in data.AllKeys)
            {
                // Only values are encoded, so {a: "x y"} gives "a=x+y&", with a trailing '&' after
                // the last pair.
                result.Append(key + "=" + HttpUtility.UrlEncode(data[key]) + "&");
            }
            return result.ToString();
        }
    }
}
