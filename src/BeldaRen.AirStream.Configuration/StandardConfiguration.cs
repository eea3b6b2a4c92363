/*
 * Opens one configuration file, at the path AirStreamPath.Configuration gives, once per process in
 * the static constructor, and hands that shared instance out through GetConfiguration.
 */
using System;
using System.Configuration;
using BeldaRen.AirStream.Framework.IO;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Common configuration loading for all AirStream applications.
	/// </summary>
	public static class StandardConfiguration
	{
		static readonly System.Configuration.Configuration _configuration;

		static StandardConfiguration ()
		{
			var mapConfiguration = new ExeConfigurationFileMap();

			// A throw here fails type initialization, so every later use of this class raises
			// TypeInitializationException.
			if (String.IsNullOrWhiteSpace(AirStreamPath.DataPath)) {
				throw new Exception("DEVICECONNECT_DATA_PATH environment variable must be set.");
			}

			if (String.IsNullOrWhiteSpace(AirStreamPath.BinaryPath)) {
				throw new Exception("DEVICECONNECT_BIN_PATH environment variable must be set.");
			}

			mapConfiguration.ExeConfigFilename = AirStreamPath.Configuration;

			// ConfigurationUserLevel.None reads only the mapped file, with no per-user overrides.
			_configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration (
				mapConfiguration,
				ConfigurationUserLevel.None
			);
		}

		public static System.Configuration.Configuration GetConfiguration ()
		{
			return _configuration;
		}
	}
}
