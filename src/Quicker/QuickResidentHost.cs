using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace PdfWorkbench {
    internal sealed class QuickResidentHost : IDisposable {
        private sealed class InvocationRecord {
            internal QuickLaunchRequest Request;
            internal readonly TaskCompletionSource<QuickLaunchReply> Completion = new TaskCompletionSource<QuickLaunchReply>();
            internal DispatcherOperation Operation;
            internal int Expired;
        }
        private sealed class ActiveLease {
            internal QuickLaunchRequest Request;
            internal QuickSession Session;
            internal QuickWindow Window;
            internal bool Ready;
            internal bool CloseRequested;
            internal bool Finished;
            internal string Error;
        }
        private readonly Application app;
        private readonly QuickSingleInstance instance;
        private readonly string root;
        private readonly string executable;
        private readonly int workerPid;
        private readonly long workerStartedUtcTicks;
        private readonly DispatcherTimer lifetimeTimer;
        private readonly object recordsGate = new object();
        private readonly Dictionary<string, InvocationRecord> records = new Dictionary<string, InvocationRecord>(StringComparer.Ordinal);
        private readonly Queue<string> recordOrder = new Queue<string>();
        private ActiveLease active;
        private int hostPid;
        private long hostStartedUtcTicks;
        private bool listening;
        private bool shutdownRequested;
        private bool upgradeRequested;
        private bool disposed;
        private DateTime preparationExpiresUtc = DateTime.MinValue;

        internal QuickResidentHost(Application application, QuickSingleInstance singleInstance, string dataRoot, string executablePath) {
            app = application;
            instance = singleInstance;
            root = Path.GetFullPath(dataRoot);
            executable = Path.GetFullPath(executablePath);
            using (var current = Process.GetCurrentProcess()) {
                workerPid = current.Id;
                workerStartedUtcTicks = current.StartTime.ToUniversalTime().Ticks;
            }
            lifetimeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            lifetimeTimer.Tick += delegate { CheckLifetime(); };
        }

        internal void StartInitial(QuickLaunchRequest request) {
            var record = AddRecord(request);
            QuickLaunchReply reply;
            try { reply = AcceptOnUi(request, record); } finally { ClearRequestInputs(request); }
            record.Completion.TrySetResult(reply);
            if (!reply.Ok) throw new System.InvalidOperationException(reply.Error);
            lifetimeTimer.Start();
        }

        internal void StartPrepared(QuickLaunchRequest request) {
            if (!request.PrepareOnly) throw new System.InvalidOperationException("不是后台准备请求。");
            hostPid = request.HostPid;
            hostStartedUtcTicks = request.HostStartedUtcTicks;
            QuickTheme.PrepareSharedStyles();
            EnsureListening();
            preparationExpiresUtc = DateTime.UtcNow.AddSeconds(12);
            lifetimeTimer.Start();
            try { File.Delete(request.StartupPath); } catch { }
        }

        private InvocationRecord AddRecord(QuickLaunchRequest request) {
            var record = new InvocationRecord { Request = request };
            lock (recordsGate) {
                records.Add(request.Id, record);
                recordOrder.Enqueue(request.Id);
                var count = recordOrder.Count;
                while (records.Count > 64 && count-- > 0) {
                    var previous = recordOrder.Dequeue();
                    InvocationRecord old;
                    if (records.TryGetValue(previous, out old) && (active != null && active.Request.Id == previous || !old.Completion.Task.IsCompleted)) {
                        recordOrder.Enqueue(previous);
                    } else records.Remove(previous);
                }
            }
            return record;
        }

        private QuickLaunchReply HandleInvocation(QuickLaunchRequest request) {
            InvocationRecord record;
            lock (recordsGate) {
                if (records.TryGetValue(request.Id, out record)) {
                    if (record.Request.Fingerprint != request.Fingerprint)
                        return Reply(request.Id, false, false, "同一启动标识的内容发生变化，本次未追加或创建窗口。");
                } else record = AddRecord(request);
            }
            if (record.Operation == null && !record.Completion.Task.IsCompleted) {
                if (app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished) {
                    record.Completion.TrySetResult(Reply(request.Id, false, false, "工作进程正在退出，请稍后重新触发。"));
                } else {
                    record.Operation = app.Dispatcher.BeginInvoke(new Action(delegate {
                        if (Interlocked.CompareExchange(ref record.Expired, 0, 0) != 0) {
                            record.Completion.TrySetResult(Reply(request.Id, false, false, "启动请求等待过久，本次未创建或追加窗口。"));
                            return;
                        }
                        try { record.Completion.TrySetResult(AcceptOnUi(request, record)); }
                        catch (Exception ex) { record.Completion.TrySetResult(Reply(request.Id, false, false, ex.GetBaseException().Message)); }
                        finally { ClearRequestInputs(request); }
                    }), DispatcherPriority.Send);
                }
            }
            if (!record.Completion.Task.Wait(5000)) {
                Interlocked.Exchange(ref record.Expired, 1);
                bool aborted = record.Operation != null && record.Operation.Abort();
                if (aborted) record.Completion.TrySetResult(Reply(request.Id, false, false, "启动请求等待过久，本次未创建或追加窗口。"));
                else if (!record.Completion.Task.IsCompleted) {
                    var unknown = Reply(request.Id, false, false, "工作进程尚未确认本次启动结果，请按同一请求标识查询，勿另开窗口。");
                    unknown.StateUnknown = true;
                    return unknown;
                }
            }
            ClearRequestInputs(record.Request);
            return record.Completion.Task.GetAwaiter().GetResult();
        }

        private QuickLaunchReply AcceptOnUi(QuickLaunchRequest request, InvocationRecord record) {
            if (!app.Dispatcher.CheckAccess()) throw new InvalidOperationException("窗口会话必须在主线程认领。");
            if (request.PrepareOnly) return Reply(request.Id, false, false, "后台准备请求不能创建或追加窗口。");
            if (disposed || shutdownRequested || app.Dispatcher.HasShutdownStarted)
                return Reply(request.Id, false, false, "工作进程正在退出，请稍后重新触发。");
            if (!string.Equals(request.ExpectedExecutable, executable, StringComparison.OrdinalIgnoreCase)) {
                if (active != null)
                    return Reply(request.Id, false, false, "已有旧版 PDF 工作台窗口仍在使用，请先保存并关闭旧窗口，再启动新版。");
                return UpgradeReply(request.Id, "空闲的旧版工作进程将退出，请启动新版。");
            }
            if (upgradeRequested) return UpgradeReply(request.Id, "工作进程正在为新版退出。");
            if (active != null) {
                if (!LeaseContextAlive(active)) return Reply(request.Id, false, false, "原 Quicker 会话已经结束。请先保存草稿并关闭旧窗口，再重新触发。");
                active.Window.ApplyRepeatedLaunch(request.Paths, request.Command);
                var repeatedReply = Reply(request.Id, true, true, null);
                try { WriteReady(request, repeatedReply); } catch (Exception) { }
                return repeatedReply;
            }
            if (!QuickSingleInstance.ProcessIdentityAlive(request.HostPid, request.HostStartedUtcTicks))
                return Reply(request.Id, false, false, "启动本动作的 Quicker 已经退出。");
            if (record != null && Interlocked.CompareExchange(ref record.Expired, 0, 0) != 0)
                return Reply(request.Id, false, false, "启动请求已过期，本次未创建窗口。");

            QuickSession session = null;
            QuickWindow window = null;
            ActiveLease lease = null;
            try {
                session = new QuickSession(root, request.StartupPath);
                window = new QuickWindow(session);
                if (record != null && Interlocked.CompareExchange(ref record.Expired, 0, 0) != 0) {
                    window.Close();
                    session.Dispose();
                    return Reply(request.Id, false, false, "启动请求已过期，本次未创建窗口。");
                }
                lease = new ActiveLease { Request = request, Session = session, Window = window };
                active = lease;
                hostPid = request.HostPid;
                hostStartedUtcTicks = request.HostStartedUtcTicks;
                app.MainWindow = window;
                window.ContentRendered += delegate {
                    if (lease.Ready || lease.Finished) return;
                    try {
                        if (!lease.Window.RestoreWorkbenchVisibility(false)) throw new InvalidOperationException("Windows 暂未允许 PDF 工作台切到前台，请重新触发动作。");
                        EnsureListening();
                        WriteReady(request, Reply(request.Id, true, false, null));
                        lease.Ready = true;
                    } catch (Exception ex) {
                        lease.Error = ex.GetBaseException().Message;
                        shutdownRequested = true;
                        try { WriteReady(request, Reply(request.Id, false, false, lease.Error)); } catch { }
                        lease.Window.Close();
                    }
                };
                window.Closed += delegate { FinishLease(lease); };
                window.PrepareFirstFrameBeforeShow();
                window.Show();
                preparationExpiresUtc = DateTime.MinValue;
                return Reply(request.Id, true, false, null);
            } catch (Exception ex) {
                if (lease != null) lease.Error = ex.GetBaseException().Message;
                if (active != null && object.ReferenceEquals(active.Session, session)) active = null;
                if (object.ReferenceEquals(app.MainWindow, window)) app.MainWindow = null;
                if (window != null) { try { window.Close(); } catch { } }
                if (session != null) { try { session.Dispose(); } catch { } }
                var error = Reply(request.Id, false, false, ex.GetBaseException().Message);
                try { WriteReady(request, error); } catch { }
                return error;
            }
        }

        private void EnsureListening() {
            if (listening || disposed) return;
            instance.StartListening(HandleInvocation);
            listening = true;
        }

        private bool LeaseContextAlive(ActiveLease lease) {
            return QuickSingleInstance.ProcessIdentityAlive(lease.Request.HostPid, lease.Request.HostStartedUtcTicks)
                && File.Exists(lease.Request.StartupPath)
                && !File.Exists(lease.Request.StartupPath + ".close.request");
        }

        private void CheckLifetime() {
            if (disposed) return;
            var current = active;
            bool hostAlive = QuickSingleInstance.ProcessIdentityAlive(hostPid, hostStartedUtcTicks);
            if (!hostAlive) shutdownRequested = true;
            if (current == null) {
                if (preparationExpiresUtc != DateTime.MinValue && DateTime.UtcNow >= preparationExpiresUtc) shutdownRequested = true;
                if (shutdownRequested && !upgradeRequested) app.Shutdown();
                return;
            }
            bool contextAlive = LeaseContextAlive(current);
            if (contextAlive && current.CloseRequested && current.Window.CanRetryResidentClose && current.Window.IsEnabled)
                current.CloseRequested = false;
            if (!contextAlive && !current.CloseRequested) {
                current.CloseRequested = true;
                current.Window.Close();
            }
        }

        private void FinishLease(ActiveLease lease) {
            if (lease.Finished) return;
            lease.Finished = true;
            bool retain = false;
            string error = lease.Error;
            try {
                retain = lease.Session.Settings.RetainProcess;
                try { lease.Session.Dispose(); }
                catch (Exception ex) {
                    retain = false;
                    var cleanupError = "会话已关闭，临时数据清理未完成：" + ex.GetBaseException().Message;
                    error = string.IsNullOrEmpty(error) ? cleanupError : error + Environment.NewLine + cleanupError;
                }
                if (object.ReferenceEquals(active, lease)) active = null;
                if (object.ReferenceEquals(app.MainWindow, lease.Window)) app.MainWindow = null;
                if (retain && !shutdownRequested && !upgradeRequested && !disposed) {
                    try { EnsureListening(); } catch (Exception) { retain = false; }
                }
                if (File.Exists(lease.Request.StartupPath))
                    WriteStatusFile(lease.Request.StartupPath + ".session.done", new { id = lease.Request.Id, ok = true, error = error, workerPid = workerPid, workerStartedUtcTicks = workerStartedUtcTicks });
            } catch (Exception) { retain = false; }
            finally {
                if (object.ReferenceEquals(active, lease)) active = null;
                if (object.ReferenceEquals(app.MainWindow, lease.Window)) app.MainWindow = null;
                lease.Window = null;
                lease.Session = null;
                if (!retain || shutdownRequested || upgradeRequested || disposed)
                    if (!app.Dispatcher.HasShutdownStarted && !app.Dispatcher.HasShutdownFinished) app.Shutdown();
            }
        }

        private QuickLaunchReply Reply(string id, bool ok, bool attached, string error) {
            return new QuickLaunchReply { Id = id, Ok = ok, Attached = attached, Error = error, WorkerPid = workerPid, WorkerStartedUtcTicks = workerStartedUtcTicks, LeaseCloseRetryable = true };
        }

        private QuickLaunchReply UpgradeReply(string id, string message) {
            upgradeRequested = true;
            var reply = Reply(id, false, false, message);
            reply.RestartRequired = true;
            reply.AfterReply = delegate {
                try { app.Dispatcher.BeginInvoke(new Action(delegate { if (active == null) { shutdownRequested = true; app.Shutdown(); } }), DispatcherPriority.Send); } catch (System.InvalidOperationException) { }
            };
            return reply;
        }
        private static void ClearRequestInputs(QuickLaunchRequest request) {
            if (request.Paths != null) Array.Clear(request.Paths, 0, request.Paths.Length);
            request.Paths = new string[0];
            request.Command = "";
        }

        private void WriteReady(QuickLaunchRequest request, QuickLaunchReply reply) {
            WriteStatusFile(request.StartupPath + ".ready.json", new { id = request.Id, ok = reply.Ok, attached = reply.Attached, error = reply.Error, workerPid = workerPid, workerStartedUtcTicks = workerStartedUtcTicks });
        }

        internal static void WriteStatusFile(string path, object value) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                string json = new JavaScriptSerializer().Serialize(value);
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { try { File.Delete(temporary); } catch { } }
        }

        public void Dispose() {
            if (disposed) return;
            disposed = true;
            lifetimeTimer.Stop();
            var current = active;
            if (current != null && !current.Finished) FinishLease(current);
        }
    }
    internal sealed class QuickPageLayout {
        internal const double Margin = 6, Gap = 8, CaptionHeight = 19;
        internal sealed class Row { internal int First, Count; internal double Top, Height; }
        internal readonly Rect[] Bounds;
        internal readonly int[] RowByPage;
        internal readonly List<Row> Rows = new List<Row>();
        internal double Width, Height;
        private QuickPageLayout(int count) { Bounds = new Rect[count]; RowByPage = new int[count]; }
        internal static QuickPageLayout Build(IList<QuickPageRef> pages, double viewportWidth, double scale) {
            var layout = new QuickPageLayout(pages.Count);
            double x = Margin, top = Margin, maxWidth = Margin, maxRowHeight = 0; int rowFirst = 0;
            for (int i = 0; i < pages.Count; i++) {
                double page, height;
                pages[i].DisplaySize(out page, out height);
                double itemWidth = Math.Max(112, Math.Max(1, page * scale) + 14);
                double itemHeight = Math.Max(1, height * scale) + 14 + CaptionHeight;
                if (i > rowFirst && x + itemWidth > viewportWidth - Margin) {
                    layout.FinishRow(rowFirst, i - rowFirst, top, maxRowHeight);
                    top += maxRowHeight + Gap; x = Margin; rowFirst = i; maxRowHeight = 0;
                }
                layout.Bounds[i] = new Rect(x, 0, itemWidth, itemHeight);
                maxRowHeight = Math.Max(maxRowHeight, itemHeight);
                maxWidth = Math.Max(maxWidth, x + itemWidth);
                x += itemWidth + Gap;
            }
            if (pages.Count > 0) layout.FinishRow(rowFirst, pages.Count - rowFirst, top, maxRowHeight);
            layout.Width = Math.Max(viewportWidth, maxWidth + Margin);
            layout.Height = pages.Count == 0 ? 1 : top + maxRowHeight + Margin;
            return layout;
        }
        private void FinishRow(int start, int count, double top, double height) {
            int row = Rows.Count;
            Rows.Add(new Row { First = start, Count = count, Top = top, Height = height });
            for (int i = start; i < start + count; i++) {
                var b = Bounds[i]; b.Y = top + height - b.Height; Bounds[i] = b; RowByPage[i] = row;
            }
        }
        internal int FindRow(double y) {
            int low = 0, high = Rows.Count - 1;
            while (low < high) {
                int mid = (low + high + 1) / 2;
                if (Rows[mid].Top <= y) low = mid; else high = mid - 1;
            }
            return low;
        }
        internal int AdjacentPage(int index, int direction) {
            int row = RowByPage[index] + direction;
            if (row < 0 || row >= Rows.Count) return index;
            var target = Rows[row];
            double center = Bounds[index].Left + Bounds[index].Width / 2;
            int nearest = target.First; double best = double.MaxValue;
            for (int i = target.First; i < target.First + target.Count; i++) {
                double distance = Math.Abs(Bounds[i].Left + Bounds[i].Width / 2 - center);
                if (distance < best) { best = distance; nearest = i; }
            }
            return nearest;
        }
        internal int DropPosition(Point point, out Rect marker) {
            var row = Rows[FindRow(point.Y)];
            int i = row.First;
            while (i < row.First + row.Count && point.X >= Bounds[i].Left + Bounds[i].Width / 2) i++;
            double left = i < row.First + row.Count ? Bounds[i].Left - QuickPageLayout.Gap / 2 : Bounds[i - 1].Right + QuickPageLayout.Gap / 2;
            marker = new Rect(Math.Max(0, left), row.Top, 3, row.Height);
            return i;
        }
    }
}
