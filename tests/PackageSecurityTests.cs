/*
 * Runs package verification against throwaway 2048-bit RSA keys: manifests are written as JSON,
 * signed like a release and passed to Verify, which must return the parsed manifest or throw. A
 * wrong signature must raise CryptographicException, while a properly signed manifest breaking a
 * content rule must raise InvalidDataException. FileMatches is checked separately on a temporary
 * file, covering size, hash, checksum letter case and a missing file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Multifus.Launcher.Tests
{
    public sealed class PackageSecurityTests
    {
        /// <summary>
        /// Hex SHA-256 that the tests expect to match the four-byte file content "test", hence size
        /// 4 in the manifests.
        /// </summary>
        private const string Checksum = "9F86D081884C7D659A2FEAA0C55AD015A3BF4F1B2B0B822CD15D6C15B0F00A08";

        /// <summary>
        /// Signs the release tag, a newline and the Base64 payload text with SHA-256 and PKCS#1
        /// v1.5 padding, so the success test needs Verify to check this exact byte sequence.
        /// </summary>
        private static SignedDocument Sign(RSA key, string json)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            byte[] signature = key.SignData(Encoding.UTF8.GetBytes("multifus-release-v1\n" + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new SignedDocument { Payload = payload, Signature = Convert.ToBase64String(signature) };
        }

        /// <summary>
        /// Fixes build 7 and size 4 so callers vary only the product and checksum.
        /// </summary>
        private static string Manifest(string product, string sha256)
        {
            return "{\"product\":\"" + product + "\",\"build\":7,\"size\":4,\"sha256\":\"" + sha256 + "\"}";
        }

        [Fact]
        public void VerifyReturnsTheSignedManifestAndItSurvivesTheCurrentJsonRoundTrip()
        {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                // The Encode/Decode round trip must keep both fields intact, or the signature
                // check fails.
                SignedDocument document = PackageSecurity.Decode<SignedDocument>(PackageSecurity.Encode(Sign(key, Manifest("multifus-v2", Checksum))));
                // ToXmlString(false) exports only the public key parameters.
                ReleaseManifest manifest = PackageSecurity.Verify(document, key.ToXmlString(false));
                Assert.Equal("multifus-v2", manifest.Product);
                Assert.Equal(7, manifest.Build);
                Assert.Equal(4, manifest.Size);
                Assert.Equal(Checksum, manifest.Sha256);
            }
        }

        [Fact]
        public void VerifyRefusesForeignSignaturesAlteredPayloadsBrokenRulesAndOversizedDocuments()
        {
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
            {
                string publicKey = key.ToXmlString(false);
                Assert.Throws<CryptographicException>(() => PackageSecurity.Verify(Sign(other, Manifest("multifus-v2", Checksum)), publicKey));
                SignedDocument altered = Sign(key, Manifest("multifus-v2", Checksum));
                // Only the checksum's letter case changes, yet the old signature no longer matches
                // the new payload.
                altered.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Manifest("multifus-v2", Checksum.ToLowerInvariant())));
                Assert.Throws<CryptographicException>(() => PackageSecurity.Verify(altered, publicKey));
                Assert.Throws<InvalidDataException>(() => PackageSecurity.Verify(Sign(key, Manifest("autre-produit", Checksum)), publicKey));
                Assert.Throws<InvalidDataException>(() => PackageSecurity.Verify(Sign(key, Manifest("multifus-v2", "ABC")), publicKey));
                // Trailing spaces keep the JSON valid, so only the size limit can reject this
                // document.
                Assert.Throws<InvalidDataException>(() => PackageSecurity.Verify(Sign(key, Manifest("multifus-v2", Checksum) + new string(' ', 12000)), publicKey));
            }
        }

        [Fact]
        public void FileMatchesChecksSizeAndSha256()
        {
            string path = Path.GetTempFileName();
            try
            {
                ReleaseManifest manifest = new ReleaseManifest { Product = "multifus-v2", Build = 1, Size = 4, Sha256 = Checksum };
                File.WriteAllText(path, "test");
                Assert.True(PackageSecurity.FileMatches(path, manifest));
                manifest.Sha256 = Checksum.ToLowerInvariant();
                // Checksum comparison ignores letter case.
                Assert.True(PackageSecurity.FileMatches(path, manifest));
                File.WriteAllText(path, "tesT");
                // Same size but a different hash.
                Assert.False(PackageSecurity.FileMatches(path, manifest));
                File.WriteAllText(path, "tests");
                Assert.False(PackageSecurity.FileMatches(path, manifest));
                File.Delete(path);
                // A deleted file yields false rather than an exception.
                Assert.False(PackageSecurity.FileMatches(path, manifest));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
