/*
 * Lays out and drives the page-manager grid: each visible page becomes a card whose clipped paper
 * area shows a cached thumbnail and a border that reflects selection, hover and keyboard focus.
 * Mouse handlers turn a press either into an immediate selection change or into a drag that moves
 * the selected pages to an insertion index computed by the layout, and keyboard shortcuts map onto
 * the same draft operations. Structural edits go through ChangePageDraft, which refreshes and
 * re-renders, while pure selection changes go through ChangePageSelection, which only restyles
 * visible cards. The visiblePageCards and visiblePageImages maps keyed by page id, the thumbnail
 * cache keyed by path, page and password, and the drag fields cleared by EndPageDrag are shared by
 * these methods. A page sequence can be checked against each source file's recorded length and
 * write time, throwing when any source no longer matches.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench {
// ============================================================
// 快捷操作窗口
// ============================================================
public sealed partial class QuickWindow : Window {

// 页面项使用自定义纸张容器，避免 WPF ListBox 再绘制第二个选中底色。
private Border BuildManagedPageCard(QuickPageRef reference, int index) {
    // The handlers below use this captured draft, not whatever pageDocument.Draft is at click
    // time.
    QuickPageDraft draft = pageDocument.Draft;
    // The card takes its size from the layout cell, so index must be inside pageLayout.Bounds.
    Rect cell = pageLayout.Bounds[index];
    var card = new Border {
        Width = cell.Width,
        Height = cell.Height,
        Background = Brushes.Transparent,
        Padding = new Thickness(3),
        Tag = reference,
        ToolTip = "当前第 " + (index + 1) + " 页\n" + (reference.IsBlank ? "空白页" : "来源：" + Path.GetFileName(reference.Path) + " · 第 " + reference.Page + " 页") + "\n" + ManagedPaperDescription(reference)
    };
    // The paper row takes all the height the fixed 19-pixel footer row leaves.
    var cardGrid = new Grid();
    cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
    card.Child = cardGrid;

    // 纸张区域独立持有裁切，选中画笔即使渲染较慢也不会扩大到邻近页面。
    var imageArea = new Grid { ClipToBounds = true };
    // Registering by page id lets thumbnail and selection refreshes find this paper area later; a
    // rebuilt card replaces the earlier entry for the same id.
    visiblePageImages[reference.Id] = imageArea;
    PopulateManagedPageImage(imageArea, reference);
    cardGrid.Children.Add(imageArea);

    // The footer is not hit-testable, so presses on the text reach the card's own mouse handler.
    var footer = new DockPanel {
        Margin = new Thickness(2, 2, 2, 0),
        LastChildFill = true,
        IsHitTestVisible = false
    };
    Grid.SetRow(footer, 1);
    cardGrid.Children.Add(footer);
    var paperText = Text(ManagedPaperLabel(reference), 10, false);
    Muted(paperText);
    paperText.VerticalAlignment = VerticalAlignment.Center;
    paperText.Margin = new Thickness(3, 0, 0, 0);
    // Docking order matters with LastChildFill: the paper label sits right, the number left, and
    // the source text added last fills the remaining width and trims with an ellipsis.
    DockPanel.SetDock(paperText, Dock.Right);
    footer.Children.Add(paperText);
    var number = Text((index + 1).ToString(CultureInfo.InvariantCulture), 12, true);
    number.Margin = new Thickness(0, 0, 5, 0);
    DockPanel.SetDock(number, Dock.Left);
    footer.Children.Add(number);
    var source = Text(reference.IsBlank ? "· 空白" : "· 原 " + reference.Page, 11, false);
    Muted(source);
    source.TextTrimming = TextTrimming.CharacterEllipsis;
    source.VerticalAlignment = VerticalAlignment.Center;
    footer.Children.Add(source);

    // Hover only changes the border colour; the selection itself is untouched.
    card.MouseEnter += (sender, args) => UpdateManagedSheetSelection(imageArea, reference, true);
    card.MouseLeave += (sender, args) => UpdateManagedSheetSelection(imageArea, reference, false);
    card.PreviewMouseLeftButtonDown += (sender, args) => {
        if (busy || pageExportBusy) {
            return;
        }
        StopAutoClose(true);
        // A double-click narrows the selection to this page and opens the preview without awaiting
        // it; the returned task is discarded.
        if (args.ClickCount == 2) {
            args.Handled = true;
            ChangePageSelection(item => item.Select(reference.Id, false, false));
            _ = ShowManagedPagePreview();
            return;
        }
        bool toggle = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        bool range = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        // Pressing an already-selected page with no modifier defers narrowing the selection until
        // mouse-up, so the whole selection can still be dragged; PageMouseUp selects only this
        // page if no drag happened.
        pageDeferredClick = draft.Selected.Contains(reference.Id) && !toggle && !range ? reference.Id : null;
        if (pageDeferredClick == null) {
            // Otherwise the selection changes at once, with Ctrl toggling and Shift extending a
            // range.
            draft.Select(reference.Id, toggle, range);
            RefreshPageSelection();
        } else {
            // In the deferred case only the focus moves, so the selected set stays intact for a
            // drag.
            draft.FocusId = reference.Id;
            RefreshPageSelection();
        }
        // The press point is recorded so PageMouseMove can measure the drag distance; capturing
        // the mouse on the canvas keeps later move and up events coming after the pointer leaves
        // this card.
        pageDragId = reference.Id;
        pageDragPoint = args.GetPosition(pageCanvas);
        pageDragging = false;
        Keyboard.Focus(pageCanvas);
        Mouse.Capture(pageCanvas);
        args.Handled = true;
    };
    return card;
}

private static string PageThumbnailKey(QuickPageRef reference) {
    // Path, page number and password are joined with NUL separators; rotation is not part of the
    // key, so rotated references share one thumbnail and rotation is applied when it is shown.
    return reference.Path + "\0" + reference.Page.ToString(CultureInfo.InvariantCulture) + "\0" + (reference.Password ?? "");
}

// 选中提示绘制在纸张外框内，不遮挡页码。
private void PopulateManagedPageImage(Grid target, QuickPageRef reference) {
    target.Children.Clear();
    double pageWidth, pageHeight;
    reference.DisplaySize(out pageWidth, out pageHeight);
    // The sheet is the page's display size times pagePaperScale, at least 1, plus 8 for the
    // 2-pixel border and 2-pixel padding on both sides; for example 595 by 842 at scale 0.2 gives
    // 127 by 176.4.
    var sheet = new Border {
        Width = Math.Max(1, pageWidth * pagePaperScale) + 8,
        Height = Math.Max(1, pageHeight * pagePaperScale) + 8,
        BorderThickness = new Thickness(2),
        Padding = new Thickness(2),
        Background = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Bottom
    };
    var surface = new Border {
        Background = Brushes.White,
        BorderThickness = new Thickness(0.5)
    };
    // paper 本身为白色，选中元素可见性必须单独来自主题资源。
    surface.SetResourceReference(Border.BorderBrushProperty, "Q.Line");
    var paper = new Grid { ClipToBounds = true };
    surface.Child = paper;
    sheet.Child = surface;
    target.Children.Add(sheet);
    // Blank pages keep an empty white paper; a cached thumbnail is shown uniformly scaled, and the
    // LayoutTransform rotation makes layout use the rotated bounds.
    if (!reference.IsBlank && pageThumbnails.TryGetValue(PageThumbnailKey(reference), out BitmapSource source)) {
        // 缩略图按完整页面比例解码；填满纸面会裁掉四边。
        paper.Children.Add(new Image {
            Source = source,
            Stretch = Stretch.Uniform,
            LayoutTransform = new RotateTransform(reference.Rotation)
        });
    } else if (!reference.IsBlank) {
        // Without a cached image the text tells a key that earlier failed to decode apart from one
        // not yet loaded.
        var missing = Text(pageThumbnailErrors.Contains(PageThumbnailKey(reference)) ? "预览未就绪" : "按需载入", 12, false);
        missing.Foreground = Brushes.DimGray;
        missing.TextTrimming = TextTrimming.CharacterEllipsis;
        missing.HorizontalAlignment = HorizontalAlignment.Stretch;
        missing.TextAlignment = TextAlignment.Center;
        missing.VerticalAlignment = VerticalAlignment.Center;
        paper.Children.Add(missing);
    }
    // 重建层级时立即套用选中边框，避免滚动回收后的页面先闪回未选中状态。
    Border sheetCard;
    // Hover is read from the card registered for this id; with no registered card the page is
    // treated as not hovered.
    UpdateManagedSheetSelection(target, reference, visiblePageCards.TryGetValue(reference.Id, out sheetCard) && sheetCard.IsMouseOver);
}

/// <summary>
/// Children[0] is the outer sheet built by PopulateManagedPageImage, so the brush lands on its
/// 2-pixel border; selected pages get the accent, hovered or focused ones the line colour, the rest
/// a transparent border.
/// </summary>
private void UpdateManagedSheetSelection(Grid target, QuickPageRef reference, bool hovered) {
    QuickPageDraft activeDraft = pageDocument == null ? null : pageDocument.Draft;
    Border surface = target.Children.Count == 0 ? null : target.Children[0] as Border;
    if (activeDraft == null || surface == null) {
        return;
    }
    if (activeDraft.Selected.Contains(reference.Id)) {
        surface.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
    } else if (hovered || activeDraft.FocusId == reference.Id) {
        surface.SetResourceReference(Border.BorderBrushProperty, "Q.Line");
    } else {
        surface.BorderBrush = Brushes.Transparent;
    }
}

// 缩略图在后台完成，只刷新 Image 源；页面顺序和选择状态不会因异步加载变化。
private void RefreshManagedThumbnail(string key) {
    // Every visible card whose reference maps to the key is rebuilt, so pasted copies of the same
    // source page all update; cards not currently visible pick the thumbnail up when they are
    // built.
    foreach (Border card in visiblePageCards.Values) {
        var reference = card.Tag as QuickPageRef;
        Grid target;
        if (reference != null && PageThumbnailKey(reference) == key && visiblePageImages.TryGetValue(reference.Id, out target)) {
            PopulateManagedPageImage(target, reference);
        }
    }
}

/// <summary>
/// OnLoad decodes the whole stream during EndInit, so the stream can be closed afterwards, and
/// Freeze makes the image usable from other threads; only the width is fixed, so height keeps the
/// aspect ratio. File and decode errors propagate to the caller.
/// </summary>
private static BitmapSource LoadPageImage(string path, int decodeWidth) {
    var image = new BitmapImage();
    using (FileStream stream = File.OpenRead(path)) {
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = decodeWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
    }
    return image;
}

/// <summary>
/// The token source is cancelled, disposed and cleared, so a second call does nothing beyond
/// stopping the timer again.
/// </summary>
private void CancelPageThumbnails() {
    if (pageThumbnailTimer != null) {
        pageThumbnailTimer.Stop();
    }
    if (pageThumbnailCancellation != null) {
        pageThumbnailCancellation.Cancel();
        pageThumbnailCancellation.Dispose();
        pageThumbnailCancellation = null;
    }
}

/// <summary>
/// Only visible cards are restyled, with no re-render, before button state is recomputed; with no
/// draft nothing happens.
/// </summary>
private void RefreshPageSelection() {
    QuickPageDraft draft = pageDocument == null ? null : pageDocument.Draft;
    if (draft == null) {
        return;
    }
    foreach (KeyValuePair<string, Border> pair in visiblePageCards) {
        var reference = pair.Value.Tag as QuickPageRef;
        Grid target;
        if (reference != null && visiblePageImages.TryGetValue(pair.Key, out target)) {
            UpdateManagedSheetSelection(target, reference, pair.Value.IsMouseOver);
        }
    }
    UpdatePageManagerState();
}

/// <summary>
/// Selection-only changes skip the document refresh and full re-render that ChangePageDraft
/// performs; while busy the change is silently dropped.
/// </summary>
private void ChangePageSelection(Action<QuickPageDraft> change) {
    if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null) {
        return;
    }
    change(pageDocument.Draft);
    RefreshPageSelection();
}

private void ChangePageDraft(Action<QuickPageDraft> change) {
    if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null) {
        return;
    }
    // After the edit the document list is refreshed, the grid rebuilt and the buttons updated; any
    // exception from the change or the refresh is shown as an error message instead of
    // propagating.
    try {
        change(pageDocument.Draft);
        RefreshPageDocuments();
        RenderManagedPages(true);
        UpdatePageManagerState();
    } catch (Exception error) {
        PageFeedback(error.Message, true);
    }
}

private void CopyPageSelection() {
    if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null) {
        return;
    }
    List<QuickPageRef> copied = pageDocument.Draft.CopySelected();
    // An empty selection leaves the previous clipboard contents in place.
    if (copied.Count == 0) {
        return;
    }
    // The clipboard is a window field, not the system clipboard, so it survives switching the
    // target document.
    pageClipboard = copied;
    PageFeedback("已复制 " + copied.Count + " 页；可切换目标文档，再粘贴到焦点页之前或之后。", false);
    UpdatePageManagerState();
}

private void PastePageSelection() {
    if (pageClipboard.Count == 0) {
        return;
    }
    // Index 1 in the position box means before the focus page; any other index means after it.
    bool before = pagePastePosition.SelectedIndex == 1;
    ChangePageDraft(draft => draft.Paste(pageClipboard, before));
    EnsureManagedFocusVisible();
}

private void PageMouseMove(object sender, MouseEventArgs args) {
    if (pageDragId == null || args.LeftButton != MouseButtonState.Pressed || busy || pageExportBusy) {
        return;
    }
    Point point = args.GetPosition(pageCanvas);
    // A drag starts only once the pointer moves past the system minimum drag distance on either
    // axis, and only if the pressed page is still selected; a Ctrl-click that deselected it ends
    // the drag.
    if (!pageDragging) {
        if (Math.Abs(point.X - pageDragPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(point.Y - pageDragPoint.Y) < SystemParameters.MinimumVerticalDragDistance) {
            return;
        }
        if (pageDocument == null || pageDocument.Draft == null || !pageDocument.Draft.Selected.Contains(pageDragId)) {
            EndPageDrag();
            return;
        }
        pageDragging = true;
        pageDragTimer.Start();
    }
    UpdatePageDrop(point);
    args.Handled = true;
}

private void UpdatePageDrop(Point point) {
    if (!pageDragging || pageDocument == null || pageDocument.Draft == null || pageLayout == null || pageLayout.Rows.Count == 0) {
        return;
    }
    Rect marker;
    // DropPosition returns the insertion index and the marker rectangle; an index equal to
    // Pages.Count means append at the end.
    pageDropIndex = pageLayout.DropPosition(point, out marker);
    // The drop line is created once per drag on top of the cards and ignores hit-testing;
    // EndPageDrag removes it.
    if (pageDropLine == null) {
        pageDropLine = new Border { Width = 3, IsHitTestVisible = false };
        pageDropLine.SetResourceReference(Border.BackgroundProperty, "Q.Accent");
        pageCanvas.Children.Add(pageDropLine);
        Panel.SetZIndex(pageDropLine, 10);
    }
    pageDropLine.Height = marker.Height;
    Canvas.SetLeft(pageDropLine, marker.Left);
    Canvas.SetTop(pageDropLine, marker.Top);
    // The message is one-based, so a drop index of 2 reads as inserting before page 3.
    PageFeedback(pageDropIndex == pageDocument.Draft.Pages.Count ? "松开后，将选中页按原先顺序移动到文档末尾。" : "松开后，将选中页按原先顺序插入第 " + (pageDropIndex + 1) + " 页之前。", false);
}

private void PageMouseUp(object sender, MouseButtonEventArgs args) {
    if (pageDragId == null) {
        return;
    }
    // These values are read before EndPageDrag clears them, and destination is held in a local so
    // the lambda is unaffected by that reset.
    bool moved = pageDragging;
    string deferred = pageDeferredClick;
    int destination = pageDropIndex;
    EndPageDrag();
    if (moved) {
        PageFeedback("", false);
        ChangePageDraft(draft => draft.MoveSelected(destination));
        EnsureManagedFocusVisible();
    } else if (deferred != null) {
        // 未拖动时，蓝色表达“要复制或跨文档移动的工作集”；单击才收缩为单页。
        ChangePageSelection(draft => draft.Select(deferred, false, false));
    }
    args.Handled = true;
}

/// <summary>
/// Every step checks for null, so this can run whether or not a drag is active.
/// </summary>
private void EndPageDrag() {
    pageDragId = null;
    pageDeferredClick = null;
    pageDragging = false;
    if (pageDragTimer != null) {
        pageDragTimer.Stop();
    }
    if (pageDropLine != null && pageCanvas != null) {
        pageCanvas.Children.Remove(pageDropLine);
    }
    pageDropLine = null;
    if (pageCanvas != null && Mouse.Captured == pageCanvas) {
        Mouse.Capture(null);
    }
}

private void EnsureManagedFocusVisible() {
    if (pageDocument == null || pageDocument.Draft == null) {
        return;
    }
    // Nothing scrolls when the focus id is missing or the layout has fewer cells than pages.
    int index = pageDocument.Draft.IndexOf(pageDocument.Draft.FocusId);
    if (index < 0 || pageLayout == null || index >= pageLayout.Bounds.Length) {
        return;
    }
    Rect cell = pageLayout.Bounds[index];
    // 只做最小滚动；已在视口内的键盘焦点不会因为尺寸变化重新跳转。
    if (cell.Top < pageScroll.VerticalOffset || cell.Height > pageScroll.ViewportHeight) {
        pageScroll.ScrollToVerticalOffset(cell.Top);
    } else if (cell.Bottom > pageScroll.VerticalOffset + pageScroll.ViewportHeight) {
        pageScroll.ScrollToVerticalOffset(cell.Bottom - pageScroll.ViewportHeight);
    }
    if (cell.Left < pageScroll.HorizontalOffset || cell.Width > pageScroll.ViewportWidth) {
        pageScroll.ScrollToHorizontalOffset(cell.Left);
    } else if (cell.Right > pageScroll.HorizontalOffset + pageScroll.ViewportWidth) {
        pageScroll.ScrollToHorizontalOffset(cell.Right - pageScroll.ViewportWidth);
    }
}

private void PageManagerKeyDown(object sender, KeyEventArgs args) {
    // 输入法组合文本时，Windows 会用 Key.ImeProcessed 透传原键。
    if (args.Key == Key.ImeProcessed || args.Key == Key.DeadCharProcessed) {
        return;
    }
    // Text boxes, password boxes and combo boxes keep their own shortcuts.
    if (Keyboard.FocusedElement is TextBoxBase || Keyboard.FocusedElement is PasswordBox || Keyboard.FocusedElement is ComboBox) {
        return;
    }
    bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
    bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
    // Escape is always consumed, but the manager closes only when no export is running.
    if (args.Key == Key.Escape) {
        args.Handled = true;
        if (!pageExportBusy) {
            HidePageManager();
        }
        return;
    }
    if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null) {
        return;
    }
    QuickPageDraft draft = pageDocument.Draft;
    if (ctrl && args.Key == Key.A) {
        ChangePageSelection(item => item.SelectAll());
    } else if (ctrl && args.Key == Key.C) {
        CopyPageSelection();
    } else if (ctrl && args.Key == Key.V) {
        PastePageSelection();
    } else if (ctrl && args.Key == Key.Z) {
        ChangePageDraft(item => item.Undo());
    } else if (ctrl && args.Key == Key.Y) {
        ChangePageDraft(item => item.Redo());
    } else if (args.Key == Key.Delete) {
        ChangePageDraft(item => item.DeleteSelected());
    } else if (args.Key == Key.Return) {
        _ = ShowManagedPagePreview();
    } else if (args.Key == Key.Left || args.Key == Key.Right || args.Key == Key.Up || args.Key == Key.Down) {
        // 网格上下移动一整行；左右移动一页。
        int current = Math.Max(0, draft.IndexOf(draft.FocusId));
        int next = args.Key == Key.Left ? Math.Max(0, current - 1) :
            args.Key == Key.Right ? Math.Min(draft.Pages.Count - 1, current + 1) :
            pageLayout == null ? current : pageLayout.AdjacentPage(current, args.Key == Key.Up ? -1 : 1);
        string id = draft.Pages[next].Id;
        // Ctrl alone moves only the focus; Shift extends the range, and Ctrl with Shift passes
        // both flags to Select.
        if (ctrl && !shift) {
            draft.FocusId = id;
            RefreshPageSelection();
        } else {
            ChangePageSelection(item => item.Select(id, ctrl, shift));
        }
        EnsureManagedFocusVisible();
    } else {
        // Unrecognised keys stay unhandled so they keep routing to other handlers.
        return;
    }
    args.Handled = true;
}

private void ShowPageExportResult(QuickResult result) {
    if (pageResults == null) {
        return;
    }
    pageResults.Children.Clear();
    // Only the first output gets open and locate buttons; with no outputs the panel is hidden.
    QuickOutput first = result.Outputs == null ? null : result.Outputs.FirstOrDefault();
    pageResults.Visibility = first == null ? Visibility.Collapsed : Visibility.Visible;
    if (first == null) {
        return;
    }
    pageResults.Children.Add(SmallButton("打开结果", "打开本次处理的 PDF", () => {
        // Errors from opening the result appear in the status line instead of propagating.
        try { session.OpenResult(first.Path, false); } catch (Exception error) { PageFeedback(error.Message, true); }
    }));
    pageResults.Children.Add(SmallButton("定位结果", "查看结果位置", () => {
        try { session.OpenResult(first.Path, true); } catch (Exception error) { PageFeedback(error.Message, true); }
    }));
    AddClipboardButtons(pageResults, result);
}

private void UpdatePageManagerState() {
    if (pageManagerWindow == null) {
        return;
    }
    QuickPageDraft draft = pageDocument == null ? null : pageDocument.Draft;
    // Ready needs a draft and no running operation; editing buttons and extraction additionally
    // need at least one selected page.
    bool ready = draft != null && !busy && !pageExportBusy;
    bool selected = ready && draft.Selected.Count > 0;
    foreach (Button button in pageEditingButtons) {
        // 编辑按钮在无选择时禁用。
        button.IsEnabled = selected;
    }
    pageUndo.IsEnabled = ready && draft.CanUndo;
    pageRedo.IsEnabled = ready && draft.CanRedo;
    pageSelectAll.IsEnabled = ready;
    pagePaste.IsEnabled = ready && pageClipboard.Count > 0;
    pagePastePosition.IsEnabled = ready;
    pageSave.IsEnabled = ready;
    pageExtract.IsEnabled = selected;
    pageDocumentList.IsEnabled = !busy && !pageExportBusy;
    // Overwrite also requires that the source on disk still matches its stamp, so each state
    // update reads file metadata and updates SourceChanged.
    pageOverwrite.IsEnabled = ready && draft.HasSourceChanges && PageSourceMatches(pageDocument);
    pageActions.IsEnabled = !pageExportBusy;
    pageCancel.Visibility = pageExportBusy ? Visibility.Visible : Visibility.Collapsed;
    // Cancel is visible only during an export and is enabled until cancellation has been
    // requested.
    pageCancel.IsEnabled = pageExportBusy && operationCancellation != null && !operationCancellation.IsCancellationRequested;
    pageHeading.Text = pageDocument == null ? "页面管理" : "页面管理 · " + Path.GetFileName(pageDocument.Path) + (draft != null && draft.Dirty ? " · 有未另存修改" : "");
    pageHeading.ToolTip = pageHeading.Text;
    pageSelectionLabel.Text = draft == null ? "先选择或添加一份 PDF；双击页面可放大预览。" : draft.Pages.Count + " 页 · 已选 " + draft.Selected.Count + " 页 · 双击放大预览 · Ctrl 切换 · Shift 连选 · 拖动成组移动 · Ctrl+C / Ctrl+V 跨文档复制";
    RefreshManagedFavorites(false);
}

private void PageFeedback(string message, bool error) {
    // 异步取消/重置路径可能在控件释放后触发；UI 写入必须短路。
    if (pageStatus == null || pageManagerDisposing) {
        return;
    }
    // A null message is treated as empty, which hides the status line.
    pageStatus.Text = message ?? "";
    pageStatus.ToolTip = pageStatus.Text;
    pageStatus.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    pageStatus.SetResourceReference(TextBlock.ForegroundProperty, error ? "Q.Error" : "Q.Muted");
}

// 先在已加载文档中查找来源，再回退到快照来源。
private PageDocument FindPageSource(string path) {
    // Loaded documents are matched by case-insensitive path first; the snapshot lookup uses that
    // dictionary's own key comparison.
    return pageDocuments.FirstOrDefault(document => string.Equals(document.Path, path, StringComparison.OrdinalIgnoreCase)) ?? (pageSnapshotSources.TryGetValue(path, out PageDocument snapshot) ? snapshot : null);
}

private bool PageSourceMatches(PageDocument document) {
    // A document with no recorded stamp never counts as matching.
    if (document == null || !document.HasSourceStamp) {
        return false;
    }
    try {
        var source = new FileInfo(document.Path);
        // A missing file or any change in length or last UTC write time marks the source as
        // changed; the result is stored on the document as well as returned.
        document.SourceChanged = !source.Exists || source.Length != document.SourceLength || source.LastWriteTimeUtc != document.SourceWriteUtc;
    } catch (IOException) {
        // 缺失或被外部替换都必须标记为已记录来源不可用，不能把无法读取误判为文件身份一致。
        document.SourceChanged = true;
    } catch (UnauthorizedAccessException) {
        document.SourceChanged = true;
    }
    return !document.SourceChanged;
}

private static string ChangedPageSourceMessage(string path) {
    return "来源“" + Path.GetFileName(path) + "”已变化、缺失或无法读取；页面草稿继续保留。为避免导出错页已停止，请恢复原文件，或点击“重新加载”并明确放弃本次页面草稿后重载。";
}

// 每个页面来源都必须仍与记录的磁盘文件一致，否则停止。
private void ValidateManagedPageSources(IEnumerable<QuickPageRef> sequence) {
    // Each distinct path is checked once, case-insensitively, and the first unknown or changed
    // source stops the whole sequence with an InvalidOperationException.
    foreach (string path in sequence.Select(page => page.Path).Distinct(StringComparer.OrdinalIgnoreCase)) {
        PageDocument document = FindPageSource(path);
        if (document == null || !PageSourceMatches(document)) {
            throw new InvalidOperationException(ChangedPageSourceMessage(path));
        }
    }
}

}
}
