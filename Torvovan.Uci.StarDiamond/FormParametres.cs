/*
 * Lets the user read and set the device's level and choose where received messages are saved
 * before a game starts. On load it reads the level list from NiveauxSD.Xml into a static document,
 * fills the category combo and asks the device for its current level. Level replies come in
 * through the shared channel, are moved to the UI thread, are matched by name against the XML and
 * are shown as text and as selected combo items. OK copies the recording and output-file choices
 * into properties that the caller reads after the dialog closes.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Torvovan.Uci.Common;

namespace Torvovan.Uci.StarDiamond
{
    public partial class FormParametres : Form
    {
        /// <summary>
        /// May be null; each send and the reply subscription are then skipped, and the dialog still
        /// returns its choices.
        /// </summary>
        ICommunicationChannel _channel;
        /// <summary>
        /// Static, so every instance of the form shares the parsed level list, and only the first
        /// successful Load reads the file.
        /// </summary>
        static XmlDocument _levels;
        /// <summary>
        /// Set by btnRefresh_Click and cleared by btnOK_Click; while it is set, every level reply
        /// updates the display, including replies that follow a Set.
        /// </summary>
        bool _waitingForLevel;
        bool _recording;
        string _outputFile;

        public bool Recording
        {
            get { return _recording; }
        }

        public string OutputFile
        {
            get { return _outputFile; }
        }

        public FormParametres(ICommunicationChannel channel)
            : this()
        {
            _channel = channel;
            _waitingForLevel = false;

            if (_channel != null)
            {
                // Level replies come through the same channel the driver uses, so the form listens
                // while it is open; however it is closed, the handler is detached.
                _channel.OnDataReceived += new DataReceivedCallback(_channel_OnDataReceived);
                FormClosed += delegate { _channel.OnDataReceived -= new DataReceivedCallback(_channel_OnDataReceived); };
            }
        }

        public void _channel_OnDataReceived(string data)
        {
            // Callbacks arrive on the channel's thread; BeginInvoke moves the work to the UI thread
            // before any control is touched (Mono runs an Invoke made while the form loads on the
            // calling thread).
            this.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                if (_waitingForLevel)
                {
                    string s = data.ToUpper();
                    if (s.StartsWith("LEVEL -") && (_levels != null))
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        sb.Append("/Niveaux/Categorie/Niveau[@Nom='");

                        // Only letters and digits are copied, so spaces and punctuation drop out
                        // and no quote can end the XPath literal. For example, "Level - a3"
                        // becomes "LEVEL - A3" and yields Niveau[@Nom='A3']. Because the text was
                        // uppercased, it matches only a Nom written in capitals.
                        for (int i = 7; i < s.Length; i++)
                        {
                            char c = s[i];
                            if(char.IsLetterOrDigit(c))
                            {
                                sb.Append(c);
                            }
                        }
                        sb.Append("']");

                        string xpath = sb.ToString();

                        // A name with no matching Niveau leaves both combo boxes and the text box
                        // unchanged.
                        XmlElement element = _levels.SelectSingleNode(xpath) as XmlElement;
                        if (element != null)
                        {
                            XmlElement category = element.ParentNode as XmlElement;
                            // Wrappers are compared by the XmlElement they hold. Selecting the
                            // category first raises cbxCategorieNiveau_SelectedIndexChanged, which
                            // rebuilds cbxLevel with that category's levels, so the inner search
                            // runs over the right list.
                            foreach (ElementWrapper wrap in cbxCategorieNiveau.Items)
                            {
                                if (wrap.Element == category)
                                {
                                    cbxCategorieNiveau.SelectedItem = wrap;

                                    foreach (ElementWrapper wrap2 in cbxLevel.Items)
                                    {
                                        if (wrap2.Element == element)
                                        {
                                            cbxLevel.SelectedItem = wrap2;
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }

                            txtCurrentLevel.Text = element.GetAttribute("Nom") + " - " + category.GetAttribute("Titre") + " - " + element.GetAttribute("Titre");
                        }
                    }
                }
            }));
        }

        public FormParametres()
        {
            InitializeComponent();
        }

        private void FormParametres_Load(object sender, EventArgs e)
        {
            // Set Datas version
            this.Text = this.Text + " V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // Place TOP
            this.Visible = true;
            // With hWndInsertAfter set to zero (HWND_TOP) and both flags, the call keeps the
            // window's position and size and only raises it to the top of the z-order.
            Win32.SetWindowPos(this.Handle, IntPtr.Zero, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);

            // Datas loading
            if (_levels == null)
            {
                try
                {
                    _levels = new System.Xml.XmlDocument();
                    // A null resolver stops the loader from fetching any external DTD or entity
                    // that the file refers to.
                    _levels.XmlResolver = null;
                    _levels.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "NiveauxSD.Xml"));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Unable to load level description");
                    // The next dialog tries to load it again.
                    _levels = null;
                    return;
                }
            }

            // Level categories
            btnRefresh_Click(sender, e);

            // The reply to the level request sent just above is queued for the UI thread, so it is
            // not handled while Load is still filling the combo boxes.
            ElementWrapper cur = null;
            foreach (XmlElement nodeCat in _levels.SelectNodes("/Niveaux/Categorie"))
            {
                ElementWrapper w = new ElementWrapper(nodeCat.GetAttribute("Titre"), nodeCat);
                cbxCategorieNiveau.Items.Add(w);

                if (cur == null) cur = w;
            }
            // Selecting the first category raises SelectedIndexChanged, which fills the level
            // list.
            if (cur != null) cbxCategorieNiveau.SelectedItem = cur;
        }

        private void cbxCategorieNiveau_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_levels != null)
            {
                // Clearing first means that a category with no Niveau children shows an empty list
                // instead of the previous category's levels.
                cbxLevel.Items.Clear();
                ElementWrapper w = cbxCategorieNiveau.SelectedItem as ElementWrapper;
                if (w != null)
                {
                    ElementWrapper cur = null;
                    foreach (XmlElement nodeLevel in w.Element.SelectNodes("Niveau"))
                    {
                        ElementWrapper w2 = new ElementWrapper(nodeLevel.GetAttribute("Titre"), nodeLevel);
                        cbxLevel.Items.Add(w2);
                        if (cur == null) cur = w2;
                    }

                    // Select the first one
                    if (cur != null) cbxLevel.SelectedItem = cur;

                }
            }
        }

        /// <summary>
        /// Combo box item: the combo displays the label through ToString, while Element keeps the
        /// XML node so its Nom can be sent and replies can be matched to it by reference.
        /// </summary>
        public class ElementWrapper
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
                get { return _element; }
            }
        }

        /// <summary>
        /// Level tracking stops and the handler is detached before the form closes. The FormClosed
        /// handler then removes it again, which has no effect once the delegate is gone.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            _waitingForLevel = false;
            if (_channel != null)
            {
                _channel.OnDataReceived -= new DataReceivedCallback(_channel_OnDataReceived);
            }

            // The path is kept only while saving is still checked, so unchecking the box after
            // choosing a file gives a null OutputFile.
            if (!chkSaveMessages.Checked)
            {
                _outputFile = null;
            }
            _recording = chkRecording.Checked;

            Close();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            if (_channel != null)
            {
                _waitingForLevel = true;
                _channel.Send("L");
            }
        }

        private void btnSetLevel_Click(object sender, EventArgs e)
        {
            if (_channel != null)
            {
                ElementWrapper w = cbxLevel.SelectedItem as ElementWrapper;
                if (w != null)
                {
                    // Sends "L " followed by the level's Nom, with "L " as the expected reply and
                    // 200 ms as the timeout. The result is not checked, and the display changes
                    // only when a level reply arrives.
                    _channel.Send("L " + w.Element.GetAttribute("Nom"), "L ", 200);
                }
            }
        }

        private void btnClearLogFiles_Click(object sender, EventArgs e)
        {
            Log.ClearAll();
        }

        private void btnSelectOutputFile_Click(object sender, EventArgs e)
        {
            using (OpenFileName ofn = new OpenFileName())
            {
                ofn.lpstrFilter = "Text files|*.txt|All files|*.*";
                ofn.lpstrTitle = "Choose message file";

                // _outputFile takes whatever GetSaveFileName returns;
                // chkSaveMessages_CheckedChanged treats a null or empty result as no file chosen.
                _outputFile = ofn.GetSaveFileName(this);
            }
        }

        private void chkSaveMessages_CheckedChanged(object sender, EventArgs e)
        {
            // Checked ? Without filename ? -> ask for filename
            if(chkSaveMessages.Checked && string.IsNullOrEmpty(_outputFile))
            {
                btnSelectOutputFile_Click(sender, e);
                // The box stays checked only if a name was chosen. Unchecking it raises this
                // handler again, which then does nothing because the box is no longer checked.
                chkSaveMessages.Checked = !string.IsNullOrEmpty(_outputFile);
            }
        }
    }
}
