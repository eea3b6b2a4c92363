using System;

using BeldaRen.AirStream.Framework.OSX;
using NLog;

using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Data;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Exception policies for all AirStream applications.
	/// </summary>
	public static class StandardExceptionPolicy
	{
		private static readonly Logger _log = LogManager.GetCurrentClassLogger ();

		/// <summary>
		///     Initializes exception policies globally for the current process.
		/// </summary>
		/// <param name="logFirstChanceExceptions">
		///     Currently has no effect.
		/// </param>
		public static void Initialize (bool logFirstChanceExceptions = false)
		{
			// Each call adds another handler, so calling Initialize twice logs each crash twice.
			AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			{
				// "as Exception" yields null for a thrown non-Exception object. The console line
				// still prints the object itself.
				_log.Fatal (e.ExceptionObject as Exception, "An unhandled exception occurred.");

				StandardConsole.ErrorWriteLine ("An unhandled exception occurred:\n" + e.ExceptionObject);

				// Flushed before the memory check, so the fatal entry is written even if the
				// process ends during that check.
				NLog.LogManager.Flush ();

				LibC.VMMapIfOutOfMemoryException (e.ExceptionObject);
			};
		}
	}
}
