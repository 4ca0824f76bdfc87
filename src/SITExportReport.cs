/*
 * Posts report XML to the configured server's export endpoint and returns the server's answer
 * through strExportedReport. The file and string entry points both reduce to a byte array, which
 * ExportReportBytes adds under the form parameter xmlRequest and posts as multipart data. The
 * request uses HTTP Basic authentication and a timeout taken from settings. The result is 200 on
 * success, a negative code for local failures, or the HTTP status when the server answers with an
 * error; in that case the error body is still copied out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace VeldaFen
{
    class SITExportReport
    {
        /* Export Report By XML File, returns 200 if successful, otherwise an error code */
        public Int32 ExportReportByXMLFile(String strProductName,String strXMLFilePath, ref String strExportedReport)
        {
            /* read file to data byte array */
            byte[] data;
            // Any failure opening or reading the file returns -4 before any network work is done.
            try
            {
                FileStream fileStream = new FileStream(strXMLFilePath, FileMode.Open, FileAccess.Read);
                data = new Byte[fileStream.Length];
                fileStream.Read(data, 0, data.Length);
                fileStream.Close();
            }
            catch (Exception)
            {
                return -4;
            }

            return ExportReportBytes(strProductName, data, ref strExportedReport);
        }

        /* Export Report By XML String, returns 200 if successful, otherwise an error code */
        public Int32 ExportReportByXMLString(String strProductName, String strSearchXML, ref String strExportedReport)
        {
            Byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(strSearchXML);
            return ExportReportBytes(strProductName, data, ref strExportedReport);
        }

        /// <summary>
        /// Returns -1, -2 or -3 when the server address, user name or password is missing from
        /// settings, and -5 when no HTTP request can be created. A WebException with a response
        /// returns its HTTP status, one without a response returns -10, and any other exception
        /// returns -20.
        /// </summary>
        public Int32 ExportReportBytes(String strProductName, byte[] data, ref String strExportedReport)
        {
            /* Search With Garrovia MC server address */
            String strFQDN = SITSettings.GetServerAddress(strProductName);
            if (strFQDN == null || strFQDN.CompareTo("") == 0)
            {
                return -1;
            }

            String strUserName = SITSettings.GetMCUserName(strProductName);
            if (strUserName == null || strUserName.CompareTo("") == 0)
            {
                return -2;
            }

            String strPassword = SITSettings.GetMCPassword(strProductName);
            if (strPassword == null || strPassword.CompareTo("") == 0)
            {
                return -3;
            }

            Dictionary<string, object> postParameters = new Dictionary<string, object>();

            /* XML erase report */
            postParameters.Add("xmlRequest", new FileParameter(data, "garroviaXML", "application/xml"));

            /* POST */
            /* add /rest-service/report/export/xml to FQDN if not ending "/" end with "/" */
            String strRequestURL = strFQDN;
            if (!strRequestURL.EndsWith("/"))
            {
                strRequestURL += "/";
            }
            strRequestURL += "rest-service/report/export/xml";

            string _UserAgent = "VeldaFen";

            try
            {
                String boundary = "-----------------------------28947758029299";
                // The boundary in the Content-Type header must be the same string the multipart
                // body is built with, or the server cannot split the parts.
                String contentType = "multipart/form-data; boundary=" + boundary;

                Byte[] formData = SITSendReport.GetMultipartFormData(postParameters, boundary);

                // Create request and receive response
                HttpWebRequest webRequest;
                try
                {
                    webRequest = WebRequest.Create(strRequestURL) as HttpWebRequest;
                    if (webRequest == null)
                    {
                        /* error -5 */
                        return -5;
                    }
                }
                catch (Exception)
                {
                    /* error -5 */
                    return -5;
                }

                // use the TLS versions the system allows
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

                // The setting is in seconds, while HttpWebRequest.Timeout expects milliseconds.
                webRequest.Timeout = (int)SITSettings.GetMCTimeout(strProductName) * 1000;

                webRequest.Method = "POST";
                webRequest.ContentType = contentType;
                webRequest.UserAgent = _UserAgent;
                webRequest.CookieContainer = new CookieContainer();
                // ContentLength must equal the number of bytes written to the request stream
                // below.
                webRequest.ContentLength = formData.Length;

                CredentialCache myCredentialCache = new CredentialCache();
                myCredentialCache.Add(new Uri(strRequestURL), "Basic", new NetworkCredential(strUserName, strPassword));
                webRequest.Credentials = myCredentialCache;

                webRequest.Accept = "*/*";

                // This header sends the Base64 of "user:password" with the first request, instead
                // of waiting for a challenge that the credential cache alone would answer.
                webRequest.Headers.Add("Authorization", "Basic "
                    + Convert.ToBase64String(new System.Text.ASCIIEncoding().GetBytes(strUserName + ":" + strPassword)));

                // Send the form data to the request.
                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(formData, 0, formData.Length);
                    requestStream.Close();
                }

                // GetResponse throws WebException for error statuses, so reaching the lines after
                // it means the server returned a success status.
                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();

                String result = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                /* export report */
                strExportedReport = result;

                httpWebResponse.Close();
            }
            catch (WebException we)
            {
                we.ToString();
                // When there is a response, its body is still copied into strExportedReport and
                // its status code is returned, for example 401 when the credentials are rejected.
                HttpWebResponse httpWebResponse = (HttpWebResponse)we.Response;
                if (httpWebResponse != null)
                {
                    Stream stream = httpWebResponse.GetResponseStream();
                    if (stream != null)
                    {
                        StreamReader readStream = new StreamReader(stream);
                        if (readStream != null)
                        {
                            String result = readStream.ReadToEnd();
                            /* parse erase report */
                            strExportedReport = result;
                        }
                    }
                    HttpStatusCode httpStatusCode = httpWebResponse.StatusCode;

                    if (httpWebResponse != null)
                    {
                        httpWebResponse.Close();
                    }
                    return (int)httpStatusCode;
                }
                return -10;
            }
            catch (Exception ex)
            {
                ex.ToString();
                return -20;
            }

            // Success returns a fixed 200, whatever success status the server actually sent.
            return 200;
        }
    }
}
