/*
 * Deletes checked blank-page candidates from PDFs and previews single candidate pages, both driven
 * by the shared BlankReviewState of a review panel. Deletion groups checked rows by file,
 * validates every group before changing any state, then runs the session's "delete" operation once
 * per file and merges each group's result into one aggregate. During the run the window is marked
 * busy and the operationCancellation field is in use; both are released in a finally block.
 * Previews cancel the previous preview and carry a version number, so only the newest request may
 * update the image or caption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Only rows that are still candidates, enabled and checked are sent. After a successful
        /// group its rows are disabled, so a repeated call does not resend them. The method returns
        /// at once while the window is busy or the review is saving or disposed.
        /// </summary>
        private async Task DeleteReviewedBlankPagesAsync(BlankReviewState state)
        {
            if (busy || state.Saving || state.Disposed)
            {
                return;
            }
            List<BlankReviewRow> marked = state.Rows
                .Where(row => row.Candidate && row.Choice.IsEnabled && row.Choice.IsChecked == true)
                .ToList();
            if (marked.Count == 0)
            {
                state.Status.Text = "请先预览并勾选需要删除的候选页。";
                return;
            }
            // Grouping ignores case, so rows naming one file in different letter case become a
            // single operation with one page list.
            List<IGrouping<string, BlankReviewRow>> groups = marked.GroupBy(
                row => row.Path, StringComparer.OrdinalIgnoreCase).ToList();
            QuickResult result = new QuickResult { Operation = "delete", IsAggregate = false };
            System.Action<QuickProgress> reportProgress = value =>
            {
                if (!state.Disposed)
                {
                    state.Status.Text = value.Message;
                }
            };
            try
            {
                try
                {
                    // All groups are checked before any UI is locked, so a failure here reaches
                    // the generic catch with nothing changed. Example: in a 3-page file, checking
                    // pages 1, 2 and 3 gives 3 distinct pages, 3 >= 3, and it throws; checking
                    // pages 1 and 3 passes.
                    foreach (IGrouping<string, BlankReviewRow> group in groups)
                    {
                        ValidateBlankReviewRow(group.First());
                        if (group.Select(row => row.Page).Distinct().Count() >= group.First().PageCount)
                        {
                            throw new ArgumentException("不能删除一份 PDF 的全部页面；请保留至少一页。");
                        }
                    }
                    state.Saving = true;
                    SetBusy(true);
                    state.List.IsEnabled = false;
                    state.Delete.IsEnabled = false;
                    // The token is linked to the review's lifetime token, so ending the review
                    // also cancels this run.
                    operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Lifetime.Token);
                    foreach (IGrouping<string, BlankReviewRow> group in groups)
                    {
                        operationCancellation.Token.ThrowIfCancellationRequested();
                        BlankReviewRow row = group.First();
                        // Validation is repeated for each group just before its operation runs,
                        // after the awaits of earlier groups.
                        ValidateBlankReviewRow(row);
                        Dictionary<string, object> parameters = GetOperationDefaults(Find("delete"));
                        // Pages are deduplicated and sorted, so rows for pages 5, 2 and 5 send
                        // "2,5".
                        parameters["pages"] = string.Join(",", group.Select(item => item.Page).Distinct().OrderBy(page => page));
                        parameters["recursive"] = false;
                        // The path, length and modified values recorded for the row are passed to
                        // the operation together with the page list.
                        parameters["blankReviewPath"] = row.Path;
                        parameters["blankReviewLength"] = row.Length;
                        parameters["blankReviewModified"] = row.Modified;
                        Progress<QuickProgress> progress = new Progress<QuickProgress>(reportProgress);
                        QuickResult groupResult = await session.ExecuteAsync(
                            "delete", parameters, new[] { row.Path }, progress, operationCancellation.Token);
                        result.InputPaths.AddRange(groupResult.InputPaths);
                        result.Outputs.AddRange(groupResult.Outputs);
                        result.SkippedOutputs.AddRange(groupResult.SkippedOutputs);
                        result.Warnings.AddRange(groupResult.Warnings);
                        result.FailedInputs.AddRange(groupResult.FailedInputs);
                        result.UnfinishedInputs.AddRange(groupResult.UnfinishedInputs);
                        if (!String.IsNullOrEmpty(groupResult.Error))
                        {
                            // Errors from several groups accumulate, each followed by a newline.
                            result.Error = (result.Error ?? "") + groupResult.Error + Environment.NewLine;
                        }
                        // A cancelled group stops the loop, and groups that already finished keep
                        // their merged outputs.
                        if (groupResult.Cancelled)
                        {
                            result.Cancelled = true;
                            break;
                        }
                        // Rows are retired only when the group had no error and produced at least
                        // one non-temporary output whose status is not "skipped".
                        if (String.IsNullOrEmpty(groupResult.Error) && groupResult.Outputs.Any(output =>
                            !output.Temporary && output.Status != "skipped"))
                        {
                            foreach (BlankReviewRow item in group)
                            {
                                item.Candidate = false;
                                item.Choice.IsChecked = false;
                                item.Choice.IsEnabled = false;
                            }
                        }
                    }
                    // The status text prefers the accumulated errors, then cancellation, then the
                    // output count across all groups.
                    AcceptAdvancedResult(result);
                    state.Status.Text = !String.IsNullOrEmpty(result.Error) ? result.Error
                        : result.Cancelled ? "已取消；已生成的副本保留。"
                        : "已另存 " + result.Outputs.Count + " 份删页副本；原文件保留。";
                }
                catch (OperationCanceledException)
                {
                    state.Status.Text = "已取消；已生成的副本保留。";
                    // Outputs from groups that finished are still accepted when a later group is
                    // cancelled or fails.
                    if (result.Outputs.Count > 0)
                    {
                        AcceptAdvancedResult(result);
                    }
                }
                catch (Exception exception)
                {
                    state.Status.Text = exception.GetBaseException().Message;
                    if (result.Outputs.Count > 0)
                    {
                        AcceptAdvancedResult(result);
                    }
                }
            }
            finally
            {
                state.Saving = false;
                SetBusy(false);
                if (operationCancellation != null)
                {
                    operationCancellation.Dispose();
                    operationCancellation = null;
                }
                // Controls are re-enabled only if the review still exists.
                if (!state.Disposed)
                {
                    state.List.IsEnabled = true;
                    state.Delete.IsEnabled = true;
                }
                // A close requested during the run is carried out once cleanup is done.
                if (closeAfterCancel && !closed)
                {
                    closeAfterCancel = false;
                    allowClose = true;
                    Close();
                }
            }
        }

        private async Task PreviewBlankRowAsync(BlankReviewState state, BlankReviewRow row)
        {
            if (state.Disposed || state.Saving)
            {
                return;
            }
            // Cancelling the earlier preview stops its read. The version counter also discards any
            // result that arrives after the cancel.
            if (state.PreviewCancellation != null)
            {
                state.PreviewCancellation.Cancel();
                state.PreviewCancellation.Dispose();
            }
            state.PreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(state.Lifetime.Token);
            CancellationToken token = state.PreviewCancellation.Token;
            // Example: clicking row A and then row B gives versions 1 and 2. If A's image arrives
            // late, 1 != 2, so it returns without touching the image.
            int version = ++state.PreviewVersion;
            state.Caption.Text = "正在读取第 " + row.Page + " 页…";
            try
            {
                ValidateBlankReviewRow(row);
                string password = await EnsureDocumentPasswordAsync(row.Path, "", token).ConfigureAwait(true);
                string imagePath = await session.PreviewAsync(row.Path, row.Page, 900, password, token).ConfigureAwait(true);
                if (state.Disposed || token.IsCancellationRequested || version != state.PreviewVersion)
                {
                    return;
                }
                // The row is checked again after the awaits, before its image is shown.
                ValidateBlankReviewRow(row);
                state.Image.Source = LoadPageImage(imagePath, 900);
                state.Caption.Text = Path.GetFileName(row.Path) + " · 第 " + row.Page + " 页";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // A failure replaces the image and caption only when this is still the newest
                // preview. Cancellation is ignored silently.
                if (!state.Disposed && version == state.PreviewVersion)
                {
                    state.Image.Source = null;
                    state.Caption.Text = exception.GetBaseException().Message;
                }
            }
        }
    }
}
