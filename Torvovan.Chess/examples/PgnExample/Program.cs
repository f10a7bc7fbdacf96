/*
 * Lists the games of the PGN file named first on the command line through a ListGames callback and
 * keeps the offset of the requested one. It then reopens that game at this offset and walks its
 * moves from the initial position, following each position's Move to its Resultante. Finally it
 * prints the result and final FEN and saves the game to the second file.
 */
using System;
using Torvovan.Chess;

namespace Torvovan.Chess.Examples
{
	/// <summary>
	/// PgnExample IN.pgn OUT.pgn [N] : lists the games of IN.pgn, loads game N (1 by default),
	/// prints its moves and final position, and writes it to OUT.pgn.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("Usage: PgnExample IN.pgn OUT.pgn [N]");
				return 1;
			}
			// N counts from 1. A third argument that is not a number throws, and a value that no
			// listed game reaches leaves offset at -1, ending with the error below.
			int wanted = args.Length > 2 ? int.Parse(args[2]) : 1;
			int n = 0, offset = -1;
			GameInfo.ListGames(args[0], delegate(GameInfo info, object userData)
			{
				n++;
				Console.WriteLine("{0}. {1} - {2}, {3} {4}, {5} (offset {6})", n, info.White, info.Black, info.Event, info.Date, info.GetResult(false), info.Offset);
				if (n == wanted)
					offset = info.Offset;
				return true;
			}, null);
			if (offset < 0)
			{
				Console.Error.WriteLine("No game {0} in {1}", wanted, args[0]);
				return 1;
			}

			Game game = new Game(args[0], offset);
			Position pos = game.InitialPosition;
			bool num = true;
			Console.WriteLine();
			Console.WriteLine("Game {0}: {1} - {2}", wanted, game.White, game.Black);
			for (Move move = pos.Move; move != null; move = pos.Move)
			{
				Console.Write(move.GetLabel(num || move.Couleur == CouleurPiece.Blanc) + " ");
				num = false;
				pos = move.Resultante;
			}
			Console.WriteLine(game.GetResult(false));
			Console.WriteLine("FEN: " + pos.FEN);

			game.SaveAs(args[1]);
			Console.WriteLine("Written to " + args[1]);
			return 0;
		}
	}
}
