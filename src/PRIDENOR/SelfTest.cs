/*
 * Runs two checks in order, first the Proxy_game.srn_init call and then a round trip through a PAC
 * server on local ports, and prints one result line for each plus a summary. Check turns a false
 * result or any exception into a count of one, so a failing check never stops the next one.
 */
using System;
using System.Net;
using Shadowsocks.Controller;

namespace PRIDENOR
{
    /// <summary>命令行自检：每项一行，全部通过返回 0，否则返回 1。</summary>
    internal static class SelfTest
    {
        public static int Run()
        {
            int failed = 0;
            failed += Check("驱动接口", () => Proxy_game.srn_init());
            failed += Check("PAC 服务", () =>
            {
                Hysteria2PacServer pac = new Hysteria2PacServer();
                // The PAC script names proxy port 61997 and is served on port 62007, so the check
                // passes only if the downloaded text holds that exact SOCKS5 entry.
                pac.Start(61997, 62007);
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        return web.DownloadString(pac.PacUrl).Contains("SOCKS5 127.0.0.1:61997");
                    }
                }
                finally
                {
                    pac.Stop();
                }
            });
            Console.WriteLine(failed == 0 ? "自检通过" : $"自检失败: {failed} 项");
            return failed == 0 ? 0 : 1;
        }

        private static int Check(string name, Func<bool> check)
        {
            string detail;
            bool passed;
            try
            {
                passed = check();
                detail = passed ? "通过" : "失败";
            }
            catch (Exception ex)
            {
                passed = false;
                detail = "失败: " + ex.Message;
            }
            Console.WriteLine($"{name}: {detail}");
            return passed ? 0 : 1;
        }
    }
}
