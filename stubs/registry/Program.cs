// Stand-in for the Melvotro registry, an outside server that can't be had here. It serves the five endpoints that
// MelvotroRegistryClient and the CLI's revoke call, signs certificates with the registry key it is started with,
// and keeps them in memory.
// Start: dotnet run --project stubs/registry -- <full path of the registry_priv_key> --urls http://127.0.0.1:8080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Melvotro.Sdk;

// Certificates are keyed by an id built from the manifest's asset hash, so issuing the same asset
// again replaces the stored entry, while each issue adds its own revocation token for that id;
// revoking sets the status to revoked and signs again over the same canonical fields.
const string RegistryName = "melvotro-local";
const string TimeFormat = "yyyy-MM-ddTHH:mm:ss.000000000Z";
var issuanceTtl = TimeSpan.FromDays(90);
var registryKey = MelvotroCrypto.LoadPrivateKey(args[0]);
var certificates = new ConcurrentDictionary<string, RegistryCert>();
var revocations = new ConcurrentDictionary<string, string>(); // revocation token -> certificate id

var builder = WebApplication.CreateBuilder(args[1..]);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

void Sign(RegistryCert cert) => cert.IssuerSignature = MelvotroCrypto.BytesToHex(MelvotroCrypto.Sign(registryKey,
    Encoding.UTF8.GetBytes(MelvotroRegistryClient.CanonicalJcs(cert.CertificateID, cert.IssuedAt, cert.Issuer, cert.Status, cert.ValidUntil))));

app.MapGet("/v1/registry/info", () => new RegistryInfo
{
    RegistryName = RegistryName,
    RegistryVersion = "1.0.0",
    ApiVersion = "v1",
    SupportedFeatures = new() { "issue", "query", "batch-refresh", "revoke" }
});

app.MapPost("/v1/certificates/issue", (IssueRequest req) =>
{
    byte[] manifestBytes = Convert.FromBase64String(req.ManifestBytes);
    var creatorKey = MelvotroCrypto.LoadPublicKey(req.CreatorPublicKey);
    if (!MelvotroCrypto.Verify(creatorKey, manifestBytes, Convert.FromBase64String(req.ManifestSignature)))
        return Results.BadRequest(new { error = "manifest signature does not verify with the creator's public key" });

    var manifest = JsonSerializer.Deserialize<Manifest>(manifestBytes)!;
    var now = DateTime.UtcNow;
    var cert = new RegistryCert
    {
        CertificateID = $"melvotro:cert:asset:{manifest.AssetHash}",
        Issuer = RegistryName,
        Status = "active",
        IssuedAt = now.ToString(TimeFormat),
        ValidUntil = now.Add(issuanceTtl).ToString(TimeFormat)
    };
    Sign(cert);
    certificates[cert.CertificateID] = cert;

    // 64 bytes of JSON, padded with spaces, that the CLI's revoke reads issuance_ttl from
    string tokenJson = JsonSerializer.Serialize(new { issuance_ttl = (long)issuanceTtl.TotalSeconds, nonce = MelvotroCrypto.BytesToHex(RandomNumberGenerator.GetBytes(12)) });
    string token = "melvotro:revoke:" + MelvotroCrypto.BytesToHex(Encoding.UTF8.GetBytes(tokenJson.PadRight(64)));
    revocations[token] = cert.CertificateID;

    var body = JsonSerializer.SerializeToNode(cert)!;
    body["revocation_token"] = token;
    return Results.Json(body);
});

app.MapGet("/v1/certificates/{id}", (string id) =>
    certificates.TryGetValue(id, out var cert) ? Results.Json(cert) : Results.NotFound());

app.MapPost("/v1/certificates/batch-refresh", (BatchRequest req) => new MelvotroRegistryClient.BatchResponse
{
    Certificates = req.CertificateIds.Where(certificates.ContainsKey).Select(id => certificates[id]).ToList(),
    NotFound = req.CertificateIds.Where(id => !certificates.ContainsKey(id)).ToList()
});

app.MapPost("/v1/certificates/revoke", (RevokeRequest req) =>
{
    if (!revocations.TryGetValue(req.RevocationToken, out var id))
        return Results.NotFound(new { error = "unknown revocation token" });
    var cert = certificates[id];
    cert.Status = "revoked";
    Sign(cert);
    return Results.Json(cert);
});

app.Run();

record IssueRequest(string ManifestSignature, string CreatorPublicKey, string ManifestBytes);
record BatchRequest(List<string> CertificateIds);
record RevokeRequest(string RevocationToken, long IssuanceTtl);
