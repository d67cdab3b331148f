using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PRIDENOR.Tests
{
    /// <summary>
    /// The chart is 800 × 600: samples sit 90 + i × 710 / 299 px from the left; the latency band
    /// spans y 30..312 and the speed band y 342..570.
    /// </summary>
    public class ChartTests
    {
        private static void WithChart(System.Action<LatencyChart> body)
        {
            Ui.Run(async () =>
            {
                using (var form = new Form { ClientSize = new Size(800, 600) })
                {
                    var chart = new LatencyChart { Dock = DockStyle.Fill };
                    form.Controls.Add(chart);
                    form.Show();
                    await Task.Yield();
                    body(chart);
                }
            });
        }

        private static string Hover(LatencyChart chart, int x, int y)
        {
            typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(chart, new object[] { new MouseEventArgs(MouseButtons.None, 0, x, y, 0) });
            Control tip = Ui.Get<Control>(Ui.Get<ToolTip>(chart, "toolTip"), "tooltip_window");
            return tip.Visible ? tip.Text : "";
        }

        [Fact]
        public void ChartShowsLatencyLossAndSpeedWithHoverTips()
        {
            WithChart(chart =>
            {
                chart.AddLatency(50);
                chart.AddLatency(-1);
                chart.AddLatency(70);
                chart.AddUploadSpeed(1048576);
                chart.AddDownloadSpeed(0);
                Assert.Equal(60, chart.GetAverageLatency());
                // Scale 40..80 ms: 50 ms is a quarter up the band; the loss dot sits at its top.
                Assert.EndsWith("本地延迟: 50 ms", Hover(chart, 90, 241));
                Assert.EndsWith("本地延迟: 丢包", Hover(chart, 92, 35));
                Assert.EndsWith("上传速度: 10.00 Mbps", Hover(chart, 90, 342));
                Assert.EndsWith("下载速度: 0.00 Kbps", Hover(chart, 90, 570));
                Assert.Equal("", Hover(chart, 400, 100));
                chart.ClearLatencies();
                Assert.Equal(0, chart.GetAverageLatency());
            });
        }

        [Fact]
        public void HoverUsesPaintScaleWhileGameSeriesIsHidden()
        {
            WithChart(chart =>
            {
                chart.AddGameLatency(1000);
                chart.AddLatency(50);
                // Only the local series counts: scale 40..60 ms puts 50 ms mid-band.
                Assert.EndsWith("本地延迟: 50 ms", Hover(chart, 90, 171));
                chart.ShowGameLatency = true;
                Assert.Equal("", Hover(chart, 90, 171));
            });
        }

        [Fact]
        public void SeriesKeepTheNewest300Points()
        {
            WithChart(chart =>
            {
                chart.AddLatency(1000);
                for (int i = 0; i < 300; i++) chart.AddLatency(10);
                Assert.Equal(10, chart.GetAverageLatency());
            });
        }

        [Fact]
        public void SpeedUnitsFollowTheScaledValue()
        {
            MethodInfo format = typeof(LatencyChart).GetMethod("FormatBytes", BindingFlags.NonPublic | BindingFlags.Instance);
            WithChart(chart =>
            {
                Assert.Equal("500.00 Kbps", format.Invoke(chart, new object[] { 52428.8 }));
                Assert.Equal("10.00 Mbps", format.Invoke(chart, new object[] { 1048576.0 }));
                Assert.Equal("1.00 Gbps", format.Invoke(chart, new object[] { 104857600.0 }));
            });
        }
    }
}
