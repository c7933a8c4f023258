/*
 * Runs a chosen document operation from the quick window. SubmitParameters checks the parameter
 * panel and then sends the request down one of three paths: the markdown workspace, a scoped
 * favorite run, or ExecuteOperation. ExecuteOperation checks whether the function is available,
 * records a WorkflowRun, and runs the session either once or file by file with each file's own
 * page range. It then merges any retry result and updates messages, usage records and result
 * buttons. When a run succeeds with nothing left to show, it may start a timer that closes the
 * window. The busy flag, operationCancellation, lastResult, lastWorkflowRun and autoCloseTimer are
 * shared with the rest of the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
        {
        /// <summary>
        /// Submits the open parameter panel. Validation failures are raised as ArgumentException
        /// and caught below, so they appear in parameterError instead of starting a run.
        /// </summary>
        private async Task SubmitParameters()
        {
            if (busy || activeOperation == null || !ParametersOpen) return;
            // The markdown workspace path returns before UpdateSubmitState, so the submit button's
            // enabled state does not gate it.
            if (markdownWorkspaceActive && parameterPageScope == null && activeSpec != null && IsMarkdownOperation(activeOperation))
            {
                await RunMarkdownWorkspaceAsync(activeOperation, activeSpec);
                return;
            }
            // UpdateSubmitState is called first so the IsEnabled check on the next line sees the
            // current input, not a stale state.
            UpdateSubmitState();
            if (submitButton == null || !submitButton.IsEnabled) return;
            try
            {
                // A page scope runs through ExecuteManagedFavorite. Arguments, edited output and
                // the draft are read before HideParameters closes the panel. Any failure goes to
                // PageFeedback because parameterError is no longer visible, and cancellation is
                // silently ignored.
                if (parameterPageScope != null)
                {
                    var scope = parameterPageScope;
                    var scopeArgs = ReadCurrentParameterArguments(true, true);
                    SaveParameterOutputIfEdited();
                    CaptureDraft();
                    HideParameters();
                    try { await ExecuteManagedFavorite(scope, scopeArgs); } catch (OperationCanceledException) { } catch (Exception ex) { PageFeedback(ex.GetBaseException().Message, true); }
                    return;
                }
                var inputs = ParameterInputPaths();
                // With a file override, a shorter input list means some of the chosen files have
                // left the list since the panel was opened.
                if (inputs.Count == 0 || parameterFileOverride != null && inputs.Count != parameterFileOverride.Count) throw new ArgumentException("要处理的文件已移出列表，请重新选择文件或从文件卡片打开参数。");
                string reason = activeSpec == null ? "没有选择功能。" : InputReason(activeSpec, ParameterInputFiles());
                if (reason.Length > 0) throw new ArgumentException(reason);
                var args = ReadCurrentParameterArguments(true, true);
                if (activeOperation == "imageWatermark") ValidateImageWatermarkSelection(args);
                Dictionary<string, string> perFile = null;
                // Separate ranges need a chip for every current input and a non-empty value for
                // each. The dictionary ignores case, and ExecuteOperation looks up each input path
                // in it.
                if (separateRanges != null && separateRanges.IsChecked == true)
                {
                    if (ParameterInputPaths().Any(path => !fileRangeChips.ContainsKey(FileRangeKey(path)))) throw new ArgumentException("文件选择已变化，请重新选择此操作并填写每份的页码范围。");
                    perFile = ParameterInputPaths().ToDictionary(path => path, path => ReadFileRangeInput(InputChip(path)), StringComparer.OrdinalIgnoreCase);
                    if (perFile.Any(item => string.IsNullOrEmpty(item.Value))) throw new ArgumentException("请填写每份文件的页码范围；需要全部页时填 all。");
                }
                SaveParameterOutputIfEdited();
                parameterError.Visibility = Visibility.Collapsed;
                CaptureDraft();
                // The retry context is read and cleared before the await, so a later submission
                // cannot reuse the same retry.
                var previousRetry = editedRetryPrevious;
                var workflowRetry = editedRetryRun;
                editedRetryPrevious = null; editedRetryRun = null;
                // Input paths are passed only when a file override exists; otherwise
                // ExecuteOperation falls back to the current selection.
                await ExecuteOperation(activeOperation, activeLabel, args, perFile, parameterFileOverride == null ? null : inputs, previousRetry, workflowRetry, activeSpec);
            }
            catch (Exception ex)
            {
                // Switches away from the output tab unless an output error is already showing
                // there, so that error stays visible.
                if (parameterOutputError == null || parameterOutputError.Visibility != Visibility.Visible) SelectParameterOutputTab(false);
                parameterError.Text = ex.GetBaseException().Message;
                parameterError.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Runs one operation and presents its outcome. previousResult and retryRun are non-null
        /// only for retries; they change the arguments used and how the results are merged.
        /// </summary>
        private async Task ExecuteOperation(string operation, string label, Dictionary<string, object> args, Dictionary<string, string> perFile, IEnumerable<string> inputsOverride, QuickResult previousResult, WorkflowRun retryRun, Op invokedSpec = null)
        {
            if (busy) return;
            StopAutoClose(true);
            var spec = invokedSpec ?? Find(operation);
            string reason = InputReason(spec);
            if (IsOperationRecycled(OperationIdentity(spec))) { ShowMessage("此功能已移入回收站，请恢复后再使用。", true); return; }
            string functionUnavailable = GetPresetFunctionUnavailableReason(spec);
            if (functionUnavailable.Length > 0) { ShowMessage(functionUnavailable, true); return; }
            // The selection-based reason only blocks runs without explicit inputs. Overridden
            // inputs were already checked by the caller.
            if (inputsOverride == null && reason.Length > 0) { ShowMessage(reason, true); return; }
            bool parameterWindowVisible = ParametersOpen;
            var inputs = (inputsOverride ?? SelectedPaths()).ToList();
            // A fresh scan run is redirected to StartScanBatchAsync unless the arguments carry a
            // true scanManualConfirmed flag. Retries never take this branch.
            if (IsScanOperation(operation) && previousResult == null && retryRun == null && !(args.TryGetValue("scanManualConfirmed", out object confirmed) && Convert.ToBoolean(confirmed))) { await StartScanBatchAsync(spec, args, inputs); return; }
            // Retries carry the image-group checkpoint and folder-grouping snapshot over from the
            // earlier arguments. Fresh runs drop those keys, but may reuse the grouping from a
            // scan correction whose operation and paths match exactly.
            if (previousResult != null) { ImageGroupResume.CopyCheckpoint(previousResult.Arguments, args); QuickSession.CopyFolderGroupingSnapshot(previousResult.Arguments, args); }
            else { args.Remove("__imageGroupResume"); args.Remove("workbenchFolderGroups"); if (retryRun == null && IsScanOperation(operation) && scanCorrectionActive && scanOperation != null && scanOperation.Key == operation && scanArguments != null && inputs.SequenceEqual(scanPaths, StringComparer.OrdinalIgnoreCase)) QuickSession.CopyFolderGroupingSnapshot(scanArguments, args); }
            // For retries the output scope stays the workflow's original inputs, not the possibly
            // smaller retry set.
            args["workbenchOutputScope"] = (retryRun == null ? inputs : retryRun.Inputs).ToArray();
            // recursive is read from the checkbox only on fresh runs, so retries keep the value
            // they were first run with.
            if (previousResult == null && retryRun == null) args["recursive"] = recursive.IsChecked == true;
            // The workflow record is built from args as they are at this point, before the
            // per-file loop merges checkpoints into args.
            var workflowRun = new WorkflowRun { Operation = operation, Label = label, FunctionIdentity = OperationIdentity(spec), Arguments = CloneWorkflowArguments(args), Ranges = perFile == null ? null : new Dictionary<string, string>(perFile, StringComparer.OrdinalIgnoreCase), Inputs = retryRun == null ? inputs.ToList() : retryRun.Inputs.ToList() };
            resultInteraction = false;
            // A new token source is created for each run and disposed in the finally block, which
            // also clears busy.
            operationCancellation = new CancellationTokenSource();
            var cancellation = operationCancellation.Token;
            SetBusy(true);
            ShowMessage(label + "，正在准备…", false);
            resultPanel.Visibility = Visibility.Collapsed;
            QuickResult result;
            try
            {
                var progress = new Progress<QuickProgress>(UpdateProgress);
                if (perFile == null) result = await session.ExecuteAsync(operation, args, inputs, progress, cancellation);
                else
                {
                    // Per-file mode builds a non-aggregate result by hand and fills it from one
                    // session call per input.
                    result = new QuickResult { Operation = operation, Arguments = CloneWorkflowArguments(args), InputPaths = inputs.ToList(), IsAggregate = false };
                    var details = new List<object>();
                    result.Details = details;
                    for (int index = 0; index < inputs.Count; index++)
                    {
                        // Checked before each file, so when cancelled the current file and every
                        // later one are listed as unfinished.
                        if (cancellation.IsCancellationRequested) { result.Cancelled = true; result.UnfinishedInputs.AddRange(inputs.Skip(index)); break; }
                        string input = inputs[index];
                        // Each file gets its own copy of args, with pages set from its range or
                        // "all" when blank.
                        string pages; var fileArgs = new Dictionary<string, object>(args); fileArgs["pages"] = perFile.TryGetValue(input, out pages) && !string.IsNullOrWhiteSpace(pages) ? pages : "all";
                        int progressIndex = index;
                        // Maps file progress onto the whole batch: with 3 files, index 1 at 50
                        // percent gives (100 + 50) / 3 = 50, shown as "2/3 · message".
                        var fileProgress = new Progress<QuickProgress>(p => UpdateProgress(new QuickProgress { Percent = (progressIndex * 100 + p.Percent) / inputs.Count, Message = (progressIndex + 1) + "/" + inputs.Count + " · " + p.Message }));
                        var fileResult = await session.ExecuteAsync(operation, fileArgs, new[] { input }, fileProgress, cancellation);
                        if (fileResult.Details != null) details.Add(fileResult.Details);
                        // The checkpoint is merged into args as well, so the next file's fileArgs
                        // copy carries it forward.
                        ImageGroupResume.MergeCheckpoint(fileResult.Arguments, result.Arguments); ImageGroupResume.MergeCheckpoint(fileResult.Arguments, args);
                        if (fileResult.Outputs != null) result.Outputs.AddRange(fileResult.Outputs); if (fileResult.SkippedOutputs != null) result.SkippedOutputs.AddRange(fileResult.SkippedOutputs); if (fileResult.Warnings != null) result.Warnings.AddRange(fileResult.Warnings); if (fileResult.DeletableSources != null) result.DeletableSources.AddRange(fileResult.DeletableSources);
                        result.FailedInputs.AddRange(fileResult.FailedInputs); result.UnfinishedInputs.AddRange(fileResult.UnfinishedInputs);
                        // A cancelled file stops the loop. Only the inputs after it are added
                        // here, since the file's own unfinished entries came from fileResult.
                        if (fileResult.Cancelled) { result.Cancelled = true; result.UnfinishedInputs.AddRange(inputs.Skip(index + 1)); break; }
                        // Errors are joined with new lines and the loop keeps going, so one bad
                        // file does not stop the rest.
                        if (!string.IsNullOrWhiteSpace(fileResult.Error)) result.Error = string.IsNullOrWhiteSpace(result.Error) ? fileResult.Error : result.Error + Environment.NewLine + fileResult.Error;
                    }
                }
            }
            catch (OperationCanceledException) { result = new QuickResult { Cancelled = true, Operation = operation, Arguments = CloneWorkflowArguments(args), InputPaths = inputs.ToList(), UnfinishedInputs = inputs.ToList() }; }
            catch (Exception ex) { result = new QuickResult { Error = ex.GetBaseException().Message, Operation = operation, Arguments = CloneWorkflowArguments(args), InputPaths = inputs.ToList(), FailedInputs = inputs.ToList() }; }
            finally { SetBusy(false); operationCancellation.Dispose(); operationCancellation = null; }
            // If the window closed during the await, no UI is updated.
            if (closed)
            {
                return;
            }
            // A close requested while the run was in progress happens now; allowClose is set so
            // Close goes through.
            if (closeAfterCancel)
            {
                allowClose = true;
                Close();
                return;
            }
            // Retry results are merged into the earlier result before anything is shown.
            if (previousResult != null) result = MergeWorkflowRetry(previousResult, result, inputs);
            // A blank check that finishes opens its own results view instead of the usual message.
            if (operation == "blankCheck" && !result.Cancelled)
            {
                lastResult = result; lastWorkflowRun = workflowRun; ShowResultButtons(result);
                if (parameterWindowVisible) HideParameters();
                OpenBlankCheckResults(result);
                return;
            }
            if (IsCompactMode && !markdownWorkspaceActive)
            {
                lastResult = result;
                lastWorkflowRun = workflowRun;
                if (!result.Cancelled && string.IsNullOrWhiteSpace(result.Error))
                {
                    Op recordSpec = spec;
                    // Separate-mode image conversion of a non-preset function is recorded as a
                    // "separate" variant of the same key.
                    if (!IsPresetFunction(spec) && operation == "imagesToPdf" && args.ContainsKey("mode") && Convert.ToString(args["mode"]) == "separate")
                        recordSpec = new Op(spec.Key, label, spec.Group, spec.Kind, spec.Parameters) { Variant = "separate" };
                    RecordOperationUsage(recordSpec, InputTypeForPaths(inputs));
                }
                TryFinishCompactOperation(result);
                return;
            }
            // Files are refreshed before lastResult is set, using the current selection.
            RefreshFiles(SelectedPaths());
            lastResult = result;
            lastWorkflowRun = workflowRun;
            int count = result.Outputs == null ? 0 : result.Outputs.Count;
            int skipped = result.SkippedOutputs == null ? 0 : result.SkippedOutputs.Count;
            // Message order: cancellation first, then error, then success with the output and
            // skipped counts.
            if (result.Cancelled) ShowMessage("已取消" + (count > 0 ? "，已保留 " + count + " 项结果。" : "。"));
            else if (!string.IsNullOrWhiteSpace(result.Error)) ShowMessage(result.Error + (count > 0 ? " 已保留 " + count + " 项结果。" : ""), true);
            else ShowMessage("已完成 · 生成 " + count + " 项" + (skipped > 0 ? "，同名跳过 " + skipped + " 项" : "") + "。");
            // All warnings are joined into the hint. Its height is capped at 44 and the tooltip
            // shows the full text.
            hint.Text = result.Warnings != null && result.Warnings.Count > 0 ? string.Join("\n", result.Warnings.ToArray()) : "";
            hint.MaxHeight = 44; hint.ToolTip = hint.Text; hint.Visibility = hint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowResultButtons(result);
            // Errors are repeated in the parameter panel if it was open when the run started.
            if (parameterWindowVisible && !string.IsNullOrWhiteSpace(result.Error) && parameterError != null)
            {
                parameterError.Text = result.Error;
                parameterError.Visibility = Visibility.Visible;
            }
            // Only clean, uncancelled runs record usage, refresh the lists and close the parameter
            // and library panels.
            if (!result.Cancelled && string.IsNullOrWhiteSpace(result.Error))
            {
                Op recordSpec = spec;
                if (!IsPresetFunction(spec) && operation == "imagesToPdf" && args.ContainsKey("mode") && Convert.ToString(args["mode"]) == "separate") recordSpec = new Op(spec.Key, label, spec.Group, spec.Kind, spec.Parameters) { Variant = "separate" };
                RecordOperationUsage(recordSpec, InputTypeForPaths(inputs));
                RenderOperations();
                RefreshFavoritesBar();
                if (parameterWindowVisible)
                {
                    HideParameters();
                    if (LibraryOpen) HideOperationLibrary();
                    Activate();
                }
            }
            // If compact finishing handles the result, no auto-close timer is started.
            if (!markdownWorkspaceActive && TryFinishCompactOperation(result)) return;
            // Auto-close needs a clean run with no warnings, a parameter panel that was not open,
            // and keepOpen unchecked.
            if (!markdownWorkspaceActive && !parameterWindowVisible && !result.Cancelled && string.IsNullOrWhiteSpace(result.Error) && (result.Warnings == null || result.Warnings.Count == 0) && keepOpen.IsChecked != true)
            {
                // Stored in autoCloseTimer so StopAutoClose or a later run can replace it.
                var completionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
                autoCloseTimer = completionTimer;
                EventHandler completionTick = null;
                completionTick = delegate(object sender, EventArgs e)
                {
                    completionTimer.Stop();
                    completionTimer.Tick -= completionTick;
                    // A timer that has since been replaced does nothing.
                    if (!ReferenceEquals(autoCloseTimer, completionTimer)) return;
                    StopAutoClose(false);
                    // Any visible owned window other than the parameter window keeps the quick
                    // window open.
                    bool hasVisibleWindow = OwnedWindows.Cast<Window>().Any(window => window.IsVisible && !ReferenceEquals(window, parameterWindow));
                    if (!markdownWorkspaceActive && !busy && !resultInteraction && !hasVisibleWindow && keepOpen.IsChecked != true)
                    {
                        // TryPrepareResultAutomaticClose can still veto the close.
                        if (!TryPrepareResultAutomaticClose(result)) return;
                        allowClose = true;
                        Close();
                    }
                };
                completionTimer.Tick += completionTick;
                completionTimer.Start();
            }
        }
        }
}
