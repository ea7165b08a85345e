using System;
using System.Net.Http;

namespace Melvotro.Sdk
{
    public partial class MelvotroRegistryClient
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly string _baseURL;

        public MelvotroRegistryClient(string baseURL)
        {
            // A null or empty URL falls back to MELVOTRO_REGISTRY_DOMAIN, and then to the local
            // default.
            if (string.IsNullOrEmpty(baseURL))
                baseURL = Environment.GetEnvironmentVariable("MELVOTRO_REGISTRY_DOMAIN") ?? "http://localhost:8080";
            _baseURL = baseURL;
        }
    }
}
