/*
 * Brings the workbench window back to the front, places it near the pointer or the screen centre,
 * builds its help window and theme and accent controls, and sets up its favourites bar. Restoring
 * runs on the window's dispatcher thread and goes from WPF state changes down to native
 * activation. It walks owned windows to reach the dialog that actually accepts input. Placement
 * uses two paths: a DIP calculation from the desktop DPI before a window handle exists, and a
 * device-pixel native move afterwards. Theme and accent changes are pushed recursively through
 * every owned window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Screen = System.Windows.Forms.Screen;
namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        internal bool RestoreWorkbenchVisibility(bool reposition = true) {
            // Calls from another thread are queued onto the dispatcher and return false straight
            // away, so a false result from another thread does not mean the later restore failed;
            // nothing is queued once dispatcher shutdown has begun.
            if (!Dispatcher.CheckAccess()) {
                if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished) {
                    Dispatcher.BeginInvoke(new Action(() => RestoreWorkbenchVisibility(reposition)), DispatcherPriority.Normal);
                }
                return false;
            }

            // Restoring is refused once the window is closed, windows are closing, or the memory
            // of windows has ended.
            if (closed || closingWindows || windowMemoryEnded) return false;
            StopAutoClose(true);
            try {
                ShowInTaskbar = true;
                if (!IsVisible) Show();
                // The remembered entry for this window, if any, decides whether a minimized window
                // comes back maximized; without an entry it comes back Normal.
                var entry = rememberedWindows.Values.FirstOrDefault(item => ReferenceEquals(item.Window, this));
                bool restoredFromMinimized = WindowState == WindowState.Minimized;
                if (restoredFromMinimized) {
                    WindowState = entry != null && entry.LastNormalState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
                }
                // Clamping runs even when a full reposition is skipped below, so a window left on
                // a removed monitor still becomes reachable.
                if (reposition) ClampWindowToVisibleArea(this);
                // Moving to the pointer is skipped while busy, while disabled or while any owned
                // window is visible, so an open dialog is not pulled away from its owner.
                if (reposition && !busy && IsEnabled && !OwnedWindows.Cast<Window>().Any(child => child.IsVisible)) {
                    PositionForInvocation();
                }

                var thisHandle = new WindowInteropHelper(this).Handle;
                // A native restore is also issued when the WPF state did not report minimized but
                // the native window is iconic, since the two can disagree.
                if (thisHandle != IntPtr.Zero && (restoredFromMinimized || MemoryNativeIsIconic(thisHandle))) {
                    MemoryNativeShowWindow(thisHandle, 9);
                }
                this.Activate();

                Window target = this;
                // A disabled window usually has a modal child, so the loop descends through
                // visible owned windows. At each level it prefers the active child, then an
                // enabled one, then the last visible one. It stops after 10 levels or when no
                // visible child remains.
                for (int depth = 0; depth < 10 && !target.IsEnabled; depth++) {
                    var visibleChildren = target.OwnedWindows.Cast<Window>().Where(child => child.IsVisible).ToList();
                    Window next = visibleChildren.LastOrDefault(child => child.IsActive)
                        ?? visibleChildren.LastOrDefault(child => child.IsEnabled)
                        ?? visibleChildren.LastOrDefault();
                    if (next == null) break;
                    target = next;
                }
                if (!ReferenceEquals(target, this)) {
                    if (target.WindowState == WindowState.Minimized) target.WindowState = WindowState.Normal;
                    if (reposition) ClampWindowToVisibleArea(target);
                    target.Activate();
                }

                var targetHandle = new WindowInteropHelper(target).Handle;
                // If the chosen WPF window is still disabled, the native last active popup is used
                // instead when it is a different, visible window.
                if (!target.IsEnabled && targetHandle != IntPtr.Zero) {
                    IntPtr activePopup = MemoryNativeGetLastActivePopup(targetHandle);
                    if (activePopup != IntPtr.Zero && activePopup != targetHandle && MemoryNativeIsWindowVisible(activePopup)) {
                        targetHandle = activePopup;
                    }
                }
                // Keyboard focus is set only when the native window really became foreground.
                // Search focus is queued only when this window itself, rather than a child dialog,
                // is the target.
                bool windowActive = ActivateWorkbenchTarget(targetHandle);
                if (target.IsEnabled && windowActive) target.Focus();
                if (windowActive && ReferenceEquals(target, this)) QueueWorkbenchSearchFocus();
                return windowActive;
            } catch (InvalidOperationException) {
                return false;
            }
        }
        /// <summary>
        /// Tries a plain foreground request first. Success is accepted either from the call's
        /// result or from the foreground window already being the handle.
        /// </summary>
        static bool ActivateWorkbenchTarget(IntPtr handle) {
            if (handle == IntPtr.Zero) return false;
            if (MemoryNativeIsIconic(handle)) MemoryNativeShowWindow(handle, 9);
            if (MemoryNativeSetForegroundWindow(handle) || MemoryNativeGetForegroundWindow() == handle) return true;

            IntPtr foreground = MemoryNativeGetForegroundWindow();
            // A zero foreground handle gives thread id 0, which skips attaching input.
            uint foregroundThread = foreground == IntPtr.Zero ? 0u : MemoryNativeGetWindowThreadProcessId(foreground, out _);
            uint currentThread = MemoryNativeGetCurrentThreadId();
            // Input is attached only to a different thread, and only when the attach succeeds.
            // This lets the follow-up calls act as if this thread owned the current foreground
            // input.
            bool attached = foregroundThread != 0 && foregroundThread != currentThread && MemoryNativeAttachThreadInput(currentThread, foregroundThread, true);
            try {
                MemoryNativeBringWindowToTop(handle);
                MemoryNativeSetActiveWindow(handle);
                MemoryNativeSetForegroundWindow(handle);
            } finally {
                // Detaching in finally keeps the two threads from staying attached if any native
                // call throws.
                if (attached) MemoryNativeAttachThreadInput(currentThread, foregroundThread, false);
            }
            // The result is read back from the actual foreground window rather than trusted from
            // the calls above.
            return MemoryNativeGetForegroundWindow() == handle;
        }
        /// <summary>
        /// With a native handle the regular placement is used. Before the window exists, size and
        /// position are set in DIPs so the first Show appears in place.
        /// </summary>
        void PositionForInvocationBeforeShow() {
            if (new WindowInteropHelper(this).Handle != IntPtr.Zero) {
                PositionForInvocation();
                return;
            }

            MemoryNativePoint pointer;
            if (!MemoryNativeGetCursorPos(out pointer)) return;
            // Working area and cursor are in device pixels; the monitor is picked from the cursor
            // position.
            Screen screen = Screen.FromPoint(new System.Drawing.Point(pointer.X, pointer.Y));
            System.Drawing.Rectangle area = screen.WorkingArea;
            Matrix dpi;
            // The scale comes from the desktop's DPI. For example, at 144 DPI it is 96 / 144 ≈
            // 0.667, so a 1920 × 1040 working area becomes 1280 × 693 DIPs. The Math.Max guard
            // keeps a reported DPI below 1 from dividing by zero.
            using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) {
                dpi = new Matrix(96.0 / Math.Max(1f, graphics.DpiX), 0, 0, 96.0 / Math.Max(1f, graphics.DpiY), 0, 0);
            }
            Point screenTopLeft = dpi.Transform(new Point(area.Left, area.Top));
            Vector screenSize = dpi.Transform(new Vector(area.Width, area.Height));
            // A 12 DIP margin is kept free. Minimums are lowered first so that MinWidth never
            // exceeds MaxWidth, and the size is then clamped between them.
            double maximumWidth = Math.Max(1, screenSize.X - 12.0);
            double maximumHeight = Math.Max(1, screenSize.Y - 12.0);
            if (MinWidth > maximumWidth) MinWidth = maximumWidth;
            if (MinHeight > maximumHeight) MinHeight = maximumHeight;
            MaxWidth = maximumWidth;
            MaxHeight = maximumHeight;
            Width = Math.Max(MinWidth, Math.Min(MaxWidth, Width));
            Height = Math.Max(MinHeight, Math.Min(MaxHeight, Height));

            Point pointerDip = dpi.Transform(new Point(pointer.X, pointer.Y));
            // Compact mode reads its own position setting. Any value other than the two centre
            // options falls through to the below-right placement.
            string preference = IsCompactMode ? session.Settings.CompactPanelPosition : session.Settings.PanelPosition;
            double left;
            double top;
            if (preference == "screenCenter") {
                left = screenTopLeft.X + (screenSize.X - Width) / 2.0;
                top = screenTopLeft.Y + (screenSize.Y - Height) / 2.0;
            } else if (preference == "pointerCenter") {
                left = pointerDip.X - Width / 2.0;
                top = pointerDip.Y - Height / 2.0;
            } else {
                // The 12 pixel offset is scaled into DIPs. At 144 DPI, 12 × 0.667 = 8 DIPs, which
                // is still 12 device pixels from the pointer.
                left = pointerDip.X + 12.0 * dpi.M11;
                top = pointerDip.Y + 12.0 * dpi.M22;
            }
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Min keeps the right and bottom edges inside the area, and Max then keeps the left
            // and top edges visible. For a 1280 DIP wide area at 0 with a 600 wide window and a
            // requested left of 900, Left becomes min(680, 900) = 680.
            Left = Math.Max(screenTopLeft.X, Math.Min(screenTopLeft.X + screenSize.X - Width, left));
            Top = Math.Max(screenTopLeft.Y, Math.Min(screenTopLeft.Y + screenSize.Y - Height, top));
        }
        /// <summary>
        /// Must be called on the window thread, and only acts once a native handle and the cursor
        /// position are available.
        /// </summary>
        internal void PositionForInvocation() {
            if (!Dispatcher.CheckAccess())
                throw new InvalidOperationException("呼出位置必须在窗口线程设置。");
            if (closed || closingWindows || windowMemoryEnded) return;

            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero) return;
            MemoryNativePoint pointer;
            if (!MemoryNativeGetCursorPos(out pointer)) return;

            string preference = IsCompactMode ? session.Settings.CompactPanelPosition : session.Settings.PanelPosition;
            // Unknown or empty preferences are normalised to the below-right placement used by
            // PositionNativeInvocation.
            if (preference != "pointerCenter" && preference != "screenCenter")
                preference = "pointerBottomRight";

            var capture = rememberedWindows.Values.FirstOrDefault(item => ReferenceEquals(item.Window, this));
            // The entry's Suppress flag is set for the duration of the temporary state changes and
            // restored to its earlier value in finally. The entry is then captured once, with the
            // final geometry.
            bool previousSuppress = capture != null && capture.Suppress;
            bool wasMaximized = WindowState == WindowState.Maximized;
            try {
                if (capture != null) capture.Suppress = true;
                // The native move works on the Normal rectangle; a maximized window is maximized
                // again after it has been moved.
                if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;

                Screen screen = Screen.FromPoint(new System.Drawing.Point(pointer.X, pointer.Y));
                System.Drawing.Rectangle area = screen.WorkingArea;
                Matrix deviceToDip = Matrix.Identity;
                var source = PresentationSource.FromVisual(this);
                // TransformFromDevice converts the device-pixel working area into this window's
                // DIPs; identity is used when there is no composition target yet.
                if (source != null && source.CompositionTarget != null)
                    deviceToDip = source.CompositionTarget.TransformFromDevice;
                Vector visibleSize = deviceToDip.Transform(new Vector(area.Width, area.Height));
                double maximumWidth = Math.Max(1, visibleSize.X - 12.0);
                double maximumHeight = Math.Max(1, visibleSize.Y - 12.0);
                if (MinWidth > maximumWidth) MinWidth = maximumWidth;
                if (MinHeight > maximumHeight) MinHeight = maximumHeight;
                MaxWidth = maximumWidth;
                MaxHeight = maximumHeight;
                // Only a finite explicit size is shrunk to the new maximum; an unset size such as
                // WPF's NaN is left as it is.
                if (Finite(Width) && Width > MaxWidth) Width = MaxWidth;
                if (Finite(Height) && Height > MaxHeight) Height = MaxHeight;

                WindowStartupLocation = WindowStartupLocation.Manual;
                // UpdateLayout pushes the new size limits to the native window before its
                // rectangle is read for placement.
                UpdateLayout();
                PositionNativeInvocation(handle, pointer, area, preference);
                if (wasMaximized) WindowState = WindowState.Maximized;
            } finally {
                if (capture != null) capture.Suppress = previousSuppress;
            }
            if (capture != null) CaptureRememberedWindow(capture, false);
        }
        /// <summary>
        /// Works entirely in device pixels: GetWindowRect and the working area share that unit, and
        /// the division is integer. It returns without moving if the rectangle cannot be read or is
        /// empty.
        /// </summary>
        static void PositionNativeInvocation(IntPtr handle, MemoryNativePoint pointer, System.Drawing.Rectangle area, string preference) {
            MemoryNativeRect current;
            if (!MemoryNativeGetWindowRect(handle, out current)) return;
            int width = current.Right - current.Left;
            int height = current.Bottom - current.Top;
            if (width <= 0 || height <= 0) return;

            int left;
            int top;
            if (preference == "screenCenter") {
                // Example: a 1920 × 1040 area at 0,0 with an 800 × 600 window gives left 560 and
                // top 220.
                left = area.Left + (area.Width - width) / 2;
                top = area.Top + (area.Height - height) / 2;
            } else if (preference == "pointerCenter") {
                left = pointer.X - width / 2;
                top = pointer.Y - height / 2;
            } else {
                left = pointer.X + 12;
                top = pointer.Y + 12;
            }
            // With the pointer at 1900,1000 and below-right placement, the requested 1912,1012 is
            // clamped to 1120,440. If the window is larger than the area, the left or top edge of
            // the area wins.
            left = Math.Max(area.Left, Math.Min(area.Right - width, left));
            top = Math.Max(area.Top, Math.Min(area.Bottom - height, top));
            // The flags make the call only move the window: size, z-order and activation are
            // unchanged.
            MemoryNativeSetWindowPos(handle, IntPtr.Zero, left, top, 0, 0, MemorySwpNoSize | MemorySwpNoZOrder | MemorySwpNoActivate);
        }
        /// <summary>
        /// Removes every event handler stored on the entry and skips null slots. Each removal
        /// matches only if the entry still holds the same delegate instance that was attached.
        /// </summary>
        static void DetachRememberedWindow(WindowMemoryEntry entry) {
            var window = entry.Window;
            if (entry.Location != null) window.LocationChanged -= entry.Location;
            if (entry.Size != null) window.SizeChanged -= entry.Size;
            if (entry.State != null) window.StateChanged -= entry.State;
            if (entry.Source != null) window.SourceInitialized -= entry.Source;
            if (entry.Loaded != null) window.Loaded -= entry.Loaded;
            if (entry.Closing != null) window.Closing -= entry.Closing;
            if (entry.Closed != null) window.Closed -= entry.Closed;
            if (entry.Visible != null) window.IsVisibleChanged -= entry.Visible;
        }
        void ShowWorkbenchHelp() {
            StopAutoClose(true);

            // Only one help window exists per workbench; asking again activates the open one.
            if (workbenchHelpWindow != null) {
                workbenchHelpWindow.Activate();
                return;
            }

            var help = NewDialog("PDF 工作台 · 帮助与支持", 610, 690, "help");
            workbenchHelpWindow = help;
            var root = new DockPanel { Margin = new Thickness(16) };
            var close = MakeButton("关闭", () => help.Close());
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.MinWidth = 86;
            close.Margin = new Thickness(0, 12, 0, 0);
            // The close button is docked to the bottom and added before the scroller. The
            // DockPanel's last child fills what remains, so the scroller takes the rest of the
            // space.
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);

            var body = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var headerMark = QuickWindowVisuals.CreateMark(40);
            headerMark.Margin = new Thickness(0, 0, 12, 0);
            header.Children.Add(headerMark);
            var title = new StackPanel();
            title.Children.Add(Text("PDF 工作台", 21, true));
            var tagline = Text("本地处理 · 页面整理 · 结果另存", 12);
            Muted(tagline);
            tagline.Margin = new Thickness(0, 5, 0, 0);
            title.Children.Add(tagline);
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            body.Children.Add(header);
            body.Children.Add(BuildPresetUsageCard());

            // The empty description makes HelpCard add only the heading for this card.
            var memory = HelpCard(body, "界面会记住什么", "");
            AddNote(memory, "主窗和工具窗会记住尺寸、位置和最大化状态。预览是否展开、预览栏宽度也会在下次启动恢复；可拖动预览栏左侧的分隔线调整宽度。");
            AddNote(memory, "主题、输出规则和“完成后保留窗口”沿用已保存偏好。窗口记忆与参数预设分别保存；文档清单、密码、页面编辑草稿不跨次恢复。");
            AddNote(memory, "“设置 → 面板”默认开启关闭面板后保留后台进程，用于加快再次呼出。每次仍创建新的窗口和文件会话；关闭此项并保存后，关窗会结束后台。清理已加载的 PDFium 或切换其版本时，请先这样退出进程再重开。");

            var pages = HelpCard(body, "页面管理", "跨文件复制页面，无需来回导出中间文件。");
            AddNote(pages, "在文件区打开“页面管理” → Ctrl 点击多选或 Shift 连选 → Ctrl+C → 切换左侧目标 PDF → 选插入位置 → Ctrl+V。拖动已选页可成组排序，Ctrl+Z／Ctrl+Y 撤销或重做。");
            AddNote(pages, "页面剪贴板仅用于本次工作台，保留系统剪贴板。页面编辑另存为新 PDF，原文件保留；新文件默认不加密。");

            var dependencies = HelpCard(body, "依赖配置", "所需基础组件会自动准备：优先从 WPS 下载，失败自动尝试 GitHub，已配置的有效组件直接复用。");
            AddNote(dependencies, "网络不可用时，可在“设置 → 依赖组件”导入离线 ZIP，或选择已有的本地组件文件。配置只需完成一次，可查看进度并停止，稍后继续。");

            var support = HelpCard(body, "支持后续更新", "如果这个工具帮你节省了时间，可以通过主窗的“点赞支持”鼓励后续维护。");
            // A hidden like entry takes precedence; otherwise the text depends on whether the
            // session reports the like feature as available.
            string likeHelp = session.Settings.LikeHidden
                ? "点赞入口已按之前的选择收起，更新与重开不会重新显示。"
                : session.LikeAvailable
                    ? "点赞按钮在主窗右上角。悬浮入口区域可看到相邻小 ×，点击它只关闭入口。点赞或关闭后都会永久收起，不影响 PDF 功能。"
                    : "当前客户端未提供已核对的内置点赞入口；主窗“点赞支持”可查看原因，暂不发起请求。PDF 功能可以正常使用。";
            AddNote(support, likeHelp);
            AddNote(support, "点赞沿用客户端原生能力，需要动作有有效的分享关联；未分享的开发稿无法完成点赞。普通成功保持安静，失败或结果不明会就近说明，并且不会自动重试。");

            var scroller = new ScrollViewer {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            root.Children.Add(scroller);
            help.Content = root;
            // The field is cleared only if it still refers to this help window, so a newer
            // instance is not forgotten.
            help.Closed += (sender, args) => { if (ReferenceEquals(workbenchHelpWindow, help)) workbenchHelpWindow = null; };
            help.Show();
        }
        /// <summary>
        /// Returns the inner panel rather than the card, so callers can append more notes under the
        /// heading.
        /// </summary>
        static StackPanel HelpCard(Panel parent, string title, string description) {
            var panel = new StackPanel();
            var heading = Text(title, 15, true);
            heading.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(heading);
            if (!string.IsNullOrWhiteSpace(description)) AddNote(panel, description);
            var card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10), Child = panel };
            // A resource reference, not a fixed brush, lets the card follow later theme changes.
            card.SetResourceReference(Border.BackgroundProperty, "Q.Card");
            parent.Children.Add(card);
            return panel;
        }
        static FrameworkElement ToolbarDivider() {
            var line = new Border { Width = 1, Height = 20, Margin = new Thickness(4, 3, 9, 3), VerticalAlignment = VerticalAlignment.Center };
            line.SetResourceReference(Border.BackgroundProperty, "Q.Line");
            return line;
        }
        /// <summary>
        /// The accent applied in this window overrides the saved setting, and either value is
        /// canonicalised before use.
        /// </summary>
        string CurrentAccentPreference { get { return QuickTheme.CanonicalAccent(workbenchAccentPreference ?? session.Settings.Accent); } }
        Button BuildThemeToggleButton() {
            themeToggleButton = ToolButton("", "切换浅色或深色", () => {
                if (closed) return;
                string previous = session.Settings.Theme;
                // The toggle flips the effective theme, which may differ from the saved one, and
                // then saves the result.
                string current = workbenchThemePreference ?? previous;
                try {
                    string next = QuickTheme.IsDark(current) ? "light" : "dark";
                    session.Settings.Theme = next;
                    session.SaveSettings();
                    ApplyAppearanceToWindows(next, CurrentAccentPreference);
                } catch (Exception ex) {
                    session.Settings.Theme = previous;
                    ApplyAppearanceToWindows(current, CurrentAccentPreference);
                    ShowMessage("主题未保存：" + ex.GetBaseException().Message, true);
                }
            });
            themeToggleButton.MinWidth = 34;
            themeToggleButton.Width = 34;
            themeToggleButton.Height = 34;
            themeToggleButton.Padding = new Thickness(6);
            themeToggleButton.SetResourceReference(Control.ForegroundProperty, "Q.AccentText");
            RefreshThemeToggleButton();
            return themeToggleButton;
        }
        void RefreshThemeToggleButton() {
            if (themeToggleButton == null) return;
            bool darkTheme = QuickTheme.IsDark(workbenchThemePreference ?? session.Settings.Theme);
            // The icon shows the theme a click will switch to: a sun while dark, a moon while
            // light.
            themeToggleButton.Content = QuickWindowVisuals.ButtonContent("", darkTheme ? "sun" : "moon", 18);
            themeToggleButton.ToolTip = darkTheme ? "当前为深色，点击切换为浅色并记住" : "当前为浅色，点击切换为深色并记住";
            AutomationProperties.SetName(themeToggleButton, darkTheme ? "切换为浅色" : "切换为深色");
        }
        /// <summary>
        /// Stores the preferences for this window and recolours it and every window it owns, then
        /// refreshes the toggle icon.
        /// </summary>
        void ApplyAppearanceToWindows(string preference, string accent) {
            workbenchThemePreference = preference;
            workbenchAccentPreference = QuickTheme.CanonicalAccent(accent);
            ApplyOwnedAppearance(this, preference, workbenchAccentPreference, new HashSet<Window>());
            RefreshThemeToggleButton();
        }
        static void ApplyOwnedAppearance(Window current, string preference, string accent, HashSet<Window> visited) {
            // The visited set stops a window from being themed twice if ownership ever points back
            // to one already seen.
            if (current == null || !visited.Add(current)) return;
            QuickTheme.Apply(current, preference, accent);
            var children = new List<Window>();
            // Children are copied to a list first, so the recursion does not run over the live
            // OwnedWindows collection.
            foreach (Window child in current.OwnedWindows) children.Add(child);
            foreach (Window child in children) ApplyOwnedAppearance(child, preference, accent, visited);
        }
        ComboBox BuildAccentChoice(Panel parent) {
            var label = Text("主色调", 12, true);
            label.Margin = new Thickness(0, 9, 0, 5);
            parent.Children.Add(label);

            var choice = new ComboBox {
                MinHeight = 32,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5),
                ToolTip = "同时适配选中、分区、工具悬停和焦点；主画布保持白色或中性深色。"
            };
            string currentAccent = CurrentAccentPreference;
            for (int i = 0; i < QuickTheme.AccentKeys.Length; i++) {
                string key = QuickTheme.AccentKeys[i];
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var swatch = new Border {
                    Width = 13,
                    Height = 13,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(QuickTheme.AccentColor(key, false, false))
                };
                content.Children.Add(swatch);
                content.Children.Add(new TextBlock { Text = QuickTheme.AccentTitles[i], VerticalAlignment = VerticalAlignment.Center });
                // Each item's Tag carries the accent key that is applied on selection; the item
                // whose key matches the current accent starts selected.
                var item = new ComboBoxItem { Content = content, Tag = key };
                choice.Items.Add(item);
                if (key == currentAccent) choice.SelectedItem = item;
            }
            // If the current accent matches no key, the second entry is selected as the fallback.
            if (choice.SelectedIndex < 0) choice.SelectedIndex = 1;
            // The handler is attached after the initial selection, so building the list does not
            // apply an accent. A selection change applies at once with the current theme but does
            // not save it.
            choice.SelectionChanged += delegate {
                var item = choice.SelectedItem as ComboBoxItem;
                if (item != null) ApplyAppearanceToWindows(workbenchThemePreference ?? session.Settings.Theme, Convert.ToString(item.Tag));
            };
            parent.Children.Add(choice);
            var note = Text("主色用于选中、分区和操作状态，主体保持白色或中性深色。", 12);
            Muted(note);
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, 0, 0, 8);
            parent.Children.Add(note);
            return choice;
        }
        FrameworkElement BuildFavoritesBar() {
            // The bar is built once and cached, so repeated calls return the same element.
            if (favoritesBar != null) return favoritesBar;
            favoritesBar = new Border { Padding = new Thickness(0, 3, 0, 3), Margin = new Thickness(0, 0, 0, 4), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
            var bar = new DockPanel { LastChildFill = true, Background = Brushes.Transparent };
            favoritesBar.Child = bar;

            favoritesLabel = Text("收藏", 12, true);
            favoritesLabel.VerticalAlignment = VerticalAlignment.Center;
            favoritesLabel.Margin = new Thickness(0, 0, 8, 0);
            // The label docks left and the actions dock right. The wrap panel of favourites is
            // added last, so it fills the space between them.
            DockPanel.SetDock(favoritesLabel, Dock.Left);
            bar.Children.Add(favoritesLabel);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
            finishFavoriteSort = ToolButton("✓", "完成收藏排序；拖动位置已保存", EndFavoriteSort);
            finishFavoriteSort.MinWidth = 24;
            finishFavoriteSort.Padding = new Thickness(3);
            // The finish button stays hidden until favourite sorting begins.
            finishFavoriteSort.Visibility = Visibility.Collapsed;
            actions.Children.Add(finishFavoriteSort);
            // Sorting is ended before the operation library is opened.
            var manage = ToolButton("＋", "打开全部功能，点击星标加入全局收藏", () => { EndFavoriteSort(); ShowOperationLibrary(); });
            manage.MinWidth = 24;
            manage.Padding = new Thickness(3);
            actions.Children.Add(manage);
            DockPanel.SetDock(actions, Dock.Right);
            bar.Children.Add(actions);

            favoriteItems = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
            bar.Children.Add(favoriteItems);
            // Escape is seen in the preview phase, so it reaches the sort handler before child
            // controls handle it.
            favoritesBar.PreviewKeyDown += (sender, args) => HandleFavoriteSortEscape(args);
            // Unloading the bar stops any hold in progress.
            favoritesBar.Unloaded += (sender, args) => StopFavoriteHold(true);
            AttachWorkbenchFavoriteDrop(favoritesBar, null);
            RefreshFavoritesBar();
            return favoritesBar;
        }
        /// <summary>
        /// Returns "none" with no selected files, the single type when every file maps to the same
        /// type string, and "mixed" otherwise. For example, two files of one type give that type,
        /// and two files of different types give "mixed".
        /// </summary>
        string EffectiveInputType() {
            var files = SelectedInputFiles();
            var kinds = files.Select(FavoriteFileType).Distinct(StringComparer.Ordinal).ToArray();
            if (kinds.Length == 0) return "none";
            if (kinds.Length > 1) return "mixed";
            return kinds[0];
        }

    }
}
