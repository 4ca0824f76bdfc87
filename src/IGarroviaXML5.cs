using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace VeldaFen
{
    internal static class ErrorCodes
    {
        /// <summary>
        /// Return codes for the int methods of IGarroviaXML5; 0 means success.
        /// </summary>
        public const int GARROVIA_NO_ERROR					= 0x0;
        public const int GARROVIA_SIGNING_FAILED_NO_XML_ROOT = 0x01;
        public const int GARROVIA_SIGNATURE_CREATION_FAILED	= 0x02;
        public const int GARROVIA_COULD_NOT_OPEN_REPORT_FILE = 0x03;
        public const int GARROVIA_NO_XML_ROOT				= 0x04;
        public const int GARROVIA_SAVING_REPORT_FAILED       = 0x05;
	    public const int GARROVIA_UNKNOWN_ERROR				= 0x06;
	    public const int GARROVIA_FAILED_TO_SEND_REPORT_TO_MC= 0x07;
    };

    /// <summary>
    /// The GUID fixes the COM identity; changing it or the member order breaks compiled clients of
    /// this dual interface.
    /// </summary>
    [Guid("DBE0E8C4-1C61-41f3-B6A4-4E2F353D3D05")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IGarroviaXML5
    {
        /// <summary>
        /// Starts a new report; the Add methods fill in this current report.
        /// </summary>
        int CreateNewReport(string strProductName, string strProductVersion, string strLegacyProductName, string strProductFamilyId);

        int AddFileErasureEntry(
            string strType,                 // "Erasure File", or "Mapping File" so far
            string strPath,                 // path of the file subject of the erasure
            string strOperationName,        // Wipe, Format, etc.
            string strOperationTarget,      // Block device subject of the command
            int nAlgorithm,                 // Algorithm to be used
            string strState,                // State (PASSED - FAILED)
            uint uiBlocksize,               // Block size of the device
            ulong uiSectors,                // How many sectors to clean
            ulong uiCleanedSectors,         // How many sectors have been cleaned
            string strElapedTime,           // Total time from beginning to end
            string strStartTime,            // Beginning of the wiping
            string strEndTime,              // End of the wiping
            string strMessage               // Possible error messages
            );

        string AddErasureEntry();           // Adds an erasure entry to the report
        string ReplaceErasureEntry();
        string AddHardwareGroupEntry(string strHWGroupName);
        string AddSoftwareGroupEntry(string strSWGroupName);

        string AddEntriesGroupToPath(string strPath, string strName);                               // Add group of entries to path - for example, Erasure_Info
        /// <summary>
        /// strType must name a simpleEntryElementType value: "string", "uint", "binary" or "date".
        /// </summary>
        string AddEntryToPath(string strPath, 
						      string strType,    // simpleEntryElementType enum, "string", "uint", "binary", or "date". 
                              string strName,	// name of the parent node, inside which are added new entries 
						      string strValue);	// value of the node depending on the type

        string AddXMLNodeToPath(string strPath, XmlNode xmlNode);	                            // Add an XML node to path. The addded node is cloned from xmlNode to avoid memory management issues
        int AddCustomFieldToLatestErasureEntry(string strName, string strValue );
        int AddUserData(string strGroup, string strName, string strValue);
        int AddCompanyInformationEntry(string strName, string strValue);
        int Close(string strXMLFilePath, string strHTMLFilePath);  // Closes the XML report and saves it to a file

        /// <summary>
        /// The overload with overwriteLastReport lets a caller replace the previous report rather
        /// than add a new one; each FinalizeReporting overload pairs with the matching
        /// PrepareReporting.
        /// </summary>
        int PrepareReporting(string strXMLFilePath, out string xmlString);
        int PrepareReporting(bool overwriteLastReport, string strXMLFilePath, out string xmlString);
        
        /// <summary>
        /// xmlOriginalReport is the XML string given out by PrepareReporting.
        /// </summary>
        int FinalizeReporting( string strXMLFileName, string xmlOriginalReport);
        int FinalizeReporting(bool overwriteLastReport, string strXMLFileName, string xmlOriginalReport);

        /// <summary>
        /// Builds the HTML copy next to the given XML file; the language comes from
        /// SetStandaloneReportLanguage.
        /// </summary>
        void CreateStandaloneReport(string xmlFilePath);

        /* Helper functions */
        string GenerateFilePath(string strFolderPath);						    // Generates a file path with current date and time 
        string AddDateNamedFoldersToPath(string strPath, string strExtraFolderToAddBefore);	// Adds date named folders (YY, YY/MM, YY/MM/DD) to strPath
        string GetFileName();												    // Returns the file name of the last report
        string GetAlgorithmName(int nAlgorithm);
        string GetProductName();											    // Gets the name of the product associated with this instance of garroviaXML5	 
        string GetReportUUID();											        // Returns the UUID of the current, ongoing report

        int SendReportToMC(string strProductName, string  strXMLFilePath);
        int SendReportByEmail( string strToAddress, string strProductName, string  strXMLFilePath);
        int ExportReportByXMLFile(string strProductName, string  strXMLFilePath, ref string strExportedReport);
        int ExportReportByXMLString(string strProductName, string  strSearchXML, ref string strExportedReport);

        int GetRemainingLicenses(string strProductName, int nProductId, ref uint unRemainingLicenses);
        int ConsumeLicenses(string strProductName, int nProductId, uint unNumberLicenses);
        /// <summary>
        /// Optional MC connection values default to null; COM callers may still have to pass every
        /// argument.
        /// </summary>
        int ConsumeLicensesFromMC(string strProductName, int nProductId, uint unNumberLicenses, string mcAddress = null, string mcUserName = null, string mcPassword = null);

        int GetRemainingLicensesFromLocalHASP(string strProductName, int nProductId, ref uint unRemainingLicenses);
        int GetRemainingLicensesFromMC(string strProductName, int nProductId, ref uint unRemainingLicenses, string mcAddress = null, string mcUserName = null, string mcPassword = null);
        int SaveAndEncryptMCSettings(string strProductName, int nProductId, string mcAddress = null, string mcUserName = null, string mcPassword = null);
        void SetupCustomFieldsGUI(bool bShowExportRegFileButton, int nMCProductId );
        string SendSMS( string CustomerID, string ProductID, string Version, string To, string Message );

        string GetErrorMessage();
        void SetCommandLineMode();

        void SetStandaloneReportLanguage(string languageFileName);
        int GetExpirationDateFromMC(string strProductName, int nProductId, ref string strExpireDate, string mcAddress = null, string mcUserName = null, string mcPassword = null);
        string GetMCTime(string productName);
    }

    internal delegate void RemoveItemDelegate(SITUCCustomFieldItem UCCustomFieldItem);

    /// <summary>
    /// Holds file details for an erased file; ulong values stay within 64 bits, but sector counts
    /// above UInt32 range do not fit these fields.
    /// </summary>
    public struct SITFileInfoStruct
    {
        public long nFileSizeInBytes;
        public UInt32 nSectorSize;
        public UInt32 nFileSectors;
        public UInt32 nTotalNumberOfSectors;
        public char cDrive;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
    };

    internal delegate void ScrollToItemDelegate(System.Windows.Forms.Control control);
}
