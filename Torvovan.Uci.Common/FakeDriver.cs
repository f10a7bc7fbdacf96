/*
 * Stands in for a serial board with a small window. Launch builds one instance, shows it modally
 * on its own thread, and returns only after the window has loaded. Each outgoing line is
 * marshalled onto that thread with Invoke and added to the command list. Clicking Send raises
 * OnDataReceived with the typed text. The static _driver is shared by every instance method, and
 * Stop or Quit close that window through Invoke.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Torvovan.Uci.Common
{
    /// <summary>
    /// Test window standing in for the board: lines sent show in a list, and typed answers are
    /// raised as received data.
    /// </summary>
    public class FakeDriver : Form, ICommunicationChannel
    {
        private System.ComponentModel.IContainer components;
        private Label label1;
        private TextBox txtAnswer;
        private Button btnSend;
        private Label label2;
        private ListBox lbxCommands;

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
            this.label1 = new Label();
            this.txtAnswer = new TextBox();
            this.btnSend = new Button();
            this.label2 = new Label();
            this.lbxCommands = new ListBox();
            this.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "&Answer :";
            this.txtAnswer.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top;
            this.txtAnswer.Location = new System.Drawing.Point(15, 25);
            this.txtAnswer.Name = "txtAnswer";
            this.txtAnswer.Size = new System.Drawing.Size(219, 20);
            this.txtAnswer.TabIndex = 1;
            this.btnSend.Anchor = System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top;
            this.btnSend.Location = new System.Drawing.Point(240, 23);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(75, 23);
            this.btnSend.TabIndex = 2;
            this.btnSend.Text = "&Send";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new EventHandler(btnSend_Click);
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 65);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "&Commands :";
            this.lbxCommands.FormattingEnabled = true;
            this.lbxCommands.Location = new System.Drawing.Point(15, 81);
            this.lbxCommands.Name = "lbxCommands";
            this.lbxCommands.Size = new System.Drawing.Size(300, 238);
            this.lbxCommands.TabIndex = 4;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(327, 324);
            this.Controls.Add(this.lbxCommands);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.txtAnswer);
            this.Controls.Add(this.label1);
            this.Name = "FakeDriver";
            this.Text = "FakeDriver";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public FakeDriver()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each Launch overwrites this field, so Send and Quit always reach the window launched
        /// last.
        /// </summary>
        static FakeDriver _driver;

        /// <summary>
        /// The form runs its own message loop on a separate thread; all later access goes through
        /// Invoke on that thread, so Launch returns once the window is loaded.
        /// </summary>
        public static FakeDriver Launch()
        {
            _driver = new FakeDriver();
            // Set from Load on the window's thread; waiting on it ensures the handle exists before
            // any Invoke is made.
            ManualResetEvent loaded = new ManualResetEvent(false);
            _driver.Load += delegate { loaded.Set(); };
            // ShowDialog runs the message loop, so this thread lives until the window closes.
            ThreadStart t = new ThreadStart(delegate() { _driver.ShowDialog(); });
            Thread thread = new Thread(t);
            thread.Start();
            loaded.WaitOne();
            return _driver;
        }

        public static void Stop()
        {
            _driver.Invoke(new ThreadStart(delegate() { _driver.Close(); }));
        }

        public event DataReceivedCallback OnDataReceived;

        public void Send(string message)
        {
            // Calls go through the static instance set by Launch, not this one, so Launch must run
            // first.
            _driver.Invoke(new ThreadStart(delegate()
            {
                _driver.lbxCommands.Items.Add(message);
            }));
        }

        /// <summary>
        /// The answer and timeout are ignored.
        /// </summary>
        public bool Send(string message, string answer, int timeoutMillisec)
        {
            Send(message);
            // No real answer is awaited; the wait always reports success.
            return true;
        }

        public void Quit()
        {
            _driver.Invoke(new ThreadStart(delegate() { _driver.Close(); }));
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            // This runs on the window's thread, so subscribers are called there; with no
            // subscriber the click does nothing.
            if (OnDataReceived != null)
                OnDataReceived(txtAnswer.Text);
        }
    }
}
