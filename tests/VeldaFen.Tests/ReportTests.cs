/*
 * Builds reports through a GarroviaXML5 reporter, closes them to a file and checks the resulting
 * XML by XPath. The checks cover where each kind of entry lands, how group paths with and without
 * an index resolve, and how file erasure entries are grouped into targets and subtargets. They
 * also check that the integrity signature breaks when signed content changes. Other tests cover
 * the two-step prepare and finalize write, dates carrying their own day's UTC offset, the optional
 * hardware section and the file-name helpers. Value returns null for a missing node, so an absent
 * entry can be asserted directly.
 */
using System;
using System.IO;
using System.Xml;
using VeldaFen;
using Xunit;

public class ReportTests
{
    private readonly string product = TestEnvironment.NewProduct();
    private readonly GarroviaXML5 reporter = TestEnvironment.NewReporter();

    private string NewPath()
    {
        // Each call gives a report path in a new subfolder that does not exist yet and has a space
        // in its name, so closing has to create the folder.
        return Path.Combine(TestEnvironment.Folder, "reports", "sub " + Guid.NewGuid().ToString("N"), "report.xml");
    }

    private static XmlDocument Load(string path)
    {
        XmlDocument doc = new XmlDocument();
        doc.Load(path);
        return doc;
    }

    private static string Value(XmlNode node, string xpath)
    {
        XmlNode found = node.SelectSingleNode(xpath);
        return found == null ? null : found.InnerText;
    }

    private const string Erasure = "/root/report/entries[@name='erasures']/entries[@name='erasure']";

    [Fact]
    public void ClosedReportHoldsEveryEntryAndASignatureThatBreaksWhenEdited()
    {
        string existing = Path.Combine(TestEnvironment.Folder, "erased.bin");
        // A real file of 1000 zero bytes, so the file erasure entry can take its times from disk,
        // such as the creation_time checked below.
        File.WriteAllBytes(existing, new byte[1000]);
        Assert.Equal(0, reporter.CreateNewReport(product, "5.2", "Legacy", "28"));
        Assert.Equal(0, reporter.AddCompanyInformationEntry("company", "Example Ltd"));
        string hw = reporter.AddHardwareGroupEntry("disk");
        // Group adders return the path of the new group with its 1-based index, and later calls
        // pass that path back to place entries under the group.
        Assert.Equal("hardware_report/disk[1]", hw);
        reporter.AddEntryToPath(hw, "uint", "size", "500107862016");
        reporter.AddEntryToPath(reporter.AddSoftwareGroupEntry("os"), "string", "name", "Debian");
        Assert.Equal("erasures/erasure[1]", reporter.AddErasureEntry());
        reporter.AddFileErasureEntry("Erasure File", existing, "Wipe", "C:", 3, "Successful", 512, 4, 2, "00:01", "s", "e", "");
        Assert.Equal(0, reporter.AddCustomFieldToLatestErasureEntry("Ticket", "HD-1"));
        Assert.Equal(0, reporter.AddUserData("Operator", "Name", "Ann"));
        XmlDocument fragment = new XmlDocument();
        fragment.LoadXml("<smart><attribute id=\"5\">0</attribute></smart>");
        // AddXMLNodeToPath returns the path it was given, and the element is placed under that
        // disk as it stands rather than as an entry.
        Assert.Equal("hardware_report/disk", reporter.AddXMLNodeToPath("hardware_report/disk", fragment.DocumentElement));

        string path = NewPath();
        Assert.Equal(0, reporter.Close(path, ""));

        Assert.Equal(path, reporter.GetFileName());
        XmlDocument doc = Load(path);
        Assert.Equal(reporter.GetReportUUID(), Value(doc, "/root/report/entry[@name='report_uuid']"));
        Assert.Equal(product, Value(doc, "/root/report/entries[@name='product']/entry[@name='name']"));
        Assert.Equal("Example Ltd", Value(doc, "/root/report/entries[@name='company_information']/entry[@name='company']"));
        Assert.Equal("500107862016", Value(doc, "/root/report/entries[@name='hardware_report']/entries[@name='disk']/entry[@name='size'][@type='uint']"));
        Assert.Equal("0", Value(doc, "/root/report/entries[@name='hardware_report']/entries[@name='disk']/smart/attribute[@id='5']"));
        Assert.Equal("Debian", Value(doc, "/root/report/entries[@name='software_report']/entries[@name='os']/entry"));
        Assert.Equal(reporter.GetAlgorithmName(3), Value(doc, Erasure + "/entry[@name='algorithm']"));
        Assert.Equal("HD-1", Value(doc, Erasure + "/entries[@name='custom_fields']/entry[@name='Ticket']"));
        Assert.NotNull(doc.SelectSingleNode(Erasure + "//entries[@name='file']/entry[@name='creation_time']"));
        Assert.Equal("Ann", Value(doc, "/root/user_data/entries[@name='Operator']/entry[@name='Name']"));
        // The integrity element holds 128 characters. Verification passes on the file as written
        // and after a user_data value is edited, but fails once report content changes.
        Assert.Equal(128, Value(doc, "/root/integrity").Length);

        SITDSASigning signing = new SITDSASigning();
        string xml = File.ReadAllText(path);
        Assert.True(signing.VerifyDigitalSignature(xml));
        Assert.True(signing.VerifyDigitalSignature(xml.Replace("Ann", "Bob")));
        Assert.False(signing.VerifyDigitalSignature(xml.Replace("Example Ltd", "Example Inc")));
    }

