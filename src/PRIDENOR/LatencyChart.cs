/*
 * Draws a live two-band chart as a WinForms control. The upper band plots local latency, and game
 * latency when ShowGameLatency is set, on one shared scale. The lower band plots upload and
 * download speed on a scale that starts at zero. Callers push samples through the Add methods,
 * each of which appends to a rolling list of at most 300 entries and requests a repaint. OnPaint
 * and the mouse handler both take the same lock, recompute the same region bounds and scales from
 * the current lists, and map sample index to x and value to y, so a hovered point matches the
 * drawn one. Negative latency values mark lost samples: they are left off the curves and shown as
 * dots in a row at the top of the latency band.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace PRIDENOR
{
    public class LatencyChart : Control
    {
        /// <summary>
        /// Capacity of each rolling list and also the divisor for x spacing. Slots are spread as if
        /// 300 points were present, so a short series fills only the left part of the plot instead
        /// of stretching. Example: a 688-pixel-wide control gives xStep = (688 − 70 − 20) / 299 =
        /// 2, so index 0 sits at x = 90 and index 10 at x = 110.
        /// </summary>
        private const int MaxPoints = 300;
        /// <summary>
        /// Together with TextPadding this sets the plot's left edge at x = 90, while tick labels
        /// start at x = 20.
        /// </summary>
        private const int YAxisLabelWidth = 70;  // Y Axis fixed label width
        private const int TopBottomPadding = 30;
        private const int TextPadding = 20;      // Right text padding
        /// <summary>
        /// The gap is split evenly around the dashed divider, which is drawn at its middle.
        /// </summary>
        private const int RegionGap = 30;        // Vertical gap between latency and speed regions
        private const float LatencyRegionRatio = 0.55f; // Upper latency chart occupies 55%, lower speed chart 45%
        /// <summary>
        /// Backing field read by SetInitialTheme and by every draw method to pick light or dark
        /// colors.
        /// </summary>
        private bool isDarkMode;
        /// <summary>
        /// A negative Latency in this rolling series marks a lost sample rather than a measurement.
        /// </summary>
        private List<LatencyData> latencies = new List<LatencyData>();
        /// <summary>
        /// Filled by AddGameLatency whatever ShowGameLatency says. The flag only controls whether
        /// this series is drawn, scaled, shown in the legend and hit-tested.
        /// </summary>
        private List<LatencyData> gameLatencies = new List<LatencyData>();
        private List<SpeedData> uploadSpeeds = new List<SpeedData>();   // Upload speed
        private List<SpeedData> downloadSpeeds = new List<SpeedData>(); // Download speed
        /// <summary>
        /// One tooltip reused for all hover text; the mouse handler either shows it near the cursor
        /// or hides it.
        /// </summary>
        private ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Guards every read and write of the four lists, so an Add call cannot change a list while
        /// paint or hit testing enumerates it. C# locks are reentrant, which lets the legend code
        /// call GetAverageLatency while OnPaint already holds this lock.
        /// </summary>
        private readonly object latenciesLock = new object();
        public bool IsDarkMode
        {
            get => isDarkMode;
            set
            {
                // Only a real change reapplies colors and repaints; assigning the current value
                // does nothing.
                if (isDarkMode != value)
                {
                    isDarkMode = value;
                    SetInitialTheme();
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Loss dots for the two latency series sit in separate rows near the top of the latency
        /// band. Local dots start at top + 2 and game dots at top + 13, so with 6-pixel dots the
        /// rows (2–8 and 13–19) do not overlap.
        /// </summary>
        private const float LossDotOffsetLocal = 2f;
        private const float LossDotOffsetGame = 13f;
        private const int LossDotSize = 6;
        /// <summary>
        /// A plain auto-property: changing it does not invalidate, so the chart reflects it only on
        /// the next repaint, such as the one the next added sample triggers.
        /// </summary>
        public bool ShowGameLatency { get; set; }

        public LatencyChart()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker from frequent
            // Invalidate calls. UserPaint makes OnPaint responsible for drawing everything, and
            // UpdateStyles makes the new styles take effect.
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.UserPaint, true);
            UpdateStyles();

            MouseMove += LatencyChart_MouseMove;
            
            // isDarkMode is still false here, so the control starts in the light theme.
            SetInitialTheme();
        }
        
        /// <summary>
        /// Sets only the control's BackColor and ForeColor; the draw methods pick their own grid,
        /// text and legend colors from IsDarkMode directly.
        /// </summary>
        private void SetInitialTheme()
        {
            if (IsDarkMode)
            {
                BackColor = Color.FromArgb(31, 31, 31);
                ForeColor = Color.White;
            }
            else
            {
                BackColor = Color.White;
                ForeColor = Color.Black;
            }
            Invalidate();
        }

        /// <summary>
        /// When the list already holds 300 entries, the oldest is dropped before appending. Every
        /// existing sample then shifts one index, and so one xStep, to the left on screen. The
        /// timestamp is taken at insertion rather than supplied by the caller, and Invalidate is
        /// called after the lock is released.
        /// </summary>
        public void AddLatency(double latency)
        {
            lock (latenciesLock)
            {
                // If the number of data points exceeds the maximum, remove the oldest one
                if (latencies.Count >= MaxPoints)
                {
                    latencies.RemoveAt(0);
                }
                latencies.Add(new LatencyData { Timestamp = DateTime.Now, Latency = latency });
            }
            
            Invalidate();
        }
        
        /// <summary>
        /// Same rolling rule as AddLatency, applied to the game series; negative values likewise
        /// mark loss.
        /// </summary>
        public void AddGameLatency(double latency)
        {
            lock (latenciesLock)
            {
                if (gameLatencies.Count >= MaxPoints)
                {
                    gameLatencies.RemoveAt(0);
                }
                gameLatencies.Add(new LatencyData { Timestamp = DateTime.Now, Latency = latency });
            }
            Invalidate();
        }
        
        // Add upload speed data
        public void AddUploadSpeed(double speed)
        {
            // Values are stored as bytes per second, the unit FormatBytes converts from, and the
            // list is capped at 300 like the latency lists.
            lock (latenciesLock)
            {
                if (uploadSpeeds.Count >= MaxPoints)
                {
                    uploadSpeeds.RemoveAt(0);
                }
                uploadSpeeds.Add(new SpeedData { Timestamp = DateTime.Now, Speed = speed });
            }
            Invalidate();
        }
        
        // Add download speed data
        public void AddDownloadSpeed(double speed)
        {
            lock (latenciesLock)
            {
                if (downloadSpeeds.Count >= MaxPoints)
                {
                    downloadSpeeds.RemoveAt(0);
                }
                downloadSpeeds.Add(new SpeedData { Timestamp = DateTime.Now, Speed = speed });
            }
            
            Invalidate();
        }
        /// <summary>
        /// Empties all four series under one lock, so a paint never sees some series cleared and
        /// others not. With every list empty, OnPaint draws only the background.
        /// </summary>
        public void ClearLatencies()
        {
            lock (latenciesLock)
            {
                latencies.Clear();
                gameLatencies.Clear();
                uploadSpeeds.Clear();
                downloadSpeeds.Clear();
            }
            Invalidate();
        }

        /// <summary>
        /// Split the client area into latency region (upper) and speed region (lower); returns boundaries of both regions
        /// </summary>
        private void GetRegionBounds(out float latencyTop, out float latencyHeight, out float speedTop, out float speedHeight)
        {
            // Example for a 400-pixel-high control: avail = 340, latencyHeight = 340 × 0.55 − 15 =
            // 172 and speedHeight = 340 × 0.45 − 15 = 138. Then latencyTop = 30 and speedTop = 30
            // + 172 + 30 = 232, so the speed band ends at 370 and leaves 30 pixels below. Very
            // short controls give negative heights, which DrawCurve rejects.
            float avail = ClientSize.Height - TopBottomPadding * 2;
            latencyHeight = avail * LatencyRegionRatio - RegionGap / 2f;
            speedHeight = avail * (1f - LatencyRegionRatio) - RegionGap / 2f;
            latencyTop = TopBottomPadding;
            speedTop = TopBottomPadding + latencyHeight + RegionGap;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Skips painting when the control is disposed, before its handle exists, or when it is
            // collapsed to zero size.
            if (IsDisposed || !IsHandleCreated || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

            try
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;

                lock (latenciesLock)
                {
                    // With no data at all, only the background is painted; no axes, divider or
                    // legends appear.
                    if (latencies.Count == 0 && gameLatencies.Count == 0 && uploadSpeeds.Count == 0 && downloadSpeeds.Count == 0)
                        return;

                    // Calculate X axis point spacing (rely on width calculation only, no data count assumption)
                    float xStep = (ClientSize.Width - YAxisLabelWidth - TextPadding) / (MaxPoints - 1f);

                    // Calculate upper latency region and lower speed region height and position
                    float latencyRegionTop, latencyRegionHeight, speedRegionTop, speedRegionHeight;
                    GetRegionBounds(out latencyRegionTop, out latencyRegionHeight, out speedRegionTop, out speedRegionHeight);

                    // ---------- Upper latency region (local + game overlay, same scale) ----------
                    double maxLocal = latencies.Count > 0 ? latencies.Max(l => l.Latency) + 10 : 0;
                    // The top of the scale is the largest raw value plus 10 ms of headroom, and
                    // the bottom is the smallest non-negative value minus 10, floored at 0; game
                    // values count only when shown. Example: local samples of 20–80 ms give max 90
                    // and min 10, a range of 80. With a 172-pixel band the scale is 2.15 px/ms, so
                    // 50 ms lands (50 − 10) × 2.15 = 86 pixels above the band bottom.
                    double maxGame = ShowGameLatency && gameLatencies.Count > 0 ? gameLatencies.Max(l => l.Latency) + 10 : 0;
                    double maxLatency = Math.Max(maxLocal, maxGame);
                    IEnumerable<double> localValues = latencies.Where(l => l.Latency >= 0).Select(l => l.Latency);
                    IEnumerable<double> gameValues = ShowGameLatency
                        ? gameLatencies.Where(l => l.Latency >= 0).Select(l => l.Latency)
                        : Enumerable.Empty<double>();
                    var allLatencyVals = localValues.Concat(gameValues).ToList();
                    double minLatency = allLatencyVals.Count > 0 ? Math.Max(0, allLatencyVals.Min() - 10) : 0;

                    float latencyRange = (float)(maxLatency - minLatency);
                    // A zero range gives a scale of 0, which puts every sample on the band's
                    // bottom line instead of dividing by zero.
                    float latencyYScale = latencyRange != 0 ? latencyRegionHeight / latencyRange : 0;

                    // Draw local latency curve (green)
                    DrawCurve(g, latencies.Select(l => l.Latency).ToList(), xStep, latencyYScale,
                        latencyRegionHeight, minLatency, latencyRegionTop, Color.FromArgb(0, 128, 0));

                    // Draw game latency curve (light green)
                    if (ShowGameLatency)
                    {
                        // Uses the same minLatency and latencyYScale as the local curve, so the
                        // two series are read against one axis.
                        DrawCurve(g, gameLatencies.Select(l => l.Latency).ToList(), xStep, latencyYScale,
                            latencyRegionHeight, minLatency, latencyRegionTop, Color.FromArgb(0, 200, 100));
                    }

                    // Draw latency region axis scale
                    DrawLatencyAxis(g, latencyRegionHeight, latencyRegionTop, minLatency, maxLatency);

                    // Draw latency region legend
                    DrawLatencyLegend(g, latencyRegionTop);

                    // Draw local packet loss dots (orange, positioned right at top of region)
                    DrawLossDots(g, latencies.Select(l => l.Latency).ToList(), xStep, latencyRegionTop + LossDotOffsetLocal, Color.Orange);
                    // Game loss dots get their own red row below the orange local row, so the two
                    // kinds of loss stay apart.
                    if (ShowGameLatency)
                    {
                        DrawLossDots(g, gameLatencies.Select(l => l.Latency).ToList(), xStep, latencyRegionTop + LossDotOffsetGame, Color.Red);
                    }

                    // ---------- Draw dividing line between latency region and speed region ----------
                    float dividerY = latencyRegionTop + latencyRegionHeight + RegionGap / 2f;
                    // Alpha 60 keeps the divider faint; it runs from x = 20, the label column, to
                    // the right padding.
                    using (Pen dividerPen = new Pen(Color.FromArgb(60, IsDarkMode ? Color.White : Color.Black)))
                    {
                        dividerPen.DashStyle = DashStyle.Dot;
                        dividerPen.DashPattern = new float[] { 2, 4 };
                        g.DrawLine(dividerPen, 20, dividerY, ClientSize.Width - TextPadding, dividerY);
                    }

                    // ---------- Lower speed region (dual-row: upload blue + download darkred, overlay drawing) ----------
                    double maxUpload = uploadSpeeds.Count > 0 ? uploadSpeeds.Max(s => s.Speed) : 0;
                    // The speed scale has no headroom and always starts at 0, so the fastest
                    // sample touches the top of the speed band.
                    double maxDownload = downloadSpeeds.Count > 0 ? downloadSpeeds.Max(s => s.Speed) : 0;
                    double maxSpeed = Math.Max(maxUpload, maxDownload);
                    double minSpeed = 0;

                    float speedRange = (float)(maxSpeed - minSpeed);
                    // As with latency, a zero range (no speed data, or only zeros) yields scale 0,
                    // leaves points on the bottom line and makes DrawSpeedAxis skip its ticks.
                    float speedYScale = speedRange != 0 ? speedRegionHeight / speedRange : 0;

                    // Draw upload speed curve (blue)
                    DrawCurve(g, uploadSpeeds.Select(s => s.Speed).ToList(), xStep, speedYScale,
                        speedRegionHeight, minSpeed, speedRegionTop, Color.Blue);

                    // Draw download speed curve (darkred)
                    DrawCurve(g, downloadSpeeds.Select(s => s.Speed).ToList(), xStep, speedYScale,
                        speedRegionHeight, minSpeed, speedRegionTop, Color.DarkRed);

                    // Draw speed region axis scale
                    DrawSpeedAxis(g, speedRegionHeight, speedRegionTop, minSpeed, maxSpeed);

                    // Draw speed region legend
                    DrawSpeedLegend(g, speedRegionTop);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps each non-negative value to a point, with x from its index and y measured up from
        /// the band bottom by (value − minYValue) × yScale. Negative values are skipped, so a loss
        /// leaves no dot, while the smoothed curve (tension 0.5) joins the points on either side. A
        /// single point gets a dot but no line, and points with NaN or infinite coordinates are
        /// dropped.
        /// </summary>
        private void DrawCurve(Graphics g, List<double> values, float xStep, float yScale,
            float regionHeight, double minYValue, float regionTop, Color color)
        {
            // regionHeight ≤ 0 happens when the control is too short for the padding and the gap.
            if (values.Count == 0 || regionHeight <= 0) return;

            var points = new List<PointF>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] < 0) continue;
                float x = i * xStep + YAxisLabelWidth + TextPadding;
                float y = regionTop + regionHeight - (float)((values[i] - minYValue) * yScale);
                if (!float.IsNaN(x) && !float.IsNaN(y) && !float.IsInfinity(x) && !float.IsInfinity(y))
                    points.Add(new PointF(x, y));
            }
            if (points.Count == 0) return;
            PointF[] pts = points.ToArray();

            using (GraphicsPath path = new GraphicsPath())
            {
                if (pts.Length > 1)
                    path.AddCurve(pts, 0.5f);
                using (Pen pen = new Pen(Color.FromArgb(128, color), 2))
                {
                    if (pts.Length > 1)
                        g.DrawPath(pen, path);
                }
            }
            // Each dot is 6 pixels wide, centered on its point, and semi-transparent like the
            // line.
            foreach (var p in pts)
            {
                using (Brush brush = new SolidBrush(Color.FromArgb(128, color)))
                    g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
            }
        }

        /// <summary>
        /// Draws a dot only at indexes whose value is negative, all in the fixed row dotY, using
        /// DrawCurve's x mapping so a loss dot lines up with the slot it marks. The ellipse's top
        /// edge is at dotY, so its center is at dotY + 3, the y the mouse handler tests.
        /// </summary>
        private void DrawLossDots(Graphics g, List<double> values, float xStep, float dotY, Color lossColor)
        {
            using (Brush lossBrush = new SolidBrush(Color.FromArgb(230, lossColor)))
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (values[i] < 0)
                    {
                        float x = i * xStep + YAxisLabelWidth + TextPadding;
                        if (!float.IsNaN(x) && !float.IsInfinity(x))
                            g.FillEllipse(lossBrush, x - LossDotSize / 2f, dotY, LossDotSize, LossDotSize);
                    }
                }
            }
        }

        /// <summary>
        /// Draws labels and dashed gridlines at the minimum, midpoint and maximum of the scale.
        /// With min 10 and max 90, the ticks read 10, 50 and 90 ms. Nothing is drawn when min and
        /// max coincide.
        /// </summary>
        private void DrawLatencyAxis(Graphics g, float regionHeight, float regionTop, double minLatency, double maxLatency)
        {
            if (maxLatency == minLatency) return;

            // Three ticks: minimum, middle and maximum
            double midLatency = (maxLatency + minLatency) / 2;
            double[] yAxisValues = { minLatency, midLatency, maxLatency };

            using (Font font = new Font("Microsoft YaHei UI", 9))
            {
                foreach (double value in yAxisValues)
                {
                    string label = value.ToString("F0") + " ms";
                    SizeF textSize = g.MeasureString(label, font);
                    // Tick y uses the same mapping as DrawCurve, so the max tick sits at the band
                    // top and the min tick at its bottom.
                    float range = (float)(maxLatency - minLatency);
                    float y = range != 0
                        ? regionTop + regionHeight - (float)((value - minLatency) * (regionHeight / range))
                        : regionTop + regionHeight / 2;

                    if (!float.IsNaN(y) && !float.IsInfinity(y))
                    {
                        // Draw tick label at the left edge
                        using (Brush brush = new SolidBrush(Color.FromArgb(128, IsDarkMode ? Color.White : Color.Black)))
                            g.DrawString(label, font, brush, 20, y - textSize.Height / 2);

                        // Draw gridline
                        float clampedY = Math.Max(regionTop, Math.Min(regionTop + regionHeight, y));
                        // The gridline uses the clamped y, kept within the band, and starts at the
                        // plot's left edge (x = 90) so it does not cross the labels.
                        using (Pen pen = new Pen(Color.FromArgb(50, IsDarkMode ? Color.White : Color.Black)))
                        {
                            pen.DashStyle = DashStyle.Dash;
                            pen.DashPattern = new float[] { 3, 3 };
                            g.DrawLine(pen, YAxisLabelWidth + TextPadding, clampedY, ClientSize.Width - TextPadding, clampedY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same three-tick layout as the latency axis, but the labels come from FormatBytes. Here
        /// minSpeed is always 0, so the ticks sit at 0, half the peak and the peak.
        /// </summary>
        private void DrawSpeedAxis(Graphics g, float regionHeight, float regionTop, double minSpeed, double maxSpeed)
        {
            if (maxSpeed == minSpeed) return;

            // Three ticks: minimum, middle and maximum
            double midSpeed = (maxSpeed + minSpeed) / 2;
            double[] yAxisValues = { minSpeed, midSpeed, maxSpeed };

            using (Font font = new Font("Microsoft YaHei UI", 9))
            {
                foreach (double value in yAxisValues)
                {
                    string label = FormatBytes(value);
                    SizeF textSize = g.MeasureString(label, font);
                    float range = (float)(maxSpeed - minSpeed);
                    float y = range != 0
                        ? regionTop + regionHeight - (float)((value - minSpeed) * (regionHeight / range))
                        : regionTop + regionHeight / 2;

                    if (!float.IsNaN(y) && !float.IsInfinity(y))
                    {
                        using (Brush brush = new SolidBrush(Color.FromArgb(128, IsDarkMode ? Color.White : Color.Black)))
                            g.DrawString(label, font, brush, 20, y - textSize.Height / 2);

                        float clampedY = Math.Max(regionTop, Math.Min(regionTop + regionHeight, y));
                        using (Pen pen = new Pen(Color.FromArgb(50, IsDarkMode ? Color.White : Color.Black)))
                        {
                            pen.DashStyle = DashStyle.Dash;
                            pen.DashPattern = new float[] { 3, 3 };
                            g.DrawLine(pen, YAxisLabelWidth + TextPadding, clampedY, ClientSize.Width - TextPadding, clampedY);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a legend box at the top right of the latency band showing average, minimum and
        /// maximum, each over non-negative samples only, so losses neither count as 0 nor pull the
        /// minimum down. With the game series shown, it draws two lines in a smaller font with a
        /// swatch per line, the second swatch offset by the first line's measured height; otherwise
        /// it draws one larger line. It runs while OnPaint holds the lock.
        /// </summary>
        private void DrawLatencyLegend(Graphics g, float regionTop)
        {
            double avgLatency = GetAverageLatency();
            var validLocal = latencies.Where(l => l.Latency >= 0).Select(l => l.Latency).ToList();
            double localMin = validLocal.Count > 0 ? validLocal.Min() : 0;
            double localMax = validLocal.Count > 0 ? validLocal.Max() : 0;

            Color boardColor = IsDarkMode ? Color.Black : Color.White;
            Color textColor = IsDarkMode ? Color.White : Color.Black;

            if (ShowGameLatency)
            {
                double avgGameLatency = GetAverageGameLatency();
                var validGame = gameLatencies.Where(l => l.Latency >= 0).Select(l => l.Latency).ToList();
                double gameMin = validGame.Count > 0 ? validGame.Min() : 0;
                double gameMax = validGame.Count > 0 ? validGame.Max() : 0;

                string localText = $"本地延迟: {avgLatency:F2} ms  最小: {localMin:F2}  最大: {localMax:F2}";
                string gameText = $"游戏延迟: {avgGameLatency:F2} ms  最小: {gameMin:F2}  最大: {gameMax:F2}";
                string legendText = localText + "\n" + gameText;
                using (Font font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold))
                {
                    SizeF textSize = g.MeasureString(legendText, font);
                    SizeF localSize = g.MeasureString(localText, font);
                                        // x = width − text width − 60 right-aligns the box with a
                                        // margin. The background starts 20 pixels further left to
                                        // take in the color swatch at x − 15.
                                        float x = ClientSize.Width - textSize.Width - TextPadding - 40;
                    float y = regionTop + 5;
                    using (Brush bgBrush = new SolidBrush(Color.FromArgb(150, boardColor)))
                        g.FillRectangle(bgBrush, x - 20, y - 3, textSize.Width + 28, textSize.Height + 6);
                    using (Brush greenBrush = new SolidBrush(Color.FromArgb(0, 128, 0)))
                        g.FillRectangle(greenBrush, x - 15, y + 3, 10, 10);
                    using (Brush cyanBrush = new SolidBrush(Color.FromArgb(0, 200, 100)))
                        g.FillRectangle(cyanBrush, x - 15, y + localSize.Height + 3, 10, 10);
                    using (Brush textBrush = new SolidBrush(textColor))
                        g.DrawString(legendText, font, textBrush, x, y);
                }
                // Returns so the single-line legend below is not drawn on top of the two-line one.
                return;
            }
            
            string t = $"延迟: {avgLatency:F2} ms  最小: {localMin:F2}  最大: {localMax:F2}";
            using (Font font = new Font("Microsoft YaHei UI", 12, FontStyle.Bold))
            {
                SizeF textSize = g.MeasureString(t, font);
                float x = ClientSize.Width - textSize.Width - TextPadding - 40;
                float y = regionTop + 5;
                using (Brush bgBrush = new SolidBrush(Color.FromArgb(150, boardColor)))
                    g.FillRectangle(bgBrush, x - 20, y - 3, textSize.Width + 28, textSize.Height + 6);
                using (Brush greenBrush = new SolidBrush(Color.FromArgb(0, 128, 0)))
                    g.FillRectangle(greenBrush, x - 15, y + 4, 12, 12);
                using (Brush textBrush = new SolidBrush(textColor))
                    g.DrawString(t, font, textBrush, x, y);
            }
        }

        /// <summary>
        /// Draws the speed legend at the top right of the speed band. Averages include every speed
        /// sample, zeros included, and both the averages and the peaks are formatted with
        /// FormatBytes.
        /// </summary>
        private void DrawSpeedLegend(Graphics g, float regionTop)
        {
            double avgUpload = GetAverageSpeed(uploadSpeeds);
            double avgDownload = GetAverageSpeed(downloadSpeeds);
            double maxUpload = uploadSpeeds.Count > 0 ? uploadSpeeds.Max(s => s.Speed) : 0;
            double maxDownload = downloadSpeeds.Count > 0 ? downloadSpeeds.Max(s => s.Speed) : 0;

            string uploadText = $"平均上传速度: {FormatBytes(avgUpload)}  最大: {FormatBytes(maxUpload)}";
            string downloadText = $"平均下载速度: {FormatBytes(avgDownload)}  最大: {FormatBytes(maxDownload)}";
            string legendText = uploadText + "\n" + downloadText;

            using (Font font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold))
            {
                SizeF textSize = g.MeasureString(legendText, font);
                SizeF uploadLineSize = g.MeasureString(uploadText, font);
                float x = ClientSize.Width - textSize.Width - TextPadding - 40;
                float y = regionTop + 5;
                Color boardColor = IsDarkMode ? Color.Black : Color.White;
                Color textColor = IsDarkMode ? Color.White : Color.Black;

                using (Brush bgBrush = new SolidBrush(Color.FromArgb(150, boardColor)))
                    g.FillRectangle(bgBrush, x - 20, y - 3, textSize.Width + 28, textSize.Height + 6);
                using (Brush blueBrush = new SolidBrush(Color.Blue))
                    g.FillRectangle(blueBrush, x - 15, y + 3, 10, 10);
                using (Brush darkRedBrush = new SolidBrush(Color.DarkRed))
                    g.FillRectangle(darkRedBrush, x - 15, y + uploadLineSize.Height + 3, 10, 10);
                using (Brush textBrush = new SolidBrush(textColor))
                    g.DrawString(legendText, font, textBrush, x, y);
            }
        }

        /// <summary>
        /// Converts a bytes-per-second value by the formula below, then picks the unit by size.
        /// Examples: 1,048,576 gives 10, printed as "10.00 Mbps"; 52,428.8 gives 0.5, printed as
        /// "500.00 Kbps"; 104,857,600 gives 1000, printed as "1.00 Gbps".
        /// </summary>
        private string FormatBytes(double bytes)
        {
            // bytes/s → Mbps, x10 scale factor
            double mbps = bytes / (1024.0 * 1024.0) * 10.0;

            if (mbps >= 1000)
                return $"{mbps / 1000.0:F2} Gbps";
            if (mbps >= 1)
                return $"{mbps:F2} Mbps";
            return $"{mbps * 1000.0:F2} Kbps";
        }

        /// <summary>
        /// Returns 0 for an empty list, since LINQ Average throws on an empty sequence.
        /// </summary>
        private double GetAverageSpeed(List<SpeedData> speeds)
        {
            if (speeds.Count == 0) return 0;
            return speeds.Average(s => s.Speed);
        }

        /// <summary>
        /// Maps a range to a step size: 0 for no range, 10 up to 100, 50 up to 500, 100 up to 1000,
        /// and 200 above that. For example, a range of 250 gives 50.
        /// </summary>
        private int CalculateInterval(double range)
        {
            if (range <= 0) return 0;
            if (range <= 100) return 10;
            if (range <= 500) return 50;
            if (range <= 1000) return 100;
            return 200;
        }
        
        /// <summary>
        /// Repeats OnPaint's bounds and scale calculations from the current lists, so any change to
        /// the paint mapping must be mirrored here or tooltips will point at the wrong places. It
        /// hit-tests a 10 × 10 box around each point in the order local, game, upload, download.
        /// The first match shows a tooltip offset 10 pixels from the cursor and returns.
        /// </summary>
        private void LatencyChart_MouseMove(object sender, MouseEventArgs e)
        {
            lock (latenciesLock)
            {
                if (latencies.Count == 0 && gameLatencies.Count == 0 && uploadSpeeds.Count == 0 && downloadSpeeds.Count == 0) return;

                // Calculate point spacing (rely on width calculation only)
                float xStep = (ClientSize.Width - YAxisLabelWidth - TextPadding) / (MaxPoints - 1f);

                // Get latency region and speed region bounds
                float latTop, latHeight, spdTop, spdHeight;
                GetRegionBounds(out latTop, out latHeight, out spdTop, out spdHeight);

                // Calculate data range for latency region
                double maxLocal = latencies.Count > 0 ? latencies.Max(l => l.Latency) + 10 : 0;
                double maxGame = ShowGameLatency && gameLatencies.Count > 0 ? gameLatencies.Max(l => l.Latency) + 10 : 0;
                double maxLatency = Math.Max(maxLocal, maxGame);
                var lLocal = latencies.Where(l => l.Latency >= 0).Select(l => l.Latency);
                var lGame = ShowGameLatency ? gameLatencies.Where(l => l.Latency >= 0).Select(l => l.Latency) : Enumerable.Empty<double>();
                var lAll = lLocal.Concat(lGame).ToList();
                double minLatency = lAll.Count > 0 ? Math.Max(0, lAll.Min() - 10) : 0;

                // Calculate data range for speed region
                double maxUpload = uploadSpeeds.Count > 0 ? uploadSpeeds.Max(s => s.Speed) : 0;
                double maxDownload = downloadSpeeds.Count > 0 ? downloadSpeeds.Max(s => s.Speed) : 0;
                double maxSpeed = Math.Max(maxUpload, maxDownload);
                double minSpeed = 0;

                float latRange = (float)(maxLatency - minLatency);
                float latYScale = latRange != 0 ? latHeight / latRange : 0;
                float spdRange = (float)(maxSpeed - minSpeed);
                float spdYScale = spdRange != 0 ? spdHeight / spdRange : 0;

                // Detect local latency points (green)
                for (int i = 0; i < latencies.Count; i++)
                {
                    float x = i * xStep + YAxisLabelWidth + TextPadding;
                    // Lost samples are tested at the center of their loss dot (top + 2 + 3), not
                    // on the curve.
                    float y = latencies[i].Latency < 0 ? latTop + LossDotOffsetLocal + LossDotSize / 2f : latTop + latHeight - (float)((latencies[i].Latency - minLatency) * latYScale);
                    var rect = new RectangleF(x - 5, y - 5, 10, 10);
                    if (rect.Contains(e.Location))
                    {
                        // A lost sample shows the loss label instead of a millisecond value; the
                        // time is the insertion time in 24-hour form.
                        string latText = latencies[i].Latency >= 0 ? $"{latencies[i].Latency} ms" : "丢包";
                        string latTooltip = $"时间: {latencies[i].Timestamp:HH:mm:ss}\n本地延迟: {latText}";
                        toolTip.Show(latTooltip, this, e.Location.X + 10, e.Location.Y + 10);
                        return;
                    }
                }

                // Detect game latency points (light green)
                for (int i = 0; ShowGameLatency && i < gameLatencies.Count; i++)
                {
                    float x = i * xStep + YAxisLabelWidth + TextPadding;
                    // Lost game samples are tested at the center of the second dot row (top + 13 +
                    // 3). The loop condition skips this series entirely when it is hidden.
                    float y = gameLatencies[i].Latency < 0 ? latTop + LossDotOffsetGame + LossDotSize / 2f : latTop + latHeight - (float)((gameLatencies[i].Latency - minLatency) * latYScale);
                    var rect = new RectangleF(x - 5, y - 5, 10, 10);
                    if (rect.Contains(e.Location))
                    {
                        string latText = gameLatencies[i].Latency >= 0 ? $"{gameLatencies[i].Latency} ms" : "丢包";
                        string latTooltip = $"时间: {gameLatencies[i].Timestamp:HH:mm:ss}\n游戏延迟: {latText}";
                        toolTip.Show(latTooltip, this, e.Location.X + 10, e.Location.Y + 10);
                        return;
                    }
                }
                
                // Detect upload speed points (speed region, blue)
                for (int i = 0; i < uploadSpeeds.Count; i++)
                {
                    float x = i * xStep + YAxisLabelWidth + TextPadding;
                    // Speed points use the zero-based speed scale, the same mapping as the blue
                    // and dark red curves.
                    float y = spdTop + spdHeight - (float)((uploadSpeeds[i].Speed - minSpeed) * spdYScale);
                    var rect = new RectangleF(x - 5, y - 5, 10, 10);
                    if (rect.Contains(e.Location))
                    {
                        string speedText = FormatBytes(uploadSpeeds[i].Speed);
                        string speedTooltip = $"时间: {uploadSpeeds[i].Timestamp:HH:mm:ss}\n上传速度: {speedText}";
                        toolTip.Show(speedTooltip, this, e.Location.X + 10, e.Location.Y + 10);
                        return;
                    }
                }

                // Detect download speed points (speed region, darkred)
                for (int i = 0; i < downloadSpeeds.Count; i++)
                {
                    float x = i * xStep + YAxisLabelWidth + TextPadding;
                    float y = spdTop + spdHeight - (float)((downloadSpeeds[i].Speed - minSpeed) * spdYScale);
                    var rect = new RectangleF(x - 5, y - 5, 10, 10);
                    if (rect.Contains(e.Location))
                    {
                        string speedText = FormatBytes(downloadSpeeds[i].Speed);
                        string speedTooltip = $"时间: {downloadSpeeds[i].Timestamp:HH:mm:ss}\n下载速度: {speedText}";
                        toolTip.Show(speedTooltip, this, e.Location.X + 10, e.Location.Y + 10);
                        return;
                    }
                }

                // Reached only when no point lies under the cursor.
                toolTip.Hide(this);
            }
        }
        
        // Get average local latency
        public double GetAverageLatency()
        {
            // Averages only non-negative samples, so 20, −1 and 40 give 30. Returns 0 when there
            // is no valid sample, which the legend prints as 0.00.
            lock (latenciesLock)
            {
                var validLatencies = latencies.Where(l => l.Latency >= 0).Select(l => l.Latency).ToList();
                if (validLatencies.Count == 0) return 0;
                return validLatencies.Average(l => l);
            }
        }
        
        // Get average game latency
        public double GetAverageGameLatency()
        {
            // Same rule for the game series: losses are excluded, and an empty or all-loss list
            // gives 0.
            lock (latenciesLock)
            {
                var validLatencies = gameLatencies.Where(l => l.Latency >= 0).Select(l => l.Latency).ToList();
                if (validLatencies.Count == 0) return 0;
                return validLatencies.Average(l => l);
            }
        }
    }
}
