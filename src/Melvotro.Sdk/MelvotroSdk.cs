/*
 * Builds signed .nx containers from a file and checks them again, optionally against a certificate
 * registry. Forging hashes the payload, writes that hash into a hand-serialized JSON manifest,
 * signs only the manifest bytes, packs all three with MelvotroContainer and, when a registry URL
 * is given, registers a certificate. Verifying reverses this: it checks the signature over the
 * stored manifest bytes and recomputes the payload hash. It then derives the certificate ID from
 * that hash and uses it to look up the registry's signed record and check it.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;

namespace Melvotro.Sdk
{
    /// <summary>
    /// Mirrors the JSON written by SerializeManifest and is used only when reading a manifest back;
    /// signing works on the serialized bytes instead.
    /// </summary>
    public class Manifest
    {
        [JsonPropertyName("asset_name")] public string AssetName { get; set; }
        [JsonPropertyName("asset_size")] public long AssetSize { get; set; }
        [JsonPropertyName("asset_hash")] public string AssetHash { get; set; }
        [JsonPropertyName("creator")] public string Creator { get; set; }
        [JsonPropertyName("issuer")] public string Issuer { get; set; }
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; }
        [JsonPropertyName("payload_format")] public string PayloadFormat { get; set; }
    }

    /// <summary>
    /// SignatureValid and HashValid come from the container alone; the registry fields keep their
    /// defaults when no registry URL is given.
    /// </summary>
    public class VerificationResult
    {
        public bool SignatureValid { get; set; }
        public bool HashValid { get; set; }
        public Manifest Manifest { get; set; }
        public byte[] ManifestBytes { get; set; }
        public string Sha256Hash { get; set; }
        public byte[] Payload { get; set; }
        public string CertificateID { get; set; }

        public string CertificateStatus { get; set; }
        public bool RegistryVerified { get; set; }
        public string RegistryError { get; set; }
    }

    public static class MelvotroSdk
    {
        public static Task ForgeAssetAsync(string inputPath, string outputPath, Ed25519PrivateKeyParameters privKey, Ed25519PublicKeyParameters pubKey, string creator, string issuer, string registryURL)
        {
            // Uses the snapshot payload format and writes no sidecar files.
            return ForgeAssetAsync(inputPath, outputPath, privKey, pubKey, creator, issuer, registryURL, "melvotro-snapshot-v1", false);
        }

        public static async Task ForgeAssetAsync(string inputPath, string outputPath, Ed25519PrivateKeyParameters privKey, Ed25519PublicKeyParameters pubKey, string creator, string issuer, string registryURL, string payloadFormat, bool writeSidecar)
        {
            byte[] payload = System.IO.File.ReadAllBytes(inputPath);
            byte[] hash = MelvotroCrypto.Sha256(payload);
            string hashStr = MelvotroCrypto.BytesToHex(hash);

            string createdAt = DateTime.UtcNow.ToString("o");
            // Rewrites the round-trip form of DateTime.MinValue to one without fraction digits;
            // other timestamps keep the seven-digit form.
            if (createdAt == "0001-01-01T00:00:00.0000000Z")
                createdAt = "0001-01-01T00:00:00Z";

            string manJson = SerializeManifest(System.IO.Path.GetFileName(inputPath), payload.Length, hashStr, creator, issuer, createdAt, payloadFormat);
            byte[] manBytes = Encoding.UTF8.GetBytes(manJson);
            // The payload is covered only indirectly: its SHA-256 sits in the signed manifest, so
            // changing either one breaks the signature check or the hash check.
            byte[] sig = MelvotroCrypto.Sign(privKey, manBytes);

            byte[] container = MelvotroContainer.Pack(manBytes, payload, sig);
            System.IO.File.WriteAllBytes(outputPath, container);

            if (writeSidecar)
            {
                // Sidecars copy the exact manifest and signature bytes next to the container as
                // <out>.manifest and <out>.sig.
                System.IO.File.WriteAllBytes(outputPath + ".manifest", manBytes);
                System.IO.File.WriteAllBytes(outputPath + ".sig", sig);
            }

            // Registration runs after the container is written, so a failed registration throws
            // but leaves the .nx file on disk.
            if (!string.IsNullOrEmpty(registryURL))
            {
                using var client = new MelvotroRegistryClient(registryURL);
                if (await client.RegisterCertificateAsync(manBytes, sig, MelvotroCrypto.GetRawPublicKey(pubKey)) == null)
                    throw new Exception("Certificate registration failed");
            }
        }

        public static async Task<VerificationResult> VerifyContainerAsync(string nxPath, Ed25519PublicKeyParameters pubKey, string registryURL, Ed25519PublicKeyParameters registryPubKey)
        {
            byte[] data = System.IO.File.ReadAllBytes(nxPath);
            MelvotroContainer container = MelvotroContainer.Unpack(data);

            bool valid = MelvotroCrypto.Verify(pubKey, container.ManifestBytes, container.SignatureBytes);
            string hashStr = MelvotroCrypto.BytesToHex(MelvotroCrypto.Sha256(container.PayloadBytes));

            // The manifest is parsed after the signature check, so a bad signature still yields a
            // result. Malformed JSON throws here, while a literal null leaves Manifest null and
            // HashValid false.
            Manifest man = JsonSerializer.Deserialize<Manifest>(Encoding.UTF8.GetString(container.ManifestBytes));

            // The ID depends only on the payload (melvotro:cert:asset: followed by 64 lowercase
            // hex digits), so identical payloads map to the same certificate.
            string certificateID = $"melvotro:cert:asset:{hashStr}";

            var result = new VerificationResult
            {
                SignatureValid = valid,
                HashValid = man != null && man.AssetHash == hashStr,
                Manifest = man,
                ManifestBytes = container.ManifestBytes,
                Sha256Hash = hashStr,
                CertificateID = certificateID,
                Payload = container.PayloadBytes
            };

            // Each registry failure records an error and returns early with RegistryVerified left
            // false; CertificateStatus is set only once the returned ID matches.
            if (!string.IsNullOrEmpty(registryURL))
            {
                using var client = new MelvotroRegistryClient(registryURL);
                var cert = await client.QueryCertificateAsync(certificateID);
                if (cert == null)
                {
                    result.RegistryError = "Certificate lookup failed";
                    return result;
                }
                if (cert.CertificateID != certificateID)
                {
                    result.RegistryError = "Registry returned a certificate for another ID";
                    return result;
                }

                result.CertificateStatus = cert.Status;

                if (!string.IsNullOrEmpty(cert.IssuerSignature))
                {
                    // The issuer signature arrives as hex, unlike the base64 manifest signature
                    // sent at issuance.
                    byte[] signature = MelvotroCrypto.HexToBytes(cert.IssuerSignature);
                    string canonical = MelvotroRegistryClient.CanonicalJcs(cert.CertificateID, cert.IssuedAt, cert.Issuer, cert.Status, cert.ValidUntil);
                    // Checks against registryPubKey, which is a separate key from the creator's
                    // pubKey.
                    result.RegistryVerified = MelvotroCrypto.Verify(registryPubKey, Encoding.UTF8.GetBytes(canonical), signature);
                    if (!result.RegistryVerified)
                        result.RegistryError = "Registry certificate integrity verification failed (Invalid issuer signature)";
                }
                else
                {
                    result.RegistryVerified = false;
                    result.RegistryError = "Registry certificate carries no issuer signature";
                }
            }

            return result;
        }

        public static string SerializeManifest(string assetName, long assetSize, string assetHash, string creator, string issuer, string createdAt)
        {
            return SerializeManifest(assetName, assetSize, assetHash, creator, issuer, createdAt, "melvotro-snapshot-v1");
        }

        /// <summary>
        /// Field order and the absence of spaces are fixed, and values are inserted without
        /// escaping. The signature covers these exact bytes, so verification uses the stored bytes
        /// rather than reserializing.
        /// </summary>
        public static string SerializeManifest(string assetName, long assetSize, string assetHash, string creator, string issuer, string createdAt, string payloadFormat)
        {
            return "{\"asset_name\":\"" + assetName + "\",\"asset_size\":" + assetSize + ",\"asset_hash\":\"" + assetHash + "\",\"creator\":\"" + creator + "\",\"issuer\":\"" + issuer + "\",\"created_at\":\"" + createdAt + "\",\"payload_format\":\"" + payloadFormat + "\"}";
        }
    }
}
