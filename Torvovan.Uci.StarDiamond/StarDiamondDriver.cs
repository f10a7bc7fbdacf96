/*
 * Drives a chess device over a serial port for the UciEngine base class. The connection is opened
 * lazily by EnsureConnection from isready, position, move, move-now and monitor handling, and a
 * failed attempt leaves it closed so the next call retries. Incoming lines pass through
 * DataReceived to ParseMove and ParseInfo, which turn the device's text into ReceiveMove and
 * ReceivePV calls, and they are also copied to an optional output file. SendPosition opens the
 * parameters dialog once per new game, and the recording choice made there stops position, move
 * and move-now commands from being sent.
 */
using System;
using System.Text;
using Torvovan.Chess;
using Torvovan.Uci.Common;

namespace Torvovan.Uci.StarDiamond
{
    class StarDiamondDriver : UciEngine
    {
        /// <summary>
        /// Matches the "Serial Port" option's default; HandleSetOption replaces it, and only the
        /// next connection attempt uses the new value.
        /// </summary>
        string _portName = "COM1";

        /// <summary>
        /// True at construction and after ucinewgame, so the next SendPosition opens the parameters
        /// dialog once.
        /// </summary>
        bool _newGame;
        ICommunicationChannel _driver;
        bool _connected;
        /// <summary>
        /// Set from the dialog; while it is true, SendPosition, SendMove and MoveNow send nothing.
        /// </summary>
        bool _recording;

        public StarDiamondDriver()
        {
            _newGame = true;
        }

        static int IntVal(char c)
        {
            return c - '0';
        }

        /// <summary>
        /// Builds a number from the digits among length characters starting at start and skips
        /// every other character, so "-0.25 " gives 25. A range that runs past the end of the
        /// string throws.
        /// </summary>
        static int IntVal(string s, int start, int length)
        {
            int val = 0;
            int end = start + length;

            for (int i = start; i < end; i++)
            {
                char c = s[i];
                if (char.IsDigit(c))
                {
                    val = 10 * val + IntVal(c);
                }
            }
            return val;
        }

        /// <summary>
        /// When open, it receives every non-empty device line. HandleQuit, the finalizer, or
        /// SendPosition opening another file closes it.
        /// </summary>
        System.IO.StreamWriter _outputFile;
        ~StarDiamondDriver()
        {
            if (_outputFile != null)
            {
                _outputFile.Close();
            }
        }

        protected override string Name
        {
            get { return "Star Diamond"; }
        }

        protected override string Author
        {
            get { return "J.Doe (Star Diamond) and R.Roe (UCI Driver)"; }
        }

        protected override void HandleUci()
        {
            base.HandleUci();

            WriteReply("option name Serial Port type combo default COM1 var COM1 var COM2 var COM3 var COM4 var COM5 var COM6 var COM7 var COM8 var COM9");
            WriteReply("option name Clear Logs type button");
            WriteReply("option name OwnBook type check default true");
        }

        /// <summary>
        /// Option names are compared case-insensitively, and unknown names are ignored. A new port
        /// takes effect only at the next connection attempt, because an open connection is kept.
        /// </summary>
        protected override void HandleSetOption(string name, string value)
        {
            switch (name.ToLower())
            {
                case "serial port":
                    _portName = value;
                    break;
                case "clear logs":
                    Log.ClearAll();
                    break;
            }
        }

        protected override void HandleQuit()
        {
            // The saved messages are closed here: a finalizer may run after the file's own stream.
            if (_outputFile != null)
            {
                _outputFile.Close();
                _outputFile = null;
            }
        }

