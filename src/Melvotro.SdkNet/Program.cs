/*
 * With arguments, the program works as a command-line harness that picks a command by the first
 * argument: verify a container, forge one, sign a fixed certificate string, or print a canonical
 * certificate string. Without arguments it runs three self-tests in order. Harness results go to
 * standard output as JSON or plain text, and usage errors go to standard error. An exception in a
 * harness command becomes a JSON object with an error field and exit code 1. ParseDate cuts
 * timestamps to whole seconds so they can be rewritten with a zeroed nine-digit fraction.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Generators;

namespace Melvotro.Sdk;

class Program
{
    static void Main(string[] args)
    {
        // Any argument at all selects harness mode. GetAwaiter().GetResult() blocks Main until the
        // async command has finished.
        if (args.Length > 0)
        {
            // Interop CLI Harness Mode
            RunHarness(args).GetAwaiter().GetResult();
        }
        else
        {
            // Default test runner
            System.Console.WriteLine("Running .NET SDK Tests...");
            // The tests run in sequence, so the first one that throws skips the rest and ends the
            // process with exit code 1.
            try
            {
                TestJcsCanonical();
                TestCryptoKeys();
                TestContainerPackUnpack();
                System.Console.WriteLine("All .NET SDK Tests PASSED!");
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine($"Test FAILED: {ex}");
                Environment.Exit(1);
            }
        }
    }

    private static async Task RunHarness(string[] args)
    {
        var cmd = args[0];
        try
        {
            if (cmd == "verify")
            {
                // The container path and the signer key are required, while the registry URL and
                // the registry key are optional positions.
                if (args.Length < 3)
                {
                    System.Console.Error.WriteLine("Usage: harness verify <container-path> <pubkey-path/hex> [registry-url] [registry-pubkey-path/hex]");
                    Environment.Exit(1);
                }
                var nxPath = args[1];
                var pubKeyStr = args[2];
                var pubKey = MelvotroCrypto.LoadPublicKey(pubKeyStr);
                // A missing registry URL is passed on as an empty string rather than null.
                var registryUrl = args.Length > 3 ? args[3] : "";
                Ed25519PublicKeyParameters? registryPubKey = null;
                // If the registry key is absent, empty or fails to load, the exception is
                // swallowed and null is passed, so verification still runs.
                if (args.Length > 4 && !string.IsNullOrEmpty(args[4]))
                {
                    try
                    {
                        registryPubKey = MelvotroCrypto.LoadPublicKey(args[4]);
                    }
                    catch { }
                }

                var res = await MelvotroSdk.VerifyContainerAsync(nxPath, pubKey, registryUrl, registryPubKey);
                // Anonymous-type member names are serialized as written, giving snake_case keys in
                // the report.
                var report = new {
                    valid = res.SignatureValid,
                    hash_verified = res.HashValid,
                    certificate_status = res.CertificateStatus,
                    registry_verified = res.RegistryVerified
                };
                System.Console.WriteLine(JsonSerializer.Serialize(report));
            }
            else if (cmd == "forge")
            {
                // Six positional values must follow the command, and the registry URL at index 7
                // is optional.
                if (args.Length < 7)
                {
                    System.Console.Error.WriteLine("Usage: harness forge <input-path> <output-path> <privkey-path/hex> <pubkey-path/hex> <creator> <issuer> [registry-url]");
                    Environment.Exit(1);
                }
                var inputPath = args[1];
                var outputPath = args[2];
                var privKeyStr = args[3];
                var pubKeyStr = args[4];
                var creator = args[5];
                var issuer = args[6];
                var registryUrl = args.Length > 7 ? args[7] : "";

                var privKey = MelvotroCrypto.LoadPrivateKey(privKeyStr);
                var pubKey = MelvotroCrypto.LoadPublicKey(pubKeyStr);

                await MelvotroSdk.ForgeAssetAsync(inputPath, outputPath, privKey, pubKey, creator, issuer, registryUrl);
                System.Console.WriteLine("success");
            }
            else if (cmd == "sign-jcs")
            {
                if (args.Length < 2)
                {
                    System.Console.Error.WriteLine("Usage: harness sign-jcs <privkey-path>");
                    Environment.Exit(1);
                }
                var privKey = MelvotroCrypto.LoadPrivateKey(args[1]);
                // This literal matches the expected string in TestJcsCanonical, so it is already
                // in the canonical form the registry client produces.
                var jcs = "{\"certificate_id\":\"cert123\",\"issued_at\":\"2026-07-17T12:00:00.000000000Z\",\"issuer\":\"melvotro-local\",\"status\":\"active\",\"valid_until\":\"2026-10-15T12:00:00.000000000Z\"}";
                // The UTF-8 bytes are signed and printed as hex. Because Ed25519 signing is
                // deterministic, the same key always prints the same signature.
                var sig = MelvotroCrypto.Sign(privKey, System.Text.Encoding.UTF8.GetBytes(jcs));
                System.Console.WriteLine(MelvotroCrypto.BytesToHex(sig));
            }
            else if (cmd == "canonicalize-jcs")
            {
                if (args.Length < 6)
                {
                    System.Console.Error.WriteLine("Usage: harness canonicalize-jcs <cert-id> <issuer> <status> <issued-at-iso-nano> <valid-until-iso-nano>");
                    Environment.Exit(1);
                }
                var cId = args[1];
                var cIssuer = args[2];
                var cStatus = args[3];
                var cIssuedAt = args[4];
                var cValidUntil = args[5];

                // Both timestamps are cut to whole seconds, and the format then writes nine
                // literal zeros. For example, 2026-07-17T12:00:00.123456789Z is printed as
                // 2026-07-17T12:00:00.000000000Z.
                var tIssuedTrunc = ParseDate(cIssuedAt);
                var tValidTrunc = ParseDate(cValidUntil);

                var formattedIssued = tIssuedTrunc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000000000Z");
                var formattedValid = tValidTrunc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.000000000Z");

                // The argument order differs from the usage text: issued-at is passed second and
                // issuer third.
                System.Console.WriteLine(MelvotroRegistryClient.CanonicalJcs(cId, formattedIssued, cIssuer, cStatus, formattedValid));
            }
            else
            {
                System.Console.Error.WriteLine("Unknown harness command: " + cmd);
                Environment.Exit(1);
            }
        }
        catch (Exception ex)
        {
            // The error is written to standard output, so a caller reads success and failure from
            // the same stream.
            var errObj = new { error = ex.Message };
            System.Console.WriteLine(JsonSerializer.Serialize(errObj));
            Environment.Exit(1);
        }
    }

    private static void TestJcsCanonical()
    {
        // The comparison is an exact string match, so key order, separators and the nine-digit
        // fractions all have to match.
        var expected = "{\"certificate_id\":\"cert123\",\"issued_at\":\"2026-07-17T12:00:00.000000000Z\",\"issuer\":\"melvotro-local\",\"status\":\"active\",\"valid_until\":\"2026-10-15T12:00:00.000000000Z\"}";
        var actual = MelvotroRegistryClient.CanonicalJcs("cert123", "2026-07-17T12:00:00.000000000Z", "melvotro-local", "active", "2026-10-15T12:00:00.000000000Z");
        if (expected != actual)
        {
            throw new Exception($"JcsCanonical mismatch.\nExpected: {expected}\nActual:   {actual}");
        }
        System.Console.WriteLine("-> TestJcsCanonical Passed");
    }

    private static void TestCryptoKeys()
    {
        // A fresh random key pair is used on every run, so this test checks a sign-and-verify
        // round trip rather than fixed vectors.
        var random = new SecureRandom();
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(random));
        var keyPair = generator.GenerateKeyPair();

        var priv = (Ed25519PrivateKeyParameters)keyPair.Private;
        var pub = (Ed25519PublicKeyParameters)keyPair.Public;

        var data = System.Text.Encoding.UTF8.GetBytes("hello melvotro");
        var sig = MelvotroCrypto.Sign(priv, data);
        var ok = MelvotroCrypto.Verify(pub, data, sig);
        if (!ok) throw new Exception("Signature verification failed");

        // Hex round trip
        var raw = MelvotroCrypto.GetRawPublicKey(pub);
        var hex = MelvotroCrypto.BytesToHex(raw);
        // A raw Ed25519 public key is 32 bytes, so any other length means GetRawPublicKey returned
        // the wrong encoding.
        if (raw.Length != 32) throw new Exception($"Invalid raw public key size: {raw.Length}");

        // LoadPublicKey is given a hex string here, so this checks the hex path through to the
        // same raw bytes.
        var loaded = MelvotroCrypto.LoadPublicKey(hex);
        var loadedRaw = MelvotroCrypto.GetRawPublicKey(loaded);
        if (MelvotroCrypto.BytesToHex(raw) != MelvotroCrypto.BytesToHex(loadedRaw))
        {
            throw new Exception("Loaded public key raw bytes mismatch");
        }

        System.Console.WriteLine("-> TestCryptoKeys Passed");
    }

    private static void TestContainerPackUnpack()
    {
        var manifest = System.Text.Encoding.UTF8.GetBytes("manifest-test");
        var payload = System.Text.Encoding.UTF8.GetBytes("audio-payload-test");
        // Only the length of the signature is checked after unpacking, and 64 bytes is the Ed25519
        // signature size.
        var sig = new byte[64];

        var blob = MelvotroContainer.Pack(manifest, payload, sig);
        if (blob == null) throw new Exception("Container pack returned null");

        var container = MelvotroContainer.Unpack(blob);
        if (System.Text.Encoding.UTF8.GetString(container.ManifestBytes) != "manifest-test") throw new Exception("Unpacked manifest bytes mismatch");
        if (System.Text.Encoding.UTF8.GetString(container.PayloadBytes) != "audio-payload-test") throw new Exception("Unpacked payload bytes mismatch");
        if (container.SignatureBytes.Length != 64) throw new Exception("Unpacked signature size mismatch");

        System.Console.WriteLine("-> TestContainerPackUnpack Passed");
    }

    /// <summary>
    /// The method removes every Z, keeps the text before the first '+' and the text before the
    /// first '.', then appends Z and parses the result as UTC. For example,
    /// 2026-07-17T12:00:00.5+02:00 becomes 2026-07-17T12:00:00Z, so the +02:00 offset is dropped
    /// rather than applied.
    /// </summary>
    internal static DateTimeOffset ParseDate(string dtStr)
    {
        var parts = dtStr.Replace("Z", "").Split('+')[0];
        if (parts.Contains("."))
        {
            parts = parts.Split('.')[0];
        }
        return DateTimeOffset.Parse(parts + "Z");
    }
}
