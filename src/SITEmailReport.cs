/*
 * Emails an XML report file, using the addresses, SMTP server and login that SITSettings holds for
 * the given product. Recipients come from the argument or, if it is empty, from settings, and CC
 * addresses always come from settings. The file is attached and its path is used as the body.
 * Returns 1 on success, and 0 when no recipient is configured or any step throws; exceptions are
 * logged.
 */
using System;

using System.Net;
using System.Net.Mail;



namespace VeldaFen
{
    class SITEmailReport
    {
        public static int EmailReport(String strToAddress, String strProductName, String strXMLFilePath)
        {
            int result = 1;
            try
            {
                MailMessage mailMessage = new MailMessage();
                
                if(SITSettings.GetMailFromAddress(strProductName).Length > 0)
                {
                    mailMessage.From = new MailAddress(SITSettings.GetMailFromAddress(strProductName), strProductName);
                }
                // An empty argument falls back to the configured To address. If that is empty too,
                // nothing is sent and 0 is returned.
                if (strToAddress.Length < 1)
                {
                    strToAddress = SITSettings.GetMailToAddress(strProductName);
                }
                if (strToAddress.Length < 1)
                {
                    return 0;
                }

                // mail to list
                String[] arrayOfToAddresses = strToAddress.Split(new char[] { ' ', ',', ';', ':' });
                // Separators may repeat, so empty pieces from the split, such as the one between
                // ", " in "a@x, b@x", are skipped.
                for (int i = 0; i != arrayOfToAddresses.Length; ++i)
                {
                    if (arrayOfToAddresses[i].Length > 0)
                    {
                        mailMessage.To.Add(arrayOfToAddresses[i]);
                    }
                }

                // mail cc list
                String[] arrayOfCCToAddresses = SITSettings.GetMailCCAddress(strProductName).Split(new char[] { ' ', ',', ';', ':' });
                for(int i = 0;i != arrayOfCCToAddresses.Length; ++i)
                {
                    if (arrayOfCCToAddresses[i].Length > 0)
                    {
                        mailMessage.CC.Add(arrayOfCCToAddresses[i]);
                    }
                }

                mailMessage.Subject = strProductName + " Report";

                mailMessage.Body = strXMLFilePath;
                
                Attachment attachment = new Attachment(strXMLFilePath);
                mailMessage.Attachments.Add(attachment);

                SmtpClient smtpClient = new SmtpClient(SITSettings.GetMailSmtpServer(strProductName));
                
                /* if we have username and password provided. override default network credentials. */
                if ((SITSettings.GetMailLogin(strProductName) != null && SITSettings.GetMailLogin(strProductName).Length > 0) ||
		    (SITSettings.GetMailPassword(strProductName) != null && SITSettings.GetMailPassword(strProductName).Length > 0))
                {
                    // Explicit credentials are used when either the login or the password is set;
                    // otherwise the process's default network credentials are sent.
                    smtpClient.Credentials = new NetworkCredential(SITSettings.GetMailLogin(strProductName), SITSettings.GetMailPassword(strProductName));
                }
                else
                {
                    smtpClient.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                try
                {
                    smtpClient.Send(mailMessage);
                }
                catch (Exception ex)
                {
                    SITLog.Instance.AddLogRow(1, "EmailReport " + strXMLFilePath + " " + ex.ToString());
                    result = 0;
                }

                // Disposing the attachment releases the file handle. This runs even when the send
                // fails, because that exception is caught just above.
                attachment.Dispose();
            }
            catch (Exception ex)
            {
                SITLog.Instance.AddLogRow(1, "EmailReport " + strXMLFilePath + " " + ex.ToString());
                result = 0;
            }

            return result;
        }
    }
}
