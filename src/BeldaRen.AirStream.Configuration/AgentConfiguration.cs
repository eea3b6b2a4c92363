using System;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration settings for agents.
	/// </summary>
	public static class AgentConfiguration
	{
		private static readonly AirStreamConfiguration _config;

		private static readonly Lazy<bool> _useAndroidInstrumentationPackage;

		private static readonly Lazy<bool> _skipAndroidInstrumenting;

		/// <summary>
		/// The two flags are read from the configuration on first access. The signing values are
		/// read once, here, and a setter can replace them for the rest of the process.
		/// </summary>
		static AgentConfiguration()
		{
			_config = AirStreamConfiguration.Default;

			_useAndroidInstrumentationPackage =
				new Lazy<bool> (() => _config.GetBool ("UseAndroidInstrumentationPackage"));

			_skipAndroidInstrumenting =
				new Lazy<bool> (() => _config.GetBool ("SkipAndroidInstrumenting"));

            // An absent key falls back to the default given here.
            AndroidSigningAlias = _config.GetString("AndroidSigningAlias", "test");
            AndroidSigningPass = _config.GetString("AndroidSigningPass", "<signing-password>");
        }

        /// <summary>
        /// Gets a value indicating whether to use the instrumentation package with android instead of instrumenting the APK directly.
        /// </summary>
        public static bool UseAndroidInstrumentationPackage { get { return _useAndroidInstrumentationPackage.Value; } }

        /// <summary>
        /// Gets a value indicating whether to skip APK instrumenting, for developer use only.
        /// </summary>
        public static bool SkipAndroidInstrumenting { get { return _skipAndroidInstrumenting.Value; } }

        /// <summary>
        /// Gets and sets the Android signing alias for instrumenting
        /// </summary>
        public static string AndroidSigningAlias { get; set; }

        /// <summary>
        /// Gets and sets the Android signing pass for instrumenting
        /// </summary>
        public static string AndroidSigningPass { get; set; }
    }
}
