/*
 * Maps a local IPv4 endpoint to the process that owns it by scanning the Windows TCP or UDP
 * owner-PID tables, then resolves that PID to a process name and checks the name against a
 * configured set. GetProcessFromConnection drives the flow: a table lookup, then a name lookup,
 * then set membership. Two time-limited caches sit in front of the costly calls: PIDs per endpoint
 * for one second, and names per PID for thirty seconds. A timer sweeps expired entries from both
 * every thirty seconds, and Dispose stops the timer and empties the caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// TCP/UDP连接追踪器
    /// 实现连接级的进程识别，确保每个连接都能准确识别其发起进程
    /// 使用 ConcurrentDictionary 缓存和 Timer 清理过期条目
    /// </summary>
    public class TcpConnectionTracker : IDisposable
    {
        /// <summary>
        /// Holds each configured name lowercased, plus a copy without a trailing ".exe", in a
        /// case-insensitive set.
        /// </summary>
        private readonly HashSet<string> _gameProcessNames;
        private readonly System.Threading.Timer _cleanupTimer;
        private volatile bool _disposed = false;

        // Windows API 结构体和函数
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int dwOutBufLen, bool sort, int ipVersion, UDP_TABLE_CLASS tblClass, int reserved);

        /// <summary>
        /// Keyed "ip:port" for TCP and "udp:ip:port" for UDP, so the two tables never share an
        /// entry; only found PIDs are stored, so a miss is scanned again on the next call.
        /// </summary>
        private readonly ConcurrentDictionary<string, (uint pid, DateTime expiry)> _pidCache = new();
        private readonly ConcurrentDictionary<uint, (string processName, DateTime expiry)> _processNameCache = new();
        private readonly TimeSpan _cacheTTL = TimeSpan.FromSeconds(1); // 连接级别1秒TTL
        private static readonly TimeSpan ProcessNameTTL = TimeSpan.FromSeconds(30); // 进程名缓存30秒

        public TcpConnectionTracker(string[] gameProcessNames)
        {
            _gameProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (gameProcessNames != null)
            {
                foreach (var proc in gameProcessNames)
                {
                    _gameProcessNames.Add(proc.ToLowerInvariant());
                    if (proc.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Process.ProcessName carries no extension, so "Game.exe" also adds
                        // "game", which is the form IsGameProcess will be given.
                        _gameProcessNames.Add(proc.Substring(0, proc.Length - 4).ToLowerInvariant());
                    }
                }
            }

            // 每30秒清理过期缓存
            _cleanupTimer = new System.Threading.Timer(_ =>
            {
                // Runs on a thread-pool thread alongside lookups; exceptions are swallowed because
                // an unhandled one in a timer callback would end the process.
                try
                {
                    CleanupExpiredCache();
                }
                catch (Exception)
                {
                    // 忽略清理异常
                }
            }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        
        // 关键：根据连接的本地端点识别进程
        public (uint processId, string processName, bool isGame) GetProcessFromConnection(
            IPEndPoint remoteEndPoint, 
            bool useUdp = false)
        {
            if (remoteEndPoint == null)
                return (0, "unknown", false);
            
            // The endpoint's address and port are matched against the local columns of the tables,
            // not the remote ones.
            var srcIp = remoteEndPoint.Address;
            var srcPort = (ushort)remoteEndPoint.Port;

            uint processId = 0;
            
            // UDP流量先查UDP表，查不到再查TCP表
            if (useUdp)
            {
                processId = GetProcessIdFromUdpConnection(srcIp, srcPort);
                if (processId == 0)
                {
                    // UDP查询失败，尝试TCP
                    processId = GetProcessIdFromTcpConnection(srcIp, srcPort);
                }
            }
            else
            {
                // TCP连接，只查TCP表
                processId = GetProcessIdFromTcpConnection(srcIp, srcPort);
            }

            // Zero means both "no matching row" and "table could not be read".
            if (processId == 0)
                return (0, "unknown", false);

            string processName = GetProcessNameById(processId);
            bool isGame = IsGameProcess(processName);

            return (processId, processName, isGame);
        }
        
        // 从TCP连接表查找进程ID
        private uint GetProcessIdFromTcpConnection(IPAddress srcIp, ushort srcPort)
        {
            // 注意：不使用目标地址作为cacheKey，因为一台PC可以连接很多代理服务器
            // 同一个端口可能被不同代理服务器占用，使用目标地址会导致误判
            var cacheKey = $"{srcIp}:{srcPort}";

            // 检查缓存
            if (_pidCache.TryGetValue(cacheKey, out var cached))
            {
                // An expired entry is removed here, so a port reused by another process gets a
                // fresh table scan.
                if (cached.expiry > DateTime.UtcNow)
                    return cached.pid;
                _pidCache.TryRemove(cacheKey, out _);
            }
            
            // 调用Windows API获取TCP连接表
            int bufferSize = 0;
            // This call passes a null buffer only to learn the needed size through bufferSize; its
            // return code is ignored.
            GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, 
                AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
            
            if (bufferSize == 0)
                return 0;
                
            IntPtr tablePtr = Marshal.AllocHGlobal(bufferSize);
            
            try
            {
                uint result = GetExtendedTcpTable(tablePtr, ref bufferSize, false, 
                    AF_INET, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
                    
                // The table can grow between the two calls, and then this call fails for lack of
                // room; 0 is returned without caching, so the next call retries.
                if (result != 0)
                    return 0;
                
                // The buffer holds a 4-byte row count followed by rows packed back to back, each
                // the size of MIB_TCPROW_OWNER_PID (six uints, 24 bytes).
                int rowCount = Marshal.ReadInt32(tablePtr);
                IntPtr rowPtr = IntPtr.Add(tablePtr, 4);
                
                // Reads the four address bytes as a host-order uint, which is how the table's
                // network-order address also reads, so the two compare directly; only the first
                // four bytes are used, matching the IPv4-only query.
                uint srcIpUint = BitConverter.ToUInt32(srcIp.GetAddressBytes(), 0);
                
                // The first matching row wins, and its PID is cached.
                for (int i = 0; i < rowCount; i++)
                {
                    var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                    
                    // 匹配源IP和端口（不匹配目标地址，避免多代理时的误判）
                    // 注意：localPort是网络字节序（大端），需要转换为主机字节序（小端）
                    ushort localPort = (ushort)((row.localPort >> 8) | (row.localPort << 8));
                    // Example of the swap: port 8080 (0x1F90) is stored as bytes 1F 90 and read as
                    // 0x901F; >>8 gives 0x90, <<8 gives 0x901F00, their OR is 0x901F90, and the
                    // ushort cast keeps 0x1F90.
                    if (row.localAddr == srcIpUint && localPort == srcPort)
                    {
                        var processId = row.owningPid;

                        // 缓存结果
                        _pidCache[cacheKey] = (processId, DateTime.UtcNow.Add(_cacheTTL));
                        return processId;
                    }
                    
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_TCPROW_OWNER_PID>());
                }
            }
            finally
            {
                // Freed in finally, so the early return on a failed call also releases the buffer.
                Marshal.FreeHGlobal(tablePtr);
            }
            
            return 0;
        }
        
        // 从UDP连接表查找进程ID
        private uint GetProcessIdFromUdpConnection(IPAddress srcIp, ushort srcPort)
        {
            // 注意：不使用目标地址作为cacheKey，因为一台PC可以连接很多代理服务器
            // 同一个端口可能被不同代理服务器占用，使用目标地址会导致误判
            var cacheKey = $"udp:{srcIp}:{srcPort}";

            // 检查缓存
            if (_pidCache.TryGetValue(cacheKey, out var cached))
            {
                if (cached.expiry > DateTime.UtcNow)
                    return cached.pid;
                _pidCache.TryRemove(cacheKey, out _);
            }
            
            // 调用Windows API获取UDP连接表
            int bufferSize = 0;
            GetExtendedUdpTable(IntPtr.Zero, ref bufferSize, false, 
                AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
            
            if (bufferSize == 0)
                return 0;
                
            IntPtr tablePtr = Marshal.AllocHGlobal(bufferSize);
            
            try
            {
                uint result = GetExtendedUdpTable(tablePtr, ref bufferSize, false, 
                    AF_INET, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
                    
                if (result != 0)
                    return 0;
                
                int rowCount = Marshal.ReadInt32(tablePtr);
                IntPtr rowPtr = IntPtr.Add(tablePtr, 4);
                
                uint srcIpUint = BitConverter.ToUInt32(srcIp.GetAddressBytes(), 0);
                
                for (int i = 0; i < rowCount; i++)
                {
                    var row = Marshal.PtrToStructure<MIB_UDPROW_OWNER_PID>(rowPtr);
                    
                    // 匹配源IP和端口；绑定在任意地址（0.0.0.0）上的套接字对所有本地地址都匹配
                    // 注意：localPort是网络字节序（大端），需要转换为主机字节序（小端）
                    ushort localPort = (ushort)((row.localPort >> 8) | (row.localPort << 8));
                    // UDP rows have no remote columns, so a socket is found by its local bind
                    // alone; with the wildcard case, the first row on that port wins.
                    if ((row.localAddr == srcIpUint || row.localAddr == 0) && localPort == srcPort)
                    {
                        var processId = row.owningPid;

                        // 缓存结果
                        _pidCache[cacheKey] = (processId, DateTime.UtcNow.Add(_cacheTTL));
                        return processId;
                    }
                    
                    rowPtr = IntPtr.Add(rowPtr, Marshal.SizeOf<MIB_UDPROW_OWNER_PID>());
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tablePtr);
            }
            
            return 0;
        }
        
        // 通过PID获取进程名称
        private string GetProcessNameById(uint pid)
        {
            // 检查进程名缓存（带TTL）
            if (_processNameCache.TryGetValue(pid, out var cachedEntry))
            {
                if (cachedEntry.expiry > DateTime.UtcNow)
                    return cachedEntry.processName;

                _processNameCache.TryRemove(pid, out _);
            }

            try
            {
                // The Process handle is disposed as soon as its name has been read.
                using (var process = System.Diagnostics.Process.GetProcessById((int)pid))
                {
                    var processName = process.ProcessName;
                    _processNameCache[pid] = (processName, DateTime.UtcNow.Add(ProcessNameTTL));
                    return processName;
                }
            }
            catch
            {
                // GetProcessById throws when the process has already exited; "unknown" is not
                // cached, so a later lookup for the same PID can still succeed.
                return "unknown";
            }
        }
        
        // 检查是否为游戏进程
        private bool IsGameProcess(string processName)
        {
            if (string.IsNullOrEmpty(processName))
                return false;

            // The set's comparer already ignores case; lowercasing keeps the lookup in the same
            // form as the stored names.
            var name = processName.ToLowerInvariant();

            return _gameProcessNames.Contains(name);
        }

        // 清理过期的缓存条目
        public void CleanupExpiredCache()
        {
            var now = DateTime.UtcNow;

            // 清理PID缓存中过期的条目
            var expiredPidKeys = new List<string>();
            // Keys are collected first and removed afterwards; the strict < keeps an entry that
            // expires exactly now, which lookups already treat as expired.
            foreach (var kvp in _pidCache)
            {
                if (kvp.Value.expiry < now)
                    expiredPidKeys.Add(kvp.Key);
            }
            foreach (var key in expiredPidKeys)
            {
                _pidCache.TryRemove(key, out _);
            }

            // 清理进程名缓存中过期的条目
            var expiredProcessKeys = new List<uint>();
            foreach (var kvp in _processNameCache)
            {
                if (kvp.Value.expiry < now)
                    expiredProcessKeys.Add(kvp.Key);
            }
            foreach (var key in expiredProcessKeys)
            {
                _processNameCache.TryRemove(key, out _);
            }
        }

        public void Dispose()
        {
            // Calls after the first return here.
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Stopping the timer first ends further sweeps before the caches are emptied.
                _cleanupTimer?.Dispose();
            }
            catch (Exception)
            {
                // 忽略Timer释放异常
            }

            _pidCache.Clear();
            _processNameCache.Clear();
        }
        
        // Windows API常量和结构体
        private const int AF_INET = 2; // IPv4
        
        private enum TCP_TABLE_CLASS
        {
            /// <summary>
            /// Requests every TCP row in any state, each with its owning PID.
            /// </summary>
            TCP_TABLE_OWNER_PID_ALL = 5,
        }
        
        private enum UDP_TABLE_CLASS
        {
            /// <summary>
            /// Requests UDP rows that include the owning PID.
            /// </summary>
            UDP_TABLE_OWNER_PID = 1,
        }
        
        /// <summary>
        /// Field order and sizes must match the native row exactly, because rows are read with
        /// PtrToStructure and stepped with Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            /// <summary>
            /// The port sits in the low two bytes in network order, and the upper bytes are not
            /// used.
            /// </summary>
            public uint localPort;
            public uint remoteAddr;
            public uint remotePort;
            public uint owningPid;
        }
        
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_UDPROW_OWNER_PID
        {
            public uint localAddr;
            public uint localPort;
            public uint owningPid;
        }
    }
}
