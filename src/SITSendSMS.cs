/*
 * Sends a text message through an HTTP service by putting the customer id, recipient, message,
 * version and product id into a URL-encoded form string. SendSMS builds that string with
 * EncodeAndAddItem, which percent-encodes each value through EncodeURL, and sends it as a GET
 * query. It returns a single text: the response body on HTTP 200, otherwise a status description
 * or an exception message.
 */
namespace VeldaFen
{
    using System;
    using System.Net;
    using System.IO;
    using System.Text;

    class SITSendSMS
    {
        /// <summary>
        /// HTTP errors and timeouts come back as text rather than as exceptions, so the caller has
        /// to interpret the returned string.
        /// </summary>
        public static string SendSMS(string CustomerID, string ProductID, string Version, string To, string Message)
        {

            string uri = "http://sms.example/sendsms.asp";

            // 180 seconds, given in milliseconds as HttpWebRequest.Timeout expects.
            int timeout = 180 * 1000;

            HttpWebRequest webRequest = null;
            HttpWebResponse webResponse = null;
            Uri targetUri = null;
            bool postMethod = false;

            string statusDescription = "";

            try
            {
                // set the data to be posted
                StringBuilder baseRequest = new StringBuilder();
                // The order of these calls fixes the query, e.g.
                // cid=12&to=...&message=Hi%20there&ver=5&prodid=28 for sample values.
                EncodeAndAddItem(ref baseRequest, "cid", CustomerID);
                EncodeAndAddItem(ref baseRequest, "to", To);
                EncodeAndAddItem(ref baseRequest, "message", Message);
                EncodeAndAddItem(ref baseRequest, "ver", Version);
                EncodeAndAddItem(ref baseRequest, "prodid", ProductID);

                if (postMethod)
                {
                    targetUri = new Uri(uri);
                    targetUri = new Uri(targetUri.Scheme + "://" + targetUri.Host + ":" + targetUri.Port + targetUri.PathAndQuery);
                    webRequest = (HttpWebRequest)WebRequest.Create(targetUri);
                    webRequest.Timeout = timeout;
                    webRequest.Method = "POST";
                    webRequest.ContentType = "application/x-www-form-urlencoded";

                    // create POST data and convert it to a byte array
                    webRequest.ContentLength = baseRequest.Length;

                    // write the new content
                    using (Stream post = webRequest.GetRequestStream())
                    {
                        byte[] newData = new UTF8Encoding().GetBytes(baseRequest.ToString());
                        post.Write(newData, 0, newData.Length);
                    }
                }
                else
                {
                    targetUri = new Uri(uri);
                    // The URI is rebuilt from scheme, host, explicit port and path, and the
                    // encoded data is appended after a '?'.
                    targetUri = new Uri(targetUri.Scheme + "://" + targetUri.Host + ":" + targetUri.Port + targetUri.PathAndQuery + "?" + baseRequest);
                    webRequest = (HttpWebRequest)WebRequest.Create(targetUri);
                    webRequest.Timeout = timeout;
                    webRequest.Method = "GET";
                }

                // get the response
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                HttpStatusCode statusCode = webResponse.StatusCode;
                statusDescription = webResponse.StatusDescription;
                // On 200 the response body replaces the status description as the return value.
                if (statusCode == HttpStatusCode.OK && webResponse != null)
                {
                    StreamReader rsp = new StreamReader(webResponse.GetResponseStream());

                    string strMsg = String.Empty;
                    if (rsp != null)
                    {
                        strMsg = rsp.ReadToEnd();
                    }

                    webResponse.Close();
                    statusDescription = strMsg;
                }

                webResponse.Close();
            }
            catch (WebException e)
            {
                // HttpWebRequest throws WebException for error statuses, so a server reply with an
                // error code is read here and its status description is returned.
                webResponse = (HttpWebResponse)e.Response;

                if (webResponse != null)
                {
                    statusDescription = webResponse.StatusDescription;
                    webResponse.Close();
                }
                else
                {
                    // The case that there is no response , ex. Timeout 
                    statusDescription = e.Message;
                }
            }
            catch (Exception ep)
            {
                statusDescription = ep.Message;
                // A null targetUri means the failure happened before the URI was built, so the
                // message points at the URL instead.
                if (targetUri == null)
                    statusDescription = "Could be caused by wrong url: " + uri;

                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }

            return statusDescription;
        }

        /// <summary>
        /// ref lets the method create the builder when it is null. '&amp;' is added only before the
        /// second and later items.
        /// </summary>
        private static void EncodeAndAddItem(ref StringBuilder baseRequest, string key, string dataItem)
        {
            if (baseRequest == null)
            {
                baseRequest = new StringBuilder();
            }
            if (baseRequest.Length != 0)
            {
                baseRequest.Append("&");
            }
            baseRequest.Append(key);
            baseRequest.Append("=");
            baseRequest.Append(EncodeURL(dataItem));
        }

        /// <summary>
        /// Everything except ASCII letters and digits is percent-encoded byte by byte in UTF-8,
        /// e.g. ' ' becomes "%20" and 'é' becomes "%C3%A9". A null input throws.
        /// </summary>
        private static string EncodeURL(string strString)
        {
            string strEncode = "";

            // Characters such as '-', '.', '_' and '~' are encoded too, e.g. "a-b" gives "a%2Db".
            foreach (byte c in Encoding.UTF8.GetBytes(strString))
            {
                if (c >= '0' && c <= '9' ||
                    c >= 'A' && c <= 'Z' ||
                    c >= 'a' && c <= 'z')
                {
                    strEncode += (char)c;
                    continue;
                }

                strEncode += "%" + c.ToString("X2");
            }

            return strEncode;
        }
    }

}
