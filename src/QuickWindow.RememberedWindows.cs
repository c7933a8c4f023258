/*
 * Keeps the page-manager workspace and a small per-user window memory in step with the main
 * QuickWindow. The page-manager methods reload, hide or tear down the page workspace, and ask
 * through a modal dialog before dirty drafts or the internal page clipboard would be lost. The
 * memory side loads window-state.json under session.DataRoot once. It restores each registered
 * window's geometry and then hooks that window's events. Each change is merged into the in-memory
 * root, the shared windowMemoryRevision is bumped and a write is scheduled; the 650 ms timer's
 * Tick runs WriteWindowMemory. Any read or validation failure sets windowMemoryBlocked, which
 * stops every later write for the session and leaves the file on disk untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Size = System.Windows.Size;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// Refuses to run while a job or page export is busy or when there is no page manager
        /// window. Asks first only when something would be lost: a dirty draft, or anything in the
        /// internal page clipboard.
        /// </summary>
        private void ReloadPageWorkspace() {
            if (busy || pageExportBusy || pageManagerWindow == null) return;
            // A non-empty internal clipboard alone is enough to ask, even when no document has a
            // dirty draft.
            var hasDraftHistory = pageClipboard.Count > 0 || pageDocuments.Any(d => d.Draft != null && d.Draft.Dirty);
            if (hasDraftHistory) {
                var decision = new Window {
                    Owner = pageManagerWindow, Title = "重新加载页面来源",
                    Width = 480, Height = 230, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                QuickTheme.Apply(decision, workbenchThemePreference ?? session.Settings.Theme);
                // The dialog is registered before ShowDialog, so a remembered placement for this
                // key is applied before it first appears.
                RegisterRememberedWindow(decision, "reloadConfirm");
                var root = new DockPanel { Margin = new Thickness(16) };
                decision.Content = root;
                var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
                DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
                var reload = false;
                buttons.Children.Add(SmallButton("保留草稿", "返回当前页面工作区", () => decision.Close()));
                buttons.Children.Add(SmallButton("放弃草稿并重载", "放弃全部文档的未另存页面修改及内部页面剪贴板；已另存文件与系统剪贴板不变", () => { reload = true; decision.Close(); }));
                var message = Text("重新加载会放弃本次所有文档的未另存页面修改和内部页面剪贴板，再读取最新来源。\n已经另存的 PDF 与原文件不变。", 12, false);
                message.TextWrapping = TextWrapping.Wrap; root.Children.Add(message);
                // Only the discard button sets reload, so closing the dialog from its title bar
                // keeps the drafts, the same as the keep button.
                decision.ShowDialog(); if (!reload) return;
            }
            EndPageDrag(); CancelPageThumbnails();
            // The version is bumped before the read and preview tokens are cancelled.
            pageReadVersion++;
            if (pageReadCancellation != null) pageReadCancellation.Cancel();
            if (pagePreviewCancellation != null) pagePreviewCancellation.Cancel();
            // Here the preview window is closed and dropped, whereas HidePageManager only hides
            // it.
            if (pagePreviewWindow != null) { pagePreviewWindow.Close(); pagePreviewWindow = null; }
            // The selected document is kept across the reset so it can be selected again
            // afterwards. With nothing selected, the pages are rendered directly.
            var previous = pageDocument;
            // The documents stay in pageDocuments. Only their draft, source-stamp flags and scroll
            // position are reset.
            foreach (var document in pageDocuments) { document.Draft = null; document.HasSourceStamp = false; document.SourceChanged = false; document.Scroll = 0; }
            pageDocument = null; pageClipboard.Clear();
            pageThumbnails.Clear(); pageThumbnailOrder.Clear(); pageThumbnailErrors.Clear();
            pageSnapshotSources.Clear();
            session.ReleasePageSourceSnapshots(); RefreshPageDocuments();
            if (previous != null) SelectPageDocument(previous); else RenderManagedPages(true);
        }

        /// <summary>
        /// Hides the workspace without discarding anything: documents, drafts and the clipboard
        /// stay in memory. Background reads, previews and thumbnails are cancelled. Nothing happens
        /// while an export runs.
        /// </summary>
        private void HidePageManager() {
            if (pageExportBusy) return;
            EndPageDrag(); CancelPageThumbnails();
            if (pageReadCancellation != null) pageReadCancellation.Cancel();
            if (pagePreviewCancellation != null) pagePreviewCancellation.Cancel();
            if (pagePreviewWindow != null) pagePreviewWindow.Hide();
            if (parameterPageScope != null) HideParameters();
            if (pageManagerWindow != null) pageManagerWindow.Hide();
            Activate();
        }

        /// <summary>
        /// Applies the theme only to page windows that currently exist.
        /// </summary>
        private void ApplyPageManagerTheme(string preference) {
            if (pageManagerWindow != null) QuickTheme.Apply(pageManagerWindow, preference);
            if (pagePreviewWindow != null) QuickTheme.Apply(pagePreviewWindow, preference);
        }

        /// <summary>
        /// Returns true when the caller may go on closing and false to keep things open. It returns
        /// true at once while disposing or when no draft is dirty. It returns false during a final
        /// save. During an export it requests cancellation, marks closeAfterCancel and returns
        /// false. It returns true when busy, without asking. Otherwise it asks the user.
        /// </summary>
        private bool TryClosePageManager() {
            if (pageManagerDisposing || pageDocuments.All(d => d.Draft == null || !d.Draft.Dirty)) return true;
            if (pageFinalSave) return false;
            if (pageExportBusy) {
                closeAfterCancel = true; if (operationCancellation != null) operationCancellation.Cancel();
                PageFeedback("正在安全停止；完成后会询问未另存页面草稿。", false); return false;
            }
            if (busy) return true;
            var dirtyCount = pageDocuments.Count(d => d.Draft != null && d.Draft.Dirty);
            // The owner is the page manager only while it is visible; otherwise the dialog centres
            // on this main window.
            var decision = new Window {
                Owner = pageManagerWindow != null && pageManagerWindow.IsVisible ? pageManagerWindow : this,
                Title = "保留页面修改", Width = 480, Height = 230,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            QuickTheme.Apply(decision, workbenchThemePreference ?? session.Settings.Theme);
            RegisterRememberedWindow(decision, "closeDraftConfirm");
            var root = new DockPanel { Margin = new Thickness(16) };
            decision.Content = root;
            var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
            // The answer starts at 0, so closing the dialog from its title bar counts as "return
            // and continue".
            var answer = 0;
            buttons.Children.Add(SmallButton("返回继续", "保留草稿并继续工作", () => { answer = 0; decision.Close(); }));
            buttons.Children.Add(SmallButton("放弃草稿", "关闭本次页面草稿；原文件不变，已经另存的结果保留", () => { answer = 2; decision.Close(); }));
            var save = MakeButton("全部另存后关闭", () => { answer = 1; decision.Close(); });
            // The primary style is looked up through the dialog after the theme was applied to it.
            save.Style = (Style)decision.FindResource("Q.PrimaryButton"); buttons.Children.Add(save);
            var message = Text("还有 " + dirtyCount + " 份 PDF 的页面修改未另存。\n可以全部另存为新文件、放弃本次草稿，或返回继续编辑。", 12, false);
            message.TextWrapping = TextWrapping.Wrap; root.Children.Add(message);
            decision.ShowDialog();
            // Discarding tears the page manager down and lets the close proceed. Saving starts an
            // asynchronous save whose task is not awaited, so false is still returned and the
            // close does not happen here.
            if (answer == 2) { ClosePageManager(); return true; }
            if (answer == 1) _ = SaveDirtyDocumentsAndClose();
            return false;
        }

        /// <summary>
        /// The disposing flag is set first, so any TryClosePageManager call made while these
        /// windows close returns true at once. Unlike reload or hide, the cancellation sources are
        /// disposed and nulled, and every page collection and cached reference is cleared.
        /// </summary>
        private void ClosePageManager() {
            pageManagerDisposing = true;
            EndPageDrag(); CancelPageThumbnails();
            if (pageReadCancellation != null) { pageReadCancellation.Cancel(); pageReadCancellation.Dispose(); pageReadCancellation = null; }
            if (pagePreviewCancellation != null) { pagePreviewCancellation.Cancel(); pagePreviewCancellation.Dispose(); pagePreviewCancellation = null; }
            if (pageDragTimer != null) pageDragTimer.Stop();
            if (pagePreviewWindow != null) { pagePreviewWindow.Close(); pagePreviewWindow = null; }
            if (pageManagerWindow != null) { pageManagerWindow.Close(); pageManagerWindow = null; }
            pageDocuments.Clear(); pageClipboard.Clear();
            pageThumbnails.Clear(); pageThumbnailOrder.Clear(); pageThumbnailErrors.Clear();
            visiblePageCards.Clear(); visiblePageImages.Clear(); pageEditingButtons.Clear();
            pageDocument = null; pageLayout = null; pageRenderedDraft = null; pageSnapshotSources.Clear(); session.ReleasePageSourceSnapshots();
        }

        /// <summary>
        /// Read-only views of the remembered values. They hold the defaults from the catch block
        /// below whenever the file could not be read.
        /// </summary>
        private bool RememberedPreviewOpen { get { return rememberedPreviewOpen; } }
        private double RememberedPreviewWidth { get { return rememberedPreviewWidth; } }
        private string RememberedLibraryCategory { get { return rememberedLibraryCategory; } }
        private bool RememberedPasteBefore { get { return rememberedPasteBefore; } }

        // Local settings stay under this tool's DataRoot and never follow a project or document.
        private void InitializeWindowMemory() {
            // The initialized flag is set before any work, so a failed load is not retried on
            // later calls.
            if (windowMemoryInitialized) return;
            windowMemoryInitialized = true;
            windowMemoryPath = System.IO.Path.Combine(session.DataRoot, "window-state.json");
            using (var hasher = SHA256.Create()) {
                // The name is "Local\\" plus the first 28 hex digits of a SHA-256 over the
                // upper-cased full path. Paths that differ only in letter case therefore map to
                // the same name.
                windowMemoryMutex = "Local\\PdfWorkbench.WindowState." + BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(windowMemoryPath).ToUpperInvariant()))).Replace("-", "").Substring(0, 28);
            }
            // Every shape or range problem is thrown as an exception so that the single catch
            // below handles it. The catch blocks writes and resets all four remembered values,
            // including any that were already set before the failing field.
            try {
                if (File.Exists(windowMemoryPath)) {
                    // Existing root is rewritten completely, so fields from a newer build are preserved.
                    windowMemoryRoot = ReadWindowMemoryFile(windowMemoryPath);
                    var preview = OptionalMemoryObject(windowMemoryRoot, "preview");
                    if (preview != null) {
                        object value;
                        if (preview.TryGetValue("open", out value)) rememberedPreviewOpen = MemoryBoolean(value, "preview.open");
                        if (preview.TryGetValue("width", out value)) {
                            var width = MemoryNumber(value, "preview.width");
                            // Out-of-range widths reject the whole file, while small positive ones
                            // are raised to 160. For example, 120 becomes 160, 420 stays 420, and
                            // 0 or 200000 throws.
                            if (width <= 0 || width > 100000) throw new InvalidDataException("preview.width 无效。");
                            rememberedPreviewWidth = Math.Max(160, width);
                        }
                    }
                    var windows = OptionalMemoryObject(windowMemoryRoot, "windows");
                    if (windows != null && windows.ContainsKey("main")) {
                        // The old main-window record is only used as an anchor rectangle. When it
                        // was maximized, the anchor becomes the work area chosen for this window
                        // instead of its restore rectangle.
                        var main = MemoryObject(windows["main"], "windows.main");
                        ValidateWindowGeometry(main);
                        legacyMainMemoryAnchor = new Rect(MemoryNumber(main["left"], "left"), MemoryNumber(main["top"], "top"), MemoryNumber(main["width"], "width"), MemoryNumber(main["height"], "height"));
                        // Normal-size launchers recorded under the old shared record should not be
                        // compared with the main window's maximized restore rectangle.
                        if (MemoryBoolean(main["maximized"], "maximized")) legacyMainMemoryAnchor = ChooseMemoryWorkArea(this, legacyMainMemoryAnchor);
                    }
                    var ui = OptionalMemoryObject(windowMemoryRoot, "ui");
                    if (ui != null) {
                        object value;
                        if (ui.TryGetValue("libraryCategory", out value)) {
                            if (!(value is string)) throw new InvalidDataException("ui.libraryCategory 应为文本。");
                            // A non-string category is an error, but an unknown string is silently
                            // ignored, leaving the current category.
                            if (IsRememberedLibraryCategory((string)value)) rememberedLibraryCategory = (string)value;
                        }
                        if (ui.TryGetValue("pagePasteBefore", out value)) rememberedPasteBefore = MemoryBoolean(value, "ui.pagePasteBefore");
                    }
                }
            } catch (Exception exception) {
                windowMemoryBlocked = true;
                rememberedPreviewOpen = false;
                rememberedPreviewWidth = 300;
                rememberedLibraryCategory = "全部";
                rememberedPasteBefore = false;
                ReportWindowMemoryIssue("窗口记忆文件无法读取，已保留原文件；本次使用默认位置，不会自动覆盖。\n" + exception.GetBaseException().Message);
            }
            // The timer is only created here. The Tick handler awaits the write inside an async
            // lambda.
            windowMemoryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
            windowMemoryTimer.Tick += async (sender, e) => await WriteWindowMemory();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += WindowMemoryDisplayChanged;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += WindowMemoryPreferenceChanged;
            // After the main window closes, windowMemoryEnded stops further captures. The static
            // SystemEvents handlers are removed, because static events keep their subscribers
            // alive. Entries are detached from a copied list.
            Closed += (sender, e) => {
                windowMemoryEnded = true;
                if (windowMemoryTimer != null) windowMemoryTimer.Stop();
                if (repeatedLaunchTimer != null) repeatedLaunchTimer.Stop();
                repeatedLaunchPaths.Clear();
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= WindowMemoryDisplayChanged;
                Microsoft.Win32.SystemEvents.UserPreferenceChanged -= WindowMemoryPreferenceChanged;
                foreach (var entry in rememberedWindows.Values.ToList()) DetachRememberedWindow(entry);
                rememberedWindows.Clear();
            };
        }

        // Returns true when remembered geometry was restored.
        private bool RegisterRememberedWindow(Window window, string key) {
            // Keys must be 1 to 80 characters long. char.IsLetterOrDigit also accepts non-Latin
            // letters, so keys such as Chinese words pass; spaces and slashes fail.
            if (window == null) throw new ArgumentNullException("window");
            if (string.IsNullOrWhiteSpace(key) || key.Length > 80 || key.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.')) throw new ArgumentException("窗口记忆键只能包含字母、数字、点、短横线或下划线。", "key");
            if (!windowMemoryInitialized) InitializeWindowMemory();
            WindowMemoryEntry previous;
            // Registering the same window again under the same key returns the earlier result and
            // changes nothing. A different window under that key forces a final capture of the old
            // one, even if it is hidden, before it is replaced.
            if (rememberedWindows.TryGetValue(key, out previous)) {
                if (ReferenceEquals(previous.Window, window)) return previous.Restored;
                CaptureRememberedWindow(previous, true); DetachRememberedWindow(previous);
            }
            var entry = new WindowMemoryEntry { Window = window, Key = key };
            Dictionary<string, object> saved = null;
            if (!windowMemoryBlocked) {
                try {
                    var windows = OptionalMemoryObject(windowMemoryRoot, "windows");
                    if (windows != null && windows.ContainsKey(key)) {
                        saved = MemoryObject(windows[key], "windows." + key);
                        ValidateWindowGeometry(saved);
                        // A child record saved without relativeTo is flagged, so that after Loaded
                        // it is written again with offsets from the main window.
                        entry.UpgradeRelative = !ReferenceEquals(window, this) && !saved.ContainsKey("relativeTo");
                        // Position before wiring events so initial placement cannot overwrite real data.
                        entry.Suppress = true; RestoreRememberedGeometry(window, saved); entry.Suppress = false;
                        entry.Restored = true;
                    }
                } catch (Exception exception) {
                    // A bad record for one key blocks memory writes for every key for the rest of
                    // the session.
                    entry.Suppress = false;
                    windowMemoryBlocked = true;
                    ReportWindowMemoryIssue("窗口记忆数据无效，已保留原文件；本次不自动覆盖。\n" + exception.GetBaseException().Message);
                }
            }
            // A child without saved data still opens beside the owner instead of at a stale screen corner.
            if (!ReferenceEquals(window, this) && !entry.Restored) {
                entry.Suppress = true;
                try { RestoreRememberedGeometry(window, DefaultChildGeometry(window)); } finally { entry.Suppress = false; }
            }
            rememberedWindows[key] = entry;
            // The handlers are stored on the entry so that detaching can remove exactly these
            // delegate instances.
            entry.Location = (sender, e) => CaptureRememberedWindow(entry, false);
            entry.Size = (sender, e) => CaptureRememberedWindow(entry, false);
            // The last non-minimized state is tracked, so a window minimized from maximized is
            // still saved as maximized.
            entry.State = (sender, e) => { if (window.WindowState != WindowState.Minimized) entry.LastNormalState = window.WindowState; CaptureRememberedWindow(entry, false); };
            // SourceInitialized fires once the window handle exists, and geometry is applied again
            // at that point. After Loaded it prefers the last captured geometry, then the saved
            // record, then the default beside the owner. The main window is left alone.
            entry.Source = (sender, e) => {
                if (ReferenceEquals(window, this)) return;
                try {
                    entry.Suppress = true;
                    RestoreRememberedGeometry(window, entry.Ready && entry.Last != null ? entry.Last : (saved ?? DefaultChildGeometry(window)));
                } catch (Exception exception) { ReportWindowMemoryIssue("窗口位置恢复失败，当前窗口仍可正常使用。\n" + exception.GetBaseException().Message); }
                finally { entry.Suppress = false; }
            };
            // Loaded records the current geometry as the baseline without writing it, so a later
            // capture writes only after a real change. For an upgrade, clearing Last makes
            // SameWindowGeometry(null, geometry) false, which forces one write.
            entry.Loaded = (sender, e) => {
                if (windowMemoryEnded || !window.IsLoaded) return;
                entry.LastNormalState = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
                entry.Last = CurrentWindowGeometry(entry);
                entry.Ready = true;
                if (entry.UpgradeRelative) { entry.UpgradeRelative = false; entry.Last = null; CaptureRememberedWindow(entry, false); }
            };
            // A child window that becomes visible again is moved back to its last known geometry
            // before the capture. The Suppress check keeps this handler from re-entering while the
            // restore itself runs.
            entry.Visible = (sender, e) => {
                if (!window.IsVisible || !entry.Ready || entry.Suppress || ReferenceEquals(window, this) || windowMemoryEnded) return;
                try { entry.Suppress = true; RestoreRememberedGeometry(window, entry.Last ?? saved ?? DefaultChildGeometry(window)); }
                catch (Exception exception) { ReportWindowMemoryIssue("子窗口位置暂未能恢复，将保留当前窗口。\n" + exception.GetBaseException().Message); }
                finally { entry.Suppress = false; }
                CaptureRememberedWindow(entry, false);
            };
            // Both Closing and Closed capture with closing set, so a hidden window may still be
            // recorded as it goes.
            entry.Closing = (sender, e) => CaptureRememberedWindow(entry, true);
            entry.Closed = (sender, e) => {
                CaptureRememberedWindow(entry, true);
                DetachRememberedWindow(entry);
                WindowMemoryEntry current;
                // The entry is removed only if the dictionary still holds it; a newer registration
                // under the same key is kept.
                if (rememberedWindows.TryGetValue(entry.Key, out current) && ReferenceEquals(current, entry)) rememberedWindows.Remove(entry.Key);
            };
            window.LocationChanged += entry.Location;
            window.SizeChanged += entry.Size;
            window.StateChanged += entry.State;
            window.SourceInitialized += entry.Source;
            window.Loaded += entry.Loaded;
            window.Closing += entry.Closing;
            window.Closed += entry.Closed;
            window.IsVisibleChanged += entry.Visible;
            // Loaded will not fire for a window that is already loaded, so the baseline is taken
            // here instead.
            if (window.IsLoaded) {
                entry.LastNormalState = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
                entry.Last = CurrentWindowGeometry(entry);
                entry.Ready = true;
            }
            return entry.Restored;
        }

        /// <summary>
        /// Finishes every entry whose window is this main window: a final capture, then detach and
        /// removal. The list is copied so that the dictionary can change inside the loop.
        /// </summary>
        private void DetachCurrentPanelWindowMemory() {
            foreach (var entry in rememberedWindows.Values.Where(item => ReferenceEquals(item.Window, this)).ToList()) {
                CaptureRememberedWindow(entry, true);
                DetachRememberedWindow(entry);
                rememberedWindows.Remove(entry.Key);
            }
        }

        private void SavePreviewMemory(bool open, double width) {
            if (!windowMemoryInitialized) InitializeWindowMemory();
            // NaN, infinite and out-of-range widths fall back to the remembered width. For
            // example, 150 with an unchanged open flag becomes the remembered value, and the
            // method returns without doing anything.
            if (double.IsNaN(width) || double.IsInfinity(width) || width < 160 || width > 100000) width = rememberedPreviewWidth;
            if (rememberedPreviewOpen == open && Math.Abs(rememberedPreviewWidth - width) < 0.5) return;
            // The in-session values change even when memory is blocked; only persistence is
            // skipped.
            rememberedPreviewOpen = open; rememberedPreviewWidth = width;
            if (windowMemoryBlocked) return;
            // The preview state is kept as a pending copy and is also merged into the root that is
            // written.
            pendingPreviewState = new Dictionary<string, object> { { "open", open }, { "width", width } };
            MergeMemoryObject(windowMemoryRoot, "preview", pendingPreviewState);
            windowMemoryRevision++; ScheduleWindowMemoryWrite();
        }

        /// <summary>
        /// Accepts the three fixed names plus any ID that QuickOperationCategoryPreferences
        /// recognises.
        /// </summary>
        private static bool IsRememberedLibraryCategory(string category) {
            return category == "全部" || category == "常用" || category == "收藏" ||
                QuickOperationCategoryPreferences.IsCategoryId(category);
        }

        private void SaveLibraryCategory(string category) {
            if (!windowMemoryInitialized) InitializeWindowMemory();
            // Unknown or unchanged categories are ignored. An accepted one updates the in-session
            // value even when persistence is skipped later.
            if (!IsRememberedLibraryCategory(category) || category == rememberedLibraryCategory) return;
            rememberedLibraryCategory = category;
            SaveSmallWindowPreference("libraryCategory", category);
        }

        private void SavePagePasteBefore(bool before) {
            if (!windowMemoryInitialized) InitializeWindowMemory();
            if (rememberedPasteBefore == before) return;
            rememberedPasteBefore = before;
            SaveSmallWindowPreference("pagePasteBefore", before);
        }

        /// <summary>
        /// Shared by the small UI preferences. The value goes into both the pending ui set and the
        /// root's ui object, and the revision is bumped so that the next write includes it.
        /// </summary>
        private void SaveSmallWindowPreference(string key, object value) {
            if (windowMemoryBlocked || windowMemoryEnded) return;
            if (pendingWindowUiState == null) pendingWindowUiState = new Dictionary<string, object>();
            pendingWindowUiState[key] = value;
            EnsureMemoryObject(windowMemoryRoot, "ui")[key] = value;
            windowMemoryRevision++; ScheduleWindowMemoryWrite();
        }

        private void CaptureRememberedWindow(WindowMemoryEntry entry, bool closing) {
            // Nothing is captured before the Loaded baseline, during a programmatic restore, after
            // the main window ended, while blocked, or for a hidden window unless it is closing.
            if (entry == null || !entry.Ready || entry.Suppress || windowMemoryEnded || windowMemoryBlocked || (!closing && !entry.Window.IsVisible)) return;
            try {
                // A hidden child uses a copy of its last geometry. That copy compares equal to
                // Last, so the check below returns without writing.
                var geometry = !ReferenceEquals(entry.Window, this) && !entry.Window.IsVisible && entry.Last != null ? new Dictionary<string, object>(entry.Last) : CurrentWindowGeometry(entry);
                // Null means no finite positive rectangle was available. Changes under half a
                // pixel are not written.
                if (geometry == null || SameWindowGeometry(entry.Last, geometry)) return;
                entry.Last = geometry; pendingWindowStates[entry.Key] = geometry;
                var windows = EnsureMemoryObject(windowMemoryRoot, "windows");
                MergeMemoryObject(windows, entry.Key, geometry);
                windowMemoryRevision++; ScheduleWindowMemoryWrite();
            } catch (Exception exception) { ReportWindowMemoryIssue("窗口记忆暂未保存，当前窗口仍可正常使用。\n" + exception.GetBaseException().Message); }
        }

        /// <summary>
        /// In the Normal state the live Left, Top, Width and Height are used. Otherwise
        /// RestoreBounds is used, which is the normal-size rectangle behind a maximized or
        /// minimized window. If that rectangle is empty or not finite, Left and Top are combined
        /// with the actual size. When nothing finite and positive is left, the method returns null.
        /// </summary>
        private Dictionary<string, object> CurrentWindowGeometry(WindowMemoryEntry entry) {
            var window = entry.Window;
            var bounds = window.RestoreBounds;
            if (window.WindowState == WindowState.Normal && Finite(window.Left) && Finite(window.Top) && Finite(window.Width) && Finite(window.Height) && window.Width > 0 && window.Height > 0) bounds = new Rect(window.Left, window.Top, window.Width, window.Height);
            if (bounds.IsEmpty || !Finite(bounds.Left) || !Finite(bounds.Top) || !Finite(bounds.Width) || !Finite(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0) {
                double left = window.Left, top = window.Top;
                double width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
                double height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
                if (!Finite(left) || !Finite(top) || !Finite(width) || !Finite(height) || width <= 0 || height <= 0) return null;
                bounds = new Rect(left, top, width, height);
            }
            bool maximized = window.WindowState == WindowState.Maximized || (window.WindowState == WindowState.Minimized && entry.LastNormalState == WindowState.Maximized);
            var geometry = new Dictionary<string, object> { { "left", bounds.Left }, { "top", bounds.Top }, { "width", bounds.Width }, { "height", bounds.Height }, { "maximized", maximized } };
            // Child windows also store offsets from the main window's anchor. For example, a child
            // at left 900 with the anchor at left 600 gets offsetLeft 300.
            if (!ReferenceEquals(window, this)) {
                var anchor = MainWindowAnchor();
                geometry["relativeTo"] = "main"; geometry["offsetLeft"] = bounds.Left - anchor.Left; geometry["offsetTop"] = bounds.Top - anchor.Top;
            }
            return geometry;
        }

        /// <summary>
        /// Two null records count as equal; one null does not. The four bounds and the offsets
        /// match within half a pixel, so 100.2 and 100.6 match while 100 and 100.5 do not. An
        /// offset present on only one side is a difference, and the maximized flags must agree.
        /// </summary>
        private static bool SameWindowGeometry(Dictionary<string, object> left, Dictionary<string, object> right) {
            if (left == null || right == null) return ReferenceEquals(left, right);
            foreach (var key in new[] { "left", "top", "width", "height" }) {
                if (Math.Abs(Convert.ToDouble(left[key], CultureInfo.InvariantCulture) - Convert.ToDouble(right[key], CultureInfo.InvariantCulture)) >= 0.5) return false;
            }
            foreach (var key in new[] { "offsetLeft", "offsetTop" }) {
                var hasLeft = left.ContainsKey(key); var hasRight = right.ContainsKey(key);
                if (hasLeft != hasRight || (hasLeft && Math.Abs(Convert.ToDouble(left[key], CultureInfo.InvariantCulture) - Convert.ToDouble(right[key], CultureInfo.InvariantCulture)) >= 0.5)) return false;
            }
            return Convert.ToBoolean(left["maximized"], CultureInfo.InvariantCulture) == Convert.ToBoolean(right["maximized"], CultureInfo.InvariantCulture);
        }
    }
}
