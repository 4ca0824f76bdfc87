/*
 * Runs an XML file through a compiled XSL stylesheet and returns the output as a string.
 * ConvertXmlToHtml opens the reader into a field, then loads the stylesheet, then transforms only
 * if both steps succeeded. GetHtmlContent depends on that field already being set. Failures are
 * reported to SITError and produce "".
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VeldaFen
{
    class XslTransformer
    {
        private XmlReader xmlReader;
        private XmlWriter xmlWriter;
        private StringWriter stringWriter;
        private string xslLanguageFileName = "";

        public XslTransformer(string xslLanguageFileName)
        {
            this.xslLanguageFileName = xslLanguageFileName;
        }

        /// <summary>
        /// Closes any reader or writer that is still held in a field when the object is finalized.
        /// </summary>
        ~XslTransformer()
        {
            if (xmlReader != null)
            {
                xmlReader.Close();
            }

            if (xmlWriter != null)
            {
                xmlWriter.Close();
            }

            if (stringWriter != null)
            {
                stringWriter.Close();
            }
        }

        public string ConvertXmlToHtml(string xmlFilePath, string xslFilePath)
        {
            XslCompiledTransform xslTransform = null;
            string htmlContent = "";
            xmlReader = GetXmlReader(xmlFilePath);
            xslTransform = LoadXslTemplate(xslFilePath);
            if ((xmlReader != null) && (xslTransform != null))
            {
                htmlContent = GetHtmlContent(xslTransform);
                xmlReader.Close();
            }

            return htmlContent;
        }

        private XmlReader GetXmlReader(string xmlFilePath)
        {
            XmlReader xmlReader = null;

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                // Ignore skips a DTD in the report. The default setting, Prohibit, would throw on
                // one.
                settings.DtdProcessing = DtdProcessing.Ignore;
                xmlReader = XmlReader.Create(xmlFilePath, settings);
            }
            catch (Exception e)
            {
                SITError.Instance.ReportError("Failed to create XML reader:\n" + e.Message);
            }

            return xmlReader;
        }

        private XslCompiledTransform LoadXslTemplate(string xslFilePath)
        {
            XslCompiledTransform xslTransform = null;
            try
            {
                xslTransform = new XslCompiledTransform();
                // The first argument enables the XSLT document() function and the second disables
                // embedded script blocks. The XmlUrlResolver lets the stylesheet resolve relative
                // imports and documents.
                XsltSettings settings = new XsltSettings(true, false);
                xslTransform.Load(xslFilePath, settings, new XmlUrlResolver());
            }
            catch (Exception e)
            {
                SITError.Instance.ReportError("Failed to load XSL template:\n" + e.Message);
                xslTransform = null;
            }

            return xslTransform;
        }

        private string GetHtmlContent(XslCompiledTransform xslTransform)
        {
            string htmlContent = "";

            try
            {
                XsltArgumentList xslArgs = new XsltArgumentList();
                // "lang-file" is passed only when a language file was given, so the stylesheet's
                // own default applies otherwise.
                if (xslLanguageFileName != "")
                {
                    xslArgs.AddParam("lang-file", "", xslLanguageFileName);
                }

                xslArgs.AddParam("embedVerificationPercentage", "", "true");
                xslArgs.AddParam("showAllTargetFiles", "", "true");

                // The UTF-8 override makes any XML declaration the writer emits name utf-8 instead
                // of the UTF-16 a plain StringWriter reports.
                stringWriter = new Utf8StringWriter();
                xmlWriter = XmlWriter.Create(stringWriter);
                xslTransform.Transform(xmlReader, xslArgs, xmlWriter, new XmlUrlResolver());
                htmlContent = stringWriter.ToString();

                if (SITSettings.ShouldHideSignature())
                {
                    htmlContent = RemoveStatementElement(htmlContent);
                }
            }
            catch (Exception e)
            {
                SITError.Instance.ReportError("Failed to generate HTML report from XML:\n" + e.Message);
            }

            return htmlContent;
        }

        /// <summary>
        /// Removes the signature block by matching a div tag whose attributes contain "class" and
        /// then "statement". The greedy match runs up to the last
        /// "Supervisor&lt;/div&gt;&lt;/div&gt;" on the same line, since "." does not match
        /// newlines. For example, '&lt;div class="statement"&gt;x
        /// Supervisor&lt;/div&gt;&lt;/div&gt;' becomes "".
        /// </summary>
        private static string RemoveStatementElement(string htmlDocument)
        {
            return Regex.Replace(htmlDocument,
                     @"<div[^>]*class[^>]*statement[^>]*>.*Supervisor</div></div>", "");
        }

        internal class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}
