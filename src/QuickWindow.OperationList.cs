/*
 * Builds the quick operation list and keeps the parameter panel in step with it. RenderOperations
 * asks InputReason for a blocking message for each operation and shows a button row whose state
 * and tooltip follow that message. Drafts of parameter values are stored under DraftKey, so an
 * operation and its variant keep separate values. HideParameters saves the draft before tearing
 * the panel down and then rebuilds the list. UpdateSubmitState and the preview-page helpers use
 * the same selection and busy/startup flags to decide whether the submit and "fill page" buttons
 * can act.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// Rebuilds the whole operation list from scratch. In compact mode only the compact panel
        /// is refreshed. Otherwise the panel and operationButtons are cleared first, so no stale
        /// buttons stay tracked.
        /// </summary>
        private void RenderOperations() {
            if (IsCompactMode) { RefreshCompactPanel(); return; }
            UpdateWorkbenchQuickHeader();
            operationPanel.Children.Clear();
            operationButtons.Clear();
            string filter = workbenchQuickSearch == null ? "" : workbenchQuickSearch.Text;
            bool searching = !string.IsNullOrWhiteSpace(filter);
            var selection = SelectedInputFiles();
            // Blocking reasons are keyed by DraftKey rather than the operation key, so the
            // "separate" imagesToPdf variant gets its own entry next to the regular one.
            var inputReasons = new Dictionary<string, string>(StringComparer.Ordinal);
            var visible = new List<Op>();
            foreach (var op in VisibleOperations()) {
                if (markdownWorkspaceActive && !IsMarkdownOperation(op.Key)) continue;
                string blocked = InputReason(op, selection, session.Files.Count);
                inputReasons[DraftKey(op)] = blocked;
                // During a search, every operation that matches the workspace is listed, even if
                // blocked. Otherwise only runnable ones are listed, plus Markdown operations while
                // the Markdown workspace is active or nothing is selected.
                if (searching || blocked.Length == 0 || (IsMarkdownOperation(op.Key) && (markdownWorkspaceActive || selection.Count == 0))) visible.Add(op);
            }
            // The per-image PDF variant is added only when at least one file is selected, every
            // selected file is an image, and imagesToPdf is not recycled. The Count > 0 test
            // matters because All() is true on an empty list.
            if (!markdownWorkspaceActive && selection.Count > 0 && selection.All(file => file.Kind == "image") && !IsOperationRecycled("imagesToPdf")) {
                var separateImages = new Op("imagesToPdf", "每图各存 PDF", "转换", "image", false) { Variant = "separate" };
                visible.Add(separateImages);
                inputReasons[DraftKey(separateImages)] = InputReason(separateImages, selection, session.Files.Count);
            }
            // Every operation in visible got an inputReasons entry above, so the indexer lookup
            // inside the row factory always finds one.
            RenderOrderedOperations(operationPanel, visible, false, filter, op => {
                string blocked = inputReasons[DraftKey(op)];
                var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The parameter icon column is left out for pageManager and when the settings hide
                // parameter icons. The run button then takes the full width.
                var parameterButton = op.Key != "pageManager" && !session.Settings.HideParameterIcons;
                if (parameterButton) row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
                var runButton = MakeButton(op.Label, () => InvokeOperation(op, false));
                runButton.Content = QuickWindowVisuals.ButtonContent(op.Label, op.Key, 15);
                runButton.FontSize = 12;
                runButton.MinHeight = 31;
                runButton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                runButton.Padding = new Thickness(7, 6, 2, 6);
                runButton.Style = (Style)FindResource("Q.OperationButton");
                // The run button is disabled while busy or blocked. The settings button below only
                // checks busy, so a blocked operation can still be configured, which is what the
                // tooltip says.
                runButton.IsEnabled = !busy && blocked.Length == 0;
                runButton.ToolTip = op.Label + "\n" + (blocked.Length == 0 ? LibraryDescription(op.Key) + "\n点击按默认参数处理选中文件。" : blocked + "\n仍可右键或点击参数图标配置。");
                // Without this, WPF shows no tooltip on a disabled button and the blocking reason
                // would be hidden.
                ToolTipService.SetShowOnDisabled(runButton, true);
                operationButtons.Add(runButton);
                row.Children.Add(runButton);
                AttachParameterRightClick(row, op, () => InvokeOperation(op, true));
                if (parameterButton) {
                    var settings = ToolButton("", "调整“" + op.Label + "”的参数", () => InvokeOperation(op, true));
                    settings.Content = QuickWindowVisuals.Icon("settings", 14);
                    settings.Padding = new Thickness(3); settings.MinWidth = 24; settings.MinHeight = 29; settings.Margin = new Thickness(1, 0, 0, 0);
                    settings.IsEnabled = !busy; Grid.SetColumn(settings, 1); row.Children.Add(settings); operationButtons.Add(settings);
                }
                AttachWorkbenchFavoriteDrag(row, runButton, op);
                return row;
            });
            // The empty message is chosen in order: searching gives "no match", no files in the
            // session gives "add files", otherwise it asks the user to select files.
            if (operationPanel.Children.Count == 0) {
                var empty = Text(searching ? "没有匹配的功能" : session.Files.Count == 0 ? "添加文件后显示支持的功能" : "选中文件后显示支持的功能", 12);
                empty.TextWrapping = TextWrapping.Wrap;
                empty.Margin = new Thickness(5, 6, 3, 0); Muted(empty);
                operationPanel.Children.Add(empty);
            }
            RefreshCompactPanel();
        }

        /// <summary>
        /// Builds the tooltip hint for an operation. Markdown operations return early without the
        /// component-preparation suffix. renderLong and duplexMerge replace the generic hint, and
        /// every other hint gets the suffix appended.
        /// </summary>
        string OperationHint(Op op) {
            string hint = op.Key == "render" ? "使用已保存的默认参数导出；右键可调整参数。" : op.Key == "merge" ? "按选中文件的列表顺序合并。" : "处理结果另存，源文件不变。";
            if (IsMarkdownOperation(op.Key)) {
                return "按已保存的纸张与排版设置输出；首次使用时检查 Markdown 渲染组件和 WebView2。右键可调整参数。";
            }
            if (op.Key == "renderLong") {
                hint = "默认处理 ALL 页面，每张最多拼接 5 页；不同 PDF 分别输出。右键可调整参数。";
            }
            if (op.Key == "duplexMerge") {
                hint = "恰好选择两份 PDF：列表第一份为正面、第二份为背面。默认反转背面后穿插；右键可调整顺序。";
            }
            hint += "\n首次使用会自动准备所需组件：优先 WPS，失败自动尝试 GitHub；也可在设置中导入离线包。";
            return hint;
        }

        /// <summary>
        /// Overloads funnel into the three-argument form. A totalFileCount of -1 means "use
        /// session.Files.Count" when the empty-selection message is chosen.
        /// </summary>
        string InputReason(Op op) { return InputReason(op, SelectedInputFiles()); }
        string InputReason(Op op, IList<QuickFile> list) { return InputReason(op, list, -1); }
        /// <summary>
        /// Keeps the snapshot's order and returns only the entries whose path is selected in the
        /// list box, comparing paths case-insensitively. It returns an empty list when the list box
        /// does not exist.
        /// </summary>
        IList<QuickFile> SelectedInputFiles(IList<QuickFile> snapshot) {
            if (files == null) return new List<QuickFile>();
            var selected = new HashSet<string>(files.SelectedItems.Cast<ListBoxItem>().Select(item => item.Tag as QuickFile).Where(file => file != null).Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
            return snapshot.Where(file => selected.Contains(file.Path)).ToList();
        }
        /// <summary>
        /// Returns an empty string when the operation may run, otherwise a user-facing reason. The
        /// order of checks decides which message wins. The Markdown switch comes first, then preset
        /// availability, recycle bin, startup readiness, the Markdown workspace, pageManager, an
        /// empty selection, duplexMerge, merge/convert, and finally the kind match.
        /// </summary>
        string InputReason(Op op, IList<QuickFile> list, int totalFileCount) {
            if (!IsMarkdownFeatureEnabled() && (IsMarkdownOperation(op.Key) || ((op.Key == "convertToPdf" || op.Key == "merge") && list.Any(file => file.Kind == "markdown")))) {
                return "Markdown 功能已关闭，可在设置的功能管理中开启。";
            }
            string presetReason = GetPresetFunctionUnavailableReason(op);
            if (presetReason.Length > 0) return presetReason;
            if (IsOperationRecycled(OperationIdentity(op))) return "此功能已移入回收站，请恢复后再使用。";
            if (!startupReady) return "基础组件正在自动准备，失败时可重试或导入离线包。";
            if (markdownWorkspaceActive) {
                if (!IsMarkdownOperation(op.Key)) return "当前正在编辑 Markdown，请先切回文件模式。";
                if (markdownWorkspaceEditor == null || string.IsNullOrWhiteSpace(markdownWorkspaceEditor.Text)) return "请先输入或粘贴 Markdown 文本。";
                return "";
            }
            // pageManager is checked before the empty-selection test, so it shows its own message
            // when nothing is selected.
            if (op.Key == "pageManager") {
                return list.Count > 0 && list.All(f => f.Kind == "pdf") ? "" : "请选中需要管理的 PDF；也可从文件区的页面管理入口添加来源。";
            }
            // For example, with an empty selection, totalFileCount -1 and three session files, the
            // count used is 3, so the user is asked to select files rather than add them.
            if (list.Count == 0) return (totalFileCount < 0 ? session.Files.Count : totalFileCount) == 0 ? "请先添加文件。" : "请先选中要处理的文件。";
            if (op.Key == "duplexMerge") {
                return list.Count == 2 && list.All(file => file.Kind == "pdf") ? "" : "请恰好选中两个 PDF，列表第一份为正面，第二份为背面。";
            }
            if (op.Key == "merge" || op.Key == "convertToPdf") {
                if (list.Any(f => !new[]{"pdf","image","office","markdown","folder"}.Contains(f.Kind))) return "当前列表含不支持的文件类型，请先移除。";
                // A single selected item blocks merge unless that item is a folder.
                if (op.Key == "merge" && list.Count == 1 && list[0].Kind != "folder") return "合并需要至少两份文件；单份文档请使用“分别转 PDF”。";
                return "";
            }
            // Folders never block a kind check. Any other file whose Kind differs from op.Kind
            // blocks, and any kind other than pdf, image or markdown is described as an Office
            // document.
            return list.Any(f => f.Kind != "folder" && f.Kind != op.Kind)
                ? "此操作需要" + (op.Kind == "pdf" ? " PDF" : op.Kind == "image" ? "图片" : (op.Kind == "markdown" ? " Markdown 文档" : " Office 文档")) + "；当前选择包含其他类型，请调整选择。"
                : "";
        }

        void ShowMoreOperations() {
            ShowOperationLibrary();
        }

        /// <summary>
        /// Returns a fresh dictionary of default parameters per call. The if blocks are not
        /// exclusive, so a later block overwrites an earlier value. A key that is both "scanPdf"
        /// and a scan operation would end with quality 92, not 90. The document-tool and Markdown
        /// defaults run last and can overwrite too.
        /// </summary>
        Dictionary<string, object> Defaults(string key) {
            var d = new Dictionary<string,object>();
            if (key == "text") { d["textMode"]="auto"; d["pages"]="all"; }
            if (key == "render") { d["format"]="png"; d["dpi"]=144; d["quality"]=90; d["pages"]="all"; }
            if (key == "scanPdf") { d["dpi"]=200; d["quality"]=90; d["pages"]="all"; }
            if (IsScanOperation(key)) { ScanStyles.Apply(d, "natural"); d["quality"] = 92; d["format"]="jpg"; d["dpi"]=200; d["paper"]="A4"; d["mode"]="merge"; d["folderGrouping"]="all"; }
            if (key == "insertBlank") { d["pages"]="all"; d["blankPosition"]="after"; d["blankCount"]=1; d["blankPaper"]="match"; d["blankOrientation"]="portrait"; }
            if (key == "imagesToPdf") { d["mode"]="merge"; d["paper"]="original"; d["dpi"]=150; }
            if (key == "optimize") { d["compressionPreset"]="standard"; d["dpi"]=150; d["quality"]=80; }
            if (key == "bookmarks") { d["mode"]="export"; }
            if (key == "attachments") { d["mode"]="list"; }
            if (key == "extract" || key == "extractImages") { d["pages"]="all"; }
            if (key == "delete") { d["pages"]=""; }
            if (key == "split") { d["mode"]="pages"; d["size"]=1; }
            if (key == "rotate") { d["angle"]=90; d["pages"]="all"; }
            if (key == "crop") { d["margins"]=""; d["pages"]="all"; }
            if (key == "duplexMerge") { d["duplexReverseBack"]=true; d["duplexReverseFront"]=false; }
            if (key == "autoCrop") { d["cropMargin"]=6; d["cropThreshold"]=245; d["cropMode"]="perPage"; d["pages"]="all"; }
            if (key == "imageWatermark") { d["imagePath"]=""; d["imageWidth"]=25; d["position"]="bottom-right"; d["offsetX"]=0; d["offsetY"]=0; d["opacity"]=1; d["rotation"]=0; d["pages"]="all"; }
            if (key == "resize") { d["paper"]="A4"; d["scale"]=1; d["pages"]="all"; }
            if (key == "nup") { d["paper"]="A4"; d["rows"]=2; d["cols"]=2; d["pages"]="all"; }
            if (key == "booklet") { d["paper"]="A4"; d["pages"]="all"; }
            if (key == "watermark") { d["text"]=""; d["fontSize"]=32; d["opacity"]=0.25; d["rotation"]=-35; d["pages"]="all"; }
            if (key == "pageNumber") {
                d["start"]=1; d["position"]="bottom-center"; d["prefix"]=""; d["suffix"]=""; d["pages"]="all"; }
            if (key == "password") { d["remove"]=false; }
            if (key == "merge" || key == "convertToPdf" || key == "officeToPdf") { d["officeBackend"]="auto"; }
            AddDocumentToolDefaults(key, d);
            AddMarkdownDefaults(key, d);
            return d;
        }
        static string DraftKey(Op op) { return OperationIdentity(op) + ":" + (op.Variant ?? ""); }

        /// <summary>
        /// Snapshots the open parameter controls into a draft, replacing any earlier draft under
        /// the same DraftKey. A checkbox is stored as a bool. Text, combo and password controls are
        /// stored as strings, and any other control type as "".
        /// </summary>
        void CaptureDraft() {
            if (activeSpec == null || !ParametersOpen) return;
            var draft = new ParameterDraft();
            foreach (var entry in parameterControls) {
                var text = entry.Value as TextBox; var combo = entry.Value as ComboBox; var box = entry.Value as PasswordBox; var check = entry.Value as CheckBox;
                draft.Values[entry.Key] = check != null ? (object)(check.IsChecked == true) : text != null ? text.Text : combo != null ? ChoiceValue(combo) : box != null ? box.Password : "";
            }
            draft.Separate = separateRanges != null && separateRanges.IsChecked == true;
            var outputDraft = CaptureParameterOutputDraft();
            if (outputDraft != null) draft.Values[WorkbenchOutputKey] = outputDraft;
            // Per-file range text is stored separately from the shared values, keyed by the file
            // path entry.
            foreach (var entry in fileRanges) draft.Ranges[entry.Key] = entry.Value.Text;
            drafts[DraftKey(activeSpec)] = draft;
        }
        /// <summary>
        /// The page-manager flag is read before parameterFileOverride is cleared. CaptureDraft runs
        /// before the window is hidden and references such as rangeBox are nulled, so the controls
        /// still hold their values when it reads them.
        /// </summary>
        void HideParameters() {
            bool pageManagerParameter = parameterFileOverride != null;
            StopAutoClose();
            CaptureDraft(); HideParameterWindow(); parameterBorder.Visibility = Visibility.Collapsed;
            parameterFileOverride = null;
            parameterPageScope = null;
            ResetEffectPreview(true);
            if (submitButton != null) submitButton.IsDefault = false;
            rangeBox = null;
            if (usePreviewPage != null) usePreviewPage.IsEnabled = false;
            RenderOperations();
            // After closing parameters opened from the page manager, an open preview restarts at
            // page 1.
            if (pageManagerParameter && previewOpen) BeginPreview(1);
        }
        /// <summary>
        /// Sets the submit button's label, enabled state and tooltip. Markdown workspace operations
        /// are judged only by the editor text. Other operations are judged by their input paths.
        /// </summary>
        void UpdateSubmitState() {
            if (submitButton == null) return;
            if (markdownWorkspaceActive && parameterPageScope == null && activeSpec != null && IsMarkdownOperation(activeOperation)) {
                submitButton.Content = activeLabel;
                submitButton.IsEnabled = !busy && startupReady && markdownWorkspaceEditor != null && !string.IsNullOrWhiteSpace(markdownWorkspaceEditor.Text);
                submitButton.ToolTip = "按本窗参数处理 Markdown 编辑页中的当前文本；结果另存。";
                ToolTipService.SetShowOnDisabled(submitButton, true); return;
            }
            // The count is appended only for more than one input. For example, three paths give
            // the label followed by " · 3 项".
            submitButton.Content = activeLabel + (ParameterInputPaths().Count > 1 ? " · " + ParameterInputPaths().Count + " 项" : "");
            // With a page scope, file-kind checks are skipped and only preset availability
            // applies. An empty page selection then overrides the reason.
            string reason = activeSpec == null ? "" : parameterPageScope == null ? InputReason(activeSpec, ParameterInputFiles()) : GetPresetFunctionUnavailableReason(activeSpec);
            if (parameterPageScope != null && ParameterInputPaths().Count == 0) reason = "请先在页面管理中选中页面，再打开参数执行。";
            submitButton.IsEnabled = activeSpec != null && !busy && startupReady && ParameterInputPaths().Count > 0 && reason.Length == 0;
            submitButton.ToolTip = reason.Length > 0 ? reason : parameterPageScope != null ? "仅处理打开参数窗时选中的页面；不处理未选中页。" : parameterFileOverride == null ? "按列表顺序处理当前选中文件；结果另存。" : "仅处理参数窗标题中的这一份文件。";
            ToolTipService.SetShowOnDisabled(submitButton, true);
        }

        /// <summary>
        /// Cancels any pending auto-close. By default it also records that the user interacted with
        /// the result, which callers suppress by passing false.
        /// </summary>
        void StopAutoClose(bool interaction = true) {
            if (autoCloseTimer != null) { autoCloseTimer.Stop(); autoCloseTimer = null; }
            if (interaction) resultInteraction = true;
        }
        /// <summary>
        /// Returns the text box that should receive the preview's current page, or null unless a
        /// PDF preview of the parameter file is showing, parameters are open and nothing is
        /// running. In separate-range mode it returns that file's own range box, or null if it has
        /// none.
        /// </summary>
        TextBox PreviewPageTarget() {
            if (!previewOpen || previewEffectMode || previewImage.Source == null || rangeBox == null || !ParametersOpen || busy) return null;
            var file = ParameterPreviewFile();
            if (file == null || file.Kind != "pdf" || !string.Equals(previewPath, file.Path, StringComparison.OrdinalIgnoreCase)) return null;
            if (separateRanges != null && separateRanges.IsChecked == true) {
                TextBox target; return fileRanges.TryGetValue(file.Path, out target) ? target : null;
            }
            return rangeBox;
        }
        /// <summary>
        /// The button is hidden, not just disabled, whenever there is no target. Its label changes
        /// between the per-file, multi-file and single-page wording.
        /// </summary>
        void UpdatePreviewPageTarget() {
            if (usePreviewPage == null) return;
            var target = PreviewPageTarget();
            usePreviewPage.IsEnabled = target != null;
            usePreviewPage.Visibility = target != null ? Visibility.Visible : Visibility.Collapsed;
            bool separate = separateRanges != null && separateRanges.IsChecked == true;
            usePreviewPage.Content = separate ? "填入当前文件范围" : (ParameterInputPaths().Count > 1 ? "填入已选文件范围" : "填入当前页码");
            usePreviewPage.ToolTip = separate ? "将原文件当前页填入这份文件的范围，不执行。" : "将当前页填入统一范围；应用到选中文件，不执行。";
        }
        /// <summary>
        /// Writes the page number with the invariant culture, then selects the text so the next
        /// keystroke replaces it. This only fills the range and does not start processing.
        /// </summary>
        void FillPreviewPage() {
            var target = PreviewPageTarget();
            if (target == null) return;
            StopAutoClose();
            target.Text = previewPage.ToString(CultureInfo.InvariantCulture);
            target.Focus(); target.SelectAll();
        }
    }
}
