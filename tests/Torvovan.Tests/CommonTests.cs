/*
 * Runs the Diamond driver against a board played by a separate script over a named port, and
 * checks logging, the end of input and the fake board window. Tuyau collects whole lines from any
 * writer or producer into a blocking queue, and Entree serves the GUI's commands from one. A test
 * can so replace Console.In and Console.Out, run DiamondDriver.Run on a background thread and wait
 * for given replies with Attend. The console streams are shared by the whole process, so each test
 * that swaps them restores them in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Torvovan.Uci.Common;
using Torvovan.Uci.Diamond;
using Xunit;

namespace Torvovan.Tests
{
    /// <summary>
    /// Lines handed over between threads: the GUI's commands to the engine, or what a program
    /// writes.
    /// </summary>
    class Tuyau : TextWriter
    {
        /// <summary>
        /// Complete lines waiting to be read; Take and TryTake block until one arrives.
        /// </summary>
        readonly BlockingCollection<string> _lignes = new BlockingCollection<string>();
        /// <summary>
        /// Characters of the line still being written; it is also the lock for Write.
        /// </summary>
        readonly StringBuilder _courante = new StringBuilder();

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        /// <summary>
        /// Only Write(char) is overridden, so TextWriter's other Write overloads end up here one
        /// character at a time.
        /// </summary>
        public override void Write(char c)
        {
            // Writers on different threads may interleave, so each character is added under the
            // lock.
            lock (_courante)
            {
                if (c == '\n')
                {
                    // A line ends at '\n' and a '\r' before it is dropped, so "readyok\r\n" is
                    // queued as "readyok".
                    _lignes.Add(_courante.ToString().TrimEnd('\r'));
                    _courante.Clear();
                }
                else
                    _courante.Append(c);
            }
        }

        /// <summary>
        /// Queues a whole line directly, bypassing the character buffer.
        /// </summary>
        public void Ajoute(string ligne)
        {
            _lignes.Add(ligne);
        }

        public string Lit()
        {
            return _lignes.Take();
        }

        /// <summary>
        /// Waits for a line that starts with the text and returns it, or fails after 15 s.
        /// </summary>
        public string Attend(string debut)
        {
            string ligne;
            // Each TryTake waits up to 15000 ms; a line that does not start with the text is
            // dropped for good.
            while (_lignes.TryTake(out ligne, 15000))
                if (ligne.StartsWith(debut))
                    return ligne;
            throw new TimeoutException("No line starting with " + debut);
        }
    }

    /// <summary>
    /// Stands in for Console.In: each ReadLine blocks until the test queues a command.
    /// </summary>
    class Entree : TextReader
    {
        public readonly Tuyau Commandes = new Tuyau();

        public override string ReadLine()
        {
            return Commandes.Lit();
        }
    }

    public class CommonTests
    {
        [Fact]
        public void DiamondTalksToTheBoardOverTheSerialLine()
        {
            // Climbs from the test assembly's folder until a folder holds "stubs".
            string root = Path.GetDirectoryName(typeof(CommonTests).Assembly.Location);
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            // A fresh port name on each run, so two runs do not share a line.
            string port = Path.Combine(Path.GetTempPath(), "torvovan-com-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo info = new ProcessStartInfo("python3", "-u " + Path.Combine(root, "stubs/novag_board.py") + " --port " + port + " N3");
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            Tuyau board = new Tuyau();
            TextReader entree = Console.In;
            TextWriter sortie = Console.Out;
            using (Process process = Process.Start(info))
            {
                try
                {
                    // Every line the script prints is queued in board.
                    process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) board.Ajoute(e.Data); };
                    process.BeginOutputReadLine();
                    // The script prints "Board on" once it is listening on the port.
                    board.Attend("Board on");

                    // A reply that comes after its wait timed out does not answer the next wait.
                    using (SerialDriver serie = new SerialDriver())
                    {
                        ManualResetEvent tard = new ManualResetEvent(false);
                        serie.Connect(port, 9600);
                        serie.OnDataReceived += delegate(string ligne) { if (ligne.StartsWith("After")) tard.Set(); };
                        // The script gives no reply, so Send waits 100 ms for a line starting with
                        // "Level" and returns false.
                        Assert.False(serie.Send("S 4", "Level", 100));
                        // Makes the script send the late reply and then "After"; once "After" has
                        // arrived, the late "Level" line has been read as well.
                        process.StandardInput.Write("Level - N3\nAfter\n");
                        process.StandardInput.Flush();
                        Assert.True(tard.WaitOne(5000));
                        // The late reply must not satisfy this new wait, so this Send fails too.
                        Assert.False(serie.Send("S 4", "Level", 500));
                    }
                    // The reading thread of a closed port takes no line of the one opened next.
                    using (SerialDriver suivant = new SerialDriver())
                    {
                        suivant.Connect(port, 9600);
                        // A second driver on the same port gets its own "New Game" reply.
                        Assert.True(suivant.Send("N", "New Game", 2000));
                    }

                    Entree gui = new Entree();
                    Tuyau engine = new Tuyau();
                    // From here the driver reads its commands from gui and writes its replies into
                    // engine through Console.
                    Console.SetIn(gui);
                    Console.SetOut(engine);
                    Thread moteur = new Thread(new DiamondDriver().Run);
                    moteur.IsBackground = true;
                    moteur.Start();
                    gui.Commandes.Ajoute("setoption name Serial Port value " + port);
                    gui.Commandes.Ajoute("isready");
                    engine.Attend("readyok");
                    // On isready the driver opens the port and sends these four commands in this
                    // order; the script echoes each one after "<<< ".
                    foreach (string ligne in new[] { "N", "X on", "H", "S 4" })
                        board.Attend("<<< " + ligne);

                    gui.Commandes.Ajoute("ucinewgame");
                    gui.Commandes.Ajoute("position startpos moves e2e4");
                    gui.Commandes.Ajoute("go");
                    board.Attend("<<< L");
                    // The parameters dialog comes up during go, and the GUI's move reaches the
                    // board only after OK is clicked.
                    Form form = DriverTests.Dialog();
                    form.Invoke(new MethodInvoker(delegate { ((Button)DriverTests.Find(form, "btnOK")).PerformClick(); }));
                    board.Attend("<<< M e2e4");
                    // The computer thinks before it plays, so the driver is done with the GUI's move.
                    Thread.Sleep(500);
                    // Two lines that come at once are both read.
                    process.StandardInput.Write(DriverTests.Ligne(DriverTests.Ligne(".   d 05  +00.25", 17, "00:00:02"), 27, "e7e5") + "\nm e7-e5\n");
                    process.StandardInput.Flush();
                    // "d 05" gives depth 5, +00.25 gives cp 25, and 00:00:02 gives 2000 ms.
                    Assert.Equal("info depth 5 score cp 25 time 2000 pv e7e5", engine.Attend("info"));
                    Assert.Equal("bestmove e7e5", engine.Attend("bestmove"));
                    // The board's echoes of replayed moves are not its own moves.
                    gui.Commandes.Ajoute("position startpos moves e2e4 e7e5 g1f3 g8f6 f3g1 f6g8");
                    gui.Commandes.Ajoute("go");
                    // The replay ends with U OFF; after that, the script's a7-a6 is what the
                    // driver answers with.
                    board.Attend("<<< U OFF");
                    process.StandardInput.WriteLine("m a7-a6");
                    process.StandardInput.Flush();
                    Assert.Equal("bestmove a7a6", engine.Attend("bestmove"));
                    gui.Commandes.Ajoute("quit");
                    // quit must end Run within 5 s.
                    Assert.True(moteur.Join(5000));
                }
                finally
                {
                    Console.SetIn(entree);
                    Console.SetOut(sortie);
                    // Kill stops the script, so the port is not left open.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void InvalidPositionsAndMovesAreReportedAndSkipped()
        {
            Canal canal = new Canal();
            List<string> sortie = Script.Run(new Diamond(canal, false), canal, "isready",
                "position", "go", "position startpos moves e2e5", "go",
                "position startpos moves e2e4", "go", "board m e2-e5\r", "board m e7-e5\r");
            // The first output line is skipped. A "position" with nothing after it and the move
            // e2e5 are reported and skipped, and the valid position that follows still gives its
            // bestmove.
            Assert.Equal(new[] { "readyok", "Invalid position : position", "Invalid move : e2e5", "bestmove e7e5" }, sortie.Skip(1));
        }

        [Fact]
        public void LogFilesAreNumberedAndClearedFromTheGui()
        {
            Log.ApplicationName = "Torvovan.Tests";
            // Logs are kept in a folder named after ApplicationName, which is emptied first so
            // that numbering starts at 001.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + "Torvovan.Tests";
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            try
            {
                Log.LogToFile = true;
                Log.WriteLine("first");
                Log.LogToFile = false;
                // Turning file logging off and on again starts the next numbered file.
                Log.LogToFile = true;
                Log.WriteLine("second");
                // The engine and the serial line write at once.
                Thread serie = new Thread(delegate() { for (int i = 0; i < 100; i++) Log.WriteLine("serial"); });
                serie.Start();
                for (int i = 0; i < 100; i++)
                    Log.WriteLine("engine");
                serie.Join();
                string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(new[] { "Log001.txt", "Log002.txt" }, files);
                string[] lines = File.ReadAllLines(Path.Combine(folder, "Log002.txt"));
                // Each file starts with the application name, a version line and a compile line,
                // and the logged lines come after them.
                Assert.Equal("Torvovan.Tests", lines[0]);
                Assert.StartsWith("Version  : ", lines[1]);
                Assert.StartsWith("Compiled : ", lines[2]);
                Assert.Equal("second", lines[3]);
                Assert.Equal(200, lines.Count(l => l == "serial" || l == "engine"));

                Canal canal = new Canal();
                // "Clear Logs" removes the files, and the lines after it go to a new Log001.txt,
                // which holds the quit command.
                Script.Run(new Diamond(canal, false), canal, "setoption name Clear Logs", "quit");
                Assert.Equal(new[] { "Log001.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
                Assert.Contains("<<< quit", File.ReadAllText(Path.Combine(folder, "Log001.txt")));

                // The program's own log gives its build time on the 24-hour clock.
                string exe = typeof(DiamondDriver).Assembly.Location;
                // The program file's last-write time is set, and the Compiled line of the
                // program's own log is expected to show that same time.
                File.SetLastWriteTime(exe, new DateTime(2026, 12, 14, 20, 36, 26));
                string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                ProcessStartInfo info = new ProcessStartInfo("mono", exe);
                info.UseShellExecute = false;
                info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
                // XDG_DATA_HOME points the child's application data at a fresh folder, so its log
                // is found there.
                info.EnvironmentVariables["XDG_DATA_HOME"] = data;
                using (Process program = Process.Start(info))
                {
                    program.StandardInput.WriteLine("quit");
                    program.StandardInput.Close();
                    // Reading standard error to the end waits until the program closes it, so a
                    // full pipe cannot stall it.
                    program.StandardError.ReadToEnd();
                    Assert.True(program.WaitForExit(20000));
                }
                // Day, month and year, then the time on the 24-hour clock.
                Assert.Equal("Compiled : 14/12/2026 20:36:26", File.ReadAllLines(Path.Combine(data, "Torvovan.Uci.Diamond", "Log001.txt"))[2]);
            }
            finally
            {
                Log.LogToFile = false;
            }
        }

        [Fact]
        public void TheEngineQuitsWhenTheGuiClosesItsInput()
        {
            TextReader entree = Console.In;
            TextWriter sortie = Console.Out;
            try
            {
                // After "uci" the StringReader reports the end of input, and that alone must end
                // Run.
                Console.SetIn(new StringReader("uci\n"));
                Console.SetOut(new StringWriter());
                Thread moteur = new Thread(new DiamondDriver().Run);
                moteur.IsBackground = true;
                moteur.Start();
                Assert.True(moteur.Join(5000));
            }
            finally
            {
                Console.SetIn(entree);
                Console.SetOut(sortie);
            }
        }

        [Fact]
        public void FakeDriverShowsWhatIsSentAndRaisesTheTypedAnswer()
        {
            // Launch shows the window, and Invoke runs the control checks on the window's own
            // thread.
            FakeDriver window = FakeDriver.Launch();
            List<string> recues = new List<string>();
            window.OnDataReceived += delegate(string data) { recues.Add(data); };
            window.Send("N");
            Assert.True(window.Send("M e2e4", "m ", 1000));
            window.Invoke(new MethodInvoker(delegate
            {
                // lbxCommands lists each command sent, in order.
                Assert.Equal(new object[] { "N", "M e2e4" }, ((ListBox)window.Controls.Find("lbxCommands", true)[0]).Items.Cast<object>());
                window.Controls.Find("txtAnswer", true)[0].Text = "m e7-e5";
                ((Button)window.Controls.Find("btnSend", true)[0]).PerformClick();
            }));
            // Clicking btnSend raises OnDataReceived with the typed answer before Invoke returns.
            Assert.Equal(new[] { "m e7-e5" }, recues);
            FakeDriver.Stop();
            // Stop hides the window; the test polls for up to 5 s.
            for (int i = 0; i < 50 && window.Visible; i++)
                Thread.Sleep(100);
            Assert.False(window.Visible);
        }
    }
}
