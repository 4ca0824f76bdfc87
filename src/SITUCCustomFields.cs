/*
 * Shows a product's custom fields as one item control each in a scrolling flow panel, keeps the
 * product's field list in step as items are added or removed, and saves that list on request.
 * ChangeSelectedProduct sets the product that adding, removing and saving act on. Every add or
 * removal ends by repositioning the add button beside the lowest item.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VeldaFen
{
    internal partial class SITUCCustomFields : UserControl
    {
        private SITProduct product;

        /// <summary>
        /// Lets AddCustomFieldItem call itself again on the UI thread through Invoke.
        /// </summary>
        private delegate void AddCustomFieldItemDelegate(SITCustomField sitCustomField);

        public SITUCCustomFields()
        {
            InitializeComponent();
            btnAddField.SetImages(global::VeldaFen.Properties.Resources.add_plus, global::VeldaFen.Properties.Resources.add_plus_hover, global::VeldaFen.Properties.Resources.add_plus_down);
        }

        public void ChangeSelectedProduct(SITProduct product)
        {
            this.product = product;
            // Disposing a field control also takes it off the panel.
            for (int i = panel1.Controls.Count - 1; i >= 0; i--)
            {
                panel1.Controls[i].Dispose();
            }
            // The hint is shown first and hidden again by AddCustomFieldItem, so a product with no
            // fields leaves it visible.
            lblNoFields.Visible = true;
            foreach (SITCustomField customField in product.SITCustomFields)
            {
                AddCustomFieldItem(customField);
            }
        }

        private void AddCustomFieldItem(SITCustomField sitCustomField)
        {
            // Controls may only be changed on the thread that created them, and Invoke waits until
            // the call has run there.
            if (this.InvokeRequired)
            {
                AddCustomFieldItemDelegate addDelegate = new AddCustomFieldItemDelegate(AddCustomFieldItem);
                this.Invoke(addDelegate, new object[] { sitCustomField });
                return;
            }
            SITUCCustomFieldItem item = new SITUCCustomFieldItem(sitCustomField);
            item.ScrollToItem += new ScrollToItemDelegate(UCCustomFieldItem_ScrollToItem);
            item.RemoveItem += new RemoveItemDelegate(UCCustomFieldItem_RemoveItem);
            panel1.Controls.Add(item);
            lblNoFields.Visible = false;
            MoveAddButton();
        }

        private void UCCustomFieldItem_RemoveItem(SITUCCustomFieldItem UCCustomFieldItem)
        {
            panel1.Controls.Remove(UCCustomFieldItem);
            UCCustomFieldItem.Dispose();
            // Dropping the field from the product as well means a later save leaves it out.
            product.SITCustomFields.Remove(UCCustomFieldItem.sitCustomField);
            if (panel1.Controls.Count == 0)
            {
                lblNoFields.Visible = true;
            }
            MoveAddButton();
        }

        private void UCCustomFieldItem_ScrollToItem(Control control)
        {
            panel1.ScrollControlIntoView(control);
        }

        private void btnAddField_Click(object sender, EventArgs e)
        {
            SITCustomField newField = new SITCustomField(product);
            newField.strFieldName = SITProductSettings.GetNextFieldName(newField.sitProduct, "Custom");
            newField.sitProduct.SITCustomFields.Add(newField);
            AddCustomFieldItem(newField);
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            // Without a selected product nothing is saved, and a failed save is reported rather
            // than thrown.
            if (product != null && !SITProductSettings.SaveCustomFields(product))
            {
                SITError.Instance.ReportError("Failed to save the custom fields of " + product.strProductName + " to the registry");
            }
        }

        /// <summary>
        /// Aligns the button's bottom with the lowest item's bottom, shifted by the panel's top
        /// offset. For an item at Y 0 and 100 high, with the 30-pixel button and panel at Y 20: 0 +
        /// 100 - 30 + 20 = 90. The result is capped at 466. An empty panel leaves Y at 0, so the
        /// button stays where it was.
        /// </summary>
        private void MoveAddButton()
        {
            Point location = btnAddField.Location;
            location.Y = 0;
            foreach (Control control in panel1.Controls)
            {
                int bottom = control.Location.Y + control.Size.Height - btnAddField.Size.Height + panel1.Location.Y;
                if (bottom > location.Y)
                {
                    location.Y = bottom;
                }
            }
            if (location.Y > 466)
            {
                location.Y = 466;
            }
            if (location.Y > 0)
            {
                btnAddField.Location = location;
            }
        }
    }
}
