/*
 * Looks up the machine's country from public IP-geolocation services and reports it as a login
 * event. GetCountryFromIPAsync tries each endpoint in turn and returns the first non-empty
 * country. TrackLocationAsync sends that result, or "Unknown", to both AnalyticsService and App
 * Center Analytics.
 */
using System.Net.Http;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;


namespace ObsaVan.Services;
public class GeolocationService
{
    private static readonly HttpClient client = new HttpClient();
    /// <summary>
    /// Queried in this order; later entries are reached only when earlier ones throw or return no
    /// country.
    /// </summary>
    private static readonly string[] ApiEndpoints =
    {
        "https://ipinfo.io/json",
        "https://ipapi.co/json/",
        "https://freegeoip.app/json/"
    };

    public async Task<string> GetCountryFromIPAsync()
    {
        foreach (var apiUrl in ApiEndpoints)
        {
            try
            {
                var response = await client.GetAsync(apiUrl);
                response.EnsureSuccessStatusCode();
                var responseString = await response.Content.ReadAsStringAsync();
                var json = JObject.Parse(responseString);
                // Prefers the country field and falls back to country_code; a response with
                // neither moves on to the next endpoint.
                string country = json["country"]?.ToString() ?? json["country_code"]?.ToString();

                if (!string.IsNullOrEmpty(country))
                {
                    Console.WriteLine($"Đã lấy quốc gia từ {apiUrl}: {country}");
                    return country;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Lỗi với API {apiUrl}: {ex.Message}");
                continue; // Thử API tiếp theo
            }
        }

        Console.WriteLine("Tất cả API thất bại, trả về Unknown.");
        // Reached only when every endpoint failed, so callers never receive null or an empty
        // string.
        return "Unknown";
    }

public async Task TrackLocationAsync(string clientId, string loginMethod, string userId)
{
    var countryCode = await GetCountryFromIPAsync();
    var eventData = new Dictionary<string, object>
    {
        { "country_code", countryCode },
        { "login_method", loginMethod },
        { "user_id", userId },
        { "timestamp", DateTime.Now.ToString("o") }
    };
    var analyticsService = new AnalyticsService();
    await analyticsService.SendEventAsync(clientId, "user_login_location", eventData);

    // Same fields as eventData but typed as strings, with its own timestamp read a moment later.
    var properties = new Dictionary<string, string>
    {
        { "country_code", countryCode },
        { "login_method", loginMethod },
        { "user_id", userId },
        { "timestamp", DateTime.Now.ToString("o") }
    };

    Analytics.TrackEvent("user_login_location", properties);
}

}
