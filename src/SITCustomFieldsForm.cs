using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace VeldaFen
{
    /// <summary>
    /// The window in which an administrator sets up each installed product's custom fields.
    /// </summary>
    internal partial class SITCustomFieldsForm : Form
    {
        private SITProduct[] products;

        public SITCustomFieldsForm(bool bShowExportRegFileButton, int nMCProductId)
        {
            InitializeComponent();
            buttonExportReg.Visible = bShowExportRegFileButton;

            products = SITSettings.GetInstalledProducts();
            foreach (SITProduct product in products)
            {
                SITProductSettings.LoadCustomFields(product);
                comboProducts.Items.Add(product.strProductName);
            }
            if (products.Length == 0)
            {
                lblNoProducts.Visible = true;
                comboProducts.Enabled = false;
                ucCustomFields.Visible = false;
                buttonExportReg.Enabled = false;
                return;
            }
            int nSelected = Array.FindIndex(products, product => product.blProdId != null && product.blProdId.Contains(nMCProductId.ToString()));
            comboProducts.SelectedIndex = nSelected >= 0 ? nSelected : 0;
        }

        public SITProduct SelectedProduct
        {
            get { return comboProducts.SelectedIndex >= 0 ? products[comboProducts.SelectedIndex] : null; }
        }

        private void comboProducts_SelectedIndexChanged(object sender, EventArgs e)
        {
            ucCustomFields.ChangeSelectedProduct(SelectedProduct);
        }

        private void buttonExportReg_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "Registration files (*.reg)|*.reg";
                dialog.FileName = SelectedProduct.strProductName + " custom fields.reg";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.WriteAllText(dialog.FileName, SITProductSettings.GetCustomFieldsRegFile(SelectedProduct), Encoding.Unicode);
                }
            }
        }
    }
}
