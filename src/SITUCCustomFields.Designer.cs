namespace VeldaFen
{
    internal partial class SITUCCustomFields
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonSave = new System.Windows.Forms.Button();
            this.btnAddField = new SITImageButton();
            this.lblNoFields = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.btnAddField)).BeginInit();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.Location = new System.Drawing.Point(24, 20);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(527, 480);
            this.panel1.TabIndex = 0;
            // 
            // buttonSave
            // 
            this.buttonSave.Location = new System.Drawing.Point(625, 552);
            this.buttonSave.Name = "buttonSave";
            this.buttonSave.Size = new System.Drawing.Size(141, 23);
            this.buttonSave.TabIndex = 2;
            this.buttonSave.Text = "Save to registry";
            this.buttonSave.UseVisualStyleBackColor = true;
            this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
            // 
            // btnAddField
            // 
            this.btnAddField.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.btnAddField.Image = global::VeldaFen.Properties.Resources.add_plus;
            this.btnAddField.Location = new System.Drawing.Point(550, 470);
            this.btnAddField.Name = "btnAddField";
            this.btnAddField.Size = new System.Drawing.Size(30, 30);
            this.btnAddField.TabIndex = 10;
            this.btnAddField.TabStop = false;
            this.btnAddField.Click += new System.EventHandler(this.btnAddField_Click);
            // 
            // lblNoFields
            // 
            this.lblNoFields.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblNoFields.ForeColor = System.Drawing.Color.Silver;
            this.lblNoFields.Location = new System.Drawing.Point(40, 50);
            this.lblNoFields.Name = "lblNoFields";
            this.lblNoFields.Size = new System.Drawing.Size(498, 151);
            this.lblNoFields.TabIndex = 0;
            this.lblNoFields.Text = "No custom fields have been setup for this product. To add a new field press the +" +
                " below.";
            this.lblNoFields.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.lblNoFields.Visible = false;
            // 
            // SITUCCustomFields
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.AutoSize = true;
            this.Controls.Add(this.lblNoFields);
            this.Controls.Add(this.btnAddField);
            this.Controls.Add(this.buttonSave);
            this.Controls.Add(this.panel1);
            this.Name = "SITUCCustomFields";
            this.Size = new System.Drawing.Size(769, 588);
            ((System.ComponentModel.ISupportInitialize)(this.btnAddField)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel panel1;
        private System.Windows.Forms.Button buttonSave;
        private SITImageButton btnAddField;
        private System.Windows.Forms.Label lblNoFields;
    }
}
