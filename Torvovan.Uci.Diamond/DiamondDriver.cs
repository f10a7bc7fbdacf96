/*
 * Bridges a UCI chess GUI and a board computer on a serial port: the base UciEngine calls the
 * overridden handlers, which turn moves, positions and monitor requests into text commands.
 * EnsureConnection opens the port lazily, on isready or before a send, and runs a handshake.
 * Replies arrive through DataReceived, which routes move lines to ParseMove and search lines to
 * ParseInfo; these pass results back through ReceiveMove and ReceivePV. At each new game the first
 * SendPosition opens a parameters dialog. The dialog sets recording mode, in which nothing is sent
 * to the board, and an optional file that stores received lines.
 */
namespace Torvovan.Uci.Diamond
{
    using System;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;
    using Torvovan.Chess;
    using Common;

    /// <summary>
    /// UciEngine subclass whose overrides exchange text with an external device. A failed
    /// connection leaves _driver null, and every sending method then skips its send.
    /// </summary>
    public class DiamondDriver : UciEngine
    {
        /// <summary>
        /// Set at construction and by HandleNewGame. While true, the next SendPosition opens the
        /// parameters dialog and then clears it, so the dialog shows once per game.
        /// </summary>
        private bool _newGame;
        private string _novagName = "Diamond";
        /// <summary>
        /// Assigned only after the whole handshake in EnsureConnection succeeds, together with
        /// _connected; null means there is no usable connection.
        /// </summary>
        private ICommunicationChannel _driver;
        /// <summary>
        /// Port used by the next connection attempt, changed by the Serial Port option. A change
        /// after connecting has no effect, since EnsureConnection does nothing once _connected is
        /// set.
        /// </summary>
        private string _portName = "COM1";
        /// <summary>
        /// When true, the handshake waits up to 5000 ms for each reply and fails on a timeout; when
        /// false, it sends blindly with fixed 200 ms pauses.
        /// </summary>
        private bool _ackNewGame = true;
        private bool _connected;
        /// <summary>
        /// Set from the parameters dialog. While true, SendMove, SendPosition and MoveNow send
        /// nothing, while lines from the board are still parsed.
        /// </summary>
        private bool _recording;
        /// <summary>
        /// Receives every non-empty line from the board when the dialog named a file. It is
        /// replaced by the next game's file and closed in HandleQuit or the finalizer.
        /// </summary>
        private StreamWriter _outputFile;

        public DiamondDriver()
            : base()
        {
            _newGame = true;
        }

        ~DiamondDriver()
        {
            // Closes a file that is still open when HandleQuit never ran.
            if (_outputFile != null)
            {
                _outputFile.Close();
            }
        }

        /// <summary>
        /// Digit value of c, so '7' gives 7; the string overload calls it only for digits.
        /// </summary>
        private static int IntVal(char c)
        {
            return c - '0';
        }

        /// <summary>
        /// Reads length characters from start and skips any that are not digits, so "+01.25" yields
        /// 125 and "1:" yields 1. Indexes past the end throw, and the callers catch that.
        /// </summary>
        private static int IntVal(string s, int start, int length)
        {
            int result = 0;
            for (int i = start, n = start + length; i < n; i++)
            {
                char c = s[i];
                if (char.IsDigit(c))
                {
                    result = 10 * result + IntVal(c);
                }
            }
            return result;
        }

        /// <summary>
        /// Board name used in Name, Author, log lines, error boxes and the dialog; it is virtual,
        /// so derived drivers can rename the device.
        /// </summary>
        public virtual string NovagName
        {
            get { return _novagName; }
            set { _novagName = value; }
        }

        /// <summary>
        /// Write-only switch for the handshake style described at _ackNewGame.
        /// </summary>
        public bool AckNewGame
        {
            set { _ackNewGame = value; }
        }


        protected override string Name
        {
            // Name and Author both follow NovagName, so overriding it changes both strings.
            get { return "Novag " + NovagName; }
        }

        protected override string Author
        {
            get { return "J.Smith (" + NovagName + ") and P.Martin (UCI Driver)"; }
        }

        /// <summary>
        /// Appends the driver's own options after the base reply: a port choice, a log-clearing
        /// button and an OwnBook check box.
        /// </summary>
        protected override void HandleUci()
        {
            base.HandleUci();
            WriteReply("option name Serial Port type combo default COM1 var COM1 var COM2 var COM3 var COM4 var COM5 var COM6 var COM7 var COM8 var COM9");
            WriteReply("option name Clear Logs type button");
            WriteReply("option name OwnBook type check default true");
        }

        /// <summary>
        /// Option names match case-insensitively, and names not listed here are ignored. The port
        /// value is stored as given and used at the next connection attempt.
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

