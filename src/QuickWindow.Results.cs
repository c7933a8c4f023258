using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 结果行：复制结果文件或文本、继续处理结果、重试失败项，以及确认后把源文件移入回收站。
    public sealed partial class QuickWindow
    {
        // 一次处理的记录，供重试和调整参数后重试：功能、参数、每份页码范围和本次输入。
        private sealed class WorkflowRun
        {
            internal string Operation, Label, FunctionIdentity;
            internal Dictionary<string, object> Arguments;
            internal Dictionary<string, string> Ranges;
            internal List<string> Inputs;
        }

        private sealed class ClipboardTextPart
        {
            internal string Name, Text;
        }

        /// <summary>
        /// Incremented for every copy request. Only the latest version may write to the clipboard
        /// or report.
        /// </summary>
        private int clipboardRequestVersion;
        // “调整参数重试”打开的参数窗所对应的上次结果、处理记录和重试的文件。
        private QuickResult editedRetryPrevious;
        private WorkflowRun editedRetryRun;
        private List<string> editedRetryPaths;

        /// <summary>
        /// Deep copy, so edits for a retry do not change the stored run's arguments.
        /// </summary>
        private static Dictionary<string, object> CloneWorkflowArguments(Dictionary<string, object> arguments)
        {
            return arguments.ToDictionary(pair => pair.Key, pair => CloneWorkflowValue(pair.Value));
        }

        private static object CloneWorkflowValue(object value)
        {
            var map = value as IDictionary<string, object>;
            // Nested dictionaries, object arrays and object lists are copied recursively, and
            // dictionaries always come back as Dictionary. Other arrays get a shallow clone, and
            // all other values are shared.
            if (map != null) return map.ToDictionary(pair => pair.Key, pair => CloneWorkflowValue(pair.Value));
            if (value is object[]) return ((object[])value).Select(CloneWorkflowValue).ToArray();
            if (value is List<object>) return ((List<object>)value).Select(CloneWorkflowValue).ToList();
            var array = value as Array;
            return array != null ? array.Clone() : value;
        }

        private string InputTypeForPaths(IEnumerable<string> paths)
        {
            var chosen = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var kinds = session.Files.Where(file => chosen.Contains(file.Path)).Select(FavoriteFileType).Distinct(StringComparer.Ordinal).ToArray();
            // Returns "none" when no path matches a session file and "mixed" when the matches
            // differ in type. Paths outside the session are ignored.
            return kinds.Length == 0 ? "none" : kinds.Length > 1 ? "mixed" : kinds[0];
        }

        private static bool IsWorkflowFile(string path)
        {
            return QuickSession.Kind(path) != "unknown";
        }

        private void AddClipboardButtons(WrapPanel target, QuickResult result)
        {
            var copy = new ResultCopyButtons { owner = this, outputs = ResultOutputs(result) };
            copy.textOutputs = copy.outputs.Where(IsClipboardTextOutput).ToList();
            // Without outputs, neither button is added. "Copy text" appears only when there is at
            // least one TXT output.
            if (copy.outputs.Count == 0) return;
            target.Children.Add(SmallButton("复制文件", "把结果文件复制到剪贴板，可在资源管理器或聊天窗口粘贴", copy.CopyFiles));
            if (copy.textOutputs.Count > 0) target.Children.Add(SmallButton("复制文本", "复制 TXT 结果的文字内容", copy.CopyTexts));
        }

        private void AddWorkflowResultButtons(WrapPanel target, QuickResult result)
        {
            // Retry is offered only for the latest result, because only its run is kept. Failed
            // and unfinished inputs are merged without duplicates, ignoring case.
            var run = ReferenceEquals(result, lastResult) ? lastWorkflowRun : null;
            var retry = result.FailedInputs.Concat(result.UnfinishedInputs).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (run != null && retry.Count > 0)
            {
                target.Children.Add(SmallButton(result.IsAggregate ? "整组重新处理" : "重试未完成项", "按原参数重新处理失败或未完成的 " + retry.Count + " 项；已生成的结果保留", async delegate { await RetryRunAsync(run, result, retry); }));
                target.Children.Add(SmallButton("调整参数重试", "打开原参数，修改后只处理失败或未完成的项", delegate { EditFailedWorkflow(run, result, retry); }));
            }
            if (result.Outputs.Any(output => output != null && IsWorkflowFile(output.Path)))
                target.Children.Add(SmallButton("继续处理结果", "把本次结果作为新的文件清单继续处理；“返回上批”可恢复", async delegate { await ContinueWithResultsAsync(result); }));
        }

        private void AddSourceDeletionButton(WrapPanel target, QuickResult result)
        {
            // Sources already recycled are excluded, so the button disappears once none remain.
            var sources = result.DeletableSources.Where(source => !source.Deleted).ToList();
            if (sources.Count == 0) return;
            target.Children.Add(SmallButton("源文件移入回收站", "确认结果无误后，把已处理的 " + sources.Count + " 份源文件移入回收站；源文件或结果已变化时保留", async delegate { await RecycleSourcesAsync(result, sources); }));
        }

        private async Task RecycleSourcesAsync(QuickResult result, List<QuickSourceFile> sources)
        {
            if (busy) return;
            StopAutoClose(true);
            // The confirmation is shown only when the ConfirmDeleteSources setting is on.
            if (session.Settings.ConfirmDeleteSources && MessageBox.Show(this, "将 " + sources.Count + " 份源文件移入回收站？结果文件不受影响，源文件可从回收站还原。", AppName, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            operationCancellation = new CancellationTokenSource();
            SetBusy(true);
            SourceDeletionOutcome outcome = null;
            try { outcome = await QuickRecycleBin.DeleteAsync(sources, operationCancellation.Token, new Progress<QuickProgress>(UpdateProgress)); }
            catch (Exception error) { ShowMessage("源文件未移入回收站：" + error.GetBaseException().Message, true); }
            finally { SetBusy(false); operationCancellation.Dispose(); operationCancellation = null; }
            if (closed) return;
            // A close requested while deleting takes effect here, before the result row is
            // updated.
            if (closeAfterCancel) { allowClose = true; Close(); return; }
            if (outcome == null) return;
            // Only sources that were actually recycled are marked and removed from the session.
            foreach (var source in outcome.Deleted) { source.Deleted = true; session.RemoveFile(source.Path); }
            RefreshFiles(null);
            ShowResultButtons(result);
            ShowMessage(outcome.Issues.Count == 0 ? "已将 " + outcome.Deleted.Count + " 份源文件移入回收站。"
                : "已移入 " + outcome.Deleted.Count + " 份，其余保留：" + string.Join("；", outcome.Issues.Take(2).ToArray()) + (outcome.Issues.Count > 2 ? "…" : ""), outcome.Issues.Count > 0);
        }

        private static bool IsClipboardTextOutput(QuickOutput output)
        {
            // Decided by extension only, ignoring case.
            return string.Equals(Path.GetExtension(output.Path), ".txt", StringComparison.OrdinalIgnoreCase);
        }

        private static string ExistingClipboardPath(QuickOutput output)
        {
            // A full path keeps duplicate detection consistent for relative and absolute forms.
            string path = Path.GetFullPath(output.Path);
            if (!File.Exists(path)) throw new FileNotFoundException("结果文件已不存在。", path);
            return path;
        }

        private static string ClipboardOutputName(QuickOutput output)
        {
            return string.IsNullOrEmpty(output.Name) ? Path.GetFileName(output.Path) : output.Name;
        }

        // 较新的复制请求或关窗后，旧请求不再写剪贴板，也不再报告。
        private bool ClipboardRequestCurrent(int version)
        {
            return !closed && version == Volatile.Read(ref clipboardRequestVersion);
        }

        private static string ClipboardWriteError(Exception error)
        {
            return error is ExternalException ? "剪贴板正被其他程序占用，请稍后重试" : error.GetBaseException().Message;
        }

        private static string SelectWatermarkImage(QuickWindow owner)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Title = "选择水印图片", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*" };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }

        private static void ValidateImageWatermarkSelection(Dictionary<string, object> args)
        {
            string path = Convert.ToString(args["imagePath"]);
            // Rejects a missing file or a non-image, then stores the absolute path.
            if (!File.Exists(path) || QuickSession.Kind(path) != "image") throw new ArgumentException("请选择 PNG、JPG 等图片文件作为水印。");
            args["imagePath"] = Path.GetFullPath(path);
        }
    }
}
