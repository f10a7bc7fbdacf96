/*
 * Exercises the chess model and PGN reading and writing through what they return. Position tests
 * build a position from FEN or from the start, play moves with Joue by SAN text or by squares, and
 * check the FEN, the labels and the refusals (null) that come back. Playing from a Position grows
 * a tree of Move objects linked by Move, Resultante, PrecMove and Alternative, which the tree
 * tests walk and reshape. Game tests write PGN to temporary files with Pgn, load a game at a byte
 * offset, save it with Save or SaveAs and load it again to compare. GameInfo.ListGames scans a
 * file for complete games and their offsets.
 */
using System.Collections.Generic;
using System.IO;
using Torvovan.Chess;
using Xunit;

namespace Torvovan.Tests
{
    public class ChessTests
    {
        /// <summary>
        /// Writes the text to a new temporary file with CRLF line ends and returns its path. The
        /// first Replace turns any CRLF into LF so the second does not double it: "a\r\nb\n"
        /// becomes "a\nb\n" and then "a\r\nb\r\n".
        /// </summary>
        internal static string Pgn(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return file;
        }

        /// <summary>
        /// The seven standard tag pairs followed by the blank line that ends the header, so a test
        /// only has to append movetext.
        /// </summary>
        internal const string Tags = "[Event \"E\"]\n[Site \"S\"]\n[Date \"2024.01.01\"]\n[Round \"1\"]\n[White \"W\"]\n[Black \"B\"]\n[Result \"1-0\"]\n\n";

        /// <summary>
        /// Follows the main line only: at each position it takes Move, the first move played there,
        /// and steps to its Resultante until a position has no move, so alternatives are never
        /// visited. With nag the label gives "$1" rather than "!", as the last test shows.
        /// </summary>
        static List<string> Labels(Position pos, bool nag)
        {
            List<string> labels = new List<string>();
            for (Move m = pos.Move; m != null; m = m.Resultante.Move)
                labels.Add(m.GetLabel(false, nag));
            return labels;
        }

        /// <summary>
        /// Joue returns null for a refused move, so each step is asserted, with the move text as
        /// the message that names which move failed.
        /// </summary>
        static Position Play(Position pos, params string[] moves)
        {
            foreach (string m in moves)
            {
                pos = pos.Joue(m, false);
                Assert.True(pos != null, m);
            }
            return pos;
        }

        [Fact]
        public void FenIsReadAndWrittenBack()
        {
            Assert.Equal("rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1", new Position().FEN);
            string fen = "r3k2r/p1pp1ppp/8/3Pp3/8/8/PPP2PPP/R3K2R w Kq e6 0 12";
            // Reading and writing back keeps a partial castling field, Kq, and the en passant
            // square e6 unchanged.
            Assert.Equal(fen, new Position(fen).FEN);
            // After 1. e4 the FEN names e3 as the en passant square, even though no black pawn can
            // take there.
            Assert.Equal("rnbqkbnr/pppppppp/8/8/4P3/8/PPPP1PPP/RNBQKBNR b KQkq e3 0 1", Play(new Position(), "e4").FEN);
        }

        [Fact]
        public void CastlingOnBothSidesForBothColours()
        {
            Position pos = new Position("r3k2r/pppppppp/8/8/8/8/PPPPPPPP/R3K2R w KQkq - 0 1");
            Assert.Equal("r3k2r/pppppppp/8/8/8/8/PPPPPPPP/R4RK1 b kq - 0 1", Play(pos, "O-O").FEN);
            // The fullmove number rises to 2 only after black's reply, and each side's castling
            // clears both of its own rights.
            Assert.Equal("2kr3r/pppppppp/8/8/8/8/PPPPPPPP/2KR3R w - - 0 2", Play(pos, "O-O-O", "O-O-O").FEN);
            // Castling written with zeros is accepted, while the label is written with the letter
            // O, as the next assert checks.
            Position shortBlack = Play(pos, "0-0-0", "0-0");
            Assert.Equal("r4rk1/pppppppp/8/8/8/8/PPPPPPPP/2KR3R w - - 0 2", shortBlack.FEN);
            Assert.Equal("O-O", shortBlack.PrecMove.GetLabel(false));
        }

