/*
 * Runs one quick operation over the chosen paths and turns the run into a QuickResult. It waits on
 * a shared execution gate, expands the selection into input files (flat or grouped per folder),
 * splits them into groups, and runs each group through the engine or a dedicated copy or scan path
 * inside its own scratch subdirectory. Every file a group reports is published out of that
 * subdirectory exactly once. A failing group is recorded and the loop moves on, while cancellation
 * or a run-level error ends the run but keeps what was already published. Sources become deletable
 * only after their group produced fresh, hashed outputs, and the finally block cleans scratch
 * space and releases the gate.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PdfWorkbench
{
    public sealed partial class QuickSession : IDisposable
    {
        /// <summary>
        /// Ordinary failures do not escape as exceptions: they land in Error and Warnings, and
        /// cancellation sets Cancelled. The caller's args map is changed too, because the
        /// folder-group snapshot key is either written into it or removed from it.
        /// </summary>
        private async Task<QuickResult> ExecuteAsync(string operation, Dictionary<string, object> args, string[] chosen, QuickSettings settings, Action<int,string> progress, CancellationToken cancellation)
        {
            bool foldersGroupByFolder = FolderGroupingApplies(operation, args);
            // merge and duplexMerge always combine everything into one output. imagesToPdf and
            // scanEnhancePdf combine unless mode is "separate", and a missing mode counts as
            // "merge". For example, imagesToPdf with mode "separate" gives one group per image.
            bool aggregate = operation == "merge" || operation == "duplexMerge" || ((operation == "imagesToPdf" || operation == "scanEnhancePdf") && StringValue(args, "mode", "merge") != "separate");
            // Folder grouping overrides aggregation here, because each folder then becomes its own
            // group.
            var result = new QuickResult { Operation = operation, Arguments = CloneMap(args), IsAggregate = aggregate && !foldersGroupByFolder };
            // These provisional lists come from the raw selection, deduplicated
            // case-insensitively, so the result still names paths if expansion throws; both lists
            // are replaced after expansion.
            result.InputPaths.AddRange(chosen.Distinct(StringComparer.OrdinalIgnoreCase));
            result.UnfinishedInputs.AddRange(result.InputPaths);
            var details = new List<object>();
            result.Details = details;
            bool executionGateAcquired = false;
            string temporaryDirectory = null;
            // The linked token fires on either the caller's cancellation or the end of the session
            // lifetime.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            try
            {
                // The flag is set only after WaitAsync returns, so a cancelled wait never leads
                // the finally block to release a gate it does not hold.
                await executionGate.WaitAsync(linked.Token).ConfigureAwait(false);
                executionGateAcquired = true;
                linked.Token.ThrowIfCancellationRequested();
                BeginOcrBatch(linked.Token, settings.OcrEngine);
                // The operation is checked after the gate is acquired, so an unknown operation
                // surfaces through the general catch as result.Error.
                if (!Labels.ContainsKey(operation)) throw new ArgumentException("不支持的操作：" + operation);
                Action<string> warn = text => result.Warnings.Add(text);
                List<QuickInputGroup> folderGroups = foldersGroupByFolder ? BuildFolderInputGroups(chosen, args, operation, warn, linked.Token) : null;
                // Folder groups are flattened into the input list; otherwise the selection is
                // expanded, with "recursive" defaulting to false.
                List<string> inputs = folderGroups != null ? folderGroups.SelectMany(group => group.Paths).ToList() : ExpandInputs(chosen, BooleanValue(args, "recursive", false), operation, warn, linked.Token);
                if (!MarkdownFeatureEnabled && (operation == "markdownPdf" || operation == "markdownImages" || inputs.Any(path => Kind(path) == "markdown"))) throw new InvalidOperationException("Markdown 功能已关闭，可在设置的功能管理中开启。");
                if (folderGroups != null)
                {
                    // An existing snapshot is retained against the new groups only when no chosen
                    // path is a directory and args already holds a non-null one; otherwise the
                    // groups are captured afresh. Both maps then carry the same snapshot object.
                    object snapshot = !chosen.Any(Directory.Exists) && args.TryGetValue(FolderGroupSnapshotKey, out var existing) && existing != null ? RetainFolderInputGroupSnapshot(existing, folderGroups) : CaptureFolderInputGroups(folderGroups);
                    args[FolderGroupSnapshotKey] = snapshot;
                    result.Arguments[FolderGroupSnapshotKey] = snapshot;
                }
                else { args.Remove(FolderGroupSnapshotKey); result.Arguments.Remove(FolderGroupSnapshotKey); }
                result.InputPaths = inputs.ToList();
                result.UnfinishedInputs = inputs.ToList();

                // Selected missing inputs remain visible as blocking rows; they are
                // intentionally retained even though no result can be produced.
                foreach (string missing in chosen.Where(p => !File.Exists(IoPath(p)) && !Directory.Exists(IoPath(p))).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Each missing path is added to InputPaths and FailedInputs at most once, and
                    // its message is appended to Error on a new line.
                    if (!result.InputPaths.Contains(missing, StringComparer.OrdinalIgnoreCase)) result.InputPaths.Add(missing);
                    if (!result.FailedInputs.Contains(missing, StringComparer.OrdinalIgnoreCase)) result.FailedInputs.Add(missing);
                    result.Error += (result.Error.Length == 0 ? "" : Environment.NewLine) + "找不到输入文件：" + Path.GetFileName(missing);
                }
                // This throw comes after the missing paths are recorded, so the result still lists
                // them.
                if (inputs.Count == 0) throw new InvalidDataException("没有适用于“" + Labels[operation] + "”的文件。");
                if (settings.OutputMode == "directory" && string.IsNullOrWhiteSpace(settings.OutputDirectory)) throw new ArgumentException("请先选择输出文件夹。");

                // Publish receives the inputs together with the policy's source scope, so outputs
                // can be checked against every original source.
                var originalInputs = new HashSet<string>(inputs, StringComparer.OrdinalIgnoreCase);
                originalInputs.UnionWith(settings.OutputPolicy.SourceScope);
                // The groups are the folder groups, one group holding all inputs, or one group per
                // input. Example: three PDFs give three groups for a per-file operation and one
                // group for merge.
                var groups = folderGroups != null
                    ? folderGroups.Select(group => group.Paths).ToList()
                    : aggregate ? new List<List<string>> { inputs } : inputs.Select(p => new List<string> { p }).ToList();
                temporaryDirectory = CreateTaskDirectory("operation");
                for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    List<string> group = groups[groupIndex];
                    // Each group works in a four-digit numbered subfolder, so group 7 uses "0007",
                    // which keeps groups' files apart.
                    string temp = Path.Combine(temporaryDirectory, groupIndex.ToString("D4", Inv));
                    Directory.CreateDirectory(IoPath(temp));

                    // Capture representative details before merge/enhancement can mutate inputs.
                    var capturedSources = group.Select(QuickSourceFile.Capture).Where(source => source != null).ToList();
                    // These counts mark where this group's additions begin; the deletion check
                    // later compares against them.
                    int successfulOutputsBeforeGroup = result.Outputs.Count, skippedOutputsBeforeGroup = result.SkippedOutputs.Count;
                    // The first path stands for the whole group in labels, naming, passwords for
                    // publishing and format detection.
                    string input = group[0]; int outputIndex = 0; string groupName = folderGroups == null ? null : folderGroups[groupIndex].OutputName; string groupDirectory = folderGroups == null ? null : folderGroups[groupIndex].SourceDirectory; var published = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var publicationReceipts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); bool groupFailed = false, reusedImageGroups = false;
                    int completedGroupsBeforeAttempt = groupIndex;
                    Action<int,string> groupProgress = (value, label) => {
                        if (completedGroupsBeforeAttempt >= 0 && groups.Count > 0)
                            value = value < 0 ? -1 : Math.Min(99, (int)Math.Floor(((completedGroupsBeforeAttempt * 100.0) + Math.Min(100, Math.Max(0, value))) / groups.Count));
                        progress(value, label);
                    };
                    // Each output the engine hands back is published once, however often it is reported.
                    JobContext context = null;
                    // This maps a normalized scratch path to its published path, or to null when
                    // it was skipped, so repeated reports return the first outcome.
                    var emitted = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    Action<string> groupAddOutput = text => {
                        if (!string.IsNullOrWhiteSpace(text)) context.PublishedOutputPath(text);
                    };
                    // Publishes one scratch file. It refuses paths outside this group's
                    // subdirectory and numbers outputs as GlobalIndex + per-group index + 1, so
                    // the second output of a group with GlobalIndex 0 gets 2.
                    string PublishOutput(string path, QuickSettings publishSettings, string source, int index, string name, List<string> sources, int globalIndex, string directory)
                    {
                        string full = Path.GetFullPath(path);
                        if (!Within(temp, full)) throw new InvalidDataException("处理结果不在本次任务目录内。");
                        try
                        {
                            QuickOutput output = Publish(full, source, operation, globalIndex + index + 1, publishSettings, originalInputs, linked.Token, publishSettings.OutputPolicy, name, directory);
                            lock (gate) readableResults.Add(output.Path);
                            // A skipped publication is recorded and warned about, and null tells
                            // callers that nothing new was produced.
                            if (output.Status == "skipped") { result.SkippedOutputs.Add(output); warn("跳过已有同名文件：" + output.Name); return null; }
                            result.Outputs.Add(output);
                            // Captured sources in this group's source list point at the published
                            // file, which the deletion check later matches against destinations.
                            foreach (QuickSourceFile captured in capturedSources) if (sources.Contains(captured.Path, StringComparer.OrdinalIgnoreCase)) captured.OutputPath = output.Path;
                            return output.Path;
                        }
                        catch (Exception error) when (!(error is OperationCanceledException))
                        {
                            // A non-empty scratch file that failed to publish is kept as a
                            // temporary output. This also stops the finally block from deleting
                            // the scratch directory that still holds it.
                            if (File.Exists(full) && new FileInfo(full).Length > 0) { result.Outputs.Add(Output(full, true, "temporary")); lock (gate) readableResults.Add(full); }
                            throw new IOException("结果未能全部保存，已完成文件会保留：" + error.GetBaseException().Message, error);
                        }
                    }
                    context = Context(temp, linked.Token, groupProgress, groupAddOutput, warn);
                    // Each path reported by the engine or the result loop goes through here.
                    // Already-emitted paths return their earlier outcome, paths that match a
                    // skipped output return null, and anything else is published. A content hash
                    // is then recorded as a receipt, and if hashing throws, no receipt is kept but
                    // the published path is still returned.
                    context.PublishedOutputPath = path => { string normalized = Path.GetFullPath(path); if (emitted.TryGetValue(normalized, out var again)) return again; if (result.SkippedOutputs.Any(output => string.Equals(Path.GetFullPath(output.Path), normalized, StringComparison.OrdinalIgnoreCase))) return null; string publishedPath = PublishOutput(path, settings, input, outputIndex++, groupName, group, settings.GlobalIndex, groupDirectory); emitted[normalized] = publishedPath; if (publishedPath != null) { published.Add(Path.GetFullPath(publishedPath)); try { publicationReceipts[Path.GetFullPath(publishedPath)] = QuickSourceFile.HashResult(publishedPath, linked.Token); } catch { } } return publishedPath; };
                    context.ImageGroupCheckpoint = checkpoint => result.AddImageGroup(checkpoint);
                    // Reused image groups mark the group so that it never offers its sources for
                    // deletion, and the first input is listed once as skipped.
                    context.ImageGroupSkippedOutput = () => { reusedImageGroups = true; string normalized = Path.GetFullPath(group[0]); if (!result.ImageGroupSkipped.Any(value => string.Equals(Path.GetFullPath(value), normalized, StringComparison.OrdinalIgnoreCase))) result.ImageGroupSkipped.Add(normalized); };
                    // The output settings are joined with newlines, so changing any one of them
                    // changes the signature.
                    context.ImageGroupOutputSignature = string.Join("\n", settings.OutputMode, settings.OutputDirectory ?? "", settings.NamePattern, settings.Conflict, settings.OutputPolicy.SourceFolders ? "folders" : "flat");
                    try
                    {
                        // Workbench-level keys and the snapshot are removed from the engine's copy
                        // of the arguments.
                        Dictionary<string, object> groupArgs = CloneMap(args); groupArgs.Remove("workbenchOutput"); groupArgs.Remove("workbenchOutputScope"); groupArgs.Remove(FolderGroupSnapshotKey);
                        // Every file in the group is checked before any work starts; a missing one
                        // fails only this group.
                        foreach (var groupPath in group) if (!File.Exists(IoPath(groupPath))) throw new FileNotFoundException("找不到本组输入文件：" + Path.GetFileName(groupPath));
                        var groupPasswords = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        var suppliedGroup = groupArgs.TryGetValue("passwordByFile", out var rawPasswords) ? rawPasswords as System.Collections.Generic.IDictionary<string, object> : null;
                        Func<string, string, CancellationToken, string> resolver = ResolveDocumentPassword;
                        // PDF inputs get a resolved password unless the operation is convertToPdf.
                        // A passwordByFile entry matched case-insensitively overrides the general
                        // "password", and the resolver receives whichever was supplied.
                        foreach (var groupPath in group) if (Kind(groupPath) == "pdf" && operation != "convertToPdf")
                        {
                            string supplied = StringValue(groupArgs, "password", "");
                            if (suppliedGroup != null) foreach (var pair in suppliedGroup) if (string.Equals(pair.Key, groupPath, StringComparison.OrdinalIgnoreCase)) { supplied = Convert.ToString(pair.Value, Inv) ?? ""; break; }
                            groupPasswords[groupPath] = resolver != null ? resolver(groupPath, supplied, linked.Token) : supplied;
                        }
                        groupArgs["passwordByFile"] = groupPasswords;
                        // Merge preparation may replace the group's paths with prepared files in
                        // the scratch subdirectory. Those new paths get empty password entries in
                        // the same dictionary that groupArgs already references.
                        List<string> paths = operation == "merge" ? PrepareMerge(group, groupArgs, temp, settings, linked.Token, groupProgress, warn) : group;
                        if (operation == "merge") foreach (var mergedPath in paths) if (!groupPasswords.ContainsKey(mergedPath)) groupPasswords[mergedPath] = "";
                        groupArgs["paths"] = paths.ToArray();
                        groupArgs["path"] = paths[0];
                        groupArgs["outputDirectory"] = temp;
                        // Coarse progress at the start of a group, so group index 1 of 4 reports
                        // 25.
                        Report(progress, (groupIndex * 100) / groups.Count, "处理 " + Path.GetFileName(input));
                        Dictionary<string, object> engineResult;
                        if (operation == "scanEnhancePdf" || operation == "scanEnhanceImage")
                            engineResult = ExecuteScanImages(group, operation, groupArgs, context);
                        else if (operation == "convertToPdf" && Kind(input) == "pdf")
                        {
                            // Converting a PDF to PDF only copies it into the scratch
                            // subdirectory, and it is then published like engine output.
                            string copied = CopyPdfToTask(input, temp, linked.Token, groupProgress);
                            engineResult = new Dictionary<string, object> { { "outputs", new[] { copied } }, { "details", new { path = input, copied = true } } };
                        }
                        else
                        {
                            string engineOperation = operation;
                            if (operation == "convertToPdf")
                            {
                                // Images become separate single-image PDFs, Markdown uses the
                                // Markdown path, and anything else goes to an office backend.
                                if (Kind(input) == "image") { engineOperation = "imagesToPdf"; groupArgs["mode"] = "separate"; }
                                else if (Kind(input) == "markdown") engineOperation = "markdownPdf";
                                else { engineOperation = "officeToPdf"; groupArgs["backend"] = OfficeBackend(input, groupArgs); }
                            }
                            // The backend and DPI are set again for every officeToPdf run,
                            // including one requested directly, and progress becomes indeterminate
                            // while the converter runs.
                            if (engineOperation == "officeToPdf") { string backend = OfficeBackend(input, groupArgs); groupArgs["backend"] = backend; groupArgs["officeDpi"] = ExtractOfficeDpi(); groupProgress(-1, "使用 " + (backend == "office" ? "Microsoft Office" : "LibreOffice") + " 转换 " + Path.GetFileName(input)); }
                            // Markdown gets its resource directory when one is found, and
                            // transient Markdown is read as UTF-8.
                            if (Kind(input) == "markdown") { string resourceDirectory = MarkdownResourceDirectory(input); if (!string.IsNullOrWhiteSpace(resourceDirectory)) groupArgs["resourceDirectory"] = resourceDirectory; if (IsTransientMarkdown(input)) groupArgs["encoding"] = "utf-8"; }
                            engineResult = AsMap(Engine(context, settings).Execute(engineOperation, groupArgs, context));
                        }
                        // Returned outputs take the same publishing path as outputs reported
                        // during execution, so duplicates collapse.
                        if (engineResult.TryGetValue("outputs", out var raw)) foreach (var output in Values(raw)) groupAddOutput(Convert.ToString(output, Inv));
                        if (engineResult.TryGetValue("warnings", out raw)) foreach (var warning in Values(raw)) warn(Convert.ToString(warning, Inv));
                        if (engineResult.TryGetValue("details", out raw)) details.Add(raw);
                        MarkInputGroup(result, group, groupFailed);

                        // Record a deletion boundary only after this original group's output is
                        // complete. The destination set prevents a later group's newly authorised
                        // output from retroactively authorising a previous group's source.
                        if (operation != "blankCheck" && !groupFailed && !reusedImageGroups && result.Outputs.Count > successfulOutputsBeforeGroup && result.SkippedOutputs.Count == skippedOutputsBeforeGroup)
                        {
                            // Destinations cover the successful and skipped outputs of every group
                            // so far.
                            var destinations = new HashSet<string>(result.Outputs.Concat(result.SkippedOutputs).Select(output => Path.GetFullPath(output.Path)), StringComparer.OrdinalIgnoreCase);
                            var producedInGroup = result.Outputs.Skip(successfulOutputsBeforeGroup).Where(output => !output.Temporary && output.Status != "skipped").Select(output => Path.GetFullPath(output.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                            // A captured source qualifies only if the OutputPath set during
                            // publishing is among those destinations.
                            var deletable = capturedSources.Where(source => destinations.Contains(Path.GetFullPath(source.OutputPath))).ToList();
                            if (deletable.Count > 0) try
                            {
                                var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                // Only this group's new, non-temporary outputs are hashed. If any
                                // hash fails, the whole group offers no deletion and a warning
                                // explains why.
                                foreach (var producedPath in producedInGroup) hashes[producedPath] = QuickSourceFile.HashResult(producedPath, linked.Token);
                                foreach (var source in deletable) { source.ResultPaths = producedInGroup.ToList(); source.ResultHashes = hashes; result.DeletableSources.Add(source); }
                            }
                            catch (Exception captureError) { warn(Path.GetFileName(input) + "：结果文件已生成，但无法记录其内容身份；本次不提供删除此源文件。" + captureError.GetBaseException().Message); }
                        }
                        // Per-file errors left from earlier attempts are cleared for every file in
                        // a successful group.
                        if (!groupFailed) foreach (string success in group) SetFileError(success, "");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so the outer handler ends the whole run instead
                        // of treating it as one group failing.
                        throw;
                    }
                    catch (Exception taskError)
                    {
                        // A failing group is marked, each of its files gets the label as its
                        // error, and the label goes into warnings, details and Error before the
                        // loop moves to the next group.
                        string label = Path.GetFileName(input) + "：" + taskError.Message;
                        MarkInputGroup(result, group, true);
                        foreach (string failed in group) SetFileError(failed, label);
                        warn(label);
                        details.Add(new Dictionary<string, object> { { "path", input }, { "error", label } });
                        result.Error = string.IsNullOrEmpty(result.Error) ? label : result.Error + Environment.NewLine + label;
                    }
                }
                linked.Token.ThrowIfCancellationRequested();
                // Progress reaches 100 only when no error was recorded; otherwise it stays
                // indeterminate with a notice that some results are unpublished.
                Report(progress, string.IsNullOrEmpty(result.Error) ? 100 : -1, string.IsNullOrEmpty(result.Error) ? "处理完成" : "部分结果尚未发布，请先取回结果");
            }
            catch (OperationCanceledException)
            {
                // Outputs already published stay in the result after cancellation.
                result.Cancelled = true;
                Report(progress, -1, result.Outputs.Count > 0 ? "已取消，已完成结果保留" : "已取消");
            }
            catch (Exception error)
            {
                // A run-level exception replaces any group messages already collected in Error.
                result.Error = error.Message;
                Report(progress, -1, result.Outputs.Count > 0 ? "处理未全部完成，已完成结果保留" : "处理失败");
            }
            finally
            {
                // Scratch space is kept whenever a temporary output still lives there. Otherwise
                // it is deleted with the "operation-" prefix, and a warning names the directory if
                // deletion fails.
                if (temporaryDirectory != null && !result.Outputs.Any(output => output.Temporary) && !DeleteScratch(temporaryDirectory, "operation-"))
                    result.Warnings.Add("本次任务临时目录尚未能清理：" + temporaryDirectory);
                // The gate is released only if this call actually acquired it.
                if (executionGateAcquired) executionGate.Release();
            }
            return result;
        }
    }
}
