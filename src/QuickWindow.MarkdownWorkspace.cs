/*
 * Builds and runs a Markdown editing area that takes the file list's place in the main panel's
 * first column, reusing the shared preview column to show a typeset result.
 * EnsureMarkdownWorkspace builds the grid once, and ShowMarkdownWorkspace and
 * LeaveMarkdownWorkspace swap it in and out while cancelling or restarting the file preview.
 * Editor text is kept per source in markdownWorkspaceDrafts: the key "" holds pasted or typed
 * text, and any other key is a full file path. User edits bump version counters, mark the preview
 * dirty and schedule a draft save. Programmatic loads set markdownWorkspaceLoading so they do not
 * count as edits. Clipboard text is read on its own STA thread, then either replaces the editor or
 * waits in a candidate bar for the user to decide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfWorkbench
{
    // Markdown 工作区：盖在文件区位置上的编辑区（来源、剪贴板、草稿），功能列只留 Markdown 功能，预览栏显示排版效果。
    public sealed partial class QuickWindow
    {
        private bool markdownWorkspaceActive, markdownWorkspaceLoading, markdownWorkspaceRendering, markdownWorkspaceShowingPreview;
        private bool markdownWorkspaceExplicitExpansion, markdownWorkspaceRenderAfterSourceLoad, markdownWorkspacePreviewDirty, markdownFilePreviewRequested;
        private bool markdownDraftLoaded, markdownDraftHasRecord, markdownDraftEdited, markdownDraftRestoring;
        /// <summary>
        /// Version counters are bumped to mark a new edit, load, preview or clipboard read; an
        /// async step that captured an older value can drop its stale result, as
        /// RefreshMarkdownClipboardCandidateAsync does with markdownClipboardVersion.
        /// </summary>
        private int markdownEntryVersion, markdownClipboardVersion, markdownClipboardAutoReadVersion, markdownDraftPersistenceVersion;
        private int markdownWorkspaceEditVersion, markdownWorkspaceLoadVersion, markdownWorkspacePreviewVersion, markdownWorkspaceExpansionVersion;
        /// <summary>
        /// markdownWorkspaceSourceReads counts source reads still in progress;
        /// OnMarkdownExpandedToWorkbench defers its render while this is above zero.
        /// </summary>
        private int markdownWorkspaceSourceReads, markdownWorkspaceSuccessfulSourceVersion;
        /// <summary>
        /// An empty markdownWorkspaceSourcePath selects the pasted or typed text; the target
        /// operation starts as markdownPdf.
        /// </summary>
        private string markdownWorkspaceOperation = "markdownPdf", markdownWorkspaceSourcePath = "", markdownDraftStorageError = "";
        private string markdownWorkspaceRenderedSource, markdownWorkspaceRenderedOperation, markdownWorkspaceRenderedSourceKey, markdownWorkspaceRenderedTitle;
        private Dictionary<string, object> markdownWorkspaceRenderedArguments;
        private BitmapSource markdownWorkspaceRenderedImage;
        private QuickDocumentPreview markdownWorkspaceDocument;
        private CancellationTokenSource markdownWorkspaceCancellation;
        private readonly CancellationTokenSource markdownDraftLifetime = new CancellationTokenSource();
        /// <summary>
        /// Keys compare case-insensitively, so two paths differing only in case share one draft,
        /// matching the OrdinalIgnoreCase checks used for the source list.
        /// </summary>
        private readonly Dictionary<string, MarkdownWorkspaceDraft> markdownWorkspaceDrafts = new Dictionary<string, MarkdownWorkspaceDraft>(StringComparer.OrdinalIgnoreCase);
        private Task<QuickMarkdownDraftRecord> markdownDraftLoadTask;
        private QuickMarkdownDraftRecord markdownDraftLastRecord, markdownDraftPendingRecord;
        private DispatcherTimer markdownDraftSaveTimer;

        private Grid markdownWorkspace;
        private WrapPanel markdownWorkspaceTools;
        private DockPanel markdownClipboardCandidate;
        private TextBox markdownWorkspaceEditor;
        private ComboBox markdownWorkspaceSource;
        private TextBlock markdownWorkspaceFeedback;
        private Button markdownModeToggle, markdownFilePreviewStart;

        private static bool IsMarkdownOperation(string operation)
        {
            // The match is exact and case-sensitive; only these two keys count as Markdown
            // operations.
            return operation == "markdownPdf" || operation == "markdownImages";
        }

        // 内置默认与参数窗字段一致；纸张、边距和字体按排版组件的默认。
        private static void AddMarkdownDefaults(string key, Dictionary<string, object> d)
        {
            // Keys other than the two Markdown operations leave d untouched.
            if (!IsMarkdownOperation(key)) return;
            // 210 by 297 is the A4 size in millimetres, given in portrait orientation.
            d["paper"] = "A4"; d["pageWidth"] = 210; d["pageHeight"] = 297; d["orientation"] = "portrait";
            d["marginTop"] = 15; d["marginBottom"] = 15; d["marginLeft"] = 15; d["marginRight"] = 15;
            d["fontFamily"] = "Microsoft YaHei"; d["codeFontFamily"] = "Consolas"; d["fontSize"] = 12; d["lineHeight"] = 1.6;
            d["style"] = "reading"; d["codeWrap"] = true; d["networkImages"] = true; d["missingResource"] = "fail"; d["pageNumbers"] = false; d["encoding"] = "utf-8";
            // markdownPdf stops here with only the typesetting keys; markdownImages gets those
            // same keys plus the image-output keys below.
            if (key != "markdownImages") return;
            d["layout"] = "pages"; d["keepPdf"] = false; d["pages"] = "all"; d["format"] = "png"; d["quality"] = 90; d["pagesPerImage"] = 5;
            d["widthMode"] = "dpi"; d["dpi"] = 144; d["width"] = 1200; d["widthFit"] = "uniform"; d["gap"] = 0; d["margin"] = 0; d["background"] = "#FFFFFF"; d["includePages"] = false;
        }

        // 行：返回与来源、操作、剪贴板候选、编辑框、提示。
        private void EnsureMarkdownWorkspace()
        {
            // Builds the grid only once, so any method may call this first to make sure the
            // controls exist.
            if (markdownWorkspace != null) return;
            markdownWorkspace = new Grid { Visibility = Visibility.Collapsed };
            // Five rows: header, tools, clipboard candidate, editor and feedback; only the editor
            // row is star-sized, so it takes all the remaining height.
            foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
                markdownWorkspace.RowDefinitions.Add(new RowDefinition { Height = height });
            markdownWorkspace.PreviewKeyDown += OnMarkdownWorkspacePreviewKeyDown;
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var back = ToolButton("", "返回文件模式（Esc）；编辑内容保留", LeaveMarkdownWorkspace);
            back.Content = QuickWindowVisuals.ButtonContent("返回", "back", 15);
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);
            markdownWorkspaceSource = new ComboBox { MinHeight = 30, Margin = new Thickness(8, 0, 0, 0), ToolTip = "编辑的文本来源：粘贴或输入的文本，或文件清单中的 Markdown 文件" };
            markdownWorkspaceSource.SelectionChanged += MarkdownSource_SelectionChanged;
            header.Children.Add(markdownWorkspaceSource);
            markdownWorkspace.Children.Add(header);

            markdownWorkspaceTools = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
            markdownWorkspaceTools.Children.Add(SmallButton("粘贴剪贴板", "用剪贴板中的文本替换编辑区；焦点不在文本框时也可按 Ctrl+V", delegate { MenuMarkdownClipboardRead_Click(this, new RoutedEventArgs()); }));
            markdownWorkspaceTools.Children.Add(SmallButton("排版预览", "在预览栏按当前文本和已保存的参数生成排版效果", delegate { ShowMarkdownWorkspacePreview(this, new RoutedEventArgs()); }));
            markdownWorkspaceTools.Children.Add(SmallButton("转为 PDF", "按已保存的参数把当前文本排版为 PDF；结果另存", delegate { RunMarkdownWorkspacePdf(this, new RoutedEventArgs()); }));
            markdownWorkspaceTools.Children.Add(SmallButton("转为图片", "按已保存的参数把当前文本排版为图片；结果另存", delegate { RunMarkdownWorkspaceImages(this, new RoutedEventArgs()); }));
            markdownWorkspaceTools.Children.Add(CreateMarkdownClipboardAutoReadToggle());
            // The shared spacing is applied after every tool has been added, including the
            // auto-read toggle.
            foreach (FrameworkElement tool in markdownWorkspaceTools.Children) tool.Margin = new Thickness(0, 0, 6, 4);
            Grid.SetRow(markdownWorkspaceTools, 1);
            markdownWorkspace.Children.Add(markdownWorkspaceTools);

            markdownClipboardCandidate = new DockPanel { Margin = new Thickness(0, 0, 0, 4), Visibility = Visibility.Collapsed };
            var ignore = SmallButton("忽略", "保留当前编辑内容", ClearMarkdownClipboardCandidate);
            DockPanel.SetDock(ignore, Dock.Right);
            markdownClipboardCandidate.Children.Add(ignore);
            var use = SmallButton("替换编辑区", "用剪贴板中的新文本替换当前编辑内容", delegate
            {
                // Tag holds the text stored by SetMarkdownClipboardCandidate; passing true makes
                // the replacement count as an edit, so it is saved as a draft.
                SetMarkdownWorkspaceClipboard(Convert.ToString(markdownClipboardCandidate.Tag), true);
                ClearMarkdownClipboardCandidate();
            });
            use.Margin = new Thickness(0, 0, 6, 0);
            DockPanel.SetDock(use, Dock.Right);
            markdownClipboardCandidate.Children.Add(use);
            // The notice is added last, so with DockPanel's default last-child fill it takes the
            // space left of the two right-docked buttons.
            var notice = Text("剪贴板中有新的文本。", 12);
            notice.VerticalAlignment = VerticalAlignment.Center;
            markdownClipboardCandidate.Children.Add(notice);
            Grid.SetRow(markdownClipboardCandidate, 2);
            markdownWorkspace.Children.Add(markdownClipboardCandidate);

            markdownWorkspaceEditor = new TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, FontSize = 13, Padding = new Thickness(6), VerticalContentAlignment = VerticalAlignment.Top };
            markdownWorkspaceEditor.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            markdownWorkspaceEditor.TextChanged += delegate
            {
                // Text set by a programmatic load or a draft restore is not treated as a user
                // edit, so it neither marks the preview dirty nor schedules a save.
                if (markdownWorkspaceLoading || markdownDraftRestoring) return;
                markdownWorkspaceEditVersion++;
                markdownWorkspacePreviewDirty = true;
                // Marks the draft for the current source as dirty, creating an empty draft first
                // if that source has none yet.
                CurrentMarkdownWorkspaceDraft().Dirty = true;
                ScheduleMarkdownDraftSave();
                RefreshMarkdownWorkspaceState();
            };
            Grid.SetRow(markdownWorkspaceEditor, 3);
            markdownWorkspace.Children.Add(markdownWorkspaceEditor);
            markdownWorkspaceFeedback = Text("", 12);
            markdownWorkspaceFeedback.TextWrapping = TextWrapping.Wrap;
            markdownWorkspaceFeedback.Margin = new Thickness(0, 4, 0, 0);
            markdownWorkspaceFeedback.Visibility = Visibility.Collapsed;
            Grid.SetRow(markdownWorkspaceFeedback, 4);
            markdownWorkspace.Children.Add(markdownWorkspaceFeedback);
            // No column is set, so the workspace sits in column 0 next to the file area;
            // SetMarkdownWorkspaceVisible depends on this.
            MainPanel.Children.Add(markdownWorkspace);
        }

        private void ShowMarkdownWorkspace()
        {
            // Does nothing once the window is closed or closing; EnsureMarkdownWorkspace runs
            // before the active check so the grid exists even on a repeated call.
            if (closed || closingWindows) return;
            EnsureMarkdownWorkspace();
            if (markdownWorkspaceActive) return;
            StopAutoClose(true);
            if (LibraryOpen) HideOperationLibrary();
            // Parameters for a Markdown operation stay open because they apply inside the
            // workspace; parameters for any other operation are closed.
            if (ParametersOpen && !IsMarkdownOperation(activeOperation)) HideParameters();
            EndScanCorrection();
            CancelPreview();
            previewVersion++;
            markdownWorkspaceActive = true;
            markdownWorkspaceShowingPreview = false;
            SetMarkdownWorkspaceVisible(true);
            RefreshMarkdownWorkspaceSources();
            RenderOperations();
            RefreshEffectControls();
            RefreshMarkdownWorkspaceState();
            markdownWorkspaceEditor.Focus();
        }

        private void LeaveMarkdownWorkspace()
        {
            if (!markdownWorkspaceActive) return;
            // Markdown parameters belong to the workspace, so they close with it; parameters for
            // other operations stay open.
            if (ParametersOpen && IsMarkdownOperation(activeOperation)) HideParameters();
            // Saves the editor text into the current draft before hiding, so the text is still
            // there when the workspace is opened again.
            CaptureMarkdownWorkspaceDraft();
            CancelMarkdownWorkspacePreview();
            ClearMarkdownClipboardCandidate();
            markdownWorkspaceActive = false;
            markdownWorkspaceShowingPreview = false;
            SetMarkdownWorkspaceVisible(false);
            RenderOperations();
            ResetEffectPreview(false);
            RefreshMarkdownWorkspaceState();
            // Restarts the file preview that ShowMarkdownWorkspace cancelled.
            BeginPreview(1);
        }

        // 工作区与文件区共用主面板的第一列，二者只显示其一。
        private void SetMarkdownWorkspaceVisible(bool visible)
        {
            // Each column-0 child is shown only when "is the workspace" equals visible: true shows
            // the workspace and hides the file area, and false does the reverse.
            foreach (UIElement child in MainPanel.Children)
                if (Grid.GetColumn(child) == 0) child.Visibility = ReferenceEquals(child, markdownWorkspace) == visible ? Visibility.Visible : Visibility.Collapsed;
        }

        // 草稿按来源保存：空字符串为粘贴或输入的文本，其余为 Markdown 文件的完整路径。
        private static string ResolveMarkdownWorkspaceSource(string source)
        {
            // The empty key stays empty; a relative path is made absolute against the current
            // directory. The source must not be null.
            return source.Length == 0 ? "" : Path.GetFullPath(source);
        }

        private MarkdownWorkspaceDraft CurrentMarkdownWorkspaceDraft()
        {
            MarkdownWorkspaceDraft draft;
            // Never returns null: a source seen for the first time gets a new empty draft, which
            // is stored at once.
            if (!markdownWorkspaceDrafts.TryGetValue(markdownWorkspaceSourcePath, out draft))
                markdownWorkspaceDrafts[markdownWorkspaceSourcePath] = draft = new MarkdownWorkspaceDraft();
            return draft;
        }

        private void CaptureMarkdownWorkspaceDraft()
        {
            // Does nothing before the editor has been built.
            if (markdownWorkspaceEditor != null) CurrentMarkdownWorkspaceDraft().Text = markdownWorkspaceEditor.Text;
        }

        private void ApplyMarkdownWorkspaceDraft(MarkdownWorkspaceDraft draft)
        {
            EnsureMarkdownWorkspace();
            // The loading flag makes the TextChanged handler ignore this assignment; finally
            // clears the flag even if setting the text throws.
            markdownWorkspaceLoading = true;
            try { markdownWorkspaceEditor.Text = draft.Text; }
            finally { markdownWorkspaceLoading = false; }
            RefreshMarkdownWorkspaceState();
        }

        // 放弃内存中的全部草稿和编辑区内容；本机保存的编辑记录不变。
        private void PurgeMarkdownWorkspaceDraftsFromMemory()
        {
            markdownWorkspaceDrafts.Clear();
            markdownWorkspaceSourcePath = "";
            // After the clear, this creates a fresh empty draft under "" and applies it, so the
            // editor ends up empty and the source is the pasted text.
            ApplyMarkdownWorkspaceDraft(CurrentMarkdownWorkspaceDraft());
        }

        private bool IsEmptyMarkdownSource(string source)
        {
            MarkdownWorkspaceDraft draft;
            // A source with no draft, or a draft with only whitespace, counts as empty.
            return !markdownWorkspaceDrafts.TryGetValue(source, out draft) || string.IsNullOrWhiteSpace(draft.Text);
        }

        // 来源列表：粘贴或输入的文本，文件清单中的 Markdown 文件，以及当前来源（已不在清单时）。
        private void RefreshMarkdownWorkspaceSources()
        {
            if (markdownWorkspaceSource == null) return;
            // The pasted-text entry "" always comes first.
            var sources = new List<string> { "" };
            foreach (var file in session.Files)
                if (file.Kind == "markdown" && !sources.Contains(file.Path)) sources.Add(file.Path);
            // The current source is appended if the list lacks it, so a file that has left the
            // file list can still be selected; "" is always already present.
            if (!sources.Exists(path => string.Equals(path, markdownWorkspaceSourcePath, StringComparison.OrdinalIgnoreCase))) sources.Add(markdownWorkspaceSourcePath);
            // Items are rebuilt with markdownWorkspaceLoading set, so selection changes made
            // during the rebuild happen while the flag is true.
            markdownWorkspaceLoading = true;
            try
            {
                markdownWorkspaceSource.Items.Clear();
                foreach (var path in sources)
                {
                    // The pasted-text entry gets a fixed label and no tooltip; a file shows its
                    // name, with the full path as the tooltip.
                    var item = new ComboBoxItem { Tag = path, Content = path.Length == 0 ? "粘贴或输入的文本" : Path.GetFileName(path), ToolTip = path.Length == 0 ? null : path };
                    markdownWorkspaceSource.Items.Add(item);
                    if (string.Equals(path, markdownWorkspaceSourcePath, StringComparison.OrdinalIgnoreCase)) markdownWorkspaceSource.SelectedItem = item;
                }
            }
            finally { markdownWorkspaceLoading = false; }
        }

        private Dictionary<string, object> GetMarkdownWorkspaceArguments(string operation, Op spec)
        {
            // With no spec given, the built-in catalogue entry for the operation key is used; the
            // result is that operation's defaults.
            return GetOperationDefaults(spec ?? Find(operation));
        }

        private void SetMarkdownWorkspaceTarget(string operation)
        {
            markdownWorkspaceOperation = operation;
        }

        // 把编辑区当前文本写成本次处理的临时 Markdown 输入；结果默认保存在来源文件旁。
        private string MarkdownWorkspaceInput(bool requireText)
        {
            // Captures the editor first so the draft holds the latest text, not the text from the
            // last switch.
            CaptureMarkdownWorkspaceDraft();
            var draft = CurrentMarkdownWorkspaceDraft();
            var input = session.CreateMarkdownInput(draft.Text, draft.Title, draft.Resources, false, !requireText);
            // Records the source path as the input's origin; for pasted text this is "".
            session.SetMarkdownInputOrigin(input, markdownWorkspaceSourcePath);
            return input;
        }

        private void SetMarkdownWorkspaceFeedback(string message, bool error)
        {
            EnsureMarkdownWorkspace();
            // A null message becomes empty, and an empty message hides the feedback line.
            markdownWorkspaceFeedback.Text = message ?? "";
            // A resource reference is used, so the colour follows any later change to the Q.Error
            // or Q.Muted resources.
            markdownWorkspaceFeedback.SetResourceReference(TextBlock.ForegroundProperty, error ? "Q.Error" : "Q.Muted");
            markdownWorkspaceFeedback.Visibility = markdownWorkspaceFeedback.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ReportMarkdownDraftSaveError(Exception error)
        {
            // GetBaseException gives the innermost message. The text is kept even while the
            // workspace is hidden, but it is shown only when the workspace is active.
            markdownDraftStorageError = "Markdown 编辑记录未能保存，本次文本仍在编辑区：" + error.GetBaseException().Message;
            if (markdownWorkspaceActive) SetMarkdownWorkspaceFeedback(markdownDraftStorageError, true);
        }

        // 剪贴板文本成为“粘贴或输入的文本”；edited 为 true 时按一次编辑保存草稿。
        private void SetMarkdownWorkspaceClipboard(string text, bool edited)
        {
            // Captures the old source's text first, so a file draft keeps its edits when the
            // source switches to pasted text.
            CaptureMarkdownWorkspaceDraft();
            markdownWorkspaceLoadVersion++;
            markdownWorkspaceSourcePath = "";
            // A new draft replaces the "" entry outright, so any earlier title or resources on
            // that draft are dropped.
            var draft = new MarkdownWorkspaceDraft { Text = text ?? "" };
            markdownWorkspaceDrafts[""] = draft;
            ApplyMarkdownWorkspaceDraft(draft);
            RefreshMarkdownWorkspaceSources();
            SetMarkdownWorkspaceFeedback("", false);
            // When edited is false the text is only loaded: the preview is not marked dirty and no
            // save is scheduled.
            if (edited)
            {
                markdownWorkspaceEditVersion++;
                markdownWorkspacePreviewDirty = true;
                ScheduleMarkdownDraftSave();
            }
            ShowMarkdownWorkspaceEditor();
        }

        // 已有编辑内容时，剪贴板中的新文本只作为候选，由用户决定是否替换。
        private void SetMarkdownClipboardCandidate(string text)
        {
            EnsureMarkdownWorkspace();
            // The text waits in Tag until the replace button reads it or
            // ClearMarkdownClipboardCandidate discards it.
            markdownClipboardCandidate.Tag = text;
            markdownClipboardCandidate.Visibility = Visibility.Visible;
        }

        private void ClearMarkdownClipboardCandidate()
        {
            if (markdownClipboardCandidate == null) return;
            markdownClipboardCandidate.Tag = null;
            markdownClipboardCandidate.Visibility = Visibility.Collapsed;
        }

        // 开启自动读取时只刷新候选，不替换编辑区。
        private async Task RefreshMarkdownClipboardCandidateAsync()
        {
            // The version is captured before the await so a newer read, or a leave, can make this
            // result stale.
            int version = markdownClipboardVersion;
            string incoming = await ReadMarkdownClipboardAsync();
            // The result is dropped if the window closed, a newer clipboard action happened, the
            // workspace was left, or auto-read was switched off during the read.
            if (closed || version != markdownClipboardVersion || !markdownWorkspaceActive || !IsMarkdownClipboardAutoReadEnabled()) return;
            // Blank clipboard text, or text identical to the editor's, does not raise a candidate.
            if (!string.IsNullOrWhiteSpace(incoming) && !string.Equals(incoming, markdownWorkspaceEditor.Text, StringComparison.Ordinal)) SetMarkdownClipboardCandidate(incoming);
        }

        private void BeginInvoke(Func<Task> action)
        {
            // Queues the async delegate on the UI dispatcher; the task it returns is not observed
            // here.
            Dispatcher.BeginInvoke(action);
        }

        // 剪贴板在独立的 STA 线程读取，剪贴板被占用时界面不会等待。
        private static Task<string> ReadMarkdownClipboardAsync()
        {
            // The clipboard API needs an STA thread. Each call starts a new background thread, so
            // a stuck read does not keep the process alive. Exceptions reach the caller through
            // the task.
            var completion = new TaskCompletionSource<string>();
            var reader = new Thread(delegate()
            {
                try { completion.TrySetResult(Clipboard.ContainsText() ? Clipboard.GetText() : ""); }
                catch (Exception error) { completion.TrySetException(error); }
            });
            reader.SetApartmentState(ApartmentState.STA);
            reader.IsBackground = true;
            reader.Start();
            return completion.Task;
        }

        // 进入 Markdown 工作区（已恢复本机记录）：显示当前来源；编辑区为空时读取剪贴板。
        private async Task OpenMarkdownEntryAsync()
        {
            ShowMarkdownWorkspace();
            // The clipboard is read only when the current source loaded successfully and no
            // editable draft exists.
            if (!await LoadMarkdownWorkspaceSourceAsync(markdownWorkspaceSourcePath, false) || HasMarkdownEditableDraft()) return;
            await LoadMarkdownClipboardAfterEntryAsync(true);
        }

        private void OpenMarkdownWorkspaceParametersForOperation(Op op)
        {
            SetMarkdownWorkspaceTarget(op.Key);
            ShowParameters(op, null, true, false);
        }

        // 文件模式下未选中文件时，Markdown 功能打开工作区，在其中输入或粘贴文本。
        private bool TryOpenMarkdownWorkspaceOperation(Op op, bool options)
        {
            // Returns false when the operation is not Markdown, the feature is off or files are
            // selected, so the caller can continue with normal handling.
            if (!IsMarkdownOperation(op.Key) || !IsMarkdownFeatureEnabled() || SelectedInputFiles().Count > 0) return false;
            ShowMarkdownWorkspace();
            SetMarkdownWorkspaceTarget(op.Key);
            if (options) OpenMarkdownWorkspaceParametersForOperation(op);
            return true;
        }

        // 从精简面板展开到工作台后自动渲染一次；来源仍在读取时，读完再渲染。
        private void OnMarkdownExpandedToWorkbench()
        {
            if (markdownWorkspaceSourceReads > 0)
            {
                // Only sets the flag here, so the render waits until the source read finishes.
                markdownWorkspaceRenderAfterSourceLoad = true;
                return;
            }
            // Passes the three versions as they are at this moment; the call is not awaited.
            ShowMarkdownDeferredPreviewAsync(markdownWorkspaceExpansionVersion, markdownEntryVersion, markdownWorkspaceEditVersion);
        }

        private void CancelMarkdownWorkspacePreview()
        {
            // The version is bumped before cancelling, so a render that finishes later can tell
            // its result is stale.
            markdownWorkspacePreviewVersion++;
            if (markdownWorkspaceCancellation != null) markdownWorkspaceCancellation.Cancel();
            markdownWorkspaceCancellation = null;
            markdownWorkspaceRendering = false;
        }

        // “原件”：预览栏不再显示排版结果，回到左侧编辑区。
        private void ShowMarkdownWorkspaceEditor()
        {
            markdownWorkspaceShowingPreview = false;
            RefreshMarkdownSharedPreviewControls();
            if (markdownWorkspaceEditor != null) markdownWorkspaceEditor.Focus();
        }

        private void ApplyMarkdownWorkspacePreviewResult(QuickDocumentPreview preview)
        {
            // Only the image at index 0 of preview.ImagePath is loaded; a null prepared document
            // path is stored as "".
            markdownWorkspaceRenderedImage = LoadPageImage(preview.ImagePath, 0);
            markdownWorkspaceDocument = preview;
            previewDocumentPath = preview.PreparedDocumentPath ?? "";
            previewPage = preview.Unit;
            previewTotal = preview.Total;
            markdownWorkspaceShowingPreview = true;
            RefreshMarkdownSharedPreviewControls();
        }

        // 预览栏在工作区中显示排版结果：“原件”回到编辑区，“效果”按当前文本重新排版，翻页读取同一份排版。
        private void RefreshMarkdownSharedPreviewControls()
        {
            // Does nothing outside the workspace or before the preview column has been built.
            if (!markdownWorkspaceActive || previewImage == null) return;
            bool idle = !busy && startupReady && !markdownWorkspaceRendering;
            // The result is shown only when the preview flag is set and both the image and the
            // document exist.
            bool showing = markdownWorkspaceShowingPreview && markdownWorkspaceRenderedImage != null && markdownWorkspaceDocument != null;
            // The preview is current when no edit has happened since the render and it was made
            // from the same source, compared case-insensitively.
            bool current = !markdownWorkspacePreviewDirty && string.Equals(markdownWorkspaceRenderedSourceKey, markdownWorkspaceSourcePath, StringComparison.OrdinalIgnoreCase);
            effectOriginalButton.Visibility = effectResultButton.Visibility = Visibility.Visible;
            effectOriginalButton.IsEnabled = true;
            effectResultButton.IsEnabled = idle;
            // The two buttons swap styles, so whichever view is on screen, editor or result,
            // appears selected.
            effectOriginalButton.SetResourceReference(FrameworkElement.StyleProperty, showing ? "Q.ToolButton" : "Q.OperationSelected");
            effectResultButton.SetResourceReference(FrameworkElement.StyleProperty, showing ? "Q.OperationSelected" : "Q.ToolButton");
            if (parameterEffectButton != null)
            {
                parameterEffectButton.Visibility = ParametersOpen && IsMarkdownOperation(activeOperation) ? Visibility.Visible : Visibility.Collapsed;
                parameterEffectButton.IsEnabled = idle;
            }
            markdownFilePreviewStart.Visibility = usePreviewPage.Visibility = Visibility.Collapsed;
            previewTitle.Text = "Markdown 排版 · " + (showing ? markdownWorkspaceRenderedTitle : "编辑区文本");
            previewTitle.ToolTip = null;
            previewImage.Source = showing ? markdownWorkspaceRenderedImage : null;
            previewMessage.Text = markdownWorkspaceRendering ? "正在排版 Markdown 并生成预览…" : "点击“效果”按当前文本排版预览。";
            previewMessage.Visibility = showing && !markdownWorkspaceRendering ? Visibility.Collapsed : Visibility.Visible;
            // Blank when nothing is shown; otherwise it says whether the shown layout still
            // matches the text.
            effectState.Text = !showing ? "" : current ? "排版预览 · 尚未导出" : "文本已修改 · 点击“效果”更新";
            effectState.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
            previewPageBox.Text = showing ? previewPage.ToString() : "";
            previewPageLabel.Text = showing ? " / " + previewTotal + " " + markdownWorkspaceDocument.UnitLabel : " / —";
            // Paging is bounded by the rendered total: on page 1 of 3, previous is disabled and
            // next is enabled.
            previousPage.IsEnabled = showing && previewPage > 1;
            nextPage.IsEnabled = showing && previewPage < previewTotal;
            previewPageBox.IsEnabled = showing;
        }

        // 运行结束后在工作区提示结果；结果按钮在窗口底部。
        private void RefreshMarkdownWorkspaceResults()
        {
            if (!markdownWorkspaceActive || lastResult == null) return;
            bool failed = !string.IsNullOrWhiteSpace(lastResult.Error);
            // A non-blank error wins over cancellation; a whitespace-only error counts as success.
            SetMarkdownWorkspaceFeedback(failed ? lastResult.Error : lastResult.Cancelled ? "已取消。" : "已完成，可在窗口底部打开或定位结果。", failed);
        }

        private void RefreshMarkdownWorkspaceState()
        {
            // The caption toggle is refreshed even before the workspace exists, which is why this
            // runs ahead of the null check.
            RefreshMarkdownModeToggleButton();
            if (markdownWorkspace == null) return;
            markdownWorkspaceTools.IsEnabled = !busy && startupReady;
            markdownWorkspaceSource.IsEnabled = !busy;
            // The editor becomes read-only while busy, so its text cannot change during a run.
            markdownWorkspaceEditor.IsReadOnly = busy;
            if (!markdownWorkspaceActive) return;
            RefreshMarkdownSharedPreviewControls();
            UpdateSubmitState();
        }

        // 标题栏的 Markdown 入口：进入或返回文件模式；功能关闭时隐藏。
        private void RefreshMarkdownModeToggleButton()
        {
            if (workbenchCaptionTools == null) return;
            // The toggle is created once and inserted first among the caption tools.
            if (markdownModeToggle == null)
            {
                markdownModeToggle = ToolButton("", "", ToggleMarkdownWorkspace);
                markdownModeToggle.Content = QuickWindowVisuals.Icon("text", 17);
                workbenchCaptionTools.Children.Insert(0, markdownModeToggle);
            }
            markdownModeToggle.Visibility = IsMarkdownFeatureEnabled() ? Visibility.Visible : Visibility.Collapsed;
            markdownModeToggle.IsEnabled = !busy;
            markdownModeToggle.ToolTip = markdownWorkspaceActive ? "返回文件模式（Esc）；编辑内容保留" : "Markdown 工作区：输入或粘贴文本，排版为 PDF 或图片";
            markdownModeToggle.SetResourceReference(FrameworkElement.StyleProperty, markdownWorkspaceActive ? "Q.OperationSelected" : "Q.ToolButton");
        }
    }
}
