/*
 * Writes a YAML config for each named channel into the temp folder, holding the quoted server
 * address, the password and the local SOCKS5 listen address. It then starts hysteria with that
 * config through ClientProcess.Run, which first stops any client already running under the same
 * name. All channels share one static dictionary, so StopAll ends them all together.
 */
using System.Collections.Generic;
using System.IO;

namespace Shadowsocks.Controller
{
    /// <summary>UDP 加速协议：每个通道一个 hysteria 客户端，在本地端口提供 SOCKS5。</summary>
    public static class Hysteria2Runner
    {
        private static readonly Dictionary<string, ClientProcess> Clients = new Dictionary<string, ClientProcess>();

        public static void Start(string name, string host, int port, string password, int localPort, bool showWindow)
        {
            string config = Path.Combine(Path.GetTempPath(), $"pridenor_hysteria_{name}.yaml");
            File.WriteAllText(config,
                $"server: {ClientProcess.Quote(host + ":" + port)}\n" +
                $"auth: {ClientProcess.Quote(password)}\n" +
                $"socks5:\n  listen: 127.0.0.1:{localPort}\n");
            ClientProcess.Run(Clients, name, "hysteria", $"client -c \"{config}\"", localPort, showWindow);
        }

        /// <summary>返回值即“干净停止”标记：全部客户端都已退出。</summary>
        public static bool StopAll()
        {
            return ClientProcess.StopAll(Clients);
        }
    }
}