        /// <summary>
        /// Opens the port at 57600 baud and runs a fixed handshake: new game, transmission on and
        /// human mode must each be answered within 5000 ms, and then the default level is sent
        /// without waiting. _driver and _connected are set only after every step succeeds.
        /// </summary>
        protected void EnsureConnection()
        {
            if (!_connected)
            {
                SerialDriver driver = null;
                try
                {
                    // Open Com Port
                    driver = new SerialDriver();
                    driver.Connect(_portName, 57600);
                    // Subscribed before the handshake, so the device's answers during it also
                    // reach DataReceived and are logged.
                    driver.OnDataReceived += new DataReceivedCallback(DataReceived);

                    /// Start New game
                    if (!driver.Send("N", "New Game", 5000)) throw new Exception("Timeout while waiting for answer from Star Diamond");

                    /// Transmission on
                    if (!driver.Send("X on", "Xmit on", 5000)) throw new Exception("Timeout while waiting for answer from Star Diamond");

                    /// Mode Humain
                    if (!driver.Send("H", "Human Mode", 5000)) throw new Exception("Timeout while waiting for answer from Star Diamond");
                    
                    /// Default Level
                    driver.Send("S 4");
                    
                    _driver = driver;
                    _connected = true;
                }
                catch (Exception e)
                {
                    // The port is disposed and _connected stays false, so the next command tries
                    // the whole handshake again.
                    Log.WriteLine("Unable to connect to Star Diamond : " + e.Message);
                    Log.WriteLine(e.StackTrace);
                    System.Windows.Forms.MessageBox.Show(e.Message, "Unable to connect to Star Diamond");
                    if (driver != null)
                        driver.Dispose();
                }
            }
        }

        protected override void HandleIsReady()
        {
            EnsureConnection();
            base.HandleIsReady();
        }

        /// <summary>
        /// Every line is logged. A line starting with 'm' is a move, and one starting with '.'
        /// whose fifth character is 'd' is search information. Every non-empty line, parsed or not,
        /// is written to the output file when one is open.
        /// </summary>
        protected void DataReceived(string s)
        {
            Log.WriteLine("RCV " + s);
            if (s.Length < 1)
                return;

            /// Move
            if (s[0] == 'm')
            {
                ParseMove(s);
            }
            /// Info
            else if ((s[0] == '.') && (s.Length > 4) && (s[4] == 'd'))
            {
                ParseInfo(s);
            }

            // Save message
            if(_outputFile != null)
            {
                _outputFile.WriteLine(s);
            }
        }

        protected static bool IsColumn(char c)
        {
            return ((c >= 'a') && (c <= 'h'));
        }

        /// <summary>
        /// For "m e2-e4", the scan from index 2 stops at 'e', giving column 4 and rank 1; it skips
        /// the separator and reads column 4 and rank 3. If a '/' follows, the next character names
        /// the promotion piece. A line that is too short throws, and the catch logs it without
        /// reporting a move.
        /// </summary>
        protected void ParseMove(string s)
        {
            try
            {
                int i = 2;
                while (!IsColumn(s[i])) i++;

                int startCol = s[i++] - 'a';
                int startLine = s[i++] - '1';
                i += 1;
                int destCol = s[i++] - 'a';
                int destLine = s[i++] - '1';

                TypePiece promotion = TypePiece.Vide;
                if ((i < s.Length) && (s[i++] == '/'))
                {
                    promotion = Piece.Parse(s[i]);
                }
                ReceiveMove(startCol, startLine, destCol, destLine, promotion);
            }
            catch (Exception e)
            {
                Log.WriteLine("Invalid move received from Star Diamond : " + s + " (" + e.Message + ")");
            }
        }

        protected override bool CanDoMonitor
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Monitor on and monitor off each wait up to 2000 ms for the device's referee reply.
        /// </summary>
        protected override void MonitorMode(bool monitorMode)
        {
            EnsureConnection();
            // Without a connection nothing is sent, as in MoveNow.
            if (monitorMode && _driver != null)
            {
                _driver.Send("U ON", ".Referee on", 2000);
            }
            else if (_driver != null)
            {
                _driver.Send("U OFF", ".Referee off", 2000);
            }
        }

        /// <summary>
        /// Converts zero-based coordinates to square names: column 4 rank 1 to column 4 rank 3
        /// gives "M e2e4". A promotion adds '/' and the piece letter in upper case. The reply
        /// awaited is the device's "m " move line.
        /// </summary>
        protected override void SendMove(int startCol, int startLine, int destCol, int destLine, TypePiece promotion)
        {
            if (!_recording)
            {
                EnsureConnection();

                StringBuilder move = new StringBuilder();
                move.Append("M ");
                move.Append((char)('a' + startCol));
                move.Append((char)('1' + startLine));
                move.Append((char)('a' + destCol));
                move.Append((char)('1' + destLine));
                if (promotion != TypePiece.Vide)
                {
                    move.Append('/');
                    move.Append(char.ToUpper(Piece.ToChar(promotion)));
                }

                if (_driver != null)
                {
                    _driver.Send(move.ToString(), "m ", 1000);
                }
            }
        }

