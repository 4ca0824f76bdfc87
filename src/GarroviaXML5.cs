/*
 * Builds an erasure report as a tree of named groups and typed entries held in one rootReport,
 * then signs it, saves it as XML, renders an HTML or PDF copy and either sends it to MC or queues
 * it for a later upload. CreateNewReport must run first, because every builder fails or returns ""
 * while no report exists. File erasures are held per operation target in fileSubTargets and only
 * move into the latest erasure group when another erasure is added or the report is built. The add
 * methods return paths such as "erasures/erasure[2]", which later calls resolve through
 * ResolvePath to reach that group again. Licence, mail, SMS and settings calls forward to helper
 * classes and store any failure text for GetErrorMessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace VeldaFen
{
    /// <summary>
    /// The library's start: a caller creates it and builds, signs, saves, sends and mails erasure
    /// reports through IGarroviaXML5.
    /// </summary>
    [Guid("5B0A3C1E-8E64-4C7B-9D2E-3F6A1B7C4D21")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class GarroviaXML5 : IGarroviaXML5
    {
        /// <summary>
        /// These group names are used both to build the report skeleton and to find groups in it
        /// again, so changing one changes the XML element names and every path a caller holds.
        /// </summary>
        private const string strErasuresGroup = "erasures";
        private const string strErasureGroup = "erasure";
        private const string strHardwareGroup = "hardware_report";
        private const string strSoftwareGroup = "software_report";
        private const string strCompanyGroup = "company_information";
        private const string strCustomFieldsGroup = "custom_fields";

        /// <summary>
        /// Indexed directly by the algorithm number a caller passes, so the position of each name
        /// is its number: reordering changes which name a stored number maps to.
        /// </summary>
        private static readonly string[] algorithmNames =
        {
            "Overwrite with zeros (1 pass)",
            "Overwrite with random data (1 pass)",
            "US DoD 5220.22-M (3 passes)",
            "US DoD 5220.22-M ECE (7 passes)",
            "HMG Infosec Standard 5, Baseline (1 pass)",
            "HMG Infosec Standard 5, Enhanced (3 passes)",
            "German VSITR (7 passes)",
            "Bruce Schneier (7 passes)",
            "Peter Gutmann (35 passes)",
            "NIST 800-88 Clear (1 pass)",
        };

        /// <summary>
        /// Null until CreateNewReport runs; every builder checks it before touching the tree.
        /// </summary>
        private rootReport report;
        private string strProductName = "";
        /// <summary>
        /// A fresh GUID is made for each CreateNewReport call and is written into the report as
        /// report_uuid.
        /// </summary>
        private string strReportUUID = "";
        /// <summary>
        /// Path of the last successfully saved report; SaveReport sets it only after the write
        /// succeeds, and the overwriteLastReport variants reuse it.
        /// </summary>
        private string strFileName = "";
        /// <summary>
        /// Path chosen by PrepareReporting, used by FinalizeReporting when that call is given no
        /// file name.
        /// </summary>
        private string strPreparedFilePath = "";
        /// <summary>
        /// Last failure text, set by Fail, SetMCErrorMessage and the local licence calls; a later
        /// success does not clear it.
        /// </summary>
        private string strErrorMessage = "";
        /// <summary>
        /// Language file handed to the standalone HTML or PDF renderer; empty until
        /// SetStandaloneReportLanguage is called.
        /// </summary>
        private string strLanguageFileName = "";
        /// <summary>
        /// Maps an operation target string to a List&lt;SITFileSubTarget&gt;; the lists wait here
        /// until AddPendingTargets turns them into groups under the latest erasure.
        /// </summary>
        private Hashtable fileSubTargets = new Hashtable();
        private SITLog sitLog = SITLog.Instance;

        #region Report building
        /// <summary>
        /// Resets the builder: the previous tree and any buffered files are discarded, but
        /// strFileName is kept, so an overwrite can still target the last saved file. The tree
        /// starts with report_uuid, report_date and a product group, then empty company, hardware,
        /// software and erasures groups, plus a separate empty user_data group.
        /// </summary>
        public int CreateNewReport(string strProductName, string strProductVersion, string strLegacyProductName, string strProductFamilyId)
        {
            // Stored as "" when null, so this field is never null for the settings and rendering
            // calls that read it later.
            this.strProductName = strProductName ?? "";
            strReportUUID = Guid.NewGuid().ToString();
            fileSubTargets = new Hashtable();

            report = new rootReport();
            report.report = new entryElement();
            AddEntry(report.report, simpleEntryElementType.@string, "report_uuid", strReportUUID);
            AddEntry(report.report, simpleEntryElementType.date, "report_date", SITDateFunctions.GetDateTimeAsXML());
            entryElement product = AddGroup(report.report, "product");
            AddEntry(product, simpleEntryElementType.@string, "name", strProductName);
            AddEntry(product, simpleEntryElementType.@string, "version", strProductVersion);
            AddEntry(product, simpleEntryElementType.@string, "legacy_name", strLegacyProductName);
            AddEntry(product, simpleEntryElementType.@string, "family_id", strProductFamilyId);
            AddGroup(report.report, strCompanyGroup);
            AddGroup(report.report, strHardwareGroup);
            AddGroup(report.report, strSoftwareGroup);
            AddGroup(report.report, strErasuresGroup);
            report.user_data = new entryElement();

            // Logged at level 3, a different level from the level 1 that Fail uses.
            sitLog.AddLogRow(3, "CreateNewReport " + strProductName + " " + strReportUUID);
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        /// <summary>
        /// Does not write into the tree directly: it buffers the file under its target, and the
        /// buffer joins the latest erasure on the next AddErasureEntry or report build. An erasure
        /// group must already exist.
        /// </summary>
        public int AddFileErasureEntry(string strType, string strPath, string strOperationName, string strOperationTarget, int nAlgorithm,
            string strState, uint uiBlocksize, ulong uiSectors, ulong uiCleanedSectors, string strElapedTime, string strStartTime,
            string strEndTime, string strMessage)
        {
            entryElement erasure = GetLatestErasure();
            if (erasure == null)
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "There is no erasure entry to add the file to");
            }

            // The algorithm entry is written once per erasure group, from the first file's number;
            // later files with other numbers leave it unchanged.
            if (FindEntry(erasure, "algorithm") == null)
            {
                AddEntry(erasure, simpleEntryElementType.@string, "algorithm", GetAlgorithmName(nAlgorithm));
            }

            SITFileInfoStruct fileInfo = new SITFileInfoStruct();
            fileInfo.nSectorSize = uiBlocksize;
            // The cast keeps only the low 32 bits of uiSectors.
            fileInfo.nTotalNumberOfSectors = (uint)uiSectors;
            // File details are filled only when the path names an existing file; otherwise size,
            // sector count, drive and times keep their default values.
            if (!String.IsNullOrEmpty(strPath) && File.Exists(strPath))
            {
                FileInfo info = new FileInfo(strPath);
                fileInfo.nFileSizeInBytes = info.Length;
                // Rounds up to whole sectors: 5000 bytes with a 512-byte block gives (5000 + 511)
                // / 512 = 10. A block size of 0 gives 0, which avoids a division by zero.
                fileInfo.nFileSectors = uiBlocksize > 0 ? (uint)((info.Length + uiBlocksize - 1) / uiBlocksize) : 0;
                // The first character of the path becomes the drive, so "C:\\data\\x" gives 'C'.
                fileInfo.cDrive = strPath[0];
                fileInfo.ftCreationTime = ToFiletime(info.CreationTime);
                fileInfo.ftLastAccessTime = ToFiletime(info.LastAccessTime);
                fileInfo.ftLastWriteTime = ToFiletime(info.LastWriteTime);
            }

            // A null target is grouped under "", together with any file given an empty target.
            string strTarget = strOperationTarget ?? "";
            List<SITFileSubTarget> fileList = (List<SITFileSubTarget>)fileSubTargets[strTarget];
            if (fileList == null)
            {
                fileList = new List<SITFileSubTarget>();
                fileSubTargets[strTarget] = fileList;
            }
            // The cleaned byte count is the cleaned sectors times the block size in ulong
            // arithmetic; for example, 100 sectors of 512 bytes gives 51200. "volume" is passed as
            // a fixed value for every file.
            fileList.Add(new SITFileSubTarget(strType, strPath, strOperationName, strTarget, "volume",
                uiCleanedSectors * uiBlocksize, nAlgorithm, strState, strElapedTime, strStartTime, strEndTime, strMessage, fileInfo));
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        /// <summary>
        /// Returns "" and records an error when no report exists; otherwise returns a path to the
        /// new group, such as "erasures/erasure[3]" on the third call.
        /// </summary>
        public string AddErasureEntry()
        {
            if (report == null)
            {
                Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "No report has been created");
                return "";
            }
            // Buffered files are flushed into the current latest erasure before the new one is
            // opened, so each file stays with the erasure it was added under.
            AddPendingTargets();
            entryElement erasures = FindGroup(report.report, strErasuresGroup);
            AddGroup(erasures, strErasureGroup);
            // The index counts every child group of erasures. It matches the erasure count as long
            // as only erasure groups are added there, and ResolvePath reads it back as 1-based.
            return strErasuresGroup + "/" + strErasureGroup + "[" + erasures.entries.Length + "]";
        }

        /// <summary>
        /// Empties the newest erasure by putting a fresh group in its slot, so the returned index
        /// stays the same. When no erasure exists yet, it behaves like AddErasureEntry.
        /// </summary>
        public string ReplaceErasureEntry()
        {
            entryElement erasures = report == null ? null : FindGroup(report.report, strErasuresGroup);
            if (erasures == null || erasures.entries == null || erasures.entries.Length == 0)
            {
                return AddErasureEntry();
            }
            // Buffered files are dropped, not flushed, so files added for the replaced erasure
            // never reach the report.
            fileSubTargets = new Hashtable();
            entryElement erasure = new entryElement();
            erasure.name = strErasureGroup;
            erasures.entries[erasures.entries.Length - 1] = erasure;
            return strErasuresGroup + "/" + strErasureGroup + "[" + erasures.entries.Length + "]";
        }

        public string AddHardwareGroupEntry(string strHWGroupName)
        {
            return AddEntriesGroupToPath(strHardwareGroup, strHWGroupName);
        }

        public string AddSoftwareGroupEntry(string strSWGroupName)
        {
            return AddEntriesGroupToPath(strSoftwareGroup, strSWGroupName);
        }

        /// <summary>
        /// strPath is resolved from the report root, and an empty path means the root itself.
        /// Returns "" when the path cannot be resolved or the name is empty.
        /// </summary>
        public string AddEntriesGroupToPath(string strPath, string strName)
        {
            entryElement parent = ResolvePath(strPath);
            if (parent == null || String.IsNullOrEmpty(strName))
            {
                return "";
            }
            AddGroup(parent, strName);
            // Counts same-named siblings, including the group just added. A second "disk" under
            // hardware_report therefore gives "hardware_report/disk[2]", which ResolvePath maps
            // back to that group.
            int nIndex = parent.entries.Count(group => group.name == strName);
            // A trailing slash is trimmed so the result has no "//"; an empty path yields just
            // "name[n]".
            string strPrefix = String.IsNullOrEmpty(strPath) ? "" : strPath.TrimEnd('/') + "/";
            return strPrefix + strName + "[" + nIndex + "]";
        }

        public string AddEntryToPath(string strPath, string strType, string strName, string strValue)
        {
            entryElement parent = ResolvePath(strPath);
            if (parent == null)
            {
                return "";
            }
            // The type must match an enum member name exactly, because Contains on the name array
            // compares ordinally and is case-sensitive; null is rejected before the lookup.
            if (strType == null || !Enum.GetNames(typeof(simpleEntryElementType)).Contains(strType))
            {
                Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "Unknown entry type '" + strType + "': use string, uint, binary or date");
                return "";
            }
            AddEntry(parent, (simpleEntryElementType)Enum.Parse(typeof(simpleEntryElementType), strType), strName, strValue);
            // Returns the unchanged path on success, so a caller can add several entries to the
            // same group one after another.
            return strPath;
        }

        public string AddXMLNodeToPath(string strPath, XmlNode xmlNode)
        {
            entryElement parent = ResolvePath(strPath);
            if (parent == null)
            {
                return "";
            }
            // A whole XmlDocument is reduced to its root element; any other non-element node is
            // rejected below.
            XmlNode node = xmlNode is XmlDocument ? ((XmlDocument)xmlNode).DocumentElement : xmlNode;
            if (!(node is XmlElement))
            {
                Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "The node to add is not an XML element");
                return "";
            }
            // ImportNode makes a deep copy owned by a new document, so the stored element no
            // longer belongs to the caller's document. It is appended to Any and serialized as raw
            // XML inside the group.
            parent.Any = Append(parent.Any, (XmlElement)new XmlDocument().ImportNode(node, true));
            return strPath;
        }

        public int AddCustomFieldToLatestErasureEntry(string strName, string strValue)
        {
            entryElement erasure = GetLatestErasure();
            if (erasure == null)
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "There is no erasure entry to add the custom field to");
            }
            // Each erasure gets one custom_fields group, created on the first call and found again
            // on later calls. Repeated names are appended, not replaced.
            entryElement customFields = FindGroup(erasure, strCustomFieldsGroup) ?? AddGroup(erasure, strCustomFieldsGroup);
            AddEntry(customFields, simpleEntryElementType.@string, strName, strValue);
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        public int AddUserData(string strGroup, string strName, string strValue)
        {
            if (report == null)
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "No report has been created");
            }
            // user_data is a tree separate from the main report; each named group is created on
            // first use, and duplicate entry names are appended.
            entryElement group = FindGroup(report.user_data, strGroup) ?? AddGroup(report.user_data, strGroup);
            AddEntry(group, simpleEntryElementType.@string, strName, strValue);
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        public int AddCompanyInformationEntry(string strName, string strValue)
        {
            if (report == null)
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "No report has been created");
            }
            // Relies on the company group that CreateNewReport adds.
            AddEntry(FindGroup(report.report, strCompanyGroup), simpleEntryElementType.@string, strName, strValue);
            return ErrorCodes.GARROVIA_NO_ERROR;
        }
        #endregion

        #region Closing, signing and saving
        /// <summary>
        /// Builds, signs and saves in one step; if signing fails, it returns before any file is
        /// written.
        /// </summary>
        public int Close(string strXMLFilePath, string strHTMLFilePath)
        {
            string strXml;
            int nRet = BuildSignedReport(out strXml);
            if (nRet != ErrorCodes.GARROVIA_NO_ERROR)
            {
                return nRet;
            }
            return SaveReport(strXMLFilePath, strXml, strHTMLFilePath);
        }

        public int PrepareReporting(string strXMLFilePath, out string xmlString)
        {
            return PrepareReporting(false, strXMLFilePath, out xmlString);
        }

        /// <summary>
        /// First half of a two-step save: the signed XML goes back to the caller, and
        /// FinalizeReporting saves that string after checking its signature.
        /// </summary>
        public int PrepareReporting(bool overwriteLastReport, string strXMLFilePath, out string xmlString)
        {
            // The last saved path is reused only when overwriting is asked for and something has
            // already been saved; otherwise the given path is kept for FinalizeReporting.
            strPreparedFilePath = (overwriteLastReport && strFileName.Length > 0) ? strFileName : strXMLFilePath;
            return BuildSignedReport(out xmlString);
        }

        public int FinalizeReporting(string strXMLFileName, string xmlOriginalReport)
        {
            return FinalizeReporting(false, strXMLFileName, xmlOriginalReport);
        }

        public int FinalizeReporting(bool overwriteLastReport, string strXMLFileName, string xmlOriginalReport)
        {
            // A null or empty string is refused before its signature is checked.
            if (String.IsNullOrEmpty(xmlOriginalReport))
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "There is no report to finalize");
            }
            // Rejects a string whose content no longer matches the signature embedded in it.
            if (!new SITDSASigning().VerifyDigitalSignature(xmlOriginalReport))
            {
                return Fail(ErrorCodes.GARROVIA_SIGNATURE_CREATION_FAILED, "The signature of the report does not match its content");
            }
            // The last saved path wins when overwriting; otherwise the given name is used, and an
            // empty name falls back to the prepared path. For example, PrepareReporting(false,
            // "a.xml") followed by FinalizeReporting(false, "", xml) saves to a.xml.
            string strPath = (overwriteLastReport && strFileName.Length > 0) ? strFileName
                : String.IsNullOrEmpty(strXMLFileName) ? strPreparedFilePath : strXMLFileName;
            // No HTML path is passed, so the standalone copy uses its default location.
            return SaveReport(strPath, xmlOriginalReport, "");
        }

        private int BuildSignedReport(out string strXml)
        {
            strXml = "";
            if (report == null)
            {
                return Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "No report has been created");
            }
            // Buffered files are flushed first, so they are covered by the signature.
            AddPendingTargets();
            // The hardware report is appended on each build for which the product setting asks for
            // it.
            if (SITSettings.ShouldMakeHardwareReport(strProductName))
            {
                AddHardwareReport();
            }

            // The signature field is cleared before signing, so the signed text never contains an
            // older signature.
            report.integrity = null;
            string strDigitalSignature;
            if (new SITDSASigning().GenerateDigitalSignature(SerializeReport(report), out strDigitalSignature) != SITDSASigning.Result.OK)
            {
                return Fail(ErrorCodes.GARROVIA_SIGNATURE_CREATION_FAILED, "Failed to sign the report");
            }
            report.integrity = strDigitalSignature;
            // The report is serialized twice: once without the signature to sign it, and again
            // with the signature embedded. Both passes use the same serializer settings.
            strXml = SerializeReport(report);
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        /// <summary>
        /// Failures are recorded through Fail and never thrown, so the report is still signed and
        /// saved without hardware data.
        /// </summary>
        private void AddHardwareReport()
        {
            uint nSize = 8192;
            StringBuilder sbReport = new StringBuilder((int)nSize);
            try
            {
                // The first call uses an 8192-character buffer. If the call fails and reports a
                // larger needed size, it is retried once with that size; for example, a reported
                // size of 20000 gives a new 20000-character buffer.
                int nRet = GarroviaApiLibrary.getGarroviaHardwareReport(sbReport, ref nSize);
                if (nRet != 0 && nSize > sbReport.Capacity)
                {
                    sbReport = new StringBuilder((int)nSize);
                    nRet = GarroviaApiLibrary.getGarroviaHardwareReport(sbReport, ref nSize);
                }
                if (nRet != 0)
                {
                    Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "Failed to get the hardware report (" + nRet + ")");
                    return;
                }
                XmlDocument doc = new XmlDocument();
                // The text is wrapped in one root element so that output with several top-level
                // elements can be parsed.
                doc.LoadXml("<hardware>" + sbReport.ToString() + "</hardware>");
                // Each child becomes its own element under hardware_report. Non-element children,
                // such as text, are refused by AddXMLNodeToPath, which records an error message.
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    AddXMLNodeToPath(strHardwareGroup, node);
                }
            }
            catch (Exception ex)
            {
                Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "Failed to get the hardware report: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the XML, renders the standalone copy, then sends or queues the report. A failed
        /// send returns an error code even though the file was already written.
        /// </summary>
        private int SaveReport(string strXMLFilePath, string strXml, string strHTMLFilePath)
        {
            try
            {
                string strFolder = Path.GetDirectoryName(Path.GetFullPath(strXMLFilePath));
                // The folder tree is created first, so a dated folder path from
                // AddDateNamedFoldersToPath can be written to directly.
                Directory.CreateDirectory(strFolder);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(strXMLFilePath, strXml, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                return Fail(ErrorCodes.GARROVIA_SAVING_REPORT_FAILED, "Failed to save the report to '" + strXMLFilePath + "': " + ex.Message);
            }
            strFileName = strXMLFilePath;
            sitLog.AddLogRow(2, "Report saved: " + strXMLFilePath);

            // The standalone copy is rendered by reading back the file just written; a read
            // failure there is only logged.
            MakeStandaloneReport(strXMLFilePath, strHTMLFilePath ?? "");

            // Either the report is queued for a later upload, or it is sent now when a server
            // address is configured. With no address, it is neither sent nor queued.
            if (SITSettings.DoNotSendReportToMCAtOnce(strProductName))
            {
                AddToSentReportList(strProductName, strXMLFilePath);
                SITSentReportList.Instance().SaveList();
            }
            else if (!String.IsNullOrEmpty(SITSettings.GetServerAddress(strProductName)))
            {
                if (SendReportToMC(strProductName, strXMLFilePath) != 200)
                {
                    return ErrorCodes.GARROVIA_FAILED_TO_SEND_REPORT_TO_MC;
                }
            }
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        private static string SerializeReport(rootReport rootReport)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(rootReport));
            using (StringWriter writer = new XslTransformer.Utf8StringWriter())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // Indented output. Signing and the final output both come from this method, so
                // their whitespace matches.
                settings.Indent = true;
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
                {
                    serializer.Serialize(xmlWriter, rootReport);
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// Throws when the file is missing or is not a valid report; MakeStandaloneReport catches
        /// this.
        /// </summary>
        private static rootReport ReadReport(string strXMLFilePath)
        {
            using (FileStream stream = File.OpenRead(strXMLFilePath))
            {
                return (rootReport)new XmlSerializer(typeof(rootReport)).Deserialize(stream);
            }
        }
        #endregion

        #region Standalone report
        public void CreateStandaloneReport(string xmlFilePath)
        {
            MakeStandaloneReport(xmlFilePath, "");
        }

        public void SetStandaloneReportLanguage(string languageFileName)
        {
            strLanguageFileName = languageFileName ?? "";
        }

        /// <summary>
        /// The product setting chooses PDF or HTML; the language file comes from
        /// SetStandaloneReportLanguage.
        /// </summary>
        private void MakeStandaloneReport(string xmlFilePath, string htmlFilePath)
        {
            rootReport xmlRootReport;
            try
            {
                xmlRootReport = ReadReport(xmlFilePath);
            }
            catch (Exception ex)
            {
                Fail(ErrorCodes.GARROVIA_COULD_NOT_OPEN_REPORT_FILE, "Failed to read the report '" + xmlFilePath + "': " + ex.Message);
                return;
            }
            SITStandaloneReport standaloneReport = new SITStandaloneReport(xmlRootReport, strProductName);
            if (SITSettings.ShouldMakeReportIntoPdf(strProductName))
            {
                standaloneReport.CreatePdfReport(xmlFilePath, strLanguageFileName, htmlFilePath);
            }
            else
            {
                standaloneReport.CreateHtmlReport(xmlFilePath, strLanguageFileName, htmlFilePath);
            }
        }
        #endregion

        #region Helper functions
        public string GenerateFilePath(string strFolderPath)
        {
            // The name is the current local time to the second. If that file exists, "_2", "_3"
            // and so on are tried until a free name is found; only existence is checked, and no
            // file is created.
            string strBase = Path.Combine(strFolderPath ?? "", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            string strPath = strBase + ".xml";
            for (int i = 2; File.Exists(strPath); ++i)
            {
                strPath = strBase + "_" + i + ".xml";
            }
            return strPath;
        }

        public string AddDateNamedFoldersToPath(string strPath, string strExtraFolderToAddBefore)
        {
            DateTime now = DateTime.Now;
            string strFolder = String.IsNullOrEmpty(strExtraFolderToAddBefore) ? strPath : Path.Combine(strPath, strExtraFolderToAddBefore);
            // Returns strPath, then the optional extra folder, then year, month and day folders.
            // The folders are not created here.
            return Path.Combine(strFolder, now.ToString("yyyy"), now.ToString("MM"), now.ToString("dd"));
        }

        public string GetFileName()
        {
            return strFileName;
        }

        public string GetAlgorithmName(int nAlgorithm)
        {
            // A number outside the table gives text naming it, so 12 becomes "Unknown algorithm
            // (12)".
            if (nAlgorithm >= 0 && nAlgorithm < algorithmNames.Length)
            {
                return algorithmNames[nAlgorithm];
            }
            return "Unknown algorithm (" + nAlgorithm + ")";
        }

        public string GetProductName()
        {
            return strProductName;
        }

        public string GetReportUUID()
        {
            return strReportUUID;
        }

        public string GetErrorMessage()
        {
            return strErrorMessage;
        }

        public void SetCommandLineMode()
        {
            SITError.Instance.DisableMessageBox();
        }

        public static DateTime FiletimeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME filetime)
        {
            // The low half is cast to uint first so its sign bit does not spread across the high
            // 32 bits when the halves are OR-ed. The result is in local time.
            long nTicks = ((long)filetime.dwHighDateTime << 32) | (uint)filetime.dwLowDateTime;
            return DateTime.FromFileTime(nTicks);
        }

        private static System.Runtime.InteropServices.ComTypes.FILETIME ToFiletime(DateTime dt)
        {
            long nTicks = dt.ToFileTime();
            System.Runtime.InteropServices.ComTypes.FILETIME filetime;
            // The reverse of FiletimeToDateTime: the high half is shifted down, the low half is
            // masked, and the int casts keep the bit pattern.
            filetime.dwHighDateTime = (int)(nTicks >> 32);
            filetime.dwLowDateTime = (int)(nTicks & 0xFFFFFFFF);
            return filetime;
        }
        #endregion

        #region Management Console
        /// <summary>
        /// Retries every queued report first, then sends this one. Returns the send result, where
        /// 200 means success.
        /// </summary>
        public int SendReportToMC(string strProductName, string strXMLFilePath)
        {
            SITSentReportList sentReportList = SITSentReportList.Instance();
            string strFullPath = Path.GetFullPath(strXMLFilePath);
            // Iterates over a snapshot because entries are removed during the loop.
            foreach (SITSentReportListElement element in sentReportList.GetReportList().ToArray())
            {
                // The current file is skipped here because it is sent below.
                if (element.strFilePath == strFullPath)
                {
                    continue;
                }
                // Entries whose file no longer exists are dropped from the queue.
                if (!File.Exists(element.strFilePath))
                {
                    sentReportList.RemoveReportFromList(element);
                    continue;
                }
                string strReport = File.ReadAllText(element.strFilePath, Encoding.UTF8);
                // Uses the server and credentials stored in the entry when it was queued; a result
                // of 0 means uploaded, and any other result leaves the entry queued.
                if (GarroviaApiLibrary.uploadReport((uint)MCAPI_ProductType.GarroviaOptical, element.strServerAddress, element.strUser, element.strPassword, strReport) == 0)
                {
                    sentReportList.RemoveReportFromList(element);
                    if (element.bDeleteFileAfterUpload)
                    {
                        File.Delete(element.strFilePath);
                    }
                }
            }

            int nRet = new SITSendReport().SendFile(strProductName, strXMLFilePath);
            if (nRet == 200)
            {
                // On success, any queued entries for this same file are removed, so it is not
                // uploaded twice.
                foreach (SITSentReportListElement element in sentReportList.GetReportList().Where(e => e.strFilePath == strFullPath).ToArray())
                {
                    sentReportList.RemoveReportFromList(element);
                }
                if (SITSettings.DeleteReportAfterUpload(strProductName))
                {
                    File.Delete(strXMLFilePath);
                }
            }
            else
            {
                // On failure, the error text is set and the file is queued. AddToSentReportList
                // skips this when the settings have an error or the file is missing.
                SetMCErrorMessage(strProductName);
                AddToSentReportList(strProductName, strXMLFilePath);
            }
            // The queue is saved whether the send succeeded or not.
            sentReportList.SaveList();
            return nRet;
        }

        /// <summary>
        /// Stores the server, user and password at queue time, so later retries use those values
        /// even if the settings change.
        /// </summary>
        private void AddToSentReportList(string strProductName, string strXMLFilePath)
        {
            SITSettings.MCSettings settings = SITSettings.GetMCSettings(strProductName);
            if (settings.HasError() || !File.Exists(strXMLFilePath))
            {
                return;
            }
            SITSentReportListElement element = new SITSentReportListElement();
            element.strFilePath = Path.GetFullPath(strXMLFilePath);
            element.strProductName = strProductName;
            element.strServerAddress = settings.GetServerAddress();
            element.strUser = settings.strUsername;
            element.strPassword = settings.strPassword;
            element.bDeleteFileAfterUpload = SITSettings.DeleteReportAfterUpload(strProductName);
            SITSentReportList.Instance().AddReportToList(element);
        }

        public int ExportReportByXMLFile(string strProductName, string strXMLFilePath, ref string strExportedReport)
        {
            return new SITExportReport().ExportReportByXMLFile(strProductName, strXMLFilePath, ref strExportedReport);
        }

        public int ExportReportByXMLString(string strProductName, string strSearchXML, ref string strExportedReport)
        {
            return new SITExportReport().ExportReportByXMLString(strProductName, strSearchXML, ref strExportedReport);
        }

        /// <summary>
        /// Returns the server response on 200. Otherwise it returns the error text, which is also
        /// kept for GetErrorMessage.
        /// </summary>
        public string GetMCTime(string productName)
        {
            string strResponse = "";
            if (SITMCLicense.GetMCServerTime(productName, ref strResponse) == 200)
            {
                return strResponse;
            }
            return SetMCErrorMessage(productName);
        }

        public int SaveAndEncryptMCSettings(string strProductName, int nProductId, string mcAddress = null, string mcUserName = null, string mcPassword = null)
        {
            // Checks the address, then the user name, then the password; the first empty one
            // decides the error, and the enum value becomes the return code. The MCSettings
            // constructor may report its own error.
            SITSettings.MCSettingsError error = SITSettings.MCSettingsError.NONE;
            SITSettings.MCSettings settings = null;
            if (String.IsNullOrEmpty(mcAddress))
            {
                error = SITSettings.MCSettingsError.EMPTY_SERVERADDRESS;
            }
            else if (String.IsNullOrEmpty(mcUserName))
            {
                error = SITSettings.MCSettingsError.EMPTY_USERNAME;
            }
            else if (String.IsNullOrEmpty(mcPassword))
            {
                error = SITSettings.MCSettingsError.EMPTY_PASSWORD;
            }
            else
            {
                settings = new SITSettings.MCSettings(mcAddress, mcUserName, mcPassword);
                error = settings.error;
            }
            if (error != SITSettings.MCSettingsError.NONE)
            {
                return Fail((int)error, SITSettings.MCSettings.GetErrorDescription(error));
            }
            // Settings are written only after every check passed, so settings is never null here.
            if (SITProductSettings.SaveMCSettingsToRegistry(settings, strProductName) != 0)
            {
                return Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "Failed to save the MC settings to the registry");
            }
            return ErrorCodes.GARROVIA_NO_ERROR;
        }

        private string SetMCErrorMessage(string strProductName, string mcAddress = null, string mcUserName = null, string mcPassword = null)
        {
            SITSettings.MCSettings settings = SITSettings.GetMCSettings(strProductName, mcAddress, mcUserName, mcPassword);
            // An error in the settings takes precedence over the message left in the native
            // library's buffer.
            strErrorMessage = settings.HasError() ? settings.GetErrorDescription() : GarroviaApiLibrary.sbErrorMsg.ToString();
            return strErrorMessage;
        }
        #endregion

        #region Licences
        public int GetRemainingLicenses(string strProductName, int nProductId, ref uint unRemainingLicenses)
        {
            // When a local licence key is present, it is used instead of MC.
            if (new SITLocalHASP().GetLDK())
            {
                return GetRemainingLicensesFromLocalHASP(strProductName, nProductId, ref unRemainingLicenses);
            }
            return GetRemainingLicensesFromMC(strProductName, nProductId, ref unRemainingLicenses);
        }

        public int ConsumeLicenses(string strProductName, int nProductId, uint unNumberLicenses)
        {
            if (new SITLocalHASP().GetLDK())
            {
                int nRet = new SITLocalHASP().ConsumeLicensesFromLocalHASP((uint)nProductId, unNumberLicenses);
                // A negative result means the local key refused the request; the code is returned
                // unchanged.
                if (nRet < 0)
                {
                    strErrorMessage = "The local licence key refused to consume licences (" + nRet + ")";
                }
                return nRet;
            }
            return ConsumeLicensesFromMC(strProductName, nProductId, unNumberLicenses);
        }

        /// <summary>
        /// The optional MC values are passed through, and the same values are used to build the
        /// error text on failure.
        /// </summary>
        public int ConsumeLicensesFromMC(string strProductName, int nProductId, uint unNumberLicenses, string mcAddress = null, string mcUserName = null, string mcPassword = null)
        {
            int nRet = SITMCLicense.ConsumeLicensesFromMC(strProductName, nProductId, unNumberLicenses, mcAddress, mcUserName, mcPassword);
            if (nRet != 200)
            {
                SetMCErrorMessage(strProductName, mcAddress, mcUserName, mcPassword);
            }
            return nRet;
        }

        public int GetRemainingLicensesFromLocalHASP(string strProductName, int nProductId, ref uint unRemainingLicenses)
        {
            // Zeroed first, so a failure leaves 0 rather than a stale count.
            unRemainingLicenses = 0;
            int nRet = new SITLocalHASP().GetRemainingLicensesFromLocalHASP((uint)nProductId);
            if (nRet < 0)
            {
                strErrorMessage = "The local licence key refused to give the remaining licences (" + nRet + ")";
                return nRet;
            }
            // A non-negative result is the licence count, reported with 200 to match the MC
            // success code; for example, 5 gives unRemainingLicenses = 5 and a return of 200.
            unRemainingLicenses = (uint)nRet;
            return 200;
        }

        public int GetRemainingLicensesFromMC(string strProductName, int nProductId, ref uint unRemainingLicenses, string mcAddress = null, string mcUserName = null, string mcPassword = null)
        {
            int nRet = SITMCLicense.GetRemainingLicensesFromMC(strProductName, nProductId, ref unRemainingLicenses, mcAddress, mcUserName, mcPassword);
            if (nRet != 200)
            {
                SetMCErrorMessage(strProductName, mcAddress, mcUserName, mcPassword);
            }
            return nRet;
        }

        public int GetExpirationDateFromMC(string strProductName, int nProductId, ref string strExpireDate, string mcAddress = null, string mcUserName = null, string mcPassword = null)
        {
            int nRet = SITMCLicense.GetExpirationDateFromMC(strProductName, nProductId, ref strExpireDate, mcAddress, mcUserName, mcPassword);
            if (nRet != 200)
            {
                SetMCErrorMessage(strProductName, mcAddress, mcUserName, mcPassword);
            }
            return nRet;
        }
        #endregion

        #region Mail, SMS and custom fields
        public int SendReportByEmail(string strToAddress, string strProductName, string strXMLFilePath)
        {
            // A null address is passed on as "".
            return SITEmailReport.EmailReport(strToAddress ?? "", strProductName, strXMLFilePath);
        }

        public string SendSMS(string CustomerID, string ProductID, string Version, string To, string Message)
        {
            return SITSendSMS.SendSMS(CustomerID, ProductID, Version, To, Message);
        }

        public void SetupCustomFieldsGUI(bool bShowExportRegFileButton, int nMCProductId)
        {
            // A modal dialog: this call blocks until the form is closed and then disposes it.
            using (SITCustomFieldsForm form = new SITCustomFieldsForm(bShowExportRegFileButton, nMCProductId))
            {
                form.ShowDialog();
            }
        }
        #endregion

        #region Paths and entries
        /// <summary>
        /// Records the message, logs it at level 1 and returns the code, so callers can write
        /// return Fail(...).
        /// </summary>
        private int Fail(int nErrorCode, string strMessage)
        {
            strErrorMessage = strMessage;
            sitLog.AddLogRow(1, strMessage);
            return nErrorCode;
        }

        /// <summary>
        /// Group names joined by '/', counted from the report; "name[n]" picks the n-th (from 1)
        /// of that name, a plain name the last.
        /// </summary>
        private entryElement ResolvePath(string strPath)
        {
            // Without a report there is no root to walk, so every path fails.
            if (report == null)
            {
                Fail(ErrorCodes.GARROVIA_NO_XML_ROOT, "No report has been created");
                return null;
            }
            entryElement current = report.report;
            // Empty segments are dropped, so "a//b/" resolves like "a/b", and an empty or null
            // path returns the report root.
            foreach (string strPart in (strPath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only a trailing "[digits]" counts as an index; everything before it is the group
                // name.
                Match match = Regex.Match(strPart, @"^(.*)\[(\d+)\]$");
                string strName = match.Success ? match.Groups[1].Value : strPart;
                entryElement[] groups = (current.entries ?? new entryElement[0]).Where(group => group.name == strName).ToArray();
                // Without an index, the last same-named group is taken: with three erasure groups,
                // "erasures/erasure" picks the third. An index of 0, or one above the count,
                // fails.
                int nIndex = match.Success ? int.Parse(match.Groups[2].Value) : groups.Length;
                if (nIndex < 1 || nIndex > groups.Length)
                {
                    Fail(ErrorCodes.GARROVIA_UNKNOWN_ERROR, "The path '" + strPath + "' does not exist in the report");
                    return null;
                }
                current = groups[nIndex - 1];
            }
            return current;
        }

        /// <summary>
        /// Returns the newest erasure group, or null when there is no report or no erasure yet.
        /// </summary>
        private entryElement GetLatestErasure()
        {
            entryElement erasures = report == null ? null : FindGroup(report.report, strErasuresGroup);
            return FindGroup(erasures, strErasureGroup);
        }

        private void AddPendingTargets()
        {
            entryElement erasure = GetLatestErasure();
            // Turns the buffered file lists into groups, one set per target.
            entryElement[] targets = SITFileSubTarget.GetTargetFromHashTable(fileSubTargets);
            if (erasure != null && targets != null)
            {
                foreach (entryElement target in targets)
                {
                    erasure.entries = Append(erasure.entries, target);
                }
            }
            // The buffer is cleared even when there was no erasure to receive it, so those files
            // are dropped.
            fileSubTargets = new Hashtable();
        }

        private static entryElement FindGroup(entryElement parent, string strName)
        {
            if (parent == null || parent.entries == null)
            {
                return null;
            }
            // Returns the last match, so a lookup by name finds the newest group of that name.
            return parent.entries.LastOrDefault(group => group.name == strName);
        }

        private static simpleEntryElement FindEntry(entryElement parent, string strName)
        {
            // Unlike FindGroup, this returns the first matching entry.
            return parent.entry == null ? null : parent.entry.FirstOrDefault(entry => entry.name == strName);
        }

        private static entryElement AddGroup(entryElement parent, string strName)
        {
            entryElement group = new entryElement();
            group.name = strName;
            parent.entries = Append(parent.entries, group);
            return group;
        }

        private static void AddEntry(entryElement parent, simpleEntryElementType type, string strName, string strValue)
        {
            simpleEntryElement entry = new simpleEntryElement();
            entry.name = strName;
            entry.type = type;
            entry.Value = strValue;
            parent.entry = Append(parent.entry, entry);
        }

        /// <summary>
        /// Builds a new array one element longer with the item last, treating null as empty. Every
        /// add replaces the stored array this way, so each add copies all earlier items.
        /// </summary>
        private static T[] Append<T>(T[] array, T item)
        {
            T[] result = new T[(array == null ? 0 : array.Length) + 1];
            if (array != null)
            {
                array.CopyTo(result, 0);
            }
            result[result.Length - 1] = item;
            return result;
        }
        #endregion
    }
}