    [Fact]
    public void PathsPickByIndexOrTheLastAndRefuseWrongPathsAndTypes()
    {
        reporter.CreateNewReport(product, "1", "", "");
        Assert.Equal("hardware_report/disk[1]", reporter.AddHardwareGroupEntry("disk"));
        Assert.Equal("hardware_report/disk[2]", reporter.AddHardwareGroupEntry("disk"));
        Assert.Equal("hardware_report/disk[1]/partition[1]", reporter.AddEntriesGroupToPath("hardware_report/disk[1]", "partition"));
        Assert.Equal("hardware_report/disk[1]", reporter.AddEntryToPath("hardware_report/disk[1]", "string", "serial", "first"));
        // Without an index the path selects the last group of that name, so serial last lands on
        // the second disk.
        Assert.Equal("hardware_report/disk", reporter.AddEntryToPath("hardware_report/disk", "string", "serial", "last"));

        // A failed add returns an empty string in each of these cases. disk[3] is beyond the two
        // disks and its path is quoted in the error, and a group name never added fails the same
        // way. An unknown entry type is named in the error, and a text node is refused where an
        // element is expected.
        Assert.Equal("", reporter.AddEntryToPath("hardware_report/disk[3]", "string", "serial", "x"));
        Assert.Contains("hardware_report/disk[3]", reporter.GetErrorMessage());
        Assert.Equal("", reporter.AddEntryToPath("hardware_report/nothing", "string", "serial", "x"));
        Assert.Equal("", reporter.AddEntryToPath("hardware_report/disk", "number", "serial", "x"));
        Assert.Contains("number", reporter.GetErrorMessage());
        Assert.Equal("", reporter.AddXMLNodeToPath("hardware_report/disk", new XmlDocument().CreateTextNode("text")));

        string path = NewPath();
        reporter.Close(path, "");
        XmlNodeList disks = Load(path).SelectNodes("/root/report/entries[@name='hardware_report']/entries[@name='disk']");
        Assert.Equal("first", Value(disks[0], "entry[@name='serial']"));
        Assert.NotNull(disks[0].SelectSingleNode("entries[@name='partition']"));
        Assert.Equal("last", Value(disks[1], "entry[@name='serial']"));
    }

