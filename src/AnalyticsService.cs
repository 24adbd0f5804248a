/*
 * Posts analytics events as JSON to the Google Analytics Measurement Protocol, using a measurement
 * id and API secret read from application resources when an instance is built. Each call sends one
 * event for a client id and adds an engagement time and the user id. That user id is static state,
 * so SetUserId sets it for all instances. The client id is created once and kept in application
 * settings. login_success events are throttled per client id through a static dictionary that all
 * instances share.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;

namespace ObsaVan
{
    public class AnalyticsService
    {
        private static readonly HttpClient httpClient = new HttpClient();
        // Tăng thời gian giữa các lần gửi login tracking lên 60 phút
        private const int LoginTrackingIntervalMinutes = 60; 
        /// <summary>
        /// Time of the last login_success that got through the throttle, keyed by client id.
        /// SendEventAsync locks this dictionary so the check and the update happen as one step.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastLoginTimes = new Dictionary<string, DateTime>();

        private readonly string MeasurementId;
        private readonly string ApiSecret;
        private static string? UserId { get; set; }

        /// <summary>
        /// Throws InvalidOperationException if either resource is missing, so an instance never
        /// exists without both values.
        /// </summary>
        public AnalyticsService()
        {
            MeasurementId = Application.Current.Resources["MeasurementId"]?.ToString()
                ?? throw new InvalidOperationException("Không tìm thấy MeasurementId trong tài nguyên ứng dụng.");
            ApiSecret = Application.Current.Resources["ApiSecret"]?.ToString()
                ?? throw new InvalidOperationException("Không tìm thấy ApiSecret trong tài nguyên ứng dụng.");
        }

        public static void SetUserId(string userId)
        {
            UserId = userId;
        }

        public static string GetUserId()
        {
            return UserId ?? "unknown"; // Giá trị mặc định nếu chưa gán
        }

        public async Task SendEventAsync(string clientId, string eventName, Dictionary<string, object> parameters)
        {
            // Filter login_success events
            if (eventName == "login_success")
            {
                // Example: a login_success at 10:00 is sent. One at 10:30 is 30 minutes later,
                // which is under 60, so it returns unsent. One at 11:00 is 60 minutes later, not
                // under 60, so it is sent and becomes the new mark.
                lock (LastLoginTimes)
                {
                    if (LastLoginTimes.TryGetValue(clientId, out var lastLogin))
                    {
                        // Only allow login tracking once per 60 minutes per client
                        if ((DateTime.Now - lastLogin).TotalMinutes < LoginTrackingIntervalMinutes)
                        {
                            return;
                        }
                    }
                    // The time is stored before the request is made, so a post that then fails
                    // still holds back this client's login_success events for the next hour.
                    LastLoginTimes[clientId] = DateTime.Now;
                }
            }

            string endpointUrl = $"https://www.google-analytics.com/mp/collect?measurement_id={MeasurementId}&api_secret={ApiSecret}";

            // When parameters is given, the caller's own dictionary gets these two keys, and they
            // overwrite any entries of the same names.
            var params_ = parameters ?? new Dictionary<string, object>();
            params_["engagement_time_msec"] = 100;
            params_["user_id"] = GetUserId();

            // @params escapes the C# keyword so that the JSON key becomes params.
            var payload = new
            {
                client_id = clientId,
                events = new[]
                {
                    new
                    {
                        name = eventName,
                        @params = params_
                    }
                }
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload),
                Encoding.UTF8, "application/json");

            // A failing status code does not throw, but an exception from the request itself
            // reaches the caller.
            var response = await httpClient.PostAsync(endpointUrl, content);
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// A new GUID is generated only while the setting is null or whitespace, and it is saved at
        /// once so the same id is returned on later runs.
        /// </summary>
        public static string GetClientId()
        {
            if (string.IsNullOrWhiteSpace(Properties.Settings.Default.GAClientId))
            {
                Properties.Settings.Default.GAClientId = Guid.NewGuid().ToString();
                Properties.Settings.Default.Save();
            }
            return Properties.Settings.Default.GAClientId;
        }
    }
}
