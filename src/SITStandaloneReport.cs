using System;
using System.Text;
using System.IO;

namespace VeldaFen
{
    class SITStandaloneReport
    {
        private const int PDF_CREATION_TIMEOUT_IN_SECONDS = 600;
        private rootReport xmlRootReport;
        private string productName = "";

        public SITStandaloneReport(rootReport xmlRootReport, string productName)
        {
            this.xmlRootReport = xmlRootReport;
            this.productName = productName;
        }

        /// <summary>
        /// Writes a warning to the console and a level-2 row to SITLog; no file is produced by this
        /// method.
        /// </summary>
        public void CreatePdfReport(string xmlFilePath, string xslLanguageFileName, string htmlFilePath = "")
        {
            string errorDescription = "Warning: Failed to create PDF erasure report";
            Console.WriteLine(errorDescription);
            SITLog.Instance.AddLogRow(2, errorDescription + ": Missing PDF generation DLLs.");
        }

        /// <summary>
        /// An empty htmlFilePath means the HTML comes from the XSL template; otherwise that file's
        /// text is used as is. Either way, the output goes next to the XML.
        /// </summary>
        public void CreateHtmlReport(string xmlFilePath, string xslLanguageFileName, string htmlFilePath = "")
        {
            string documentContent = "";

            // The output path is the XML path without its extension, and ".html" is added on save.
            // For example, "C:\r\report.xml" gives "C:\r\report" and then "C:\r\report.html".
            string targetFilePath = Path.Combine(Path.GetDirectoryName(xmlFilePath),
                                      Path.GetFileNameWithoutExtension(xmlFilePath));

            documentContent = GetHtmlReportContent(xmlFilePath, xslLanguageFileName, htmlFilePath);

            // An empty result covers a missing template, a failed transform and an unreadable HTML
            // file, because each of those paths returns "".
            if (documentContent.Length > 0)
            {
                try
                {
                    SaveHtmlReport(documentContent, targetFilePath + ".html");
                }
                catch (Exception e)
                {
                    string errorDescription = "Warning: Failed to create HTML erasure report";
                    Console.WriteLine(errorDescription + ": " + e.ToString());
                    SITLog.Instance.AddLogRow(2, errorDescription + ": " + e.ToString());
                }
            }
            else
            {
                string errorDescription = "Warning: Failed to create HTML erasure report";
                Console.WriteLine(errorDescription);
                SITLog.Instance.AddLogRow(2, errorDescription + ": html content is empty.");
            }
        }

        /// <summary>
        /// Returns "" when reading the given file fails, after reporting the error to SITError.
        /// </summary>
        private string GetHtmlReportContent(string xmlFilePath, string xslLanguageFileName, string htmlFilePath)
        {
            string htmlDocument = "";

            if (htmlFilePath == "")
            {
                htmlDocument = MakeHtmlReportFromXslTemplate(xmlFilePath, xslLanguageFileName);
            }
            else
            {
                try
                {
                    htmlDocument = File.ReadAllText(htmlFilePath);
                }
                catch (Exception e)
                {
                    SITError.Instance.ReportError("Failed to open file '" + htmlFilePath + "' for reading:\n" + e.Message);
                }
            }

            return htmlDocument;
        }

        private string MakeHtmlReportFromXslTemplate(string xmlFilePath, string xslLanguageFileName)
        {
            string htmlDocument = "";
            string templateFilePath = SITSettings.GetTemplateFilePath();

            // With no template path there is nothing to transform, so "" is returned and the
            // caller logs the empty-content warning.
            if (templateFilePath.Length == 0)
            {
                SITError.Instance.ReportError("Could not find template file path for creating a standalone report");
                return htmlDocument;
            }
                    
            XslTransformer xmlToXslTransformer = new XslTransformer(xslLanguageFileName);
            htmlDocument = xmlToXslTransformer.ConvertXmlToHtml(xmlFilePath, templateFilePath);

            string directory = Path.GetDirectoryName(templateFilePath);
            string urlPrefix = "file:///" + directory;

            htmlDocument = ReplaceFileNameWithFullPath(htmlDocument, urlPrefix, "report_style.css");
            htmlDocument = ReplaceFileNameWithFullPath(htmlDocument, urlPrefix, "top_bg.png");
            htmlDocument = ReplaceFileNameWithFullPath(htmlDocument, urlPrefix, "logo-garrovia-hi.png");  

            return htmlDocument;
        }

        private static string ReplaceFileNameWithFullPath(string text, string directory, string fileName)
        {
            return text.Replace(fileName, Path.Combine(directory, fileName));
        }

        private void SaveHtmlReport(string fileContent, string filePath)
        {
            Console.WriteLine("Saving the report as HTML: " + filePath);
            File.WriteAllText(filePath, fileContent, Encoding.UTF8);
        }
    }
}