        protected override void MoveNow()
        {
            if (!_recording)
            {
                EnsureConnection();
                if (_driver != null)
                {
                    _driver.Send("J");
                }
            }
        }

        /// <summary>
        /// Reads fixed columns: the ply from indexes 6 and 7, the score from 10 to 15, the time
        /// after index 17, and, on lines longer than 40 characters, the node count from index 34 up
        /// to '/' with the principal variation after it. Any parse failure is logged, and no PV is
        /// reported for that line.
        /// </summary>
        protected void ParseInfo(string s)
        {
            try
            {
                int ply = IntVal(s, 6, 2);

                // Read score
                int scoreVal = 0;
                ScoreType scoreType = ScoreType.None;

                /*	KQPPPPPR/2N5/1rP1kn1P/R7/4P3/4BN2/pp4pp/8 W - -
                    (d6h2) B* 0.08 0:00:00 5 (265) 18...Qg2+   19...Rb3+   20...e5 */
                if ((s[11] >= '0') && (s[11] <= '9'))
                {
                    // Centipawn score: the digits in columns 10 to 15 are joined, so "-0.25 "
                    // reads as 25, and the sign test below turns it into -25.
                    scoreVal = IntVal(s, 10, 6);
                    scoreType = ScoreType.CP;
                }
                else if (string.Compare(s, 11, "Mate", 0, 4) == 0)
                {
                    scoreType = ScoreType.Mate;
                    // "Mate" with no count is reported as mate in 1.
                    scoreVal = 1;
                }
                else if (string.Compare(s, 11, "m ", 0, 2) == 0)
                {
                    scoreType = ScoreType.Mate;

                    // In the "m " form, the mate distance is read from columns 14 and 15.
                    scoreVal = IntVal(s, 14, 2);
                }
                // The sign at index 10 goes with every kind of score.
                if (s[10] == '-')
                {
                    scoreVal = -scoreVal;
                }

                
                // The time field follows in h:mm:ss form, minutes and seconds after the first ':',
                // so "0:01:30" gives 90000 ms.
                int i = FindNonSpace(s, 17);
                // If only spaces follow index 17, i is -1 and IndexOf throws, which the catch
                // logs. Hours take the digits among the two characters at i, so "0:" gives 0 and
                // "12" gives 12.
                int colon = s.IndexOf(':', i);
                int hours = IntVal(s, i, 2);
                int minutes = IntVal(s, colon + 1, 2);
                int secs = IntVal(s, colon + 4, 2);

                int time = 1000 * (hours * 3600 + minutes * 60 + secs);
                int nodes= 0;

                string moves;

                // Determine positions of begining of moves line
                if (s.Length > 40)
                {
                    i = FindNonSpace(s, 34);
                    int i2 = s.IndexOf('/', i);
                    // A node field that does not parse leaves nodes at 0; a missing '/' makes
                    // Substring throw.
                    int.TryParse(s.Substring(i, i2 - i), out nodes);

                    StringBuilder moveBuf = new StringBuilder();

                    i = FindNonSpace(s, i2 + 2);
                    // Only spaces, files a to h, ranks 1 to 8 and lowercase q, r, b and n are
                    // kept, so "e7e8q+" becomes "e7e8q", and dots, capitals and check signs are
                    // dropped.
                    for (int j = i; j < s.Length; j++)
                    {
                        char c= s[j];
                        if ((c == ' ') || 
                            ((c >= 'a') && (c <= 'h')) ||
                            ((c >= '1') && (c <= '8')) ||
                            (c == 'q') || (c == 'r') || (c == 'b') || (c == 'n')
                            )
                        {
                            moveBuf.Append(c);
                        }
                    }

                    moves = moveBuf.ToString();
                }
                else
                {
                    // Short lines carry the moves from a fixed column 28, with no node count, up to
                    // the line's closing CR.
                    moves = s.Substring(28).TrimEnd('\r');
                }

                ReceivePV(ply, scoreType, scoreVal, time, nodes, 0, moves);

            }
            catch (Exception e)
            {
                Log.WriteLine("ParseInfo : " + e.Message);
                Log.WriteLine("Info      : " + s);
                Log.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Returns the index of the first non-space at or after p, or -1 when there is none.
        /// </summary>
        static int FindNonSpace(string s, int p)
        {
            for (int i = p; i < s.Length; i++)
            {
                if (s[i] != ' ')
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void HandleNewGame()
        {
            _newGame = true;
            base.HandleNewGame();
        }

        /// <summary>
        /// In recording mode nothing is sent and the parameters dialog is not opened.
        /// </summary>
        protected override void SendPosition(Position pos)
        {
            if (!_recording)
            {
                EnsureConnection();
                // A set-up position is sent piece by piece; otherwise the device is simply reset
                // to a new game. Without a connection nothing is sent, as in MoveNow.
                if (pos.Setup && _driver != null)
                {
                    StringBuilder setupcmd = new StringBuilder();
                    // A set-up command is "pc", then the white pieces, then 'b' before the first
                    // black piece, then '+' or '-' for the side to move; each piece is a lowercase
                    // letter followed by its square. White king e1 and black king e8 with White to
                    // move give "pcke1bke8+".
                    setupcmd.Append('p');
                    setupcmd.Append('c');
                    CouleurPiece c = CouleurPiece.Blanc;
                    bool firstBlack = true;
                    for (int j = 0; j < 2; j++)
                    {
                        for (int x = 0; x < 8; x++)
                        {
                            // Squares are visited file by file from a to h, and each file from
                            // rank 8 down to rank 1.
                            for (int y = 7; y >= 0; y--)
                            {
                                Piece piece = _currentPos.GetPiece(x, y);

                                if ((!piece.Vide) && (piece.Couleur == c))
                                {
                                    // When there are no black pieces, no 'b' is written.
                                    if (firstBlack && (piece.Couleur == CouleurPiece.Noir))
                                    {
                                        setupcmd.Append('b');
                                        firstBlack = false;
                                    }
                                    switch (piece.Type)
                                    {
                                        case TypePiece.Pion:
                                            setupcmd.Append('p');
                                            break;
                                        case TypePiece.Tour:
                                            setupcmd.Append('r');
                                            break;
                                        case TypePiece.Cavalier:
                                            setupcmd.Append('n');
                                            break;
                                        case TypePiece.Fou:
                                            setupcmd.Append('b');
                                            break;
                                        case TypePiece.Dame:
                                            setupcmd.Append('q');
                                            break;
                                        case TypePiece.Roi:
                                            setupcmd.Append('k');
                                            break;
                                    }
                                    setupcmd.Append((char)('a' + x));
                                    setupcmd.Append((char)('1' + y));
                                }
                            }
                        }
                        c = CouleurPiece.Noir;
                    }
                    if (_currentPos.Trait == CouleurPiece.Blanc)
                    {
                        setupcmd.Append('+');
                    }
                    else
                    {
                        setupcmd.Append('-');
                    }
                    _driver.Send(setupcmd.ToString(), "", 2000);

                    // Board shape (only one kind supported = rectangular)
                    _driver.Send("p", ".1", 2000);
                    System.Threading.Thread.Sleep(200);
                }
                else if (_driver != null)
                {
                    _driver.Send("N", "New Game", 5000);
                }

                // ShowDialog blocks until the form closes. The form is given _driver, which is
                // null if the connection failed.
                if (_newGame)
                {
                    Log.WriteLine("Opening parameters window");
                    using (FormParametres form = new FormParametres(_driver))
                    {
                        form.ShowDialog();
                        _recording = form.Recording;

                        string file = form.OutputFile;
                        // An empty choice keeps any file already open, so messages keep going to
                        // the earlier file.
                        if (!string.IsNullOrEmpty(file))
                        {
                            // Any earlier output file is closed before this one is created.
                            if (_outputFile != null)
                            {
                                _outputFile.Close();
                            }
                            _outputFile = System.IO.File.CreateText(file);
                        }
                    }
                    _newGame = false;
                }
            }
        }
    }
}
