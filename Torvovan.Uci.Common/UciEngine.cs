/*
 * Runs the engine side of the UCI protocol over the console and passes the game on to a board
 * through abstract members a subclass implements. Run reads commands line by line, first from
 * initialCommands and then from standard input, and answers uci, isready and quit itself. A
 * position command is only stored and is applied on the next go. HandlePosition turns it into
 * _currentPos, sends the board either a whole position or just the new moves, and calls MoveNow.
 * Moves coming back through ReceiveMove are played on _currentPos, appended to _lastPosCommand and
 * reported as bestmove, so the GUI's next position command can be taken as a continuation.
 */
using System;
using System.Text;
using Torvovan.Chess;

namespace Torvovan.Uci.Common
{
    /// <summary>
    /// Kinds of score ReceivePV accepts; only CP and Mate put a score field in the info line.
    /// </summary>
    public enum ScoreType
    {
        None = 0,
        CP = 1,
        Mate = 2,
        Lowerbound = 3,
        Upperbound = 4,
    }

    public abstract class UciEngine
    {
        protected CouleurPiece _engineColor;
        protected Position _currentPos;
        /// <summary>
        /// Lines ReadCommand hands out, in order, before it reads the console; nextCommand indexes
        /// into this array.
        /// </summary>
        string[] initialCommands = new string[0];

        readonly int PositionLength = "position ".Length;
        char[] spaces = new char[] { ' ' };
        /// <summary>
        /// _lastPosCommand is the last position command applied, extended by each move the engine
        /// reports; _posCommand is the command waiting for the next go, or null.
        /// </summary>
        string _lastPosCommand;
        string _posCommand;

        public UciEngine()
        {
            _engineColor = CouleurPiece.Joueur;
        }

