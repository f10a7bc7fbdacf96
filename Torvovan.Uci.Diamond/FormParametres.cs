/*
 * A fixed, topmost dialog reads and sets a device's playing level over an ICommunicationChannel
 * and collects the recording and message-file options. On load it reads the shared level XML,
 * sends the level request "L" and fills the category combo, whose change handler fills the level
 * combo. Replies arrive on the channel's thread and are moved to the UI thread. There a "LEVEL -"
 * reply becomes an XPath lookup that selects the matching category and level and shows the current
 * level. OK detaches the reply handler, drops the output file if saving is off and copies the
 * recording choice before closing, and the caller then reads Recording and OutputFile.
 */
namespace Torvovan.Uci.Diamond
{
    using System;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using System.Xml;
    using Common;
    using System.Reflection;
    using System.Runtime.InteropServices;

    public class FormParametres  : Form
    {
        #region "inner classes"
        /// <summary>
        /// Combo item that displays only its label through ToString while keeping the XML element
        /// it stands for, so handlers can find items by comparing elements by reference.
        /// </summary>
        public  class ElementWrapper
        {
            XmlElement _element;
            string _label;

            public ElementWrapper(string label, XmlElement element)
            {
                _label = label;
                _element = element;
            }

            public override string ToString()
            {
                return _label;
            }

            public XmlElement Element
            {
                get
                {
                    return _element;
                }
            }
        }

        #endregion
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox txtCurrentLevel;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbxCategorieNiveau;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnSetLevel;
        private Torvovan.Uci.Common.ICommunicationChannel _channel;
        private System.Windows.Forms.ComboBox cbxLevel;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.CheckBox chkSaveMessages;
        private System.Windows.Forms.Button btnClearLogFiles;
        private System.Windows.Forms.Button btnSelectOutputFile;
        private System.Windows.Forms.Button btnOK;
        private static XmlDocument _levels;
        /// <summary>
        /// Set by btnRefresh_Click and cleared only by btnOK_Click, so after the request sent at
        /// load every later LEVEL reply updates the display.
        /// </summary>
        private bool _waitingForLevel;
        private System.Windows.Forms.CheckBox chkRecording;
        /// <summary>
        /// Copied from chkRecording only when OK is pressed, so Recording reads false until then.
        /// </summary>
        private bool _recording;
        /// <summary>
        /// Holds whatever the file chooser returned, which may be null or empty when no file was
        /// chosen; OK sets it to null if saving is unchecked.
        /// </summary>
        private string _outputFile;
        private SaveFileDialog saveFileDialog1;
        /// <summary>
        /// Replaces the NOVAGNAME placeholder in the form texts at load, so it has to be assigned
        /// before the form is shown.
        /// </summary>
        private string _novagName;


        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

		#region Windows Form Designer generated code

        /// <summary>
        /// Initializes the designer.
        /// </summary>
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
            this.label1.Text = "Set the desired level on the NOVAGNAME";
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
            this.chkSaveMessages.Text = "&Save NOVAGNAME messages";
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
            this.Text = "NOVAGNAME UCI Driver";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FormParametres_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }
		#endregion

        public bool Recording
        {
            get { return _recording; }
        }

        public string NovagName
        {
            set { _novagName = value; }
        }

        public string OutputFile
        {
            get { return _outputFile; }
        }

        public FormParametres(ICommunicationChannel channel)
        {
            InitializeComponent();
            _channel = channel;
            _waitingForLevel = false;
            if (_channel != null)
            {
                _channel.OnDataReceived += new DataReceivedCallback(_channel_OnDataReceived);
                // However the window is closed, the handler is detached, as OK does.
                FormClosed += delegate { _channel.OnDataReceived -= new DataReceivedCallback(_channel_OnDataReceived); };
            }
        }

