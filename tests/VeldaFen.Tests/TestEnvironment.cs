/*
 * Shared setup and helpers for the tests. A static constructor makes a fresh temp folder, points
 * the registry variable into it and writes the global log and report-index settings. Per-product
 * settings go under XmlReportPath(product) through Set, which fails the test on any nonzero write
 * result. Tests build a reporter with NewReporter and close a one-entry report with
 * CloseSmallReport. Other helpers find repository files and start extra MC stub servers.
 */
using System;
using System.Diagnostics;
using System.IO;
using IxleTro;
using VeldaFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One registry folder, log and report index for the whole run, set before the library's
/// singletons read them; the servers' addresses come from .ci/run's environment.
/// </summary>
static class TestEnvironment
{
    /// <summary>
    /// The Guid suffix gives each run its own folder, so nothing left by earlier runs is read.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "veldafen-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string LogFile = Path.Combine(Folder, "log.txt");
    /// <summary>
    /// Each address falls back to a local default when its environment variable is unset.
    /// </summary>
    public static readonly string McUrl = Environment.GetEnvironmentVariable("GARROVIA_MC_URL") ?? "http://127.0.0.1:18080";
    public static readonly string McStore = Environment.GetEnvironmentVariable("GARROVIA_MC_STORE") ?? "/tmp/garrovia-mc";
    public static readonly string MailDir = Environment.GetEnvironmentVariable("GARROVIA_MAILDIR") ?? "/tmp/garrovia-mail";
    public const string McUser = "admin";
    public const string McPassword = "secret";
    /// <summary>
    /// Only NewProduct increments this. The assembly attribute above turns off parallel test runs.
    /// </summary>
    private static int productCount;

    /// <summary>
    /// The environment variable is set before the first SetGlobal, so the writes should land under
    /// Folder/registry, the tree WriteMultiString also fills.
    /// </summary>
    static TestEnvironment()
    {
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable("GARROVIA_REGISTRY_DIR", Path.Combine(Folder, "registry"));
        SetGlobal("LogFilePath", LogFile);
        SetGlobal("LogLevel", 3u);
        SetGlobal("ReportIndexPath", Path.Combine(Folder, "reportindex.dat"));
    }

    public static string XmlReportPath(string product)
    {
        // A null product gives the root path used for global settings. Otherwise the name is
        // appended after a backslash, e.g. root + "\Test Product 1 ab12cd".
        return product == null ? SITSettings.GetXmlReportRegistryPath() : SITSettings.GetXmlReportRegistryPath() + "\\" + product;
    }

    public static void SetGlobal(string name, string value) { Set(null, name, value); }
    public static void SetGlobal(string name, uint value) { Set(null, name, value); }

    public static void Set(string product, string name, string value)
    {
        // A nonzero return from the write fails the calling test at once.
        Assert.Equal(0, SITRegistryFunctions.Write64BitRegKeyString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, XmlReportPath(product), name, value));
    }

    public static void Set(string product, string name, uint value)
    {
        Assert.Equal(0, SITRegistryFunctions.Write64BitRegKeyDWORD(SITRegistryFunctions.HKEY_LOCAL_MACHINE, XmlReportPath(product), name, value));
    }

    /// <summary>A multi-string value, set by hand as a user would (the library writes none).</summary>
    public static void WriteMultiString(string keyPath, string name, string lines)
    {
        // Backslashes become slashes, so key "A\B" maps to registry/HKEY_LOCAL_MACHINE/A/B, and
        // the value is stored in a file named name + ".multi_sz".
        string folder = Path.Combine(Folder, "registry", "HKEY_LOCAL_MACHINE", keyPath.Replace('\\', '/'));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name + ".multi_sz"), lines);
    }

    /// <summary>A product name of its own for each test, so that per-product settings do not meet.</summary>
    public static string NewProduct()
    {
        // The counter plus six hex digits of a Guid, e.g. "Test Product 3 1f0a9c".
        return "Test Product " + (++productCount) + " " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    public static void SetMC(string product, string url)
    {
        Set(product, "MCServerAddress", url);
        Set(product, "MCUserName", McUser);
        Set(product, "MCPassword", McPassword);
    }

    public static GarroviaXML5 NewReporter()
    {
        GarroviaXML5 reporter = new GarroviaXML5();
        reporter.SetCommandLineMode();
        return reporter;
    }

    /// <summary>A report with one erasure of one file, closed into a new file.</summary>
    public static string CloseSmallReport(GarroviaXML5 reporter, string product)
    {
        reporter.CreateNewReport(product, "1.0", "", "28");
        reporter.AddErasureEntry();
        reporter.AddFileErasureEntry("Erasure File", "/nonexistent/a.txt", "Wipe", "C:", 2, "Successful", 512, 8, 8, "1", "", "", "");
        // A random file name under Folder/reports, so reports never overwrite each other.
        string path = Path.Combine(Folder, "reports", Guid.NewGuid().ToString("N") + ".xml");
        int result = reporter.Close(path, "");
        // Both 0 and 0x07 are accepted. Any other code fails with the reporter's own error
        // message.
        Assert.True(result == 0 || result == 0x07, "Close: " + result + " " + reporter.GetErrorMessage());
        return path;
    }

    public static string RepositoryFile(string relative)
    {
        // Walks up from the test binary's folder to the root. The first ancestor holding the
        // relative path wins, and a FileNotFoundException is thrown if none does.
        for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, relative)))
            {
                return Path.Combine(dir.FullName, relative);
            }
        }
        throw new FileNotFoundException(relative);
    }

    /// <summary>Another MC stand-in, on a port of its own.</summary>
    public static Process StartMCServer(int port, string store)
    {
        // Both paths are wrapped in quotes so that spaces in them survive argument splitting.
        ProcessStartInfo info = new ProcessStartInfo("python3",
            "\"" + RepositoryFile("stubs/mc_server.py") + "\" --port " + port + " --user " + McUser + " --password " + McPassword + " --store \"" + store + "\"");
        info.UseShellExecute = false;
        Process process = Process.Start(info);
        // Polls the port up to 100 times, 100 ms apart, about 10 s in all.
        for (int i = 0; i < 100; ++i)
        {
            try
            {
                // A successful connection means the server is listening. The probe client is
                // disposed straight away.
                using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return process;
            }
            catch (System.Net.Sockets.SocketException)
            {
                System.Threading.Thread.Sleep(100);
            }
        }
        // The process is returned even if the port never opened, so callers cannot tell a timeout
        // from success.
        return process;
    }
}
