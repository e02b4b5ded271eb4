/*
 * Builds a machine fingerprint from hardware identifiers read through WMI and derives a key pair
 * from it. The constructor hashes the processor ID, processor serial number and baseboard serial
 * number with SHA-256. It then uses the 32-byte hash as a libsodium private key to get the
 * matching public key, and exposes both byte arrays and their Base64 forms.
 */
using jalnodor.Core.License;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Sodium;

namespace jalnodor.License {
    public class FingerprintTools : IFingerprintTools {
        public byte[] Fingerprint { get; }

        public byte[] PublicFingerprint { get; }

        public string FingerprintAsString { get; }

        public string PublicFingerprintAsString { get; }

        public FingerprintTools() {
            this.Fingerprint = this.GenerateFingerprint();
            this.FingerprintAsString = Convert.ToBase64String(this.Fingerprint);
            this.PublicFingerprint = PublicKeyBox.GenerateKeyPair(this.Fingerprint).PublicKey;
            this.PublicFingerprintAsString = Convert.ToBase64String(this.PublicFingerprint);
        }

        private byte[] GenerateFingerprint() {
            var parts = new[] {
                                  new { field = "ProcessorId", from = "Win32_processor" },
                                  new { field = "SerialNumber", from = "Win32_processor" },
                                  new { field = "SerialNumber", from = "Win32_BaseBoard" }
                              }.SelectMany(o => {
                // A query that throws adds no values instead of failing construction, so the hash
                // then covers only the identifiers that could be read.
                try {
                    using var searcher = new ManagementObjectSearcher($"Select {o.field} From {o.from}");

                    return searcher.Get().Cast<ManagementObject>().ToList();
                } catch {
                    return Enumerable.Empty<ManagementObject>();
                }
            })
                              .SelectMany(mo => mo.Properties.Cast<PropertyData>())
                              .Select(pd => (pd.Value?.ToString() ?? string.Empty).Replace("|", @"\|"));

            var cleanParts = string.Join("|", parts);

            var fingerPrintBytes = Encoding.UTF8.GetBytes(cleanParts);

            return SHA256.Create().ComputeHash(fingerPrintBytes);
        }
    }
}
