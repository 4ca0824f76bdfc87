/*
 * Reads and writes configuration in the registry under HKEY_LOCAL_MACHINE through
 * SITRegistryFunctions, using a base key for report settings with an optional subkey per product.
 * GetStringSetting and GetBooleanSetting prefer the product subkey and fall back to the base key,
 * while GetServerAddress and GetMCTimeout check the base key first. Read exceptions are swallowed
 * and replaced by defaults such as an empty string, false, log level 2 or a 300 second timeout.
 * GetMCSettings merges these reads with optional caller-supplied values into an MCSettings object,
 * whose ParseServerAddress splits the address into protocol, host and port and records the first
 * problem as an MCSettingsError. Installed products are listed from a separate subkey of the
 * company key.
 */
using System;
using IxleTro;
using System.IO;
using System.Collections;
using System.Reflection;
using System.CodeDom.Compiler;
using System.ComponentModel;

namespace VeldaFen
{
    /// <summary>
    /// This class is an interface to storing and fetching settings from the registry
    /// </summary>
    class SITSettings
    {
        #region Registry functions
        /// <summary>
        /// All paths are relative to HKEY_LOCAL_MACHINE; the report key sits under the company key,
        /// and per-product settings live in a subkey named after the product.
        /// </summary>
        static string strRegCompanyPath = "SOFTWARE\\Garrovia";
        static string strRegXmlReportPath = strRegCompanyPath + "\\Garrovia XML Reports";

        public static string GetXmlReportRegistryPath()
        {
            return strRegXmlReportPath;
        }

        public static string GetLogFilePath()
        {
            // Returns an empty string when the read throws.
            try
            {
                return SITRegistryFunctions.Read64BitRegKeyString(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "LogFilePath");
            }
            catch (Exception)
            {
            }
            return "";
        }

        public static uint GetLogLevel()
        {
            try
            {
                uint level = SITRegistryFunctions.Read64BitRegKeyDWORD(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "LogLevel");
                // A stored 0 is treated as unset and becomes 2, as does a failed read; any other
                // value is returned unchanged.
                if (level == 0)
                {
                    level = 2;
                }
                return level;
            }
            catch (Exception)
            {
            }
            return 2;
        }

        public static string GetReportIndexPath()
        {
            try
            {
                return SITRegistryFunctions.Read64BitRegKeyString(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "ReportIndexPath");
            }
            catch (Exception)
            {
            }
            return "";
        }

        public static int SetReportIndexPath(string strPath)
        {
            // Stays -1 when the write throws; otherwise the method returns whatever
            // SITRegistryFunctions reports.
            int nRet = -1;
            try
            {
                nRet = SITRegistryFunctions.Write64BitRegKeyString(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "ReportIndexPath",
                    strPath,
                    false);
            }
            catch (Exception)
            {
            }
            return nRet;
        }

        public static bool DoNotSendReportToMCAtOnce(string strProductName)
        {
            return GetBooleanSetting("DoNotSendReportToMCAtOnce", strProductName);
        }

        public static bool DeleteReportAfterUpload(string strProductName)
        {
            return GetBooleanSetting("DeleteReportAfterUpload", strProductName);
        }

        /// <summary>
        /// Each level is read only after RegValueExists confirms the value, so an absent product
        /// value falls through to the base value, and a product value, even 0, wins over the base.
        /// Any nonzero DWORD means true; absence at both levels or an exception means false. With
        /// the default empty product name, the first lookup targets the base path plus a trailing
        /// backslash.
        /// </summary>
        private static bool GetBooleanSetting(string key, string strProductName = "")
        {
            string strProductPath = strRegXmlReportPath + "\\" + strProductName;
            uint value = 0;
            try
            {
                if (SITRegistryFunctions.RegValueExists(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strProductPath, key))
                {
                    value = SITRegistryFunctions.Read64BitRegKeyDWORD(
                        SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                        strProductPath,
                        key);
                }
                else if (SITRegistryFunctions.RegValueExists(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strRegXmlReportPath, key))
                {
                    value = SITRegistryFunctions.Read64BitRegKeyDWORD(
                        SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                        strRegXmlReportPath,
                        key);
                }
            }
            catch (Exception)
            {
            }
            return (value != 0);
        }

        /// <summary>
        /// Uses the same lookup order as GetBooleanSetting and returns an empty string when the
        /// value exists at neither level or a read throws. Example: an MCUserName stored only in
        /// the base key is returned for every product without its own.
        /// </summary>
        public static string GetStringSetting(string key, string strProductName)
        {
            string strProductPath = strRegXmlReportPath + "\\" + strProductName;
            string value = "";
            try
            {
                if (SITRegistryFunctions.RegValueExists(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strProductPath, key))
                {
                    value = SITRegistryFunctions.Read64BitRegKeyString(
                        SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                        strProductPath,
                        key);
                }
                else if (SITRegistryFunctions.RegValueExists(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strRegXmlReportPath, key))
                {
                    value = SITRegistryFunctions.Read64BitRegKeyString(
                        SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                        strRegXmlReportPath,
                        key);
                }
            }
            catch (Exception)
            {
            }
            return value;
        }