        [Fact]
        public void CastlingIsRefusedInCheckThroughAnAttackedSquareOrWithoutTheRight()
        {
            // The black rook on h1 checks the king on e1, so castling is refused in check.
            Assert.Null(new Position("4k3/8/8/8/8/8/8/4K2r w K - 0 1").Joue("O-O", false));
            // The rook on f8 attacks f1, a square the king passes over.
            Assert.Null(new Position("4kr2/8/8/8/8/8/8/R3K2R w KQ - 0 1").Joue("O-O", false));
            // Only the queen-side right is given.
            Assert.Null(new Position("4k3/8/8/8/8/8/8/R3K2R w Q - 0 1").Joue("O-O", false));
            // The rook on b8 attacks b1, which the rook crosses but the king does not, so long
            // castling stays legal.
            Assert.NotNull(new Position("1r2k3/8/8/8/8/8/8/R3K2R w KQ - 0 1").Joue("O-O-O", false));
            // A pawn attacks the empty squares the king passes over.
            Position pawn = new Position("r3k2r/8/8/8/8/8/4p3/R3K2R w KQkq - 0 1");
            Assert.Null(pawn.Joue("O-O", false));
            Assert.Null(pawn.Joue("O-O-O", false));
            Assert.Null(new Position("r3k2r/4P3/8/8/8/8/8/R3K2R b KQkq - 0 1").Joue("O-O", false));
            // Moving the king or a rook loses the right.
            Position moved = Play(new Position("4k3/8/8/8/8/8/8/R3K2R w KQ - 0 1"), "Kf1", "Kd8", "Ke1", "Ke8");
            // Going back to e1 does not give the rights back: the castling field is "-".
            Assert.Equal("4k3/8/8/8/8/8/8/R3K2R w - - 0 3", moved.FEN);
            Assert.Null(moved.Joue("O-O", false));
            // Moving the a1 rook clears only Q; K stays.
            Assert.Equal("4k3/8/8/8/8/8/8/1R2K2R b K - 0 1", new Position("4k3/8/8/8/8/8/8/R3K2R w KQ - 0 1").Joue("Rb1", false).FEN);
            // So does losing a rook on its corner.
            Position taken = new Position("r3k2r/8/8/8/8/8/6b1/R3K2R b KQkq - 0 1").Joue("Bxh1", false);
            // Black's capture on h1 clears white's K right, and the fullmove number rises to 2
            // after black's move.
            Assert.Equal("r3k2r/8/8/8/8/8/8/R3K2b w Qkq - 0 2", taken.FEN);
            Assert.Null(taken.Joue("O-O", false));
        }

        [Fact]
        public void EnPassantRemovesThePassedPawn()
        {
            Position pos = Play(new Position(), "e4", "a6", "e5", "d5", "exd6");
            Assert.Equal("rnbqkbnr/1pp1pppp/p2P4/8/8/8/PPPP1PPP/RNBQKBNR b KQkq - 0 3", pos.FEN);
            // GetLabel(true) puts the move number first; the pawn capture names its from-file.
            Assert.Equal("3. exd6", pos.PrecMove.GetLabel(true));
            Piece prise = new Piece();
            int square = 0;
            // GetPrise fills in the taken piece and its square through ref and returns true for a
            // capture. For en passant the square is d5, GetCase(3, 4) with file then rank counted
            // from zero, and not the destination d6.
            Assert.True(pos.PrecMove.GetPrise(ref prise, ref square));
            Assert.True(prise.Est(TypePiece.Pion, CouleurPiece.Noir));
            Assert.Equal(Position.GetCase(3, 4), square);
        }

