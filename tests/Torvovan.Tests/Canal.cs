using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Torvovan.Uci.Common;
using Xunit;

// Console, Log and the drivers' windows are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvovan.Tests
{
    /// <summary>
    /// Stands in for the serial channel: records what the driver sends and answers as the board
    /// would through Reponses, on another thread as the serial port does.
    /// </summary>
    class Canal : ICommunicationChannel
    {
        public readonly List<string> Envoyes = new List<string>();
        public Func<string, string> Reponses = delegate(string m) { return null; };
        public event DataReceivedCallback OnDataReceived;

        public void Send(string message)
        {
            lock (Envoyes)
                Envoyes.Add(message);
            string reponse = Reponses(message);
            if (reponse != null)
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { Recoit(reponse); });
        }

        public bool Send(string message, string answer, int timeoutMillisec)
        {
            Send(message);
            return true;
        }

        public void Recoit(string ligne)
        {
            OnDataReceived(ligne);
        }

        /// <summary>
        /// Sets the driver's connection to this channel, as EnsureConnection does after a
        /// handshake, and optionally leaves the parameters dialog for later games.
        /// </summary>
        public void Branche(UciEngine driver, DataReceivedCallback dataReceived, bool dialog)
        {
            Type type = driver.GetType().BaseType;
            type.GetField("_driver", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, this);
            type.GetField("_connected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, true);
            type.GetField("_newGame", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(driver, dialog);
            OnDataReceived += dataReceived;
        }
    }

    /// <summary>
    /// Plays the GUI's side: each line is a UCI command, except "board LINE", which the board sends
    /// before the next command is read.
    /// </summary>
    class Script : TextReader
    {
        readonly Queue<string> _lignes;
        readonly Canal _canal;

        public Script(Canal canal, params string[] lignes)
        {
            _canal = canal;
            _lignes = new Queue<string>(lignes);
        }

        public override string ReadLine()
        {
            while (_lignes.Count > 0 && _lignes.Peek().StartsWith("board "))
                _canal.Recoit(_lignes.Dequeue().Substring(6));
            return _lignes.Count > 0 ? _lignes.Dequeue() : "quit";
        }

        /// <summary>
        /// Runs the engine on the script and returns what it wrote on standard output.
        /// </summary>
        public static List<string> Run(UciEngine engine, Canal canal, params string[] lignes)
        {
            TextReader entree = Console.In;
            TextWriter sortie = Console.Out;
            StringWriter ecrit = new StringWriter();
            try
            {
                Console.SetIn(new Script(canal, lignes));
                Console.SetOut(ecrit);
                engine.Run();
            }
            finally
            {
                Console.SetIn(entree);
                Console.SetOut(sortie);
            }
            return new List<string>(ecrit.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
