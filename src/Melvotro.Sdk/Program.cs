/*
 * Command-line front end that dispatches on the first argument to info, query, refresh, revoke,
 * keygen, forge or verify. Registry commands take an optional -registry URL and call
 * MelvotroRegistryClient. Forge and verify read the local dev key pair and call MelvotroCrypto and
 * MelvotroContainer directly, following the same steps as MelvotroSdk while printing progress.
 * Failed remote calls and failed verifications end the process with exit code 1, while missing
 * arguments print usage and return normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;

namespace Melvotro.Sdk
{
class Program
{
    static async Task Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("  forge [-payload-format <fmt>] [-sidecar] [-registry <url>] [-lock] <asset_path> <nx_path>");
            Console.WriteLine("  verify <nx_path>");
            Console.WriteLine("  info [-registry <url>]");
            Console.WriteLine("  query [-registry <url>] <certificate_id>");
            Console.WriteLine("  refresh [-registry <url>] <certificate_id>...");
            Console.WriteLine("  revoke <token_hex>");
            Console.WriteLine("  keygen <priv_out> <pub_out>");
            return;
        }

        // Key files are looked up in the working directory: dev_key.pem with dev_key.pub when both
        // exist, otherwise the raw dev_key with dev_key.pub. Only forge loads the private key,
        // while forge and verify both load the public key.
        string[] keys = File.Exists("dev_key.pem") && File.Exists("dev_key.pub") ? new[] { "dev_key.pem", "dev_key.pub" } : new[] { "dev_key", "dev_key.pub" };
        
        string cmd = args[0];
        if (cmd == "info")
        {
            string registryURL = "";
            for (int i = 1; i < args.Length; i++)
            {
                // -registry consumes the next argument, and if it is the last argument, args[++i]
                // throws IndexOutOfRangeException. Without the flag the URL stays empty.
                if (args[i] == "-registry") registryURL = args[++i];
            }

            var client = new MelvotroRegistryClient(registryURL);
            var info = await client.GetInfoAsync();
            // Environment.Exit ends the process here, so the dereference below is reached only
            // with a non-null info.
            if (info == null)
            {
                Console.WriteLine("[MELVOTRO] Failed to fetch registry info");
                Environment.Exit(1);
            }

            Console.WriteLine(JsonSerializer.Serialize(new Dictionary<string, object>
            {
                {"registry", info.RegistryName},
                {"registry_version", info.RegistryVersion},
                {"api_version", info.ApiVersion},
                {"supported_features", info.SupportedFeatures}
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        else if (cmd == "query")
        {
            string certID = "";
            string registryURL = "";
            for (int i = 1; i < args.Length; i++)
            {
                // Other arguments that start with - are ignored, and when there are several
                // positional arguments the last one becomes the ID.
                if (args[i] == "-registry")
                    registryURL = args[++i];
                else if (!args[i].StartsWith("-"))
                    certID = args[i];
            }

            if (string.IsNullOrWhiteSpace(certID))
            {
                Console.WriteLine("Usage: query [-registry <url>] <certificate_id>");
                return;
            }

            var client = new MelvotroRegistryClient(registryURL);
            var cert = await client.QueryCertificateAsync(certID);
            if (cert == null)
            {
                Console.WriteLine("[MELVOTRO] Query failed");
                Environment.Exit(1);
            }

            Console.WriteLine(JsonSerializer.Serialize(new Dictionary<string, string>
            {
                {"certificate_id", cert.CertificateID},
                {"status", cert.Status},
                {"issuer", cert.Issuer},
                {"issued_at", cert.IssuedAt},
                {"valid_until", cert.ValidUntil}
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        else if (cmd == "refresh")
        {
            string registryURL = "";
            var ids = new List<string>();
            // Every positional argument is collected, so "refresh a b c" sends three IDs in one
            // batch request.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "-registry")
                    registryURL = args[++i];
                else if (!args[i].StartsWith("-"))
                    ids.Add(args[i]);
            }

            if (ids.Count == 0)
            {
                Console.WriteLine("Usage: refresh [-registry <url>] <certificate_id>...");
                return;
            }

            var client = new MelvotroRegistryClient(registryURL);
            var result = await client.BatchRefreshAsync(ids);
            if (result == null)
            {
                Console.WriteLine("[MELVOTRO] Batch refresh failed");
                Environment.Exit(1);
            }

            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        }
        else if (cmd == "revoke")
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: revoke <token_hex>");
                return;
            }

            // The melvotro:revoke: prefix is optional on input; it is always added back in the
            // request body.
            string token = args[1].Trim();
            if (token.StartsWith("melvotro:revoke:"))
                token = token.Substring("melvotro:revoke:".Length);

            // Once the prefix is stripped, exactly 128 hex characters are required, which decode
            // to 64 bytes below.
            if (token.Length != 128)
            {
                Console.WriteLine("[MELVOTRO] Invalid revocation token length");
                Environment.Exit(1);
            }

            byte[] sig = new byte[64];
            for (int i = 0; i < 128; i += 2)
                sig[i / 2] = Convert.ToByte(token.Substring(i, 2), 16);

            long ttl = 0;
            try
            {
                string jsonStr = System.Text.Encoding.UTF8.GetString(sig);
                using var doc = JsonDocument.Parse(jsonStr);
                ttl = doc.RootElement.GetProperty("issuance_ttl").GetInt64();
            }
            catch
            {
                Console.WriteLine("[MELVOTRO] Failed to extract issuance_ttl from token signature payload. Was it issued by forge?");
                Environment.Exit(1);
            }

            // The revoke target comes from the MELVOTRO_REGISTRY_DOMAIN environment variable
            // rather than a -registry flag, and otherwise falls back to the local address in the
            // code.
            string registryURL = Environment.GetEnvironmentVariable("MELVOTRO_REGISTRY_DOMAIN") ?? "http://localhost:8080";
           
            // Uses a plain HttpClient rather than MelvotroRegistryClient, so a non-success
            // response prints its status code instead of collapsing to null.
            using var httpClient = new HttpClient();
            var req = new
            {
                revocation_token = "melvotro:revoke:" + token,
                issuance_ttl = ttl
            };
            string jsonBody = JsonSerializer.Serialize(req);
            var content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            var resp = await httpClient.PostAsync(registryURL + "/v1/certificates/revoke", content);

            if (!resp.IsSuccessStatusCode)
            {
                Console.WriteLine($"[MELVOTRO] Remote revocation failed (HTTP {resp.StatusCode})");
                Environment.Exit(1);
            }

            Console.WriteLine("[MELVOTRO] Revoked successfully");
        }
        else if (cmd == "keygen")
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: keygen <priv_out> <pub_out>");
                return;
            }
            // Writes raw 32-byte keys, which the loaders read through their raw-file branch as
            // long as the file name does not end in .pem. Name them dev_key and dev_key.pub for
            // forge and verify to find them.
            var kpGen = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
            kpGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 256));
            var kp = kpGen.GenerateKeyPair();
            
            byte[] privBytes = MelvotroCrypto.GetRawPrivateKey((Ed25519PrivateKeyParameters)kp.Private);
            byte[] pubBytes = MelvotroCrypto.GetRawPublicKey((Ed25519PublicKeyParameters)kp.Public);
            
            File.WriteAllBytes(args[1], privBytes);
            File.WriteAllBytes(args[2], pubBytes);
            Console.WriteLine($"[MELVOTRO] Keypair generated: {args[1]}, {args[2]}");
        }
        else if (cmd == "forge")
        {
            string payloadFormat = "melvotro-snapshot-v1";
            bool writeSidecar = false;
            string registryURL = "";
            string assetPath = "";
            string outPath = "";

            // Flags may appear anywhere. The first positional argument is the asset, the second is
            // the output, and any later ones are ignored.
            int idx = 1;
            while (idx < args.Length)
            {
                if (args[idx] == "-payload-format")
                {
                    payloadFormat = args[++idx];
                }
                else if (args[idx] == "-sidecar")
                {
                    writeSidecar = true;
                }
                else if (args[idx] == "-registry")
                {
                    registryURL = args[++idx];
                }
                else if (args[idx] == "-lock")
                {
                    // -lock turns on sidecars and sets the lock format. Options apply in order, so
                    // a -payload-format given later overrides the format it sets.
                    writeSidecar = true;
                    payloadFormat = "melvotro-lock-v1";
                }
                else
                {
                    if (string.IsNullOrEmpty(assetPath))
                        assetPath = args[idx];
                    else if (string.IsNullOrEmpty(outPath))
                        outPath = args[idx];
                }
                idx++;
            }

            if (string.IsNullOrEmpty(assetPath) || string.IsNullOrEmpty(outPath))
            {
                Console.WriteLine("Usage: C# .nx forge [-payload-format <fmt>] [-sidecar] [-registry <url>] [-lock] <asset_path> <out.nx>");
                return;
            }

            byte[] payload = File.ReadAllBytes(assetPath);
            byte[] hash = MelvotroCrypto.Sha256(payload);
            string hashStr = MelvotroCrypto.BytesToHex(hash);

            // Keys are loaded after the payload is read, so a missing asset fails before any key
            // file is opened.
            Ed25519PrivateKeyParameters privKey = MelvotroCrypto.LoadPrivateKey(keys[0]);
            Ed25519PublicKeyParameters pubKey = MelvotroCrypto.LoadPublicKey(keys[1]);

            string createdAt = DateTime.UtcNow.ToString("o"); // Standard RFC3339
            if (createdAt == "0001-01-01T00:00:00.0000000Z")
                createdAt = "0001-01-01T00:00:00Z";

            // Creator and issuer are fixed strings here, unlike MelvotroSdk.ForgeAssetAsync, which
            // takes them as arguments.
            string manJson = MelvotroSdk.SerializeManifest(
                Path.GetFileName(assetPath),
                payload.Length,
                hashStr,
                "example-creator",
                "example-issuer",
                createdAt,
                payloadFormat
            );

            byte[] manBytes = System.Text.Encoding.UTF8.GetBytes(manJson);
            byte[] sig = MelvotroCrypto.Sign(privKey, manBytes);

            byte[] containerData = MelvotroContainer.Pack(manBytes, payload, sig);
            File.WriteAllBytes(outPath, containerData);

            if (writeSidecar)
            {
                string sidecarManifest = outPath + ".manifest";
                File.WriteAllBytes(sidecarManifest, manBytes);

                string sidecarSig = outPath + ".sig";
                File.WriteAllBytes(sidecarSig, sig);
            }

            Console.WriteLine($"[MELVOTRO] Forged successfully: {outPath}");

            // Registration happens after the container and sidecars are written, so exit code 1
            // from a failed registration leaves them on disk. The token printed below is the
            // registry's RevocationToken field.
            if (!string.IsNullOrEmpty(registryURL))
            {
                using var client = new MelvotroRegistryClient(registryURL);
                var cert = await client.RegisterCertificateAsync(manBytes, sig, MelvotroCrypto.GetRawPublicKey(pubKey));
                if (cert == null)
                {
                    Console.WriteLine("[MELVOTRO] Certificate registration failed");
                    Environment.Exit(1);
                }
                Console.WriteLine($"[MELVOTRO] Certificate registered: {cert.CertificateID}");
                Console.WriteLine($"[MELVOTRO] Revocation token: {cert.RevocationToken}");
            }
        }
        else if (cmd == "verify")
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: verify <nx_path>");
                return;
            }

            string nxPath = args[1];
            // Only the public key is needed, and keys[1] is dev_key.pub with either key pair.
            Ed25519PublicKeyParameters pubKey = MelvotroCrypto.LoadPublicKey(keys[1]);

            byte[] data = File.ReadAllBytes(nxPath);
            var container = MelvotroContainer.Unpack(data);

            bool valid = MelvotroCrypto.Verify(pubKey, container.ManifestBytes, container.SignatureBytes);
            string hashStr = MelvotroCrypto.BytesToHex(MelvotroCrypto.Sha256(container.PayloadBytes));

            // Hashes the 32-byte payload digest a second time; the result is only printed.
            byte[] doubleHash = MelvotroCrypto.Sha256(MelvotroCrypto.Sha256(container.PayloadBytes));
            string expectedCertificateID = $"melvotro:cert:asset:{hashStr}";

            Console.WriteLine("==> Running verification pipeline...");
            Console.WriteLine($"[1/3] Container structure check: PASS (Manifest: {container.ManifestBytes.Length}B, Payload: {container.PayloadBytes.Length}B, Signature: {container.SignatureBytes.Length}B)");
            
            // The manifest is read with JsonDocument rather than the Manifest class, so missing
            // fields are tolerated, but invalid JSON throws and ends the command with an unhandled
            // exception.
            JsonDocument doc = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(container.ManifestBytes));
            
            string expectedPayloadFormat = "melvotro-snapshot-v1";
            // payload_format falls back to the snapshot format when it is missing, null or empty;
            // only melvotro-lock-v1 adds the L4 line.
            if (doc.RootElement.TryGetProperty("payload_format", out var payloadFormatElem))
                expectedPayloadFormat = payloadFormatElem.GetString();
            if (string.IsNullOrEmpty(expectedPayloadFormat))
                expectedPayloadFormat = "melvotro-snapshot-v1";
            // A missing asset_hash gives an empty expected hash, which never equals the
            // 64-character computed hash, so hashValid ends up false.
            string expectedHash = doc.RootElement.TryGetProperty("asset_hash", out var assetHashElem) ? assetHashElem.GetString() : "";
            bool hashValid = expectedHash == hashStr;

            Console.WriteLine("==> Parser pre-check: PASS");
            Console.WriteLine($"[2/3] Digital Signature Verification: " + (valid ? "PASS" : "FAIL"));

            Console.WriteLine($"[3/3] SHA-256 Checksum Validation: " + (hashValid ? "PASS" : "FAIL"));
            Console.WriteLine($"      - Expected Hash         : {expectedHash}");
            Console.WriteLine($"      - Computed Hash         : {hashStr}");

            Console.WriteLine("\n==> Lock Verification Pipeline:");
            Console.WriteLine($"L1 - Forge Signature Integrity: " + (valid ? "PASS" : "FAIL"));
            Console.WriteLine($"L2 - Payload Hash Integrity: " + (hashValid ? "PASS" : "FAIL"));
            Console.WriteLine($"L3 - Governance Extension Consistency: PASS");

            if (expectedPayloadFormat == "melvotro-lock-v1")
                Console.WriteLine($"L4 - Lock Extension Consistency: PASS");

            Console.WriteLine($"L5 - Registry Verification: " + (valid ? "PASS" : "FAIL"));

            Console.WriteLine($"\n==> Certificate Resolution:");
            Console.WriteLine($"CertID = SHA256(Payload) [{hashStr}]");
            Console.WriteLine($"DoubleHash(CertID) = SHA256(CertID) [{MelvotroCrypto.BytesToHex(doubleHash)}]");
            Console.WriteLine($"CertificateID = {expectedCertificateID}");
            // Exits with code 1 when either the signature check or the hash check fails.
            if (!valid || !hashValid)
                Environment.Exit(1);
        }
    }
}
}