        [Fact]
        public void PromotionWithOrWithoutEqualsSign()
        {
            Position pos = new Position("8/4P3/8/8/8/8/1k6/4K3 w - - 0 1");
            // Promotion accepts both "e8=Q" and "e8N"; the label keeps the = form.
            Assert.Equal("4Q3/8/8/8/8/8/1k6/4K3 b - - 0 1", pos.Joue("e8=Q", false).FEN);
            Assert.Equal("4N3/8/8/8/8/8/1k6/4K3 b - - 0 1", pos.Joue("e8N", false).FEN);
            Position black = new Position("4k3/8/8/8/8/8/3p4/K7 b - - 0 1");
            Position promoted = black.Joue("d1=R+", false);
            Assert.Equal("4k3/8/8/8/8/8/8/K2r4 w - - 0 2", promoted.FEN);
            // A black move is numbered "1...", and the label keeps the check sign.
            Assert.Equal("1... d1=R+", promoted.PrecMove.GetLabel(true));
            // A king is not a promotion piece, and a pawn that reaches the last rank must name
            // one.
            Assert.Null(pos.Joue("e8=K", false));
            Assert.Null(pos.Joue("e8", false));
        }

        [Fact]
        public void IllegalOrUnknownMovesAreRefused()
        {
            Position start = new Position();
            // From the start no knight reaches f6, the f1 bishop is blocked on its way to c4, and
            // e2 to e5 is three squares.
            Assert.Null(start.Joue("Nf6", false));
            Assert.Null(start.Joue("Bc4", false));
            Assert.Null(start.Joue("e5", false));
            // Joue by squares takes the from and to squares from GetCase(file, rank) and a
            // promotion piece, null here; (4, 1) to (4, 4) is e2 to e5.
            Assert.Null(start.Joue(Position.GetCase(4, 1), Position.GetCase(4, 4), null));
            // The pinned knight may not leave the e-file.
            Position pinned = new Position("4r1k1/8/8/8/8/8/4N3/4K3 w - - 0 1");
            Assert.Null(pinned.Joue("Nc3", false));
            Assert.Null(pinned.Joue(Position.GetCase(4, 1), Position.GetCase(2, 2), null));
            // A pawn does not jump over a piece.
            Position blocked = new Position("4k3/8/8/8/8/4n3/4P3/4K3 w - - 0 1");
            Assert.Null(blocked.Joue(Position.GetCase(4, 1), Position.GetCase(4, 3), null));
            // The black pawn on e7 may not pass the knight on e6 on its way to e5.
            Assert.Null(new Position("4k3/4p3/4N3/8/8/8/8/4K3 b - - 0 1").Joue(Position.GetCase(4, 6), Position.GetCase(4, 4), null));
            // The bishop already stands on c1, so a move to its own square is refused.
            Assert.Null(start.Joue("Bc1", false));
        }

        [Fact]
        public void PlayingAMoveTwiceReusesItsBranch()
        {
            Position start = new Position();
            Position first = start.Joue("e4", false);
            // The very same Position object comes back, so playing a move again makes no second
            // branch.
            Assert.Same(first, start.Joue("e4", false));
            Position other = start.Joue("d4", false);
            Assert.Same(start.Move, first.PrecMove);
            // A different move from the same position is chained as the Alternative of the first
            // move played, which stays start.Move.
            Assert.Same(other.PrecMove, start.Move.Alternative);
            // Recherche finds an existing branch by its from and to squares and a TypePiece, here
            // TypePiece.Vide, and returns the position that branch leads to.
            Assert.Same(first, start.Recherche(Position.GetCase(4, 1), Position.GetCase(4, 3), TypePiece.Vide));
        }

