/*
 * Writes diagnostic text to the debugger output through OutputDebugString and, once LogToFile is
 * set to true, also appends it to a numbered file. That file sits in a folder named after
 * ApplicationName under the local application data folder. ApplicationName needs its value before
 * LogToFile is turned on, because the folder path and the file header are built from it at that
 * moment. Every member is static, so the whole process shares one current log file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torvovan.Uci.Common
{
    public class Log
    {
        [DllImport("kernel32.dll")]
        static extern void OutputDebugString(string s);

        private static string _applicationName;
        /// <summary>
        /// Path of the current log file, or null while file logging is off; Write tests it on every
        /// call.
        /// </summary>
        private static string _logFile;
        private static readonly object _verrou = new object();

        public static string ApplicationName
        {
            set
            {
                _applicationName = value;
            }
        }

        /// <summary>
        /// Setting false only drops the path and leaves the file on disk; setting true while a file
        /// is already chosen keeps that file.
        /// </summary>
        public static bool LogToFile
        {
            set
            {
                if (value == false)
                {
                    _logFile = null;
                    return;
                }
                if (_logFile == null)
                {
                    int n = 0;
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + _applicationName;
                    if (!Directory.Exists(folder))
                        Directory.CreateDirectory(folder);
                    string file = folder + "\\" + "Log";
                    // Picks the first free number: with Log001.txt and Log002.txt present, the
                    // loop stops at Log003.txt.
                    do
                    {
                        _logFile = string.Format("{0}{1:D3}.txt", file, ++n);
                    }
                    while (File.Exists(_logFile));
                    using (StreamWriter s = File.CreateText(_logFile))
                    {
                        s.WriteLine(_applicationName);
                        Assembly assembly = Assembly.GetEntryAssembly();
                        s.WriteLine("Version  : " + assembly.GetName().Version.ToString());
                        s.WriteLine("Compiled : " + File.GetLastWriteTime(assembly.Location).ToString("dd/MM/yyyy HH:mm:ss"));
                    }
                }
            }
        }

        public static void ClearAll()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\" + _applicationName;
            // The folder exists only once logging to a file has been turned on.
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "Log*.txt"))
                    File.Delete(file);
            // Clearing also deleted the current file, so a fresh one is started when logging was
            // on; with every file gone, it is numbered 001 again.
            if (_logFile != null)
            {
                _logFile = null;
                LogToFile = true;
            }
        }

        public static void Write(string s)
        {
            OutputDebugString(s);
            // The engine and serial threads both write: one writer at a time opens the file.
            lock (_verrou)
            {
                if (_logFile != null)
                {
                    using (StreamWriter w = File.AppendText(_logFile))
                    {
                        w.Write(s);
                    }
                }
            }
        }

        public static void WriteLine(string s)
        {
            Write(s + "\r\n");
        }

    }
}
