using System.Collections.Generic;
using System.IO;
using Torvovan.Chess;
using Xunit;

namespace Torvovan.Tests
{
    public class ChessTests
    {
        internal static string Pgn(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            return file;
        }

        internal const string Tags = "[Event \"E\"]\n[Site \"S\"]\n[Date \"2024.01.01\"]\n[Round \"1\"]\n[White \"W\"]\n[Black \"B\"]\n[Result \"1-0\"]\n\n";

        static List<string> Labels(Position pos, bool nag)
        {
            List<string> labels = new List<string>();
            for (Move m = pos.Move; m != null; m = m.Resultante.Move)
                labels.Add(m.GetLabel(false, nag));
            return labels;
        }

        [Fact]
        public void LoadTakesAnnotationSymbolsAsNags()
        {
            Game game = new Game(Pgn(Tags + "1. e4! e5? 2. Nf3!! Nc6?? 3. Bb5!? a6?! 1-0\n"), 0);
            Assert.Equal(new[] { "e4!", "e5?", "Nf3!!", "Nc6??", "Bb5!?", "a6?!" }, Labels(game.InitialPosition, false));
            Assert.Equal("e4 $1", game.InitialPosition.Move.GetLabel(false, true));
        }
    }
}
