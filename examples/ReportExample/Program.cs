using System;
using System.IO;
using VeldaFen;

// Builds one erasure report with two erased files and saves it, signed, into the folder named on
// the command line (an HTML copy is written beside it).
class Program
{
    static int Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : "reports";
        IGarroviaXML5 reporter = new GarroviaXML5();
        reporter.SetCommandLineMode();

        reporter.CreateNewReport("Garrovia File Eraser", "5.2", "File Eraser", "28");
        reporter.AddErasureEntry();
        foreach (string name in new[] { "secret.docx", "budget.xlsx" })
        {
            reporter.AddFileErasureEntry("Erasure File", "C:\\Users\\demo\\" + name, "Wipe", "C:", 2, "Successful",
                512, 2048, 2048, "00:00:03", "2026-12-14 10:00:00", "2026-12-14 10:00:03", "");
        }
        reporter.AddCustomFieldToLatestErasureEntry("Ticket", "HD-4711");
        reporter.AddUserData("Operator", "Name", "Demo User");

        string path = reporter.GenerateFilePath(folder);
        int result = reporter.Close(path, "");
        if (result != 0)
        {
            Console.Error.WriteLine("Close failed (" + result + "): " + reporter.GetErrorMessage());
            return 1;
        }
        Console.WriteLine("Report: " + Path.GetFullPath(reporter.GetFileName()));
        Console.WriteLine("UUID: " + reporter.GetReportUUID());
        return 0;
    }
}
