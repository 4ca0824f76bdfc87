/*
 * Process-wide error reporter, created once in the static constructor. Each report is written to
 * the console and to SITLog, and is shown in an error message box until DisableMessageBox is
 * called.
 */
using System;
using System.Windows.Forms;

namespace VeldaFen
{
    class SITError
    {
        private static readonly SITError instance;
        static SITError()
        {
            instance = new SITError();
        }

        private bool isMessageBoxEnabled = true;

        private SITError() 
        { 
        }

        public static SITError Instance
        {
            get 
            { 
                return instance; 
            }
        }

        public void ReportError(String message)
        {
            // Newlines are flattened only for the log line; the box shows the original text.
            String strLog = "Error: " + message.Replace("\n", " ");
            Console.WriteLine(strLog);
            SITLog.Instance.AddLogRow(1, strLog);
            
            if(isMessageBoxEnabled)
            {
                MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);        
            }
        }

        public void DisableMessageBox()
        {
            isMessageBoxEnabled = false;
        }
    }
}
