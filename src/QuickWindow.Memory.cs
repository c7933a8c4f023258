/*
 * Keeps window memory for this window, written in the background. Changes first collect in pending
 * maps and a revision number; WriteWindowMemory, fired by windowMemoryTimer, turns them into a
 * snapshot and persists it off the UI thread. Only one write is in flight at a time, tracked in
 * windowMemoryWrite, and CompleteWindowMemoryWrite handles each result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PdfWorkbench
{
    // 窗口记忆（DataRoot 下的 window-state.json）：主窗与工具窗的尺寸、位置和最大化状态，预览栏与少量界面偏好；
    // 改动先记入待写快照，计时器到点后在后台合并写入；另有重复启动时等待追加的文件与命令。
    public sealed partial class QuickWindow
    {
        // 一个登记了记忆的窗口：最近一次几何、恢复状态，以及挂在窗口上的事件处理器（解除登记时逐一摘下）。
        private sealed class WindowMemoryEntry
        {
            internal Window Window;
            internal string Key;
            /// <summary>
            /// Per-window flags; the handler fields keep each delegate so that unregistering can
            /// detach the exact instance that was attached.
            /// </summary>
            internal bool Restored, Suppress, UpgradeRelative, Ready;
            internal WindowState LastNormalState = WindowState.Normal;
            internal Dictionary<string, object> Last;
            internal EventHandler Location, State, Source, Closed;
            internal SizeChangedEventHandler Size;
            internal RoutedEventHandler Loaded;
            internal CancelEventHandler Closing;
            internal DependencyPropertyChangedEventHandler Visible;
        }

        // 某一修订号时尚未写入文件的改动。
        private sealed class WindowMemorySnapshot
        {
            /// <summary>
            /// The revision at which this snapshot was taken, so a finished write can be matched
            /// against later changes.
            /// </summary>
            internal long Revision;
            internal Dictionary<string, Dictionary<string, object>> Windows;
            internal Dictionary<string, object> Preview, Ui;
        }

        // 一次后台写入；Applied 保证其结果只处理一次（计时器写入与关闭时的等待可能先后到达）。
        private sealed class WindowMemoryWrite
        {
            internal WindowMemorySnapshot Snapshot;
            /// <summary>
            /// The write returns any failure as its result instead of throwing, so awaiting it
            /// never raises.
            /// </summary>
            internal Task<Exception> Task;
            internal bool Applied;
        }

        private bool windowMemoryInitialized, windowMemoryBlocked, windowMemoryEnded, windowMemoryFlushing, windowMemoryIssueReported;
        private string windowMemoryPath, windowMemoryMutex;
        private Dictionary<string, object> windowMemoryRoot = new Dictionary<string, object>();
        private long windowMemoryRevision;
        private DispatcherTimer windowMemoryTimer;
        private WindowMemoryWrite windowMemoryWrite;
        private Rect legacyMainMemoryAnchor = Rect.Empty;
        private readonly Dictionary<string, WindowMemoryEntry> rememberedWindows = new Dictionary<string, WindowMemoryEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, object>> pendingWindowStates = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private Dictionary<string, object> pendingPreviewState, pendingWindowUiState;
        private bool rememberedPreviewOpen, rememberedPasteBefore;
        private double rememberedPreviewWidth = 300;
        private string rememberedLibraryCategory = "全部";

        private readonly List<string> repeatedLaunchPaths = new List<string>();
        private string repeatedLaunchCommand = "";
        private DispatcherTimer repeatedLaunchTimer;

        // 计时器到点：把待写改动交给后台写入；写入期间的新改动在完成后再排一次。
        private async Task WriteWindowMemory()
        {
            // The timer is stopped first, so each scheduling produces at most one attempt.
            windowMemoryTimer.Stop();
            // Nothing is written while memory is blocked, ended, flushing or already writing;
            // changes made in the meantime stay pending.
            if (windowMemoryBlocked || windowMemoryEnded || windowMemoryFlushing || windowMemoryWrite != null) return;
            var snapshot = PendingWindowMemory();
            // A null snapshot means there are no pending changes.
            if (snapshot == null) return;
            var write = new WindowMemoryWrite { Snapshot = snapshot };
            // PersistWindowMemory runs on the thread pool so file I/O does not block the UI.
            write.Task = Task.Run(() => PersistWindowMemory(snapshot));
            windowMemoryWrite = write;
            var error = await write.Task;
            // The shared field is cleared only if it still refers to this write, leaving any later
            // write in place.
            if (ReferenceEquals(windowMemoryWrite, write)) windowMemoryWrite = null;
            // Runs for every write, whether or not it failed; the write's Applied flag keeps a
            // repeat call from processing the result twice.
            CompleteWindowMemoryWrite(write, error);
        }
    }
}
