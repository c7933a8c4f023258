/*
 * Copies chosen quick-result outputs to the clipboard, either as a file drop list or as combined
 * text, and can turn workflow outputs into the next batch of inputs. Both copy methods take a new
 * clipboardRequestVersion and resolve files on a thread-pool thread. They then check the version
 * again before touching the clipboard or showing messages, so a newer copy request silently
 * supersedes an older one. Failures for individual outputs are gathered into an issues list and
 * passed to ReportClipboardIssues. ContinueWithResultsAsync saves temporary outputs into a folder
 * the user picks, swaps the session inputs and pushes the previous list onto workflowInputs so it
 * can be restored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Copies the distinct existing output files as a file drop list; an output that fails
        /// ExistingClipboardPath is reported by name while the rest are still copied.
        /// </summary>
        private async Task CopyOutputFilesAsync(List<QuickOutput> outputs)
        {
            StopAutoClose(true);
            // Each call takes a fresh version, so any earlier copy still in flight fails
            // ClipboardRequestCurrent and drops both its result and its messages.
            var version = Interlocked.Increment(ref clipboardRequestVersion);
            var issues = new List<string>();
            try
            {
                var paths = await Task.Run(() =>
                {
                    var result = new List<string>();
                    // Paths are compared ignoring case, so C:\a.pdf and c:\A.PDF become one entry,
                    // and the first one seen is kept.
                    var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var output in outputs)
                    {
                        try
                        {
                            var path = ExistingClipboardPath(output);
                            if (identities.Add(path)) result.Add(path);
                        }
                        catch (Exception ex)
                        {
                            issues.Add(ClipboardOutputName(output) + "：" + ex.GetBaseException().Message);
                        }
                    }
                    return result;
                });
                // Checked again after the background work because another request may have started
                // while the paths were being resolved.
                if (!ClipboardRequestCurrent(version)) return;
                if (paths.Count == 0)
                {
                    // An empty outputs list produces no issues, so a generic message is added to
                    // make sure the user still sees why nothing was copied.
                    if (issues.Count == 0) issues.Add("没有可复制的结果文件。");
                    ReportClipboardIssues("文件未复制", issues, version);
                    return;
                }
                await Dispatcher.InvokeAsync(() =>
                {
                    // Checked once more on the UI thread, because the queued callback can run
                    // after a newer request has started.
                    if (!ClipboardRequestCurrent(version)) return;
                    var fileList = new StringCollection();
                    fileList.AddRange(paths.ToArray());
                    var data = new DataObject();
                    data.SetFileDropList(fileList);
                    // The stream holds a 4-byte integer in machine byte order for the shell's
                    // Preferred DropEffect format, which is read when the files are pasted.
                    // Passing true to SetDataObject keeps the data on the clipboard after the
                    // application exits.
                    using (var drop = new MemoryStream(BitConverter.GetBytes(1)))
                    {
                        data.SetData("Preferred DropEffect", drop);
                        Clipboard.SetDataObject(data, true);
                    }
                });
                // At this point the clipboard already holds the good files, and the outputs that
                // failed are still listed for the user.
                if (issues.Count > 0) ReportClipboardIssues("已复制可用文件，以下结果未复制", issues, version);
            }
            catch (Exception ex)
            {
                // The clipboard failure is inserted first so it is always among the two details
                // shown, ahead of any per-output issues.
                issues.Insert(0, ClipboardWriteError(ex));
                ReportClipboardIssues("文件未复制", issues, version);
            }
        }
        /// <summary>
        /// Reads the TXT outputs as UTF-8 and copies their text, joining them under name headers
        /// when there is more than one.
        /// </summary>
        private async Task CopyOutputTextsAsync(List<QuickOutput> outputs)
        {
            StopAutoClose(true);
            var version = Interlocked.Increment(ref clipboardRequestVersion);
            var issues = new List<string>();
            try
            {
                var parts = await Task.Run(() =>
                {
                    var result = new List<ClipboardTextPart>();
                    var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var output in outputs)
                    {
                        try
                        {
                            // A non-text output throws so that it ends up in issues under its
                            // name, in the same way as a read failure.
                            if (!IsClipboardTextOutput(output)) throw new InvalidDataException("此结果不是 TXT 文本文件。");
                            var path = ExistingClipboardPath(output);
                            // A duplicate path is skipped silently and is not reported as an
                            // issue.
                            if (!identities.Add(path)) continue;
                            // UTF8Encoding(false, true) throws on invalid bytes, so a file that is
                            // not UTF-8 is reported instead of being copied with replacement
                            // characters. The final true lets a byte order mark select another
                            // Unicode encoding.
                            using (var reader = new StreamReader(path, new UTF8Encoding(false, true), true))
                            {
                                var text = reader.ReadToEnd();
                                // An empty file counts as a failure, not as an empty part.
                                if (text.Length == 0) throw new InvalidDataException("文件中没有可复制的文本。");
                                result.Add(new ClipboardTextPart
                                {
                                    Name = ClipboardOutputName(output),
                                    Text = text
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            issues.Add(ClipboardOutputName(output) + "：" + ex.GetBaseException().Message);
                        }
                    }
                    return result;
                });
                if (!ClipboardRequestCurrent(version)) return;
                if (parts.Count == 0)
                {
                    if (issues.Count == 0) issues.Add("没有可复制的文本结果。");
                    ReportClipboardIssues("文本未复制", issues, version);
                    return;
                }
                // A single part is copied as it is. With several, each part gets a "===== name
                // =====" line above its text and parts are separated by one blank line; for
                // example, a and b give header a, text a, a blank line, header b, text b.
                var combined = parts.Count == 1 ? parts[0].Text
                    : string.Join(Environment.NewLine + Environment.NewLine,
                        parts.Select(part => "===== " + part.Name + " =====" +
                            Environment.NewLine + part.Text).ToArray());
                await Dispatcher.InvokeAsync(() =>
                {
                    // If the request is stale nothing is written, but the method still goes on to
                    // the issue report, which makes its own version check.
                    if (ClipboardRequestCurrent(version)) Clipboard.SetText(combined, TextDataFormat.UnicodeText);
                });
                if (issues.Count > 0)
                    ReportClipboardIssues("已复制可读取的文本，以下结果未复制", issues, version);
            }
            catch (Exception ex)
            {
                issues.Insert(0, ClipboardWriteError(ex));
                ReportClipboardIssues("文本未复制", issues, version);
            }
        }
        /// <summary>
        /// Builds one message from at most the first two issues, joined by the separator, and
        /// appends "…" when there are more; for example, 3 issues show two details plus "…".
        /// </summary>
        private void ReportClipboardIssues(string title, List<string> issues, int version)
        {
            var message = "";
            if (issues.Count > 0)
            {
                var details = issues.Take(2).ToArray();
                message = title + "：" + string.Join("；", details) +
                    (issues.Count > details.Length ? "…" : "");
            }
            // The version is checked again when the message would be displayed, so a stale request
            // shows nothing, and an empty issues list shows nothing either.
            Dispatcher.Invoke(() =>
            {
                if (!ClipboardRequestCurrent(version)) return;
                if (message.Length > 0) ShowMessage(message, true);
            });
        }
        private async Task ContinueWithResultsAsync(QuickResult result)
        {
            // Ignored while another operation is running.
            if (busy) return;
            StopAutoClose(true);
            var busyStarted = false;
            var replaced = false;
            try
            {
                var workflowOutputs = result.Outputs
                    .Where(output => output != null && IsWorkflowFile(output.Path)).ToList();
                // Null entries and non-workflow files are dropped; if none remain the method
                // returns without any message.
                if (workflowOutputs.Count == 0) return;
                string directory = null;
                // Temporary outputs need a lasting location before they can become inputs.
                // Cancelling the folder dialog returns before any busy state is entered.
                if (workflowOutputs.Any(output => output.Temporary))
                {
                    using (var dialog = new FolderBrowserDialog
                    {
                        Description = "部分结果尚未另存，请先选择保存位置，再继续处理。",
                        ShowNewFolderButton = true
                    })
                    {
                        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                        directory = dialog.SelectedPath;
                    }
                }
                // A snapshot of the current inputs is taken here but pushed only after success, so
                // a failed continue leaves workflowInputs unchanged.
                var previous = session.Paths.ToList();
                operationCancellation = new CancellationTokenSource();
                var token = operationCancellation.Token;
                // Set only after the token source exists, so the finally block disposes only what
                // was created.
                busyStarted = true;
                SetBusy(true);
                ShowMessage("正在准备下一次处理的文件…", false);
                var copied = await Task.Run(() =>
                {
                    var paths = new List<string>();
                    foreach (var output in workflowOutputs)
                    {
                        token.ThrowIfCancellationRequested();
                        // A single missing output aborts the whole batch through the general
                        // catch.
                        if (!File.Exists(output.Path))
                            throw new FileNotFoundException("结果文件已不存在：" + output.Name);
                        var outputPath = output.Path;
                        if (output.Temporary)
                        {
                            var name = Path.GetFileNameWithoutExtension(output.Name);
                            var extension = Path.GetExtension(output.Name);
                            // Avoids name clashes: for report.pdf the names tried are report.pdf,
                            // then "report (2).pdf", "report (3).pdf" and so on until one is free.
                            // File.Copy with overwrite false still throws if that name appears in
                            // the meantime.
                            outputPath = Path.Combine(directory, name + extension);
                            var suffix = 2;
                            while (File.Exists(outputPath))
                            {
                                outputPath = Path.Combine(
                                    directory, name + " (" + suffix + ")" + extension);
                                suffix++;
                            }
                            File.Copy(output.Path, outputPath, false);
                        }
                        // Non-temporary outputs are used in place, without copying.
                        paths.Add(outputPath);
                    }
                    token.ThrowIfCancellationRequested();
                    return paths;
                });
                // If the window closed or the operation was cancelled while copying, the session
                // is left untouched, and the finally block still clears the busy state.
                if (closed || token.IsCancellationRequested) return;
                if (scanCorrectionActive) EndScanCorrection();
                // Scan correction is ended above so that it finishes before the session's inputs
                // are replaced.
                session.SetInputFiles(copied);
                workflowInputs.Push(previous);
                ResetEffectPreview(false);
                HideParameters();
                // Undo history and the edited-retry state belong to the previous inputs, so they
                // are cleared.
                undo.Clear();
                RefreshFiles(copied);
                editedRetryPrevious = null;
                editedRetryRun = null;
                editedRetryPaths = null;
                replaced = true;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowMessage("无法继续处理：" + ex.GetBaseException().Message, true); }
            finally
            {
                // Cleanup runs only after busy state was entered. A close requested during
                // cancellation is carried out here, once the operation has ended.
                if (busyStarted)
                {
                    operationCancellation.Dispose();
                    operationCancellation = null;
                    SetBusy(false);
                    if (closeAfterCancel && !closed)
                    {
                        closeAfterCancel = false;
                        allowClose = true;
                        Close();
                    }
                }
            }
            // UI refresh runs after the finally block, so the busy state has already been cleared
            // by then.
            if (replaced && !closed)
            {
                if (LibraryOpen) HideOperationLibrary();
                RenderOperations();
                Activate();
                ShowMessage("本次结果已作为输入；点击“返回上批”可恢复之前的文件清单。", false);
            }
        }
    }
}
