/*
 * Saves page-manager drafts of PDFs, either as new files or by replacing the source file in place.
 * ExportManagedDocument and OverwriteManagedDocument follow the same sequence. They refuse to
 * start while busy or pageExportBusy is set, validate the page sources, and stop background
 * thumbnail, preview and drag work. They then create operationCancellation, resolve one password
 * per source path, call the session, and report the result; a finally block always restores the
 * busy flags and redraws. A close requested via closeAfterCancel is honoured only after that
 * cleanup. SaveDirtyDocumentsAndClose exports each dirty draft in turn and closes the window only
 * if every export reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace PdfWorkbench
{
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// Exports either the whole draft or only its selected pages, in selection order, to new
        /// PDF output. Returns true only when the result exists, is not cancelled, has no error,
        /// and lists at least one output.
        /// </summary>
        private async Task<bool> ExportManagedDocument(PageDocument document, bool selectionOnly)
        {
            // Re-entry returns false without feedback, so SaveDirtyDocumentsAndClose treats it as
            // a failed save and stops.
            if (busy || pageExportBusy || document == null || document.Draft == null)
            {
                return false;
            }
            List<QuickPageRef> pages;
            if (!selectionOnly)
            {
                pages = document.Draft.Pages.ToList();
            }
            else
            {
                pages = document.Draft.SelectedInOrder();
            }
            // An empty draft or empty selection is rejected before any busy state is set, so no
            // cleanup is needed on this path.
            if (pages.Count == 0)
            {
                PageFeedback("请先选择需要提取的页面。", true);
                return false;
            }
            try
            {
                // Validation happens before the busy flags are set. On failure the document list
                // is refreshed so the problem source shows up.
                ValidateManagedPageSources(pages);
            }
            catch (Exception ex)
            {
                PageFeedback(ex.Message, true);
                RefreshPageDocuments();
                return false;
            }
            // Background thumbnail and drag work is stopped before the export starts.
            StopAutoClose(true);
            CancelPageThumbnails();
            EndPageDrag();
            pageExportBusy = true;
            // A fresh token source is used for each operation. The finally block disposes it and
            // resets the field to null.
            operationCancellation = new CancellationTokenSource();
            SetBusy(true);
            UpdatePageManagerState();
            QuickResult result = null;
            bool saved = false;
            try
            {
                // Pages are grouped by path, ignoring case, so each source file is prompted for at
                // most once. For example, pages from a.pdf and A.PDF fall into one group. The
                // first page's stored password seeds the prompt, and the resolved password is
                // copied to every page in the group.
                foreach (IGrouping<string, QuickPageRef> group in pages.GroupBy(page => page.Path, StringComparer.OrdinalIgnoreCase))
                {
                    string password = await EnsureDocumentPasswordAsync(group.Key, group.First().Password, operationCancellation.Token);
                    foreach (QuickPageRef page in group)
                    {
                        page.Password = password;
                    }
                }
                Progress<QuickProgress> progress = new Progress<QuickProgress>(ReportPageExportProgress);
                result = await session.ExportPageSequenceAsync(pages, document.Path, progress, operationCancellation.Token);
                // A null or empty Outputs list counts as not saved, even when no error is
                // reported.
                saved = result != null && !result.Cancelled && string.IsNullOrWhiteSpace(result.Error) && result.Outputs != null && result.Outputs.Count > 0;
                // A selection export leaves the draft dirty, because the saved file does not
                // contain the whole draft.
                if (saved && !selectionOnly)
                {
                    document.Draft.MarkSaved();
                }
                if (result != null)
                {
                    AcceptAdvancedResult(result);
                    ShowPageExportResult(result);
                    // The message is chosen in this order: cancelled, then error, then output
                    // count. The cancel message says files already written are kept.
                    string text = result.Cancelled
                        ? "已取消；已经生成的文件仍会保留。"
                        : (!string.IsNullOrWhiteSpace(result.Error)
                            ? result.Error
                            : (result.Outputs.Count > 0
                                ? "已另存 " + result.Outputs.Count + " 份 PDF，原文件不变。"
                                : "没有生成新文件；当前页面草稿继续保留。"));
                    // Warnings are appended one per line after the main message.
                    if (result.Warnings != null && result.Warnings.Count > 0)
                    {
                        text = text + "\n" + string.Join("\n", result.Warnings.ToArray());
                    }
                    PageFeedback(text, !string.IsNullOrWhiteSpace(result.Error));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, which may come from the password prompt, is reported as a normal
                // outcome rather than as an error.
                PageFeedback("已取消，当前页面草稿继续保留。", false);
            }
            catch (Exception ex)
            {
                PageFeedback(ex.GetBaseException().Message, true);
            }
            finally
            {
                // This runs on every outcome, so the busy state is never left set. The pages are
                // re-rendered because thumbnails were cancelled above.
                SetBusy(false);
                operationCancellation.Dispose();
                operationCancellation = null;
                pageExportBusy = false;
                RefreshPageDocuments();
                RenderManagedPages(true);
                UpdatePageManagerState();
            }
            // A close requested during the operation waits until cleanup has finished.
            if (closeAfterCancel)
            {
                closeAfterCancel = false;
                allowClose = true;
                Close();
            }
            return saved;
        }

        /// <summary>
        /// Replaces the document's file with its current draft. It runs only when the draft has
        /// source changes, the target has been validated, and the user has confirmed (when
        /// confirmation is enabled).
        /// </summary>
        private async Task OverwriteManagedDocument(PageDocument document)
        {
            if (busy || pageExportBusy || document == null || document.Draft == null || !document.Draft.HasSourceChanges)
            {
                return;
            }
            List<QuickPageRef> pages = document.Draft.Pages.ToList();
            try
            {
                // The target path is validated along with the draft's sources, using a page
                // reference that carries only the path.
                ValidateManagedPageSources(pages.Concat(new QuickPageRef[] { new QuickPageRef { Path = document.Path } }));
            }
            catch (Exception ex)
            {
                PageFeedback(ex.GetBaseException().Message, true);
                RefreshPageDocuments();
                return;
            }
            // With confirmation enabled, overwrite stays false unless the confirm button sets it.
            // Closing the dialog any other way therefore cancels.
            bool overwrite = !session.Settings.ConfirmOverwrite;
            if (session.Settings.ConfirmOverwrite)
            {
                Window decision = new Window
                {
                    Owner = pageManagerWindow,
                    Title = "确认覆盖当前 PDF",
                    Width = 530.0,
                    Height = 310.0,
                    MinWidth = 400.0,
                    MinHeight = 260.0,
                    ResizeMode = ResizeMode.CanResize,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ShowInTaskbar = false
                };
                QuickTheme.Apply(decision, workbenchThemePreference ?? session.Settings.Theme);
                RegisterRememberedWindow(decision, "overwriteConfirm");
                DockPanel layout = new DockPanel
                {
                    Margin = new Thickness(16.0)
                };
                decision.Content = layout;
                WrapPanel buttons = new WrapPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0.0, 14.0, 0.0, 0.0)
                };
                DockPanel.SetDock(buttons, Dock.Bottom);
                layout.Children.Add(buttons);
                // IsCancel lets the Escape key trigger this button and close the dialog without
                // overwriting.
                Button cancelOverwrite = SmallButton("取消", "返回草稿，不更改文件", () => decision.Close());
                cancelOverwrite.IsCancel = true;
                buttons.Children.Add(cancelOverwrite);
                Button confirmOverwrite = MakeButton("确认覆盖", () =>
                {
                    overwrite = true;
                    decision.Close();
                });
                confirmOverwrite.Style = (Style)decision.FindResource("Q.PrimaryButton");
                buttons.Children.Add(confirmOverwrite);
                TextBlock notice = Text("将用当前页面草稿替换：\n" + document.Path + "\n\n不额外保留原文件备份。原加密、密码和权限会保留。文档级书签与交互表单不保证继承，原证书签名会失效。\n\n只有此 PDF 会被覆盖，其它文档不会改变。", 12.0, false);
                notice.TextWrapping = TextWrapping.Wrap;
                layout.Children.Add(new ScrollViewer
                {
                    Content = notice,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
                // ShowDialog blocks until the dialog closes, so overwrite holds the user's choice
                // on the next line.
                decision.ShowDialog();
            }
            if (!overwrite)
            {
                return;
            }
            // Preview and page reads are also cancelled, because the target file is about to be
            // replaced.
            StopAutoClose(true);
            CancelPreview();
            CancelPageThumbnails();
            EndPageDrag();
            if (pageReadCancellation != null)
            {
                pageReadCancellation.Cancel();
            }
            if (pagePreviewCancellation != null)
            {
                pagePreviewCancellation.Cancel();
            }
            pageExportBusy = true;
            operationCancellation = new CancellationTokenSource();
            SetBusy(true);
            UpdatePageManagerState();
            bool overwritten = false;
            try
            {
                // Validation runs again because the files may have changed while the confirmation
                // dialog was open.
                ValidateManagedPageSources(pages.Concat(new QuickPageRef[] { new QuickPageRef { Path = document.Path } }));
                // The target's own password is resolved first. It is stored on the document and
                // passed to the session, separately from the per-source passwords below.
                document.Password = await EnsureDocumentPasswordAsync(document.Path, document.Password, operationCancellation.Token);
                foreach (IGrouping<string, QuickPageRef> group in pages.GroupBy(page => page.Path, StringComparer.OrdinalIgnoreCase))
                {
                    string password = await EnsureDocumentPasswordAsync(group.Key, group.First().Password, operationCancellation.Token);
                    foreach (QuickPageRef page in group)
                    {
                        page.Password = password;
                    }
                }
                // One stamp is read per distinct path, including the target. For example, pages
                // from a.pdf and b.pdf overwriting a.pdf give two stamps.
                List<QuickPageSourceStamp> stamps = pages
                    .Select(page => page.Path)
                    .Concat(new string[] { document.Path })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(path => ReadPageSourceStamp(path))
                    .ToList();
                Progress<QuickProgress> progress = new Progress<QuickProgress>(ReportPageOverwriteProgress);
                QuickPageOverwriteResult overwriteResult = await session.OverwritePageSequenceAsync(pages, document.Path, document.Password, stamps, progress, operationCancellation.Token);
                QuickResult quickResult = overwriteResult.Result;
                if (!quickResult.Cancelled && string.IsNullOrWhiteSpace(quickResult.Error) && quickResult.Outputs.Count > 0)
                {
                    overwritten = true;
                    // The snapshot holds the content from before the overwrite. It is registered
                    // with its own length and write time so it can be read as a page source later.
                    string snapshotPath = overwriteResult.SnapshotPath;
                    pageSnapshotSources[snapshotPath] = new PageDocument
                    {
                        Path = snapshotPath,
                        Password = document.Password,
                        SourceLength = overwriteResult.SnapshotLength,
                        SourceWriteUtc = overwriteResult.SnapshotWriteUtc,
                        HasSourceStamp = true
                    };
                    // Every draft and clipboard entry that pointed at the overwritten path is
                    // redirected to the snapshot, so pages taken from the old content still
                    // resolve to that content.
                    foreach (PageDocument current in pageDocuments)
                    {
                        if (current.Draft != null)
                        {
                            current.Draft.RedirectSource(document.Path, snapshotPath);
                        }
                    }
                    foreach (QuickPageRef clip in pageClipboard)
                    {
                        if (string.Equals(clip.Path, document.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            clip.Path = snapshotPath;
                        }
                    }
                    // The target draft is rebased onto the new file, and the document takes the
                    // file length and write time from the overwrite result.
                    document.Draft.RebaseAfterOverwrite(document.Path, document.Password);
                    document.SourceLength = overwriteResult.SourceLength;
                    document.SourceWriteUtc = overwriteResult.SourceWriteUtc;
                    document.HasSourceStamp = true;
                    document.SourceChanged = false;
                    // Cached thumbnails and errors describe the old content, so they are
                    // discarded.
                    pageThumbnails.Clear();
                    pageThumbnailOrder.Clear();
                    pageThumbnailErrors.Clear();
                    // The remembered password is stored with the new file's identity, under the
                    // lock that guards documentPasswords.
                    DocumentPasswordEntry documentPasswordEntry = ReadPasswordFileIdentity(document.Path);
                    documentPasswordEntry.Password = document.Password;
                    lock (documentPasswordMemoryGate)
                    {
                        documentPasswords[document.Path] = documentPasswordEntry;
                    }
                    // Effect previews and the session preview cache may show the replaced content,
                    // so both are reset.
                    ResetEffectPreview(false);
                    session.ClearPreviewCache();
                }
                AcceptAdvancedResult(quickResult);
                ShowPageExportResult(quickResult);
                string message = quickResult.Cancelled ? "已取消，当前文件未覆盖，页面草稿保留。" : (!string.IsNullOrWhiteSpace(quickResult.Error) ? quickResult.Error : "已覆盖当前 PDF；原加密及权限保留。");
                if (quickResult.Warnings.Count > 0)
                {
                    message = message + "\n" + string.Join("\n", quickResult.Warnings.ToArray());
                }
                PageFeedback(message, !string.IsNullOrWhiteSpace(quickResult.Error));
            }
            catch (OperationCanceledException)
            {
                PageFeedback("已取消，当前页面草稿继续保留。", false);
            }
            catch (Exception ex)
            {
                // If the file was already overwritten before a later step threw, the message says
                // so and asks the user to reload.
                PageFeedback((overwritten ? "文件已覆盖，但界面刷新未完成，请重新加载：" : "") + ex.GetBaseException().Message, true);
            }
            finally
            {
                SetBusy(false);
                operationCancellation.Dispose();
                operationCancellation = null;
                pageExportBusy = false;
                RefreshPageDocuments();
                RenderManagedPages(true);
                UpdatePageManagerState();
                // The preview was cancelled above, so it is restarted from page 1 if it is still
                // open.
                if (previewOpen)
                {
                    BeginPreview(1);
                }
            }
            if (closeAfterCancel)
            {
                closeAfterCancel = false;
                allowClose = true;
                Close();
            }
        }

        /// <summary>
        /// Exports each dirty draft as a whole document before closing. pageFinalSave is set for
        /// the duration. The first failed save stops the loop, brings the page manager forward and
        /// selects the failing document.
        /// </summary>
        private async Task SaveDirtyDocumentsAndClose()
        {
            pageFinalSave = true;
            try
            {
                // The loop iterates a copy taken before any export runs, so changes to
                // pageDocuments during the exports do not affect it.
                List<PageDocument> dirty = pageDocuments.Where(item => item.Draft != null && item.Draft.Dirty).ToList();
                foreach (PageDocument item in dirty)
                {
                    if (!await ExportManagedDocument(item, false))
                    {
                        if (pageManagerWindow != null)
                        {
                            pageManagerWindow.Show();
                            pageManagerWindow.Activate();
                        }
                        SelectPageDocument(item);
                        return;
                    }
                }
                // The flag is cleared before the close calls run. allowClose lets Close proceed.
                pageFinalSave = false;
                allowClose = true;
                ClosePageManager();
                Close();
            }
            finally
            {
                // The flag is also cleared on the early return and when an exception escapes.
                pageFinalSave = false;
            }
        }
    }
}
