using System;
using System.IO;
using BeldaRen.AirStream.Framework.IO;
using BeldaRen.AirStream.Framework.Licensing;
using NLog;
using Newtonsoft.Json;

namespace BeldaRen.AirStream.Configuration
{
	/// <summary>
	///     Obtains the standard license for the executing process.
	/// </summary>
	public static class StandardLicense
	{
		private static readonly Logger _logger = LogManager.GetCurrentClassLogger ();

		/// <summary>
		///     Gets the standard license for the currently executing process.
		/// </summary>
		public static SignedObject<License> Default { get { return _default.Value; } }

		/// <summary>
		///     Gets the default license..
		/// </summary>
		public static SignedObject<License> GetLicense ()
		{
			var licensePath = AirStreamPath.License;

			// A missing file is not an error here. A fatal entry is logged and an empty
			// SignedObject is returned, so the process keeps running.
			if (File.Exists (licensePath))
				return GetLicense (licensePath);

			_logger.Fatal ("No license was found. Please contact BeldaRen to obtain a valid license.");

			return new SignedObject<License> ();
		}

		/// <summary>
		///     Gets the license at the specified path.
		/// </summary>
		/// <param name="licensePath">The path to the license file.</param>
		public static SignedObject<License> GetLicense (string licensePath)
		{
			var license = JsonConvert.DeserializeObject<SignedObject<License>> (File.ReadAllText (licensePath));
			var verify = license.VerifyLicense (LicenseEntitlements.DeviceConnect);
			// A failed verification is only logged. The license is returned either way, so callers
			// must check its state themselves.
			if (verify != LicenseState.Okay)
				_logger.Fatal<LicenseState> ("Unable to verify license: {0}", verify);

			return license;
		}

		/// <summary>
		/// Loaded once, on first access to Default. Later changes to the license file are not seen.
		/// </summary>
		private static readonly Lazy<SignedObject<License>> _default = new Lazy<SignedObject<License>> (GetLicense);
	}
}