        [Fact]
        public void LabelsDisambiguateByFileRankOrBoth()
        {
            // Knights on b1 and f3 both reach d2, so the file letter tells them apart.
            Assert.Equal("Nbd2", Play(new Position("k7/8/8/8/8/5N2/8/1N5K w - - 0 1"), "Nbd2").PrecMove.GetLabel(false));
            // Rooks on a1 and a5 share the a-file, so the rank digit is needed.
            Assert.Equal("R1a3", Play(new Position("7k/8/8/R7/8/8/8/R6K w - - 0 1"), "R1a3").PrecMove.GetLabel(false));
            // Queens on a1, c1, a3 and c3 all reach b2. The a1 queen shares its file with a3 and
            // its rank with c1, so its label needs both: "Qa1".
            Position queens = new Position("k7/8/8/8/8/Q1Q5/1p6/Q1Q4K w - - 0 30");
            Position taken = queens.Joue(Position.GetCase(0, 0), Position.GetCase(1, 1), null);
            Assert.Equal("30. Qa1xb2+", taken.PrecMove.GetLabel(true));
            // The SAN form with both hints finds the branch already made by squares and returns
            // that same position.
            Assert.Same(taken, queens.Joue("Qa1xb2+", false));
            // The check sign is added to the label even when the input leaves it out.
            Assert.Equal("Qc3xb2+", queens.Joue("Qc3xb2", false).PrecMove.GetLabel(false));
            // With no hint, the candidate that is not pinned plays.
            Assert.Equal("4k3/8/8/8/8/8/3N4/KN5r b - - 0 1", Play(new Position("4k3/8/8/8/8/5N2/8/KN5r w - - 0 1"), "Nd2").FEN);
        }

        [Fact]
        public void AlternativesFormTheGameTree()
        {
            Position start = new Position();
            Position e4 = start.Joue("e4", false);
            Position d5 = Play(start, "d4", "d5");
            Position c4 = start.Joue("c4", false);
            Position e5 = e4.Joue("e5", false);
            // Alternative leads from the main move to the first variation, and AlternativeSuivante
            // leads from each variation to the next; the last variation's link is null.
            Move main = start.Move, d4 = main.Alternative, c4Move = c4.PrecMove;
            Assert.Equal("d4", d4.GetLabel(false));
            Assert.Same(c4Move, d4.AlternativeSuivante);
            Assert.Null(c4Move.AlternativeSuivante);
            Assert.Null(main.AlternativeSuivante);
            Assert.Null(d4.Alternative);
            // Prof is the variation depth: 0 on the main line and 1 for d4.
            Assert.Equal(1, d4.Prof);
            // CoupPrincipal is set on a move inside a variation and gives the main move it stands
            // in for; on the main-line e5 it is null.
            Assert.Same(main, d5.PrecMove.CoupPrincipal);
            Assert.Null(e5.PrecMove.CoupPrincipal);
            // Listed as 1. e4 (1. d4 d5) (1. c4) 1... e5
            Assert.Same(main, d4.GetJusteAvant());
            Assert.Same(d5.PrecMove, c4Move.GetJusteAvant());
            Assert.Same(c4Move, e5.PrecMove.GetJusteAvant());
            // 1... e5 (1... c5 2. Nf3 (2. Nc3) 2... d6 (2... Nc6)) 2. Nf3
            Position c5 = e4.Joue("c5", false), nf3 = c5.Joue("Nf3", false);
            c5.Joue("Nc3", false);
            nf3.Joue("d6", false);
            Move nc6 = nf3.Joue("Nc6", false).PrecMove;
            // Nf3 follows the whole c5 variation, whose last written move is Nc6 in the nested
            // (2... Nc6), so that move comes just before it.
            Assert.Same(nc6, e5.Joue("Nf3", false).PrecMove.GetJusteAvant());
            // Promote on a move that is already on the main line leaves it there.
            e5.PrecMove.Promote();
            Assert.Same(e5.PrecMove, e4.Move);
            // Unlink takes c4 out of the chain, so d4 has no next variation.
            c4Move.Unlink();
            Assert.Null(d4.AlternativeSuivante);
            // Promoting d5, a move inside the d4 variation, raises the whole variation: d4 becomes
            // start.Move with e4 as its alternative, and the depths change with it.
            d5.PrecMove.Promote();
            Assert.Same(d4, start.Move);
            Assert.Same(main, d4.Alternative);
            Assert.Equal(0, d5.PrecMove.Prof);
            Assert.Equal(1, e5.PrecMove.Prof);
        }

