/*
 * Watches the Windows DNS-Client Operational event log for query events, works out which local
 * process made each DNS query, and caches per domain whether that process is on a configured
 * game-process list. Start builds the list, turns the log channel on and attaches an
 * EventLogWatcher whose callback resolves a client PID, names it, stores a DnsQueryRecord in a
 * shared cache and signals a shared event. Callers ask about a domain through
 * WaitAndCheckGameProcess, which polls that cache until a fresh record appears or time runs out,
 * or through the instant IsGameDnsQuery and IsNonGameDnsQuery checks. Records count for 60
 * seconds, and a timer purges old ones every 30 seconds. Domains queried by game processes are
 * filtered, deduplicated against a lazily loaded set, appended to auto_domains.config and passed
 * to a DnsProxyServer if one is set.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Shadowsocks.Util;

namespace Shadowsocks.Controller
{
    /// <summary>
    /// DNS 进程追踪器 - 使用 Windows Event Log 监听 DNS-Client EventID 3006 事件
    /// 当进程发起 DNS 查询时，Windows 会自动记录事件（包含进程 PID 和查询域名）
    /// 通过消费这些事件，可以实现精确的 DNS 查询发起进程识别
    /// </summary>
    public class DnsProcessTracker : IDisposable
    {
        // 存储最近的 DNS 查询记录: domainName -> ProcessInfo
        private readonly ConcurrentDictionary<string, DnsQueryRecord> _queryCache 
            = new ConcurrentDictionary<string, DnsQueryRecord>(StringComparer.OrdinalIgnoreCase);

        // 存储进程 ID -> 进程名的缓存
        private readonly ConcurrentDictionary<int, string> _processNameCache 
            = new ConcurrentDictionary<int, string>();

        // 游戏进程白名单
        private HashSet<string> _gameProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created in Start and torn down in Stop, so it is null whenever tracking is stopped.
        /// </summary>
        private EventLogWatcher _watcher;
        /// <summary>
        /// Volatile because the watcher callback, the cleanup timer and waiting callers read it on
        /// their own threads; clearing it makes all of them stop doing work.
        /// </summary>
        private volatile bool _running;
        private Timer _cleanupTimer;
        /// <summary>
        /// Makes a second Dispose call return at once instead of stopping again and disposing the
        /// event twice.
        /// </summary>
        private bool _disposed;

        // 缓存过期时间（秒）
        private const int CACHE_TTL_SECONDS = 60;
        // 清理定时器间隔（毫秒）
        private const int CLEANUP_INTERVAL_MS = 30000; // 30秒
        // Event Log 通道名
        private const string LOG_CHANNEL = "Microsoft-Windows-DNS-Client/Operational";
        // DNS 查询开始事件的 EventID
        private const int DNS_QUERY_START_EVENT_ID = 3006;

        // WaitAndCheckGameProcess 使用的事件，当新的 DNS 记录被写入缓存时触发
        private readonly ManualResetEventSlim _cacheUpdated = new ManualResetEventSlim(false);

        // 全局已采集域名集合（用于去重写入和查重）
        // Global set of already-captured domains (for dedup writing and deduplication)
        private readonly HashSet<string> _capturedDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _capturedDomains, the lazy load and the file append as one unit, so two threads
        /// reporting the same domain write it only once.
        /// </summary>
        private readonly object _capturedDomainsLock = new object();

        /// <summary>
        /// The file sits in the application base directory, so the path does not depend on the
        /// current working directory.
        /// </summary>
        private static readonly string DomainsConfigPath = System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "auto_domains.config");

        /// <summary>
        /// Stays false until the first PreloadCapturedDomains run, which happens inside the first
        /// AppendDomainToConfig call, not at construction.
        /// </summary>
        private volatile bool _configLoaded = false;

        // 引用自动化采集系统 DnsProxyServer - Reference to auto-collection system DnsProxyServer
        private Shadowsocks.Controller.DnsProxyServer _dnsProxyServer;

        /// <summary>
        /// 设置 DnsProxyServer 引用（由 LocalDnsServer 在配置更新时调用）
        /// Set DnsProxyServer reference (called by LocalDnsServer on config update)
        /// </summary>
        public void SetDnsProxyServer(Shadowsocks.Controller.DnsProxyServer server)
        {
            // May stay null; AppendDomainToConfig reads the field on each append, so domains
            // captured before this call are written to the file but never forwarded.
            _dnsProxyServer = server;
        }

        /// <summary>
        /// 启动 Event Log 监听 (C# 4.0 原生 API)
        /// Start Event Log monitoring
        /// </summary>
        public void Start(string[] gameProcessNames)
        {
            // A second Start while running is ignored, including its name list;
            // UpdateGameProcessNames is the way to change the list on a live tracker.
            if (_running) return;

            // Each name is stored lowercased, plus a copy without ".exe": "Game.EXE" adds
            // "game.exe" and "game". A null array or null entry throws here, before _running is
            // set.
            _gameProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in gameProcessNames)
            {
                _gameProcessNames.Add(name.ToLowerInvariant());
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    _gameProcessNames.Add(name.Substring(0, name.Length - 4).ToLowerInvariant());
                }
            }

            DnsHelper.LogDns($"DnsProcessTracker: 游戏进程列表 ({_gameProcessNames.Count}): {string.Join(", ", _gameProcessNames)}");

            // Set before the watcher is enabled, because the callback drops every event while this
            // flag is false.
            _running = true;

            try
            {
                // EnableLogChannel logs and swallows its own errors, so Start goes on even if the
                // channel stays off; the watcher then simply sees no events.
                EnableLogChannel();

                // 使用 XPath 过滤，只监听 EventID=1002 和 EventID=3006
                string xpathQuery = "*[System[(EventID=1002 or EventID=3006)]]";
                // The XPath filter passes only event IDs 1002 and 3006; the callback still checks
                // the ID because it treats the two differently.
                EventLogQuery query = new EventLogQuery(
                    LOG_CHANNEL, 
                    PathType.LogName, 
                    xpathQuery);

                _watcher = new EventLogWatcher(query);
                _watcher.EventRecordWritten += OnEventRecordWritten;
                // From here events arrive on a separate watcher thread, concurrently with callers
                // and with the timer.
                _watcher.Enabled = true;

                // The first cleanup runs 30 seconds after start, then every 30 seconds, so a stale
                // record can sit in the cache for up to about 90 seconds; readers ignore it past
                // 60 seconds anyway.
                _cleanupTimer = new Timer(CleanupExpiredEntries, null, CLEANUP_INTERVAL_MS, CLEANUP_INTERVAL_MS);

                DnsHelper.LogDns("DnsProcessTracker: Event Log 追踪已启动 (监听 Microsoft-Windows-DNS-Client/Operational, EventId=1002,3006)");
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later Start try again; the exception is rethrown so the
                // caller sees the failure.
                _running = false;
                DnsHelper.LogDns($"DnsProcessTracker: 启动失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 停止 Event Log 监听
        /// </summary>
        public void Stop()
        {
            // Stop on a stopped tracker does nothing, so the caches are cleared only once per run.
            if (!_running) return;
            _running = false;

            // 唤醒所有等待中的线程，让它们尽快退出
            try { _cacheUpdated.Set(); } catch { }

            try
            {
                // Disposing the timer does not stop a cleanup pass already running, but that pass
                // then sees _running false at its next start.
                _cleanupTimer?.Dispose();
                _cleanupTimer = null;

                if (_watcher != null)
                {
                    // Disabling before unsubscribing and disposing stops new deliveries first.
                    _watcher.Enabled = false;
                    _watcher.EventRecordWritten -= OnEventRecordWritten;
                    _watcher.Dispose();
                    _watcher = null;
                }

                // Both caches are emptied so a restart begins fresh; the captured-domain set is
                // not cleared and survives restarts.
                _queryCache.Clear();
                _processNameCache.Clear();

                DnsHelper.LogDns("DnsProcessTracker: Event Log 追踪已停止");
            }
            catch (Exception ex)
            {
                DnsHelper.LogDns($"DnsProcessTracker: 停止时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// 等待 Event Log 记录：Event Log 可能延迟写入，
        /// 此方法阻塞等待新记录，最长 waitMs。
        /// </summary>
        /// <param name="domainName">要检查的域名</param>
        /// <param name="waitMs">最大等待毫秒（默认 1500）</param>
        /// <returns>true = 游戏进程发起（应代理），false = 非游戏进程或无记录（应直连）</returns>
        public bool WaitAndCheckGameProcess(string domainName, int waitMs = 1500)
        {
            // An empty name counts as not a game query, which callers treat as a direct
            // connection.
            if (string.IsNullOrEmpty(domainName)) return false;

            // 先查一次缓存，如果已有结果直接返回
            DnsQueryRecord record;
            // Fast path: the cache key is case-insensitive and stored without a trailing dot, so
            // "example.com." never matches; pass the trimmed name. A record 59 seconds old answers
            // at once, one 61 seconds old falls through to the wait.
            if (_queryCache.TryGetValue(domainName, out record))
            {
                if ((DateTime.Now - record.Timestamp).TotalSeconds < CACHE_TTL_SECONDS)
                    return record.IsGameProcess;
            }

            // 等待新记录被写入缓存（最多 waitMs）
            Stopwatch sw = Stopwatch.StartNew();
            // The loop ends on the deadline or as soon as Stop clears _running, so a stop ends
            // every waiter within one 50 ms slice.
            while (sw.ElapsedMilliseconds < waitMs && _running)
            {
                // With waitMs 1500 and 1480 ms elapsed, remaining is 20, so the last wait lasts
                // only 20 ms and does not overshoot the deadline.
                int remaining = waitMs - (int)sw.ElapsedMilliseconds;
                if (remaining <= 0) break;

                // Each wait is capped at 50 ms, so the loop rechecks the cache, the deadline and
                // _running at least that often. That matters because every waiter shares one
                // event, and another thread's Reset can clear a signal before this thread sees it.
                // Resetting after the wait means the next Wait blocks until a newer record is
                // written, instead of returning at once on an old signal. Dispose may release the
                // event meanwhile; the waiter then leaves as after a stop.
                try
                {
                    _cacheUpdated.Wait(Math.Min(remaining, 50));
                    _cacheUpdated.Reset();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                // 重新查缓存
                if (_queryCache.TryGetValue(domainName, out record))
                {
                    // A record that is present but older than 60 seconds is ignored, and waiting
                    // goes on for a newer one.
                    if ((DateTime.Now - record.Timestamp).TotalSeconds < CACHE_TTL_SECONDS)
                    {
                        DnsHelper.LogDns($"DnsProcessTracker: [{domainName}] 等待 {sw.ElapsedMilliseconds}ms 后获得结果: PID={record.ProcessId} Process={record.ProcessName} IsGame={record.IsGameProcess}");
                        return record.IsGameProcess;
                    }
                }
            }

            // Reached both on timeout and after Stop, and false here is the same answer as
            // "non-game process".
            DnsHelper.LogDns($"DnsProcessTracker: [{domainName}] 等待 {waitMs}ms 超时，无 Event Log 记录，默认直连");
            return false;
        }

        /// <summary>
        /// 检查域名 DNS 查询是否由非游戏进程发起（如 chrome.exe）→ 应该直连
        /// </summary>
        public bool IsNonGameDnsQuery(string domainName)
        {
            // True only when a fresh record says the process is not a game; with no record it
            // returns false, so false does not mean a game made the query.
            if (string.IsNullOrEmpty(domainName)) return false;

            DnsQueryRecord record;
            if (_queryCache.TryGetValue(domainName, out record))
            {
                if ((DateTime.Now - record.Timestamp).TotalSeconds < CACHE_TTL_SECONDS)
                {
                    return !record.IsGameProcess;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查域名 DNS 查询是否由游戏进程发起
        /// </summary>
        public bool IsGameDnsQuery(string domainName)
        {
            // Mirror of IsNonGameDnsQuery: both return false for a domain with no fresh record.
            if (string.IsNullOrEmpty(domainName)) return false;

            DnsQueryRecord record;
            if (_queryCache.TryGetValue(domainName, out record))
            {
                if ((DateTime.Now - record.Timestamp).TotalSeconds < CACHE_TTL_SECONDS)
                {
                    return record.IsGameProcess;
                }
            }
            return false;
        }

        /// <summary>
        /// 热更新游戏进程白名单
        /// </summary>
        public void UpdateGameProcessNames(string[] names)
        {
            // Builds a whole new set and swaps the reference at the end, so a concurrent
            // IsGameProcess sees either the old list or the new one, never a half-filled set.
            var newSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names)
            {
                newSet.Add(name.ToLowerInvariant());
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    newSet.Add(name.Substring(0, name.Length - 4).ToLowerInvariant());
                }
            }
            // Records already cached keep their old IsGameProcess flag until a newer query
            // overwrites them or they expire.
            _gameProcessNames = newSet;
        }

        // ==================== 内部方法 ====================

        /// <summary>
        /// 确保 DNS-Client/Operational 日志通道已启用
        /// </summary>
        private void EnableLogChannel()
        {
            try
            {
                // Changing this channel's configuration usually needs administrator rights; the
                // configuration object is disposed after use.
                using (var config = new EventLogConfiguration(LOG_CHANNEL))
                {
                    if (!config.IsEnabled)
                    {
                        DnsHelper.LogDns("DnsProcessTracker: DNS Client Operational 日志通道未启用，正在启用...");
                        // SaveChanges is what applies the change; setting IsEnabled alone only
                        // changes the local object.
                        config.IsEnabled = true;
                        config.SaveChanges();
                        DnsHelper.LogDns("DnsProcessTracker: DNS Client Operational 日志通道已启用");
                    }
                }
            }
            catch (Exception ex)
            {
                DnsHelper.LogDns($"DnsProcessTracker: 启用日志通道失败: {ex.Message}（可能需要管理员权限）");
            }
        }

        /// <summary>
        /// Event Log 事件到达回调: 解析 DNS 查询事件，提取 PID 和域名
        /// 
        /// EventID 3006: Properties[0] = 查询域名
        /// EventRecord.ProcessId 可能是记录该事件的服务进程（svchost），此时需要从 Properties 中查找客户端 PID
        /// </summary>
        private void OnEventRecordWritten(object sender, EventRecordWrittenEventArgs e)
        {
            // Every exception is caught and logged, so none escapes onto the watcher's thread.
            try
            {
                // Events still delivered after Stop are dropped, so nothing refills the caches
                // Stop just cleared.
                if (!_running) return;

                EventRecord eventRecord = e.EventRecord;
                // A null record comes with the watcher's own error, which is only logged.
                if (eventRecord == null)
                {
                    if (e.EventException != null)
                    {
                        DnsHelper.LogDns($"DnsProcessTracker: Event Log 错误: {e.EventException.Message}");
                    }
                    return;
                }

                // 获取进程 ID — 排除 svchost，优先从 ProcessId 字段提取，再遍历 Properties

                string domainName = null;
                Int32 clientPid = 0;

                // Event 1002 only logs its client PID from property 3 and returns, so it never
                // creates a cache record.
                if (eventRecord.Id == 1002)
                {
                    // EventID=1002: Properties[3] = 客户端PID
                    if (eventRecord.Properties != null && eventRecord.Properties.Count > 3)
                    {
                        var p3 = eventRecord.Properties[3].Value;
                        if (p3 != null)
                        {
                            try
                            {
                                // A non-numeric value throws here and is swallowed; only the log
                                // line is lost.
                                clientPid = Convert.ToInt32(p3);
                                DnsHelper.LogDns($"[DnsProcessTracker] EventId=1002, 客户端PID={clientPid}");
                            }
                            catch { }
                        }
                    }
                    // EventID=1002 只记录日志，不写入缓存
                    return;
                }

                if (eventRecord.Id != DNS_QUERY_START_EVENT_ID) return;

                // EventID=3006: 提取域名
                if (eventRecord.Properties != null && eventRecord.Properties.Count > 0)
                {
                    // A non-string first property gives null, and the event is dropped by the
                    // check that follows.
                    domainName = eventRecord.Properties[0].Value as string;
                }

                if (string.IsNullOrEmpty(domainName)) return;

                // 从 EventID=3006 提取客户端PID：先试 ProcessId 字段，再遍历 Properties
                if (eventRecord.Properties != null && eventRecord.Properties.Count > 0)
                {
                    // 先试 EventRecord.ProcessId 字段
                    int rProcId = eventRecord.ProcessId ?? 0;
                    if (rProcId > 0)
                    {
                        string testName = GetProcessNameById(rProcId);
                        if (!string.IsNullOrEmpty(testName) && 
                            !testName.Equals("svchost", StringComparison.OrdinalIgnoreCase))
                        {
                            clientPid = rProcId;
                            DnsHelper.LogDns($"[DnsProcessTracker] 从 ProcessId 提取到非 svchost PID={clientPid} ({testName})");
                        }
                    }
                    
                    if (clientPid == 0)
                    {
                        // 遍历所有 Properties 找到有效的非 svchost 进程PID
                        DnsHelper.LogDns($"[DnsProcessTracker] 开始遍历 Properties (共 {eventRecord.Properties.Count} 个)");
                        // Otherwise the first property, lowest index first, whose value reads as a
                        // PID between 1 and 99999 and names a live non-svchost process is taken: a
                        // string "1234" parses to 1234 and wins if process 1234 is running.
                        for (int i = 0; i < eventRecord.Properties.Count; i++)
                        {
                            try
                            {
                                var pval = eventRecord.Properties[i].Value;
                                if (pval == null) continue;
                                int pid = 0;
                                // In the default unchecked context a UInt32 above Int32.MaxValue
                                // turns negative and then fails the range test below.
                                if (pval is Int32) pid = (Int32)pval;
                                else if (pval is UInt32) pid = (Int32)(UInt32)pval;
                                else if (pval is Int64) pid = (Int32)(Int64)pval;
                                else { int parsed; if (int.TryParse(pval.ToString(), out parsed)) pid = parsed; }
                                
                                if (pid > 0 && pid < 100000)
                                {
                                    string testName = GetProcessNameById(pid);
                                    if (!string.IsNullOrEmpty(testName) && 
                                        !testName.Equals("svchost", StringComparison.OrdinalIgnoreCase))
                                    {
                                        clientPid = pid;
                                        DnsHelper.LogDns($"[DnsProcessTracker] 从 Properties[{i}] 找到有效 PID={clientPid} ({testName})");
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // With no usable PID no record is written, so any waiter for this domain runs on
                // to its timeout.
                if (clientPid == 0)
                {
                    DnsHelper.LogDns($"[DnsProcessTracker] 未找到有效的客户端 PID，跳过");
                    return;
                }

                // Trimming the trailing dot makes "example.com." and "example.com" share one cache
                // key.
                domainName = domainName.TrimEnd('.');
                // If the process exits between the lookups the name becomes "unknown", which is
                // not a game unless the list contains that name.
                string processName = GetProcessNameById(clientPid) ?? "unknown";
                bool isGame = IsGameProcess(processName);

                var record = new DnsQueryRecord
                {
                    ProcessId = clientPid,
                    ProcessName = processName,
                    IsGameProcess = isGame,
                    Timestamp = DateTime.Now
                };

                // The latest query for a domain overwrites the earlier one, so the last querying
                // process decides the answer.
                _queryCache[domainName] = record;
                
                // 通知正在等待 WaitAndCheckGameProcess 的线程有新记录
                _cacheUpdated.Set();
                
                DnsHelper.LogDns($"EventLog DNS: [{domainName}] PID={clientPid} Process={processName} IsGame={isGame}");

                // 自动域名采集：如果是游戏进程的DNS查询，自动写入 auto_domains.config
                if (isGame)
                {
                    // Runs on the watcher thread and takes the capture lock, so file I/O here
                    // delays handling of the next event.
                    AppendDomainToConfig(domainName);
                }
            }
            catch (Exception ex)
            {
                DnsHelper.LogDns($"DnsProcessTracker: 事件处理异常: {ex.Message}");
            }
        }

        /// <summary>
        /// 根据进程ID获取进程名（带缓存）
        /// </summary>
        private string GetProcessNameById(int pid)
        {
            string cached;
            // A cached name is reused without checking the process; an entry lives until a cleanup
            // pass finds its PID missing from the running processes.
            if (_processNameCache.TryGetValue(pid, out cached))
            {
                return cached;
            }

            try
            {
                // Failures such as an exited process or denied access return null and are not
                // cached, so the same PID is looked up again next time.
                using (Process process = Process.GetProcessById(pid))
                {
                    // ProcessName has no ".exe" extension, which is why the game list also holds
                    // stripped names.
                    string name = process.ProcessName;
                    _processNameCache[pid] = name;
                    return name;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 检查进程名是否在游戏白名单中
        /// 统一转换为小写再匹配，避免大小写不一致导致漏匹配
        /// </summary>
        private bool IsGameProcess(string processName)
        {
            // "Game" is tried as "game" and then "game.exe", so both list forms match.
            if (string.IsNullOrEmpty(processName)) return false;
            // Copying the reference keeps both checks on the same set even if
            // UpdateGameProcessNames swaps it in between.
            var names = _gameProcessNames;
            return names.Contains(processName.ToLowerInvariant()) 
                || names.Contains(processName.ToLowerInvariant() + ".exe");
        }

        /// <summary>
        /// 定时清理过期缓存
        /// </summary>
        private void CleanupExpiredEntries(object state)
        {
            // Nothing is pruned while stopped; Stop has already cleared both caches.
            if (!_running) return;

            // A record handled 61 seconds ago is older than the cutoff and removed; one 59 seconds
            // old stays until a later pass.
            DateTime cutoff = DateTime.Now.AddSeconds(-CACHE_TTL_SECONDS);
            var keysToRemove = new List<KeyValuePair<string, DnsQueryRecord>>();

            foreach (var kvp in _queryCache)
            {
                if (kvp.Value.Timestamp < cutoff)
                {
                    keysToRemove.Add(kvp);
                }
            }

            // Only the scanned record is removed; a newer one written for the same domain meanwhile stays.
            foreach (var kvp in keysToRemove)
            {
                ((ICollection<KeyValuePair<string, DnsQueryRecord>>)_queryCache).Remove(kvp);
            }

            // 清理过期的进程名缓存
            var activeProcessIds = new HashSet<int>();
            // Takes a snapshot of running PIDs and disposes each Process object right after
            // reading its ID.
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    activeProcessIds.Add(p.Id);
                    p.Dispose();
                }
            }
            catch (Exception ex)
            {
                DnsHelper.LogDns($"DnsProcessTracker: 获取进程列表失败: {ex.Message}");
                // If the snapshot fails, the name cache is left alone this pass; the query cache
                // has already been pruned.
                return;
            }

            var processIdKeysToRemove = new List<int>();
            // Names are dropped only for PIDs absent from the snapshot, so a name for a running
            // process stays cached.
            foreach (var kvp in _processNameCache)
            {
                if (!activeProcessIds.Contains(kvp.Key))
                {
                    processIdKeysToRemove.Add(kvp.Key);
                }
            }

            foreach (int pid in processIdKeysToRemove)
            {
                string removedName;
                _processNameCache.TryRemove(pid, out removedName);
            }
        }

        // ==================== 自动域名采集 ====================

        /// <summary>
        /// 启动时加载已有的域名配置文件到内存
        /// 如果使用加密模式，先解密后再解析
        /// </summary>
        private void PreloadCapturedDomains()
        {
            // Also called while AppendDomainToConfig holds this lock; Monitor locks are reentrant,
            // so the nested lock does not deadlock.
            lock (_capturedDomainsLock)
            {
                _capturedDomains.Clear();
                try
                {
                    if (System.IO.File.Exists(DomainsConfigPath))
                    {
                        // The content is read through DnsHelper's decryption, one domain per line;
                        // lines starting with "#" and blank lines are skipped.
                        string content = DnsHelper.ReadDomainsDecrypted(DomainsConfigPath);
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Splitting on both CR and LF with empty entries removed handles CRLF
                            // and LF files alike.
                            foreach (string line in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                string trimmed = line.Trim();
                                if (!string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith("#"))
                                {
                                    _capturedDomains.Add(trimmed);
                                }
                            }
                        }
                        DnsHelper.LogDns($"DnsProcessTracker: 预加载已采集域名 {_capturedDomains.Count} 条");
                    }
                }
                catch (Exception ex)
                {
                    DnsHelper.LogDns($"DnsProcessTracker: 预加载域名配置文件失败: {ex.Message}");
                }
                // Set even after a failed read, so a broken file is not retried and capture goes
                // on from an empty set.
                _configLoaded = true; // 标记已加载
            }
        }

        /// <summary>
        /// 域名过滤：排除无效域名（纯IP、单字符、以点开头、特殊域名等）
        /// </summary>
        private bool IsValidProxyDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain)) return false;
            string lower = domain.ToLowerInvariant().TrimEnd('.');

            // 排除 localhost
            if (lower == "localhost") return false;

            // 排除纯 IP 地址
            System.Net.IPAddress dummy;
            if (System.Net.IPAddress.TryParse(lower, out dummy)) return false;

            // 排除不含点的域名（如 chrome, GBBA1.exe）
            if (!lower.Contains(".")) return false;

            // 排除局域网/私有域名
            if (lower.EndsWith(".local") || lower.EndsWith(".lan") || lower.EndsWith(".internal") 
                || lower.EndsWith(".home") || lower.EndsWith(".localdomain")
                || lower.EndsWith(".invalid") || lower.EndsWith(".test") || lower.EndsWith(".example"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// 检查域名是否为有效域名，若是则追加到域名配置文件并写入全局已采集域名集合
        /// </summary>
        public void AppendDomainToConfig(string domain)
        {
            // Public, so it may be called directly as well as from the watcher callback.
            if (string.IsNullOrEmpty(domain)) return;

            // 域名过滤
            if (!IsValidProxyDomain(domain))
            {
                DnsHelper.LogDns($"DnsProcessTracker: 跳过无效域名 [{domain}]");
                return;
            }

            // The lock covers the duplicate check, the file append and the DnsProxyServer call, so
            // a domain is written at most once across threads.
            lock (_capturedDomainsLock)
            {
                // 懒加载域名配置文件（避免构造函数开销）
                if (!_configLoaded)
                {
                    PreloadCapturedDomains();
                }

                // 去重：如果已存在则跳过
                if (!_capturedDomains.Add(domain))
                {
                    DnsHelper.LogDns($"DnsProcessTracker: 域名 [{domain}] 已存在，跳过写入");
                    return; // 已记录，跳过写入
                }

                try
                {
                    // On failure the domain leaves the set so a later query can try again; the
                    // catch also covers AddProxyDomain, so a failure there removes a domain the
                    // file already holds, and it may be appended again later.
                    DnsHelper.AppendDomainEncrypted(DomainsConfigPath, domain);
                    DnsHelper.LogDns($"DnsProcessTracker: 自动采集游戏域名 [{domain}] 已写入配置文件");
                    
                    // 通知自动化采集系统此域名已被采集
                    if (_dnsProxyServer != null)
                    {
                        _dnsProxyServer.AddProxyDomain(domain);
                    }
                }
                catch (Exception ex)
                {
                    _capturedDomains.Remove(domain);
                    DnsHelper.LogDns($"DnsProcessTracker: 写入域名配置文件失败: {ex.Message}");
                }
            }
        }

        // ==================== IDisposable ====================

        public void Dispose()
        {
            // Stop runs first so waiters are woken and the watcher is detached before the event is
            // disposed.
            if (_disposed) return;
            _disposed = true;
            Stop();
            _cacheUpdated?.Dispose();
        }

        /// <summary>
        /// DNS 查询记录
        /// </summary>
        public class DnsQueryRecord
        {
            /// <summary>
            /// For cached records this is the resolved client PID, never 0.
            /// </summary>
            public int ProcessId;
            public string ProcessName;
            public bool IsGameProcess;
            /// <summary>
            /// Local time when the event was handled, not the event's own time; every freshness
            /// check and cleanup is measured from this.
            /// </summary>
            public DateTime Timestamp;
        }
    }
}
