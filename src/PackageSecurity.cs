/*
 * Checks a signed update announcement and then the downloaded file it describes. Verify accepts a
 * payload only after its RSA SHA-256 signature checks out against the XML public key. It then
 * decodes the payload from Base64 into a JSON ReleaseManifest and validates its fields.
 * FileMatches compares a file on disk with that manifest's size and hash. Decode and Encode wrap
 * the JSON data contract serializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Multifus.Launcher
{
    [DataContract]
    public sealed class SignedDocument
    {
        [DataMember(Name = "payload", IsRequired = true)] public string Payload;
        [DataMember(Name = "signature", IsRequired = true)] public string Signature;
    }

    [DataContract]
    public sealed class ReleaseManifest
    {
        [DataMember(Name = "product", IsRequired = true)] public string Product;
        [DataMember(Name = "build", IsRequired = true)] public long Build;
        [DataMember(Name = "size", IsRequired = true)] public long Size;
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256;
    }

    public static class PackageSecurity
    {
        public static ReleaseManifest Verify(SignedDocument document, string publicKey)
        {
            // Length limits reject oversized input before any Base64 decoding or RSA work.
            if (document == null || document.Payload == null || document.Signature == null || document.Payload.Length > 16000 || document.Signature.Length > 2000) throw new InvalidDataException("Document de mise à jour invalide.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                // The signature covers the fixed prefix plus the payload text exactly as received,
                // so the payload is decoded only after this check passes. A signature that isn't
                // valid Base64 throws FormatException.
                bool valid = rsa.VerifyData(Encoding.UTF8.GetBytes("multifus-release-v1\n" + document.Payload), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(document.Signature));
                if (!valid) throw new CryptographicException("La signature de la mise à jour est invalide.");
            }
            ReleaseManifest manifest = Decode<ReleaseManifest>(Convert.FromBase64String(document.Payload));
            // Sha256 must be 64 characters long, the length of a SHA-256 digest written in hex.
            if (manifest.Product != "multifus-v2" || manifest.Build <= 0 || manifest.Size <= 0 || manifest.Size > 536870912 || manifest.Sha256 == null || manifest.Sha256.Length != 64) throw new InvalidDataException("Version annoncée invalide.");
            return manifest;
        }

        public static T Decode<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static byte[] Encode<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        public static bool FileMatches(string path, ReleaseManifest manifest)
        {
            // The size is compared first, so a file of the wrong size is rejected without being
            // hashed.
            if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size) return false;
            // BitConverter produces uppercase byte pairs separated by dashes. Removing the dashes
            // and comparing case-insensitively lets a lowercase manifest hash match.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create())
                return string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), manifest.Sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
