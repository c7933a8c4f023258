/*
 * Runs page-level work for the session: a page-sequence pass over a whole PDF, an operation
 * applied to a chosen list of pages, and a single-page effect preview. Each entry point links the
 * caller's token with the session's lifetime token, waits on a semaphore (executionGate for runs,
 * previewGate for previews), makes a scratch task directory, and hands a context from Context to
 * the engine chosen by Engine. Files the engine reports must lie inside that scratch directory.
 * Each one is published once and added to readableResults under the gate lock. The two run methods
 * record errors and cancellation on the returned QuickResult instead of throwing, and delete
 * scratch unless a temporary output was kept there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench {
    public sealed partial class QuickSession : IDisposable {
        /// <summary>
        /// Executes "pageSequence" with args as one aggregate job anchored on an existing PDF.
        /// Every input starts in UnfinishedInputs, and MarkInputGroup is called with false on
        /// success or true on error.
        /// </summary>
        public async Task<QuickResult> RunAggregateOperationAsync(
            string anchor,
            Dictionary<string, object> args,
            List<string> inputs,
            QuickSettings settings,
            CancellationToken cancellation,
            IProgress<QuickProgress> progress) {

            var result = new QuickResult {
                Operation = "pageSequence",
                Arguments = CloneMap(args),
                IsAggregate = true,
                InputPaths = inputs.ToList(),
                UnfinishedInputs = inputs.ToList()
            };

            // These are declared outside the try so the finally block can see them. gateAcquired
            // keeps Release from running when WaitAsync threw, which would otherwise add a slot
            // the semaphore never handed out.
            Action<string> warn = null;
            bool gateAcquired = false;
            string temporary = null;
            // The linked token fires when either the caller cancels or the session lifetime ends,
            // so disposal also stops a running job.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token)) {
                try {
                    await executionGate.WaitAsync(linked.Token).ConfigureAwait(false);
                    gateAcquired = true;
                    // Catches a cancellation that arrives just after the gate was granted, before
                    // any files are created.
                    linked.Token.ThrowIfCancellationRequested();
                    if (!File.Exists(anchor) || Kind(anchor) != "pdf") {
                        throw new ArgumentException("页面整理的输出来源必须是现有 PDF。");
                    }
                    if (settings.OutputMode == "directory" && string.IsNullOrWhiteSpace(settings.OutputDirectory)) {
                        throw new ArgumentException("请先选择输出文件夹。");
                    }
                    temporary = CreateTaskDirectory("operation");
                    // The anchor and every input count as originals, compared case-insensitively,
                    // and Publish receives this set.
                    var originals = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase) { anchor };
                    var published = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Collects warnings for the result and drops exact repeats, so a message
                    // reported twice appears once.
                    warn = delegate(string message) {
                        if (!result.Warnings.Contains(message)) {
                            result.Warnings.Add(message);
                        }
                    };
                    // Negative progress is clamped to 0 here. The second callback runs for each
                    // file the engine generates.
                    var context = Context(temporary, linked.Token, delegate(int percent, string message) {
                        Report(progress, Math.Max(0, percent), message);
                    }, delegate(string generated) {
                        string full = Path.GetFullPath(generated);
                        // A generated path outside this job's scratch directory aborts the job
                        // rather than being published.
                        if (!Within(temporary, full)) {
                            throw new InvalidDataException("处理结果不在本次任务目录内。");
                        }
                        // The same file reported twice is published only once.
                        if (!published.Add(full)) {
                            return;
                        }
                        try {
                            var output = Publish(full, anchor, "pageSequence", 1, settings, originals, linked.Token);
                            result.Outputs.Add(output);
                            lock (gate) { readableResults.Add(output.Path); }
                        } catch (Exception error) {
                            // If publishing fails but a non-empty file exists, it is kept as a
                            // temporary output. That also stops the finally block from deleting
                            // scratch, so the file stays readable. The rethrown IOException ends
                            // the engine run and lands in the catch below.
                            if (File.Exists(full) && new FileInfo(full).Length > 0) {
                                result.Outputs.Add(Output(full, true, "temporary"));
                                lock (gate) { readableResults.Add(full); }
                            }
                            throw new IOException("结果未能全部保存，已完成文件会保留：" + error.GetBaseException().Message, error);
                        }
                    }, warn);
                    Engine(context, settings).Execute("pageSequence", args, context);
                    MarkInputGroup(result, inputs, false);
                    Report(progress, 100, "页面整理完成");
                } catch (OperationCanceledException) {
                    result.Cancelled = true;
                } catch (Exception error) {
                    // Any failure raised while cancellation is pending is treated as cancellation,
                    // not as an error.
                    if (linked.IsCancellationRequested) {
                        result.Cancelled = true;
                    } else {
                        result.Error = error.GetBaseException().Message;
                        MarkInputGroup(result, inputs, true);
                    }
                } finally {
                    // Scratch is deleted only when no temporary output points into it. A failed
                    // delete becomes a warning, not an error.
                    if (temporary != null && !result.Outputs.Any(output => output.Temporary) && !DeleteScratch(temporary, "operation-")) {
                        result.Warnings.Add("本次任务临时目录尚未能清理：" + temporary);
                    }
                    if (gateAcquired) { executionGate.Release(); }
                }
            }
            return result;
        }

        /// <summary>
        /// Works in two stages. First "pageSequence" assembles the selected pages, in the given
        /// order, into one PDF under "selected". Then the requested operation runs on that PDF and
        /// writes into "results". Progress is split so that stage one covers 0–25 and stage two
        /// covers 25–100.
        /// </summary>
        private async Task<QuickResult> RunSelectedPagesOperationAsync(
            string operation,
            Dictionary<string, object> args,
            List<QuickPageRef> copied,
            string anchor,
            QuickSettings settings,
            ExecutionOutputPolicy policy,
            CancellationToken cancellation,
            IProgress<QuickProgress> progress) {

            // Source files as distinct full paths, compared case-insensitively, keeping the order
            // in which they first appear.
            var inputs = copied.Select(page => Path.GetFullPath(page.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var result = new QuickResult {
                Operation = operation,
                Arguments = CloneMap(args),
                InputPaths = inputs.ToList(),
                UnfinishedInputs = inputs.ToList(),
                IsAggregate = true
            };
            Action<string> warn = null;
            bool gateAcquired = false;
            string temporary = null;
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token)) {
                try {
                    await executionGate.WaitAsync(linked.Token).ConfigureAwait(false);
                    gateAcquired = true;
                    linked.Token.ThrowIfCancellationRequested();
                    BeginOcrBatch(linked.Token, settings.OcrEngine);
                    // Only operations with an entry in Labels are accepted.
                    if (!Labels.ContainsKey(operation)) { throw new ArgumentException("不支持的页面操作。"); }
                    if (!File.Exists(anchor) || Kind(anchor) != "pdf") { throw new IOException("当前 PDF 已缺失，请重新选择页面来源。"); }
                    if (settings.OutputMode == "directory" && string.IsNullOrWhiteSpace(settings.OutputDirectory)) { throw new ArgumentException("请选择输出目录。"); }
                    temporary = CreateTaskDirectory("operation");
                    string selected = Path.Combine(temporary, "selected");
                    string outputDirectory = Path.Combine(temporary, "results");
                    Directory.CreateDirectory(selected);
                    Directory.CreateDirectory(outputDirectory);
                    warn = message => { if (!result.Warnings.Contains(message)) { result.Warnings.Add(message); } };
                    // Each page becomes a map carrying its file, page number, rotation, paper and
                    // password. A null paper or password becomes an empty string.
                    var orderedPages = copied.Select(page => (object)new Dictionary<string, object> {
                        { "path", page.Path },
                        { "page", page.Page },
                        { "rotation", page.Rotation },
                        { "paper", page.Paper ?? "" },
                        { "password", page.Password ?? "" }
                    }).ToList();
                    var extraction = new Dictionary<string, object> {
                        { "paths", inputs.ToArray() },
                        { "pageOrder", orderedPages }
                    };
                    // Stage-one progress is divided by 4, so an engine value of 80 shows as 20. No
                    // generated callback is passed here; the single output is read from the
                    // returned map instead.
                    var preparationContext = Context(selected, linked.Token, (percent, message) => Report(
                        progress, Math.Max(0, percent) / 4, "准备选中页 · " + message), null, warn);
                    Dictionary<string, object> extracted = AsMap(Engine(preparationContext, settings).Execute("pageSequence", extraction, preparationContext));
                    object extractedOutputs;
                    // Exactly one output is required. Zero outputs, or several, mean the selection
                    // did not become one PDF.
                    if (!extracted.TryGetValue("outputs", out extractedOutputs) || Values(extractedOutputs).Count != 1) {
                        throw new IOException("选中页未能组成完整 PDF。");
                    }
                    string prepared = Convert.ToString(Values(extractedOutputs)[0], Inv);
                    // The prepared file must exist and lie inside the "selected" folder before it
                    // is used as the input for stage two.
                    if (!Within(selected, prepared) || !File.Exists(prepared)) { throw new IOException("选中页准备失败。"); }

                    var originals = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase) { anchor };
                    var published = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Prefix increment gives the first published output index 1, the next 2, and
                    // so on. A skipped output still uses up an index.
                    int outputIndex = 0;
                    Action<string> onGenerated = generated => {
                        string full = Path.GetFullPath(generated);
                        if (!Within(outputDirectory, full)) { throw new InvalidDataException("处理结果不在本次任务目录内。"); }
                        if (!published.Add(full)) { return; }
                        try {
                            var output = Publish(full, anchor, operation, ++outputIndex, settings, originals, linked.Token, policy);
                            // A "skipped" status, as decided by Publish under the output policy,
                            // goes to SkippedOutputs with a warning instead of to Outputs. Its
                            // path is still added to readableResults.
                            if (output.Status == "skipped") {
                                result.SkippedOutputs.Add(output);
                                warn("跳过已有同名文件：" + output.Name);
                            } else {
                                result.Outputs.Add(output);
                            }
                            lock (gate) { readableResults.Add(output.Path); }
                        } catch (Exception error) when (!(error is OperationCanceledException)) {
                            if (File.Exists(full) && new FileInfo(full).Length > 0) {
                                result.Outputs.Add(Output(full, true, "temporary"));
                                lock (gate) { readableResults.Add(full); }
                            }
                            throw new IOException("结果未能全部保存，已完成文件会保留：" + error.GetBaseException().Message, error);
                        }
                    };
                    var context = Context(outputDirectory, linked.Token, (percent, message) => Report(
                        progress, percent < 0 ? percent : 25 + percent * 3 / 4, message), onGenerated, warn);
                    // Arguments are copied and redirected to the prepared PDF alone. Its password
                    // entries are emptied because the per-page passwords were already given during
                    // preparation.
                    var normalized = CloneMap(args);
                    normalized["paths"] = new[] { prepared };
                    normalized["path"] = prepared;
                    normalized["password"] = "";
                    normalized["passwordByFile"] = new Dictionary<string, object> { { prepared, "" } };
                    // "convertToPdf" is carried out by the engine's "extract" operation on the
                    // prepared PDF.
                    string engineOperation = operation == "convertToPdf" ? "extract" : operation;
                    Dictionary<string, object> processed = AsMap(Engine(context, settings).Execute(engineOperation, normalized, context));
                    object outputs;
                    // Returned outputs also go through onGenerated. Files already reported through
                    // the context callback are ignored by the published set.
                    if (processed.TryGetValue("outputs", out outputs)) {
                        foreach (object output in Values(outputs)) { onGenerated(Convert.ToString(output, Inv)); }
                    }
                    object warnings;
                    if (processed.TryGetValue("warnings", out warnings)) {
                        foreach (object message in Values(warnings)) { warn(Convert.ToString(message, Inv)); }
                    }
                    object details;
                    if (processed.TryGetValue("details", out details)) { result.Details = details; }
                    MarkInputGroup(result, inputs, false);
                    Report(progress, 100, "选中页处理完成");
                } catch (OperationCanceledException) {
                    result.Cancelled = true;
                } catch (Exception error) {
                    result.Error = error.GetBaseException().Message;
                    MarkInputGroup(result, inputs, true);
                } finally {
                    if (temporary != null && !result.Outputs.Any(output => output.Temporary) && !DeleteScratch(temporary, "operation-")) {
                        result.Warnings.Add("本次临时目录尚未能清理：" + temporary);
                    }
                    if (gateAcquired) { executionGate.Release(); }
                }
            }
            return result;
        }

        /// <summary>
        /// Renders a preview of operation's effect on one page at the given width and returns the
        /// image path. The scratch directory is registered through RegisterPreview and kept only on
        /// success. Unlike the run methods, failures here propagate to the caller.
        /// </summary>
        public async Task<string> PreparePagePreviewAsync(
            string operation,
            Dictionary<string, object> args,
            QuickSettings settings,
            string path,
            int page,
            int width,
            CancellationToken cancellation) {

            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token)) {
                bool gateAcquired = false;
                bool kept = false;
                string temporary = null;
                try {
                    await previewGate.WaitAsync(linked.Token).ConfigureAwait(false);
                    gateAcquired = true;
                    temporary = CreateTaskDirectory("preview");
                    var context = Context(temporary, linked.Token, null, null, null);
                    string result = Engine(context, settings).PreviewEffect(operation, args, path, page, width, context);
                    // The image must be inside this preview's scratch folder and be non-empty, or
                    // the preview counts as failed.
                    if (!Within(temporary, result) || !File.Exists(result) || new FileInfo(result).Length == 0) {
                        throw new IOException("效果预览图片未生成。");
                    }
                    // A cancellation that arrives during rendering throws here, so the image is
                    // never registered and the finally block deletes it.
                    linked.Token.ThrowIfCancellationRequested();
                    RegisterPreview(temporary);
                    // Marks the directory as handed over, so the finally block leaves it in place.
                    kept = true;
                    return result;
                } finally {
                    if (!kept && temporary != null) {
                        DeleteScratch(temporary, "preview-");
                    }
                    if (gateAcquired) {
                        previewGate.Release();
                    }
                }
            }
        }
    }
}