    [Fact]
    public void FileEntriesBecomeTheTargetsOfTheirOwnErasure()
    {
        reporter.CreateNewReport(product, "1", "", "");
        // File entries and custom fields need an erasure to attach to, so before the first
        // AddErasureEntry both calls return non-zero.
        Assert.NotEqual(0, reporter.AddFileErasureEntry("Erasure File", "/x", "Wipe", "C:", 1, "Successful", 512, 1, 1, "", "", "", ""));
        Assert.NotEqual(0, reporter.AddCustomFieldToLatestErasureEntry("Ticket", "1"));

        reporter.AddErasureEntry();
        // Files attach to the latest erasure. Capacity is the sector size times the second count,
        // summed over the erasure's files: 10×512 + 4×512 + 1×4096 = 11264 for the first erasure
        // and 2×512 = 1024 for the second.
        reporter.AddFileErasureEntry("Erasure File", "/a", "Wipe", "C:", 1, "Successful", 512, 10, 10, "", "", "", "");
        reporter.AddFileErasureEntry("Erasure File", "/b", "Wipe", "C:", 1, "Failed", 512, 10, 4, "", "", "", "locked");
        reporter.AddFileErasureEntry("Mapping File", "/c", "Wipe", "D:", 1, "Successful", 4096, 1, 1, "", "", "", "");
        Assert.Equal("erasures/erasure[2]", reporter.AddErasureEntry());
        reporter.AddFileErasureEntry("Erasure File", "/d", "Format", "E:", 1, "Successful", 512, 2, 2, "", "", "", "");

        string path = NewPath();
        reporter.Close(path, "");
        XmlNodeList erasures = Load(path).SelectNodes(Erasure);
        XmlNode first = erasures[0].SelectSingleNode("entries[@name='target']");
        Assert.Equal("Wipe", Value(first, "entry[@name='operation_name']"));
        Assert.Equal((14 * 512 + 4096).ToString(), Value(first, "entry[@name='capacity']"));
        // Files sharing a subtarget are grouped, so C: counts /a and /b. One failed file among
        // successful ones makes the subtarget state Completed with exceptions, and the failure
        // message stays on that file's own entry.
        XmlNode c = first.SelectSingleNode("entries[@name='subtarget'][entry[@name='operation_subtarget']='C:']");
        Assert.Equal("2", Value(c, "entry[@name='operation_subtarget_amount']"));
        Assert.Equal("Completed with exceptions", Value(c, "entry[@name='state']"));
        Assert.Equal("locked", Value(c, ".//entries[@name='file'][entry[@name='path']='/b']/entry[@name='message']"));
        Assert.Equal("2", first.SelectNodes("entries[@name='subtarget']").Count.ToString());
        Assert.Equal("1024", Value(erasures[1], "entries[@name='target']/entry[@name='capacity']"));
    }

    [Fact]
    public void ReplaceErasureEntryDropsTheLatestErasureAndItsFiles()
    {
        reporter.CreateNewReport(product, "1", "", "");
        reporter.AddErasureEntry();
        reporter.AddCustomFieldToLatestErasureEntry("Ticket", "old");
        reporter.AddFileErasureEntry("Erasure File", "/old", "Wipe", "C:", 1, "Failed", 512, 1, 1, "", "", "", "");
        // Replacing removes the latest erasure together with its custom fields and files, and
        // returns the same path for the fresh one, so only /new remains.
        Assert.Equal("erasures/erasure[1]", reporter.ReplaceErasureEntry());
        reporter.AddFileErasureEntry("Erasure File", "/new", "Wipe", "C:", 1, "Successful", 512, 1, 1, "", "", "", "");

        string path = NewPath();
        reporter.Close(path, "");
        XmlDocument doc = Load(path);
        Assert.Equal(1, doc.SelectNodes(Erasure).Count);
        Assert.Null(doc.SelectSingleNode(Erasure + "/entries[@name='custom_fields']"));
        Assert.Equal("/new", Value(doc, Erasure + "//entry[@name='path']"));
        Assert.Equal(1, doc.SelectNodes(Erasure + "//entry[@name='path']").Count);
    }

