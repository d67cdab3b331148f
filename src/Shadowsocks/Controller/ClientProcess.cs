/*
 * Starts a local proxy client as a child process with both output streams redirected, then tries a
 * TCP connect to its local port about every 100 ms for up to 10 seconds. If the process exits
 * first, its last output lines go into the exception. The static Run and StopAll keep a
 * caller-owned dictionary of named clients under a lock on that dictionary. Quote builds the
 * quoted strings that the runners and ShadowsocksController put into config files and arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace Shadowsocks.Controller
{
    /// <summary>启动本地代理客户端进程，等到它的本地端口可以连接，并负责结束它。</summary>
    internal sealed class ClientProcess
    {
        private readonly Process _process;
        /// <summary>
        /// Holds at most the five newest lines. It is written from the output events and read on
        /// the starting thread, so both sides lock it.
        /// </summary>
        private readonly Queue<string> _lastOutput = new Queue<string>();

        private ClientProcess(Process process)
        {
            _process = process;
        }

        public static ClientProcess Start(string fileName, string arguments, int localPort, bool showWindow)
        {
            Process process = new Process
            {
                StartInfo =
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            ClientProcess client = new ClientProcess(process);
            process.OutputDataReceived += client.OnOutput;
            process.ErrorDataReceived += client.OnOutput;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                if (process.HasExited)
                {
                    // WaitForExit with no timeout also waits for the asynchronous output readers
                    // to finish, so the last lines are queued before the message is built.
                    process.WaitForExit();
                    throw new Exception($"{fileName} 已退出: {client.LastOutput()}");
                }
                if (CanConnect(localPort)) return client;
                if (DateTime.UtcNow > deadline)
                {
                    client.Stop();
                    throw new Exception($"{fileName} 启动超时，本地端口 {localPort} 未就绪");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>按名称启动客户端；同名的旧客户端先被结束。</summary>
        public static void Run(Dictionary<string, ClientProcess> clients, string name, string fileName, string arguments, int localPort, bool showWindow)
        {
            lock (clients)
            {
                // The old client is stopped first, which frees its local port for the new one. If
                // Start throws, the name is left with no entry.
                if (clients.TryGetValue(name, out ClientProcess old))
                {
                    old.Stop();
                    clients.Remove(name);
                }
                clients[name] = Start(fileName, arguments, localPort, showWindow);
            }
        }

        /// <summary>结束全部客户端，全部退出时返回 true。</summary>
        public static bool StopAll(Dictionary<string, ClientProcess> clients)
        {
            lock (clients)
            {
                bool allExited = true;
                foreach (ClientProcess client in clients.Values)
                {
                    // &= keeps the loop going after a false result, so every client gets stopped
                    // even when one does not exit within five seconds.
                    allExited &= client.Stop();
                }
                clients.Clear();
                return allExited;
            }
        }

        /// <summary>JSON 字符串写法，也是合法的 YAML 双引号字符串。</summary>
        public static string Quote(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a"b becomes "a\"b", and null becomes "".
            return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public void Kill()
        {
            try
            {
                if (!_process.HasExited) _process.Kill();
            }
            catch { }
        }

        public bool Stop()
        {
            Kill();
            bool exited = _process.WaitForExit(5000);
            _process.Dispose();
            return exited;
        }

        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            // A null line marks the end of a stream, not an empty line.
            if (e.Data == null) return;
            lock (_lastOutput)
            {
                _lastOutput.Enqueue(e.Data);
                if (_lastOutput.Count > 5) _lastOutput.Dequeue();
            }
        }

        private string LastOutput()
        {
            lock (_lastOutput) return string.Join(Environment.NewLine, _lastOutput);
        }

        private static bool CanConnect(int port)
        {
            try
            {
                using (TcpClient tcp = new TcpClient())
                {
                    // A refused connection throws SocketException and counts as not ready. The
                    // probe connection is closed at once.
                    tcp.Connect("127.0.0.1", port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
