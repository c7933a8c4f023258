/*
 * Builds the scan-enhancement parameter panel, checks detected page corners, turns scan previews
 * into page drafts, and manages the Markdown workspace entry points, clipboard auto-read toggle
 * and draft saving. In the scan panel, a fixed preset fills every field, and any manual edit
 * switches the preset to "custom"; a shared applying flag stops these two paths from triggering
 * each other. The Markdown methods share version counters that are bumped to make pending
 * asynchronous work stale. IsMarkdownFeatureEnabled re-reads preferences on each call and stores
 * the result in the session. Draft saving is debounced through one lazily created timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
    /// <summary>
    /// Accepts only four finite points with both coordinates in [0,1] that form a strictly convex
    /// quad with edges at least 0.008 long and enough area. For the square (0,0),(1,0),(1,1),(0,1),
    /// every turn has cross product 1, every edge is 1 long, and the shoelace sum is 2, so it
    /// passes. The same square listed in reverse order fails on its first turn.
    /// </summary>
    static bool ValidScanCorners(double[][] corners)
    {
        if (corners == null || corners.Length != 4) return false;
        foreach (var point in corners)
        {
            if (point == null || point.Length != 2 || point.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1)) return false;
        }
        double area = 0;
        for (int i = 0; i < 4; i++)
        {
            var a = corners[i]; var b = corners[(i + 1) % 4]; var c = corners[(i + 2) % 4];
            double cross = (b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]);
            // The cross product of consecutive edges must be positive at every corner. This
            // rejects collinear or reflex corners, reversed point order, and self-crossing
            // "bow-tie" quads, where the sign of the turn flips.
            if (cross <= 0.00001) return false;
            double dx = b[0] - a[0], dy = b[1] - a[1];
            if (dx * dx + dy * dy < 0.008 * 0.008) return false;
            // This accumulates the shoelace terms, so the final sum is twice the signed area. The
            // check below of 0.01 therefore requires a real area of at least 0.005 of the
            // normalized image.
            area += a[0] * b[1] - b[0] * a[1];
        }
        return area >= 0.01;
    }

    void BuildScanParameters(Op operation)
    {
        // Normalizes the arguments before the base preset is read from them. baseStyle is captured
        // by applyStyle, by the reset button and by the scanStyleBase reader, so later assignments
        // are visible to all three.
        suppliedArguments = ScanStyles.Normalize(suppliedArguments); string baseStyle = ScanStyles.BaseStyle(suppliedArguments);
        // This TextBox is registered only in parameterControls and never added to a panel.
        // applyStyle keeps its Text equal to baseStyle.
        var baseStyleState = new TextBox { Text = baseStyle }; parameterControls["scanStyleBase"] = baseStyleState;
        var style = AddChoice(parameterFields, "scanStyle", "文档预设", "natural", ScanStyles.Keys, ScanStyles.Labels);
        var description = ScanParameterNote(parameterFields, ScanStyles.Description(ChoiceValue(style)));
        var strength = AddNumber(parameterFields, "strength", "增强基准（0～100）", 90, 0, 100, true);
        var denoise = AddChoice(parameterFields, "denoise", "去噪", "light", new[] { "off", "light", "strong" },
            new[] { "关闭 · 保留纹理", "轻度 · 较快", "较强 · 细字可能变柔和" });
        var adaptive = AddChoice(parameterFields, "adaptiveMode", "逐张智能微调", "on", new[] { "on", "off" },
            new[] { "开启 · 按明暗逐张微调", "关闭 · 使用固定基准" });
        var advanced = new StackPanel { Margin = new Thickness(0, 10, 0, 2) };
        parameterFields.Children.Add(advanced);
        var color = AddChoice(advanced, "colorMode", "输出色彩", "color", new[] { "color", "gray", "bw" },
            new[] { "彩色", "灰度", "黑白文档" });
        var shadow = AddChoice(advanced, "shadowMode", "纸面去阴影", "model", new[] { "off", "local", "preserve", "model" },
            new[] { "关闭 · 保留底色", "标准 · 温和净化", "保字 · 白纸去阴影", "白纸强力 · 仅建议白纸" });
        var crease = AddChoice(advanced, "creaseMode", "减淡折痕阴影", "off", new[] { "off", "gentle", "strong" },
            new[] { "关闭", "温和 · 保护细字", "较强 · 请对照原件" });
        crease.ToolTip = "仅保字去阴影且增强基准大于0时生效；不修补破损文字。";
        var dewarp = AddChoice(advanced, "dewarpMode", "文字/表格展平（实验）", "auto", new[] { "off", "auto" },
            new[] { "关闭 · 保留形状", "自动 · 依据不足时跳过" });
        var finish = AddChoice(advanced, "finishMode", "纸面与文字", "gentle", new[] { "off", "gentle", "crisp" },
            new[] { "保持原样", "温和清晰净白", "较强清晰净白" });
        finish.ToolTip = "轻度增强文字边缘、提亮平滑纸面；照片和证书保真预设自动跳过。不恢复缺失的笔画。";
        var brightness = AddNumber(advanced, "brightness", "亮度微调（－30～30）", 0, -30, 30, true);
        var contrast = AddNumber(advanced, "contrast", "对比度微调（－30～30）", 0, -30, 30, true);
        var detection = AddChoice(advanced, "detectMode", "边缘定位", "auto", new[] { "auto", "classic", "full" },
            new[] { "智能定位 · 不可靠时保留全图", "传统定位", "保留完整图片" });
        var border = AddChoice(advanced, "borderMode", "去黑边 / 残留背景", "light", new[] { "off", "light", "smart", "model" },
            new[] { "关闭 · 保留全部边缘", "轻度 · 清理薄残边", "智能 · 分侧保护内容", "原照分割（实验）" });
        var borderWidth = AddNumber(advanced, "borderWidth", "最大清理外沿（短边百分比，0.5～3）", 3, 0.5, 3, false);
        ScanParameterNote(advanced, "定位方式用于新识别的图片。工作台中已调整的四角始终保留，点击“重识别”才会替换本图四角。");
        ScanParameterNote(advanced, "去残边仅在所设外沿范围生效，宽背景请重定位。智能档按每侧原像素、连续残边和内侧纸面判断；照片、证书保真自动跳过。原照分割为可选实验方式；进入扫描编辑后可看清理蒙版，红色为将清除区域。普通文档的智能微调保留强力基准，用户手动参数仍优先。");
        // The warning starts empty; refreshNote fills it from the current choices and collapses it
        // when the text is empty.
        var warning = ScanParameterNote(parameterFields, "");
        warning.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
        foreach (var field in new FrameworkElement[] { style, strength, denoise, adaptive, color, shadow, crease, dewarp, finish, brightness, contrast, detection, border, borderWidth }) ScanFieldTypography(field);
        // Set while code changes controls itself. Without it, each SetScanChoice or Text
        // assignment would fire a change handler, call custom(), and flip the preset to "custom"
        // partway through applying a preset.
        bool applying = false;
        // Only five choices feed ScanStyles.Warning. The crease field is shown only when the
        // shadow mode is "preserve", and the border width field is hidden when the border mode is
        // "off".
        Action refreshNote = () =>
        {
            description.Text = ScanStyles.Description(ChoiceValue(style));
            var resolved = new Dictionary<string, object>
            {
                { "shadowMode", ChoiceValue(shadow) }, { "dewarpMode", ChoiceValue(dewarp) },
                { "finishMode", ChoiceValue(finish) }, { "denoise", ChoiceValue(denoise) },
                { "borderMode", ChoiceValue(border) }
            };
            warning.Text = ScanStyles.Warning(resolved);
            warning.Visibility = warning.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            SetFieldVisible(crease, ChoiceValue(shadow) == "preserve");
            SetFieldVisible(borderWidth, ChoiceValue(border) != "off");
        };
        Action applyStyle = () =>
        {
            // For a preset that is not fixed, such as "custom", or during a programmatic change,
            // only the notes are refreshed, so the user's manual values stay untouched.
            if (applying || !ScanStyles.IsFixed(ChoiceValue(style))) { refreshNote(); return; }
            applying = true;
            try
            {
                baseStyle = ChoiceValue(style); baseStyleState.Text = baseStyle;
                // ScanStyles.Apply fills the preset values. Choices are read with fallbacks, but
                // borderWidth and strength are indexed directly, so Apply must set both keys. The
                // invariant culture keeps the decimal separator a dot.
                var values = new Dictionary<string, object>(); ScanStyles.Apply(values, baseStyle);
                SetScanChoice(color, ScanStyles.String(values, "colorMode", "color"));
                SetScanChoice(denoise, ScanStyles.String(values, "denoise", "light"));
                SetScanChoice(shadow, ScanStyles.String(values, "shadowMode", "model"));
                SetScanChoice(crease, ScanStyles.String(values, "creaseMode", "off"));
                SetScanChoice(finish, ScanStyles.String(values, "finishMode", "off"));
                SetScanChoice(dewarp, ScanStyles.String(values, "dewarpMode", "off"));
                SetScanChoice(detection, ScanStyles.String(values, "detectMode", "auto"));
                SetScanChoice(adaptive, ScanStyles.String(values, "adaptiveMode", "on"));
                SetScanChoice(border, ScanStyles.String(values, "borderMode", "light"));
                borderWidth.Text = Convert.ToString(values["borderWidth"], System.Globalization.CultureInfo.InvariantCulture);
                strength.Text = Convert.ToString(values["strength"], System.Globalization.CultureInfo.InvariantCulture);
                // Applying any preset clears the brightness and contrast fine-tuning back to 0.
                brightness.Text = "0"; contrast.Text = "0";
            }
            finally { applying = false; }
            refreshNote();
        };
        // Setting style to "custom" under the guard fires applyStyle, which then only refreshes
        // the notes.
        Action custom = () => { if (applying) return; applying = true; try { SetScanChoice(style, "custom"); } finally { applying = false; } refreshNote(); };
        style.SelectionChanged += delegate { applyStyle(); };
        foreach (ComboBox c in new[] { denoise, adaptive, color, shadow, crease, dewarp, finish, detection, border })
            c.SelectionChanged += delegate { custom(); };
        foreach (TextBox t in new[] { strength, brightness, contrast, borderWidth })
            t.TextChanged += delegate { custom(); };
        // This reports the last fixed preset that was applied, not the current combo value, which
        // can be "custom".
        readers["scanStyleBase"] = () => baseStyle;
        // Selecting baseStyle under the guard keeps the SelectionChanged handler from re-applying.
        // applyStyle is then called explicitly, so the values are restored even when the combo
        // already showed baseStyle and no selection event fired.
        var reset = SmallButton("恢复预设参数", "恢复最近选择的固定预设；保留输出格式和文件设置", delegate
        {
            applying = true;
            try { SetScanChoice(style, baseStyle); } finally { applying = false; }
            applyStyle();
        });
        reset.FontSize = 13; reset.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        reset.Margin = new Thickness(0, 0, 0, 12); parameterFields.Children.Add(reset);
        // Runs after all handlers are wired so the description, warning and field visibility match
        // the initial values.
        refreshNote();
        // PDF output gets merge, grouping, paper and DPI options; every other operation gets an
        // image format choice instead.
        if (operation.Key == "scanEnhancePdf")
        {
            AddChoice(parameterFields, "mode", "PDF 输出", "merge", new[] { "merge", "separate" },
                new[] { "按图片顺序合成一份 PDF", "每张图片分别生成 PDF" });
            AddChoice(parameterFields, "folderGrouping", "文件夹分组", "all", new[] { "all", "folder" },
                new[] { "全部图片合成一份", "每个选中文件夹各一份" });
            var papers = new List<string> { "A4", "A4P", "A4L", "original" };
            var paperLabels = new List<string> { "A4（自动横竖）", "A4 竖向", "A4 横向", "按图片原比例" };
            string savedPaper = Argument("paper", "A4");
            // A saved paper value of "auto" is rewritten to "original", both in suppliedArguments
            // and locally.
            if (string.Equals(savedPaper, "auto", StringComparison.OrdinalIgnoreCase))
            {
                suppliedArguments["paper"] = "original"; savedPaper = "original";
            }
            // An unknown saved paper becomes an extra choice labeled as saved, but only if
            // PdfEngine.Paper parses it without throwing ArgumentException. Otherwise no item is
            // added for it.
            if (!papers.Exists(value => string.Equals(value, savedPaper, StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    double savedWidth, savedHeight; PdfEngine.Paper(savedPaper, out savedWidth, out savedHeight);
                    papers.Add(savedPaper); paperLabels.Add(savedPaper + "（已保存）");
                }
                catch (ArgumentException) { }
            }
            var paper = AddChoice(parameterFields, "paper", "PDF 纸张", "A4",
                papers.ToArray(), paperLabels.ToArray());
            var dpi = AddNumber(parameterFields, "dpi", "原比例纸张换算 DPI", 200, 72, 600, true);
            // DPI only affects page size for the "original" paper, so the field is hidden for
            // every A4 choice.
            Action refreshPaper = () => SetFieldVisible(dpi, ChoiceValue(paper) == "original");
            paper.SelectionChanged += delegate { refreshPaper(); };
            refreshPaper(); ScanFieldTypography(paper); ScanFieldTypography(dpi);
            ScanParameterNote(parameterFields, "默认等比完整放入 A4，按图片方向自动选择横竖；不会拉伸或裁掉图片。仅“按图片原比例”使用 DPI 换算页面物理尺寸，导出保留图片像素。");
        }
        else AddChoice(parameterFields, "format", "图片格式", "jpg", new[] { "jpg", "png" },
            new[] { "JPG（较小体积）", "PNG（无损）" });
        AddNumber(parameterFields, "quality", "JPG 质量（40～100）", 92, 40, 100, true);
        ScanParameterNote(parameterFields, "快捷面板触发扫描时会展开工作台，先在原件上拖动四角、查看效果，确认后再导出。参数可用“设为默认”或现有预设保存。组件仅在使用本功能时准备，多帧图片只处理第一帧。");
    }
    /// <summary>
    /// Selects the first item whose Tag string equals value. An unknown value falls back to index
    /// 0, and an empty combo is left unchanged.
    /// </summary>
    static void SetScanChoice(ComboBox control, string value)
    {
        foreach (ComboBoxItem item in control.Items)
            if (Convert.ToString(item.Tag) == value) { control.SelectedItem = item; return; }
        if (control.Items.Count > 0) control.SelectedIndex = 0;
    }
    /// <summary>
    /// Also sets FontSize 13 on every TextBlock sibling in the control's parent panel, which makes
    /// the field's label match.
    /// </summary>
    static void ScanFieldTypography(FrameworkElement control)
    {
        if (control is Control c) { c.FontSize = 13; c.MinHeight = 34; }
        if (control.Parent is Panel p) foreach (var child in p.Children) if (child is TextBlock t) t.FontSize = 13;
    }
    /// <summary>
    /// The note is muted and appended to parent, then returned so callers can change its text or
    /// color later.
    /// </summary>
    static TextBlock ScanParameterNote(Panel parent, string value)
    {
        var note = new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        Muted(note); parent.Children.Add(note); return note;
    }

    /// <summary>
    /// Throws InvalidDataException when the result is missing, has no pixel size, or has invalid
    /// corners. Corners and DetectedCorners each get their own CopyScanCorners result from the same
    /// source. Original is decoded only when decode is true and is null otherwise.
    /// </summary>
    ScanPageDraft CreateScanDraft(string path, ScanPreviewResult result, bool decode)
    {
        if (result == null || result.Width < 1 || result.Height < 1 || !ValidScanCorners(result.Corners))
            throw new InvalidDataException("未取得有效的图片边缘，请重新识别。");
        // Reads detectMode from scanArguments. In "full" mode a draft never requires review.
        bool full = ScanStyles.String(scanArguments, "detectMode", "auto") == "full";
        bool review = !full && (result.NeedsReview || !result.Detected);
        // When review is needed and the candidate corners are valid, they take priority over the
        // main corners. For example, a result with NeedsReview set and valid CandidateCorners
        // starts from the candidate.
        var isolatedCandidate = review && ValidScanCorners(result.CandidateCorners)
            ? result.CandidateCorners : result.Corners;
        return new ScanPageDraft { Path = path, Width = result.Width, Height = result.Height,
                Detected = result.Detected, SourceSignature = result.SourceSignature,
                Corners = CopyScanCorners(isolatedCandidate),
                DetectedCorners = CopyScanCorners(isolatedCandidate),
                OriginalPath = result.SourcePreviewPath,
                Original = decode ? LoadScanBitmap(result.SourcePreviewPath) : null,
                CornerMethod = result.CornerMethod,
                DetectionReason = result.DetectionReason,
                DetectionWarnings = result.Warnings ?? new string[0],
                RequiresReview = review,
                ReviewConfirmed = !review };
    }

    bool IsMarkdownFeatureEnabled()
    {
        EnsureWorkbenchPreferences();
        // A preference load error turns the feature off whatever the stored setting says. Every
        // call also overwrites session.MarkdownFeatureEnabled.
        bool enabled = string.IsNullOrEmpty(preferenceLoadError) && QuickMarkdownPreferences.FeatureEnabled(workbenchPreferences);
        session.MarkdownFeatureEnabled = enabled;
        return enabled;
    }

    void ApplyMarkdownFeatureSetting()
    {
        // Bumping all four counters makes pending clipboard reads, entries and workspace loads see
        // a stale version. The two clipboard counters are incremented atomically here.
        Interlocked.Increment(ref markdownClipboardVersion);
        Interlocked.Increment(ref markdownClipboardAutoReadVersion);
        markdownEntryVersion++;
        markdownWorkspaceLoadVersion++;
        // When the feature is now off, the clipboard candidate is cleared, the workspace is left,
        // and an open Markdown parameter panel is hidden. The refreshes below run in both cases.
        if (!IsMarkdownFeatureEnabled())
        {
            ClearMarkdownClipboardCandidate();
            if (markdownWorkspaceActive) LeaveMarkdownWorkspace();
            if (activeSpec != null && IsMarkdownOperation(activeSpec.Key) && ParametersOpen) HideParameters();
        }
        RefreshMarkdownModeToggleButton();
        RefreshActionPresentation();
        RefreshCompactPanel();
        RefreshMarkdownWorkspaceState();
    }

    bool IsMarkdownClipboardAutoReadEnabled()
    {
        EnsureWorkbenchPreferences();
        return IsMarkdownFeatureEnabled() && QuickMarkdownPreferences.ClipboardAutoReadEnabled(workbenchPreferences);
    }

    FrameworkElement CreateMarkdownClipboardAutoReadToggle()
    {
        var panel = new StackPanel();
        var automatic = new CheckBox
        {
            Content = "自动读剪贴板",
            FontSize = 12,
            IsChecked = IsMarkdownClipboardAutoReadEnabled(),
            Margin = new Thickness(0, 2, 0, 2),
            ToolTip = "默认关闭。下次无文件输入触发时自动读取剪贴板并进入 MD；勾选时不会立即粘贴，手动粘贴不受影响。"
        };
        panel.Children.Add(automatic);
        var feedback = Text("", 12);
        feedback.TextWrapping = TextWrapping.Wrap;
        feedback.Visibility = Visibility.Collapsed;
        feedback.MaxHeight = 44;
        feedback.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
        panel.Children.Add(feedback);
        // restoring marks checkbox changes made by code, so the changed handler ignores them.
        var state = new ClipboardAutoReadState { automatic = automatic, feedback = feedback, owner = this };
        automatic.Loaded += state.RestoreAutomatic;
        // Brings the checkbox into view only when the first ScrollViewer under MainPanel centers
        // its content horizontally.
        automatic.Loaded += delegate
        {
            var scrollViewer = FindDescendant<ScrollViewer>(MainPanel);
            if (scrollViewer != null && scrollViewer.HorizontalContentAlignment == System.Windows.HorizontalAlignment.Center)
                automatic.BringIntoView();
        };
        // An empty message from SaveWorkbenchPreferences means the save succeeded. Turning the
        // option off clears any candidate. Turning it on bumps the clipboard version and schedules
        // a fresh read unless the parameter panel is open.
        Action changed = delegate
        {
            if (state.restoring) return;
            bool enabled = automatic.IsChecked == true;
            string message = SaveWorkbenchPreferences(delegate
            {
                QuickMarkdownPreferences.SetClipboardAutoReadEnabled(workbenchPreferences, enabled);
            });
            if (string.IsNullOrEmpty(message))
            {
                feedback.Visibility = Visibility.Collapsed;
                if (!enabled) ClearMarkdownClipboardCandidate();
                else
                {
                    Interlocked.Increment(ref markdownClipboardVersion);
                    if (!ParametersOpen) BeginInvoke(RefreshMarkdownClipboardCandidateAsync);
                }
                return;
            }
            // If the save fails, the checkbox is reverted under restoring so the revert is not
            // saved again, and the error is shown.
            state.restoring = true;
            automatic.IsChecked = !enabled;
            state.restoring = false;
            feedback.Text = message;
            feedback.Visibility = Visibility.Visible;
        };
        automatic.Checked += delegate { changed(); };
        automatic.Unchecked += delegate { changed(); };
        return panel;
    }

    void InitializeMarkdownFileEntry()
    {
        // The file entry applies only when the feature is on, startup is not the settings command,
        // no initial operation is given, and the session holds at least one file, all of them
        // Markdown.
        if (!IsMarkdownFeatureEnabled() || session.StartupCommand == "settings" || !string.IsNullOrWhiteSpace(session.InitialOperation)) return;
        var files = session.Files;
        if (files.Count == 0 || files.Any(file => file.Kind != "markdown")) return;
        var initial = files[0];
        ShowMarkdownWorkspace();
        // The counters are captured now, so the deferred open below is skipped if the user edited
        // or another load started before the window went idle after first render.
        var edited = markdownWorkspaceEditVersion;
        var loaded = markdownWorkspaceLoadVersion;
        ContentRendered += delegate
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!closed && !closingWindows && markdownWorkspaceActive &&
                    edited == markdownWorkspaceEditVersion && loaded == markdownWorkspaceLoadVersion)
                    OpenMarkdownWorkspaceTriggeredByFileAsync(initial);
            }, DispatcherPriority.ApplicationIdle);
        };
    }

    void TryActivateMarkdownInputPaths(IList<string> inputs)
    {
        // Bumps the counters so any earlier entry, clipboard read or load becomes stale.
        if (inputs == null || inputs.Count == 0 || closed || closingWindows) return;
        markdownEntryVersion++;
        markdownClipboardVersion++;
        markdownWorkspaceLoadVersion++;
        // Paths are trimmed of whitespace and double quotes, made absolute, and compared
        // case-insensitively with session file paths.
        var names = new HashSet<string>(inputs.Select(input => Path.GetFullPath(input.Trim().Trim('"'))), StringComparer.OrdinalIgnoreCase);
        var selected = session.Files.Where(file => names.Contains(file.Path)).ToList();
        // The workspace opens only if every input matched a session file and all matches are
        // Markdown. The current draft is captured first, and only the first match is opened.
        if (IsMarkdownFeatureEnabled() && selected.Count == names.Count && selected.All(file => file.Kind == "markdown"))
        {
            if (markdownWorkspaceActive) CaptureMarkdownWorkspaceDraft();
            OpenMarkdownWorkspaceTriggeredByFileAsync(selected[0]); return;
        }
        if (!markdownWorkspaceActive) return;
        LeaveMarkdownWorkspace();
        // Checked again because LeaveMarkdownWorkspace may leave the workspace active. The file
        // list is refreshed only after a successful leave.
        if (!markdownWorkspaceActive) RefreshFiles(selected.Select(file => file.Path));
    }

    bool HasMarkdownEditableDraft()
    {
        return (markdownWorkspaceEditor != null && !string.IsNullOrWhiteSpace(markdownWorkspaceEditor.Text)) ||
            markdownWorkspaceDrafts.Values.Any(draft => !string.IsNullOrWhiteSpace(draft.Text));
    }

    /// <summary>
    /// Returns false if the file is null, a load is already running, scan review is not ready, or
    /// the user declines to discard drafts. It returns true without reloading when the parameter
    /// panel was open and closed during the await on a file already shown.
    /// </summary>
    async Task<bool> OpenMarkdownWorkspaceForTriggeredFileAsync(QuickFile file)
    {
        if (file == null || markdownWorkspaceLoading) return false;
        bool operationOpen = ParametersOpen;
        if(operationOpen){var ready=await EnsureScanReviewReadyAsync();if(!ready)return false;}
        // Both paths are made absolute and stripped of trailing separators, so "C:\a.md" matches
        // however it was written.
        string selected = Path.GetFullPath(file.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string currentSource = string.IsNullOrEmpty(markdownWorkspaceSourcePath) ? "" : Path.GetFullPath(markdownWorkspaceSourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        bool alreadyShowing = markdownWorkspaceActive && !ParametersOpen && string.Equals(selected, currentSource, StringComparison.OrdinalIgnoreCase);
        if (!alreadyShowing && HasMarkdownEditableDraft())
        {
            string next = file.Name;
            if (!Dialog("确认操作", "当前 MD 编辑区仍有未保存编辑。点击“进入”将打开触发文件“" + next + "”并丢弃编辑区内容；如需保留，请先使用“保存编辑”。", delegate { }))
            { RefreshMarkdownWorkspaceState(); return false; }
        }
        // Drafts are purged from memory on every path past the confirmation, including the early
        // return for a file already shown.
        PurgeMarkdownWorkspaceDraftsFromMemory();
        if (operationOpen && alreadyShowing) return true;
        if (operationOpen) HideParameters();
        return await ReloadMarkdownWorkspaceFileAsync(file);
    }

    QuickMarkdownDraftRecord CaptureMarkdownPersistentRecord(bool force = false)
    {
        if (markdownWorkspaceEditor == null) return null; CaptureMarkdownWorkspaceDraft();
        var draft = CurrentMarkdownWorkspaceDraft();
        // Without force, nothing is recorded when there is no earlier record, no edit, and only
        // blank text. Sources that the session treats as transient are stored as an empty path.
        if (!force && !markdownDraftHasRecord && !markdownDraftEdited && string.IsNullOrWhiteSpace(draft.Text)) return null;
        string source = markdownWorkspaceSourcePath ?? "";
        if (source.Length > 0 && session.IsTransientMarkdown(source)) source = "";
        return new QuickMarkdownDraftRecord { Text = draft.Text, Title = draft.Title,
            Resources = draft.Resources, SourcePath = source, SourceDirty = draft.Dirty };
    }

    void ScheduleMarkdownDraftSave()
    {
        // Skipped while closing, restoring or loading, so those programmatic text changes do not
        // mark the draft as edited.
        if (closed || closingWindows || markdownDraftRestoring || markdownWorkspaceLoading) return;
        markdownDraftEdited = true;
        markdownDraftPendingRecord = CaptureMarkdownPersistentRecord(true);
        markdownDraftPersistenceVersion++;
        if (markdownDraftSaveTimer == null)
        {
            markdownDraftSaveTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            markdownDraftSaveTimer.Tick += MarkdownDraftSaveTimer_Tick;
        }
        // Restarting the timer debounces the save: a burst of edits gives a single tick 500 ms
        // after the last call, while the record captured above always reflects the latest state.
        markdownDraftSaveTimer.Stop(); markdownDraftSaveTimer.Start();
    }
    }
}
