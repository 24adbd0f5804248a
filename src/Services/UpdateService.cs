/*
 * Fetches {ApiBaseUrl}/app/version with the bearer token and reports HasUpdate when the returned
 * version parses and is higher than this assembly's version. A non-success status or an
 * HttpRequestException yields an empty result with HasUpdate false.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using ObsaVan.Models;

namespace ObsaVan.Services
{
    /// <summary>
    /// Asks the vendor API for the newest version of the program and compares it with this one.
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// One static HttpClient serves every instance, whatever domain or token each one uses.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly string _accessToken;
        private readonly DomainProfile _domain;

        public UpdateService(string accessToken, DomainProfile domain)
        {
            _accessToken = accessToken;
            _domain = domain;
        }

        public async Task<UpdateResult> CheckForUpdatesAsync()
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, _domain.ApiBaseUrl + "/app/version");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return new UpdateResult();
                }

                var result = JsonConvert.DeserializeObject<UpdateResult>(await response.Content.ReadAsStringAsync());
                result.HasUpdate = System.Version.TryParse(result.Version, out var latest)
                    && latest > typeof(UpdateService).Assembly.GetName().Version;
                return result;
            }
            catch (HttpRequestException)
            {
                // Không kết nối được máy chủ: coi như không có bản mới.
                return new UpdateResult();
            }
        }
    }

    /// <summary>
    /// HasUpdate is JsonIgnore, so the reply cannot set it; only CheckForUpdatesAsync does.
    /// </summary>
    public class UpdateResult
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }

        [JsonIgnore]
        public bool HasUpdate { get; set; }
    }
}
