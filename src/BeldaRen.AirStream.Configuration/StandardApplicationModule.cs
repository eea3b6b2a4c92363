using NLog;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Common initialization for all applications.
	/// </summary>
	public class StandardApplicationModule : IServiceModule
	{
		public string ApplicationIdentifier { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to use a pid file.
		/// </summary>
		public bool UsePidFile { get; set; }

		/// <summary>
		/// Logging is initialized first, so the unhandled-exception handler installed next logs to
		/// the configured targets.
		/// </summary>
		public void Load ()
		{
			// Initialize logging system.
			StandardLogging.Initialize (ApplicationIdentifier, null);

			// Initialize exception policy.
			StandardExceptionPolicy.Initialize ();
		}

		/// <summary>
		/// Convenience overload to provide an application identifier and then call into Load()
		/// </summary>
		/// <param name="applicationIdentifier"></param>
		public void Load(string applicationIdentifier)
		{
			// Set before calling Load, which passes it to StandardLogging.
			ApplicationIdentifier = applicationIdentifier;
			Load();
		}
	}
}