        /// <summary>
        /// Carries resolved connection details; error stays NONE until a lookup or parse fails, and
        /// the upload methods check it before using any other field.
        /// </summary>
        internal class MCSettings
        {
            public string strProtocol = "";
            public string strHost = "";
            public ushort nPort = 0;

            public string strUsername = "";
            public string strPassword = "";

            /// <summary>
            /// Seconds, as produced by GetMCTimeout.
            /// </summary>
            public uint nTimeout = 0;

            public MCSettingsError error = MCSettingsError.NONE;

            public MCSettings() { }
            /// <summary>
            /// On a parse failure the credentials are left empty and error records the reason.
            /// </summary>
            public MCSettings(string serverAddress, string username = "", string password = "")
            {
                ParseServerAddress(serverAddress);
                if (error != MCSettingsError.NONE)
                {
                    return;
                }
                strUsername = username;
                strPassword = password;
            }

            public bool HasError()
            {
                return (MCSettingsError.NONE != error);
            }

            public string GetServerAddress()
            {
                if ((strProtocol.Length > 0) && (strHost.Length > 0) && (nPort > 0))
                {
                    return strProtocol + "://" + strHost + ":" + nPort;
                }
                else return null;
            }

            /// <summary>
            /// Works on locals and copies them into the fields only at the end, so a failed parse
            /// leaves the earlier field values intact. It sets error on failure but never resets it
            /// to NONE. A null argument throws at the Length check rather than setting an error.
            /// </summary>
            public bool ParseServerAddress(string strServerAddress)
            {
                bool bRet = false;

                string strProtocol = "";
                string strHost = "";
                ushort nPort = 0;
                ushort nPortParsed = 0;

                bool bPortSpecified = false;

                if (strServerAddress.Length == 0)
                {
                    error = MCSettingsError.PARSE_SERVERADDRESS;
                    return bRet;
                }

                int nPos = strServerAddress.IndexOf("://");
                // Without :// both protocol and host stay empty, so the host check below reports
                // PARSE_HOST before the protocol is examined. Example: host:443 alone yields
                // PARSE_HOST.
                if (nPos >= 0)
                {
                    strProtocol = strServerAddress.Substring(0, nPos);

                    string strHostPort = strServerAddress.Substring(nPos + 3).Trim();
                    nPos = strHostPort.IndexOf(":");
                    if (nPos >= 0)
                    {
                        bPortSpecified = true;
                        strHost = strHostPort.Substring(0, nPos);
                        string strPort = strHostPort.Substring(nPos + 1);
                        if (strPort.EndsWith("/"))
                        {
                            strPort = strPort.Remove(strPort.Length - 1);
                        }
                        int nPortTemp = 0;
                        // An unparsable or out-of-range port leaves nPortParsed at 0, and the
                        // final check then reports PARSE_PORT; an explicit port 0 is rejected the
                        // same way.
                        if (int.TryParse(strPort, out nPortTemp) && nPortTemp >= 0 && nPortTemp <= ushort.MaxValue)
                        {
                            nPortParsed = (ushort)nPortTemp;
                        }
                    }
                    else
                    {
                        strHost = strHostPort;
                    }
                }

                if (strHost.Length == 0)
                {
                    error = MCSettingsError.PARSE_HOST;
                    return bRet;
                }

                if (strProtocol.Length == 0)
                {
                    error = MCSettingsError.PARSE_PROTOCOL;
                    return bRet;
                }
                else
                {
                    // Protocol matching is case-sensitive, so HTTPS is reported as
                    // UNSUPPORTED_PROTOCOL.
                    if (!strProtocol.Equals("http") && !strProtocol.Equals("https"))
                    {
                        error = MCSettingsError.UNSUPPORTED_PROTOCOL;
                        return bRet;
                    }

                    if (bPortSpecified)
                    {
                        nPort = nPortParsed;
                    }
                    else
                    {
                        // With no port in the address, the protocol's standard port is used: 80
                        // for http, 443 for https.
                        if (strProtocol.Equals("http"))
                        {
                            nPort = 80;
                        }
                        if (strProtocol.Equals("https"))
                        {
                            nPort = 443;
                        }
                    }
                }

                if (nPort == 0)
                {
                    error = MCSettingsError.PARSE_PORT;
                    return bRet;
                }

                this.strProtocol = strProtocol;
                this.strHost = strHost;
                this.nPort = nPort;
                bRet = true;

                return bRet;
            }

            public string GetErrorDescription()
            {
                return error.GetDescription();
            }

