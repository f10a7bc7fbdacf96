namespace Torvovan.Uci.StarDiamond
{
    partial class FormParametres
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chkRecording = new System.Windows.Forms.CheckBox();
            this.btnSetLevel = new System.Windows.Forms.Button();
            this.cbxLevel = new System.Windows.Forms.ComboBox();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.txtCurrentLevel = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbxCategorieNiveau = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnClearLogFiles = new System.Windows.Forms.Button();
            this.btnSelectOutputFile = new System.Windows.Forms.Button();
            this.chkSaveMessages = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.chkRecording);
            this.groupBox1.Controls.Add(this.btnSetLevel);
            this.groupBox1.Controls.Add(this.cbxLevel);
            this.groupBox1.Controls.Add(this.btnRefresh);
            this.groupBox1.Controls.Add(this.txtCurrentLevel);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.cbxCategorieNiveau);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(426, 137);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Level selection";
            // 
            // chkRecording
            // 
            this.chkRecording.AutoSize = true;
            this.chkRecording.Location = new System.Drawing.Point(22, 110);
            this.chkRecording.Name = "chkRecording";
            this.chkRecording.Size = new System.Drawing.Size(388, 17);
            this.chkRecording.TabIndex = 10;
            this.chkRecording.Text = "Recording mode (Fritz :Tools -> Analysis -> Shoot Out, Arena : Game->Demo)";
            this.chkRecording.UseVisualStyleBackColor = true;
            // 
            // btnSetLevel
            // 
            this.btnSetLevel.Location = new System.Drawing.Point(334, 75);
            this.btnSetLevel.Name = "btnSetLevel";
            this.btnSetLevel.Size = new System.Drawing.Size(75, 23);
            this.btnSetLevel.TabIndex = 9;
            this.btnSetLevel.Text = "&Set";
            this.btnSetLevel.UseVisualStyleBackColor = true;
            this.btnSetLevel.Click += new System.EventHandler(this.btnSetLevel_Click);
            // 
            // cbxLevel
            // 
            this.cbxLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxLevel.FormattingEnabled = true;
            this.cbxLevel.Location = new System.Drawing.Point(165, 76);
            this.cbxLevel.Name = "cbxLevel";
            this.cbxLevel.Size = new System.Drawing.Size(163, 21);
            this.cbxLevel.TabIndex = 8;
            // 
            // btnRefresh
            // 
            this.btnRefresh.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRefresh.Image = global::Torvovan.Uci.StarDiamond.Properties.Resources.Refresh;
            this.btnRefresh.Location = new System.Drawing.Point(386, 22);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(23, 23);
            this.btnRefresh.TabIndex = 7;
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // txtCurrentLevel
            // 
            this.txtCurrentLevel.Location = new System.Drawing.Point(97, 24);
            this.txtCurrentLevel.Name = "txtCurrentLevel";
            this.txtCurrentLevel.ReadOnly = true;
            this.txtCurrentLevel.Size = new System.Drawing.Size(283, 20);
            this.txtCurrentLevel.TabIndex = 6;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(19, 27);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(72, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Current level :";
            // 
            // cbxCategorieNiveau
            // 
            this.cbxCategorieNiveau.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxCategorieNiveau.FormattingEnabled = true;
            this.cbxCategorieNiveau.Location = new System.Drawing.Point(38, 76);
            this.cbxCategorieNiveau.Name = "cbxCategorieNiveau";
            this.cbxCategorieNiveau.Size = new System.Drawing.Size(121, 21);
            this.cbxCategorieNiveau.TabIndex = 4;
            this.cbxCategorieNiveau.SelectedIndexChanged += new System.EventHandler(this.cbxCategorieNiveau_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(19, 60);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(215, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Or select level here and press \"Set\" button :";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(19, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(203, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Set the desired level on the Star Diamond";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnClearLogFiles);
            this.groupBox2.Controls.Add(this.btnSelectOutputFile);
            this.groupBox2.Controls.Add(this.chkSaveMessages);
            this.groupBox2.Location = new System.Drawing.Point(12, 169);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(426, 82);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Output files";
            // 
            // btnClearLogFiles
            // 
            this.btnClearLogFiles.Location = new System.Drawing.Point(22, 42);
            this.btnClearLogFiles.Name = "btnClearLogFiles";
            this.btnClearLogFiles.Size = new System.Drawing.Size(98, 23);
            this.btnClearLogFiles.TabIndex = 2;
            this.btnClearLogFiles.Text = "&Clear log files";
            this.btnClearLogFiles.UseVisualStyleBackColor = true;
            this.btnClearLogFiles.Click += new System.EventHandler(this.btnClearLogFiles_Click);
            // 
            // btnSelectOutputFile
            // 
            this.btnSelectOutputFile.Location = new System.Drawing.Point(196, 15);
            this.btnSelectOutputFile.Name = "btnSelectOutputFile";
            this.btnSelectOutputFile.Size = new System.Drawing.Size(114, 23);
            this.btnSelectOutputFile.TabIndex = 1;
            this.btnSelectOutputFile.Text = "Select &output file...";
            this.btnSelectOutputFile.UseVisualStyleBackColor = true;
            this.btnSelectOutputFile.Click += new System.EventHandler(this.btnSelectOutputFile_Click);
            // 
            // chkSaveMessages
            // 
            this.chkSaveMessages.AutoSize = true;
            this.chkSaveMessages.Location = new System.Drawing.Point(22, 19);
            this.chkSaveMessages.Name = "chkSaveMessages";
            this.chkSaveMessages.Size = new System.Drawing.Size(168, 17);
            this.chkSaveMessages.TabIndex = 0;
            this.chkSaveMessages.Text = "&Save Star Diamond messages";
            this.chkSaveMessages.UseVisualStyleBackColor = true;
            this.chkSaveMessages.CheckedChanged += new System.EventHandler(this.chkSaveMessages_CheckedChanged);
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(34, 257);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(387, 47);
            this.btnOK.TabIndex = 2;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.FileName = "game1.txt";
            this.saveFileDialog1.Filter = "Text files|*.txt|All files|*.*";
            this.saveFileDialog1.Title = "Choose output file";
            // 
            // FormParametres
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(450, 327);
            this.ControlBox = false;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormParametres";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Star Diamond UCI Driver";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormParametres_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox txtCurrentLevel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbxCategorieNiveau;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnSetLevel;
        private System.Windows.Forms.ComboBox cbxLevel;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkSaveMessages;
        private System.Windows.Forms.Button btnClearLogFiles;
        private System.Windows.Forms.Button btnSelectOutputFile;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.CheckBox chkRecording;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;
    }
}