        [Fact]
        public void LoadReadsTagsCommentsVariationsAndNags()
        {
            string text = "[Event \"Open\"]\n[Site \"Paris\"]\n[Date \"2024.03.02\"]\n[Round \"4\"]\n[White \"Alpha\"]\n[Black \"Beta\"]\n[Result \"0-1\"]\n[ECO \"C20\"]\n"
                + "[FEN \"4k3/8/8/8/8/8/4P3/4K3 w - - 0 1\"]\n[SetUp \"1\"]\n\n"
                + "{Start} 1. e4 $14 {first\nline and\nsecond} (1. e3 Kd7 $2) 1... Kd8 ; rest ignored\n2. Kd2 0-1";
            // Offset 0 reads the first game in the file.
            Game game = new Game(Pgn(text), 0);
            Assert.Equal(new[] { "Open", "Paris", "2024.03.02", "4", "Alpha", "Beta" }, new[] { game.Event, game.Site, game.Date, game.Round, game.White, game.Black });
            Assert.Equal(GameResult.BlackWin, game.Result);
            // Tags beyond the seven standard ones are kept in Headers by name, but SetUp is used
            // up and not kept.
            Assert.Equal("C20", game.Headers["ECO"]);
            Assert.False(game.Headers.ContainsKey("SetUp"));
            Position start = game.InitialPosition;
            Assert.Equal("4k3/8/8/8/8/8/4P3/4K3 w - - 0 1", start.FEN);
            // A comment before the first move belongs to the initial position. Comments and NAGs
            // after a move belong to the position that move leads to, its Resultante.
            Assert.Equal("Start", start.Commentaire);
            Position e4 = start.Move.Resultante;
            Assert.Equal(14, e4.Nag);
            // Line breaks inside a comment become single spaces.
            Assert.Equal("first line and second", e4.Commentaire);
            // Everything from ";" to the end of its line is skipped, so "rest ignored" leaves no
            // trace.
            Assert.Equal(new[] { "e4", "Kd8", "Kd2" }, Labels(start, false));
            Move e3 = start.Move.Alternative;
            Assert.Equal("1. e3", e3.GetLabel(true));
            // NAG 2 is shown as "?" in the label.
            Assert.Equal("Kd7?", e3.Resultante.Move.GetLabel(false));
            // An empty line in the moves is only an end of line.
            Assert.Equal(new[] { "e4", "e5", "Nf3" }, Labels(new Game(Pgn(Tags + "1. e4 e5\n\n2. Nf3 1-0\n"), 0).InitialPosition, false));
            // A comment left open ends with the file.
            Assert.Equal("never closed 2. Nf3", new Game(Pgn(Tags + "1. e4 {never closed\n2. Nf3\n"), 0).InitialPosition.Move.Resultante.Commentaire);
        }

        [Fact]
        public void EachResultTokenEndsTheMoves()
        {
            // Each result token ends the movetext, so the e5 after it is never played and only e4
            // is left.
            foreach (string token in new[] { "1-0", "0-1", "1/2-1/2", "*" })
                Assert.Single(Labels(new Game(Pgn(Tags + "1. e4 " + token + " e5\n"), 0).InitialPosition, false));
        }

        [Fact]
        public void UnreadableInputRaisesLoadException()
        {
            // An unknown token, an illegal main-line move, an illegal move inside a variation and
            // a variation with no move before it each end the load with their own LoadStatus.
            Assert.Equal(LoadStatus.ST_TOK_INCONNU, Assert.Throws<LoadException>(() => new Game(Pgn(Tags + "1. e4 @ e5\n"), 0)).Status);
            Assert.Equal(LoadStatus.ST_COUP_REFUSE, Assert.Throws<LoadException>(() => new Game(Pgn(Tags + "1. e4 e4\n"), 0)).Status);
            Assert.Equal(LoadStatus.ST_COUP_VAR_REFUSE, Assert.Throws<LoadException>(() => new Game(Pgn(Tags + "1. e4 (1. e5) e5\n"), 0)).Status);
            Assert.Equal(LoadStatus.ST_VAR_ANORMAL, Assert.Throws<LoadException>(() => new Game(Pgn(Tags + "(1. e4) 1. d4\n"), 0)).Status);
        }

