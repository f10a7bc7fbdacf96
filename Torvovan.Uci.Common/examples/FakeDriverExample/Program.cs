using System;

namespace Torvovan.Uci.Common.Examples
{
    /// <summary>
    /// Opens the FakeDriver window as the channel to a board. Each console line is sent to it;
    /// "LINE|ANSWER" sends LINE and awaits a reply starting with ANSWER. Each answer typed in the
    /// window and sent is printed; "quit" closes the window.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ICommunicationChannel channel = FakeDriver.Launch();
            channel.OnDataReceived += delegate(string data)
            {
                Console.WriteLine("Received : " + data);
            };

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                int bar = line.IndexOf('|');
                if (bar < 0)
                {
                    channel.Send(line);
                }
                else
                {
                    bool answered = channel.Send(line.Substring(0, bar), line.Substring(bar + 1), 5000);
                    Console.WriteLine(answered ? "Answer received" : "No answer");
                }
            }
            FakeDriver.Stop();
        }
    }
}
