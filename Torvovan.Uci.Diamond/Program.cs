/*
 * Entry point: sets up file logging under the application name, hooks process-wide unhandled
 * exceptions, then runs the driver until Run returns. Exceptions thrown out of Run are logged by
 * Main's catch. Unhandled exceptions elsewhere go to the handler, which reports them and ends the
 * process.
 */
namespace Torvovan.Uci.Diamond
{
    using System;
    using System.Windows.Forms;
    using Common;

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Hooked before anything else, so exceptions raised while the driver is built or
                // run on other threads reach the handler.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                Log.ApplicationName = "Torvovan.Uci.Diamond";
                Log.LogToFile = true;

                DiamondDriver driver = new DiamondDriver();
                driver.Run();
            }
            catch (Exception ex)
            {
                Log.WriteLine("*** Exception : " + ex.Message);
                Log.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Shows a box and logs the exception object. Failures while reporting are swallowed, so
        /// Environment.Exit(-1) still ends the process.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                MessageBox.Show("Unexpected error in Diamond driver");
                Log.WriteLine("Unhandled Exception  : " + e.ExceptionObject.ToString());
                Exception ex = e.ExceptionObject as Exception;
                if (ex != null)
                {
                    Log.WriteLine("Ex = " + ex.Message);
                    Log.WriteLine("Stack = " + ex.StackTrace);
                }
            }
            catch
            {
            }
            Environment.Exit(-1);
        }
    }
}