        /// <summary>
        /// Runs on the channel's thread, so the work is marshalled to the UI thread with
        /// BeginInvoke before any control is touched (Mono runs an Invoke made while the form
        /// loads on the calling thread).
        /// </summary>
        public void _channel_OnDataReceived(string data)
        {
            this.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                // Replies are only read after a refresh request, so unrelated traffic does not
                // change the displayed level.
                if (_waitingForLevel)
                {
                    // Upper-casing makes the "LEVEL -" prefix test ignore case.
                    string s = data.ToUpper();

                    if (s.StartsWith("LEVEL -"))
                    {
                        if (_levels != null)
                        {
                            StringBuilder condition = new StringBuilder("/Niveaux/Categorie/Niveau[@Nom='");
                            // Index 7 is just past "LEVEL -"; only letters and digits are kept, so
                            // spaces and punctuation in the reply never reach the XPath literal.
                            for (int i = 7; i < s.Length; i++)
                            {
                                char c = s[i];
                                if (char.IsLetterOrDigit(c))
                                {
                                    condition.Append(c);
                                }
                            }
                            // Example: the reply "Level - 3b" becomes "LEVEL - 3B"; index 7 is the
                            // space after the dash, so the query is
                            // /Niveaux/Categorie/Niveau[@Nom='3B'].
                            condition.Append("']");
                            string xpath = condition.ToString();
                            // Matching uses the upper-cased reply, so the Nom attributes in the
                            // level file must be written in upper case to be found.
                            XmlElement element = _levels.SelectSingleNode(xpath) as XmlElement;
                            // A reply whose name matches no Niveau leaves both combos and the text
                            // box unchanged.
                            if (element != null)
                            {
                                // The parent is the Categorie element from the same document, the
                                // same object held by a category item, so the reference comparison
                                // below can find it.
                                XmlElement parent = element.ParentNode as XmlElement;
                                // Selecting the category first rebuilds cbxLevel through its
                                // change handler, so the level can only be searched for
                                // afterwards.
                                foreach (ElementWrapper w in cbxCategorieNiveau.Items)
                                {
                                    if (w.Element == parent)
                                    {
                                        cbxCategorieNiveau.SelectedItem = w;
                                        foreach (ElementWrapper w2 in cbxLevel.Items)
                                        {
                                            if (w2.Element == element)
                                            {
                                                cbxLevel.SelectedItem = w2;
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                                // Shown as "Nom - category Titre - level Titre".
                                txtCurrentLevel.Text = element.GetAttribute("Nom") + " - " + parent.GetAttribute("Titre") + " - " + element.GetAttribute("Titre");
                            }
                        }
                    }
                }
            }
                )
                );
        }

        /// <summary>
        /// Parameterless constructor for the designer; it leaves the channel null, so refresh and
        /// set do nothing.
        /// </summary>
        public FormParametres()
        {
            InitializeComponent();
        }

        private void FormParametres_Load(object sender, System.EventArgs e)
        {
            // NOVAGNAME in the designer texts is a placeholder replaced by the device name given
            // through NovagName before the form loads.
            this.Text = (this.Text + " V" + Assembly.GetExecutingAssembly().GetName().Version.ToString()).Replace("NOVAGNAME", _novagName);
            // Both labels get the same substitution as the title, so a null name would remove the
            // placeholder text.
            label1.Text = label1.Text.Replace("NOVAGNAME", _novagName);
            chkSaveMessages.Text = chkSaveMessages.Text.Replace("NOVAGNAME", _novagName);
            this.Visible = true;
            // Passing zero as the insert-after handle, with no move and no resize, only changes
            // the window's z-order.
            Win32.SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
            // The level document is static, so it is loaded once and shared by every later
            // instance of the dialog.
            if (_levels == null)
            {
                try
                {
                    // A new document is assigned before loading, so a failed load must reset the
                    // field to null, as the catch does.
                    _levels = new XmlDocument();
                    // With no resolver, external entities and DTDs referenced by the level file
                    // are not fetched.
                    _levels.XmlResolver = null;
                    // The file is looked up beside the executing assembly, not in the current
                    // directory.
                    _levels.Load(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Niveaux.Xml"));
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Unable to load level description");
                    // Without the level file the lists stay empty and no level request is sent;
                    // the next dialog tries to load it again.
                    _levels = null;
                    return;
                }
            }
            // Asks the device for its current level; the reply fills txtCurrentLevel through
            // _channel_OnDataReceived.
            btnRefresh_Click(sender, e);
            // Keeps the first category in document order so it can be selected once all items are
            // added.
            ElementWrapper first = null;
            // Each Categorie under the root Niveaux becomes an item labelled with its Titre
            // attribute; a file with none leaves both lists empty.
            foreach (XmlElement cat in _levels.SelectNodes("/Niveaux/Categorie"))
            {
                ElementWrapper w = new ElementWrapper(cat.GetAttribute("Titre"), cat);
                cbxCategorieNiveau.Items.Add(w);
                if (first == null)
                {
                    first = w;
                }
            }
            if (first != null)
            {
                // Selecting the first category triggers cbxCategorieNiveau_SelectedIndexChanged,
                // which fills the level list.
                cbxCategorieNiveau.SelectedItem = first;
            }
        }

        /// <summary>
        /// Rebuilds the level list from the Niveau children of the selected category and selects
        /// the first of them. This keeps cbxLevel in step with the shown category; a category with
        /// no levels leaves the list empty, and Set then sends nothing.
        /// </summary>
        private void cbxCategorieNiveau_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // _levels is null when loading failed, and the list is then left as it is.
            if (_levels != null)
            {
                // Clearing first prevents levels of the previous category from staying in the
                // list.
                cbxLevel.Items.Clear();
                ElementWrapper w = cbxCategorieNiveau.SelectedItem as ElementWrapper;
                if (w != null)
                {
                    ElementWrapper first = null;
                    foreach (XmlElement cat in w.Element.SelectNodes("Niveau"))
                    {
                        ElementWrapper w2 = new ElementWrapper(cat.GetAttribute("Titre"), cat);
                        cbxLevel.Items.Add(w2);
                        if (first == null)
                        {
                            first = w2;
                        }
                    }
                    if (first != null)
                    {
                        cbxLevel.SelectedItem = first;
                    }
                }
            }
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // The handler is detached before closing so later device messages no longer reach this
            // form.
            _waitingForLevel = false;
            if (_channel != null)
            {
                _channel.OnDataReceived -= new DataReceivedCallback(_channel_OnDataReceived);
            }
            // An output file chosen earlier is dropped if saving was unchecked afterwards.
            if (!chkSaveMessages.Checked)
            {
                // OutputFile then reads null, which tells the caller not to save messages.
                _outputFile = null;
            }
            _recording = chkRecording.Checked;
            Close();
        }

        private void btnRefresh_Click(object sender, System.EventArgs e)
        {
            if (_channel != null)
            {
                _waitingForLevel = true;
                // The reply is not read here; it is handled later in _channel_OnDataReceived,
                // which checks the flag set just before.
                _channel.Send("L");
            }
        }

        private void btnSetLevel_Click(object sender, System.EventArgs e)
        {
            if (_channel != null)
            {
                // Nothing is sent when no level is selected, for example when the current category
                // has no Niveau children.
                ElementWrapper w = cbxLevel.SelectedItem as ElementWrapper;
                if (w != null)
                {
                    // Waits up to 200 ms for a reply starting with "L "; the outcome is not
                    // checked.
                    _channel.Send("L " + w.Element.GetAttribute("Nom"), "L ", 200);
                }
            }
        }

        private void btnClearLogFiles_Click(object sender, System.EventArgs e)
        {
            Log.ClearAll();
        }

        private void btnSelectOutputFile_Click(object sender, System.EventArgs e)
        {
            // The chooser is disposed as soon as the name has been read.
            using (OpenFileName openFileName = new OpenFileName())
            {
                openFileName.lpstrFilter = "Text files|*.txt|All files|*.*";
                openFileName.lpstrTitle = "Choose message file";
                // The returned name replaces any earlier choice without a check, so a cancelled
                // dialog can leave _outputFile empty.
                _outputFile = openFileName.GetSaveFileName(this);
            }
        }

        /// <summary>
        /// Checking the box without a file opens the chooser; if no file is picked the box is
        /// unchecked again.
        /// </summary>
        private void chkSaveMessages_CheckedChanged(object sender, EventArgs e)
        {
            if (chkSaveMessages.Checked && string.IsNullOrEmpty(_outputFile))
            {
                btnSelectOutputFile_Click(sender, e);
                // Setting Checked re-enters this handler only when the value changes. After a file
                // is chosen it stays true and raises no event; after a cancel it becomes false, so
                // the re-entered call fails the test and does nothing.
                chkSaveMessages.Checked = !string.IsNullOrEmpty(_outputFile);
            }
        }
    }
}
