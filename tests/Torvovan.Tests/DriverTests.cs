/*
 * Drives DiamondDriver and StarDiamondDriver with scripted GUI commands and a Canal standing in
 * for the board. It then compares the UCI lines written and the board commands recorded in
 * canal.Envoyes. The Diamond and StarDiamond subclasses attach a driver to a Canal, and Board
 * gives one that answers the level query. When go opens the parameters dialog, RunWithDialog keeps
 * the script on a background thread while the test finds the form with Dialog and works its
 * controls on the form's own thread. Ligne builds the fixed-column search lines the board sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Torvovan.Uci.Common;
using Torvovan.Uci.Diamond;
using Torvovan.Uci.StarDiamond;
using Xunit;

namespace Torvovan.Tests
{
    class Diamond : DiamondDriver
    {
        /// <summary>
        /// Attaches the driver to canal, which records what the driver sends and passes the board's
        /// lines to DataReceived.
        /// </summary>
        public Diamond(Canal canal, bool dialog)
        {
            canal.Branche(this, DataReceived, dialog);
        }
    }

    class StarDiamond : StarDiamondDriver
    {
        public StarDiamond(Canal canal, bool dialog)
        {
            canal.Branche(this, DataReceived, dialog);
        }
    }

    public class DriverTests
    {
        /// <summary>
        /// Pads debut with spaces up to the column and appends suite: Ligne("ab", 5, "c") gives "ab
        /// c".
        /// </summary>
        internal static string Ligne(string debut, int colonne, string suite)
        {
            return debut.PadRight(colonne) + suite;
        }

        static Canal Board()
        {
            Canal canal = new Canal();
            // "L" is answered with "Level - N3"; every other command gets no answer (null).
            canal.Reponses = delegate(string m) { return m == "L" ? "Level - N3" : null; };
            return canal;
        }

        /// <summary>
        /// Runs the engine on its own thread; with dialog, waits for the parameters dialog, hands
        /// it to the given action on its thread, and lets the engine go on once it is closed.
        /// </summary>
        internal static List<string> RunWithDialog(UciEngine engine, Canal canal, Action<Form> dialog, params string[] lignes)
        {
            List<string> sortie = null;
            // sortie is set only on the engine thread; it is read after Join returns.
            Thread moteur = new Thread(delegate() { sortie = Script.Run(engine, canal, lignes); });
            moteur.IsBackground = true;
            moteur.Start();
            Form form = Dialog();
            form.Invoke(new MethodInvoker(delegate { dialog(form); }));
            Assert.True(moteur.Join(20000));
            return sortie;
        }

        /// <summary>
        /// Waits for the parameters dialog to be shown and to have its level answer.
        /// </summary>
        internal static Form Dialog()
        {
            Form form = null;
            // Polls every 100 ms, up to 300 times (30 s), for a visible form whose title holds
            // "UCI Driver".
            for (int i = 0; i < 300 && form == null; i++)
            {
                Thread.Sleep(100);
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && f.Text.Contains("UCI Driver"))
                        form = f;
            }
            Assert.NotNull(form);
            // Leaves time for the dialog to show the level reply.
            Thread.Sleep(300);
            return form;
        }

        internal static Control Find(Form form, string name)
        {
            // Searches child controls at any depth and takes the first match, throwing if there is
            // none.
            return form.Controls.Find(name, true)[0];
        }

        [Fact]
        public void DiamondAnswersTheGuiAndReportsTheBoardsMoves()
        {
            Canal canal = Board();
            List<string> sortie = RunWithDialog(new Diamond(canal, false), canal, delegate(Form form)
            {
                ((Button)Find(form, "btnOK")).PerformClick();
            }, "uci", "isready", "ucinewgame", "position startpos moves e2e4", "go",
                "board m e2-e4\r", "board m e7-e5\r",
                "position startpos moves e2e4 e7e5 g1f3", "go", "board m b8-c6");
            Assert.Equal(new[] {
                "Novag Diamond by J.Smith (Diamond) and P.Martin (UCI Driver)",
                "id name Novag Diamond", "id author J.Smith (Diamond) and P.Martin (UCI Driver)",
                "option name Serial Port type combo default COM1 var COM1 var COM2 var COM3 var COM4 var COM5 var COM6 var COM7 var COM8 var COM9",
                "option name Clear Logs type button", "option name OwnBook type check default true",
                "uciok", "readyok", "bestmove e7e5", "bestmove b8c6" }, sortie);
            // The board's report of the GUI's own move e2-e4 gives no bestmove; e7-e5 does, and
            // "b8-c6" is read even without a trailing '\r'. The board gets N for the new game, L
            // for the level, then each GUI move.
            Assert.Equal(new[] { "N", "L", "M e2e4", "M g1f3" }, canal.Envoyes);
        }

        [Fact]
        public void SapphireIIIsTheDiamondDriverUnderItsOwnName()
        {
            Canal canal = Board();
            Diamond driver = new Diamond(canal, false);
            // NovagName changes the name in the banner and in both id lines.
            driver.NovagName = "Sapphire II";
            List<string> sortie = Script.Run(driver, canal, "uci");
            Assert.Equal(new[] { "Novag Sapphire II by J.Smith (Sapphire II) and P.Martin (UCI Driver)",
                "id name Novag Sapphire II", "id author J.Smith (Sapphire II) and P.Martin (UCI Driver)" }, sortie.Take(3));
        }

        [Fact]
        public void SeveralMovesAreReplayedInMonitorModeAndASetUpIsSentPieceByPiece()
        {
            Canal canal = Board();
            Script.Run(new Diamond(canal, false), canal, "isready", "position startpos", "go", "position startpos moves e2e4 e7e5 g1f3", "go");
            // When three moves are new at once, they are sent between J, U ON and U OFF, J rather
            // than one at a time.
            Assert.Equal(new[] { "N", "J", "U ON", "M e2e4", "M e7e5", "M g1f3", "U OFF", "J" }, canal.Envoyes);

            canal = Board();
            List<string> sortie = Script.Run(new Diamond(canal, false), canal, "isready",
                "position fen 4k3/8/8/8/8/8/p3P3/4K3 b - - 0 1", "go", "board m a2-a1/Q\r",
                "position fen 4k3/8/8/8/8/8/p3P3/4K3 b - - 0 1 moves a2a1q e1d2 e8d8 e2e4", "go");
            // The board's promotion "a1/Q" becomes bestmove a2a1q.
            Assert.Equal(new[] { "bestmove a2a1q" }, sortie.Skip(2));
            // A FEN start is sent as one set-up command, white's pieces first and black's after
            // "b", and then "p". Only the GUI's moves after the board's own a2a1q are replayed.
            Assert.Equal(new[] { "pcpe2ke1bpa2ke8-", "p", "J", "U ON", "M e1d2", "M e8d8", "M e2e4", "U OFF", "J" }, canal.Envoyes);
        }

        [Fact]
        public void GuiPromotionsAreSentWithTheirPiece()
        {
            Canal canal = Board();
            Script.Run(new StarDiamond(canal, false), canal, "isready", "position fen 8/4P3/8/8/8/8/1k6/4K3 w - - 0 1 moves e7e8n", "go");
            // The promotion piece is sent after "/" in upper case; the set-up ends with "+" here,
            // where white is to move, and with "-" in the test above, where black is.
            Assert.Equal(new[] { "pcpe7ke1bkb2+", "p", "M e7e8/N" }, canal.Envoyes);
        }

        [Fact]
        public void DiamondSearchLinesBecomeInfo()
        {
            Canal canal = Board();
            List<string> sortie = Script.Run(new Diamond(canal, false), canal, "isready", "position startpos", "go",
                "board " + Ligne(Ligne(".   d 05  -01.25", 17, "00:01:30"), 34, "12345/ e2e4 e7e5 g1f3\r"),
                "board " + Ligne(Ligne(".   d 07  -m    3", 17, "00:00:12"), 27, "g1f3 g8f6\r"),
                "board " + Ligne(Ligne(".   d 03  -Mate", 18, "1:37:18"), 27, "d1h5"),
                "board .   x not an info line");
            // -01.25 gives cp -125 and 00:01:30 gives 90000 ms; "12345/" gives nodes. "-m 3" gives
            // mate -3 and "-Mate" gives mate -1; 1:37:18 is 3600 + 2220 + 18 = 5838 s, so time is
            // 5838000. The last line gives nothing.
            Assert.Equal(new[] {
                "info depth 5 score cp -125 time 90000 nodes 12345 pv e2e4 e7e5 g1f3",
                "info depth 7 score mate -3 time 12000 pv g1f3 g8f6",
                "info depth 3 score mate -1 time 5838000 pv d1h5" }, sortie.Skip(2));
        }

        [Fact]
        public void StarDiamondAnswersTheGuiReportsItsMovesAndSearchLines()
        {
            Canal canal = Board();
            // The star driver's columns differ: here the clock "0:01:30" starts at column 18.
            List<string> sortie = RunWithDialog(new StarDiamond(canal, false), canal, delegate(Form form)
            {
                ((Button)Find(form, "btnOK")).PerformClick();
            },
                "uci", "isready", "ucinewgame", "position startpos moves e2e4", "go",
                "board m e2-e4", "board m e7-e5",
                "board " + Ligne(Ligne(".   d 05  -01.25", 18, "0:01:30"), 34, "12345/ e2e4 e7e5\r"),
                "board " + Ligne(Ligne(".   d 07  -m   3", 17, "00:00:12"), 28, "g1f3\r"),
                "board m e7-e5");
            Assert.Equal(new[] {
                "Star Diamond by J.Doe (Star Diamond) and R.Roe (UCI Driver)",
                "id name Star Diamond", "id author J.Doe (Star Diamond) and R.Roe (UCI Driver)",
                "option name Serial Port type combo default COM1 var COM1 var COM2 var COM3 var COM4 var COM5 var COM6 var COM7 var COM8 var COM9",
                "option name Clear Logs type button",
                "option name OwnBook type check default true", "uciok", "readyok", "bestmove e7e5",
                "info depth 5 score cp -125 time 90000 nodes 12345 pv e2e4 e7e5",
                "info depth 7 score mate -3 time 12000 pv g1f3" }, sortie);
            // The last "m e7-e5" gives no second bestmove, and only the GUI's one move reaches the
            // board.
            Assert.Equal(new[] { "N", "L", "M e2e4" }, canal.Envoyes);
        }

        [Fact]
        public void DialogShowsTheLevelSetsAnotherAndTurnsOnRecording()
        {
            Canal canal = Board();
            List<string> sortie = RunWithDialog(new Diamond(canal, true), canal, delegate(Form form)
            {
                // The "Level - N3" reply is shown as its description.
                Assert.Equal("N3 - Normal - 30 seconds per move", Find(form, "txtCurrentLevel").Text);
                ((ComboBox)Find(form, "cbxLevel")).SelectedIndex = 3;
                ((Button)Find(form, "btnSetLevel")).PerformClick();
                ((CheckBox)Find(form, "chkRecording")).Checked = true;
                ((Button)Find(form, "btnOK")).PerformClick();
            }, "ucinewgame", "position startpos moves e2e4", "go", "board m e7-e5\r",
               "position startpos moves e2e4 e7e5 g1f3", "go", "board m b8-c6\r");
            // Index 3 sends "L N4". With recording on, the GUI's moves are no longer sent to the
            // board, yet the board's moves still give a bestmove.
            Assert.Equal(new[] { "N", "L", "L N4" }, canal.Envoyes);
            Assert.Equal(new[] { "bestmove e7e5", "bestmove b8c6" }, sortie.Skip(1));
        }

        [Fact]
        public void StarDiamondDialogShowsTheLevel()
        {
            Canal canal = Board();
            string niveau = null;
            RunWithDialog(new StarDiamond(canal, true), canal, delegate(Form form)
            {
                niveau = Find(form, "txtCurrentLevel").Text;
                Assert.NotNull(((Button)Find(form, "btnRefresh")).Image);
                ((Button)Find(form, "btnOK")).PerformClick();
            }, "ucinewgame", "position startpos moves d2d4", "go");
            Assert.Equal("N3 - Normal - 30 seconds per move", niveau);
            Assert.Equal(new[] { "N", "L", "M d2d4" }, canal.Envoyes);
        }

        [Fact]
        public void SavedMessagesAreClosedAtTheNextGamesFileAndWhenTheGuiQuits()
        {
            foreach (bool star in new[] { false, true })
            {
                Canal canal = Board();
                UciEngine driver = star ? (UciEngine)new StarDiamond(canal, true) : new Diamond(canal, true);
                string first = Path.GetTempFileName(), second = Path.GetTempFileName();
                // Sets the driver base class's private _outputFile to a writer on the first file,
                // as if earlier messages were being saved there.
                driver.GetType().BaseType.GetField("_outputFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, File.CreateText(first));
                RunWithDialog(driver, canal, delegate(Form form)
                {
                    // The form's _outputFile holds the path that the next messages go to.
                    form.GetType().GetField("_outputFile", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, second);
                    ((CheckBox)Find(form, "chkSaveMessages")).Checked = true;
                    ((Button)Find(form, "btnOK")).PerformClick();
                }, "isready", "board first game", "ucinewgame", "position startpos moves e2e4", "go", "board m e7-e5", "quit");
                // Board lines from before the new game are in the first file, which is closed by
                // the time it is read; after OK the board's lines go to the second file, which is
                // closed on quit.
                Assert.StartsWith("first game" + Environment.NewLine, File.ReadAllText(first));
                Assert.Equal("m e7-e5" + Environment.NewLine, File.ReadAllText(second));
            }
        }

        [Fact]
        public void DialogClosedWithoutOkNoLongerListensToTheBoard()
        {
            foreach (bool star in new[] { false, true })
            {
                Canal canal = Board();
                UciEngine driver = star ? (UciEngine)new StarDiamond(canal, true) : new Diamond(canal, true);
                // A board line that arrives after the dialog was closed without OK must be taken
                // without error.
                RunWithDialog(driver, canal, delegate(Form form) { form.Close(); }, "ucinewgame", "position startpos moves d2d4", "go");
                canal.Recoit("Level - N4");
            }
        }

        [Fact]
        public void WithNoBoardNothingIsSentAndNoErrorReachesTheGui()
        {
            bool fini = false;
            // Answers the "Unable to connect" boxes and the parameters dialog as a user would.
            Thread utilisateur = new Thread(delegate()
            {
                while (!fini)
                {
                    Thread.Sleep(100);
                    try
                    {
                        // ToArray takes a snapshot, and BeginInvoke closes each window on its own
                        // thread without waiting.
                        foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                            if (f.Visible && (f.Text.StartsWith("Unable to connect") || f.Text.Contains("UCI Driver")))
                                f.BeginInvoke(new MethodInvoker(f.Close));
                    }
                    catch (InvalidOperationException)
                    {
                        // A window opened or closed meanwhile: the next round sees it.
                    }
                }
            });
            utilisateur.Start();
            try
            {
                foreach (bool star in new[] { false, true })
                {
                    UciEngine driver = star ? (UciEngine)new StarDiamondDriver() : new DiamondDriver();
                    // A port path with nothing listening behind it.
                    List<string> sortie = Script.Run(driver, new Canal(), "setoption name Serial Port value " + Path.Combine(Path.GetTempPath(), "no-board"),
                        "isready", "position startpos moves e2e4 e7e5 g1f3", "go", "position startpos moves e2e4 e7e5 g1f3 g8f6", "go");
                    // After the first line only readyok is written: no error text and no bestmove
                    // reach the GUI.
                    Assert.Equal(new[] { "readyok" }, sortie.Skip(1));
                }
            }
            finally
            {
                // Ends the helper thread's loop even when an assert has failed.
                fini = true;
                utilisateur.Join();
            }
        }
    }
}
