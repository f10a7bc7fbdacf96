/*
 * Runs the Diamond UCI driver named "Sapphire II" with file logging, and logs any exception
 * escaping its run loop. Exceptions not caught elsewhere reach a handler that shows a message box,
 * logs details and ends the process.
 */
using System;
using System.Collections.Generic;
using Torvovan.Uci.Common;
using Torvovan.Uci.Diamond;

using System.Windows.Forms;

namespace Torvovan.Uci.SapphireII
{
	class Program
	{
		static void Main(string[] args)
		{
			try
			{
				// Registered first so exceptions outside this try block, such as on other threads,
				// still get reported.
				AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
				Log.ApplicationName = "Torvovan.Uci.SapphireII";
				Log.LogToFile = true;
				DiamondDriver driver = new DiamondDriver();
				driver.NovagName = "Sapphire II";
				driver.Run();
			}
			catch (Exception ex)
			{
				Log.WriteLine("*** Exception : " + ex.Message);
				Log.WriteLine(ex.StackTrace);
			}
		}
		static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			try
			{
				MessageBox.Show("Unexpected error in Sapphire II driver");
				Log.WriteLine("Unhandled Exception  : " + e.ExceptionObject.ToString());
				// ExceptionObject need not be an Exception, so message and stack are logged only
				// when the cast succeeds.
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
			// Reached even if showing or logging failed, because the empty catch swallows those
			// errors.
			Environment.Exit(-1);
		}

	}
}