        /// <summary>
        /// Shared movetext. "!?" after Nf3 is read as NAG 5 and written back as "$5"; "$1" after d5
        /// is shown as "!".
        /// </summary>
        const string Variation = "1. e4 {best by test} (1. d4 d5 $1) 1... e5 2. Nf3!? Nc6 3. Bb5 a6 1-0\n";

        [Fact]
        public void SaveAsWritesAGameThatLoadsBack()
        {
            Game game = new Game(Pgn(Tags + "{Start} " + Variation), 0);
            string file = Path.GetTempFileName();
            // The temporary file is deleted so that SaveAs starts a new file instead of appending.
            File.Delete(file);
            game.SaveAs(file);
            string text = File.ReadAllText(file);
            Assert.StartsWith("[Event \"E\"]\r\n[Site \"S\"]\r\n[Date \"2024.01.01\"]\r\n[Round \"1\"]\r\n[White \"W\"]\r\n[Black \"B\"]\r\n[Result \"1-0\"]\r\n\r\n", text);
            // The saved text has CRLF line ends, two spaces between a comment and a following
            // variation, and NAGs in $ form.
            Assert.Contains("1. e4 {best by test}  (1. d4 d5 $1) 1... e5 2. Nf3 $5 Nc6 3. Bb5 a6 1-0", text);
            Game back = new Game(file, 0);
            Assert.Equal(Labels(game.InitialPosition, true), Labels(back.InitialPosition, true));
            Assert.Equal("d5!", back.InitialPosition.Move.Alternative.Resultante.Move.GetLabel(false));
            Assert.Equal("Start", back.InitialPosition.Commentaire);
        }

        [Fact]
        public void SaveAsAppendsToAnExistingFileAfterABlankLine()
        {
            string file = Pgn(Tags + "1. d4 1-0\n");
            long before = new FileInfo(file).Length;
            Game game = new Game(Pgn(Tags + Variation), 0);
            game.SaveAs(file);
            // The new game starts after the old text plus two CRLF pairs, so Offset is 4 bytes
            // past the old length: an old length of 150 gives 154.
            Assert.Equal(before + 4, game.Offset);
            Assert.StartsWith(File.ReadAllText(file).Substring(0, (int)before) + "\r\n\r\n[Event", File.ReadAllText(file));
            Assert.Equal(new[] { "d4" }, Labels(new Game(file, 0).InitialPosition, false));
            // The main line e4 e5 Nf3 Nc6 Bb5 a6 gives 6 labels.
            Assert.Equal(6, Labels(new Game(file, game.Offset).InitialPosition, false).Count);
        }

        static List<GameInfo> List(string file, int max)
        {
            List<GameInfo> games = new List<GameInfo>();
            // The callback's return value says whether listing goes on, so it stops once max games
            // are collected.
            GameInfo.ListGames(file, delegate(GameInfo info, object data) { games.Add(info); return games.Count < max; }, null);
            return games;
        }

        [Fact]
        public void SaveRewritesOneGameOfAFileAndKeepsTheOthers()
        {
            string file = Pgn(Tags + "1. d4 1-0\n\n" + Tags.Replace("\"W\"", "\"Second\"") + Variation + "\n" + Tags + "1. c4 1-0\n");
            List<GameInfo> games = List(file, 10);
            Assert.Equal(3, games.Count);
            Game game = new Game(file, games[1].Offset);
            Assert.Equal("Second", game.White);
            game.White = "Changed";
            // After e4 e5 this adds d4 as an alternative to white's Nf3 in the loaded middle game.
            game.InitialPosition.Move.Resultante.Move.Resultante.Joue("d4", false);
            // Save rewrites the game at its own offset and keeps the games around it. The offsets
            // are read again because the middle game's length has changed.
            game.Save();
            games = List(file, 10);
            Assert.Equal(new[] { "W", "Changed", "W" }, games.ConvertAll(g => g.White));
            Assert.Equal(new[] { "d4" }, Labels(new Game(file, games[0].Offset).InitialPosition, false));
            Assert.Equal(new[] { "c4" }, Labels(new Game(file, games[2].Offset).InitialPosition, false));
            Game changed = new Game(file, games[1].Offset);
            Assert.Equal("d4", changed.InitialPosition.Move.Resultante.Move.Resultante.Move.Alternative.GetLabel(false));
        }

