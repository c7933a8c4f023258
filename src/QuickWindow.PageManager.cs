using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfWorkbench {
// 页面管理窗口：文档列表、缩略图画布、工具栏与收藏，以及它们共用的草稿状态。
public sealed partial class QuickWindow {

// 页面管理中的一份 PDF：草稿、滚动位置，以及读取草稿时记录的来源长度和修改时间。
internal sealed class PageDocument {
    internal string Path, Password;
    internal QuickPageDraft Draft;
    internal double Scroll;
    internal long SourceLength;
    internal DateTime SourceWriteUtc;
    /// <summary>
    /// HasSourceStamp stays false until a stamp is recorded; until then PageSourceMatches returns
    /// false.
    /// </summary>
    internal bool HasSourceStamp, SourceChanged;
}

// 从页面管理打开的功能只处理打开时选中的这些页面。
internal sealed class PageFavoriteScope {
    internal Op Operation;
    internal PageDocument Document;
    internal QuickPageDraft Draft;
    /// <summary>
    /// A list built when the function is opened, so later selection changes or document switches do
    /// not alter what is processed.
    /// </summary>
    internal List<QuickPageRef> Pages;
}

/// <summary>
/// ShowManagedPaperMenu also offers each preset with an "L" suffix for landscape.
/// </summary>
private static readonly string[] ManagedPaperPresets = { "A4", "A3", "A5", "LETTER", "LEGAL" };

private readonly List<PageDocument> pageDocuments = new List<PageDocument>();
private readonly Dictionary<string, PageDocument> pageSnapshotSources = new Dictionary<string, PageDocument>(StringComparer.OrdinalIgnoreCase);
private readonly Dictionary<string, BitmapSource> pageThumbnails = new Dictionary<string, BitmapSource>();
private readonly Queue<string> pageThumbnailOrder = new Queue<string>();
private readonly HashSet<string> pageThumbnailErrors = new HashSet<string>();
/// <summary>
/// Both dictionaries are keyed by page Id and hold only cards near the viewport.
/// </summary>
private readonly Dictionary<string, Border> visiblePageCards = new Dictionary<string, Border>();
private readonly Dictionary<string, Grid> visiblePageImages = new Dictionary<string, Grid>();
private readonly List<Button> pageEditingButtons = new List<Button>();
/// <summary>
/// Replaced by each copy rather than appended to.
/// </summary>
private List<QuickPageRef> pageClipboard = new List<QuickPageRef>();
private PageDocument pageDocument;
private QuickPageDraft pageRenderedDraft;
private QuickPageLayout pageLayout;
private double pagePaperScale;
private bool pageExportBusy, pageFinalSave, pageManagerDisposing, pageDragging, pageThumbnailWorking;
private string pageDragId, pageDeferredClick;
private Point pageDragPoint;
private int pageDropIndex, pageReadVersion;
private DispatcherTimer pageDragTimer, pageThumbnailTimer;
private CancellationTokenSource pageReadCancellation, pagePreviewCancellation, pageThumbnailCancellation;

private Window pageManagerWindow, pagePreviewWindow;
private FrameworkElement pageActions;
private Button pageUndo, pageRedo, pageSelectAll, pagePaste, pageExtract, pageSave, pageOverwrite, pageCancel;
private ComboBox pagePastePosition;
private ListBox pageDocumentList;
private ScrollViewer pageScroll;
private Canvas pageCanvas;
private Border pageDropLine;
private TextBlock pageHeading, pageSelectionLabel, pageStatus;
private WrapPanel pageResults, pageFavorites;

// 行：标题、工具栏、收藏、文档列表与页面画布、状态与结果。
private void CreatePageManager() {
    // Cleared so PageFeedback and the Closing handler act normally for the new window.
    pageManagerDisposing = false;
    // Any earlier drop line belonged to a previous canvas.
    pageDropLine = null;
    pageManagerWindow = NewDialog("页面管理", 1080, 720, "pageManager");
    pageManagerWindow.KeyDown += PageManagerKeyDown;
    pageManagerWindow.Activated += (sender, args) => RefreshManagedFavorites(true);
    // 关闭按钮只隐藏窗口，草稿保留到主窗口关闭。
    pageManagerWindow.Closing += (sender, args) => {
        if (!pageManagerDisposing && !closingWindows) {
            args.Cancel = true;
            HidePageManager();
        }
    };
    var root = new Grid { Margin = new Thickness(12) };
    foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto }) {
        root.RowDefinitions.Add(new RowDefinition { Height = height });
    }
    root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
    root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    pageManagerWindow.Content = root;

    var header = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
    pageHeading = Text("页面管理", 15, true);
    pageHeading.TextTrimming = TextTrimming.CharacterEllipsis;
    pageSelectionLabel = Text("", 12);
    Muted(pageSelectionLabel);
    pageSelectionLabel.TextWrapping = TextWrapping.Wrap;
    header.Children.Add(pageHeading);
    header.Children.Add(pageSelectionLabel);
    Place(root, header, 0, 0, 2);

    var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
    pageCancel = SmallButton("取消", "停止本次页面处理；已经生成的文件保留", () => {
        // Only requests cancellation; the state refresh then disables the button through the
        // IsCancellationRequested check.
        if (operationCancellation != null) operationCancellation.Cancel();
        UpdatePageManagerState();
    });
    pageCancel.Visibility = Visibility.Collapsed;
    DockPanel.SetDock(pageCancel, Dock.Right);
    toolbar.Children.Add(pageCancel);
    var actions = new WrapPanel();
    pageActions = actions;
    toolbar.Children.Add(actions);
    Place(root, toolbar, 1, 0, 2);
    pageUndo = PageTool(actions, "撤销", "撤销上一步页面修改（Ctrl+Z）", () => ChangePageDraft(draft => draft.Undo()));
    pageRedo = PageTool(actions, "重做", "重做撤销的修改（Ctrl+Y）", () => ChangePageDraft(draft => draft.Redo()));
    pageSelectAll = PageTool(actions, "全选", "选中当前文档的全部页面（Ctrl+A）", () => ChangePageSelection(draft => draft.SelectAll()));
    pageEditingButtons.Add(PageTool(actions, "复制", "复制选中页，可粘贴到任一文档（Ctrl+C）", CopyPageSelection));
    pagePaste = PageTool(actions, "粘贴", "把复制的页面粘贴到焦点页旁（Ctrl+V）", PastePageSelection);
    pagePastePosition = new ComboBox { Margin = new Thickness(0, 0, 6, 4), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    pagePastePosition.Items.Add(new ComboBoxItem { Content = "粘贴到焦点页之后" });
    pagePastePosition.Items.Add(new ComboBoxItem { Content = "粘贴到焦点页之前" });
    pagePastePosition.SelectedIndex = RememberedPasteBefore ? 1 : 0;
    pagePastePosition.SelectionChanged += (sender, args) => SavePagePasteBefore(pagePastePosition.SelectedIndex == 1);
    actions.Children.Add(pagePastePosition);
    pageEditingButtons.Add(PageTool(actions, "删除", "删除选中页（Delete）；至少保留一页", () => ChangePageDraft(draft => draft.DeleteSelected())));
    pageEditingButtons.Add(PageTool(actions, "左转", "选中页逆时针旋转 90 度", () => ChangePageDraft(draft => draft.RotateSelected(-90))));
    pageEditingButtons.Add(PageTool(actions, "右转", "选中页顺时针旋转 90 度", () => ChangePageDraft(draft => draft.RotateSelected(90))));
    pageEditingButtons.Add(PageTool(actions, "插入空白页", "在每个选中页之后插入一张同尺寸空白页", InsertBlankPages));
    pageEditingButtons.Add(PageTool(actions, "纸张", "把选中页放到指定纸张上", ShowManagedPaperMenu));
    pageExtract = PageTool(actions, "提取选中页", "把选中页按当前顺序另存为新 PDF", ExportPageDocument);
    pageSave = PageTool(actions, "另存", "把当前文档的全部页面另存为新 PDF；原文件不变", ExportPageDocumentCopy);
    pageOverwrite = PageTool(actions, "覆盖原文件", "用当前页面草稿替换原 PDF", OverwritePageDocument);
    PageTool(actions, "重新加载", "放弃页面草稿，重新读取来源 PDF", ReloadPageWorkspace);
    PageTool(actions, "重试预览", "重新载入未显示的页面预览", () => {
        pageThumbnailErrors.Clear();
        RenderManagedPages(true);
    });

    pageFavorites = new WrapPanel { Margin = new Thickness(0, 0, 0, 6), Visibility = Visibility.Collapsed };
    Place(root, pageFavorites, 2, 0, 2);

    var documents = new DockPanel { Margin = new Thickness(0, 0, 10, 0) };
    var add = SmallButton("添加 PDF", "加入更多 PDF，可在文档之间复制页面", AddPageDocumentsFromDialog);
    add.Margin = new Thickness(0, 6, 0, 0);
    DockPanel.SetDock(add, Dock.Bottom);
    documents.Children.Add(add);
    pageDocumentList = new ListBox();
    ScrollViewer.SetHorizontalScrollBarVisibility(pageDocumentList, ScrollBarVisibility.Disabled);
    // Clearing the items raises this with no selected item, and re-selecting the current document
    // raises it again. Both cases are ignored.
    pageDocumentList.SelectionChanged += (sender, args) => {
        var item = pageDocumentList.SelectedItem as ListBoxItem;
        if (item != null && !ReferenceEquals(item.Tag, pageDocument)) SelectPageDocument((PageDocument)item.Tag);
    };
    documents.Children.Add(pageDocumentList);
    Place(root, documents, 3, 0, 1);

    // The transparent background makes empty canvas areas hit-testable for presses and moves.
    // Focusable lets the canvas take keyboard focus.
    pageCanvas = new Canvas { Background = System.Windows.Media.Brushes.Transparent, Focusable = true, FocusVisualStyle = null };
    pageCanvas.MouseMove += PageMouseMove;
    pageCanvas.MouseLeftButtonUp += PageMouseUp;
    pageScroll = new ScrollViewer {
        Content = pageCanvas,
        VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    // 画布只放视口附近的页面；宽度变化重新排版，滚动时补齐新露出的页面。
    pageScroll.ScrollChanged += (sender, args) => {
        // Rows depend on the viewport width, so a width change rebuilds. Vertical changes only
        // fill in and recycle cards.
        if (args.ViewportWidthChange != 0) RenderManagedPages(true);
        else if (args.VerticalChange != 0 || args.ViewportHeightChange != 0) RenderManagedPages(false);
    };
    var canvasBorder = new Border { Child = pageScroll, BorderThickness = new Thickness(1) };
    canvasBorder.SetResourceReference(Border.BorderBrushProperty, "Q.Line");
    Place(root, canvasBorder, 3, 1, 1);

    var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
    pageStatus = Text("", 12);
    pageStatus.TextWrapping = TextWrapping.Wrap;
    pageStatus.Visibility = Visibility.Collapsed;
    pageResults = new WrapPanel { Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
    footer.Children.Add(pageStatus);
    footer.Children.Add(pageResults);
    Place(root, footer, 4, 0, 2);

    pageThumbnailTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
    pageThumbnailTimer.Tick += PageThumbnailTick;
    pageDragTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
    pageDragTimer.Tick += PageDragTick;
    RefreshManagedFavorites(true);
    UpdatePageManagerState();
}

private static void Place(Grid grid, UIElement element, int row, int column, int span) {
    Grid.SetRow(element, row);
    Grid.SetColumn(element, column);
    Grid.SetColumnSpan(element, span);
    grid.Children.Add(element);
}

private static Button PageTool(Panel parent, string label, string tip, Action click) {
    Button button = SmallButton(label, tip, click);
    button.Margin = new Thickness(0, 0, 6, 4);
    parent.Children.Add(button);
    return button;
}

private void AddPageDocumentsFromDialog() {
    var dialog = new OpenFileDialog { Multiselect = true, CheckFileExists = true, Filter = "PDF 文件|*.pdf" };
    // The busy check short-circuits, so the dialog is not shown at all while busy.
    if (busy || pageExportBusy || dialog.ShowDialog(pageManagerWindow) != true) return;
    PageDocument added = null;
    // A path that is already listed maps to the existing entry. The last file picked becomes the
    // selected document.
    foreach (string path in dialog.FileNames) added = AddPageDocument(path);
    RefreshPageDocuments();
    if (added != null) SelectPageDocument(added);
}

// 同一路径只加入一次；返回列表中的那一份。
private PageDocument AddPageDocument(string path) {
    // Full paths make relative and absolute forms of the same file compare equal.
    string full = Path.GetFullPath(path);
    PageDocument document = pageDocuments.FirstOrDefault(item => string.Equals(item.Path, full, StringComparison.OrdinalIgnoreCase));
    if (document == null) {
        document = new PageDocument { Path = full, Password = "" };
        pageDocuments.Add(document);
    }
    return document;
}

private void RefreshPageDocuments() {
    if (pageDocumentList == null) return;
    pageDocumentList.Items.Clear();
    foreach (PageDocument document in pageDocuments) {
        bool changed = document.HasSourceStamp && !PageSourceMatches(document);
        var item = new ListBoxItem {
            Content = Path.GetFileName(document.Path) + (document.Draft != null && document.Draft.Dirty ? " · 未另存" : "") + (changed ? " · 来源已变化" : ""),
            ToolTip = document.Path,
            Tag = document
        };
        pageDocumentList.Items.Add(item);
        // This assignment raises SelectionChanged, which is ignored because it names the current
        // document.
        if (ReferenceEquals(document, pageDocument)) pageDocumentList.SelectedItem = item;
    }
}

// rebuild 为 true 时按当前草稿和视口宽度重新排版；否则只补齐和回收视口附近的页面卡片。
private void RenderManagedPages(bool rebuild) {
    if (pageManagerWindow == null || pageCanvas == null) return;
    QuickPageDraft draft = pageDocument == null ? null : pageDocument.Draft;
    // A different draft object also forces a rebuild, even when rebuild is false.
    if (rebuild || pageLayout == null || !ReferenceEquals(draft, pageRenderedDraft)) {
        visiblePageCards.Clear();
        visiblePageImages.Clear();
        pageCanvas.Children.Clear();
        // Clearing the canvas removed the drop line too.
        pageDropLine = null;
        pageRenderedDraft = draft;
        pageLayout = null;
        if (draft != null) {
            UpdateManagedPaperScale(draft);
            // Lays out for at least 240 units, even before the viewport has a width.
            pageLayout = QuickPageLayout.Build(draft.Pages, Math.Max(240, pageScroll.ViewportWidth), pagePaperScale);
        }
        pageCanvas.Width = pageLayout == null ? 0 : pageLayout.Width;
        pageCanvas.Height = pageLayout == null ? 1 : pageLayout.Height;
    }
    if (pageLayout == null || pageLayout.Rows.Count == 0) return;
    // Keeps 240 units of margin on each side of the viewport. At offset 1000 with a viewport
    // height of 600, rows with tops up to 1840 are built, starting from the row found at 760.
    double top = pageScroll.VerticalOffset - 240, bottom = pageScroll.VerticalOffset + pageScroll.ViewportHeight + 240;
    var shown = new HashSet<string>();
    for (int row = pageLayout.FindRow(Math.Max(0, top)); row < pageLayout.Rows.Count && pageLayout.Rows[row].Top <= bottom; row++) {
        QuickPageLayout.Row line = pageLayout.Rows[row];
        for (int index = line.First; index < line.First + line.Count; index++) {
            QuickPageRef reference = draft.Pages[index];
            shown.Add(reference.Id);
            // Existing cards are kept as they are; only new ones are built.
            if (visiblePageCards.ContainsKey(reference.Id)) continue;
            Border card = BuildManagedPageCard(reference, index);
            Canvas.SetLeft(card, pageLayout.Bounds[index].Left);
            Canvas.SetTop(card, pageLayout.Bounds[index].Top);
            visiblePageCards[reference.Id] = card;
            pageCanvas.Children.Add(card);
        }
    }
    // ToList snapshots the keys because the dictionary is changed inside the loop.
    foreach (string id in visiblePageCards.Keys.Where(id => !shown.Contains(id)).ToList()) {
        pageCanvas.Children.Remove(visiblePageCards[id]);
        visiblePageCards.Remove(id);
        visiblePageImages.Remove(id);
    }
    // Thumbnail loading resumes after each render, except during an export.
    if (pageThumbnailTimer != null && !pageExportBusy) pageThumbnailTimer.Start();
}

// 拖动到视口上下边缘时自动滚动，并跟随指针更新插入位置。
private void PageDragTick(object sender, EventArgs args) {
    if (!pageDragging || pageScroll == null) {
        pageDragTimer.Stop();
        return;
    }
    double y = Mouse.GetPosition(pageScroll).Y;
    // Within 36 units of the top or bottom edge, each 40 ms tick scrolls 24 units, about 600 per
    // second.
    double step = y < 36 ? -24 : y > pageScroll.ViewportHeight - 36 ? 24 : 0;
    if (step == 0) return;
    pageScroll.ScrollToVerticalOffset(pageScroll.VerticalOffset + step);
    // Cards are filled in first, then the drop point is recomputed because the content moved under
    // the pointer.
    RenderManagedPages(false);
    UpdatePageDrop(Mouse.GetPosition(pageCanvas));
}

private void ShowManagedPaperMenu() {
    var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
    var original = new MenuItem { Header = "沿用原页尺寸" };
    // An empty paper value means the original page size, as ManagedPaperDescription shows.
    original.Click += (sender, args) => ChangePageDraft(draft => draft.SetSelectedPaper(""));
    menu.Items.Add(original);
    foreach (string preset in ManagedPaperPresets) {
        foreach (string paper in new[] { preset, preset + "L" }) {
            var item = new MenuItem { Header = ManagedPaperLabel(new QuickPageRef { Paper = paper }) + (paper == preset ? " 纵向" : " 横向") };
            item.Click += (sender, args) => ChangePageDraft(draft => draft.SetSelectedPaper(paper));
            menu.Items.Add(item);
        }
    }
    menu.IsOpen = true;
}

private static string ManagedPaperDescription(QuickPageRef reference) {
    return "纸张：" + ManagedPaperLabel(reference) + (string.IsNullOrEmpty(reference.Paper) ? "（沿用原页尺寸）" : "（已改纸张）");
}

// 收藏中适用于 PDF 的功能显示在页面管理里，只处理点击时选中的页面。
private void RefreshManagedFavorites(bool rebuild) {
    if (pageFavorites == null) return;
    if (rebuild) {
        pageFavorites.Children.Clear();
        List<Op> operations = VisibleOperations();
        foreach (string key in FavoriteKeys(workbenchPreferences, "global")) {
            Op op = operations.FirstOrDefault(item => OperationIdentity(item) == key);
            // Only favourites of kind "pdf" are listed, and the page manager itself is excluded.
            if (op != null && op.Kind == "pdf" && op.Key != "pageManager") {
                PageTool(pageFavorites, op.Label, "对选中页执行“" + op.Label + "”；页面草稿保留", () => OpenManagedFavorite(op));
            }
        }
        pageFavorites.Visibility = pageFavorites.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    bool selected = pageDocument != null && pageDocument.Draft != null && pageDocument.Draft.Selected.Count > 0 && !busy && !pageExportBusy;
    // The enabled state is recomputed on every call, even without a rebuild.
    foreach (UIElement item in pageFavorites.Children) item.IsEnabled = selected;
}

// 插入空白页直接作用于草稿；有参数的功能先打开参数窗，执行时由 ExecuteManagedFavorite 处理选中页。
private async void OpenManagedFavorite(Op op) {
    if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null || pageDocument.Draft.Selected.Count == 0) return;
    StopAutoClose(true);
    if (op.Key == "insertBlank" && !IsPresetFunction(op)) {
        await InsertManagedBlankPagesAsync(op);
        return;
    }
    // The scope holds the document, the draft and the ordered selection as they are now.
    var scope = new PageFavoriteScope { Operation = op, Document = pageDocument, Draft = pageDocument.Draft, Pages = pageDocument.Draft.SelectedInOrder() };
    if (!op.Parameters) {
        try { await ExecuteManagedFavorite(scope, new Dictionary<string, object>()); } catch (Exception error) { PageFeedback(error.GetBaseException().Message, true); }
        return;
    }
    CaptureDraft();
    parameterFileOverride = null;
    parameterPageScope = scope;
    ParameterDraft draft;
    drafts.TryGetValue(DraftKey(op), out draft);
    try {
        ShowParameters(op, IsPresetFunction(op) ? RebasePresetFunctionDraft(op, draft == null ? null : draft.Values) : null, true, IsPresetFunction(op));
    } catch (Exception error) {
        // The scope is cleared when the parameter window fails to open, so it does not remain set.
        parameterPageScope = null;
        PageFeedback(error.GetBaseException().Message, true);
    }
}

// 只有 InvokeOperation 的 "pageManager:<文件>:…:…" 键会走到这里；在页面管理中打开该文件。
private Task ExecutePageManagerQuickKey(QuickFile source, string first, string second) {
    OpenPageManager(source.Path);
    return Task.CompletedTask;
}

// 导出与覆盖时，校验用的是载入草稿时记录的来源长度和修改时间，而不是此刻磁盘上的值。
private QuickPageSourceStamp ReadPageSourceStamp(string path) {
    // The stamp comes from the values recorded at load, not from the current file.
    PageDocument document = FindPageSource(path);
    return new QuickPageSourceStamp { Path = document.Path, Length = document.SourceLength, WriteUtc = document.SourceWriteUtc };
}

private void ReportPageExportProgress(QuickProgress progress) {
    // Progress that arrives after the export has finished is dropped.
    if (pageExportBusy) PageFeedback(ManagedProgressText(progress), false);
}

private void ReportPageOverwriteProgress(QuickProgress progress) {
    if (pageExportBusy) PageFeedback("正在覆盖 · " + ManagedProgressText(progress), false);
}

private static string ManagedProgressText(QuickProgress progress) {
    // A negative Percent omits the prefix; 40 gives "40% · " followed by the message.
    return (progress.Percent >= 0 ? progress.Percent + "% · " : "") + progress.Message;
}

}
}
