using System;

using BeldaRen.AirStream.Framework.Serialization;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration objects for InfluxDB.
	/// </summary>
	public static class InfluxDbConfiguration
	{
		private static readonly AirStreamConfiguration _config;
		
		private static readonly Lazy<string> _dbname;

		private static readonly Lazy<ConnectionInformation> _server;

		private static readonly Lazy<ConnectionInformation> _reader;

		private static readonly Lazy<ConnectionInformation> _writer;

		private static readonly Lazy<ConnectionInformation> _admin;

		static InfluxDbConfiguration()
		{
			// Each value is read and parsed once, on first access. A parse failure is cached by
			// its Lazy and rethrown on later reads.
			_config = AirStreamConfiguration.Default;

			_dbname =
				new Lazy<string> (() => _config.GetString ("Influx.Database", "deviceconnect_app"));

			// The default "localhost:8086" is used when Influx.Server is absent. It gives host and
			// port in a single string.
			_server =
				new Lazy<ConnectionInformation> (
					() =>
						ConnectionInformation.ParseServerInformation (
							_config.GetString ("Influx.Server", "localhost:8086"),
							0
						)
				);

			// The read, write and admin users are separate keys. Each has its own default, used
			// when that key is absent.
			_reader =
				new Lazy<ConnectionInformation> (
					() => ConnectionInformation.ParseUserInformation (_config.GetString ("Influx.User.Read", "readuser:<password>"))
				);

			_writer =
				new Lazy<ConnectionInformation> (
					() => ConnectionInformation.ParseUserInformation (_config.GetString ("Influx.User.Write", "writeuser:<password>"))
				);

			_admin =
				new Lazy<ConnectionInformation> (
					() =>
						ConnectionInformation.ParseUserInformation (_config.GetString ("Influx.User.Admin", "adminuser:<password>"))
				);
		}

		/// <summary>
		///     Gets the InfluxDB Database name.
		/// </summary>
		public static string DatabaseName { get { return _dbname.Value; } }

		/// <summary>
		///     Gets the InfluxDB Server endpoint where the database is listening.
		/// </summary>
		public static ConnectionInformation Server { get { return _server.Value; } }

		/// <summary>
		///     Gets the InfluxDB User with read access.
		/// </summary>
		public static ConnectionInformation ReadUser { get { return _reader.Value; } }

		/// <summary>
		///     Gets the InfluxDB User with write access.
		/// </summary>
		public static ConnectionInformation WriteUser { get { return _writer.Value; } }

		/// <summary>
		///     Gets the InfluxDB User with administrative privileges to modify metric databases.
		/// </summary>
		public static ConnectionInformation AdminUser { get { return _admin.Value; } }
	}
}
