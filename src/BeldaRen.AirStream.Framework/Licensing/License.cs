using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace BeldaRen.AirStream.Framework.Licensing
{
    [Flags]
    public enum LicenseEntitlements
    {
        None = 0,
        DeviceConnect = 1
    }

    public enum LicenseState
    {
        Okay,
        Missing,
        Expired,
        NotEntitled,
        InvalidSignature
    }

    public class License
    {
        public string Customer { get; set; }

        public DateTime Expiration { get; set; }

        public LicenseEntitlements Entitlements { get; set; }
    }

    /// <summary>
    /// An object with the signature its issuer made of its JSON form.
    /// </summary>
    public class SignedObject<T>
        where T : License
    {
        /// <summary>
        /// The name of the embedded resource that holds the issuer's public RSA key, as XML.
        /// </summary>
        public const string PublicKeyResource = "BeldaRen.AirStream.Framework.Licensing.PublicKey.xml";

        public T Object { get; set; }

        /// <summary>
        /// Gets or sets the base64 RSA SHA-256 signature of <see cref="Object" /> serialized as JSON.
        /// </summary>
        public string Signature { get; set; }

        public LicenseState VerifyLicense(LicenseEntitlements entitlements)
        {
            // The first failing check decides. The signature is checked last, so Expired or
            // NotEntitled come from fields not yet verified.
            if (this.Object == null || string.IsNullOrEmpty(this.Signature))
            {
                return LicenseState.Missing;
            }

            // DateTime comparison ignores Kind, so Expiration is taken to be in UTC.
            if (this.Object.Expiration < DateTime.UtcNow)
            {
                return LicenseState.Expired;
            }

            // Every requested entitlement must be present; asking for None always passes.
            if ((this.Object.Entitlements & entitlements) != entitlements)
            {
                return LicenseState.NotEntitled;
            }

            return this.IsSignatureValid() ? LicenseState.Okay : LicenseState.InvalidSignature;
        }

        private bool IsSignatureValid()
        {
            // Only the issuer's public key can verify a signature; a build without it verifies none.
            using (var key = typeof(SignedObject<T>).Assembly.GetManifestResourceStream(PublicKeyResource))
            {
                if (key == null)
                {
                    return false;
                }

                try
                {
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(new StreamReader(key).ReadToEnd());
                        // The signature covers this JSON form, so adding, renaming or reordering a
                        // License property changes the bytes and fails verification.
                        var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this.Object));
                        return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(this.Signature));
                    }
                }
                catch (FormatException)
                {
                    // A Signature that is not valid base64 counts as invalid.
                    return false;
                }
            }
        }
    }
}
