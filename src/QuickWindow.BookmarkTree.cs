/*
 * Drives the bookmark editor held in a BookmarkEditorState: it gets the PDF's password, reads its
 * bookmark tree, previews single pages and saves the edited tree as a new PDF through the shared
 * "bookmarks" operation. After every await, each method checks BookmarkStateAlive before touching
 * the state or its controls. Preview and save both need state.Document, which only a finished load
 * sets. Save also takes the window-wide busy flag and publishes its cancellation source in
 * operationCancellation. Two sequential-layout structs describe native rectangle and point values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        private async Task LoadBookmarkTreeAsync(BookmarkEditorState state)
        {
            if (!BookmarkStateAlive(state)) return;
            try
            {
                // The password found here is kept on the state and reused by the bookmark read,
                // every preview and the save.
                state.Password = await EnsureDocumentPasswordAsync(state.Path, "", state.Lifetime.Token);
                var document = await session.ReadBookmarksAsync(state.Path, state.Password, state.Lifetime.Token);
                if (!BookmarkStateAlive(state)) return;
                state.Document = document; state.Loading = false;
                // Selects the first top-level node, or null when the PDF has no bookmarks.
                RenderBookmarkTree(state, document.Nodes.FirstOrDefault());
                // An empty message clears any earlier feedback once bookmarks exist.
                BookmarkFeedback(state, document.Nodes.Count == 0 ? "当前 PDF 没有书签；可新增目录或导入 JSON。" : "");
            }
            catch (OperationCanceledException) { if (BookmarkStateAlive(state)) { state.Loading = false; BookmarkFeedback(state, "读取已取消。关闭后可重新打开。"); } }
            catch (Exception ex) { if (BookmarkStateAlive(state)) { state.Loading = false; BookmarkFeedback(state, ex.GetBaseException().Message, true); } }
            finally { if (BookmarkStateAlive(state)) UpdateBookmarkEnabled(state); }
        }

        private async Task ReloadPreviewAsync(BookmarkEditorState state, int page)
        {
            if (!BookmarkStateAlive(state) || state.Document == null || state.Saving) return;
            // With PageCount 12, page 13 only changes the caption and returns, so a preview
            // already in progress keeps running.
            if (page < 1 || page > state.Document.PageCount) { state.PreviewCaption.Text = "目标页码应为 1 到 " + state.Document.PageCount; return; }
            // Only the newest preview may run; the older one is cancelled and its source released
            // before a new one is linked to the editor's lifetime.
            if (state.PreviewCancellation != null) { state.PreviewCancellation.Cancel(); state.PreviewCancellation.Dispose(); }
            state.PreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Lifetime.Token);
            // The version guards against late results. A request for page 3 gets version 1 and one
            // for page 5 gets version 2; if page 3 finishes last, its image is dropped.
            var token = state.PreviewCancellation.Token; int version = ++state.PreviewVersion; state.PreviewCaption.Text = "正在读取第 " + page + " 页…";
            try
            {
                var imagePath = await session.PreviewAsync(state.Path, page, 900, state.Password, token);
                if (!BookmarkStateAlive(state) || token.IsCancellationRequested || version != state.PreviewVersion) return;
                state.Document.ValidateSource(); state.Preview.Source = LoadPageImage(imagePath, 900); state.PreviewCaption.Text = "第 " + page + " / " + state.Document.PageCount + " 页";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (BookmarkStateAlive(state) && version == state.PreviewVersion) { state.Preview.Source = null; state.PreviewCaption.Text = "页面预览失败；可点击“定位页面”重试。"; BookmarkFeedback(state, ex.GetBaseException().Message, true); } }
        }

        private async Task SaveBookmarksAsNewAsync(BookmarkEditorState state)
        {
            // The window-wide busy flag is also checked, because the save takes over the window's
            // busy state and cancellation.
            if (!BookmarkStateAlive(state) || state.Document == null || state.Loading || state.Saving || busy) return;
            try
            {
                state.Document.ValidateSource();
                var tree = QuickBookmarkNode.WriteTree(state.Document.Nodes, state.Document.PageCount, true);
                var values = GetOperationDefaults(Find("bookmarks"));
                // The "json" default is removed so the operation gets the tree; an empty tree
                // selects "remove" and any other selects "import".
                values.Remove("json"); values["tree"] = tree; values["mode"] = tree.Count == 0 ? "remove" : "import"; values["password"] = state.Password;
                // The path, length and modification ticks of the loaded file go along with the
                // tree.
                values["recursive"] = false; values["bookmarkReviewPath"] = state.Path; values["bookmarkReviewLength"] = state.Document.Length;
                values["bookmarkReviewModified"] = state.Document.ModifiedUtcTicks; state.Saving = true; state.SaveCancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Lifetime.Token);
                // Publishing the save's source here lets the window-wide cancel stop this save.
                operationCancellation = state.SaveCancellation; SetBusy(true); UpdateBookmarkEnabled(state); BookmarkFeedback(state, "正在另存书签目录…");
                var progress = new Progress<QuickProgress>(p => { if (BookmarkStateAlive(state)) BookmarkFeedback(state, p.Message); });
                var result = await session.ExecuteAsync("bookmarks", values, new[] { state.Path }, progress, state.SaveCancellation.Token);
                if (!BookmarkStateAlive(state)) return;
                AcceptAdvancedResult(result);
                // The draft counts as saved only if nothing was cancelled or failed, at least one
                // output was written and none was skipped.
                if (!result.Cancelled && string.IsNullOrEmpty(result.Error) && result.Outputs.Count > 0 && result.SkippedOutputs.Count == 0) { state.Dirty = false; BookmarkFeedback(state, "已另存 PDF；原文件保持不变。"); }
                else BookmarkFeedback(state, !string.IsNullOrEmpty(result.Error) ? result.Error : result.Cancelled ? "另存已取消；草稿保留，已生成结果可在工作台取回。" : "输出文件已按同名策略跳过；书签草稿保留。", !string.IsNullOrEmpty(result.Error));
            }
            catch (OperationCanceledException) { if (BookmarkStateAlive(state)) BookmarkFeedback(state, "另存已取消；草稿保留。"); }
            catch (Exception ex) { if (BookmarkStateAlive(state)) BookmarkFeedback(state, ex.GetBaseException().Message, true); }
            finally
            {
                // Cleanup runs only if the save started. If ValidateSource throws first, Saving is
                // still false and nothing needs releasing.
                if (state.Saving)
                {
                    // The shared field is cleared only if it still holds this save's source.
                    if (ReferenceEquals(operationCancellation, state.SaveCancellation)) operationCancellation = null;
                    state.SaveCancellation.Dispose(); state.SaveCancellation = null; state.Saving = false; SetBusy(false);
                }
                if (BookmarkStateAlive(state)) { UpdateBookmarkSummary(state); UpdateBookmarkEnabled(state); }
                // A close requested while the save was running is carried out now.
                if (closeAfterCancel && !closed) { closeAfterCancel = false; Close(); }
            }
        }
        /// <summary>
        /// Sequential layout keeps Left, Top, Right and Bottom in declaration order, matching a
        /// native rectangle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct MemoryNativeRect
        {
            internal int Left; internal int Top; internal int Right; internal int Bottom;
        }
        [StructLayout(LayoutKind.Sequential)] private struct MemoryNativePoint
        {
            internal int X; internal int Y;
        }
    }
}
