using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Shadowsocks.Controller;
using Xunit;

namespace PRIDENOR.Tests
{
    public class SystemTests
    {
        [Fact]
        public void Ipv6SwitchesChangeRegistryAndRestartOnlyOnOk()
        {
            string shutdownLog = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", shutdownLog);
            Ui.Run(async () =>
            {
                var answer = Ui.AnswerModal();
                IPV6Manager.DisableIPV6();
                Assert.Equal("是否重启?", await answer);
                Assert.False(IPV6Manager.IsIPV6Enabled());
                Assert.Equal("shutdown -r -t 1", File.ReadAllText(shutdownLog).Trim());

                answer = Ui.AnswerModal("cancel");
                IPV6Manager.EnableIPV6();
                await answer;
                Assert.True(IPV6Manager.IsIPV6Enabled());
                Assert.Single(File.ReadAllLines(shutdownLog));
            });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters"))
            {
                key.SetValue("DisabledComponents", 254, RegistryValueKind.DWord);
                Assert.True(IPV6Manager.IsIPV6Enabled());
                key.DeleteValue("DisabledComponents");
            }
        }

        [Fact]
        public void TrackerNamesOwnerOfLocalConnectionsAndGameNameForms()
        {
            var self = Process.GetCurrentProcess();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var tcp = new TcpClient())
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var anyUdp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                tcp.Connect((IPEndPoint)listener.LocalEndpoint);
                using (var tracker = new TcpConnectionTracker(new[] { self.ProcessName.ToUpperInvariant() + ".EXE" }))
                {
                    Assert.Equal(((uint)self.Id, self.ProcessName, true), tracker.GetProcessFromConnection((IPEndPoint)tcp.Client.LocalEndPoint));
                    Assert.Equal((uint)self.Id, tracker.GetProcessFromConnection((IPEndPoint)udp.Client.LocalEndPoint, true).processId);
                    int anyPort = ((IPEndPoint)anyUdp.Client.LocalEndPoint).Port;
                    Assert.Equal((uint)self.Id, tracker.GetProcessFromConnection(new IPEndPoint(IPAddress.Loopback, anyPort), true).processId);
                    Assert.Equal((0u, "unknown", false), tracker.GetProcessFromConnection(new IPEndPoint(IPAddress.Loopback, 1)));
                }
                using (var tracker = new TcpConnectionTracker(new[] { self.ProcessName }))
                    Assert.True(tracker.GetProcessFromConnection((IPEndPoint)tcp.Client.LocalEndPoint).isGame);
                using (var tracker = new TcpConnectionTracker(new[] { "other.exe" }))
                    Assert.False(tracker.GetProcessFromConnection((IPEndPoint)tcp.Client.LocalEndPoint).isGame);
            }
            listener.Stop();
        }
    }
}
