/*
 * Sends the three proxy actions through one shared poster. Each public method builds an anonymous
 * JSON body and passes it, with the URL from the subclass's ActionsUrl, to PostActionAsync, and
 * treats a non-null reply as success. ChangeIp and SetAutoChangeIP then copy fields from the
 * reply's "proxy" object onto the given Proxy. PostActionAsync reads the bearer token from
 * BuyDetailProxyUSAViewModel and returns null on a missing token, a non-success status or an
 * exception, showing a message box only when asked.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObsaVan.Models;

namespace ObsaVan.ViewModels
{
    /// <summary>
    /// The vendor actions on one proxy (change IP now, auto change IP, auto renew), posted to
    /// /proxy/{type}/actions of the proxy's product; the screen names that URL.
    /// </summary>
    public abstract class BaseChangeIpProxy
    {
        /// <summary>
        /// Supplies the full actions URL for a proxy id; every action in this class posts to it.
        /// </summary>
        protected abstract string ActionsUrl(string uId);

        public async Task<bool> ChangeIp(Proxy proxy, string location, bool showMessage)
        {
            // A missing proxy or id fails with no request and no message, even when showMessage is
            // set.
            if (proxy == null || string.IsNullOrEmpty(proxy.UId))
                return false;
            // A null location is sent as an empty string, so the body always carries the field.
            var reply = await PostActionAsync(ActionsUrl(proxy.UId),
                new { uId = proxy.UId, actionType = "changeIP", data = new { location = location ?? "" } }, showMessage);
            // The action can succeed without a proxy object in the reply; the Proxy then stays as
            // it was and true is still returned.
            if (reply?["proxy"] is JObject newProxy)
            {
                // Each field keeps its current value when the reply omits it, so a partial reply
                // never blanks an address.
                proxy.Ip = newProxy["ip"]?.ToString() ?? proxy.Ip;
                proxy.InternalIp = newProxy["internalIp"]?.ToString() ?? proxy.InternalIp;
            }
            return reply != null;
        }

        /// <summary>
        /// Always shows the server's message, unlike the other two actions.
        /// </summary>
        public async Task<bool> SetAutoChangeIP(string uId, int seconds, Proxy proxy)
        {
            // Zero or fewer seconds turns auto change off while still sending the number: 300
            // sends true and 300, and 0 sends false and 0.
            var reply = await PostActionAsync(ActionsUrl(uId),
                new { uId, actionType = "settings", changeIP = new { autoChangeIP = seconds > 0, setTimeAutoChangeIP = seconds } }, true);
            if (reply != null && proxy != null)
            {
                // Prefers the interval echoed by the server and falls back to the requested
                // seconds when the reply lacks it.
                proxy.SetTimeAutoChangeIP = reply["proxy"]?["setTimeAutoChangeIP"]?.ToObject<int>() ?? seconds;
            }
            return reply != null;
        }

        public async Task<bool> ToggleAutoRenewAsync(string uId, bool autoRenew, bool showMessage)
        {
            var reply = await PostActionAsync(ActionsUrl(uId), new { action = "setAutoRenew", uId, auto_renew = autoRenew }, showMessage);
            return reply != null;
        }

        /// <summary>
        /// Posts a proxy action with this login's token. Returns the reply when its status is
        /// "success", otherwise null; the server's message is shown when showMessage is set.
        /// </summary>
        internal static async Task<JObject> PostActionAsync(string url, object body, bool showMessage)
        {
            string message;
            try
            {
                // The token lookup sits inside the try, so a failure there is also reported as the
                // error message.
                string token = BuyDetailProxyUSAViewModel.GetAuthToken();
                if (string.IsNullOrEmpty(token))
                {
                    message = "Không tìm thấy token xác thực.";
                }
                else
                {
                    using var client = new HttpClient();
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    // A body that is not JSON throws here and ends in the catch as an error
                    // message.
                    var reply = JObject.Parse(await response.Content.ReadAsStringAsync());
                    message = reply["message"]?.ToString();
                    // Only the literal status "success" counts; an HTTP success code with any
                    // other status falls through to the error path.
                    if (reply["status"]?.ToString() == "success")
                    {
                        if (showMessage)
                            MessageBox.Show(message ?? "Thành công!", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Information);
                        return reply;
                    }
                }
            }
            catch (Exception ex)
            {
                message = "Lỗi: " + ex.Message;
            }
            // Reached on a missing token, a non-success status or an exception; a null message
            // falls back to the generic failure text.
            if (showMessage)
                MessageBox.Show(message ?? "Thao tác thất bại, vui lòng thử lại.", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
    }
}
