/*
 * Checks how a GarroviaXML5 reporter hands closed reports to the management console set for a
 * product. It covers uploading and exporting reports, and keeping unsent ones in the sent-report
 * list until a later send delivers them. It also covers refusing bad addresses and credentials,
 * honouring the delete-after-upload and send-later settings, and returning licence and
 * missing-library failures as codes and messages instead of throwing. StoredWith and Listed check
 * the outcome from outside, through a console store folder and the list returned by
 * SITSentReportList.Instance().
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using VeldaFen;
using Xunit;

public class ManagementConsoleTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own product
    /// name and reporter.
    /// </summary>
    private readonly string product = TestEnvironment.NewProduct();
    private readonly GarroviaXML5 reporter = TestEnvironment.NewReporter();

    /// <summary>
    /// Counts the files in the store's reports folder that contain the text, so 1 means the report
    /// arrived exactly once; a store with no reports folder counts as 0 rather than throwing.
    /// </summary>
    private static int StoredWith(string store, string text)
    {
        string folder = Path.Combine(store, "reports");
        return Directory.Exists(folder) ? Directory.GetFiles(folder).Count(f => File.ReadAllText(f).Contains(text)) : 0;
    }

    /// <summary>
    /// Entries are compared by full path, so a relative path passed in is resolved before matching.
    /// </summary>
    private static bool Listed(string path)
    {
        return SITSentReportList.Instance().GetReportList().Any(e => e.strFilePath == Path.GetFullPath(path));
    }

    [Fact]
    public void ClosedReportIsUploadedAndExportedByItsValues()
    {
        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        string path = TestEnvironment.CloseSmallReport(reporter, product);
        string uuid = reporter.GetReportUUID();
        Assert.Equal(1, StoredWith(TestEnvironment.McStore, uuid));
        Assert.True(File.Exists(path));

        string exported = "";
        Assert.Equal(200, reporter.ExportReportByXMLString(product, "<request><report_uuid>" + uuid + "</report_uuid></request>", ref exported));
        Assert.Contains(uuid, exported);
        Assert.StartsWith("<reports>", exported);

        string request = Path.Combine(TestEnvironment.Folder, "request.xml");
        // A random UUID matches no stored report, yet the export still returns 200, just without
        // the uploaded report; a request file that does not exist gives -4 instead.
        File.WriteAllText(request, "<request><report_uuid>" + Guid.NewGuid() + "</report_uuid></request>");
        Assert.Equal(200, reporter.ExportReportByXMLFile(product, request, ref exported));
        Assert.DoesNotContain(uuid, exported);
        Assert.Equal(-4, reporter.ExportReportByXMLFile(product, request + ".missing", ref exported));
        Assert.NotEqual(System.Net.SecurityProtocolType.Tls, System.Net.ServicePointManager.SecurityProtocol);
    }

    [Fact]
    public void ReportThatCannotBeSentIsListedAndSentByTheNextSend()
    {
        // Nothing listens on this port until the server is started below, so the first close
        // cannot upload and leaves its report listed for later.
        const int port = 18091;
        string store = Path.Combine(TestEnvironment.Folder, "mc-" + port);
        TestEnvironment.SetMC(product, "http://127.0.0.1:" + port);
        string first = TestEnvironment.CloseSmallReport(reporter, product);
        string firstUuid = reporter.GetReportUUID();
        Assert.True(Listed(first));
        Assert.Contains("Could not connect", reporter.GetErrorMessage());

        using (System.Diagnostics.Process server = TestEnvironment.StartMCServer(port, store))
        {
            try
            {
                // With the server up, closing a second report is expected to deliver the listed
                // first one too, so both are stored exactly once and neither stays listed.
                string second = TestEnvironment.CloseSmallReport(reporter, product);
                Assert.Equal(1, StoredWith(store, firstUuid));
                Assert.Equal(1, StoredWith(store, reporter.GetReportUUID()));
                Assert.False(Listed(first));
                Assert.False(Listed(second));
            }
            finally
            {
                // Killed in finally so a failing assertion does not leave the process holding the
                // port.
                server.Kill();
            }
        }
    }

    [Fact]
    public void WrongCredentialsAndAddressesAreRefused()
    {
        string path = TestEnvironment.CloseSmallReport(reporter, product);
        Assert.Equal((int)SITSettings.MCSettingsError.NO_SERVERADDRESS_REGISTRY, reporter.SendReportToMC(product, path));
        Assert.Equal("No server address in registry", reporter.GetErrorMessage());

        TestEnvironment.SetMC(product, "ftp://127.0.0.1");
        Assert.Equal((int)SITSettings.MCSettingsError.UNSUPPORTED_PROTOCOL, reporter.SendReportToMC(product, path));

        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        TestEnvironment.Set(product, "MCPassword", "wrong");
        // The console's 401 comes back both as the return value and in the error message, and the
        // export call gets the same 401; the report stays listed until the right password sends it
        // with 200.
        Assert.Equal(401, reporter.SendReportToMC(product, path));
        Assert.Contains("401", reporter.GetErrorMessage());
        string exported = "";
        Assert.Equal(401, reporter.ExportReportByXMLString(product, "<request/>", ref exported));
        Assert.True(Listed(path));
        TestEnvironment.Set(product, "MCPassword", TestEnvironment.McPassword);
        Assert.Equal(200, reporter.SendReportToMC(product, path));
        Assert.False(Listed(path));
    }

    [Fact]
    public void DeleteAfterUploadAndSendLaterSettings()
    {
        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        // Flags are written as unsigned values, 1 for on and 0 for off.
        TestEnvironment.Set(product, "DeleteReportAfterUpload", 1u);
        string deleted = TestEnvironment.CloseSmallReport(reporter, product);
        Assert.Equal(1, StoredWith(TestEnvironment.McStore, reporter.GetReportUUID()));
        Assert.False(File.Exists(deleted));

        TestEnvironment.Set(product, "DeleteReportAfterUpload", 0u);
        // With send-later on, closing stores nothing on the console and only adds the report to
        // the list.
        TestEnvironment.Set(product, "DoNotSendReportToMCAtOnce", 1u);
        string later = TestEnvironment.CloseSmallReport(reporter, product);
        string laterUuid = reporter.GetReportUUID();
        Assert.Equal(0, StoredWith(TestEnvironment.McStore, laterUuid));
        Assert.True(Listed(later));
        // The persisted list file must not contain the console password, and reloading the list
        // must still give back the listed full path.
        Assert.DoesNotContain(TestEnvironment.McPassword, File.ReadAllText(Path.Combine(TestEnvironment.Folder, "reportindex.dat")));
        Assert.Contains(Path.GetFullPath(later), SITSentReportList.Instance().LoadList().ReportList.Select(e => e.strFilePath));

        // An explicit send of a different report is expected to deliver the listed one as well and
        // take it off the list.
        string now = TestEnvironment.CloseSmallReport(reporter, product);
        Assert.Equal(200, reporter.SendReportToMC(product, now));
        Assert.Equal(1, StoredWith(TestEnvironment.McStore, laterUuid));
        Assert.False(Listed(later));
    }

    /// <summary>
    /// A serializable type the report list has no use for; its deserialization constructor sets
    /// Made, which shows whether reading a file ever built one.
    /// </summary>
    [Serializable]
    private class Probe : ISerializable
    {
        public static bool Made;
        public Probe() { }
        private Probe(SerializationInfo info, StreamingContext context) { Made = true; }
        public void GetObjectData(SerializationInfo info, StreamingContext context) { }
    }

    [Fact]
    public void SentReportListReadsNoOtherTypes()
    {
        using (FileStream stream = File.Create(Path.Combine(TestEnvironment.Folder, "reportindex.dat")))
        {
            new BinaryFormatter().Serialize(stream, new Probe());
        }
        // A list file holding only a Probe must load as null without running Probe's
        // deserialization constructor, and saving the list afterwards still returns 1.
        Assert.Null(SITSentReportList.Instance().LoadList());
        Assert.False(Probe.Made);
        Assert.Equal(1, SITSentReportList.Instance().SaveList());
    }

    [Fact]
    public void MissingVendorLibraryIsReportedNotThrown()
    {
        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        string folder = Path.Combine(TestEnvironment.Folder, "no-vendor-library");
        Directory.CreateDirectory(folder);
        // Copies every file of the base directory except libGarroviaApiLibrary.so, so that library
        // cannot be found from the copied folder.
        foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith("libGarroviaApiLibrary.so")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
        }
        AppDomain domain = AppDomain.CreateDomain("no vendor library", null, new AppDomainSetup { ApplicationBase = folder });
        try
        {
            // The callback runs in the other domain, so values cross through SetData and GetData:
            // the product goes in, and GetMCTime's result comes out under time. The expected
            // result is an empty string plus a log line naming the missing library, not an
            // exception.
            domain.SetData("product", product);
            domain.DoCallBack(GetMCTimeInThisDomain);
            Assert.Equal("", domain.GetData("time"));
            Assert.Contains("GarroviaApiLibrary.dll could not be found", File.ReadAllText(TestEnvironment.LogFile));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Builds its own reporter inside the second domain instead of using the test's instance, which
    /// lives in the first.
    /// </summary>
    private static void GetMCTimeInThisDomain()
    {
        GarroviaXML5 inDomain = new GarroviaXML5();
        inDomain.SetCommandLineMode();
        AppDomain.CurrentDomain.SetData("time", inDomain.GetMCTime((string)AppDomain.CurrentDomain.GetData("product")));
    }

    [Fact]
    public void TimeAndSettingsOfTheMC()
    {
        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        string time = reporter.GetMCTime(product);
        long seconds;
        Assert.True(long.TryParse(time, out seconds), time);
        // The console time is Unix seconds and must lie within a minute of the local UTC clock;
        // for a product without a console address, the error text is returned in its place.
        Assert.InRange(seconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60);
        Assert.Equal("No server address in registry", reporter.GetMCTime(TestEnvironment.NewProduct()));

        string other = TestEnvironment.NewProduct();
        // An empty password is refused first, and an address without a scheme fails host parsing;
        // a full set of values saves with 0 and reads back with port 443 added and the password in
        // clear.
        Assert.Equal((int)SITSettings.MCSettingsError.EMPTY_PASSWORD, reporter.SaveAndEncryptMCSettings(other, 28, "https://mc.example", "user", ""));
        Assert.Equal((int)SITSettings.MCSettingsError.PARSE_HOST, reporter.SaveAndEncryptMCSettings(other, 28, "mc.example", "user", "pw"));
        Assert.Equal(0, reporter.SaveAndEncryptMCSettings(other, 28, "https://mc.example", "user", "pw"));
        SITSettings.MCSettings saved = SITSettings.GetMCSettings(other);
        Assert.Equal("https://mc.example:443", saved.GetServerAddress());
        Assert.Equal("pw", saved.strPassword);
    }

    [Fact]
    public void EveryLicenceCallIsRefusedWithItsReason()
    {
        TestEnvironment.SetMC(product, TestEnvironment.McUrl);
        // Starting values that every refused call must overwrite: remaining becomes 0 and expires
        // an empty string.
        uint remaining = 5;
        string expires = "x";
        Assert.True(reporter.GetRemainingLicenses(product, 28, ref remaining) < 0);
        Assert.Equal(0u, remaining);
        Assert.Contains("grants no licences", reporter.GetErrorMessage());
        Assert.True(reporter.ConsumeLicenses(product, 28, 1) < 0);
        Assert.True(reporter.ConsumeLicensesFromMC(product, 28, 1) < 0);
        Assert.True(reporter.GetRemainingLicensesFromMC(product, 28, ref remaining, TestEnvironment.McUrl, "a", "b") < 0);
        Assert.True(reporter.GetExpirationDateFromMC(product, 28, ref expires) < 0);
        Assert.Equal("", expires);
        Assert.Contains("grants no licences", reporter.GetErrorMessage());
        Assert.True(reporter.GetRemainingLicensesFromLocalHASP(product, 28, ref remaining) < 0);
        Assert.Contains("local licence key", reporter.GetErrorMessage());
        // A product with no console address gets the missing-address code instead of the licence
        // refusal.
        Assert.Equal((int)SITSettings.MCSettingsError.NO_SERVERADDRESS_REGISTRY, reporter.ConsumeLicensesFromMC(TestEnvironment.NewProduct(), 28, 1));
    }
}
