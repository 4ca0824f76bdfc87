using System.IO;
using VeldaFen;
using Xunit;

public class HtmlReportTests
{
    private readonly string product = TestEnvironment.NewProduct();
    private readonly GarroviaXML5 reporter = TestEnvironment.NewReporter();

    private static string HtmlOf(string xmlPath)
    {
        return Path.ChangeExtension(xmlPath, ".html");
    }

    [Fact]
    public void CloseWritesHtmlWithTheValuesFilesAndStatement()
    {
        string xml = TestEnvironment.CloseSmallReport(reporter, product);
        string html = File.ReadAllText(HtmlOf(xml));
        Assert.Contains(reporter.GetReportUUID(), html);
        Assert.Contains(product, html);
        Assert.Contains("/nonexistent/a.txt", html);
        Assert.Contains("report_uuid", html);
        Assert.Contains("class=\"statement\"", html);

        TestEnvironment.SetGlobal("HideSignature", 1u);
        try
        {
            File.Delete(HtmlOf(xml));
            reporter.CreateStandaloneReport(xml);
            string hidden = File.ReadAllText(HtmlOf(xml));
            Assert.Contains(reporter.GetReportUUID(), hidden);
            Assert.DoesNotContain("class=\"statement\"", hidden);
            Assert.EndsWith("</body></html>", hidden.Trim());
        }
        finally
        {
            TestEnvironment.SetGlobal("HideSignature", 0u);
        }
    }

    [Fact]
    public void LabelsComeFromTheLanguageFile()
    {
        reporter.SetStandaloneReportLanguage("lang_en.xml");
        string html = File.ReadAllText(HtmlOf(TestEnvironment.CloseSmallReport(reporter, product)));
        Assert.Contains("Report ID", html);
        Assert.Contains("Erasure method", html);
        Assert.DoesNotContain(">report_uuid<", html);
    }

    [Fact]
    public void GivenHtmlFileIsCopiedAsItStands()
    {
        string given = Path.Combine(TestEnvironment.Folder, "given.html");
        File.WriteAllText(given, "<html><body>made by the caller</body></html>");
        reporter.CreateNewReport(product, "1", "", "");
        string xml = Path.Combine(TestEnvironment.Folder, "reports", "given-" + System.Guid.NewGuid().ToString("N") + ".xml");
        Assert.Equal(0, reporter.Close(xml, given));
        Assert.Equal("<html><body>made by the caller</body></html>", File.ReadAllText(HtmlOf(xml)));
    }

    [Fact]
    public void PdfSettingWritesNoHtmlAndWarns()
    {
        TestEnvironment.Set(product, "MakeReportIntoPdf", 1u);
        string xml = TestEnvironment.CloseSmallReport(reporter, product);
        Assert.True(File.Exists(xml));
        Assert.False(File.Exists(HtmlOf(xml)));
        Assert.Contains("Failed to create PDF erasure report", File.ReadAllText(TestEnvironment.LogFile));
    }
}
