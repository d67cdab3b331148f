/*
 * Keeps one channel's server, password and local port, and Start launches ss-local with them as
 * arguments. Start blocks until the local port accepts connections, or throws when the process
 * exits or 10 seconds pass. DisconnectAllConnections only kills the process and keeps the
 * reference. Stop also waits up to five seconds, disposes the process and clears the field.
 */
namespace Shadowsocks.Controller
{
    /// <summary>普通模式的一个通道：ss-local 在本地端口提供 SOCKS5（含 UDP 转发），连到节点。</summary>
    public class ShadowsocksController
    {
        private const string Method = "chacha20-ietf-poly1305";
        private readonly string _serverIP;
        private readonly ushort _serverPort;
        private readonly string _password;
        private readonly int _localPort;
        private ClientProcess _client;

        public ShadowsocksController(string serverIP, ushort serverPort, string password, int localPort)
        {
            _serverIP = serverIP;
            _serverPort = serverPort;
            _password = password;
            _localPort = localPort;
        }

        public void Start()
        {
            _client = ClientProcess.Start("ss-local",
                $"-s {_serverIP} -p {_serverPort} -k {ClientProcess.Quote(_password)} -m {Method} -b 127.0.0.1 -l {_localPort} -u",
                _localPort, false);
        }

        /// <summary>结束 ss-local，它转发的连接随之全部断开。</summary>
        public void DisconnectAllConnections()
        {
            _client?.Kill();
        }

        public void Stop()
        {
            _client?.Stop();
            _client = null;
        }
    }
}
