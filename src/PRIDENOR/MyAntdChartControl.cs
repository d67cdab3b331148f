/*
 * Two plain records pair a timestamp with one measured number; neither type validates or computes
 * anything.
 */
using AntdUI;
using System;
using System.Management;
using System.Net.NetworkInformation;
using PRIDENOR;

namespace PRIDENOR
{
	public class LatencyData
    {
        public DateTime Timestamp { get; set; }
        public double Latency { get; set; }
    }

    /// <summary>
    /// Same shape as LatencyData; only the value's name differs.
    /// </summary>
    public class SpeedData
    {
        public DateTime Timestamp { get; set; }
        public double Speed { get; set; }
    }
}
