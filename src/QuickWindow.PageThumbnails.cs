/*
 * Builds the page manager's view of a PDF and keeps it current: it reads the page count into a
 * draft, loads thumbnails for visible cards in the background, inserts blank pages after the
 * selection, and opens a large preview of the focused page. The methods share the current
 * pageDocument, several cancellation sources and the pageExportBusy flag. Each later step returns
 * early while pageDocument.Draft is null, so RefreshPageDocumentAsync must build the draft first.
 * After every await, each method checks again whether its document, window or request is still
 * current before it changes any state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// Each call takes a new version number and cancels the previous read, so only the newest
        /// call may change the UI. Older calls see the version mismatch after their awaits and
        /// stop.
        /// </summary>
        private async Task RefreshPageDocumentAsync(PageDocument document) {
            if (busy || pageExportBusy) return;
            int version = ++pageReadVersion;
            if (pageReadCancellation != null) { pageReadCancellation.Cancel(); pageReadCancellation.Dispose(); }
            pageReadCancellation = new CancellationTokenSource();
            CancellationToken token = pageReadCancellation.Token;
            // A document that already has a draft is not probed again; its pages are redrawn and
            // its saved scroll offset is restored.
            if (document.Draft != null) {
                if (PageSourceMatches(document)) PageFeedback("", false);
                else PageFeedback(ChangedPageSourceMessage(document.Path), true);
                RenderManagedPages(true);
                pageScroll.ScrollToVerticalOffset(document.Scroll);
                UpdatePageManagerState();
                return;
            }
            // Stale cards from the previous document are cleared before the probe, and the canvas
            // is shrunk to height 1 so nothing old stays visible while the read is in progress.
            visiblePageCards.Clear();
            pageCanvas.Children.Clear();
            pageCanvas.Height = 1;
            UpdatePageManagerState();
            PageFeedback("正在读取当前文档页数…", false);
            try {
                // Length and write time are taken before the probe and compared afterwards, which
                // shows whether the file changed while it was being read.
                FileInfo sourceInfo = new FileInfo(document.Path);
                long sourceLength = sourceInfo.Length;
                DateTime sourceWriteUtc = sourceInfo.LastWriteTimeUtc;
                Dictionary<string, object> probe = await session.ProbeAsync(document.Path, document.Password, token, true);
                // This guard repeats after every await: stop if a newer read started, the token
                // was cancelled, the manager is closing, or another document was selected.
                if (version != pageReadVersion || token.IsCancellationRequested || pageManagerDisposing || !ReferenceEquals(pageDocument, document)) return;
                // A locked file gets one password prompt and one more probe. If the file still
                // reports passwordRequired, the read fails with a message asking the user to pick
                // the document again.
                if (probe.TryGetValue("passwordRequired", out object required) && Convert.ToBoolean(required, System.Globalization.CultureInfo.InvariantCulture)) {
                    document.Password = await EnsureDocumentPasswordAsync(document.Path, document.Password, token);
                    if (version != pageReadVersion || token.IsCancellationRequested || pageManagerDisposing || !ReferenceEquals(pageDocument, document)) return;
                    probe = await session.ProbeAsync(document.Path, document.Password, token, true);
                    if (version != pageReadVersion || token.IsCancellationRequested || pageManagerDisposing || !ReferenceEquals(pageDocument, document)) return;
                    if (probe.TryGetValue("passwordRequired", out required) && Convert.ToBoolean(required, System.Globalization.CultureInfo.InvariantCulture))
                        throw new InvalidOperationException("文档仍未能解锁，请重新选择文档后输入正确的打开密码。");
                }
                // A probe result with no "pages" entry produces a draft with zero pages.
                int count = probe.TryGetValue("pages", out object value) ? Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                var sourceVerification = new FileInfo(document.Path);
                // A missing file or a changed length or write time throws, and the catch below
                // shows the message as page feedback.
                if (!sourceVerification.Exists || sourceVerification.Length != sourceLength || sourceVerification.LastWriteTimeUtc != sourceWriteUtc)
                    throw new IOException("读取过程中来源 PDF 已变化，请重新加载后再处理。");
                var draft = new QuickPageDraft(document.Path, document.Password, count);
                InitializeManagedPageSizes(draft, probe);
                document.Draft = draft;
                // The stamp saved here is the one taken before the probe, so it matches the
                // content the draft was built from.
                document.SourceLength = sourceLength;
                document.SourceWriteUtc = sourceWriteUtc;
                document.HasSourceStamp = true;
                document.SourceChanged = false;
                PageFeedback("", false);
                RenderManagedPages(true);
                pageScroll.ScrollToVerticalOffset(document.Scroll);
            } catch (OperationCanceledException) {
                // Cancellation clears the feedback only when this call is still the newest, so it
                // never wipes the message of a newer read.
                if (version == pageReadVersion) PageFeedback("", false);
            } catch (Exception ex) {
                if (version == pageReadVersion) PageFeedback(ex.GetBaseException().Message, true);
            } finally {
                // Only the newest call refreshes the document list and manager state.
                if (version == pageReadVersion) { RefreshPageDocuments(); UpdatePageManagerState(); }
            }
        }


        /// <summary>
        /// Timer handler that runs as async void. The pageThumbnailWorking flag stops ticks that
        /// arrive during an await from starting a second loop.
        /// </summary>
        private async void PageThumbnailTick(object sender, EventArgs args) {
            if (pageThumbnailWorking || pageManagerWindow == null || !pageManagerWindow.IsVisible || pageDocument == null || pageDocument.Draft == null || pageExportBusy) return;
            if (pageThumbnailCancellation == null) pageThumbnailCancellation = new CancellationTokenSource();
            CancellationToken cancel = pageThumbnailCancellation.Token;
            pageThumbnailWorking = true;
            try {
                while (!cancel.IsCancellationRequested && pageManagerWindow != null && pageManagerWindow.IsVisible && !pageExportBusy) {
                    // Picks the first visible card whose Tag is a page reference that has no
                    // cached thumbnail and no recorded failure. The loop ends once no such card is
                    // left.
                    QuickPageRef target = visiblePageCards.Values.Select(item => item.Tag as QuickPageRef).FirstOrDefault(reference => reference != null && !pageThumbnails.ContainsKey(PageThumbnailKey(reference)) && !pageThumbnailErrors.Contains(PageThumbnailKey(reference)));
                    if (target == null) break;
                    string key = PageThumbnailKey(target);
                    try {
                        var source = FindPageSource(target.Path);
                        // A page whose source no longer matches is marked as failed so it is not
                        // picked again, and the whole loop stops.
                        if (source == null || !PageSourceMatches(source)) {
                            pageThumbnailErrors.Add(key);
                            PageFeedback(ChangedPageSourceMessage(target.Path), true);
                            RefreshPageDocuments();
                            break;
                        }
                        // The same size, 168, is used to request the preview and to load it as an
                        // image.
                        string path = await session.PreviewAsync(target.Path, target.Page, 168, target.Password, cancel);
                        cancel.ThrowIfCancellationRequested();
                        BitmapSource image = LoadPageImage(path, 168);
                        pageThumbnails[key] = image;
                        pageThumbnailOrder.Enqueue(key);
                        while (pageThumbnailOrder.Count > 96) pageThumbnails.Remove(pageThumbnailOrder.Dequeue());
                    } catch (OperationCanceledException) { break; }
                    catch (Exception ex) { pageThumbnailErrors.Add(key); PageFeedback("有页面预览暂未显示；可点击“重试预览”再次加载。\n" + ex.GetBaseException().Message, true); }
                    // The card is redrawn after both success and failure, so it shows either the
                    // image or its error state.
                    if (!cancel.IsCancellationRequested) RefreshManagedThumbnail(key);
                }
            } finally {
                pageThumbnailWorking = false;
                // When the loop was stopped by cancellation and the manager is still visible, the
                // timer restarts so loading can resume later.
                if (cancel.IsCancellationRequested && !pageManagerDisposing && pageManagerWindow != null && pageManagerWindow.IsVisible && pageThumbnailTimer != null) pageThumbnailTimer.Start();
            }
        }

        /// <summary>
        /// Asks the session for one blank page per selected page and, only if every check passes,
        /// inserts the blanks after the selection. On any failure the draft is left unchanged.
        /// </summary>
        private async Task InsertManagedBlankPagesAsync(Op invokedOperation = null) {
            if (busy || pageExportBusy || closed || closingWindows || pageManagerDisposing || pageManagerWindow == null || !pageManagerWindow.IsVisible || pageDocument == null || pageDocument.Draft == null || pageDocument.Draft.Selected.Count == 0) return;
            PageDocument operationDocument = pageDocument;
            QuickPageDraft draft = operationDocument.Draft;
            List<QuickPageRef> requestedBlanks = draft.SelectedInOrder();
            if (requestedBlanks.Count == 0) return;
            // The count is computed as long to avoid int overflow; for example, 199990 pages plus
            // 20 selected gives 200010, which is refused.
            if ((long)draft.Pages.Count + requestedBlanks.Count > 200000) { PageFeedback("插入后页面数超过 200000 页，请分批处理。", true); return; }
            try { ValidateManagedPageSources(requestedBlanks); }
            catch (Exception ex) { PageFeedback(ex.GetBaseException().Message, true); return; }
            // The selection ids are saved so that a selection change during the await can be
            // detected.
            string[] expectedSelection = requestedBlanks.Select(page => page.Id).ToArray();
            // Dragging, thumbnail loading and previews are stopped before the UI is locked, so
            // none of them runs during the insert.
            StopAutoClose(true);
            EndPageDrag();
            CancelPageThumbnails();
            if (pagePreviewCancellation != null) pagePreviewCancellation.Cancel();
            var cancellation = new CancellationTokenSource();
            CancellationToken token = cancellation.Token;
            // The source is stored so that other code can cancel this operation; the finally block
            // clears it only if it was not replaced meanwhile.
            operationCancellation = cancellation;
            pageExportBusy = true;
            SetBusy(true);
            UpdatePageManagerState();
            bool committed = false;
            try {
                List<QuickPageRef> blanks = await session.CreateBlankPageReferencesAsync(requestedBlanks, token);
                token.ThrowIfCancellationRequested();
                // If the window closed or the document or draft changed, the method returns
                // without a message; the finally block still unlocks the UI.
                if (closed || closingWindows || pageManagerDisposing || pageManagerWindow == null || !pageManagerWindow.IsVisible || !ReferenceEquals(pageDocument, operationDocument) || !ReferenceEquals(operationDocument.Draft, draft))
                    return;
                // SetEquals ignores order, so only a change to which pages are selected stops the
                // insert.
                if (!draft.Selected.SetEquals(expectedSelection)) throw new InvalidOperationException("当前页面选择已变化，未插入空白页，请重新选择后重试。");
                if (blanks == null || blanks.Count != requestedBlanks.Count) throw new InvalidOperationException("空白页生成数量不一致，页面草稿未修改。");
                var createdSources = new Dictionary<string, PageDocument>(StringComparer.OrdinalIgnoreCase);
                foreach (QuickPageRef blank in blanks) {
                    if (blank == null || !blank.IsBlank || string.IsNullOrWhiteSpace(blank.Path)) throw new InvalidOperationException("生成的空白页来源无效，页面草稿未修改。");
                    // Paths are made absolute, and the case-insensitive dictionary keeps one stamp
                    // for each file even when several blanks share it.
                    blank.Path = Path.GetFullPath(blank.Path);
                    if (!createdSources.ContainsKey(blank.Path)) {
                        FileInfo info = new FileInfo(blank.Path);
                        info.Refresh();
                        // A missing or empty generated file throws before anything is recorded.
                        if (!info.Exists || info.Length == 0) throw new IOException("生成的空白页来源缺失，页面草稿未修改。");
                        createdSources[blank.Path] = new PageDocument { Path = blank.Path, Password = "", SourceLength = info.Length, SourceWriteUtc = info.LastWriteTimeUtc, HasSourceStamp = true };
                    }
                }
                // Sources are checked again because they may have changed while the blanks were
                // being generated.
                ValidateManagedPageSources(requestedBlanks);
                token.ThrowIfCancellationRequested();
                // The created sources are registered only after every check has passed, so a
                // failure leaves both pageSnapshotSources and the draft unchanged.
                foreach (PageDocument source in createdSources.Values) pageSnapshotSources[source.Path] = source;
                draft.InsertBlankAfterSelected(blanks);
                committed = true;
                PageFeedback("", false);
                if (invokedOperation != null) RecordOperationUsage(invokedOperation, "pdf");
            } catch (OperationCanceledException) { PageFeedback("", false); }
            catch (Exception ex) { if (!closed && !pageManagerDisposing) PageFeedback(ex.GetBaseException().Message, true); }
            finally {
                if (ReferenceEquals(operationCancellation, cancellation)) operationCancellation = null;
                cancellation.Dispose();
                pageExportBusy = false;
                // The UI is unlocked and redrawn only when the window is not closing.
                if (!closed && !pageManagerDisposing && pageManagerWindow != null) { SetBusy(false); RefreshPageDocuments(); RenderManagedPages(true); UpdatePageManagerState(); }
            }
            // The focused page is scrolled into view only after a committed insert on the same
            // document and draft.
            if (committed && !closed && !pageManagerDisposing && ReferenceEquals(pageDocument, operationDocument) && ReferenceEquals(operationDocument.Draft, draft)) EnsureManagedFocusVisible();
            // A close that was put off until this operation finished is carried out here.
            if (closeAfterCancel && !closed) { closeAfterCancel = false; allowClose = true; Close(); }
        }

        /// <summary>
        /// Shows the focused page at size 1100 in a single reused preview window, working from a
        /// Clone of the page reference.
        /// </summary>
        private async Task ShowManagedPagePreview() {
            if (busy || pageExportBusy || pageDocument == null || pageDocument.Draft == null) return;
            var draft = pageDocument.Draft;
            int index = draft.IndexOf(draft.FocusId);
            if (index < 0) return;
            var reference = draft.Pages[index].Clone();
            var source = FindPageSource(reference.Path);
            if (source == null || !PageSourceMatches(source)) { PageFeedback(ChangedPageSourceMessage(reference.Path), true); RefreshPageDocuments(); return; }
            // Thumbnail loading is paused so it does not compete with the preview request; the
            // finally block restarts its timer.
            CancelPageThumbnails();
            if (pagePreviewCancellation != null) { pagePreviewCancellation.Cancel(); pagePreviewCancellation.Dispose(); }
            pagePreviewCancellation = new CancellationTokenSource();
            CancellationToken cancel = pagePreviewCancellation.Token;
            if (pagePreviewWindow == null) {
                // The window is 620 by 760 at most and never larger than the work area minus 30 in
                // either direction.
                pagePreviewWindow = new Window { Owner = pageManagerWindow, Title = "页面预览", Width = Math.Min(620, SystemParameters.WorkArea.Width - 30), Height = Math.Min(760, SystemParameters.WorkArea.Height - 30), WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
                RegisterRememberedWindow(pagePreviewWindow, "pagePreview");
                // Closing the preview window cancels a load still in progress and clears the
                // field, so the next preview creates a new window.
                pagePreviewWindow.Closed += (s, e) => { if (pagePreviewCancellation != null) pagePreviewCancellation.Cancel(); pagePreviewWindow = null; };
            }
            var preview = pagePreviewWindow;
            // The title shows the 1-based position in the draft; for example, index 2 with source
            // page 5 gives "第 3 页 · 来源第 5 页".
            preview.Title = "第 " + (index + 1) + " 页 · " + (reference.IsBlank ? "空白页" : "来源第 " + reference.Page + " 页");
            ApplyPageManagerTheme(workbenchThemePreference ?? session.Settings.Theme);
            var loading = Text("正在载入当前页…", 12, false); loading.Margin = new Thickness(18);
            preview.Content = loading;
            if (!preview.IsVisible) preview.Show(); preview.Activate();
            try {
                // References with a Paper value are rendered through PreviewManagedPaperAsync and
                // get no rotation; all other pages use their own Rotation.
                string path; bool paper = !string.IsNullOrEmpty(reference.Paper);
                path = paper ? await session.PreviewManagedPaperAsync(reference, 1100, cancel) : await session.PreviewAsync(reference.Path, reference.Page, 1100, reference.Password, cancel);
                cancel.ThrowIfCancellationRequested();
                // The result is dropped if the window was closed or replaced during the await.
                if (!ReferenceEquals(pagePreviewWindow, preview)) return;
                preview.Content = new ScrollViewer { Content = new Image { Source = LoadPageImage(path, 1100), Stretch = System.Windows.Media.Stretch.Uniform, LayoutTransform = new RotateTransform(paper ? 0 : reference.Rotation), Margin = new Thickness(12) }, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            } catch (OperationCanceledException) {
            } catch (Exception ex) { if (ReferenceEquals(pagePreviewWindow, preview)) { loading.Text = ex.GetBaseException().Message; loading.TextWrapping = TextWrapping.Wrap; loading.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error"); } }
            finally { if (pageThumbnailTimer != null && !pageManagerDisposing && pageManagerWindow != null && pageManagerWindow.IsVisible) pageThumbnailTimer.Start(); }
        }
    }
}
