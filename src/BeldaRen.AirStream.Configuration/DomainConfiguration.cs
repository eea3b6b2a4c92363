using System;
using System.Configuration;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets database connection string and connection type.
	/// </summary>
	public static class DomainConfiguration
	{
		private static readonly AirStreamConfiguration _config;

		private static readonly Lazy<string> _dbConnectionString;

		private static readonly Lazy<Type> _dbType;
		private static readonly Lazy<Type> _dbConventionsType;

		static DomainConfiguration ()
		{
			_config = AirStreamConfiguration.Default;

			// Loaded lazily, so a missing connection string fails when ConnectionString is first
			// read, not at type initialization.
			_dbConnectionString = new Lazy<string> (GetConnectionString);

			_dbType = new Lazy<Type> (
				() =>
				{
					var typeName = _config.GetString ("DatabaseTypeName");

					// Type.GetType returns null when the type cannot be resolved. The name must be
					// assembly-qualified unless the type lives in the core library or the calling
					// assembly. Callers get null both for an absent key and for an unresolvable
					// name.
					if (typeName != null)
						return Type.GetType (typeName);

					return null;
				}
			);

			_dbConventionsType = new Lazy<Type> (
				() =>
				{
					var typeName = _config.GetString ("ConventionsTypeName");

					if (typeName != null)
						return Type.GetType (typeName);

					return null;
				}
			);
		}

		private static string GetConnectionString ()
		{
			var entry = _config._configuration.ConnectionStrings.ConnectionStrings["BeldaRen.AirStream"];
			// The exception is cached by the Lazy and rethrown on every later read.
			if (entry == null)
				throw new ConfigurationErrorsException ("BeldaRen.AirStream connection string is missing.");
			return entry.ConnectionString;
		}

		/// <summary>
		///     Gets the database connection string.
		/// </summary>
		public static string ConnectionString { get { return _dbConnectionString.Value; } }

		/// <summary>
		///     Gets the type of the Database class named in the configuration.
		/// </summary>
		public static Type DatabaseType { get { return _dbType.Value; } }

		/// <summary>
		///     Gets the type of the DatabaseConventions class named in the configuration.
		/// </summary>
		public static Type DatabaseConventionsType { get { return _dbConventionsType.Value; } }
	}
}
