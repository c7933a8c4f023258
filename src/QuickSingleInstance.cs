/*
 * Keeps one resident worker per data root and relays later launches to it. The constructor hashes
 * the full, lower-cased root with SHA-256 to name both a session-local mutex and a pipe; the
 * process that creates the mutex is primary. The primary calls StartListening: a background thread
 * accepts connections and gives each to a pool thread, which reads one JSON line, validates the
 * named launch file, runs the handler and writes one reply line. Other processes call
 * ForwardToPrimary, which retries the connection for up to 20 seconds. Dispose ends listening by
 * disposing the server stream that is waiting and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench {
    /// <summary>
    /// One resident worker per data root: the first process holds a named mutex keyed on the root and
    /// serves launch requests on a named pipe; a later process forwards its launch file there and
    /// returns the worker's reply.
    /// </summary>
    internal sealed class QuickSingleInstance : IDisposable {
        private readonly string root;
        private readonly string pipeName;
        private readonly Mutex mutex;
        private readonly bool primary;
        /// <summary>
        /// The listener thread reads this flag, and Dispose sets it on another thread.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// The server currently waiting for a client, kept so Dispose can break WaitForConnection.
        /// </summary>
        private NamedPipeServerStream waiting;

        internal QuickSingleInstance(string dataRoot) {
            if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathRooted(dataRoot)) throw new ArgumentException("未取得有效的动作数据目录。");
            root = Path.GetFullPath(dataRoot);
            string key;
            using (var sha = SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToLowerInvariant()))).Replace("-", "");
            pipeName = "PdfWorkbench.Launch." + key;
            // primary is true only when this call created the mutex; the constructor's thread then
            // owns it.
            mutex = new Mutex(true, "Local\\PdfWorkbench.Instance." + key, out primary);
        }

        internal bool IsPrimary { get { return primary; } }

        internal QuickLaunchRequest ReadStartupInvocation(string startupPath, string currentExe) {
            if (string.IsNullOrWhiteSpace(startupPath)) throw new ArgumentException("请从 Quicker 的 PDF工作台动作启动。");
            var path = Path.GetFullPath(startupPath);
            // 2 << 20 is 2 MiB; larger files are rejected before anything is read.
            if (new FileInfo(path).Length > 2 << 20) throw new InvalidDataException("配置文件过大：" + Path.GetFileName(path));
            var bytes = File.ReadAllBytes(path);
            Dictionary<string, object> document;
            // A JSON value that is not an object yields null through as, which the next check
            // rejects.
            try { document = new JavaScriptSerializer().DeserializeObject(new UTF8Encoding(false).GetString(bytes)) as Dictionary<string, object>; }
            catch (ArgumentException error) { throw new InvalidDataException("配置文件损坏，已保留原文件：" + Path.GetFileName(path), error); }
            if (document == null) throw new InvalidDataException("需要 JSON 对象。");
            var id = QuickSession.StringValue(document, "id", "");
            Guid parsed;
            // The id must be a 32-hex-digit GUID in N format, and the file name must be exactly
            // launch-<id>.json, compared case-sensitively.
            if (!Guid.TryParseExact(id, "N", out parsed) || !string.Equals(Path.GetFileName(path), "launch-" + id + ".json", StringComparison.Ordinal))
                throw new InvalidDataException("启动文件名与请求中的会话标识不匹配。");
            var expected = QuickSession.StringValue(document, "expectedExecutable", "");
            // The launch file must name this program. Full paths are compared case-insensitively.
            if (expected.Length == 0 || !string.Equals(Path.GetFullPath(expected), Path.GetFullPath(currentExe), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("启动文件指定的程序与当前程序不一致，请重新触发动作。");
            var prefix = QuickSession.StringValue(document, "eventPrefix", "");
            // eventPrefix is optional, but when present it must lie within the data root.
            if (prefix.Length > 0 && !QuickSession.Within(root, prefix)) throw new InvalidDataException("当前会话的交互信号路径不在动作数据目录中。");
            bool prepare;
            // A missing prepare counts as false. A JSON true arrives as a bool, which
            // Convert.ToString turns into "True" and TryParse accepts.
            if (!bool.TryParse(document.ContainsKey("prepare") ? Convert.ToString(document["prepare"]) : "false", out prepare))
                throw new InvalidDataException("prepare 需要 true 或 false。");
            var request = new QuickLaunchRequest {
                Id = id, PrepareOnly = prepare, StartupPath = path, ExpectedExecutable = Path.GetFullPath(expected),
                HostPid = Convert.ToInt32(document.ContainsKey("hostPid") ? document["hostPid"] : 0),
                HostStartedUtcTicks = Convert.ToInt64(document.ContainsKey("hostStartedUtcTicks") ? document["hostStartedUtcTicks"] : 0L),
                Command = QuickSession.StringValue(document, "input", "").Trim(), Paths = new string[0]
            };
            // Both host fields default to 0 when missing, so a file without them is rejected here.
            if (request.HostPid <= 0 || request.HostStartedUtcTicks <= 0) throw new InvalidDataException("启动文件缺少 Quicker 进程信息。");
            object paths;
            if (document.TryGetValue("paths", out paths)) request.Paths = QuickSession.Values(paths).Select(item => Convert.ToString(item)).ToArray();
            // The fingerprint hashes the raw file bytes, so any byte change yields a different
            // value.
            using (var sha = SHA256.Create()) request.Fingerprint = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            return request;
        }

        internal QuickLaunchReply ForwardToPrimary(string startupPath, string currentExe) {
            var serializer = new JavaScriptSerializer();
            // Only the launch file path and the executable are sent; the primary rereads and
            // validates the file itself.
            var message = serializer.Serialize(new { startupPath = Path.GetFullPath(startupPath), executable = Path.GetFullPath(currentExe) });
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (true) {
                try {
                    using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut)) {
                        // Each attempt waits at most 1 s to connect. With the 200 ms pauses,
                        // attempts continue until the 20 s deadline.
                        pipe.Connect(1000);
                        var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
                        writer.WriteLine(message);
                        writer.Flush();
                        // A single reply line is read; null means the worker closed the pipe
                        // without answering.
                        var line = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true).ReadLine();
                        if (line == null) throw new IOException("工作进程未返回启动结果。");
                        return serializer.Deserialize<QuickLaunchReply>(line);
                    }
                } catch (Exception ex) when (ex is IOException || ex is TimeoutException) {
                    // The primary may still be starting and not listening yet; a request it already took is de-duplicated by its id.
                    if (DateTime.UtcNow >= deadline) throw new TimeoutException("未能连接正在运行的 PDF 工作台，请稍后重新触发。", ex);
                    Thread.Sleep(200);
                }
            }
        }

        internal void StartListening(Func<QuickLaunchRequest, QuickLaunchReply> handler) {
            if (!primary) throw new InvalidOperationException("只有主工作进程可以接收启动请求。");
            // A background thread does not keep the process alive after the main thread ends.
            new Thread(delegate () { Listen(handler); }) { IsBackground = true, Name = "PdfWorkbench 启动请求" }.Start();
        }

        private void Listen(Func<QuickLaunchRequest, QuickLaunchReply> handler) {
            while (!disposed) {
                NamedPipeServerStream server = null;
                try {
                    // The maximum instance count lets a new server be created on each loop while
                    // earlier connections are still being served.
                    server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                    waiting = server;
                    // Rechecking after publishing to waiting covers a Dispose that ran between the
                    // loop check and the assignment.
                    if (disposed) { server.Dispose(); return; }
                    server.WaitForConnection();
                } catch (Exception) {
                    if (server != null) server.Dispose();
                    // A failure, including the one caused by Dispose disposing the waiting server,
                    // ends the loop once disposed is set; otherwise the loop retries after 200 ms.
                    if (disposed) return;
                    Thread.Sleep(200);
                    continue;
                }
                // The local copy gives the queued delegate its own stream, because server is
                // reassigned on the next loop.
                var connected = server;
                ThreadPool.QueueUserWorkItem(delegate { Serve(connected, handler); });
            }
        }

        // The handler may block up to its own timeout, so each forwarded request is served off the listener and the UI thread.
        private void Serve(NamedPipeServerStream pipe, Func<QuickLaunchRequest, QuickLaunchReply> handler) {
            QuickLaunchReply reply = null;
            try {
                using (pipe) {
                    var serializer = new JavaScriptSerializer();
                    var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                    // A client that closes without sending a line gives "null", which ends the
                    // connection with no reply.
                    var message = serializer.DeserializeObject(reader.ReadLine() ?? "null") as Dictionary<string, object>;
                    if (message == null) return;
                    try { reply = handler(ReadStartupInvocation(QuickSession.StringValue(message, "startupPath", ""), QuickSession.StringValue(message, "executable", ""))); }
                    catch (Exception ex) { reply = new QuickLaunchReply { Ok = false, Error = ex.GetBaseException().Message }; }
                    var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true);
                    writer.WriteLine(serializer.Serialize(reply.ToPacket()));
                    writer.Flush();
                    // This waits for the client to close or send another line, so the pipe is not
                    // torn down before the reply has been read.
                    reader.ReadLine();
                }
            } catch (Exception) {
            } finally {
                // AfterReply runs after the pipe is disposed, and also when writing the reply
                // failed, as long as a reply was built.
                if (reply != null && reply.AfterReply != null) reply.AfterReply();
            }
        }

        /// <summary>
        /// A process counts as alive only if the id exists, has not exited and its start time
        /// matches. This rejects an unrelated process that reuses the id.
        /// </summary>
        internal static bool ProcessIdentityAlive(int pid, long startedUtcTicks) {
            if (pid <= 0) return false;
            try {
                using (var process = Process.GetProcessById(pid))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedUtcTicks;
            } catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            var server = waiting;
            // Disposing the waiting server makes a pending WaitForConnection throw, which the
            // listener treats as the signal to stop.
            if (server != null) { try { server.Dispose(); } catch (Exception) { } }
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; that case is ignored.
            if (primary) { try { mutex.ReleaseMutex(); } catch (ApplicationException) { } }
            mutex.Dispose();
        }
    }
}
