/*
 * Gives the login form a GET helper that returns the response body as text and throws on a
 * non-success status; one static client serves every instance.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace PRIDENOR
{
    public partial class 用户登录
    {
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>GET 请求，返回响应正文；状态码不是成功时抛出异常。</summary>
        private async Task<string> GetAsync(string url)
        {
            using (HttpResponseMessage response = await httpClient.GetAsync(url))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
