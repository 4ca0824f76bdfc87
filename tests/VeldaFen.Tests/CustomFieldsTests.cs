using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IxleTro;
using VeldaFen;
using Xunit;

public class CustomFieldsTests
{
    private const string Installed = "SOFTWARE\\Garrovia\\Installed Products";
    private readonly string productName = TestEnvironment.NewProduct();

    private static SITProduct Product(string name, params string[] fields)
    {
        SITProduct product = new SITProduct();
        product.strProductName = name;
        foreach (string field in fields)
        {
            SITCustomField customField = new SITCustomField(product);
            customField.strFieldName = field;
            product.SITCustomFields.Add(customField);
        }
        return product;
    }

    private static string[] Names(SITProduct product)
    {
        return product.SITCustomFields.Select(f => f.strFieldName).ToArray();
    }

    [Fact]
    public void FieldsAreSavedAndLoadedAndRemovedOnesDisappear()
    {
        SITProduct product = Product(productName, "Ticket", "Asset tag", "Customer");
        Assert.True(SITProductSettings.SaveCustomFields(product));
        SITProduct loaded = Product(productName);
        SITProductSettings.LoadCustomFields(loaded);
        Assert.Equal(new[] { "Ticket", "Asset tag", "Customer" }, Names(loaded));

        product.SITCustomFields.RemoveAt(1);
        Assert.True(SITProductSettings.SaveCustomFields(product));
        SITProductSettings.LoadCustomFields(loaded);
        Assert.Equal(new[] { "Ticket", "Customer" }, Names(loaded));
        Assert.Same(loaded, loaded.SITCustomFields[0].sitProduct);
    }

    [Fact]
    public void NextFieldNameFillsTheFirstGap()
    {
        Assert.Equal("Custom1", SITProductSettings.GetNextFieldName(Product(productName), "Custom"));
        Assert.Equal("Custom2", SITProductSettings.GetNextFieldName(Product(productName, "Custom1", "Custom3"), "Custom"));
        Assert.Equal("Custom4", SITProductSettings.GetNextFieldName(Product(productName, "Custom3", "Custom1", "Custom2"), "Custom"));
    }

    [Fact]
    public void RegFileHoldsTheFieldsInRegeditFormat()
    {
        string text = SITProductSettings.GetCustomFieldsRegFile(Product("Garrovia File Eraser", "Ticket", "Path \"C:\\x\""));
        string key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Garrovia\\Garrovia XML Reports\\Garrovia File Eraser\\CustomFields";
        string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
        Assert.Equal("Windows Registry Editor Version 5.00", lines[0]);
        Assert.Contains("[-" + key + "]", lines);
        Assert.Contains("[" + key + "\\Field001]", lines);
        Assert.Equal("\"Name\"=\"Ticket\"", lines[Array.IndexOf(lines, "[" + key + "\\Field001]") + 1]);
        Assert.Equal("\"Name\"=\"Path \\\"C:\\\\x\\\"\"", lines[Array.IndexOf(lines, "[" + key + "\\Field002]") + 1]);
    }

    private static T Find<T>(Control parent) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            T found = control as T ?? Find<T>(control);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private static void Click(Control control)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
    }

    [Fact]
    public void WindowListsProductsSelectsTheGivenOneAndSavesItsFields()
    {
        UIntPtr hklm = SITRegistryFunctions.HKEY_LOCAL_MACHINE;
        SITRegistryFunctions.Write64BitRegKeyString(hklm, Installed + "\\0x0002A1", "AppName", "Garrovia Drive Eraser");
        TestEnvironment.WriteMultiString(Installed + "\\0x0002A1", "Blprodid", "11\n31");
        SITRegistryFunctions.Write64BitRegKeyString(hklm, Installed + "\\0x0002B2", "AppName", productName);
        TestEnvironment.WriteMultiString(Installed + "\\0x0002B2", "Blprodid", "28");
        Assert.True(SITProductSettings.SaveCustomFields(Product(productName, "Ticket", "Custom1")));
        try
        {
            using (SITCustomFieldsForm form = new SITCustomFieldsForm(true, 28))
            {
                form.Show();
                Application.DoEvents();
                ComboBox products = Find<ComboBox>(form);
                Assert.Equal(new object[] { "Garrovia Drive Eraser", productName }, products.Items.Cast<object>().ToArray());
                Assert.Equal(productName, products.SelectedItem);
                SITUCCustomFields fields = Find<SITUCCustomFields>(form);
                FlowLayoutPanel panel = Find<FlowLayoutPanel>(fields);
                Assert.Equal(2, panel.Controls.Count);
                Assert.True(form.Controls.OfType<Button>().Single(b => b.Text.Contains(".reg")).Visible);

                Click(fields.Controls.OfType<SITImageButton>().Single());
                Assert.Equal("Custom2", ((SITUCCustomFieldItem)panel.Controls[2]).sitCustomField.strFieldName);
                Find<TextBox>(panel.Controls[1]).Text = "Asset tag";
                Click(Find<SITImageButton>(panel.Controls[0]));
                Assert.Equal(2, panel.Controls.Count);
                fields.Controls.OfType<Button>().Single(b => b.Text == "Save to registry").PerformClick();
                form.Close();
            }

            using (SITCustomFieldsForm again = new SITCustomFieldsForm(false, 11))
            {
                Assert.Equal("Garrovia Drive Eraser", again.SelectedProduct.strProductName);
                SITProduct saved = SITSettings.GetInstalledProducts().Single(p => p.strProductName == productName);
                SITProductSettings.LoadCustomFields(saved);
                Assert.Equal(new[] { "Asset tag", "Custom2" }, Names(saved));
            }
        }
        finally
        {
            SITRegistryFunctions.DeleteRegTree(hklm, Installed);
        }

        using (SITCustomFieldsForm empty = new SITCustomFieldsForm(true, 28))
        {
            empty.Show();
            Application.DoEvents();
            Assert.True(empty.Controls.OfType<Label>().Single(l => l.Text.StartsWith("No installed product")).Visible);
            Assert.Null(empty.SelectedProduct);
            empty.Close();
        }
    }
}
