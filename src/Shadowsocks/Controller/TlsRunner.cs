/*
 * Writes a JSON config for each named channel into the temp folder and starts trojan with it
 * through ClientProcess.Run, which first stops any client of the same name. Host and password pass
 * through Quote, so quotes or backslashes in them keep the JSON valid. The host also serves as the
 * SNI name, with certificate checking on. StopAll ends every channel in the shared static
 * dictionary.
 */
using System.Collections.Generic;
using System.IO;

namespace Shadowsocks.Controller
{
    /// <summary>TCP 加速协议：每个通道一个 trojan 客户端（TLS），在本地端口提供 SOCKS5。</summary>
    public static class TlsRunner
    {
        private static readonly Dictionary<string, ClientProcess> Clients = new Dictionary<string, ClientProcess>();

        public static void Start(string name, string host, int port, string password, int localPort, bool showWindow)
        {
            string config = Path.Combine(Path.GetTempPath(), $"pridenor_tls_{name}.json");
            File.WriteAllText(config,
                "{\n" +
                "  \"run_type\": \"client\",\n" +
                "  \"local_addr\": \"127.0.0.1\",\n" +
                $"  \"local_port\": {localPort},\n" +
                $"  \"remote_addr\": {ClientProcess.Quote(host)},\n" +
                $"  \"remote_port\": {port},\n" +
                $"  \"password\": [{ClientProcess.Quote(password)}],\n" +
                $"  \"ssl\": {{ \"verify\": true, \"sni\": {ClientProcess.Quote(host)} }}\n" +
                "}\n");
            ClientProcess.Run(Clients, name, "trojan", $"-c \"{config}\"", localPort, showWindow);
        }

        public static bool StopAll()
        {
            return ClientProcess.StopAll(Clients);
        }
    }
}
