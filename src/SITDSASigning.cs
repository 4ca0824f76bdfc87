/*
 * Signs and verifies report XML through the native SITDSA library. Before either operation the
 * report is cut down to a canonical form: the XML declaration and root tags are removed, the key,
 * integrity, user_data and garrovia_issue_report elements are removed with their contents, and
 * every whitespace character is stripped. The result is encoded as UTF-8 and passed to the native
 * sign or verify call. Signatures travel as ASCII strings, so the single-argument
 * VerifyDigitalSignature can read one back from the report's integrity element. Native failures
 * and exceptions are reported through the shared SITError instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace VeldaFen
{
    class SITDSASigning
    {
        /// <summary>
        /// Native status codes: only 0 is success. The wrappers start from 1, so an exception
        /// before the native call still ends as a failure.
        /// </summary>
        private const int SITDSA_RESULT_OK = 0;
        private const int SITDSA_RESULT_NOT_SET = 1;

        public enum Result
        {
            OK = SITDSA_RESULT_OK,
            FAIL = SITDSA_RESULT_NOT_SET
        }

        /// <summary>
        /// Native signer: data and szdata give the input bytes, sign is a caller-allocated buffer,
        /// and szsign receives how many bytes of it were written.
        /// </summary>
        [DllImport("SITDSA.dll")]
        static extern int SITDSASignXML([MarshalAs(UnmanagedType.LPArray)] byte[] data,
                                        UInt32 szdata, 
                                        [MarshalAs(UnmanagedType.LPArray)] byte[] sign, 
                                        out UInt32 szsign);

        [DllImport("SITDSA.dll")]
        static extern int SITDSAVerifyXML([MarshalAs(UnmanagedType.LPArray)] byte[] data, 
                                          UInt32 szdata, 
                                          [MarshalAs(UnmanagedType.LPArray)] byte[] sign);

        private SITError sitError = SITError.Instance;

        public Result GenerateDigitalSignature(String strReport, out String strDigitalSignature)
        {
            // These defaults leave a failure with an empty signature if any step below throws.
            Result result = Result.FAIL;
            strDigitalSignature = "";

            // The removal sequence and the whitespace strip must match
            // VerifyDigitalSignature(String, String) step for step. Any difference changes the
            // bytes that are signed, and every later verification then fails.
            try
            {
                // Remove xml, root, /root, key, key_identifier, integrity, user_data from strReport.
                strReport = RemoveTagFromXML(strReport, "?xml");
                strReport = RemoveTagFromXML(strReport, "root");
                strReport = RemoveTagFromXML(strReport, "/root");
                strReport = RemoveTagAndContainsFromXML(strReport, "key");
                strReport = RemoveTagFromXML(strReport, "key identifier");
                strReport = RemoveTagAndContainsFromXML(strReport, "integrity");
                strReport = RemoveTagAndContainsFromXML(strReport, "user_data");
                strReport = RemoveTagAndContainsFromXML(strReport, "garrovia_issue_report");
                // Strips every whitespace character, including spaces inside text and attribute
                // values, so reformatting the report does not change what is signed.
                strReport = Regex.Replace(strReport, @"\s", "");

                // Generate real digital signature.
                byte[] bDataSignature = new byte[512];
                // The native call gets a 512-byte buffer. On return szDataSignature holds the
                // count of bytes used, and only that many are decoded as ASCII into the signature.
                UInt32 szDataSignature = 512;
                result = this.SITDSASignXML(strReport, bDataSignature, out szDataSignature);
                strDigitalSignature = Encoding.ASCII.GetString(bDataSignature, 0, (int)szDataSignature);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return result;
        }


        public bool VerifyDigitalSignature(String strReport)
        {
            try
            {
                int nBegin = strReport.IndexOf("<integrity>");
                if (nBegin == -1)
                {
                    nBegin = strReport.IndexOf("<integrity ");
                }
                if (nBegin == -1)
                {
                    return false;
                }
                // Skips past the opening tag, attributes included. For example, with
                // "<integrity>ABC</integrity>" nBegin lands on A and nEnd on the closing tag, so
                // the substring is "ABC".
                nBegin = strReport.IndexOf('>', nBegin) + 1;

                int nEnd = strReport.IndexOf("</integrity>", nBegin);
                if (nEnd == -1)
                {
                    return false;
                }

                String strDigitalSignature = strReport.Substring(nBegin, nEnd - nBegin);
                // The report still contains the integrity element here. The overload removes it
                // before verifying, just as the signer did.
                return VerifyDigitalSignature(strReport, strDigitalSignature);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        public bool VerifyDigitalSignature(String strReport, String strDigitalSignature)
        {
            try
            {
                // Remove xml, root, /root, key, key_identifier, integrity, user_data from strReport.
                strReport = RemoveTagFromXML(strReport, "?xml");
                strReport = RemoveTagFromXML(strReport, "root");
                strReport = RemoveTagFromXML(strReport, "/root");
                strReport = RemoveTagAndContainsFromXML(strReport, "key");
                strReport = RemoveTagFromXML(strReport, "key identifier");
                strReport = RemoveTagAndContainsFromXML(strReport, "integrity");
                strReport = RemoveTagAndContainsFromXML(strReport, "user_data");
                strReport = RemoveTagAndContainsFromXML(strReport, "garrovia_issue_report");
                strReport = Regex.Replace(strReport, @"\s", "");

                // verify saved digital signature with report that doesn't have signature.
                if (SITDSAVerifyXML(strReport, Encoding.ASCII.GetBytes(strDigitalSignature)) == Result.OK)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Removes only the first matching opening tag, from its '&lt;' to the next '&gt;', and
        /// leaves the element's content and any closing tag in place. The name may be followed by
        /// '&gt;', a space or '='. Passing "/root" removes the closing root tag the same way.
        /// </summary>
        private String RemoveTagFromXML(String strXMLReport, String strTagToRemove)
        {
            int nBegin = strXMLReport.IndexOf("<" + strTagToRemove + ">");
            if (nBegin == -1)
            {
                nBegin = strXMLReport.IndexOf("<" + strTagToRemove + " ");
            }
            if (nBegin == -1)
            {
                nBegin = strXMLReport.IndexOf("<" + strTagToRemove + "=");
            }
            if (nBegin == -1)
            {
                return strXMLReport;
            }

            int nEnd = strXMLReport.IndexOf(">", nBegin) + 1;
            if (nEnd == -1)
            {
                return strXMLReport;
            }

            return strXMLReport.Remove(nBegin, nEnd - nBegin);
        }
        
        private String RemoveTagAndContainsFromXML(String strXMLReport, String strTagToRemove)
        {
            int nBegin = strXMLReport.IndexOf("<" + strTagToRemove + ">");
            if (nBegin == -1)
            {
                nBegin = strXMLReport.IndexOf("<" + strTagToRemove + " ");
            }
            if (nBegin == -1)
            {
                return strXMLReport;
            }

            int nEnd = strXMLReport.IndexOf("</" + strTagToRemove + ">", nBegin);
            if (nEnd == -1)
            {
                return strXMLReport;
            }

            // The tag length plus 3 covers "</", the name and ">". For example, "<key>x</key>"
            // gives nBegin 0 and nEnd 6, and 6 + 3 + 3 = 12 removes all 12 characters.
            return strXMLReport.Remove(nBegin, nEnd - nBegin + strTagToRemove.Length + 3);
        }

        /// <summary>
        /// Encodes the text as UTF-8, calls the native signer and maps its status to Result. A
        /// missing DLL, any other exception and any nonzero status are each reported.
        /// </summary>
        public Result SITDSASignXML(String data, [MarshalAs(UnmanagedType.LPArray)] Byte[] sign,
                                       out uint szsign)
        {
            int result = SITDSA_RESULT_NOT_SET;
            try
            {
                byte[] bData = Encoding.GetEncoding("UTF-8").GetBytes(data);

                result = SITDSASignXML(bData, Convert.ToUInt32(bData.Length), sign, out szsign);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError("SITDSA.dll could not be found.\n" +
                                     "Please reinstall the product.");
                szsign = 0;
            }
            catch (Exception ex)
            {
                SITLog.Instance.AddLogRow(1, ex.Message);
                szsign = 0;
            }

            if (result == SITDSA_RESULT_OK)
            {
                return Result.OK;
            }

            String strMessage = String.Format("Failed to sign XML report (error code: {0})", result);
            sitError.ReportError(strMessage);

            return Result.FAIL;
        }

        public Result SITDSAVerifyXML(String data, [MarshalAs(UnmanagedType.LPArray)] Byte[] sign)
        {
            int result = SITDSA_RESULT_NOT_SET;
            try
            {
                byte[] bData = Encoding.GetEncoding("UTF-8").GetBytes(data);
                result = SITDSAVerifyXML(bData, Convert.ToUInt32(bData.Length), sign);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError("SITDSA.dll could not be found.\n" +
                                     "Please reinstall the product.");
            }
            catch (Exception ex)
            {
                SITLog.Instance.AddLogRow(1, ex.Message);
            }

            if (result == SITDSA_RESULT_OK)
            {
                return Result.OK;
            }

            String strMessage = String.Format("Failed to verify XML report (error code: {0})", result);
            sitError.ReportError(strMessage);

            return Result.FAIL;
        }
    }
}