        /// <summary>
        /// Flags the next SendPosition to reopen the parameters dialog, then lets the base handler
        /// run.
        /// </summary>
        protected override void HandleNewGame()
        {
            _newGame = true;
            base.HandleNewGame();
        }

        /// <summary>
        /// Opens the port at 9600 baud and sends N, X on, H, then S 4. The callback is attached
        /// before these commands, so their replies also pass through DataReceived. Any exception,
        /// including a timeout, is logged and shown in a message box, and the half-open driver is
        /// disposed. _connected stays false, so the next call tries again.
        /// </summary>
        protected void EnsureConnection()
        {
            if (!_connected)
            {
                SerialDriver driver = new SerialDriver();
                try
                {
                    driver.Connect(_portName, 9600);
                    driver.OnDataReceived += new DataReceivedCallback(DataReceived);
                    if (_ackNewGame)
                    {
                        // Send with an expected reply returns false when that reply does not
                        // arrive within the timeout in milliseconds; each such step aborts the
                        // connection.
                        if (!driver.Send("N", "New Game", 5000))
                        {
                            throw new Exception("Timeout while waiting for answer from " + NovagName);
                        }
                    }
                    else
                    {
                        driver.Send("N");
                        System.Threading.Thread.Sleep(200);
                    }
                    if (_ackNewGame)
                    {
                        if (!driver.Send("X on", "Xmit on", 5000))
                        {
                            throw new Exception("Timeout while waiting for answer from " + NovagName);
                        }
                    }
                    else
                    {
                        driver.Send("X on");
                        System.Threading.Thread.Sleep(200);
                    }
                    if (_ackNewGame)
                    {
                        if (!driver.Send("H", "Human Mode", 5000))
                        {
                            throw new Exception("Timeout while waiting for answer from " + NovagName);
                        }
                    }
                    else
                    {
                        driver.Send("H");
                    }
                    driver.Send("S 4");
                    // Published only at this point, so callers never see a driver whose handshake
                    // failed.
                    _driver = driver;
                    _connected = true;
                }
                catch (Exception e)
                {
                    Log.WriteLine("Unable to connect to " + NovagName + " : " + e.Message);
                    Log.WriteLine(e.StackTrace);
                    MessageBox.Show(e.Message, "Unable to connect to " + NovagName);
                    if (driver != null)
                    {
                        driver.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The saved messages are closed here: a finalizer may run after the file's own stream.
        /// </summary>
        protected override void HandleQuit()
        {
            if (_outputFile != null)
            {
                // Setting the field to null keeps the finalizer from closing the file a second
                // time.
                _outputFile.Close();
                _outputFile = null;
            }
            base.HandleQuit();
        }

        /// <summary>
        /// Connects on isready, so the handshake and any error box finish before the base handler
        /// runs.
        /// </summary>
        protected override void HandleIsReady()
        {
            EnsureConnection();
            base.HandleIsReady();
        }

        /// <summary>
        /// Callback for each line read from the port. Empty lines are logged but not written to the
        /// output file. Lines starting with 'm' are moves; lines starting with '.' that have 'd' at
        /// index 4 are search info; any other line is only logged and stored.
        /// </summary>
        protected void DataReceived(string s)
        {
            Log.WriteLine("RCV : " + s);
            if (s.Length < 1)
            {
                return;
            }

            if (s[0] == 'm')
            {
                ParseMove(s);
            }
            else
            {
                if (s[0] == '.' && s.Length > 4 && s[4] == 'd')
                {
                    ParseInfo(s);
                }
            }

            if (_outputFile != null)
            {
                _outputFile.WriteLine(s);
            }
        }

        /// <summary>
        /// True for a file letter a to h; used to find where the move text starts.
        /// </summary>
        protected static bool IsColumn(char c)
        {
            return 'a' <= c && c <= 'h';
        }

        /// <summary>
        /// Reads a move line such as "m e2-e4". The first file letter at or after index 2 starts
        /// the move, giving start (4,1); one separator is skipped, then the destination is (4,3).
        /// Out-of-range indexes, as in a line with no file letter, are caught and logged, and no
        /// move is reported.
        /// </summary>
        protected void ParseMove(string s)
        {
            try
            {
                int p = 2; // skip m and space
                // Remove the parts of the string that are not related to move
                while (!IsColumn(s[p]))
                {
                    p++;
                }
                int returnStartColumn = s[p++] - 'a';
                int returnStartLine = s[p++] - '1';
                p++;
                int returnDestColumn = s[p++] - 'a';
                int returnDestLine = s[p++] - '1';
                TypePiece returnPromotion = TypePiece.Vide;
                // A '/' after the destination square brings a promotion piece letter; the line
                // may also end right after the destination.
                if (p < s.Length && s[p++] == '/')
                {
                    returnPromotion = Piece.Parse(s[p]);
                }

                ReceiveMove(returnStartColumn, returnStartLine, returnDestColumn, returnDestLine, returnPromotion);
            }
            catch (Exception ex)
            {
                Log.WriteLine("Invalid move received from " + NovagName + " : " + s + " (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Enables monitor mode, which this driver maps to the board's referee on and off commands.
        /// </summary>
        protected override bool CanDoMonitor
        {
            get { return true; }
        }

        /// <summary>
        /// Turns the board's referee mode on or off and waits up to 2000 ms for the matching echo.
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
        /// Encodes the move as "M " plus both squares, so columns 6,0 to 5,2 give "M g1f3". A
        /// promotion adds "/" and an upper-case piece letter. The driver then waits up to 1000 ms
        /// for the board's "m " reply.
        /// </summary>
        protected override void SendMove(int startCol, int startLine, int destCol, int destLine, TypePiece promotion)
        {
        	if (_recording)
        	{
        		return;
        	}
            EnsureConnection();
            StringBuilder buffer = new StringBuilder();
            buffer.Append("M ");
            buffer.Append((char)('a' + startCol));
            buffer.Append((char)('1' + startLine));
            buffer.Append((char)('a' + destCol));
            buffer.Append((char)('1' + destLine));
            if (promotion != TypePiece.Vide)
            {
                buffer.Append('/');
                buffer.Append(char.ToUpper(Piece.ToChar(promotion)));
            }

            if (_driver != null)
            {
                _driver.Send(buffer.ToString(), "m ", 1000);
            }
        }

        /// <summary>
        /// Sends J without waiting for a reply; nothing happens in recording mode or without a
        /// connection.
        /// </summary>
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
        /// Parses a fixed-column search line: ply, a score from column 11, the time at the first
        /// non-space from column 17, then node count and PV. Any failure, such as a short line or a
        /// missing ':' or '/', is caught and logged, and no PV reaches the GUI.
        /// </summary>
        protected void ParseInfo(string s)
        {
            int returnPly = 0;
            int returnScore = 0;
            ScoreType returnScoreType = ScoreType.None;
            int returnElapsedTime = 0;
            int returnNodeCount = 0;
            string returnPV = null;

            try
            {
                // Two digit characters at columns 6 and 7, so "12" gives ply 12.
                returnPly = 10 * (s[6] - '0') + (s[7] - '0');
                // A digit at column 11 means a centipawn score. IntVal over columns 9 to 15 drops
                // the sign and the decimal point, so "+01.25" gives 125.
                if ('0' <= s[11] && s[11] <= '9')
                {
                    returnScore = IntVal(s, 9, 7);
                    returnScoreType = ScoreType.CP;
                }
                else
                {
                    // A plain "Mate" text carries no distance and is reported as mate in 1.
                    if (string.Compare(s, 11, "Mate", 0, 4) == 0)
                    {
                        returnScoreType = ScoreType.Mate;
                        returnScore = 1;
                    }
                    else
                    {
                        // The "m " form holds the mate distance in columns 15 and 16. If none of
                        // the three forms matches, the score stays 0 with type None.
                        if (string.Compare(s, 11, "m ", 0, 2) == 0)
                        {
                            returnScoreType = ScoreType.Mate;
                            returnScore = IntVal(s, 15, 2);
                        }
                    }
                }
                // The sign at column 10 goes with every kind of score.
                if (s[10] == '-')
                {
                    returnScore = -returnScore;
                }
                // If no non-space follows, timeStart is -1 and IndexOf throws, which ends the
                // parse in the catch.
                int timeStart = FindNonSpace(s, 17);
                int colon = s.IndexOf(':', timeStart);
                // For a one-digit hour the two characters are "1:", and IntVal skips the colon,
                // giving 1.
                int hh = IntVal(s, timeStart, 2);
                int mm = IntVal(s, colon + 1, 2);
                int ss = IntVal(s, colon + 4, 2);
                // Time is read as hh:mm:ss or h:mm:ss, minutes and seconds after the first ':',
                // and converted to milliseconds, so 1:37:18 gives 5 838 000.
                returnElapsedTime = 1000 * ((hh * 60 + mm) * 60 + ss);
                // Longer lines carry a node count ending at '/' and a PV filtered to file letters,
                // rank digits, spaces and lowercase promotion letters; shorter lines take the PV
                // from column 27 without the line's closing CR.
                if (s.Length > 40)
                {
                    // This is the originally specified format for info : 108/ 1:37:18         +00.00 1:33    0°/ 13    ...
                    // But some drivers have been made with this kind of info : 108/ 1:37:18         +00.00 1:33    0°/ 13   Rd4 e5 a3 ...
                    int pos2 = FindNonSpace(s, 34); // Start of nodecount
                    int slashPos = s.IndexOf('/', pos2);
                    // A count that does not parse leaves returnNodeCount at 0 without aborting the
                    // parse.
                    int.TryParse(s.Substring(pos2, slashPos - pos2), out returnNodeCount);
                    StringBuilder builder = new StringBuilder();
                    // The PV starts at the first non-space after the slash and the character that
                    // follows it.
                    pos2 = FindNonSpace(s, slashPos + 2);
                    for (int i = pos2; i < s.Length; i++)
                    {
                        char c = s[i];
                        if (c == ' ' || ('a' <= c && c <= 'h') || ('1' <= c && c <= '8') ||
                            c == 'q' || c == 'r' || c == 'b' || c == 'n')
                        {
                            builder.Append(c);
                        }
                    }
                    returnPV = builder.ToString();
                }
                else
                {
                    // Substring throws on lines shorter than 27 characters, and the catch logs it.
                    returnPV = s.Substring(27).TrimEnd('\r');
                }

                ReceivePV(returnPly, returnScoreType, returnScore, returnElapsedTime, returnNodeCount, 0, returnPV);
            }
            catch (Exception ex)
            {
                Log.WriteLine("ParseInfo : " + ex.Message);
                Log.WriteLine("Info      : " + s);
                Log.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Index of the first non-space character at or after p, or -1 when there is none or p is
        /// past the end.
        /// </summary>
        private static int FindNonSpace(string s, int p)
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

        /// <summary>
        /// Setup positions are uploaded square by square; other positions reset the board with N.
        /// Pieces and side to move are read from _currentPos, while pos only decides which branch
        /// runs.
        /// </summary>
        protected override void SendPosition(Position pos)
        {
        	if (_recording)
        	{
        		return;
        	}
            EnsureConnection();
            // Set-up positions are sent as "pc" plus piece letters and squares, White first, then
            // 'b' before the first Black piece, then '+' or '-' for the side to move. Without a
            // connection nothing is sent, as in MoveNow.
            if (pos.Setup && _driver != null)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append('p');
                builder.Append('c');
                CouleurPiece color = CouleurPiece.Blanc;
                bool first = true;
                // Round 0 emits the White pieces and round 1 the Black ones, each scanning columns
                // a to h and ranks 8 down to 1. A white king on e1 and a black king on e8 with
                // White to move give "pcke1bke8+".
                for (int round = 0; round < 2; round++)
                {
                    for (int col = 0; col < 8; col++)
                    {
                        for (int line = 7; line >= 0; line--)
                        {
                            Piece piece = _currentPos.GetPiece(col, line);
                            if (!piece.Vide && piece.Couleur == color)
                            {
                                // first makes the 'b' separator appear once, and not at all when
                                // Black has no pieces.
                                if (first && piece.Couleur == CouleurPiece.Noir)
                                {
                                    builder.Append('b');
                                    first = false;
                                }
                                switch (piece.Type)
                                {
                                    case TypePiece.Pion:
                                        builder.Append('p');
                                        break;
                                    case TypePiece.Tour:
                                        builder.Append('r');
                                        break;
                                    case TypePiece.Cavalier:
                                        builder.Append('n');
                                        break;
                                    case TypePiece.Fou:
                                        builder.Append('b');
                                        break;
                                    case TypePiece.Dame:
                                        builder.Append('q');
                                        break;
                                    case TypePiece.Roi:
                                        builder.Append('k');
                                        break;
                                }
                                builder.Append((char)('a' + col));
                                builder.Append((char)('1' + line));
                            }
                        }
                    }
                    color = CouleurPiece.Noir;
                }
                if (_currentPos.Trait == CouleurPiece.Blanc)
                {
                    builder.Append('+');
                }
                else
                {
                    builder.Append('-');
                }
                // The piece list is sent with an empty expected reply. The following p waits up to
                // 2000 ms for ".1", and a 200 ms pause comes after it.
                _driver.Send(builder.ToString(), "", 2000);
                _driver.Send("p", ".1", 2000);
                System.Threading.Thread.Sleep(200);
            }
            else if (_driver != null)
            {
                _driver.Send("N", "New Game", 5000);
            }
            if (_newGame)
            {
                Log.WriteLine("Opening parameters window");
                // The dialog receives _driver, which is null when the connection failed. It is
                // modal, so position handling blocks until it closes.
                using (FormParametres window = new FormParametres(_driver))
                {
                    window.NovagName = NovagName;
                    window.ShowDialog();
                    _recording = window.Recording;
                    string outputFile = window.OutputFile;
                    // An empty file name keeps open any file from a previous game.
                    if (!string.IsNullOrEmpty(outputFile))
                    {
                        // Kept open until the next game's file or until the GUI quits.
                        if (_outputFile != null)
                        {
                            _outputFile.Close();
                        }
                        _outputFile = File.CreateText(outputFile);
                    }
                }
                _newGame = false;
            }
        }
    }
}
