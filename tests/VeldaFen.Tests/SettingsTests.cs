/*
 * Checks how per-product settings are read, with product values taking precedence over global
 * ones. It also checks how console settings are parsed, encrypted, stored and reported as missing,
 * how installed products are listed with their ids, and how file subtargets are summed into an
 * erasure target. Settings go through TestEnvironment helpers or SITRegistryFunctions into a
 * registry kept as files in the test folder, which the password test reads directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IxleTro;
using VeldaFen;
using Xunit;

public class SettingsTests
{
    private readonly string product = TestEnvironment.NewProduct();

    [Fact]
    public void ProductValueWinsOverGlobalAndTypesReadBack()
    {
        TestEnvironment.SetGlobal("MailSmtpServer", "global.example");
        Assert.Equal("global.example", SITSettings.GetMailSmtpServer(product));
        TestEnvironment.Set(product, "MailSmtpServer", "product.example");
        Assert.Equal("product.example", SITSettings.GetMailSmtpServer(product));

        TestEnvironment.Set(product, "DeleteReportAfterUpload", 1u);
        Assert.True(SITSettings.DeleteReportAfterUpload(product));
        // A flag that was never written reads as false.
        Assert.False(SITSettings.DoNotSendReportToMCAtOnce(product));

        string key = TestEnvironment.XmlReportPath(product);
        // The registry helpers return 0 on a successful write, and a multi-string read under a key
        // that does not exist gives null.
        Assert.Equal(0, SITRegistryFunctions.Write64BitRegKeyDWORD(SITRegistryFunctions.HKEY_LOCAL_MACHINE, key, "MCTimeout", 95));
        Assert.Equal(95u, SITSettings.GetMCTimeout(product));
        Assert.Null(SITRegistryFunctions.Read64BitRegKeyMultiString(SITRegistryFunctions.HKEY_LOCAL_MACHINE, key + "\\Missing", "Blprodid"));
    }

    [Fact]
    public void EncryptedPasswordIsStoredHiddenAndReadBackInClear()
    {
        SITSettings.MCSettings settings = new SITSettings.MCSettings("https://mc.example:8443", "operator", "pa55 wörd");
        Assert.Equal(0, SITProductSettings.SaveMCSettingsToRegistry(settings, product));

        // Reads the stored value straight from its file, which must not contain the clear-text
        // password.
        string stored = System.IO.File.ReadAllText(System.IO.Path.Combine(TestEnvironment.Folder, "registry", "HKEY_LOCAL_MACHINE",
            "SOFTWARE", "Garrovia", "Garrovia XML Reports", product, "MCPassword.sz"));
        Assert.DoesNotContain("pa55", stored);

        SITSettings.MCSettings read = SITSettings.GetMCSettings(product);
        Assert.Equal(SITSettings.MCSettingsError.NONE, read.error);
        Assert.Equal("pa55 wörd", read.strPassword);
        Assert.Equal("operator", read.strUsername);
        Assert.Equal("https://mc.example:8443", read.GetServerAddress());

        // A password of over 150 characters that includes a non-ASCII letter must also come back
        // intact after encryption and decryption.
        string longPassword = new string('p', 150) + " wörd";
        Assert.Equal(0, SITProductSettings.SaveMCSettingsToRegistry(new SITSettings.MCSettings("https://mc.example", "operator", longPassword), product));
        Assert.Equal(longPassword, SITSettings.GetMCSettings(product).strPassword);
    }

    /// <summary>
    /// Missing ports are filled in from the scheme, 80 for http and 443 for https, and a trailing
    /// slash is dropped; on every error case the parsed address is null.
    /// </summary>
    [Theory]
    [InlineData("", (int)SITSettings.MCSettingsError.PARSE_SERVERADDRESS, null)]
    [InlineData("mc.example", (int)SITSettings.MCSettingsError.PARSE_HOST, null)]
    [InlineData("://mc.example", (int)SITSettings.MCSettingsError.PARSE_PROTOCOL, null)]
    [InlineData("ftp://mc.example", (int)SITSettings.MCSettingsError.UNSUPPORTED_PROTOCOL, null)]
    [InlineData("http://mc.example:port", (int)SITSettings.MCSettingsError.PARSE_PORT, null)]
    [InlineData("http://mc.example", (int)SITSettings.MCSettingsError.NONE, "http://mc.example:80")]
    [InlineData("https://mc.example", (int)SITSettings.MCSettingsError.NONE, "https://mc.example:443")]
    [InlineData("https://mc.example:9443/", (int)SITSettings.MCSettingsError.NONE, "https://mc.example:9443")]
    public void ParseServerAddress(string address, int error, string parsed)
    {
        SITSettings.MCSettings settings = new SITSettings.MCSettings(address, "u", "p");
        Assert.Equal((SITSettings.MCSettingsError)error, settings.error);
        Assert.Equal(parsed, settings.GetServerAddress());
    }

    [Fact]
    public void GetMCSettingsNamesWhatIsMissingAndPrefersSuppliedValues()
    {
        // Missing values are reported one at a time in the order address, user name, password;
        // each step writes the value named by the previous error.
        Assert.Equal(SITSettings.MCSettingsError.NO_SERVERADDRESS_REGISTRY, SITSettings.GetMCSettings(product).error);
        TestEnvironment.Set(product, "MCServerAddress", "http://registry.example:8080");
        Assert.Equal(SITSettings.MCSettingsError.NO_USERNAME_IN_REGISTRY, SITSettings.GetMCSettings(product).error);
        TestEnvironment.Set(product, "MCUserName", "reg-user");
        Assert.Equal(SITSettings.MCSettingsError.NO_PASSWORD_IN_REGISTRY, SITSettings.GetMCSettings(product).error);
        TestEnvironment.Set(product, "MCPassword", "reg-pass");

        SITSettings.MCSettings fromRegistry = SITSettings.GetMCSettings(product);
        Assert.Equal("http://registry.example:8080", fromRegistry.GetServerAddress());
        // A timeout that was never written reads as 300.
        Assert.Equal(300u, fromRegistry.nTimeout);

        // Supplied values replace the registry ones, and the supplied address is parsed the same
        // way, gaining port 443.
        SITSettings.MCSettings supplied = SITSettings.GetMCSettings(product, "https://given.example", "given-user", "given-pass");
        Assert.Equal("https://given.example:443", supplied.GetServerAddress());
        Assert.Equal("given-user", supplied.strUsername);
        Assert.Equal("given-pass", supplied.strPassword);
    }

    [Fact]
    public void InstalledProductsAreFoundWithTheirIds()
    {
        // Each product is a subkey of this key named by its id, holding AppName and optionally
        // Blprodid.
        string installed = "SOFTWARE\\Garrovia\\Installed Products\\";
        UIntPtr hklm = SITRegistryFunctions.HKEY_LOCAL_MACHINE;
        SITRegistryFunctions.Write64BitRegKeyString(hklm, installed + "0x0002A1", "AppName", "Garrovia Drive Eraser");
        TestEnvironment.WriteMultiString(installed + "0x0002A1", "Blprodid", "11\n31");
        SITRegistryFunctions.Write64BitRegKeyString(hklm, installed + "0x0002B2", "AppName", "Garrovia File Eraser");
        SITRegistryFunctions.Write64BitRegKeyString(hklm, installed + "0x0005C3", "AppName", "Other Vendor Tool");
        SITRegistryFunctions.Write64BitRegKeyString(hklm, installed + "Settings", "AppName", "Not a product");

        // Only the two products with keys starting 0x0002 are expected back, in this order. The
        // 0x0005 key and the Settings key are left out, and a product without Blprodid gets 28.
        SITProduct[] products = SITSettings.GetInstalledProducts();

        Assert.Equal(new[] { "Garrovia Drive Eraser", "Garrovia File Eraser" }, Array.ConvertAll(products, p => p.strProductName));
        Assert.Equal(new[] { "11", "31" }, products[0].blProdId);
        Assert.Equal("0x0002A1", products[0].strIxleTroProductId);
        Assert.Equal(new[] { "28" }, products[1].blProdId);
        // After the whole tree is removed the result is an empty array, not null.
        Assert.True(SITRegistryFunctions.DeleteRegTree(hklm, "SOFTWARE\\Garrovia\\Installed Products"));
        Assert.Empty(SITSettings.GetInstalledProducts());
    }

    [Fact]
    public void TargetSumsCapacitiesAndStatesPerSubtarget()
    {
        Hashtable table = new Hashtable();
        table["C:"] = new List<SITFileSubTarget> { File("C:", 100, "Successful"), File("C:", 50, "Failed") };
        table["D:"] = new List<SITFileSubTarget> { File("D:", 7, "Successful") };
        table["E:"] = new List<SITFileSubTarget> { File("E:", 3, "Failed") };

        // The target capacity sums every file: 100 + 50 + 7 + 3 = 160. C: has 2 files totalling
        // 150 and, mixing success and failure, becomes Completed with exceptions. D: and E: keep
        // their single file's state, and an empty table gives null.
        entryElement target = SITFileSubTarget.GetTargetFromHashTable(table)[0];

        Assert.Equal("160", target.entry[1].Value);
        Dictionary<string, entryElement> byTarget = new Dictionary<string, entryElement>();
        // Subtargets come out in Hashtable order, which is not fixed, so each is looked up by its
        // first entry, the subtarget name.
        foreach (entryElement sub in target.entries)
        {
            byTarget[sub.entry[0].Value] = sub;
        }
        Assert.Equal(new[] { "2", "150", "Completed with exceptions" }, new[] { byTarget["C:"].entry[2].Value, byTarget["C:"].entry[3].Value, byTarget["C:"].entry[4].Value });
        Assert.Equal("Successful", byTarget["D:"].entry[4].Value);
        Assert.Equal("Failed", byTarget["E:"].entry[4].Value);
        Assert.Null(SITFileSubTarget.GetTargetFromHashTable(new Hashtable()));
    }

    /// <summary>
    /// Builds a file subtarget on the given target with the given capacity and state, all other
    /// text fields empty.
    /// </summary>
    private static SITFileSubTarget File(string target, ulong capacity, string state)
    {
        return new SITFileSubTarget("Erasure File", target + "\\f", "Wipe", target, "volume", capacity, 2, state, "", "", "", "", new SITFileInfoStruct());
    }
}
