/*
 * Serves one fixed PAC script over HTTP on a loopback port. A background task answers requests one
 * at a time with the same body for every path. Start builds the body for the proxy port, starts
 * the listener and sets PacUrl. Stop closes the listener, which makes the pending GetContextAsync
 * throw and ends the loop.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Shadowsocks.Controller
{
    /// <summary>在 127.0.0.1 上提供 PAC 文件：流量先走本地 SOCKS5 通道，失败则直连。</summary>
    public class Hysteria2PacServer
    {
        private HttpListener _listener;

        public string PacUrl { get; private set; }

        public void Start(int proxyPort, int pacPort)
        {
            byte[] body = Encoding.UTF8.GetBytes(
                "function FindProxyForURL(url, host) {\n    return \"SOCKS5 127.0.0.1:" + proxyPort + "; DIRECT\";\n}\n");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{pacPort}/");
            listener.Start();
            _listener = listener;
            // Any path gets the script, so /proxy.pac only completes the advertised URL.
            PacUrl = $"http://127.0.0.1:{pacPort}/proxy.pac";
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    context.Response.ContentType = "application/x-ns-proxy-autoconfig";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Stop()
        {
            _listener?.Close();
            _listener = null;
        }
    }
}