            public static string GetErrorDescription(MCSettingsError error)
            {
                return error.GetDescription();
            }
        }

        /// <summary>
        /// The values are negative so SendFile and SendReportString can return them directly as
        /// status codes, alongside their own -12, -13 and 200.
        /// </summary>
        public enum MCSettingsError
        {
            [Description("No error")] NONE = 0,
            [Description("No server address in registry")] NO_SERVERADDRESS_REGISTRY = -1,
            [Description("No user name in registry")] NO_USERNAME_IN_REGISTRY = -2,
            [Description("No password in registry")] NO_PASSWORD_IN_REGISTRY = -3,
            [Description("Server address is empty")] EMPTY_SERVERADDRESS = -4,
            [Description("User name is empty")] EMPTY_USERNAME = -5,
            [Description("Password is empty")] EMPTY_PASSWORD = -6,
            [Description("Invalid or missing server address.\n(Format: https://cloud.example:443)")] PARSE_SERVERADDRESS = -7,
            [Description("Invalid protocol")] PARSE_PROTOCOL = -8,
            [Description("Invalid host")] PARSE_HOST = -9,
            [Description("Invalid port")] PARSE_PORT = -10,
            [Description("Unsupported protocol")] UNSUPPORTED_PROTOCOL = -11,
        }

        /// <summary>
        /// Supplied arguments override registry values field by field, and a value counts as
        /// missing only when neither source provides it. Checks run in the order address, user
        /// name, password, and only the first missing one is recorded. When all are present, the
        /// credentials and timeout are stored and the chosen address is parsed, which may still set
        /// a parse error. Example: an empty registry password with strSuppliedPassword set passes
        /// and uses the supplied value.
        /// </summary>
        public static MCSettings GetMCSettings(string strProductName, string strSuppliedAddress = null, string strSuppliedUsername = null, string strSuppliedPassword = null)
        {
            string strMCServerAddress = GetStringSetting("MCServerAddress", strProductName);
            string strMCUserName = GetStringSetting("MCUserName", strProductName);
            string strMCPassword = GetStringSetting("MCPassword", strProductName);
            uint nMCTimeout = GetMCTimeout(strProductName);

            MCSettings settings = new MCSettings();

            if ((strMCServerAddress.Length == 0) && string.IsNullOrEmpty(strSuppliedAddress))
            {
                settings.error = MCSettingsError.NO_SERVERADDRESS_REGISTRY;
            }
            else if ((strMCUserName.Length == 0) && string.IsNullOrEmpty(strSuppliedUsername))
            {
                settings.error = MCSettingsError.NO_USERNAME_IN_REGISTRY;
            }
            else if ((strMCPassword.Length == 0) && string.IsNullOrEmpty(strSuppliedPassword))
            {
                settings.error = MCSettingsError.NO_PASSWORD_IN_REGISTRY;
            }
            else
            {
                settings.strUsername = (!string.IsNullOrEmpty(strSuppliedUsername)) ? strSuppliedUsername : strMCUserName;
                settings.strPassword = (!string.IsNullOrEmpty(strSuppliedPassword)) ? strSuppliedPassword : strMCPassword;
                settings.nTimeout = nMCTimeout;

                if (!string.IsNullOrEmpty(strSuppliedAddress))
                {
                    settings.ParseServerAddress(strSuppliedAddress);
                }
                else
                {
                    settings.ParseServerAddress(strMCServerAddress);
                }
            }

            return settings;
        }

        /// <summary>
        /// Reads the product subkey only when the base value is null or empty, so a base address
        /// applies to every product; returns an empty string if a read throws.
        /// </summary>
        public static string GetServerAddress(string strProductName)
        {
            try
            {
                string serverAddress = SITRegistryFunctions.Read64BitRegKeyString(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "MCServerAddress");
                if (serverAddress == null || serverAddress.Length == 0)
                {
                    //Try per-product config
                    serverAddress = SITRegistryFunctions.Read64BitRegKeyString(
                        SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                        strRegXmlReportPath + "\\" + strProductName,
                        "MCServerAddress");
                }
                return serverAddress;
            }
            catch (Exception)
            {
            }
            return "";
        }

        public static string GetMCUserName(string strProductName)
        {
            return GetStringSetting("MCUserName", strProductName);  
        }

        public static string GetMCPassword(string strProductName)
        {
            return GetStringSetting("MCPassword", strProductName);
        }

        /// <summary>
        /// Values of 30 or less are ignored at each level. Example: base 20 and product 60 give 60;
        /// base 0 and product 0 give the 300 second default, as does any exception.
        /// </summary>
        public static uint GetMCTimeout(string strProductName)
        {
            try
            {
                uint value = SITRegistryFunctions.Read64BitRegKeyDWORD(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath,
                    "MCTimeout");
                if (value > 30)
                {
                    return value;
                }
                //try per-product config
                value = SITRegistryFunctions.Read64BitRegKeyDWORD(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegXmlReportPath + "\\" + strProductName,
                    "MCTimeout");
                if (value > 30)
                {
                    return value;
                }
            }
            catch (Exception)
            {
            }

            return 300;
        }