        [Fact]
        public void SavedLinesAreWrappedAt80Columns()
        {
            string moves = "1. e4 e5 2. Nf3 Nc6 3. Bb5 a6 4. Ba4 Nf6 5. O-O Be7 6. Re1 b5 7. Bb3 d6 8. c3 O-O 9. h3 Nb8 10. d4 Nbd7 ";
            string longWord = new string('x', 90);
            // string.Join over 40 null entries gives 39 spaces, each replaced by "a bc def ghij ",
            // so 546 characters of short words come first, then a 90-character word that no wrap
            // can split.
            string comment = "{" + string.Join(" ", new string[40]).Replace(" ", "a bc def ghij ") + longWord + " end}";
            // 112 characters from just after the brace, so the Annotator tag line is 126
            // characters long, past the 80 limit.
            string annotator = comment.Substring(1, 112);
            Game game = new Game(Pgn(Tags.Replace("\n\n", "\n[Annotator \"" + annotator + "\"]\n\n") + moves + comment + " 11. c4 1-0\n"), 0);
            string file = Path.GetTempFileName();
            File.Delete(file);
            game.SaveAs(file);
            // Tag lines are not cut.
            foreach (string line in File.ReadAllLines(file))
                Assert.True(line.Length <= 80 || line == "[Annotator \"" + annotator + "\"]" || line == longWord, line);
            Game back = new Game(file, 0);
            Assert.Equal(annotator, back.Headers["Annotator"]);
            Assert.Equal(Labels(game.InitialPosition, false), Labels(back.InitialPosition, false));
            Move last = back.InitialPosition.Move;
            // Stops at the move before the last one, Nbd7, whose resulting position holds the long
            // comment. The wrapped lines must read back as the original text without its braces.
            while (last.Resultante.Move.Resultante.Move != null)
                last = last.Resultante.Move;
            Assert.Equal(comment.Substring(1, comment.Length - 2), last.Resultante.Commentaire);
        }

        [Fact]
        public void ListGamesReportsCompleteGamesWithTheirOffsets()
        {
            string second = Tags.Replace("[Site \"S\"]\n", "");
            string third = Tags.Replace("\"W\"", "\"Third\"");
            string file = Pgn(Tags + "1. d4 1-0\n\n" + second + "1. e4 1-0\n\n" + third + "1. c4 0-1\n");
            List<GameInfo> games = List(file, 10);
            // Only two of the three games are reported: the one without a Site tag is left out,
            // and the third comes with its own offset and tags.
            Assert.Equal(2, games.Count);
            Assert.Equal(0, games[0].Offset);
            Assert.Equal("Third", games[1].White);
            Assert.Equal("S", games[1].Site);
            Assert.Equal(new[] { "c4" }, Labels(new Game(file, games[1].Offset).InitialPosition, false));
            // With max 1 the callback stops listing after the first game.
            Assert.Single(List(file, 1));
        }

        [Fact]
        public void LoadTakesAnnotationSymbolsAsNags()
        {
            Game game = new Game(Pgn(Tags + "1. e4! e5? 2. Nf3!! Nc6?? 3. Bb5!? a6?! 1-0\n"), 0);
            // Annotation symbols are read as NAGs and shown again as symbols; with nag true the
            // same move gives "$1".
            Assert.Equal(new[] { "e4!", "e5?", "Nf3!!", "Nc6??", "Bb5!?", "a6?!" }, Labels(game.InitialPosition, false));
            Assert.Equal("e4 $1", game.InitialPosition.Move.GetLabel(false, true));
        }
    }
}
