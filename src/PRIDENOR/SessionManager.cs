/*
 * Sends three kinds of GET request to session.php under the given base URL, each with an action,
 * the escaped user and device ids and optional extra query text. Adding succeeds only when the
 * trimmed body is exactly "OK", and a check only when it is "valid"; any other body gives false. A
 * non-success status or a network failure throws instead.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PRIDENOR
{
    /// <summary>账号服务的会话接口：每个账号同一时间只在一台设备上有效。</summary>
    public class SessionManager
    {
        /// <summary>
        /// One client is shared by all instances, so a request that hangs fails after 10 seconds.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly string baseUrl;

        public SessionManager(string baseUrl)
        {
            this.baseUrl = baseUrl;
        }

        public async Task<bool> AddSessionAsync(string userId, string deviceId)
        {
            return (await SendAsync("add", userId, deviceId, "")).Trim() == "OK";
        }

        /// <summary>网络失败时抛出异常，由调用方计数。</summary>
        public async Task<bool> CheckSessionAsync(string userId, string deviceId)
        {
            return (await SendAsync("check", userId, deviceId, "")).Trim() == "valid";
        }

        public Task UpdateAccelerationStatusWithHashedIdAsync(string userId, string deviceId, bool accelerating)
        {
            return SendAsync("status", userId, deviceId, accelerating ? "&accelerating=1" : "&accelerating=0");
        }

        private async Task<string> SendAsync(string action, string userId, string deviceId, string extra)
        {
            string url = $"{baseUrl}/session.php?action={action}&id={Uri.EscapeDataString(userId)}&device={Uri.EscapeDataString(deviceId)}{extra}";
            using (HttpResponseMessage response = await httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