        public static string GetMailSmtpServer(string strProductName)
        {
            return GetStringSetting("MailSmtpServer", strProductName);
        }

        public static string GetMailToAddress(string strProductName)
        {
            return GetStringSetting("MailToAddress", strProductName);
        }

        public static string GetMailCCAddress(string strProductName)
        {
            return GetStringSetting("MailCCAddress", strProductName);
        }

        public static string GetMailFromAddress(string strProductName)
        {
            string value = GetStringSetting("MailFromAddress", strProductName);
            // An empty or missing sender falls back to a fixed no-reply address.
            if (value == null || value.Length == 0)
            {
                value = "noreply@mailer.example";
            }
            return value;
        }

        public static string GetMailLogin(string strProductName)
        {
            return GetStringSetting("MailLogin", strProductName);
        }

        public static string GetMailPassword(string strProductName)
        {
            return GetStringSetting("MailPassword", strProductName);
        }
        #endregion // Registry functions

        #region Other helper functions
        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI and UriBuilder.Path keeps its escaping, so
                // UnescapeDataString turns %20 back into spaces before GetDirectoryName drops the
                // file name.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static string GetTemplateFilePath()
        {
            // The XSL template is expected in a report_xsl folder beside the running assembly.
            return Path.Combine(AssemblyDirectory, "report_xsl", "report.xsl");
        }

        public static bool ShouldMakeReportIntoPdf(string strProductName)
        {
            return GetBooleanSetting("MakeReportIntoPdf", strProductName);
        }

        public static bool ShouldMakeHardwareReport(string strProductName)
        {
            return GetBooleanSetting("EnableHardwareReport", strProductName);
        }

        public static bool ShouldHideSignature()
        {
            // No product name is passed, so no per-product subkey can override this flag.
            return GetBooleanSetting("HideSignature");
        }

        #endregion // Other helper functions

        #region Installed products
        public static SITProduct[] GetInstalledProducts()
        {
            ArrayList productList = new ArrayList();

            string[] installedSubKeys =
                SITRegistryFunctions.GetSubKeys(
                    SITRegistryFunctions.HKEY_LOCAL_MACHINE,
                    strRegCompanyPath + "\\Installed Products");

            // Returns an empty array rather than null when GetSubKeys returns null.
            if (installedSubKeys == null)
            {
                return (SITProduct[])productList.ToArray(typeof(SITProduct));
            }

            for (int i = 0; i < installedSubKeys.Length; ++i)
            {
                SITProduct prod = null;

                string s = installedSubKeys[i];
                // A subkey is kept only if it starts with 0x, has 02 at character positions 4 and
                // 5, and has a nonempty AppName. The subkey name itself becomes the product id.
                if (s.StartsWith("0x"))
                {
                    // Check that it's a Garrovia product 
                    if (s.Substring(4, 2) == "02")
                    {
                        string name = SITRegistryFunctions.Read64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strRegCompanyPath + "\\Installed Products\\" + s, "AppName");
                        if (name.Length > 0)
                        {
                            prod = new SITProduct();
                            prod.strProductName = name;
                            prod.strIxleTroProductId = s;
                            prod.blProdId = SITRegistryFunctions.Read64BitRegKeyMultiString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, strRegCompanyPath + "\\Installed Products\\" + s, "Blprodid");
                            // When the Blprodid multi-string is absent, the name mapping supplies
                            // ids, and it can itself return null for an unrecognised name, leaving
                            // blProdId null.
                            if (prod.blProdId == null)
                            {
                                prod.blProdId = MapProductNameToGarroviaID(prod.strProductName);
                            }
                            productList.Add(prod);
                        }
                    }
                }
            }

            return (SITProduct[])productList.ToArray(typeof(SITProduct));
        }



        /// <summary>
        /// Matches by name prefix and returns a one-element id array, or null when no prefix
        /// matches; the checks are separate ifs, so a later match would overwrite an earlier one.
        /// </summary>
        private static string[] MapProductNameToGarroviaID(string strProductName)
        {
            string[] prodIds = null;

            if (strProductName.StartsWith("Garrovia File"))
            {
                prodIds = new string[1] { "28" };
            }
            if (strProductName.StartsWith("Garrovia Flash") ||
                strProductName.StartsWith("Garrovia Removable"))
            {
                prodIds = new string[1] { "12" };
            }
            if (strProductName.StartsWith("Garrovia LUN"))
            {
                prodIds = new string[1] { "26" };
            }

            return prodIds;
        }


        #endregion // Installed products
    }
}