    [Fact]
    public void PrepareThenFinalizeWritesTheSignedReportAndRefusesATamperedOne()
    {
        string first = NewPath();
        TestEnvironment.CloseSmallReport(reporter, product);
        reporter.CreateNewReport(product, "1", "", "");
        reporter.AddCompanyInformationEntry("company", "Example Ltd");
        string xml;
        // PrepareReporting returns the signed XML without writing a file. FinalizeReporting checks
        // that XML and writes it verbatim; it refuses changed report content and writes no file in
        // that case.
        Assert.Equal(0, reporter.PrepareReporting(first, out xml));
        Assert.False(File.Exists(first));

        Assert.NotEqual(0, reporter.FinalizeReporting(first, xml.Replace("Example Ltd", "Forged Ltd")));
        Assert.False(File.Exists(first));
        // An added attribute on the integrity element is still accepted, unlike a changed value
        // inside the report.
        Assert.Equal(0, reporter.FinalizeReporting(NewPath(), xml.Replace("<integrity>", "<integrity format=\"hex\">")));
        Assert.Equal(0, reporter.FinalizeReporting(first, xml));
        Assert.Equal(xml, File.ReadAllText(first));

        reporter.CreateNewReport(product, "1", "", "");
        reporter.AddCompanyInformationEntry("company", "Second Ltd");
        // The overloads taking true are expected to write to the previous report's file name,
        // first, rather than to the new paths passed in.
        Assert.Equal(0, reporter.PrepareReporting(true, NewPath(), out xml));
        Assert.Equal(0, reporter.FinalizeReporting(true, NewPath(), xml));
        Assert.Equal(first, reporter.GetFileName());
        Assert.Equal("Second Ltd", Value(Load(first), "//entry[@name='company']"));
    }

    [Fact]
    public void DatesCarryTheUtcOffsetOfTheirOwnDay()
    {
        string file = Path.Combine(TestEnvironment.Folder, "summer.txt");
        File.WriteAllText(file, "x");
        string zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Helsinki");
        // TimeZoneInfo caches the local zone, so the cache is cleared after TZ changes here and
        // again after it is restored in finally, so later tests see the process's own zone.
        TimeZoneInfo.ClearCachedData();
        try
        {
            // A summer timestamp in a zone on daylight time is expected to carry +0300, the offset
            // of that day, whatever the offset is on the day the test runs.
            File.SetLastWriteTime(file, new DateTime(2026, 7, 1, 12, 0, 0));
            reporter.CreateNewReport(product, "1", "", "");
            reporter.AddErasureEntry();
            reporter.AddFileErasureEntry("Erasure File", file, "Wipe", "C:", 2, "Successful", 512, 1, 1, "1", "", "", "");
            string path = NewPath();
            Assert.Equal(0, reporter.Close(path, ""));
            Assert.Equal("2026-07-01T12:00:00+0300", Value(Load(path), Erasure + "//entry[@name='last_write_time']"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }

    [Fact]
    public void HardwareReportIsAddedOnlyWhenTheSettingIsOn()
    {
        string off = TestEnvironment.CloseSmallReport(reporter, product);
        Assert.Null(Load(off).SelectSingleNode("//entries[@name='computer']"));

        // With EnableHardwareReport set to 1, closing adds a computer group holding the processor
        // count and a non-zero memory size, and the signed file still verifies.
        TestEnvironment.Set(product, "EnableHardwareReport", 1u);
        string on = TestEnvironment.CloseSmallReport(reporter, product);
        XmlNode computer = Load(on).SelectSingleNode("/root/report/entries[@name='hardware_report']/entries[@name='computer']");
        Assert.Equal(Environment.ProcessorCount.ToString(), Value(computer, "entry[@name='cpu_cores']"));
        Assert.True(long.Parse(Value(computer, "entry[@name='memory']")) > 0);
        Assert.True(new SITDSASigning().VerifyDigitalSignature(File.ReadAllText(on)));
    }

    [Fact]
    public void FileNameHelpers()
    {
        string folder = Path.Combine(TestEnvironment.Folder, "generated");
        string path = reporter.GenerateFilePath(folder);
        Assert.Equal(folder, Path.GetDirectoryName(path));
        Assert.EndsWith(".xml", path);
        Directory.CreateDirectory(folder);
        File.WriteAllText(path, "");
        // Once the generated file exists, the next call has to pick another name.
        Assert.NotEqual(path, reporter.GenerateFilePath(folder));

        DateTime now = DateTime.Now;
        // Date folders are appended as year, month and day of the local date, after the extra
        // folder when it is not empty.
        Assert.Equal(Path.Combine("base", "extra", now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd")), reporter.AddDateNamedFoldersToPath("base", "extra"));
        Assert.Equal(Path.Combine("base", now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd")), reporter.AddDateNamedFoldersToPath("base", ""));
        Assert.StartsWith("Unknown", reporter.GetAlgorithmName(99));
        reporter.CreateNewReport(product, "1", "", "");
        Assert.Equal(product, reporter.GetProductName());
    }
}
