using System;
using System.Windows.Forms;

namespace VeldaFen
{
    /// <summary>
    /// One custom field in SITUCCustomFields: its name to edit and a button that removes it.
    /// </summary>
    internal partial class SITUCCustomFieldItem : UserControl
    {
        public SITCustomField sitCustomField;

        public event ScrollToItemDelegate ScrollToItem;
        public event RemoveItemDelegate RemoveItem;

        public SITUCCustomFieldItem(SITCustomField sitCustomField)
        {
            this.sitCustomField = sitCustomField;
            InitializeComponent();
            btnDelete.SetImages(global::VeldaFen.Properties.Resources.garbage, global::VeldaFen.Properties.Resources.garbage_mouse, global::VeldaFen.Properties.Resources.garbage_click);
            textBoxName.Text = sitCustomField.strFieldName;
        }

        private void textBoxName_TextChanged(object sender, EventArgs e)
        {
            sitCustomField.strFieldName = textBoxName.Text;
        }

        private void SITUCCustomFieldItem_Enter(object sender, EventArgs e)
        {
            if (ScrollToItem != null)
            {
                ScrollToItem(this);
            }
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (RemoveItem != null)
            {
                RemoveItem(this);
            }
        }
    }
}
