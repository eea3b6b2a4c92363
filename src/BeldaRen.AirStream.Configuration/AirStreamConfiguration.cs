using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using BeldaRen.AirStream.Framework;
using BeldaRen.AirStream.Framework.Diagnostics;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Framework.Reflection;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Gets configuration settings for all AirStream applications.
	/// </summary>
	public class AirStreamConfiguration
	{
		internal readonly System.Configuration.Configuration _configuration;
		private readonly object _lock = new object();
		private static readonly Lazy<AirStreamConfiguration> _default;
		private byte[] _secretKey;

		static AirStreamConfiguration ()
		{
			_default = new Lazy<AirStreamConfiguration> (
				() => new AirStreamConfiguration (StandardConfiguration.GetConfiguration ())
			);

			// Reading Default here builds the process configuration as soon as the type is first
			// used. TraceAll starts as the file's IsTraceEnabled value, and is false when that
			// value is absent or does not parse.
			TraceAll = Default.GetBool ("IsTraceEnabled");
		}

		public AirStreamConfiguration (System.Configuration.Configuration configuration)
		{
			_configuration = configuration;
		}

		/// <summary>
		///     Gets a value indicating whether trace-level logging is enabled for all of the AirStream applications.
		/// </summary>
		[Configurable (ConfigurableSettings.Transient)]
		public static bool TraceAll { get; set; }

		/// <summary>
		/// Referenced assemblies are loaded first so that SetConfiguration can find their types.
		/// Every app setting whose key starts with "set " is then applied.
		/// </summary>
		public static string[] LoadConfigurationSettings ()
		{
			AssemblyLoader.LoadAllReferenced ();
			return SetConfiguration (GetConfigurationsFromConfig ().ToArray ());
		}

		/// <summary>
		/// Only keys that begin with "set ", in any case, are taken, with that prefix stripped:
		/// "SET Foo.Bar" gives "Foo.Bar".
		/// </summary>
		private static IEnumerable<KeyValuePair<string, string>> GetConfigurationsFromConfig ()
		{
			foreach (KeyValueConfigurationElement setting in Default._configuration.AppSettings.Settings)
			{
				if (setting.Key != null && setting.Key.StartsWith ("set ", StringComparison.CurrentCultureIgnoreCase))
				{
					yield return new KeyValuePair<string, string> (setting.Key.Substring ("set ".Length), setting.Value);
				}
			}
		}

		/// <summary>
		/// A value that does not parse is reported on standard error and leaves tryparse at 0. The
		/// property is assigned only when one is given.
		/// </summary>
		private static bool GetInt (KeyValuePair<string, string> setting, System.Reflection.PropertyInfo property, out int tryparse)
		{
			if (!int.TryParse (setting.Value, out tryparse))
			{
				Console.Error.WriteLine ("Property has invalid value {0}={1}", setting.Key, setting.Value);
				return false;
			}

			if (property != null)
				property.SetValue (null, tryparse);

			return true;
		}

		private static bool GetLong (KeyValuePair<string, string> setting, System.Reflection.PropertyInfo property, out long tryparse)
		{
			if (!long.TryParse (setting.Value, out tryparse))
			{
				Console.Error.WriteLine ("Property has invalid value {0}={1}", setting.Key, setting.Value);
				return false;
			}

			if (property != null)
				property.SetValue (null, tryparse);

			return true;
		}

		/// <summary>
		///     Set an array of KeyValuePairs to the Configuration of the AirSteam Framework classes.  The settings parameter is a key value pair
		///     of Setting ClassName.PropertyName and the Value to assign the Prpoerty in Key.
		///     Example Key is of the format "LogEventPipeline.IsTraceEnabled" and Value is "false"
		/// </summary>
		public static string[] SetConfiguration (KeyValuePair<string, string>[] settings)
		{
			// Null or empty input returns at once, without scanning any assembly.
			if (settings == null || settings.Length == 0)
				return new string[0];

			// An assembly whose types cannot be loaded adds nothing, so one bad assembly does not
			// fail the whole call.
			var allTypes = AssemblyLoader.GetAllLoaded ().Where (t => t.FullName.StartsWith ("BeldaRen")).SelectMany (t =>
			{
				try
				{
					return t.GetTypes ();
				}
				catch
				{
					return Type.EmptyTypes;
				}
			}).ToArray ();

			// Types are keyed by their lower-cased simple name, so same-named types in different
			// namespaces share an entry. The first of them that has the property wins.
			var typeMap = new Dictionary<string, List<Type>> ();
			foreach (Type assemblyType in allTypes)
			{
				List<Type> value;
				var key = assemblyType.Name.ToLowerInvariant ();
				if (!typeMap.TryGetValue (key, out value))
				{
					value = new List<Type> ();
					typeMap[key] = value;
				}

				value.Add (assemblyType);
			}

			List<string> logForConfiguration = new List<string> ();

			foreach (var setting in settings)
			{
				// The key is split into at most three parts, so both "A" and "A.B.C" are rejected;
				// only "Type.Property" passes.
				var dotSplit = setting.Key.Split (new[] {'.'}, 3);
				if (dotSplit.Length != 2)
				{
					StandardConsole.ErrorWriteLine ("Invalid setting format {0}", setting.Key);
					continue;
				}

				var typeName = dotSplit[0];
				var propertyName = dotSplit[1];

				List<Type> types;
				if (!typeMap.TryGetValue (typeName.ToLowerInvariant (), out types))
				{
					StandardConsole.ErrorWriteLine ("Unable to find type for configuration {0}", setting.Key);
					continue;
				}

				System.Reflection.PropertyInfo property = null;
				foreach (var type in types)
				{
					property =
						type.GetProperties (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
							.FirstOrDefault (t => string.Equals (t.Name, propertyName, StringComparison.InvariantCultureIgnoreCase));
					if (property != null)
						break;
				}

				if (property == null)
				{
					StandardConsole.ErrorWriteLine ("Unable to find property for configuration {0} on {1}.", setting.Key, string.Join (", ", types));
					continue;
				}

				// Only public static properties whose ConfigurableAttribute permits change can be
				// set.
				var notifyConfig = property.GetCustomAttribute<ConfigurableAttribute> ();
				if (notifyConfig == null || !notifyConfig.IsChangePermitted ())
				{
					StandardConsole.ErrorWriteLine ("Property is not available for configuration {0}.", setting.Key);
					continue;
				}

				if (property.PropertyType == typeof (bool))
				{
					bool value;
					if (!bool.TryParse (setting.Value, out value))
					{
						StandardConsole.ErrorWriteLine ("Property has invalid value {0}={1}", setting.Key, setting.Value);
						continue;
					}

					// A value equal to the current one skips the assignment, the log line and the
					// returned list.
					if (value == (bool)property.GetValue (null))
						continue;

					property.SetValue (null, value);
				}
				else if (property.PropertyType == typeof (string))
				{
					if (setting.Value == (string)property.GetValue (null))
						continue;

					property.SetValue (null, setting.Value);
				}
				else if (property.PropertyType == typeof (int) || property.PropertyType == typeof (int?))
				{
					int value;
					// Equals compares boxed values, so a nullable property that currently holds
					// null always counts as changed.
					if (!GetInt (setting, null, out value) || Equals (value, property.GetValue (null)))
						continue;
					property.SetValue (null, value);
				}
				else if (property.PropertyType == typeof (long) || property.PropertyType == typeof (long?))
				{
					long value;
					if (!GetLong (setting, null, out value) || Equals (value, property.GetValue (null)))
						continue;
					property.SetValue (null, value);
				}
				else if (property.PropertyType == typeof (TimeSpan) || property.PropertyType == typeof (TimeSpan?))
				{
					// TimeSpan settings are given in whole milliseconds: "1500" gives 1.5 seconds.
					int value;
					if (!GetInt (setting, null, out value))
						continue;
					var ts = TimeSpan.FromMilliseconds (value);
					if (Equals (ts, property.GetValue (null)))
						continue;
					property.SetValue (null, ts);
				}

				// Only settings marked Transient are returned to the caller.
				if (notifyConfig.Is (ConfigurableSettings.Transient))
					logForConfiguration.Add (setting.Key);

				StandardConsole.WriteLine ("Configuration set {0}={1}", setting.Key, setting.Value);
			}

			return logForConfiguration.ToArray ();
		}

		/// <summary>
		///     Gets an AirStreamConfiguration object for the current executing process. Accessing this value is thread safe, the
		///     configuration will
		///     be correct for the called process.
		/// </summary>
		public static AirStreamConfiguration Default { get { return _default.Value; } }

		/// <summary>
		///     Gets a String object for the specified option. If the option is not present in the configuration file, a default
		///     value is returned.
		/// </summary>
		/// <param name="optionName">The option name requested.</param>
		/// <param name="defaultValue">The default value to return if the configuration option is not present.</param>
		/// <returns>The configuration value requested.</returns>
		public string GetString (string optionName, string defaultValue = null)
		{
			// The default applies only when the key is absent; a key that is present returns its
			// stored value.
			var s = _configuration.AppSettings.Settings[optionName];
			return s == null ? defaultValue : s.Value;
		}

		/// <summary>
		/// Unlike GetString, an absent key throws ConfigurationErrorsException instead of falling
		/// back to a default.
		/// </summary>
		public string GetRequiredString (string optionName)
		{
			var v = _configuration.AppSettings.Settings[optionName];
			if (v == null)
				throw new ConfigurationErrorsException ("Required configuration key is absent: " + optionName);

			return v.Value;
		}

		/// <summary>
		///     Gets a boolean object for the specified option. If the option is not present in the configuration file, a default
		///     value is returned.
		/// </summary>
		/// <param name="optionName">The option name requested.</param>
		/// <param name="defaultValue">The default value to return if the configuration option is not present.</param>
		/// <returns>The configuration value requested.</returns>
		public bool GetBool (string optionName, bool defaultValue = false)
		{
			bool value;
			// A value that does not parse also gives the default: "yes" returns defaultValue.
			// bool.TryParse accepts "true" and "false" in any case.
			return !bool.TryParse (GetString (optionName, defaultValue.ToString ()), out value) ? defaultValue : value;
		}

		/// <summary>
		///     Gets an integer object for the specified option. If the option is not present in the configuration file, a default
		///     value is returned.
		/// </summary>
		/// <param name="optionName">The option name requested.</param>
		/// <param name="defaultValue">The default value to return if the configuration option is not present.</param>
		/// <returns>The configuration value requested.</returns>
		public int GetInt (string optionName, int defaultValue = 0)
		{
			int value;
			return !int.TryParse (GetString (optionName, defaultValue.ToString ()), out value) ? defaultValue : value;
		}

		/// <summary>
		///     Gets the byte array of the authentication secret key, creating the key file when it does not exist.
		/// </summary>
		public byte[] AuthenticationSecretKey
		{
			get
			{
				// The lock makes concurrent first callers create and read the file only once per
				// instance. The key is cached after that.
				lock (_lock)
				{
					if (_secretKey == null)
					{
						if (!File.Exists (AirStreamPath.AuthenticationSecretKey))
						{
							// The first access writes a new random GUID. Later reads, including
							// those of other instances, reuse the same file.
							File.WriteAllText (AirStreamPath.AuthenticationSecretKey, Guid.NewGuid ().ToString ());
						}

						var key = File.ReadAllText (AirStreamPath.AuthenticationSecretKey);
						// Guid.Parse throws if the file does not hold a GUID. ToByteArray always
						// gives 16 bytes.
						_secretKey = Guid.Parse (key).ToByteArray ();
					}

					return _secretKey;
				}
			}
		}
	}
}
