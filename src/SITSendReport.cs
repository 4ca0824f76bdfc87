/*
 * Uploads report documents to a configured server and returns an integer status, where 200 means
 * success and other values show where the attempt stopped. SendFile reads an XML file as UTF-8 and
 * passes its text to SendReportString, which resolves connection settings through
 * SITSettings.GetMCSettings and hands the transfer to the external uploadReport call.
 * SendReportBytes instead wraps raw bytes in a FileParameter, builds a multipart/form-data body
 * with GetMultipartFormData and posts it through HttpWebRequest with Basic credentials. Both paths
 * write progress and errors to the shared SITLog instance.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace VeldaFen
{
    class SITSendReport
    {
        /// <summary>
        /// Every instance logs through the same SITLog singleton; this class passes level 1 for
        /// settings errors and level 2 for progress rows.
        /// </summary>
        SITLog sitLog = SITLog.Instance;

        /// <summary>
        /// Returns a negative MCSettingsError value when configuration is incomplete, -12 when the
        /// file cannot be read, and otherwise the result of SendReportString. Settings are checked
        /// before the read, so a misconfigured product fails without touching the file.
        /// </summary>
        public int SendFile(string strProductName, string strXMLFilePath)
        {
            SITSettings.MCSettings settings = SITSettings.GetMCSettings(strProductName);
            if (settings.error != SITSettings.MCSettingsError.NONE)
            {
                string errMsg = settings.GetErrorDescription();
                sitLog.AddLogRow(1, "MC settings error: " + errMsg);
                return (int)settings.error;
            }

            string strXml;
            try
            {
                strXml = File.ReadAllText(strXMLFilePath, Encoding.GetEncoding("UTF-8"));
            }
            catch (Exception)
            {
                // Every read failure, whatever its cause, becomes -12, and the exception detail is
                // not logged.
                return -12;
            }

            sitLog.AddLogRow(2, "SendFile " + strProductName + " " + strXMLFilePath);
            // The file path travels on only as a label for the log row; the content itself is
            // passed as strXml.
            return SendReportString(strProductName, strXMLFilePath, strXml);
        }

        /// <summary>
        /// Settings are resolved again here so that callers passing report text directly, without
        /// SendFile, get the same validation and codes.
        /// </summary>
        public int SendReportString(string strProductName, string strFileName, string strReport)
        {
            sitLog.AddLogRow(2, "Sending report string for product " + strProductName + " " + strFileName);

            SITSettings.MCSettings settings = SITSettings.GetMCSettings(strProductName);
            if (settings.error != SITSettings.MCSettingsError.NONE)
            {
                string errMsg = settings.GetErrorDescription();
                sitLog.AddLogRow(1, "MC settings error: " + errMsg);
                return (int)settings.error;
            }

            int nRet = GarroviaApiLibrary.uploadReport((uint)MCAPI_ProductType.GarroviaOptical, settings.GetServerAddress(), settings.strUsername, settings.strPassword, strReport);
            sitLog.AddLogRow(2, "uploadReport result = " + nRet);

            // uploadReport's 0 becomes 200 to match the HTTP path. Its -1 becomes -13 so it cannot
            // be mistaken for NO_SERVERADDRESS_REGISTRY, which is also -1. Every other value
            // passes through unchanged.
            if (nRet == 0)
            {
                nRet = 200; // just to be compatible with old error codes
            }
            else if (nRet == -1)
            {
                nRet = -13;
            }

            return nRet;
        }

        /// <summary>
        /// Returns -1, -2 or -3 for a missing address, user name or password. It returns -5 when no
        /// HTTP request can be created, -11 when the reply body is not the expected
        /// acknowledgement, and the HTTP status when the server answers with an error. Other web
        /// failures give -10, any other exception gives -20, and success gives 200. Unlike
        /// SendReportString, the address is used as stored, without parsing.
        /// </summary>
        public int SendReportBytes(string strProductName, string strFileName, byte[] data)
        {
            // SITSettings.GetServerAddress reads the base key before the product subkey, the
            // reverse of the order GetStringSetting uses for the user name and password below.
            string strMCServerAddress = SITSettings.GetServerAddress(strProductName);
            if (strMCServerAddress == null || strMCServerAddress.CompareTo("") == 0)
            {
                return -1;
            }

            string strMCUserName = SITSettings.GetMCUserName(strProductName);
            if (strMCUserName == null || strMCUserName.CompareTo("") == 0)
            {
                return -2;
            }

            string strMCPassword = SITSettings.GetMCPassword(strProductName);
            if (strMCPassword == null || strMCPassword.CompareTo("") == 0)
            {
                return -3;
            }

            Dictionary <string, Object> xmlData = new Dictionary<string, Object>();
            xmlData.Add("xmlReport", new FileParameter(data, strFileName, "application/xml"));


            string serverAddress = strMCServerAddress;
            if (!serverAddress.EndsWith("/"))
                serverAddress += "/";
            serverAddress += "rest-service/report/upload";

            string useragent = "VeldaFen";

            try
            {
                // The Content-Type header and every part delimiter written by GetMultipartFormData
                // must use the same boundary, so both are derived from this one variable.
                string boundary = "-----------------------------28947758029299";
                string contenttype = "multipart/form-data; boundary=" + boundary;
                byte[] formData = GetMultipartFormData(xmlData, boundary);

	            // Create the web request  
                HttpWebRequest request;
                try
                {
                    request = WebRequest.Create(serverAddress) as HttpWebRequest;
                    if (request == null)
                    {
                        return -5;
                    }
                }
                catch (Exception)
                {
                    return -5;
                }

                // ServicePointManager settings are process-wide, so this callback and the protocol
                // choice also apply to later HTTPS connections elsewhere in the process;
                // SystemDefault lets the operating system pick the TLS version.
                ServicePointManager.ServerCertificateValidationCallback = new CertificateOverride().RemoteCertificateValidationCallback;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

                // GetMCTimeout returns seconds and Timeout expects milliseconds; the 300 second
                // default becomes 300000.
                request.Timeout = (int)SITSettings.GetMCTimeout(strProductName) * 1000;
                request.Method = "POST";
                request.ContentType = contenttype;
                request.UserAgent = useragent;

                request.CookieContainer = new CookieContainer();
                // ContentLength must match the bytes written below exactly, which is why the whole
                // body is built in memory first.
                request.ContentLength = formData.Length;

                CredentialCache mycache = new CredentialCache();
                mycache.Add(new Uri(serverAddress), "Basic", new NetworkCredential(strMCUserName, strMCPassword));
                request.Credentials = mycache;
                request.Accept = "*/*";
                // The explicit header sends the credentials with the first request, whereas the
                // credential cache alone only answers a 401 challenge. Example: user a and
                // password b encode a:b as YTpi.
                request.Headers.Add("Authorization", "Basic " +
                    Convert.ToBase64String(new System.Text.ASCIIEncoding().GetBytes(strMCUserName + ":"
                            + strMCPassword)));

                // Send binary data to webservice
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(formData, 0, formData.Length);
                    requestStream.Close();
                }

                // Get response
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                // Process response
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string webResponse = reader.ReadToEnd().Trim();
                response.Close();

                // Even a successful HTTP status counts as failure (-11) unless the trimmed body is
                // MC_REPORT_UPLOAD_OK.
                if (webResponse.CompareTo("MC_REPORT_UPLOAD_OK") != 0)
                {
                    return -11;
                }
            }
            catch (WebException ex)
            {
                ex.ToString();
                HttpWebResponse webResponse;
                // GetResponse throws for HTTP error statuses; when the server did reply, its
                // status code, such as 401 or 500, is returned, so callers can tell server replies
                // from the negative local codes.
                webResponse = (HttpWebResponse)ex.Response;
                if (webResponse != null)
                {
                    // It's an error...
                    Stream stream = webResponse.GetResponseStream();
                    if (stream != null)
                    {
                        StreamReader reader = new StreamReader(stream);
                        String errorString;
                        if (reader != null)
                        {
                            errorString = reader.ReadToEnd();
                        }
                    }
                    HttpStatusCode status = webResponse.StatusCode;
                    if (webResponse != null)
                    {
                        webResponse.Close();
                    }

                    return (int)status;
                }
                // No response at all, as with a refused connection, a timeout or a rejected
                // certificate, gives -10.
                return -10;
            }
            catch (Exception ex)
            {
                ex.ToString();
		        return -20;
            }

            return 200;
        }

        /// <summary>
        /// Builds the body in memory, one part per dictionary entry in enumeration order. Each part
        /// starts with a --boundary delimiter and holds either a file header followed by raw bytes
        /// or a plain field whose value is formatted with ToString. A closing --boundary-- line
        /// ends the body.
        /// </summary>
        public static byte[] GetMultipartFormData(Dictionary<string, object> postParameters, string boundary)
        {
            System.IO.Stream formDataStream = new System.IO.MemoryStream();

            // Add the parameters
            foreach (var param in postParameters)
            {
                // A file part gets no CRLF after its bytes; the footer's leading CRLF ends the
                // file data.
                if (param.Value is FileParameter)
                {
                    FileParameter fileToUpload = (FileParameter)param.Value;

                    // Add just the first part of this param, since we will write the file data directly to the Stream
                    string header = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\";\r\nContent-Type: {3}\r\n\r\n",
                        boundary,
                        param.Key,
                        (fileToUpload.FileName ?? param.Key),
                        (fileToUpload.ContentType ?? "application/octet-stream"));

                    byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                    formDataStream.Write(headerBytes, 0, headerBytes.Length);
                    formDataStream.Write(fileToUpload.File, 0, fileToUpload.File.Length);
                }
                else
                {
                    string postData = string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n",
                        boundary,
                        param.Key,
                        param.Value);
                    byte[] postDataBytes = Encoding.UTF8.GetBytes(postData);
                    formDataStream.Write(postDataBytes, 0, postDataBytes.Length);
                }
            }
    
            // Add the end of the request.  Start with a newline
            string footer = "\r\n--" + boundary + "--\r\n";
            // footer.Length counts characters, which equals the UTF-8 byte count only because the
            // footer and boundary are ASCII.
            formDataStream.Write(Encoding.UTF8.GetBytes(footer), 0, footer.Length);

            // Dump the Stream into a byte[]
            formDataStream.Position = 0;
            byte[] formData = new byte[formDataStream.Length];
            formDataStream.Read(formData, 0, formData.Length);
            formDataStream.Close();

            return formData;
        }

    }


    //form parameter protocol
    internal class FileParameter
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// The shorter constructors chain to the full one and leave FileName and ContentType null,
        /// which GetMultipartFormData replaces with defaults.
        /// </summary>
        public FileParameter(byte[] file) : this(file, null) { }
        public FileParameter(byte[] file, string filename) : this(file, filename, null) { }
        public FileParameter(byte[] file, string filename, string contenttype)
        {
            File = file;
            FileName = filename;
            ContentType = contenttype;
        }
    }

    // Accepts only certificates that pass the standard validation
   internal class CertificateOverride
    {
        /// <summary>
        /// SendReportBytes installs this as the process-wide validation callback, so returning
        /// false for any policy error makes that request, and any later HTTPS request in the
        /// process, fail with a WebException.
        /// </summary>
        public bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }

}
