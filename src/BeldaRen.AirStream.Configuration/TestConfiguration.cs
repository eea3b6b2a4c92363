namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration settings for tests.
	/// </summary>
	public static class TestConfiguration
	{
		/// <summary>
		/// These properties are not cached, so every access reads the configuration again.
		/// </summary>
		private static readonly AirStreamConfiguration _config = AirStreamConfiguration.Default;

		/// <summary>
		///     Gets the test username.
		/// </summary>
		public static string User { get { return _config.GetString ("Test.User", "admin"); } }

		/// <summary>
		///     Gets the test password.
		/// </summary>
		public static string Password { get { return _config.GetString ("Test.Password", "<password>"); } }

		public static string ApiToken { get { return _config.GetString ("Test.ApiToken", "00000000-0000-0000-0000-000000000000"); } }

		/// <summary>
		///     Gets the web address to use for testing. The default configuration expectation is that both the hub and web site are on the same host.
		/// </summary>
		public static string WebAddress { get { return _config.GetString ("Test.WebAddress", "http://" + AirStreamHubConfiguration.Address); } }
	}
}
