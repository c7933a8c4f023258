/*
 * Runs a resident WPF worker process that owns at most one workbench window session at a time and
 * answers launch requests addressed to it. A request either arrives in-process at startup, or
 * reaches HandleInvocation through the single-instance listener thread. There each request is
 * matched by Id in a shared record table and marshalled to the UI thread, where AcceptOnUi creates
 * a session window, attaches to the open one, or refuses. Results go back as replies and as JSON
 * status files beside the request's startup path. A 700 ms dispatcher timer watches the launching
 * host process and those files, closing the window or shutting the application down when they
 * disappear. The same file also lays out page thumbnails in wrapping rows and writes image-only
 * PDFs from JPEG files.
 */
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
    /// <summary>
    /// Holds the per-process lease state; apart from HandleInvocation, which runs on the listener
    /// thread, every member is meant to run on the application's dispatcher thread.
    /// </summary>
    internal sealed class QuickResidentHost : IDisposable {
        /// <summary>
        /// One entry per request Id. The listener thread waits on Completion while the UI thread
        /// produces the reply. Operation is the queued dispatcher work, and Expired becomes 1 once
        /// the waiter has given up; it is always read and written through Interlocked.
        /// </summary>
        private sealed class InvocationRecord {
            internal QuickLaunchRequest Request;
            internal readonly TaskCompletionSource<QuickLaunchReply> Completion = new TaskCompletionSource<QuickLaunchReply>();
            internal DispatcherOperation Operation;
            internal int Expired;
        }
        /// <summary>
        /// The one window session currently owned. Ready is set after the first frame and the ready
        /// file, CloseRequested after the lifetime check has asked the window to close, and
        /// Finished guards FinishLease against running twice. Error carries a message into the done
        /// file.
        /// </summary>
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
        /// <summary>
        /// Worker pid and start time travel together in every reply and status file, so a later
        /// process that reuses the pid does not match the same identity.
        /// </summary>
        private readonly int workerPid;
        private readonly long workerStartedUtcTicks;
        private readonly DispatcherTimer lifetimeTimer;
        private readonly object recordsGate = new object();
        /// <summary>
        /// Keyed by request Id with ordinal comparison; recordOrder keeps insertion order for
        /// trimming, and both are only touched under recordsGate.
        /// </summary>
        private readonly Dictionary<string, InvocationRecord> records = new Dictionary<string, InvocationRecord>(StringComparer.Ordinal);
        private readonly Queue<string> recordOrder = new Queue<string>();
        /// <summary>
        /// Null when no window session exists; at most one lease is ever active.
        /// </summary>
        private ActiveLease active;
        /// <summary>
        /// Identity of the launching host being watched by CheckLifetime. It is set by
        /// StartPrepared or by each newly created lease.
        /// </summary>
        private int hostPid;
        private long hostStartedUtcTicks;
        private bool listening;
        private bool shutdownRequested;
        private bool upgradeRequested;
        private bool disposed;
        /// <summary>
        /// DateTime.MinValue means no deadline. StartPrepared sets a 12-second window for a real
        /// launch to arrive, and showing a window clears it again.
        /// </summary>
        private DateTime preparationExpiresUtc = DateTime.MinValue;

        internal QuickResidentHost(Application application, QuickSingleInstance singleInstance, string dataRoot, string executablePath) {
            app = application;
            instance = singleInstance;
            root = Path.GetFullPath(dataRoot);
            executable = Path.GetFullPath(executablePath);
            // The Process object is disposed once its id and start time (converted to UTC ticks)
            // are copied.
            using (var current = Process.GetCurrentProcess()) {
                workerPid = current.Id;
                workerStartedUtcTicks = current.StartTime.ToUniversalTime().Ticks;
            }
            // A DispatcherTimer raises Tick on the UI thread, so CheckLifetime shares that thread
            // with AcceptOnUi and FinishLease.
            lifetimeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            lifetimeTimer.Tick += delegate { CheckLifetime(); };
        }

        /// <summary>
        /// Handles the launch that started this process, already on the UI thread. The record is
        /// registered first so that a later request with the same Id, arriving through the
        /// listener, returns this same reply. Throwing on failure means the lifetime timer starts
        /// only after a successful launch. Listening for further requests begins later, in the
        /// window's ContentRendered handler.
        /// </summary>
        internal void StartInitial(QuickLaunchRequest request) {
            var record = AddRecord(request);
            QuickLaunchReply reply;
            try { reply = AcceptOnUi(request, record); } finally { ClearRequestInputs(request); }
            record.Completion.TrySetResult(reply);
            if (!reply.Ok) throw new System.InvalidOperationException(reply.Error);
            lifetimeTimer.Start();
        }

        /// <summary>
        /// Warm-start path that creates no window. It adopts the host identity from the request,
        /// starts listening at once, and gives a real launch 12 seconds to arrive before
        /// CheckLifetime requests shutdown. Failure to delete the startup file is ignored.
        /// </summary>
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

        /// <summary>
        /// Throws if the Id is already present. Callers may already hold recordsGate, which is
        /// allowed because Monitor locks are re-entrant. Trimming aims at 64 entries and visits
        /// each queued Id at most once (count is snapshotted). Entries that are still pending, or
        /// that belong to the active lease, go back to the queue, so the table can stay above 64.
        /// Example: with 65 entries and a completed oldest one, that one is removed and the loop
        /// stops.
        /// </summary>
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

        /// <summary>
        /// Runs on the listener thread. A repeated Id with the same fingerprint joins the existing
        /// record and gets its reply, while a changed fingerprint is refused without touching any
        /// window.
        /// </summary>
        private QuickLaunchReply HandleInvocation(QuickLaunchRequest request) {
            InvocationRecord record;
            lock (recordsGate) {
                if (records.TryGetValue(request.Id, out record)) {
                    if (record.Request.Fingerprint != request.Fingerprint)
                        return Reply(request.Id, false, false, "同一启动标识的内容发生变化，本次未追加或创建窗口。");
                } else record = AddRecord(request);
            }
            // Only a record with nothing scheduled and no result gets a dispatcher operation.
            // Records from StartInitial are already completed, so repeats of the first launch only
            // read the stored reply.
            if (record.Operation == null && !record.Completion.Task.IsCompleted) {
                if (app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished) {
                    record.Completion.TrySetResult(Reply(request.Id, false, false, "工作进程正在退出，请稍后重新触发。"));
                } else {
                    // Send priority puts this ahead of other queued dispatcher work so the
                    // 5-second wait below is spent on the request itself.
                    record.Operation = app.Dispatcher.BeginInvoke(new Action(delegate {
                        // If the waiter timed out before this ran, the request is answered as
                        // expired instead of creating a window late.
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
            // After 5 s the record is marked expired. Abort succeeds only while the operation is
            // still queued, which gives a clean timeout reply. If it is already running, the
            // caller gets a StateUnknown reply, and the record stays in the table so a query with
            // the same Id later returns the real result.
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
            // Clears the stored request, which can be a different object from the incoming one
            // when the record already existed.
            ClearRequestInputs(record.Request);
            return record.Completion.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Checks run in a fixed order: thread, prepare-only, shutdown, executable mismatch,
        /// pending upgrade, attach to the existing lease, host alive, expiry, then create. A
        /// repeated launch while a lease is open hands its paths and command to that window and
        /// replies with attached set; failing to write the ready file does not change that reply.
        /// </summary>
        private QuickLaunchReply AcceptOnUi(QuickLaunchRequest request, InvocationRecord record) {
            if (!app.Dispatcher.CheckAccess()) throw new InvalidOperationException("窗口会话必须在主线程认领。");
            if (request.PrepareOnly) return Reply(request.Id, false, false, "后台准备请求不能创建或追加窗口。");
            if (disposed || shutdownRequested || app.Dispatcher.HasShutdownStarted)
                return Reply(request.Id, false, false, "工作进程正在退出，请稍后重新触发。");
            // The expected executable path is compared case-insensitively with this process's full
            // path. On a mismatch, an open window blocks the upgrade; an idle worker is told to
            // restart and marks itself for exit.
            if (!string.Equals(request.ExpectedExecutable, executable, StringComparison.OrdinalIgnoreCase)) {
                if (active != null)
                    return Reply(request.Id, false, false, "已有旧版 PDF 工作台窗口仍在使用，请先保存并关闭旧窗口，再启动新版。");
                return UpgradeReply(request.Id, "空闲的旧版工作进程将退出，请启动新版。");
            }
            if (upgradeRequested) return UpgradeReply(request.Id, "工作进程正在为新版退出。");
            if (active != null) {
                // Attaching is refused once the lease's own host or startup file is gone, because
                // CheckLifetime is about to close that window.
                if (!LeaseContextAlive(active)) return Reply(request.Id, false, false, "原 Quicker 会话已经结束。请先保存草稿并关闭旧窗口，再重新触发。");
                active.Window.ApplyRepeatedLaunch(request.Paths, request.Command);
                var repeatedReply = Reply(request.Id, true, true, null);
                try { WriteReady(request, repeatedReply); } catch (Exception) { }
                return repeatedReply;
            }
            if (!QuickSingleInstance.ProcessIdentityAlive(request.HostPid, request.HostStartedUtcTicks))
                return Reply(request.Id, false, false, "启动本动作的 Quicker 已经退出。");
            // Expiry is checked here and again after the window is built, since construction can
            // take long enough for the waiter to time out.
            if (record != null && Interlocked.CompareExchange(ref record.Expired, 0, 0) != 0)
                return Reply(request.Id, false, false, "启动请求已过期，本次未创建窗口。");

            QuickSession session = null;
            QuickWindow window = null;
            ActiveLease lease = null;
            try {
                session = new QuickSession(root, request.StartupPath);
                window = new QuickWindow(session);
                // The Closed handler is not attached yet, so this Close does not run FinishLease;
                // the session is disposed here instead.
                if (record != null && Interlocked.CompareExchange(ref record.Expired, 0, 0) != 0) {
                    window.Close();
                    session.Dispose();
                    return Reply(request.Id, false, false, "启动请求已过期，本次未创建窗口。");
                }
                lease = new ActiveLease { Request = request, Session = session, Window = window };
                active = lease;
                // The watched host switches to this request's host, so CheckLifetime now follows
                // the process that opened this window.
                hostPid = request.HostPid;
                hostStartedUtcTicks = request.HostStartedUtcTicks;
                app.MainWindow = window;
                // Readiness is reported only after the first frame renders and the window reaches
                // the foreground. For the initial launch, listening also starts here. On failure,
                // shutdownRequested is set and the window is closed, so Closed leads to
                // FinishLease and then to application shutdown.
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
                // A shown window cancels the preparation deadline, so a prepared worker is no
                // longer shut down for waiting too long.
                preparationExpiresUtc = DateTime.MinValue;
                // This Ok only means the window was shown; the ready file written from
                // ContentRendered reports whether the session actually became usable.
                return Reply(request.Id, true, false, null);
            } catch (Exception ex) {
                // Undoes partial state: active and MainWindow are cleared only if they still point
                // at this attempt, cleanup is best-effort, and the failure is also written to the
                // ready file.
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

        /// <summary>
        /// listening is set only after StartListening returns, so a throw leaves it false and a
        /// later call tries again.
        /// </summary>
        private void EnsureListening() {
            if (listening || disposed) return;
            instance.StartListening(HandleInvocation);
            listening = true;
        }

        /// <summary>
        /// The lease's context lives while the host with the same pid and start time runs, the
        /// startup file exists, and no sibling ".close.request" file exists. Removing the startup
        /// file or creating that file therefore closes the window on the next tick.
        /// </summary>
        private bool LeaseContextAlive(ActiveLease lease) {
            return QuickSingleInstance.ProcessIdentityAlive(lease.Request.HostPid, lease.Request.HostStartedUtcTicks)
                && File.Exists(lease.Request.StartupPath)
                && !File.Exists(lease.Request.StartupPath + ".close.request");
        }

        /// <summary>
        /// When the host dies, shutdownRequested is set. With no lease, the worker exits at once,
        /// unless an upgrade is pending, whose exit is queued by UpgradeReply's AfterReply. With a
        /// lease, the window is closed instead, and FinishLease performs the shutdown.
        /// </summary>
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
            // If an earlier close did not take effect and the context is alive again, the flag is
            // reset so that a later loss of context triggers another close attempt.
            if (contextAlive && current.CloseRequested && current.Window.CanRetryResidentClose && current.Window.IsEnabled)
                current.CloseRequested = false;
            // CloseRequested makes the close request happen once per loss of context rather than
            // on every 700 ms tick.
            if (!contextAlive && !current.CloseRequested) {
                current.CloseRequested = true;
                current.Window.Close();
            }
        }

        /// <summary>
        /// Runs from the window's Closed event or from Dispose, and only once per lease. A retained
        /// process stays alive and keeps listening for the next launch. Otherwise the application
        /// shuts down, and a cleanup failure also cancels retention and appends its message to the
        /// error.
        /// </summary>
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
                // These clears are repeated in finally so they still happen when reading settings
                // or writing the done file throws.
                if (object.ReferenceEquals(active, lease)) active = null;
                if (object.ReferenceEquals(app.MainWindow, lease.Window)) app.MainWindow = null;
                if (retain && !shutdownRequested && !upgradeRequested && !disposed) {
                    try { EnsureListening(); } catch (Exception) { retain = false; }
                }
                // The done file is written only while the startup file exists. Its ok stays true
                // even when error carries a message.
                if (File.Exists(lease.Request.StartupPath))
                    WriteStatusFile(lease.Request.StartupPath + ".session.done", new { id = lease.Request.Id, ok = true, error = error, workerPid = workerPid, workerStartedUtcTicks = workerStartedUtcTicks });
            } catch (Exception) { retain = false; }
            finally {
                if (object.ReferenceEquals(active, lease)) active = null;
                if (object.ReferenceEquals(app.MainWindow, lease.Window)) app.MainWindow = null;
                lease.Window = null;
                lease.Session = null;
                // The worker exits unless retention succeeded and no shutdown, upgrade or dispose
                // is pending; the dispatcher check avoids calling Shutdown twice.
                if (!retain || shutdownRequested || upgradeRequested || disposed)
                    if (!app.Dispatcher.HasShutdownStarted && !app.Dispatcher.HasShutdownFinished) app.Shutdown();
            }
        }

        /// <summary>
        /// Every reply carries the worker identity, and LeaseCloseRetryable is always true.
        /// </summary>
        private QuickLaunchReply Reply(string id, bool ok, bool attached, string error) {
            return new QuickLaunchReply { Id = id, Ok = ok, Attached = attached, Error = error, WorkerPid = workerPid, WorkerStartedUtcTicks = workerStartedUtcTicks, LeaseCloseRetryable = true };
        }

        /// <summary>
        /// upgradeRequested is set at once, so later launches also get an upgrade reply and
        /// CheckLifetime stops shutting down on its own. When AfterReply runs, it queues a shutdown
        /// that happens only if no lease is open; an InvalidOperationException from BeginInvoke is
        /// ignored.
        /// </summary>
        private QuickLaunchReply UpgradeReply(string id, string message) {
            upgradeRequested = true;
            var reply = Reply(id, false, false, message);
            reply.RestartRequired = true;
            reply.AfterReply = delegate {
                try { app.Dispatcher.BeginInvoke(new Action(delegate { if (active == null) { shutdownRequested = true; app.Shutdown(); } }), DispatcherPriority.Send); } catch (System.InvalidOperationException) { }
            };
            return reply;
        }
        /// <summary>
        /// The path array is zeroed in place before being replaced, so any other holder of the same
        /// array also sees null entries and the stored record keeps no paths.
        /// </summary>
        private static void ClearRequestInputs(QuickLaunchRequest request) {
            if (request.Paths != null) Array.Clear(request.Paths, 0, request.Paths.Length);
            request.Paths = new string[0];
            request.Command = "";
        }

        /// <summary>
        /// The ready file sits beside the startup path with a ".ready.json" suffix and mirrors the
        /// reply's ok, attached and error.
        /// </summary>
        private void WriteReady(QuickLaunchRequest request, QuickLaunchReply reply) {
            WriteStatusFile(request.StartupPath + ".ready.json", new { id = request.Id, ok = reply.Ok, attached = reply.Attached, error = reply.Error, workerPid = workerPid, workerStartedUtcTicks = workerStartedUtcTicks });
        }

        /// <summary>
        /// The JSON goes to a uniquely named temporary file first and is then swapped in with
        /// Replace or Move, so a reader never sees a half-written status file. Deleting the
        /// temporary file in finally does nothing after a successful move; it removes leftovers
        /// after a failure.
        /// </summary>
        internal static void WriteStatusFile(string path, object value) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                string json = new JavaScriptSerializer().Serialize(value);
                File.WriteAllText(temporary, json, new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { try { File.Delete(temporary); } catch { } }
        }

        /// <summary>
        /// Safe to call twice. Because disposed is set first, finishing the open lease ends with
        /// application shutdown.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            lifetimeTimer.Stop();
            var current = active;
            if (current != null && !current.Finished) FinishLease(current);
        }
    }
    /// <summary>
    /// Lays out page thumbnails left to right in rows that wrap at the viewport width. Items are
    /// bottom-aligned within each row, and the layout answers hit tests for rows, vertical
    /// navigation and drop positions.
    /// </summary>
    internal sealed class QuickPageLayout {
        internal const double Margin = 6, Gap = 8, CaptionHeight = 19;
        internal sealed class Row { internal int First, Count; internal double Top, Height; }
        internal readonly Rect[] Bounds;
        internal readonly int[] RowByPage;
        internal readonly List<Row> Rows = new List<Row>();
        internal double Width, Height;
        private QuickPageLayout(int count) { Bounds = new Rect[count]; RowByPage = new int[count]; }
        /// <summary>
        /// Each item is at least 112 wide and equals the scaled page size plus 14 of padding, with
        /// the caption height added below. The first item of a row is placed even if it is wider
        /// than the viewport. Example: viewport 400, scale 1, pages 150 wide give items of 164.
        /// These sit at x 6 and 178; the third would end at 514, past 394, so it starts a new row.
        /// </summary>
        internal static QuickPageLayout Build(IList<QuickPageRef> pages, double viewportWidth, double scale) {
            var layout = new QuickPageLayout(pages.Count);
            double x = Margin, top = Margin, maxWidth = Margin, maxRowHeight = 0; int rowFirst = 0;
            for (int i = 0; i < pages.Count; i++) {
                double width, height;
                pages[i].DisplaySize(out width, out height);
                double itemWidth = Math.Max(112, Math.Max(1, width * scale) + 14);
                double itemHeight = Math.Max(1, height * scale) + 14 + CaptionHeight;
                if (i > rowFirst && x + itemWidth > viewportWidth - Margin) {
                    layout.FinishRow(rowFirst, i - rowFirst, top, maxRowHeight);
                    top += maxRowHeight + Gap; x = Margin; rowFirst = i; maxRowHeight = 0;
                }
                // Y is left at 0 here; FinishRow sets it once the row's height is known.
                layout.Bounds[i] = new Rect(x, 0, itemWidth, itemHeight);
                maxRowHeight = Math.Max(maxRowHeight, itemHeight);
                maxWidth = Math.Max(maxWidth, x + itemWidth);
                x += itemWidth + Gap;
            }
            if (pages.Count > 0) layout.FinishRow(rowFirst, pages.Count - rowFirst, top, maxRowHeight);
            // The width never falls below the viewport, and an empty page list still gets a height
            // of 1.
            layout.Width = Math.Max(viewportWidth, maxWidth + Margin);
            layout.Height = pages.Count == 0 ? 1 : top + maxRowHeight + Margin;
            return layout;
        }
        /// <summary>
        /// Each item's Y becomes top plus row height minus its own height, which bottom-aligns
        /// items of different heights. RowByPage records which row each page landed in.
        /// </summary>
        private void FinishRow(int start, int count, double top, double height) {
            int row = Rows.Count;
            Rows.Add(new Row { First = start, Count = count, Top = top, Height = height });
            for (int i = start; i < start + count; i++) {
                var b = Bounds[i]; b.Y = top + height - b.Height; Bounds[i] = b; RowByPage[i] = row;
            }
        }
        /// <summary>
        /// Binary search for the last row whose Top is at or above y; y above the first row gives
        /// 0, and so does an empty layout. Rounding mid upward keeps low = mid from looping
        /// forever.
        /// </summary>
        internal int FindRow(double y) {
            int low = 0, high = Rows.Count - 1;
            while (low < high) {
                int mid = (low + high + 1) / 2;
                if (Rows[mid].Top <= y) low = mid; else high = mid - 1;
            }
            return low;
        }
        /// <summary>
        /// direction moves up (-1) or down (+1) one row. Within that row it picks the page whose
        /// horizontal center is nearest, keeping the leftmost on ties. At the first or last row it
        /// returns the same index.
        /// </summary>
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
        /// <summary>
        /// The insertion index is the first page in the row whose center lies to the right of the
        /// point, or the position just after the row's last page. The 3-wide marker sits half a gap
        /// before that page, or after the last one. This needs at least one row.
        /// </summary>
        internal int DropPosition(Point point, out Rect marker) {
            var row = Rows[FindRow(point.Y)];
            int i = row.First;
            while (i < row.First + row.Count && point.X >= Bounds[i].Left + Bounds[i].Width / 2) i++;
            double left = i < row.First + row.Count ? Bounds[i].Left - QuickPageLayout.Gap / 2 : Bounds[i - 1].Right + QuickPageLayout.Gap / 2;
            marker = new Rect(Math.Max(0, left), row.Top, 3, row.Height);
            return i;
        }
    }
    /// <summary>
    /// Writes a PDF 1.4 file with one page per JPEG, embedding each file's bytes unchanged through
    /// DCTDecode. Object 1 is the catalog and 2 the page tree; page i uses objects 3+3i (page),
    /// 4+3i (content) and 5+3i (image). Example: two images give objects 3 to 8 and a
    /// cross-reference table of 9 entries.
    /// </summary>
    internal static class PdfImageDocument {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static void Write(IList<string> images, IList<PdfPageSize> sizes, string output, System.Threading.CancellationToken token, bool fitImage = false) {
            if (images == null || sizes == null || images.Count == 0 || images.Count != sizes.Count || images.Count > 200000)
                throw new ArgumentException("纯图 PDF 的图片与页面尺寸必须逐页对应（1 至 200000 页）。");
            if (string.IsNullOrWhiteSpace(output)) throw new ArgumentException("纯图 PDF 输出位置不能为空。");
            for (int index = 0; index < sizes.Count; index++)
                if (sizes[index] == null || !ValidPoints(sizes[index].Width) || !ValidPoints(sizes[index].Height))
                    throw new ArgumentException("第 " + (index + 1) + " 页的纸张尺寸无效。");
            token.ThrowIfCancellationRequested();
            // maximum is the highest object number, and the checked multiplication throws instead
            // of wrapping.
            int maximum = checked(2 + images.Count * 3);
            var offsets = new long[maximum + 1];
            // CreateNew throws if the output file already exists.
            using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                Ascii(stream, "%PDF-1.4\n%"); stream.Write(new byte[] { 226, 227, 207, 211, 10 }, 0, 5);
                BeginObject(stream, offsets, 1); Ascii(stream, "<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                BeginObject(stream, offsets, 2);
                Ascii(stream, "<< /Type /Pages /Count " + images.Count.ToString(Inv) + " /Kids [");
                for (int index = 0; index < images.Count; index++) Ascii(stream, (3 + index * 3).ToString(Inv) + " 0 R ");
                Ascii(stream, "] >>\nendobj\n");
                for (int index = 0; index < images.Count; index++) {
                    token.ThrowIfCancellationRequested();
                    int page = 3 + index * 3, content = page + 1, image = page + 2;
                    string width = Points(sizes[index].Width), height = Points(sizes[index].Height);
                    using (var source = new FileStream(images[index], FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        int imageWidth, imageHeight, components;
                        ReadJpeg(source, out imageWidth, out imageHeight, out components);
                        BeginObject(stream, offsets, page);
                        Ascii(stream, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /XObject << /Im0 " + image.ToString(Inv) + " 0 R >> >> /Contents " + content.ToString(Inv) + " 0 R >>\nendobj\n");
                        // Without fitImage the image is stretched to fill the page. With it, the
                        // image is scaled uniformly and centered. Example: a page of 600x800 and
                        // an image of 1200x1200 give scale 0.5, a 600x600 picture, x 0 and y 100.
                        double drawWidth = sizes[index].Width, drawHeight = sizes[index].Height, x = 0, y = 0;
                        if (fitImage) {
                            double scale = Math.Min(drawWidth / imageWidth, drawHeight / imageHeight);
                            drawWidth = imageWidth * scale; drawHeight = imageHeight * scale;
                            x = (sizes[index].Width - drawWidth) / 2; y = (sizes[index].Height - drawHeight) / 2;
                        }
                        // The cm matrix maps the image's unit square onto the drawing rectangle in
                        // points, and q/Q keep that transform local to the image.
                        string operations = "q\n" + Points(drawWidth) + " 0 0 " + Points(drawHeight) + " " + Points(x) + " " + Points(y) + " cm\n/Im0 Do\nQ\n";
                        BeginObject(stream, offsets, content);
                        Ascii(stream, "<< /Length " + Encoding.ASCII.GetByteCount(operations).ToString(Inv) + " >>\nstream\n" + operations + "endstream\nendobj\n");
                        BeginObject(stream, offsets, image);
                        // The stream length is the whole JPEG file length, and the file is rewound
                        // because ReadJpeg left its position inside the header.
                        Ascii(stream, "<< /Type /XObject /Subtype /Image /Width " + imageWidth.ToString(Inv) + " /Height " + imageHeight.ToString(Inv) + " /ColorSpace " + (components == 1 ? "/DeviceGray" : "/DeviceRGB") + " /BitsPerComponent 8 /Filter /DCTDecode /Length " + source.Length.ToString(Inv) + " >>\nstream\n");
                        source.Position = 0; Copy(source, stream, token);
                        Ascii(stream, "\nendstream\nendobj\n");
                    }
                }
                token.ThrowIfCancellationRequested();
                // Each object's offset was recorded by BeginObject. Entry 0 is the standard
                // free-list head, and every entry is a 10-digit offset line.
                long xref = stream.Position;
                Ascii(stream, "xref\n0 " + (maximum + 1).ToString(Inv) + "\n0000000000 65535 f \n");
                for (int index = 1; index <= maximum; index++) Ascii(stream, offsets[index].ToString("D10", Inv) + " 00000 n \n");
                Ascii(stream, "trailer\n<< /Size " + (maximum + 1).ToString(Inv) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(Inv) + "\n%%EOF\n");
                stream.Flush();
                token.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// Accepts finite sizes greater than 0 and at most 10,000,000 points.
        /// </summary>
        private static bool ValidPoints(double value) { return value > 0 && value <= 10000000 && !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Invariant formatting with up to eight decimals and no exponent, as PDF numbers require.
        /// </summary>
        private static string Points(double value) { return value.ToString("0.########", Inv); }
        private static void BeginObject(Stream stream, long[] offsets, int number) {
            // Offsets must fit the 10-digit field of the cross-reference table.
            if (stream.Position > 9999999999L) throw new IOException("纯图 PDF 过大，请拆分后处理。");
            offsets[number] = stream.Position; Ascii(stream, number.ToString(Inv) + " 0 obj\n");
        }
        private static void Ascii(Stream stream, string value) { byte[] bytes = Encoding.ASCII.GetBytes(value); stream.Write(bytes, 0, bytes.Length); }
        private static void Copy(Stream input, Stream output, System.Threading.CancellationToken token) {
            var buffer = new byte[65536]; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
        }
        private static int Byte(Stream stream) { int value = stream.ReadByte(); if (value < 0) throw new InvalidDataException("JPEG 图片数据不完整。"); return value; }
        private static int Word(Stream stream) { return Byte(stream) * 256 + Byte(stream); }
        /// <summary>
        /// Requires an SOI marker at the start and an EOI marker at the end, within a 1 GiB file.
        /// It then walks header segments from offset 2, stopping at the first SOF0, SOF1 or SOF2
        /// frame header. Only the first 8 MiB are scanned, and reaching a scan start or another
        /// SOI/EOI first is an error. Sample precision must be 8 bits with 1 or 3 components, which
        /// Write maps to gray or RGB.
        /// </summary>
        private static void ReadJpeg(FileStream stream, out int width, out int height, out int components) {
            width = height = components = 0;
            if (stream.Length < 4 || stream.Length > 1024L * 1024 * 1024 || Byte(stream) != 255 || Byte(stream) != 216) throw new InvalidDataException("纯图 PDF 仅接受本次生成的有效 JPEG 图片。");
            stream.Position = stream.Length - 2;
            if (Byte(stream) != 255 || Byte(stream) != 217) throw new InvalidDataException("JPEG 图片缺少结束标记。");
            stream.Position = 2;
            while (stream.Position < stream.Length && stream.Position <= 8 * 1024 * 1024) {
                if (Byte(stream) != 255) throw new InvalidDataException("JPEG 图片头格式无效。");
                // Repeated 0xFF bytes before a marker are fill bytes and are skipped.
                int marker; do { marker = Byte(stream); } while (marker == 255);
                if (marker == 0 || marker == 216 || marker == 217 || marker == 218) throw new InvalidDataException("JPEG 图片没有可用的尺寸信息。");
                // TEM and RST0–RST7 stand alone, with no length field to skip.
                if (marker == 1 || (marker >= 208 && marker <= 215)) continue;
                // A segment length counts its own two bytes, which is why the skips below subtract
                // 2.
                int segment = Word(stream);
                if (segment < 2 || stream.Position + segment - 2 > stream.Length) throw new InvalidDataException("JPEG 图片头长度无效。");
                if (marker == 192 || marker == 193 || marker == 194) {
                    if (segment < 8 || Byte(stream) != 8) throw new InvalidDataException("仅支持 8 位 JPEG 图片。");
                    height = Word(stream); width = Word(stream); components = Byte(stream);
                    if ((components != 1 && components != 3) || segment < 8 + components * 3) throw new InvalidDataException("JPEG 图片必须为灰度或 RGB。");
                    PdfImageCodec.ValidateDimensions(width, height);
                    return;
                }
                stream.Position += segment - 2;
            }
            throw new InvalidDataException("未能读取 JPEG 图片尺寸。");
        }
    }
}