        public virtual void Run()
        {
            WriteReply(Name + " by " + Author);

            bool run = true;

            while (run)
            {
                try
                {
                    string command = ReadCommand();
                    // The end of the input, when the GUI closes the pipe, is taken as quit.
                    if (command == null)
                        command = "quit";

                    // Only the first word, lower-cased, picks the handler; words with no case,
                    // such as stop, are read and ignored.
                    int begin = command.IndexOf(' ');
                    string word = (begin < 0 ? command : command.Substring(0, begin)).ToLower();
                    switch (word)
                    {
                        case "uci":
                            HandleUci();
                            WriteReply("uciok");
                            break;

                        case "quit":
                            HandleQuit();
                            run = false;
                            break;

                        case "isready":
                            HandleIsReady();
                            WriteReply("readyok");
                            break;

                        case "ucinewgame":
                            HandleNewGame();
                            break;

                        // Nothing is played yet: the position is applied only when go arrives, so
                        // several position commands in a row cost a single update.
                        case "position":
                            _posCommand = command;
                            break;

                        case "setoption":
                            ParseSetOption(command);
                            break;

                        case "go":
                            try
                            {
                                if (_posCommand != null)
                                    HandlePosition(_posCommand);
                                _engineColor = _currentPos.Trait;
                            }
                            catch (Exception e)
                            {
                                // as it was a commentary in UCI protocol, it's really not recommended 
                                // to communicate with the GUI, but in our case, it will be real handy.
                                Log.WriteLine(e.Message);
                                Console.WriteLine(e.Message);
                            }
                            // Cleared after each go, so a second go without a new position command
                            // does not replay the same moves.
                            _posCommand = null;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop keeps reading, so one bad command
                    // does not stop the engine.
                    Log.WriteLine("*** UciEngine.Run : " + e.Message + "\n" + e.StackTrace);
                }
            }
        }

        int nextCommand = 0;

        /// <summary>
        /// Methode a appeler chaque fois que l'on veut lire une ligne dans l'entree standard de la console
        /// </summary>
        /// <returns>La ligne lue</returns>
        protected string ReadCommand()
        {
            string line;

            if (nextCommand < initialCommands.Length)
                line = initialCommands[nextCommand++];
            else
                line = Console.ReadLine();

            Log.WriteLine("<<< " + line);
            return line;
        }

        /// <summary>
        /// Methode a appeler chaque fois que l'on veut ecrire une ligne dans la sortie standard de la console
        /// </summary>
        /// <param name="s"></param>
        protected void WriteReply(string s)
        {
            Log.WriteLine(">>> " + s);
            Console.WriteLine(s);
        }

        protected abstract string Name { get; }
        protected abstract string Author { get; }

        #region GUI to Engine

        protected virtual void HandleUci()
        {
            WriteReply("id name " + Name);
            WriteReply("id author " + Author);
        }

        protected virtual void HandleQuit()
        {
        }

        protected virtual void HandleIsReady()
        {
            InitializeGame();
        }

        protected virtual void HandleNewGame()
        {
            InitializeGame();
        }

        /// <summary>
        /// Also empties _lastPosCommand, so the next position command cannot match as a
        /// continuation and is parsed in full; both isready and ucinewgame end up here.
        /// </summary>
        protected virtual void InitializeGame()
        {
            _currentPos = new Position();
            _lastPosCommand = string.Empty;
        }

        /// <summary>
        /// Splits "setoption name Hash value 32": begin is 15 and end is 19, so the name is "Hash",
        /// and the value, after the seven characters of " value ", is "32". With no value part, the
        /// rest of the line is the name and the value is null. A line the substrings cannot cut is
        /// only logged.
        /// </summary>
        protected void ParseSetOption(string line)
        {
            try
            {
                int begin = line.IndexOf("name ") + 5;
                int end = line.IndexOf(" value ");
                if (end == -1)
                {
                    HandleSetOption(line.Substring(begin), null);
                }
                else
                {
                    HandleSetOption(line.Substring(begin, end - begin), line.Substring(end + 7));
                }
            }
            catch
            {
                Log.WriteLine("Invalid Setoption : " + line);
            }
        }

        protected abstract void HandleSetOption(string name, string value);
        #endregion

        #region GUI to Engine
        /// <summary>
        /// When the line starts with _lastPosCommand, the board already holds that position and
        /// only the moves after the prefix are played. Otherwise the position is rebuilt from
        /// startpos or a FEN and sent whole before its moves are read. With _lastPosCommand
        /// "position startpos moves e2e4 e7e5 g1f3" and the line "position startpos moves e2e4 e7e5
        /// g1f3 b8c6", the list read is " b8c6", a single move that goes out through SendMove.
        /// </summary>
        protected virtual void HandlePosition(string line)
        {
            int moveListBegin;
            if (!string.IsNullOrEmpty(_lastPosCommand) && line.StartsWith(_lastPosCommand))
            {
                moveListBegin = _lastPosCommand.Length;
                // A command with no move list is extended past the "moves " keyword, as
                // ReceiveMove adds it.
                if (_lastPosCommand.IndexOf("moves") == -1)
                {
                    moveListBegin = line.IndexOf("moves ", moveListBegin);
                    if (moveListBegin != -1)
                        moveListBegin += 6;
                }
            }
            else

            {
                moveListBegin = line.IndexOf("moves ");
                int positionEnd = line.Length;
                if (moveListBegin != -1)
                {
                    positionEnd = moveListBegin;
                    moveListBegin += 6;
                }
                // A line with nothing after "position " throws, and the go case in Run catches it.
                if (positionEnd <= PositionLength)
                    throw new Exception("Invalid position : " + line.Substring(0, positionEnd));
                if (string.Compare(line, PositionLength, "startpos", 0, 8) == 0)
                    _currentPos = new Position();
                else
                    _currentPos = new Position(line.Substring(PositionLength + 4, positionEnd - PositionLength - 4));

                // Sent in any case, so that a board with no monitor mode also holds it when no
                // more than one move follows.
                SendPosition(_currentPos);
            }
            if (moveListBegin == -1 || moveListBegin >= line.Length)
            {
                MoveNow();
            }
            else
            {
                Move[] moveList = HandleMoves(line.Substring(moveListBegin));
                // A single new move is only sent as a move. Several are replayed in monitor mode
                // when CanDoMonitor allows it, or else replaced by the whole position, which
                // HandleMoves has already brought up to date. Only the no-move and several-move
                // paths call MoveNow.
                switch (moveList.Length)
                {
                    case 0:
                        MoveNow();
                        break;

                    case 1:
                        SendMove(moveList[0]);
                        break;

                    default:
                        if (CanDoMonitor)
                        {
                            MonitorMode(true);
                            foreach (Move move in moveList)
                                SendMove(move);
                            MonitorMode(false);
                            MoveNow();
                        }
                        else
                        {
                            SendPosition(_currentPos);
                            MoveNow();
                        }
                        break;
                }
            }
            // Kept so the next position command can be matched against it; ReceiveMove extends it
            // with the engine's reply.
            _lastPosCommand = line;
        }

        protected abstract void SendPosition(Position position);

        /// <summary>
        /// The move just sent, whose echo ReceiveMove takes as an acknowledgment.
        /// </summary>
        Move _sentMove;

        /// <summary>
        /// Sets _sentMove before the abstract send, so it already holds this move when the board
        /// echoes it.
        /// </summary>
        protected void SendMove(Move move)
        {
            _sentMove = move;
            SendMove(move.ColDepart, move.LigDepart, move.ColArrivee, move.LigArrivee, move.Promo);
        }

        protected abstract void SendMove(int startCol, int startLine, int destCol, int destLine, TypePiece promotion);

        /// <summary>
        /// Plays each token on _currentPos in turn and returns the moves played, leaving
        /// _currentPos on the position after the last one. A move Joue rejects throws, and
        /// _currentPos stays after the moves before it.
        /// </summary>
        protected Move[] HandleMoves(string moveList)
        {
            string[] moves = moveList.Trim().Split(spaces, StringSplitOptions.RemoveEmptyEntries);
            int length = moves.Length;
            Move[] result = new Move[length];
            for (int pos = 0; pos < length; pos++)
            {
                string move = moves[pos];
                // Tokens that are not 4 or 5 characters long are skipped and leave a null in the
                // result, so callers may see null entries; doubled spaces give no token.
                if ((move.Length == 4) || (move.Length == 5))
                {
                    int startCol = move[0] - 'a';
                    int startLine = move[1] - '1';
                    int destCol = move[2] - 'a';
                    int destLine = move[3] - '1';
                    TypePiece p = move.Length == 4 ? TypePiece.Vide : Piece.Parse(move[4]);
                    Position currentPos = _currentPos.Joue(Position.GetCase(startCol, startLine), Position.GetCase(destCol, destLine), null, p);
                    if (currentPos == null)
                        throw new Exception("Invalid move : " + move);
                    result[pos] = currentPos.PrecMove;
                    _currentPos = currentPos;
                }
            }
            return result;
        }

        protected abstract void MoveNow();

        protected abstract bool CanDoMonitor { get; }

        protected abstract void MonitorMode(bool monitorMode);
        #endregion

        #region Engine to GUI
        /// <summary>
        /// Takes a move from the board and drops it when it repeats the move last sent. Otherwise
        /// it plays the move on _currentPos and reports it to the GUI as bestmove, adding it to
        /// _lastPosCommand as well so the GUI's next position command reads as a continuation.
        /// </summary>
        protected void ReceiveMove(int startCol, int startLine, int destCol, int destLine, TypePiece promotion)
        {
            // return bestmove e2e4
            try
            {
                // The board echoes the move just sent to it; a match with that move is taken as
                // an echo and not reported as bestmove.
                if (!_currentPos.Initiale && _sentMove != null)
                {
                    Move m = _sentMove;
                    if ((startCol == m.ColDepart) && (startLine == m.LigDepart)
                        && (destCol == m.ColArrivee) && (destLine == m.LigArrivee))
                    {
                        Log.WriteLine("Acknowledgment from computer");
                        return;
                    }
                }
                Position newPos = _currentPos.Joue(Position.GetCase(startCol, startLine),
                    Position.GetCase(destCol, destLine), null, promotion);
                // A move Joue rejects is logged and not reported, and _currentPos and
                // _lastPosCommand stay unchanged.
                if (newPos == null)
                {
                    Log.WriteLine("Invalid move received from computer");
                    return;
                }

                StringBuilder s = new StringBuilder(" ");
                s.Append((char)('a' + startCol));
                s.Append((char)('1' + startLine));
                s.Append((char)('a' + destCol));
                s.Append((char)('1' + destLine));
                if (promotion != TypePiece.Vide)
                    s.Append(Piece.ToChar(promotion));
                string move = s.ToString();

                _currentPos = newPos;
                // From "position startpos" this gives "position startpos moves e2e4"; later moves
                // are only appended.
                if (_lastPosCommand.IndexOf("moves") != -1)
                    _lastPosCommand += move;
                else
                    _lastPosCommand += " moves" + move;

                WriteReply("bestmove" + move);
            }
            catch
            {
                Log.WriteLine("Invalid move received from computer");
            }
        }

        /// <summary>
        /// Depth, time, nodes and nps appear only when above zero, pv only when not empty, and a
        /// score only for CP or Mate. Depth 2, a CP score of 214 and pv "e2e4 e7e5" give "info
        /// depth 2 score cp 214 pv e2e4 e7e5".
        /// </summary>
        protected void ReceivePV(int depth, ScoreType scoreType, int score, int time, int nodes, int nps, string pv)
        {
            StringBuilder s = new StringBuilder("info");
            //info depth 2 score cp 214 time 1242 nodes 2124 nps 34928 pv e2e4 e7e5 g1f3
            if (depth > 0)
            {
                s.Append(" depth ");
                s.Append(depth.ToString());
            }

            switch (scoreType)
            {
                case ScoreType.CP:
                    s.Append(" score cp ");
                    s.Append(score.ToString());
                    break;

                case ScoreType.Mate:
                    s.Append(" score mate ");
                    s.Append(score.ToString());
                    break;
            }
            if (time > 0)
            {
                s.Append(" time ");
                s.Append(time.ToString());
            }
            if (nodes > 0)
            {
                s.Append(" nodes ");
                s.Append(nodes.ToString());
            }
            if (nps > 0)
            {
                s.Append(" nps ");
                s.Append(nps.ToString());
            }
            if (!string.IsNullOrEmpty(pv))
            {
                s.Append(" pv ");
                s.Append(pv);
            }
            WriteReply(s.ToString());
        }
        #endregion
    }
}
