/*
 * A modal Windows Forms dialog that edits the five custom properties of the design-time component
 * metadata handed to its constructor. The constructor builds the controls, keeps the metadata
 * reference, then copies each property's current value into a text box or the check box. Edits
 * stay only in the controls until the Ok handler writes all five values back and sets DialogResult
 * to OK. Cancel sets DialogResult to Cancel and writes nothing, so the metadata is left as it was.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination
{
    public class XmlDestinationAdapterUIForm : Form
    {
        //MSDN: http://msdn2.microsoft.com/en-us/library/microsoft.sqlserver.dts.pipeline.wrapper.aspx
        /// <summary>
        /// Save a reference to the design-time component.
        /// </summary>
        private IDTSComponentMetaData90 _md;
        /// <summary>
        /// Each lookup in the custom property collection is by name, so these strings must match
        /// exactly the names under which the component created its properties.
        /// </summary>
        private const string Const_FileName_AttributeName = "Filename";
        private const string Const_XmlRootTag_AttributeName = "Xml Root Tag";
        private const string Const_XmlRowTag_AttributeName = "Xml Row Tag";
        private const string Const_XmlNbOfRowsTag_AttributeName = "Xml Number of Rows Tag";
        private const string Const_OutputNbOfRows_AttributeName = "Output Number Of Rows";

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;
        private PictureBox PicCalsaNexLogo;
        private TextBox Tbfilename;
        private Label LbFilename;
        private Label LbXmlRootTag;
        private Label LbXmlRowTag;
        private Label LnXmlNbRow;
        private TextBox TbXmlRootTag;
        private TextBox TbXmlRowTag;
        private TextBox TbXmlNbRowsTag;
        private Button PbOk;
        private Button PbCancel;
        private CheckBox CheckXmlNbRowsTag;
        private SaveFileDialog saveFileDialog1;
        private Button PbOpenDialog;

        public XmlDestinationAdapterUIForm(IDTSComponentMetaData90 dtsComponentMetadata)
        {
            // InitializeComponent has to run first, because displayProperties writes into controls
            // that are null until it creates them.
            InitializeComponent();
            _md = dtsComponentMetadata;
            displayProperties();
        }

        /// <summary>
        /// All five values are written, including the row-count tag text while its box is disabled,
        /// so unchecking keeps the tag for later. Setting DialogResult closes the modal dialog, and
        /// the caller sees OK.
        /// </summary>
        private void PbOk_Click(object sender, EventArgs e)
        {
            //First save the values to the component during the OK button click event handler before exiting the user interface.
            _md.CustomPropertyCollection[Const_FileName_AttributeName].Value = Tbfilename.Text;
            _md.CustomPropertyCollection[Const_XmlRootTag_AttributeName].Value = TbXmlRootTag.Text;
            _md.CustomPropertyCollection[Const_XmlRowTag_AttributeName].Value = TbXmlRowTag.Text;
            _md.CustomPropertyCollection[Const_XmlNbOfRowsTag_AttributeName].Value = TbXmlNbRowsTag.Text;
            // Stored as a bool because displayProperties casts this value back with (bool) and
            // would throw on any other type.
            _md.CustomPropertyCollection[Const_OutputNbOfRows_AttributeName].Value = CheckXmlNbRowsTag.Checked;
            DialogResult = DialogResult.OK;
        }

        private void PbCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void displayProperties()
        {
            // Each value is cast directly, so a property holding a non-string or non-bool value
            // throws InvalidCastException here.
            Tbfilename.Text = (string)_md.CustomPropertyCollection[Const_FileName_AttributeName].Value;
            TbXmlRootTag.Text = (string)_md.CustomPropertyCollection[Const_XmlRootTag_AttributeName].Value;
            TbXmlRowTag.Text = (string)_md.CustomPropertyCollection[Const_XmlRowTag_AttributeName].Value;

            CheckXmlNbRowsTag.Checked = (bool)_md.CustomPropertyCollection[Const_OutputNbOfRows_AttributeName].Value;

            // Setting Checked to true raises CheckedChanged, but setting it to false on a fresh
            // box changes nothing and raises no event, so the enabled state is set explicitly to
            // cover both cases.
            if (CheckXmlNbRowsTag.Checked)
            {
                TbXmlNbRowsTag.Enabled = true;
            }
            else
            {
                TbXmlNbRowsTag.Enabled = false;
            }
            TbXmlNbRowsTag.Text = (string)_md.CustomPropertyCollection[Const_XmlNbOfRowsTag_AttributeName].Value;
        }

        /// <summary>
        /// Only toggles whether the tag can be edited; the text itself is kept and saved.
        /// </summary>
        private void CheckXmlNbRowsTag_CheckedChanged(object sender, System.EventArgs e)
        {
            if (CheckXmlNbRowsTag.Checked)
            {
                TbXmlNbRowsTag.Enabled = true;
            }
            else
            {
                TbXmlNbRowsTag.Enabled = false;
            }
        }

        private void PbOpenDialog_Click(object sender, EventArgs e)
        {
            // Seeds the dialog with the current path; if the user cancels, the text box keeps its
            // old value.
            saveFileDialog1.FileName = Tbfilename.Text;
            DialogResult result = saveFileDialog1.ShowDialog();
            if (result == DialogResult.OK)
            {
                Tbfilename.Text = saveFileDialog1.FileName;
            }
        }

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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.PicCalsaNexLogo = new System.Windows.Forms.PictureBox();
            this.Tbfilename = new System.Windows.Forms.TextBox();
            this.LbFilename = new System.Windows.Forms.Label();
            this.LbXmlRootTag = new System.Windows.Forms.Label();
            this.LbXmlRowTag = new System.Windows.Forms.Label();
            this.LnXmlNbRow = new System.Windows.Forms.Label();
            this.TbXmlRootTag = new System.Windows.Forms.TextBox();
            this.TbXmlRowTag = new System.Windows.Forms.TextBox();
            this.TbXmlNbRowsTag = new System.Windows.Forms.TextBox();
            this.PbOk = new System.Windows.Forms.Button();
            this.PbCancel = new System.Windows.Forms.Button();
            this.CheckXmlNbRowsTag = new System.Windows.Forms.CheckBox();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.PbOpenDialog = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.PicCalsaNexLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // PicCalsaNexLogo
            // 
            this.PicCalsaNexLogo.Image = global::CalsaNex.Technical.BI.ETL.Pipeline.XmlDestination.Properties.Resources.CalsaNexLogo;
            this.PicCalsaNexLogo.Location = new System.Drawing.Point(0, 0);
            this.PicCalsaNexLogo.Name = "PicCalsaNexLogo";
            this.PicCalsaNexLogo.Size = new System.Drawing.Size(345, 107);
            this.PicCalsaNexLogo.TabIndex = 0;
            this.PicCalsaNexLogo.TabStop = false;
            // 
            // Tbfilename
            // 
            this.Tbfilename.Location = new System.Drawing.Point(529, 7);
            this.Tbfilename.Name = "Tbfilename";
            this.Tbfilename.Size = new System.Drawing.Size(299, 20);
            this.Tbfilename.TabIndex = 1;
            // 
            // LbFilename
            // 
            this.LbFilename.AutoSize = true;
            this.LbFilename.Location = new System.Drawing.Point(447, 10);
            this.LbFilename.Name = "LbFilename";
            this.LbFilename.Size = new System.Drawing.Size(65, 15);
            this.LbFilename.TabIndex = 2;
            this.LbFilename.Text = "Filename :";
            // 
            // LbXmlRootTag
            // 
            this.LbXmlRootTag.AutoSize = true;
            this.LbXmlRootTag.Location = new System.Drawing.Point(424, 34);
            this.LbXmlRootTag.Name = "LbXmlRootTag";
            this.LbXmlRootTag.Size = new System.Drawing.Size(88, 15);
            this.LbXmlRootTag.TabIndex = 3;
            this.LbXmlRootTag.Text = "Xml Root Tag :";
            // 
            // LbXmlRowTag
            // 
            this.LbXmlRowTag.AutoSize = true;
            this.LbXmlRowTag.Location = new System.Drawing.Point(425, 58);
            this.LbXmlRowTag.Name = "LbXmlRowTag";
            this.LbXmlRowTag.Size = new System.Drawing.Size(87, 15);
            this.LbXmlRowTag.TabIndex = 4;
            this.LbXmlRowTag.Text = "Xml Row Tag :";
            // 
            // LnXmlNbRow
            // 
            this.LnXmlNbRow.AutoSize = true;
            this.LnXmlNbRow.Location = new System.Drawing.Point(356, 82);
            this.LnXmlNbRow.Name = "LnXmlNbRow";
            this.LnXmlNbRow.Size = new System.Drawing.Size(156, 15);
            this.LnXmlNbRow.TabIndex = 5;
            this.LnXmlNbRow.Text = "Xml Number Of Rows Tag :";
            // 
            // TbXmlRootTag
            // 
            this.TbXmlRootTag.Location = new System.Drawing.Point(530, 31);
            this.TbXmlRootTag.Name = "TbXmlRootTag";
            this.TbXmlRootTag.Size = new System.Drawing.Size(328, 20);
            this.TbXmlRootTag.TabIndex = 6;
            // 
            // TbXmlRowTag
            // 
            this.TbXmlRowTag.Location = new System.Drawing.Point(529, 55);
            this.TbXmlRowTag.Name = "TbXmlRowTag";
            this.TbXmlRowTag.Size = new System.Drawing.Size(328, 20);
            this.TbXmlRowTag.TabIndex = 7;
            // 
            // TbXmlNbRowsTag
            // 
            this.TbXmlNbRowsTag.Location = new System.Drawing.Point(530, 79);
            this.TbXmlNbRowsTag.Name = "TbXmlNbRowsTag";
            this.TbXmlNbRowsTag.Size = new System.Drawing.Size(307, 20);
            this.TbXmlNbRowsTag.TabIndex = 8;
            // 
            // PbOk
            // 
            this.PbOk.Location = new System.Drawing.Point(896, 50);
            this.PbOk.Name = "PbOk";
            this.PbOk.Size = new System.Drawing.Size(113, 23);
            this.PbOk.TabIndex = 9;
            this.PbOk.Text = "Ok";
            this.PbOk.UseVisualStyleBackColor = true;
            this.PbOk.Click += new System.EventHandler(this.PbOk_Click);
            // 
            // PbCancel
            // 
            this.PbCancel.Location = new System.Drawing.Point(896, 77);
            this.PbCancel.Name = "PbCancel";
            this.PbCancel.Size = new System.Drawing.Size(113, 23);
            this.PbCancel.TabIndex = 10;
            this.PbCancel.Text = "Cancel";
            this.PbCancel.UseVisualStyleBackColor = true;
            this.PbCancel.Click += new System.EventHandler(this.PbCancel_Click);
            // 
            // CheckXmlNbRowsTag
            // 
            this.CheckXmlNbRowsTag.AutoSize = true;
            this.CheckXmlNbRowsTag.Location = new System.Drawing.Point(843, 82);
            this.CheckXmlNbRowsTag.Name = "CheckXmlNbRowsTag";
            this.CheckXmlNbRowsTag.Size = new System.Drawing.Size(15, 14);
            this.CheckXmlNbRowsTag.TabIndex = 11;
            this.CheckXmlNbRowsTag.UseVisualStyleBackColor = true;
            this.CheckXmlNbRowsTag.CheckedChanged += new System.EventHandler(this.CheckXmlNbRowsTag_CheckedChanged);
            // 
            // PbOpenDialog
            // 
            this.PbOpenDialog.Font = new System.Drawing.Font("Microsoft Sans Serif", 6F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.PbOpenDialog.Location = new System.Drawing.Point(834, 7);
            this.PbOpenDialog.Name = "PbOpenDialog";
            this.PbOpenDialog.Size = new System.Drawing.Size(24, 20);
            this.PbOpenDialog.TabIndex = 12;
            this.PbOpenDialog.Text = "...";
            this.PbOpenDialog.UseVisualStyleBackColor = true;
            this.PbOpenDialog.Click += new System.EventHandler(this.PbOpenDialog_Click);
            // 
            // XmlDestinationAdapterUIForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(1021, 106);
            this.Controls.Add(this.PbOpenDialog);
            this.Controls.Add(this.CheckXmlNbRowsTag);
            this.Controls.Add(this.PbCancel);
            this.Controls.Add(this.PbOk);
            this.Controls.Add(this.TbXmlNbRowsTag);
            this.Controls.Add(this.TbXmlRowTag);
            this.Controls.Add(this.TbXmlRootTag);
            this.Controls.Add(this.LnXmlNbRow);
            this.Controls.Add(this.LbXmlRowTag);
            this.Controls.Add(this.LbXmlRootTag);
            this.Controls.Add(this.LbFilename);
            this.Controls.Add(this.Tbfilename);
            this.Controls.Add(this.PicCalsaNexLogo);
            this.Name = "XmlDestinationAdapterUIForm";
            this.Text = "Xml Destination Adapter Properties";
            ((System.ComponentModel.ISupportInitialize)(this.PicCalsaNexLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
