/*
 * Defines the JSON shapes exchanged with a certificate registry and the HTTP calls that use them:
 * reading registry info, looking up one certificate, refreshing several at once, and issuing a
 * certificate for a signed manifest. Each call appends a /v1 path to the client's base URL. Each
 * call turns any exception into null, and all except GetInfoAsync also return null on a
 * non-success status, so callers cannot tell a network error from a missing certificate.
 * CanonicalJcs rebuilds the exact text that a registry signature covers.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace Melvotro.Sdk
{
    public class RegistryInfo
    {
        [JsonPropertyName("registry_name")] public string RegistryName { get; set; }
        [JsonPropertyName("registry_version")] public string RegistryVersion { get; set; }
        [JsonPropertyName("api_version")] public string ApiVersion { get; set; }
        [JsonPropertyName("supported_features")] public List<string> SupportedFeatures { get; set; }
    }

    /// <summary>
    /// Timestamps and status are kept as the strings received, because CanonicalJcs must reproduce
    /// them byte for byte to check IssuerSignature.
    /// </summary>
    public class RegistryCert
    {
        [JsonPropertyName("certificate_id")] public string CertificateID { get; set; }
        [JsonPropertyName("issuer")] public string Issuer { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("issued_at")] public string IssuedAt { get; set; }
        [JsonPropertyName("valid_until")] public string ValidUntil { get; set; }
        [JsonPropertyName("issuer_signature")] public string IssuerSignature { get; set; }
        /// <summary>
        /// Left out of serialized output when null; the forge command prints this value after
        /// registration.
        /// </summary>
        [JsonPropertyName("revocation_token"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string RevocationToken { get; set; }
    }

    public partial class MelvotroRegistryClient : IDisposable
    {
        /// <summary>
        /// Deserializes the body without looking at the status code. A JSON error response maps to
        /// an object with null fields, and a non-JSON body fails parsing and yields null.
        /// </summary>
        public async Task<RegistryInfo> GetInfoAsync()
        {
            try
            {
                var resp = await _httpClient.GetAsync(_baseURL + "/v1/registry/info");
                string json = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RegistryInfo>(json);
            }
            catch { return null; }
        }

        public async Task<RegistryCert> QueryCertificateAsync(string certificateID)
        {
            try
            {
                // The ID is placed in the path as given, e.g.
                // /v1/certificates/melvotro:cert:asset: followed by 64 hex digits.
                var resp = await _httpClient.GetAsync(_baseURL + $"/v1/certificates/{certificateID}");
                if (!resp.IsSuccessStatusCode) return null;
                string json = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RegistryCert>(json);
            }
            catch { return null; }
        }

        private class BatchRequest
        {
            [JsonPropertyName("certificate_ids")]
            public List<string> CertificateIDs { get; set; }
        }

        public class BatchResponse
        {
            [JsonPropertyName("certificates")]
            public List<RegistryCert> Certificates { get; set; }

            [JsonPropertyName("not_found")]
            public List<string> NotFound { get; set; }
        }

        /// <summary>
        /// Sends all IDs in one POST. The response splits them into found certificates and a
        /// not_found list, and a null list argument is serialized as null.
        /// </summary>
        public async Task<BatchResponse> BatchRefreshAsync(List<string> certificateIDs)
        {
            try
            {
                var reqBody = new BatchRequest { CertificateIDs = certificateIDs };
                string jsonBody = JsonSerializer.Serialize(reqBody);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
         
                var resp = await _httpClient.PostAsync(_baseURL + "/v1/certificates/batch-refresh", content);
                if (!resp.IsSuccessStatusCode) return null;

                string body = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<BatchResponse>(body);
            }
            catch
            {
                return null;
            }
        }

        private class IssueRequest
        {
            [JsonPropertyName("manifest_signature")]
            public string ManifestSignature { get; set; }

            [JsonPropertyName("creator_public_key")]
            public string CreatorPublicKey { get; set; }

            [JsonPropertyName("manifest_bytes")]
            public string ManifestBytesBase64 { get; set; }
        }

        /// <summary>
        /// The signature and the manifest are sent as base64, while the public key is sent as
        /// lowercase hex, matching the three IssueRequest fields.
        /// </summary>
        public async Task<RegistryCert> RegisterCertificateAsync(byte[] manifestBytes, byte[] signature, byte[] creatorPubKey)
        {
            try
            {
                var reqBody = new IssueRequest
                {
                    ManifestSignature = Convert.ToBase64String(signature),
                    CreatorPublicKey = MelvotroCrypto.BytesToHex(creatorPubKey),
                    ManifestBytesBase64 = Convert.ToBase64String(manifestBytes)
                };

                string jsonBody = JsonSerializer.Serialize(reqBody);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                var resp = await _httpClient.PostAsync(_baseURL + "/v1/certificates/issue", content);
                
                if (!resp.IsSuccessStatusCode)
                    return null;

                string respJson = await resp.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RegistryCert>(respJson);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keys are written in sorted order with no whitespace, and values are pasted in verbatim
        /// without JSON escaping. The issuer signature is checked over the UTF-8 bytes of this
        /// string, so any change to order, spacing or quoting makes every registry verification
        /// fail.
        /// </summary>
        public static string CanonicalJcs(string certID, string issuedAt, string issuer, string status, string validUntil)
        {
            return "{\"certificate_id\":\"" + certID + "\",\"issued_at\":\"" + issuedAt + "\",\"issuer\":\"" + issuer + "\",\"status\":\"" + status + "\",\"valid_until\":\"" + validUntil + "\"}";
        }

        /// <summary>
        /// Disposes the HTTP client, after which the instance can make no further calls.
        /// </summary>
        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
