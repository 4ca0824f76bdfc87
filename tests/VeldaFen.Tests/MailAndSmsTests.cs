using System.IO;
using System.Linq;
using VeldaFen;
using Xunit;

public class MailAndSmsTests
{
    private readonly string product = TestEnvironment.NewProduct();
    private readonly GarroviaXML5 reporter = TestEnvironment.NewReporter();

    private static string[] Mails()
    {
        string folder = Path.Combine(TestEnvironment.MailDir, "new");
        return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).ToArray() : new string[0];
    }

    [Fact]
    public void ReportIsMailedWithAttachmentToGivenAndCCAddresses()
    {
        string xml = TestEnvironment.CloseSmallReport(reporter, product);
        TestEnvironment.Set(product, "MailSmtpServer", "127.0.0.1");
        TestEnvironment.Set(product, "MailCCAddress", "cc1@example.com; cc2@example.com");
        TestEnvironment.Set(product, "MailFromAddress", "eraser@example.com");

        Assert.Equal(1, reporter.SendReportByEmail("boss@example.com", product, xml));

        string mail = Mails().Single(m => m.Contains(reporter.GetReportUUID().Substring(0, 8)) || m.Contains(Path.GetFileName(xml)));
        Assert.Contains("boss@example.com", mail);
        Assert.Contains("cc1@example.com", mail);
        Assert.Contains("cc2@example.com", mail);
        Assert.Contains("eraser@example.com", mail);
        Assert.Contains(product + " Report", mail);
        Assert.Contains("filename=" + Path.GetFileName(xml), mail.Replace("\"", ""));
    }

    [Fact]
    public void NoAddressMeansNoMail()
    {
        string xml = TestEnvironment.CloseSmallReport(reporter, product);
        TestEnvironment.Set(product, "MailSmtpServer", "127.0.0.1");
        int before = Mails().Length;
        Assert.Equal(0, reporter.SendReportByEmail("", product, xml));
        Assert.Equal(0, reporter.SendReportByEmail(null, product, xml));
        Assert.Equal(before, Mails().Length);

        TestEnvironment.Set(product, "MailToAddress", "configured@example.com");
        Assert.Equal(1, reporter.SendReportByEmail("", product, xml));
        Assert.Contains(Mails(), m => m.Contains("configured@example.com"));
    }

    [Fact]
    public void SmsReachesTheGatewayAndEmptyRecipientIsAnError()
    {
        string answer = reporter.SendSMS("C-77", "28", "5.2", "+358401234567", "Löschung fertig, 100% ✓");
        Assert.StartsWith("OK: message", answer);
        Assert.Contains("Löschung fertig, 100% ✓", answer);
        string record = File.ReadAllLines(Path.Combine(TestEnvironment.McStore, "sms.jsonl"), System.Text.Encoding.UTF8).Last();
        Assert.Contains("\"cid\": \"C-77\"", record);
        Assert.Contains("\"to\": \"+358401234567\"", record);
        Assert.Contains("\"message\": \"Löschung fertig, 100% ✓\"", record);
        Assert.Contains("\"ver\": \"5.2\"", record);
        Assert.Contains("\"prodid\": \"28\"", record);

        Assert.Equal("Error: the recipient is empty", reporter.SendSMS("C-77", "28", "5.2", "", "text"));
    }
}
