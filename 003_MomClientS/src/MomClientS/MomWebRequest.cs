/*
 * Sends blocking HTTP requests for the client. One method issues a GET and returns the response
 * body as text, and the other form-posts UTF-8 data and returns the status code. Both build an
 * HttpWebRequest, have NetworkSetting adjust the default proxy for the target URL, set the client
 * user agent, and let any exception reach the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace MomClientS
{
    class MomWebRequest
    {
        /// <summary>
        /// Reads the whole body into one string; a status that GetResponse treats as an error
        /// surfaces as a WebException rather than as an empty result.
        /// </summary>
        public static String simpleHttpWebRequest(String url)
        {
            String readContents = "";
            try
            {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);

                NetworkSetting.it().UpdateDefaultProxy(url);
                web.UserAgent = Constants.MOM_USER_AGENT; //アプリケーション名を入れる userAgent could not be null
                HttpWebResponse res = (HttpWebResponse)web.GetResponse();

                using (Stream stream = res.GetResponseStream())
                {
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        readContents = sr.ReadToEnd();
                    }
                }
                res.Close();
            }
            catch
            {
                throw;
            }

            return readContents;
        }

        public static HttpStatusCode httpPostRequest(String url, String postData)
        {
            HttpStatusCode resStatus  = (HttpStatusCode)0; 
            try
            {
                HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);

                NetworkSetting.it().UpdateDefaultProxy(url);
                web.Method = "POST";
                web.UserAgent = Constants.MOM_USER_AGENT; //アプリケーション名を入れる userAgent could not be null
                web.ContentType = "application/x-www-form-urlencoded";

                byte[] bytes = Encoding.UTF8.GetBytes(postData);

                // ContentLength must be the UTF-8 byte count, not the character count: a postData
                // of "a=é" is 3 characters but 4 bytes.
                web.ContentLength = bytes.Length;
                // Sends the body at once instead of first waiting for a 100-Continue reply from
                // the server.
                web.ServicePoint.Expect100Continue = false;
                using (Stream stream = web.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush();
                    stream.Close();
                }

                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                {
                    resStatus = response.StatusCode;
                    // On 200 the body is read to its end and discarded, and only the status code
                    // is returned.
                    if (resStatus == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            return resStatus;
        }
    }
}
