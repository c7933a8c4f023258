/*
 * Builds the scan-correction preview for QuickWindow. It draws a canvas over the image area with a
 * shaded outside region, an outline polygon and four draggable corner handles, and it builds a
 * scrolling panel of combo boxes, sliders and buttons. Those controls set enhancement options and
 * start detection, confirmation, export or exit. Drag and arrow-key input pass through
 * CurrentScanPage and CanEditScanPage to MoveScanCorner, and a background timer created here
 * spaces out the re-render that follows. Both builders keep their result in fields and return
 * early on a repeat call. ScanLoadCurrent and ScanProgress compare a captured version with
 * scanLoadVersion so callers can drop results from an older load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Documents;
using System.Windows.Threading;
using System.IO;
using System.Globalization;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Drawing = System.Drawing;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaOrientation = System.Windows.Controls.Orientation;
using MediaTextWrapping = System.Windows.TextWrapping;
using Microsoft.Win32;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        void InitScanPreview(Grid imageArea)
        {
            // A repeat call returns here because scanOverlay is already set, so the handles, the
            // SizeChanged handler and the timer are not added a second time.
            if (scanOverlay != null) return;
            scanImageArea = imageArea;
            scanOverlay = new Canvas { Visibility = Visibility.Collapsed, ClipToBounds = false };
            // Z-index 4 draws the overlay above siblings in the image grid that have a lower
            // index.
            Panel.SetZIndex(scanOverlay, 4);
            imageArea.Children.Add(scanOverlay);
            // The outside region is black with alpha 72 of 255. It is not hit-testable, so clicks
            // pass through it. It is added first so the polygon and handles draw on top of it.
            scanOutside = new System.Windows.Shapes.Path
            {
                Fill = new SolidColorBrush(MediaColor.FromArgb(72, 0, 0, 0)),
                IsHitTestVisible = false
            };
            scanOverlay.Children.Add(scanOutside);
            scanPolygon = new System.Windows.Shapes.Polygon
            {
                StrokeThickness = 2,
                Fill = MediaBrushes.Transparent,
                IsHitTestVisible = false
            };
            // A resource reference, not a fixed brush, lets the outline follow the "Q.AccentText"
            // resource when the theme dictionary changes.
            scanPolygon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Q.AccentText");
            scanOverlay.Children.Add(scanPolygon);
            // Corner names in the order top-left, top-right, bottom-right, bottom-left. The loop
            // index becomes the corner number passed to MoveScanCorner, so this order must match
            // how corners are indexed there.
            string[] names = { "左上角", "右上角", "右下角", "左下角" };
            for (int idx = 0; idx < 4; ++idx)
            {
                // Each closure needs its own copy of the index. A for-loop variable is shared
                // across iterations, so capturing idx directly would leave every handler seeing 4
                // once the loop ends.
                int corner = idx;
                var handle = new System.Windows.Controls.Primitives.Thumb
                {
                    Width = 22,
                    Height = 22,
                    Cursor = Cursors.SizeAll,
                    Focusable = true,
                    ToolTip = names[idx] + "：拖动微调；方向键移动，Shift 加大步长。"
                };
                // This template replaces the Thumb's default look with one Border. A radius of 11
                // on a 22×22 handle makes it a circle. The name lets the focus trigger below
                // target the border.
                var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
                border.Name = "ScanHandleSurface";
                border.SetValue(System.Windows.Controls.Border.CornerRadiusProperty,
                                new System.Windows.CornerRadius(11));
                border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
                                new Thickness(2));
                border.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Q.Accent");
                border.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Q.Window");
                var template = new ControlTemplate(typeof(System.Windows.Controls.Primitives.Thumb))
                { VisualTree = border };
                // While the handle has keyboard focus, the border thickens from 2 to 4. This shows
                // which corner the arrow keys will move.
                var focusTrigger = new Trigger
                {
                    Property = System.Windows.Controls.Primitives.Thumb.IsKeyboardFocusedProperty,
                    Value = true
                };
                focusTrigger.Setters.Add(new Setter(System.Windows.Controls.Border.BorderThicknessProperty,
                                                    new Thickness(4), "ScanHandleSurface"));
                template.Triggers.Add(focusTrigger);
                handle.Template = template;
                AutomationProperties.SetName(handle, "扫描边缘" + names[idx]);
                // Stopping auto-close and cancelling any pending render at drag start keeps a
                // render from running on corners that are only half moved.
                handle.DragStarted += delegate {
                    StopAutoClose(true);
                    CancelScanRender();
                };
                // The pixel drag delta is turned into a fraction of the displayed image rectangle.
                // A 25 px move on a 500 px-wide image gives 0.05. An empty rectangle returns
                // early, which also avoids dividing by a zero width.
                handle.DragDelta += delegate(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
                    ScanPageDraft page = CurrentScanPage();
                    var rect = ScanImageRect(page);
                    if (!CanEditScanPage(page) || rect.IsEmpty) return;
                    MoveScanCorner(page, corner,
                                   e.HorizontalChange / rect.Width,
                                   e.VerticalChange / rect.Height);
                    e.Handled = true;
                };
                // The render is scheduled once, when the drag ends, not on every DragDelta.
                handle.DragCompleted += delegate { ScheduleScanRender(); };
                handle.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                    // Arrow keys move a corner by 0.001 of the image size, or 0.01 with Shift
                    // held. Shift+Right gives dx = 0.01 and dy = 0. Any other key leaves both at 0
                    // and is not handled, so keys like Tab still work.
                    double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.01 : 0.001;
                    double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                    double dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                    if (dx == 0 && dy == 0) return;
                    ScanPageDraft page = CurrentScanPage();
                    if (!CanEditScanPage(page)) return;
                    MoveScanCorner(page, corner, dx, dy);
                    // A key press has no completion event like DragCompleted, so each accepted
                    // press schedules the render itself.
                    ScheduleScanRender();
                    e.Handled = true;
                };
                scanHandles.Add(handle);
                scanOverlay.Children.Add(handle);
            }
            // The overlay geometry depends on the size of the image area, so any resize redraws
            // it.
            imageArea.SizeChanged += delegate { RedrawScanOverlay(); };
            // The timer runs at Background priority with a 280 ms interval. It is only created and
            // wired here, and this method does not start it.
            scanRenderTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(280)
            };
            scanRenderTimer.Tick += ScanRenderTimerTick;
        }
        /// <summary>
        /// On a repeat call the cached host is returned. Row 0 (star) holds the scrolling options.
        /// Row 1 (auto) holds confirm, export, stop and exit, so those buttons stay in view while
        /// the options scroll.
        /// </summary>
        FrameworkElement BuildScanPreviewTools()
        {
            if (scanToolsHost != null) return scanToolsHost;
            scanToolsHost = new System.Windows.Controls.Border
            {
                Visibility = Visibility.Collapsed,
                CornerRadius = new System.Windows.CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 8, 0, 0)
            };
            scanToolsHost.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Q.LineSoft");
            scanToolsHost.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Q.Panel");
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            scanToolsHost.Child = grid;

            scanTools = new StackPanel { Margin = new Thickness(0, 0, 2, 0) };
            var scrollViewer = new ScrollViewer {
                Content = scanTools,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 3, 0)
            };
            grid.Children.Add(scrollViewer);
            var actions = new WrapPanel();
            // The empty delegate is passed when the button is created, and the working handler is
            // attached to Click on the next line.
            scanRedetect = SmallButton("重识别", "重新识别当前图片边缘，替换本图的手动四角",
                                       delegate { });
            scanRedetect.Click += RedetectScanPageClick;
            scanFullImage = SmallButton("全图", "保留当前图片的完整边界",
                                        delegate { SetScanCorners(FullScanCorners(), true); });
            // Restore does nothing when there is no current page. It passes the page's
            // DetectedCorners with false, while the full-image button passes true.
            scanRestore = SmallButton("恢复四角", "恢复本图最近一次自动识别的四角", delegate {
                ScanPageDraft page = CurrentScanPage();
                if (page != null) SetScanCorners(page.DetectedCorners, false);
            });
            scanMaskPreview = SmallButton("清理蒙版", "红色标出实际将清除的边缘；再点“原件”或“效果”返回",
                                          delegate { });
            scanMaskPreview.Click += ShowScanMaskClick;
            scanConfirmCorners = SmallButton("确认本页四角", "检查建议四角后确认；不会立即导出",
                                             delegate { });
            scanConfirmCorners.Click += ConfirmScanCornersClick;
            // The confirm button is left out of this loop. It gets the primary style below and is
            // placed in the bottom row.
            foreach (var button in new[] { scanRedetect, scanFullImage, scanRestore, scanMaskPreview }) {
                button.FontSize = 13;
                button.Margin = new Thickness(0, 0, 5, 5);
                actions.Children.Add(button);
            }
            scanConfirmCorners.SetResourceReference(StyleProperty, "Q.PrimaryButton");
            scanConfirmCorners.FontWeight = FontWeights.SemiBold;
            scanConfirmCorners.FontSize = 13;
            scanConfirmCorners.Margin = new Thickness(0, 0, 6, 4);
            scanTools.Children.Add(actions);

            var choices = new WrapPanel();
            // A preset change goes to ScanPresetChanged. Every other option control reports
            // through ScanToolsChanged.
            scanStyle = ScanToolChoice(250,
                "文档预设；切换只修改增强参数，保留本批四角和输出设置",
                ScanStyles.Keys, ScanStyles.Labels);
            scanStyle.SelectionChanged += delegate { ScanPresetChanged(); };
            choices.Children.Add(scanStyle);
            scanDenoise = ScanToolChoice(140, "去噪：较强模式会柔化细字、照片和底纹",
                                         new[] { "off", "light", "strong" },
                                         new[] { "去噪：关闭", "去噪：轻度", "去噪：较强" });
            scanDenoise.SelectionChanged += delegate { ScanToolsChanged(); };
            choices.Children.Add(scanDenoise);
            var sliderPanel = new StackPanel {
                Orientation = MediaOrientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            scanStrengthLabel = Text("增强基准 90", 13, false);
            scanStrengthLabel.FontSize = 13;
            scanStrengthLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            scanStrengthLabel.Width = 90;
            sliderPanel.Children.Add(scanStrengthLabel);
            // Strength runs from 0 to 100 and snaps to steps of 5. The starting value of 90
            // matches the label text set just above.
            scanStrength = new Slider {
                Minimum = 0, Maximum = 100, TickFrequency = 5,
                IsSnapToTickEnabled = true, Value = 90, Width = 100,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "增强基准；开启智能微调时按每张图片明暗调整，普通文档保留强力基准"
            };
            scanStrength.ValueChanged += delegate { ScanToolsChanged(); };
            sliderPanel.Children.Add(scanStrength);
            choices.Children.Add(sliderPanel);
            scanTools.Children.Add(choices);

            var advanced = new StackPanel();
            var modes = new WrapPanel();
            scanAdaptive = ScanToolChoice(175,
                "开启后按每张图片明暗微调增强；关闭时使用固定基准，手动亮度和对比度仍保留",
                new[] { "on", "off" }, new[] { "智能微调：逐张", "智能微调：关闭" });
            scanColor = ScanToolChoice(112,
                "输出色彩",
                new[] { "color", "gray", "bw" }, new[] { "色彩：彩色", "色彩：灰度", "色彩：黑白" });
            scanShadow = ScanToolChoice(168,
                "纸面去阴影；强力模式只建议白纸，可能减淡底纹、淡章或照片",
                new[] { "off", "local", "preserve", "model" },
                new[] { "去阴影：关闭", "去阴影：标准", "去阴影：保字", "去阴影：白纸强力" });
            scanCrease = ScanToolChoice(165,
                "仅保字去阴影且增强基准大于0时生效；减淡纸面浅折痕，不修补文字",
                new[] { "off", "gentle", "strong" },
                new[] { "折痕：关闭", "折痕：温和淡化", "折痕：较强淡化" });
            scanDewarp = ScanToolChoice(220,
                "优先根据可靠表格横竖线校正弯曲，否则依据文字行；依据不足或拉伸过大时跳过，请对照原件",
                new[] { "off", "auto" },
                new[] { "线条展平：关闭", "线条展平：自动（实验）" });
            scanFinish = ScanToolChoice(185,
                "轻度增强文字边缘、提亮平滑纸面；照片和证书保真预设自动跳过",
                new[] { "off", "gentle", "crisp" },
                new[] { "清晰净白：关闭", "清晰净白：温和", "清晰净白：较强" });
            scanDetection = ScanToolChoice(154,
                "用于新识别图片；已有四角仅在点击重识别后替换",
                new[] { "auto", "classic", "full" },
                new[] { "定位：智能", "定位：传统", "定位：完整图片" });
            // One shared handler serves all seven mode combo boxes added in the loop below.
            SelectionChangedEventHandler modeChanged = delegate { ScanToolsChanged(); };
            foreach (var combo in new[] { scanAdaptive, scanColor, scanShadow, scanCrease, scanDewarp,
                                          scanFinish, scanDetection }) {
                combo.SelectionChanged += modeChanged;
                modes.Children.Add(combo);
            }
            scanPdfPaper = ScanToolChoice(180,
                "PDF 导出纸张；等比完整居中，不裁切或拉伸图片。图片效果预览保留原比例。",
                new[] { "A4", "A4P", "A4L", "original" },
                new[] { "PDF：A4 自动横竖", "PDF：A4 竖向", "PDF：A4 横向", "PDF：图片原比例" });
            // The paper choice is written straight into scanArguments["paper"] instead of going
            // through ScanToolsChanged. The write is skipped while scanUpdatingTools is set or
            // before scanArguments exists.
            scanPdfPaper.SelectionChanged += delegate {
                if (!scanUpdatingTools && scanArguments != null)
                    scanArguments["paper"] = ChoiceValue(scanPdfPaper);
            };
            modes.Children.Add(scanPdfPaper);
            scanBorder = ScanToolChoice(235,
                "仅清理所设外沿。原照分割为可选实验方式，可能误判纸边；可查看红色清理蒙版。宽背景请重定位。",
                new[] { "off", "light", "smart", "model" },
                new[] { "去残边：关闭", "去残边：轻度", "去残边：智能保护", "去残边：原照分割（实验）" });
            scanBorder.SelectionChanged += delegate { ScanToolsChanged(); };
            modes.Children.Add(scanBorder);
            var borderWidthPanel = new StackPanel {
                Orientation = MediaOrientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            scanBorderWidthLabel = new TextBlock { Text = "外沿 1%", FontSize = 13, Width = 76,
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            borderWidthPanel.Children.Add(scanBorderWidthLabel);
            // Border width runs from 0.5 to 3 in steps of 0.5. The starting value of 1 matches the
            // initial "1%" label.
            scanBorderWidth = new Slider {
                Minimum = 0.5, Maximum = 3, Value = 1, TickFrequency = 0.5,
                IsSnapToTickEnabled = true, Width = 100,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = "最大处理短边0.5%～3%的外沿；智能档按证据缩小范围，宽背景请重新调整四角"
            };
            scanBorderWidth.ValueChanged += delegate { ScanToolsChanged(); };
            borderWidthPanel.Children.Add(scanBorderWidth);
            // The whole label-and-slider row is kept in a field so other code can reach it as one
            // element.
            scanBorderWidthPanel = borderWidthPanel;
            modes.Children.Add(borderWidthPanel);
            advanced.Children.Add(modes);

            var adjustments = new WrapPanel();
            // ScanAdjustment returns the row panel and passes the slider and its label back
            // through out parameters into the brightness and contrast fields.
            adjustments.Children.Add(ScanAdjustment("亮度", out scanBrightness, out scanBrightnessLabel));
            adjustments.Children.Add(ScanAdjustment("对比", out scanContrast, out scanContrastLabel));
            advanced.Children.Add(adjustments);
            scanResetStyle = SmallButton("恢复预设参数",
                                         "恢复最近选择的固定预设；保留已修正的四角和输出设置",
                                         delegate {
                // Resetting needs scanArguments. The preset applied is whatever
                // ScanStyles.BaseStyle derives from the current arguments.
                if (scanArguments != null) ApplyScanPreviewPreset(ScanStyles.BaseStyle(scanArguments));
            });
            scanResetStyle.FontSize = 13;
            scanResetStyle.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            scanResetStyle.Margin = new Thickness(0, 0, 0, 5);
            advanced.Children.Add(scanResetStyle);
            var modeTip = new TextBlock {
                Text = "本批共用参数基准，智能微调按每张图片处理；四角逐张保留。"
                     + "定位方式改变后，点击“重识别”才会替换本图四角。"
                     + "清理蒙版中红色为将清除区域。",
                FontSize = 13,
                TextWrapping = MediaTextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            };
            Muted(modeTip);
            advanced.Children.Add(modeTip);
            scanTools.Children.Add(advanced);
            // The warning line starts collapsed and uses the "Q.Error" brush. Status and the
            // processing note use the muted style instead.
            scanWarning = new TextBlock {
                FontSize = 13, TextWrapping = MediaTextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed
            };
            scanWarning.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                                             "Q.Error");
            scanTools.Children.Add(scanWarning);
            scanStatus = Text("", 13, false);
            scanStatus.FontSize = 13;
            scanStatus.TextWrapping = MediaTextWrapping.Wrap;
            scanStatus.Margin = new Thickness(0, 0, 0, 6);
            Muted(scanStatus);
            scanTools.Children.Add(scanStatus);
            scanProcessingNote = new TextBlock {
                FontSize = 13, TextWrapping = MediaTextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed
            };
            Muted(scanProcessingNote);
            scanTools.Children.Add(scanProcessingNote);
            var confirmed = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
            confirmed.Children.Add(scanConfirmCorners);
            scanExport = SmallButton("导出", "先检查本批图片边缘；待确认的四角逐张核对后，再按当前参数导出",
                                 delegate { });
            scanExport.Click += ExportScanCorrectionClick;
            scanExport.SetResourceReference(StyleProperty, "Q.PrimaryButton");
            scanExport.FontSize = 13;
            scanExport.Margin = new Thickness(0, 0, 6, 4);
            confirmed.Children.Add(scanExport);
            scanStop = SmallButton("停止预览", "停止当前识别或效果预览，保留已有修正",
                                   delegate { StopScanPreviewWork(); });
            scanStop.FontSize = 13;
            scanStop.Margin = new Thickness(0, 0, 6, 4);
            confirmed.Children.Add(scanStop);
            scanExit = SmallButton("结束修正", "回到普通文件预览，源图片不会修改",
                                   delegate { });
            scanExit.Click += CloseScanCorrectionClick;
            scanExit.FontSize = 13;
            scanExit.Margin = new Thickness(0, 0, 0, 4);
            confirmed.Children.Add(scanExit);
            Grid.SetRow(confirmed, 1);
            grid.Children.Add(confirmed);
            return scanToolsHost;
        }
        /// <summary>
        /// When the tools are shown, the file list row gets a fixed height by file count: 86 for
        /// zero or one file (including a null list), 150 for two, 190 for three or more. The tools
        /// row then takes the remaining space. When hidden, the list goes back to star sizing and
        /// the tools row to auto.
        /// </summary>
        void SetScanToolsVisible(bool visible)
        {
            if (scanToolsHost != null)
                scanToolsHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (scanFileListRow != null) {
                int total = files == null ? 0 : files.Items.Count;
                scanFileListRow.Height = visible
                    ? new GridLength(total <= 1 ? 86 : total == 2 ? 150 : 190)
                    : new GridLength(1, GridUnitType.Star);
            }
            if (scanToolsRow != null)
                scanToolsRow.Height = visible
                    ? new GridLength(1, GridUnitType.Star)
                    : GridLength.Auto;
        }
        /// <summary>
        /// Each item keeps its value in Tag and its label in Content. labels must be at least as
        /// long as values or indexing throws. No item is selected when the box is returned.
        /// </summary>
        static ComboBox ScanToolChoice(double width, string tip, string[] values, string[] labels)
        {
            var combo = new ComboBox {
                Width = width, MinHeight = 34, FontSize = 13,
                Margin = new Thickness(0, 0, 8, 5), ToolTip = tip
            };
            for (int i = 0; i < values.Length; i++)
                combo.Items.Add(new ComboBoxItem { Content = labels[i], Tag = values[i] });
            return combo;
        }
        /// <summary>
        /// Builds a label-and-slider row for a signed adjustment from −30 to 30, snapping to whole
        /// steps. The label starts at the given text plus " 0", and any slider change calls
        /// ScanToolsChanged.
        /// </summary>
        FrameworkElement ScanAdjustment(string label, out Slider slider, out TextBlock valueLabel)
        {
            var panel = new StackPanel { Orientation = MediaOrientation.Horizontal,
                Margin = new Thickness(0, 0, 10, 7) };
            valueLabel = new TextBlock { Text = label + " 0", FontSize = 13, Width = 65,
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            panel.Children.Add(valueLabel);
            slider = new Slider {
                Minimum = -30, Maximum = 30, Value = 0, TickFrequency = 1,
                IsSnapToTickEnabled = true, Width = 100,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = label + "微调（－30～30）"
            };
            slider.ValueChanged += delegate { ScanToolsChanged(); };
            panel.Children.Add(slider);
            return panel;
        }
        /// <summary>
        /// True only when the window is open, correction is active, the preview is open, the
        /// captured version still equals scanLoadVersion and the token is not cancelled. Raising
        /// scanLoadVersion makes every older load report false.
        /// </summary>
        bool ScanLoadCurrent(int version, CancellationToken token)
        {
            return !closed && scanCorrectionActive && previewOpen
                && version == scanLoadVersion && !token.IsCancellationRequested;
        }
        /// <summary>
        /// Returns a progress callback that can be called from any thread. The percent argument is
        /// ignored. The message is posted to the UI thread, and closed and the version are checked
        /// again there, because state can change between posting and running. A null message
        /// becomes an empty status.
        /// </summary>
        Action<int, string> ScanProgress(int version)
        {
            return (percent, message) => {
                if (closed) return;
                Dispatcher.BeginInvoke((Action)(() => {
                    if (!closed && scanCorrectionActive && version == scanLoadVersion)
                        scanStatus.Text = message ?? "";
                }));
            };
        }
        /// <summary>
        /// Returns null when no path is current or the path has no entry in scanPages.
        /// </summary>
        ScanPageDraft CurrentScanPage()
        {
            ScanPageDraft page;
            return scanCurrentPath != null && scanPages.TryGetValue(scanCurrentPath, out page)
                ? page : null;
        }
        /// <summary>
        /// Editing is refused while the window is busy, while loading, in effect-preview mode, with
        /// no current page, or when the page has no Original image. Drag and key handlers check
        /// this before moving a corner.
        /// </summary>
        bool CanEditScanPage(ScanPageDraft page)
        {
            return scanCorrectionActive && !busy && !scanLoading && !previewEffectMode
                && page != null && page.Original != null;
        }
    }
}
