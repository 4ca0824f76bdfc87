using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VeldaFen
{
    /// <summary>
    /// These are thin P/Invoke declarations for the native erasure library, plus managed overloads
    /// of the same names that supply the shared error buffer and turn exceptions into a -1 result.
    /// All imports use the Cdecl calling convention.
    /// </summary>
    static class GarroviaApiLibrary
    {
        #region Constants
        /// <summary>
        /// This is the capacity in characters that is handed to the native calls as the error
        /// buffer size. The buffer in sbErrorMsg is created with the same value, so the two must
        /// change together.
        /// </summary>
        private const uint maxErrorMsgSize = 1024;
        private const string garroviaApiLibraryDllFileName = "GarroviaApiLibrary.dll";
        private const string strMsgErrorDllNotFound = "The dll GarroviaApiLibrary.dll could not be found.\nPlease reinstall the product.";
        #endregion

        #region Variables
        /// <summary>
        /// One buffer is shared by every wrapper. Each call overwrites the message left by the
        /// previous one, so a caller must read it straight after the call it belongs to. Its
        /// capacity matches maxErrorMsgSize, the size each wrapper passes to the native side.
        /// </summary>
        public static StringBuilder sbErrorMsg = new StringBuilder((int)maxErrorMsgSize);
        private static SITLog sitLog = SITLog.Instance;
        private static SITError sitError = SITError.Instance;
        #endregion

        #region Constructors
        /// <summary>
        /// The static constructor runs once, before the first use of any member of this class, so
        /// the native logging switch is set before any wrapper call reaches the library. Native
        /// logging stays on only when the configured log level is exactly 2; every other level
        /// turns it off. A missing library is left to the wrappers, which report it.
        /// </summary>
        static GarroviaApiLibrary()
        {
            if (SITSettings.GetLogLevel() != 2)
            {
                try
                {
                    disableLogging();
                }
                catch (DllNotFoundException)
                {
                }
            }
        }
        #endregion

        #region Externals
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void disableLogging();

        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int consumeHaspLicense(uint type, uint amount);

        /// <summary>
        /// The result is marshalled with the default bool marshalling, which is a 4-byte Win32
        /// BOOL.
        /// </summary>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool getLDK();

        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getHaspRemainingLicenses(uint licenseType);

        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getHaspLicenseExpiration(uint licenseType);

        /// <summary>
        /// The licence type is marshalled here as an ANSI string, unlike the wide strings used by
        /// the management console calls below.
        /// </summary>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int updateHasp([MarshalAs(UnmanagedType.LPStr)]string licenseType);

        /// <summary>
        /// Function to retrieve the current time form the remote server
        /// </summary>
        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        /// <param name="errorMsg">A string buffer to receive the error message</param>
        /// <param name="dwErrorMsgSize">The maximum size of the error message buffer</param>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long getMcTimestamp(uint mcVersion, 
            [MarshalAs(UnmanagedType.LPWStr)]string url,
            [Out]StringBuilder errorMsg, ref uint dwErrorMsgSize);

        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        /// <param name="usr">{username to login}</param>
        /// <param name="pwd">{password to login}</param>
        /// <param name="licenseType">The type of license</param>
        /// <param name="errorMsg">A string buffer to receive the error message</param>
        /// <param name="dwErrorMsgSize">The maximum size of the error message buffer</param>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern long getMcLicenseExpiration(uint mcVersion,
            [MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]string usr,
            [MarshalAs(UnmanagedType.LPWStr)]string pwd,
            uint licenseType,
            [Out]StringBuilder errorMsg, ref uint dwErrorMsgSize);

        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        /// <param name="usr">{username to login}</param>
        /// <param name="pwd">{password to login}</param>
        /// <param name="licenseType">The type of license</param>
        /// <param name="amount">The number of licenses to be used</param>
        /// <param name="errorMsg">A string buffer to receive the error message</param>
        /// <param name="dwErrorMsgSize">The maximum size of the error message buffer</param>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int consumeLicense(uint mcVersion,
            [MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]string usr,
            [MarshalAs(UnmanagedType.LPWStr)]string pwd,
            uint licenseType,
            uint amount,
            [Out]StringBuilder errorMsg, ref uint dwErrorMsgSize);

        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        /// <param name="username">{username to login}</param>
        /// <param name="password">{password to login}</param>
        /// <param name="licenseType">The type of license</param>
        /// <param name="errorMsg">A string buffer to receive the error message</param>
        /// <param name="dwErrorMsgSize">The maximum size of the error message buffer</param>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getMcRemainingLicenses(uint mcVersion,
            [MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]string username,
            [MarshalAs(UnmanagedType.LPWStr)]string password,
            uint licenseType,
            [Out]StringBuilder errorMsg, ref uint dwErrorMsgSize);

        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        /// <param name="username">{username to login}</param>
        /// <param name="password">{password to login}</param>
        /// <param name="report">The Garrovia XML report to be uploaded</param>
        /// <param name="errorMsg">A string buffer to receive the error message</param>
        /// <param name="dwErrorMsgSize">The maximum size of the error message buffer</param>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int uploadReport(uint mcVersion,
            [MarshalAs(UnmanagedType.LPWStr)]string url,
            [MarshalAs(UnmanagedType.LPWStr)]string username,
            [MarshalAs(UnmanagedType.LPWStr)]string password,
            [MarshalAs(UnmanagedType.LPWStr)]string report,
            [Out]StringBuilder errorMsg, ref uint dwErrorMsgSize);

        /// <summary>
        /// The caller supplies the report buffer and its size. The size is passed by reference, so
        /// the native side can change it.
        /// </summary>
        [DllImport(garroviaApiLibraryDllFileName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getGarroviaHardwareReport([Out]StringBuilder hwReport, ref uint dwhwReportSize);
        #endregion

        #region getMcTimestamp
        /// <summary>
        /// Function to retrieve the current time form the remote server
        /// </summary>
        /// <param name="mcVersion">The version of Management Console</param>
        /// <param name="url">The {Management Console URL}</param>
        public static long getMcTimestamp(uint mcVersion, [MarshalAs(UnmanagedType.LPWStr)]string url)
        {
            // -1 is returned whenever the native call never completed, either because the library
            // is missing or because the call threw. Callers cannot tell that case apart from a -1
            // returned by the library itself.
            long returnCode = -1;
            try
            {
                // The size is reset on every call because it is passed by reference and the native
                // side may change it. Without the reset, a later call could be told the buffer is
                // smaller than it really is.
                uint dwErrorMsgSize = maxErrorMsgSize;
                returnCode = getMcTimestamp(mcVersion, url, sbErrorMsg, ref dwErrorMsgSize);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError(strMsgErrorDllNotFound);
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(1, "getMcTimestamp: " + ex.Message);
            }
            return returnCode;
        }

        /// <summary>
        /// This follows the same pattern as getMcTimestamp. It returns -1 if the library is missing
        /// or the call throws, and otherwise returns whatever the native function returns.
        /// </summary>
        public static long getMcLicenseExpiration(uint mcVersion, [MarshalAs(UnmanagedType.LPWStr)]string url, [MarshalAs(UnmanagedType.LPWStr)]string usr, [MarshalAs(UnmanagedType.LPWStr)]string pwd, uint licenseType)
        {
            long returnCode = -1;
            try
            {
                uint dwErrorMsgSize = maxErrorMsgSize;
                returnCode = getMcLicenseExpiration(mcVersion, url, usr, pwd, licenseType, sbErrorMsg, ref dwErrorMsgSize);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError(strMsgErrorDllNotFound);
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(1, "getMcLicenseExpiration: " + ex.Message);
            }
            return returnCode;
        }

        /// <summary>
        /// This consumes the given number of licences of the given type on the management console.
        /// A return of -1 can also mean the native call never ran.
        /// </summary>
        public static int consumeLicense(uint mcVersion, [MarshalAs(UnmanagedType.LPWStr)]string url, [MarshalAs(UnmanagedType.LPWStr)]string usr, [MarshalAs(UnmanagedType.LPWStr)]string pwd, uint licenseType, uint amount)
        {
            int returnCode = -1;
            try
            {
                uint dwErrorMsgSize = maxErrorMsgSize;
                returnCode = consumeLicense(mcVersion, url, usr, pwd, licenseType, amount, sbErrorMsg, ref dwErrorMsgSize);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError(strMsgErrorDllNotFound);
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(1, "consumeLicense: " + ex.Message);
            }
            return returnCode;
        }

        public static int getMcRemainingLicenses(uint mcVersion, [MarshalAs(UnmanagedType.LPWStr)]string url, [MarshalAs(UnmanagedType.LPStr)]string username, [MarshalAs(UnmanagedType.LPStr)]string password, uint licenseType)
        {
            int returnCode = -1;
            try
            {
                uint dwErrorMsgSize = maxErrorMsgSize;
                returnCode = getMcRemainingLicenses(mcVersion, url, username, password, licenseType, sbErrorMsg, ref dwErrorMsgSize);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError(strMsgErrorDllNotFound);
            }
            catch (Exception ex)
            {
                // Only this wrapper appends the native error text to the log row. The buffer may
                // still hold the message from an earlier call if this one failed before writing to
                // it.
                sitLog.AddLogRow(1, "getMcRemainingLicenses - " + ex.Message + ": " + sbErrorMsg);
            }
            return returnCode;
        }
        #endregion

        #region Upload
        /// <summary>
        /// The whole XML report is passed as a single string, with the same error handling as the
        /// other wrappers.
        /// </summary>
        public static int uploadReport(uint mcVersion, [MarshalAs(UnmanagedType.LPWStr)]string url, [MarshalAs(UnmanagedType.LPStr)]string username, [MarshalAs(UnmanagedType.LPStr)]string password, [MarshalAs(UnmanagedType.LPStr)]string report)
        {
            int returnCode = -1;
            try
            {
                uint dwErrorMsgSize = maxErrorMsgSize;
                returnCode = uploadReport(mcVersion, url, username, password, report, sbErrorMsg, ref dwErrorMsgSize);
            }
            catch (DllNotFoundException)
            {
                sitError.ReportError(strMsgErrorDllNotFound);
            }
            catch (Exception ex)
            {
                sitLog.AddLogRow(1, "uploadReport: " + ex.Message);
            }
            return returnCode;
        }
        #endregion
    }
}
