/*
 * Sets up file logging under the application name, then runs the driver until Run returns; an
 * exception that escapes Run is logged with its stack trace.
 */
using System;
using Torvovan.Uci.Common;

namespace Torvovan.Uci.StarDiamond
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                Log.ApplicationName = "Torvovan.Uci.StarDiamond";
                Log.LogToFile = true;

                StarDiamondDriver driver = new StarDiamondDriver();
                driver.Run();
            }
            catch (Exception e)
            {
                Log.WriteLine("*** Exception : " + e.Message);
                Log.WriteLine(e.StackTrace);
            }
        }

        /// <summary>
        /// Shows a message and logs the exception, ignoring any failure while doing so, then ends
        /// the process with exit code -1.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                System.Windows.Forms.MessageBox.Show("Unexpected error in Star Diamond driver");
                Log.WriteLine("Unhandled Exception  : " + e.ExceptionObject.ToString());
            }
            catch { };
            System.Environment.Exit(-1);
        }
    }
}
