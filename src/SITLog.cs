namespace VeldaFen
{
    using System;
    using System.IO;

    class SITLog
    {
        private string strLogPath = "";

        // private constructor
        private SITLog()
        {
            // get installation path
            strLogPath = SITSettings.GetLogFilePath();

            if (strLogPath == null)
                strLogPath = "";
        }

        /// <summary>
        /// Created once by the type initializer; all callers share it through Instance.
        /// </summary>
        private static readonly SITLog instance = new SITLog(); // single shared instance

        public static SITLog Instance
        {
            get
            {
                return instance;
            }
        }

        #region Log

        ////////////////////////////////////////////////////////////////////////
        //
        // Add message to log 
        //
        //
        // nLogLevel	: Possible values are 1-3
        //		          - 1 ONLY ERROR MESSAGES
        //		          - 2 Error messages and messages from functions called in the libraries by the tool.  
        //				          Mostly from Garrovia.dll.
        //		          - 3 All messages from the tool.
        public void AddLogRow(int nLogLevel, string strLogRow)
        {
            // No log file path means logging is silently off.
            if (strLogPath == null || strLogPath == "")
            {
                return;
            }

            // Serializes appends from several threads to the same file.
            lock (this) // for thread safety
            {
                try
                {
                    // Strips CRLF pairs so one call stays on one line; a lone CR or LF is kept.
                    strLogRow = strLogRow.Replace("\r\n", "");
                    // Rows are written only when their level is at or below the configured level,
                    // so level 1 always appears when logging is on.
                    if (nLogLevel <= SITSettings.GetLogLevel())
                    {
                        // write to file when log level is suffiecient
                        if (strLogRow.Length == 0)
                        {
                            File.AppendAllText(strLogPath, Environment.NewLine);
                        }
                        else
                        {
                            string strToLog = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ": " + strLogRow + Environment.NewLine;
                            File.AppendAllText(strLogPath, strToLog);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
    }
}
