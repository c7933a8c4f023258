/*
 * Session helpers that turn selected paths into inputs for an operation, run external tools with
 * cancellation, and publish finished results into output folders under a naming and conflict
 * policy. ExpandInputs filters with AcceptsInput. Engine wires tool lookup, markdown setup and
 * RunProcess into a PdfEngine. Publish copies a result to a temporary file beside its target and
 * then moves or replaces it. Nearly every file system call goes through IoPath, which adds the
 * Windows extended-length prefix, while paths shown to callers pass through PlainPath. Small
 * JavaScriptSerializer helpers read startup arguments and settings, and WriteLikeSignal drops a
 * one-shot JSON request file for the bridge to pick up.
 */
using System.Linq;

namespace PdfWorkbench {
    public sealed partial class QuickSession : System.IDisposable {
        /// <summary>
        /// An explicit "backend" argument wins over "officeBackend", which wins over "auto", and
        /// any value other than "auto" is returned without checking. Under "auto" the result is
        /// "office" only when the extension maps to a ProgID, the OS is Windows NT and that ProgID
        /// is registered with COM. Otherwise it is "libreoffice". For example, report.xlsx with
        /// Excel.Application registered gives "office", while notes.odt gives ProgID "" and so
        /// "libreoffice".
        /// </summary>
        private static string OfficeBackend(
            string source,
            System.Collections.Generic.IDictionary<string, object> args
        ) {
            string configured = StringValue(
                args,
                "backend",
                StringValue(args, "officeBackend", "auto")
            );
            if(configured != "auto") return configured;
            string progId = OfficeProgId(source);
            return progId.Length > 0
                && System.Environment.OSVersion.Platform == System.PlatformID.Win32NT
                && System.Type.GetTypeFromProgID(progId, false) != null
                ? "office"
                : "libreoffice";
        }

        // The Microsoft Office application that opens this file (Word, Excel or PowerPoint), or "".
        internal static string OfficeProgId(string source) {
            // The extension is lowercased, so ".DOCX" matches. A path without an extension yields
            // "" and falls through to the empty result.
            string extension = System.IO.Path.GetExtension(source).ToLowerInvariant();
            return new[] { ".doc", ".docx", ".docm", ".rtf" }.Contains(extension)
                ? "Word.Application"
                : new[] { ".xls", ".xlsx", ".xlsm" }.Contains(extension)
                    ? "Excel.Application"
                    : new[] { ".ppt", ".pptx", ".pptm" }.Contains(extension)
                        ? "PowerPoint.Application"
                        : "";
        }

        /// <summary>
        /// Copies the source byte for byte into the task directory under a fresh GUID name and
        /// returns that path. CreateNew makes it throw rather than overwrite an existing file.
        /// </summary>
        private static string CopyPdfToTask(
            string source,
            string directory,
            System.Threading.CancellationToken token,
            System.Action<int, string> report
        ) {
            string copy = System.IO.Path.Combine(
                directory,
                "pdf-copy-" + System.Guid.NewGuid().ToString("N") + ".pdf"
            );
            using(System.IO.FileStream input = new System.IO.FileStream(
                source,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.Read
            ))
            using(System.IO.FileStream output = new System.IO.FileStream(
                copy,
                System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None
            )) {
                // The 1 MiB buffer also sets how often progress is reported: once per chunk.
                byte[] buffer = new byte[1 << 20];
                long copied = 0;
                int read;
                while((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                    // Cancellation is checked after each read and before that chunk is written.
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    copied += read;
                    // Percent is bytes so far times 100 over the total length. Max(1, …) keeps the
                    // divisor nonzero. For example, 3 MiB copied of 12 MiB reports 25.
                    if(report != null) report(
                        (int)(copied * 100 / System.Math.Max(1, input.Length)),
                        "原样复制 " + System.IO.Path.GetFileName(source)
                    );
                }
                // Flush(true) pushes the data to disk before the path is handed back.
                output.Flush(true);
            }
            return copy;
        }

        /// <summary>
        /// Returns full, deduplicated paths in traversal order. A directly selected file that does
        /// not fit the operation produces a warning. Files found inside folders that do not fit are
        /// dropped without a warning, because add filters them. Missing paths also warn. Once more
        /// than 30000 paths are accepted, the whole expansion throws.
        /// </summary>
        private System.Collections.Generic.List<string> ExpandInputs(
            System.Collections.Generic.IEnumerable<string> selected,
            bool recursive,
            string operation,
            System.Action<string> warn,
            System.Threading.CancellationToken token
        ) {
            System.Collections.Generic.List<string> result =
                new System.Collections.Generic.List<string>();
            // Both sets ignore case: seen stops the same file being listed twice, and directories
            // stops a folder being walked twice, even when it was selected on its own and also
            // reached through its parent.
            System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet
                <string>(System.StringComparer.OrdinalIgnoreCase);
            System.Collections.Generic.HashSet<string> directories =
                new System.Collections.Generic.HashSet<string>(
                    System.StringComparer.OrdinalIgnoreCase
                );
            System.Func<string, bool> accepts = path => AcceptsInput(operation, path);
            // The count is checked after each add, so the 30001st accepted file is the one that
            // throws.
            System.Action<string> add = path => {
                if(accepts(path) && seen.Add(path)) result.Add(path);
                if(result.Count > 30000) throw new System.InvalidOperationException(
                    "单次最多处理 30000 个文件，请缩小所选范围。"
                );
            };
            foreach(string raw in selected) {
                token.ThrowIfCancellationRequested();
                // Relative input is resolved against the current directory before any existence
                // check.
                string path = System.IO.Path.GetFullPath(raw);
                if(!System.IO.Directory.Exists(IoPath(path))) {
                    if(System.IO.File.Exists(IoPath(path))) {
                        if(accepts(path)) add(path);
                        else warn("已跳过不适用于当前操作的文件：" + System.IO.Path.GetFileName(path));
                    } else warn("已跳过不存在的文件：" + path);
                    continue;
                }
                // An explicit stack walks the tree depth-first. Subfolders are pushed in
                // descending natural order so they pop in ascending order: "a2" and "a10" are
                // pushed as a10, a2, so a2 is walked first.
                var stack = new System.Collections.Generic.Stack<string>();
                stack.Push(path);
                while(stack.Count > 0) {
                    token.ThrowIfCancellationRequested();
                    string current = stack.Pop();
                    // Add returns false for a folder already walked, so that folder is skipped.
                    if(!directories.Add(current)) continue;
                    try {
                        // Reparse points such as symbolic links and junctions are never followed,
                        // and that includes a selected top-level folder that is itself a link.
                        if((System.IO.File.GetAttributes(current)
                            & System.IO.FileAttributes.ReparsePoint) != 0) {
                            warn("已跳过链接文件夹：" + current);
                            continue;
                        }
                        // Files in a folder come before its subfolders and are sorted naturally.
                        // ToArray forces enumeration here, so any enumeration error is raised
                        // inside the try.
                        string[] fileItems = System.IO.Directory.EnumerateFiles(current)
                            .OrderBy(p => p, QuickNaturalComparer.Instance).ToArray();
                        foreach(string filePath in fileItems) {
                            token.ThrowIfCancellationRequested();
                            add(System.IO.Path.GetFullPath(filePath));
                        }
                        // Without recursive, only the files directly inside each selected folder
                        // are taken.
                        if(recursive) {
                            string[] directoryItems = System.IO.Directory
                                .EnumerateDirectories(current)
                                .OrderByDescending(p => p, QuickNaturalComparer.Instance)
                                .ToArray();
                            foreach(string child in directoryItems) stack.Push(child);
                        }
                    } catch(System.UnauthorizedAccessException error) {
                        warn("无法读取文件夹：" + current + "；" + error.Message);
                    } catch(System.IO.IOException error) {
                        warn("无法完整读取文件夹：" + current + "；" + error.Message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Maps the operation to one expected kind, and any operation not named here expects "pdf".
        /// "merge" and "convertToPdf" accept any of the four kinds. For example, "markdownImages"
        /// accepts a path only when Kind returns "markdown".
        /// </summary>
        private static bool AcceptsInput(string operation, string path) {
            string expected = operation == "imagesToPdf" || operation == "scanEnhancePdf"
                || operation == "scanEnhanceImage"
                    ? "image"
                    : operation == "officeToPdf"
                        ? "office"
                        : operation == "markdownPdf" || operation == "markdownImages"
                            ? "markdown"
                            : "pdf";
            return operation == "merge"
                || operation == "convertToPdf"
                    ? new[] { "pdf", "image", "office", "markdown" }.Contains(Kind(path))
                    : Kind(path) == expected;
        }

        /// <summary>
        /// Copies a finished result into its final location. When OutputMode is "source" and a
        /// group directory is given, that directory is used; otherwise ResolvePublishDirectory
        /// chooses one. The file name comes from NamePattern and the conflict policy is applied.
        /// Content is written to a temporary file in the target folder first, so the final name
        /// only appears once the copy is complete.
        /// </summary>
        private QuickOutput Publish(
            string source,
            string input,
            string operation,
            int index,
            QuickSettings settings,
            System.Collections.Generic.HashSet<string> originalInputs,
            System.Threading.CancellationToken token,
            ExecutionOutputPolicy outputPolicy = null,
            string groupName = null,
            string groupDirectory = null
        ) {
            System.IO.FileInfo candidate = new System.IO.FileInfo(IoPath(source));
            // A missing or zero-length result counts as a failed run.
            if(!candidate.Exists || candidate.Length == 0)
                throw new System.IO.IOException("处理组件未生成有效结果。");
            string directory = settings.OutputMode == "source" && !string.IsNullOrEmpty(
                groupDirectory
            )
                ? CanonicalOutputDirectory(groupDirectory)
                : ResolvePublishDirectory(input, settings, outputPolicy, token);
            RequireOutputDirectory(directory, true);
            // Placeholders are replaced in turn. Pattern "{name}_{operation}_{n}" for input
            // C:\in\scan.pdf at index 2 gives "scan_<label>_002". An operation missing from Labels
            // throws here.
            string pattern = settings.NamePattern.Replace(
                "{name}",
                groupName ?? System.IO.Path.GetFileNameWithoutExtension(input)
            ).Replace("{operation}", Labels[operation]).Replace(
                "{date}",
                ChinaNow().ToString("yyyyMMdd", Inv)
            ).Replace("{n}", index.ToString("D3", Inv));
            // When the pattern lacks {n}, index 1 keeps the plain name and later indexes get a
            // suffix, so index 3 turns "scan" into "scan_003".
            if(index > 1 && !settings.NamePattern.Contains("{n}"))
                pattern += "_" + index.ToString("D3", Inv);
            // The extension comes from the produced file, not the input, so a .docx input whose
            // result is a PDF is published as .pdf.
            string extension = candidate.Extension;
            string final = System.IO.Path.Combine(directory, SafeName(pattern) + extension);
            RejectOutputLink(final);
            // If the target is one of the original inputs, the policy is forced to "rename",
            // whatever the setting, so an input is neither overwritten nor reported as skipped.
            bool overwritesOriginalInput = originalInputs.Contains(
                System.IO.Path.GetFullPath(final)
            );
            string selectedPolicy = overwritesOriginalInput ? "rename" : settings.Conflict;
            // With "skip" and an existing target, nothing is copied. The status is "skipped" and
            // Output reports the existing file's size.
            if(System.IO.File.Exists(IoPath(final)) && selectedPolicy == "skip")
                return Output(final, false, "skipped");
            // Choosing a free name now does not reserve it. A file that appears there later is
            // handled by the move loop below.
            if(System.IO.File.Exists(IoPath(final)) && selectedPolicy == "rename")
                final = FreeName(final);
            // final may have changed through FreeName, so the link check runs again.
            RejectOutputLink(final);
            // The temporary file sits in the target directory, so the later Move or Replace stays
            // on the same volume.
            string temporary = System.IO.Path.Combine(
                directory,
                ".pdfworkbench-" + System.Guid.NewGuid().ToString("N") + ".tmp"
            );
            try {
                using(System.IO.FileStream inputStream = new System.IO.FileStream(
                    IoPath(source),
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read
                ))
                using(System.IO.FileStream output = new System.IO.FileStream(
                    IoPath(temporary),
                    System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None
                )) {
                    byte[] buffer = new byte[1 << 20];
                    int read;
                    while((read = inputStream.Read(buffer, 0, buffer.Length)) != 0) {
                        token.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                    }
                    output.Flush(true);
                }
                // Time has passed during the copy, so cancellation, the directory and the link
                // status are all checked again just before committing.
                token.ThrowIfCancellationRequested();
                RequireOutputDirectory(directory, false);
                RejectOutputLink(final);
                // Replace is used only for "overwrite" with an existing target, and it keeps no
                // backup. If the target appears after this check under "overwrite", the Move
                // fails, and the loop then falls back to a numbered name.
                if(selectedPolicy == "overwrite" && System.IO.File.Exists(IoPath(final)))
                    System.IO.File.Replace(IoPath(temporary), IoPath(final), null);
                else while(true) {
                    token.ThrowIfCancellationRequested();
                    // If Move fails and no target exists, the error is not a name clash and is
                    // rethrown. On a clash, "skip" reports the existing file. Any other policy
                    // moves on to the next free name and retries until it succeeds or is
                    // cancelled.
                    try { System.IO.File.Move(IoPath(temporary), IoPath(final)); break; }
                    catch(System.IO.IOException) {
                        if(!System.IO.File.Exists(IoPath(final))) throw;
                        if(selectedPolicy == "skip") return Output(final, false, "skipped");
                        final = FreeName(final);
                    }
                }
                return Output(final, false, "completed");
            } finally {
                // Cleanup runs on success and on failure. After a successful Move the temporary
                // file is already gone, so this does nothing.
                if(System.IO.File.Exists(IoPath(temporary))) {
                    System.IO.File.Delete(IoPath(temporary));
                }
            }
        }

        /// <summary>
        /// Size and name are read from disk at this point, and the path is converted back to its
        /// plain form for the caller.
        /// </summary>
        private static QuickOutput Output(string path, bool temporary, string status) {
            System.IO.FileInfo info = new System.IO.FileInfo(IoPath(path));
            return new QuickOutput {
                Path = PlainPath(info.FullName),
                Name = info.Name,
                Size = info.Length,
                Temporary = temporary,
                Status = status
            };
        }

        /// <summary>
        /// Appends " (n)", starting at 2, until neither a file nor a folder has that name. With
        /// out.pdf and "out (2).pdf" present, the result is "out (3).pdf". A free path is returned
        /// unchanged. The stem is taken as given, so "out (2).pdf" becomes "out (2) (2).pdf".
        /// </summary>
        private static string FreeName(string path) {
            string directory = System.IO.Path.GetDirectoryName(path);
            string stem = System.IO.Path.GetFileNameWithoutExtension(path);
            string extension = System.IO.Path.GetExtension(path);
            int number = 2;
            string candidate = path;
            while(System.IO.File.Exists(IoPath(candidate)) || System.IO.Directory.Exists(IoPath(candidate)))
                candidate = System.IO.Path.Combine(
                    directory,
                    stem + " (" + (number++).ToString(Inv) + ")" + extension
                );
            return candidate;
        }

        /// <summary>
        /// Only paths that are recorded results or files added to this session can be opened. The
        /// check runs under gate, and the session files are compared ignoring case. Revealing works
        /// for any allowed path. Opening directly is limited to the listed extensions and uses the
        /// shell's default association.
        /// </summary>
        public void OpenResult(string path, bool reveal) {
            ThrowIfDisposed();
            // The argument is normalized before the lookup, so relative or mixed-separator input
            // is compared in full form.
            path = System.IO.Path.GetFullPath(path);
            bool allowed;
            lock(gate) allowed = readableResults.Contains(path)
                || files.Any(f => string.Equals(f.Path, path, System.StringComparison.OrdinalIgnoreCase));
            if(!allowed) throw new System.UnauthorizedAccessException("只能打开本次添加的文件或已生成结果。");
            // An unlisted path is rejected before its existence is checked.
            if(!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
                throw new System.IO.FileNotFoundException("文件已移动或删除。", path);
            if(reveal) {
                // After the shell reveal, the selection helper is also called with root and the
                // path.
                RevealResultInShell(path);
                QuickDirectoryOpusSelection.EnsureConfiguredManagerSelection(root, path);
                return;
            }
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if(!new[] {".pdf", ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".txt", ".json", ".csv"}.Contains(extension))
                throw new System.InvalidOperationException("此文件请先定位，再自行选择应用打开。");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Builds a PdfEngine whose callbacks use this session. "libreoffice" is looked up again on
        /// every request, from the passed settings or else the session Settings. Other components
        /// go through dependencies.Ensure once and are cached in resolved, but only for this engine
        /// instance.
        /// </summary>
        private PdfEngine Engine(
            JobContext context,
            QuickSettings settings = null
        ) {
            System.Collections.Generic.Dictionary<string, string> resolved = new System.Collections.Generic.Dictionary
                <string, string>(System.StringComparer.OrdinalIgnoreCase);
            var services = new EngineServices {
                ResolveTool = component => {
                    // Cancellation is checked before each lookup, even one served from the cache.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    if(component == "libreoffice")
                        return FindLibreOffice(settings == null ? Settings.LibreOfficePath : settings.LibreOfficePath);
                    string existing;
                    if(resolved.TryGetValue(component, out existing)) return existing;
                    string result = dependencies.Ensure(
                        component,
                        (message, percent) => {
                            // Ensure reports (message, percent), while context.Progress takes
                            // (percent, message), so the lambda swaps the order.
                            if(context.Progress != null) context.Progress(percent, message);
                        },
                        context.CancellationToken
                    );
                    resolved[component] = result;
                    return result;
                },
                EnsureMarkdownResources = markdownJob => {
                    // The feature switch is checked when the engine asks for markdown resources,
                    // not when the engine is built.
                    if(!MarkdownFeatureEnabled) throw new System.InvalidOperationException(
                        "Markdown 功能已关闭，可在设置的功能管理中开启。"
                    );
                    // Progress and cancellation come from the markdown job's own context, not from
                    // the context that created the engine.
                    dependencies.PrepareMarkdownRuntime(
                        System.AppDomain.CurrentDomain.BaseDirectory,
                        (message, percent) => {
                            if(markdownJob.Progress != null) markdownJob.Progress(percent, message);
                        },
                        markdownJob.CancellationToken
                    );
                },
                RunProcess = RunProcess,
                RecognizeImage = RecognizeImageThroughQuicker
            };
            return new PdfEngine(services);
        }

        /// <summary>
        /// This overload passes no AddOutput or Warn callback.
        /// </summary>
        private static JobContext Context(
            string temp,
            System.Threading.CancellationToken cancellation,
            System.Action<int, string> progress = null
        ) { return Context(temp, cancellation, progress, null, null); }

        private static JobContext Context(
            string temp,
            System.Threading.CancellationToken cancellation,
            System.Action<int, string> progress,
            System.Action<string> add,
            System.Action<string> warn
        ) {
            // TaskId is the last folder name, so …\native-tasks\merge-<guid> gives "merge-<guid>".
            return new JobContext {
                TaskId = System.IO.Path.GetFileName(temp),
                TempDirectory = temp,
                CancellationToken = cancellation,
                Progress = progress,
                AddOutput = add,
                Warn = warn
            };
        }

        /// <summary>
        /// Creates a uniquely named folder kind-&lt;32 hex digits&gt; under root\native-tasks. The
        /// folder is created through IoPath, but the plain path is returned.
        /// </summary>
        private string CreateTaskDirectory(string kind) {
            string directory = System.IO.Path.Combine(
                root,
                "native-tasks",
                kind + "-" + System.Guid.NewGuid().ToString("N")
            );
            System.IO.Directory.CreateDirectory(IoPath(directory));
            return directory;
        }

        /// <summary>
        /// A configured path must exist, otherwise FileNotFoundException is thrown, and it is
        /// returned as a full path. Without one, the standard install location under Program Files
        /// and then Program Files (x86) is checked, and the first soffice.exe found wins.
        /// </summary>
        private static string FindLibreOffice(string configured) {
            if(!string.IsNullOrWhiteSpace(configured)) {
                if(!System.IO.File.Exists(configured)) throw new System.IO.FileNotFoundException(
                    "指定的 LibreOffice 程序不存在。",
                    configured
                );
                return System.IO.Path.GetFullPath(configured);
            }
            foreach(System.Environment.SpecialFolder folder in new[] {
                System.Environment.SpecialFolder.ProgramFiles,
                System.Environment.SpecialFolder.ProgramFilesX86
            }) {
                string candidate = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(folder),
                    "LibreOffice",
                    "program",
                    "soffice.exe"
                );
                if(System.IO.File.Exists(candidate)) return candidate;
            }
            throw new System.InvalidOperationException("没有找到 LibreOffice，请先安装或在组件设置中选择 soffice.exe。");
        }

        /// <summary>
        /// Each argument goes through Quote and the results are joined with spaces; null Arguments
        /// gives an empty command line. The working directory defaults to the executable's folder,
        /// and both output streams are decoded as UTF-8.
        /// </summary>
        private ProcessResult RunProcess(ProcessSpec spec, JobContext context) {
            context.CancellationToken.ThrowIfCancellationRequested();
            var start = new System.Diagnostics.ProcessStartInfo(
                spec.FileName,
                string.Join(" ", (spec.Arguments ?? new System.Collections.Generic.List<string>()).Select(Quote))
            ) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = string.IsNullOrWhiteSpace(spec.WorkingDirectory)
                    ? System.IO.Path.GetDirectoryName(spec.FileName)
                    : spec.WorkingDirectory
            };
            using(System.Diagnostics.Process process = System.Diagnostics.Process.Start(start)) {
                if(process == null) throw new System.InvalidOperationException("无法启动处理组件。");
                using(QuickProcessGroup group = new QuickProcessGroup(process)) {
                    // On cancellation the process group and the process are killed. Errors from a
                    // process that has already exited are ignored.
                    using(context.CancellationToken.Register(() => {
                        group.Kill();
                        try { if(!process.HasExited) process.Kill(); }
                        catch(System.InvalidOperationException) { }
                        catch(System.ComponentModel.Win32Exception) { }
                    })) {
                        // Both pipes are read concurrently before waiting, so a child that fills
                        // one pipe cannot stall while this thread waits for it to exit.
                        System.Threading.Tasks.Task<string> outputTask = ReadOutput(process.StandardOutput);
                        System.Threading.Tasks.Task<string> errorTask = ReadOutput(process.StandardError);
                        // Polling every 150 ms lets cancellation end the wait with
                        // OperationCanceledException.
                        while(!process.WaitForExit(150))
                            context.CancellationToken.ThrowIfCancellationRequested();
                        System.Threading.Tasks.Task.WaitAll(outputTask, errorTask);
                        // Checked again after the readers drain, so a cancelled run never returns
                        // a result, even if the process happened to finish.
                        context.CancellationToken.ThrowIfCancellationRequested();
                        // A nonzero exit code is returned, not thrown, and the caller decides what
                        // it means.
                        return new ProcessResult {
                            ExitCode = process.ExitCode,
                            Stdout = outputTask.Result,
                            Stderr = errorTask.Result
                        };
                    }
                }
            }
        }

        private static async System.Threading.Tasks.Task<string> ReadOutput(System.IO.StreamReader reader) {
            // ConfigureAwait(false) keeps the continuation off the calling context, which matters
            // because RunProcess blocks on Task.WaitAll.
            return await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The hidden flag is saved first, and a save failure propagates. The "hide" signal is sent
        /// at most once per session, and only when the bridge is available. A signal failure is
        /// only recorded in StartupMessage, because hiding is already saved.
        /// </summary>
        public void HideLike() {
            ThrowIfDisposed();
            lock(likeGate) {
                PersistLikeHidden();
                if(LikeAvailable && !requestSent) {
                    requestSent = true;
                    try { WriteLikeSignal("hide", true); }
                    catch(System.Exception error) {
                        StartupMessage = "点赞入口已永久隐藏；Quicker 状态同步未完成：" + error.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Refuses when the entry is hidden by the setting or by a marker in savedSettings, when a
        /// request was already sent, or when the bridge is unavailable. A failed send comes back as
        /// a faulted task rather than an exception. WaitLikeAsync is called outside the lock.
        /// </summary>
        public System.Threading.Tasks.Task<string> RequestLike() {
            ThrowIfDisposed();
            System.Threading.Tasks.TaskCompletionSource<string> completion;
            lock(likeGate) {
                if(Settings.LikeHidden || HasHiddenMarker(savedSettings))
                    throw new System.InvalidOperationException("点赞入口已经关闭，本次不会发送请求。");
                if(requestSent) throw new System.InvalidOperationException("本次会话已发起点赞请求。");
                if(!LikeAvailable)
                    throw new System.InvalidOperationException("当前 Quicker 版本或点赞桥接不支持此入口，PDF 主功能不受影响。");
                // Hiding is saved before requestSent is set. If saving throws, requestSent stays
                // false and the request can be tried again. Once it is saved, the entry stays
                // hidden even if the send fails.
                PersistLikeHidden();
                requestSent = true;
                try { WriteLikeSignal("like", false); }
                catch(System.Exception error) {
                    completion = new System.Threading.Tasks.TaskCompletionSource<string>();
                    completion.SetException(new System.IO.IOException(
                        "入口已永久隐藏，点赞请求未能交给 Quicker：" + error.Message,
                        error
                    ));
                    return completion.Task;
                }
            }
            return WaitLikeAsync();
        }

        /// <summary>
        /// On any save failure the previous flag is restored and the error rethrown, so Settings
        /// matches what is stored on disk.
        /// </summary>
        private void PersistLikeHidden() {
            bool old = Settings.LikeHidden;
            Settings.LikeHidden = true;
            try { SaveSettings(); }
            catch { Settings.LikeHidden = old; throw; }
        }

        /// <summary>
        /// The signal file must lie inside root. Any existing request, consumed or result file for
        /// this prefix blocks sending, which makes it one-shot.
        /// </summary>
        private void WriteLikeSignal(string operation, bool legacyHidden) {
            if(string.IsNullOrWhiteSpace(eventPrefix))
                throw new System.InvalidOperationException("当前启动没有可用的 Quicker 点赞桥接。");
            string signal = eventPrefix + ".like.request";
            if(!Within(root, signal))
                throw new System.IO.InvalidDataException("点赞信号路径不在当前动作数据目录中。");
            if(System.IO.File.Exists(signal)
                || System.IO.File.Exists(eventPrefix + ".like.consumed")
                || System.IO.File.Exists(eventPrefix + ".like.result"))
                throw new System.InvalidOperationException("本次会话的点赞信号已使用，不会重复发送。");
            // The JSON is written without a BOM to a temporary file and then moved into place, so
            // a reader only ever sees a complete file. Move throws if the signal appeared
            // meanwhile, and finally removes the leftover temporary file.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(signal));
            string temporary = signal + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using(System.IO.FileStream stream = new System.IO.FileStream(
                    temporary,
                    System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None
                ))
                using(System.IO.StreamWriter writer = new System.IO.StreamWriter(
                    stream,
                    new System.Text.UTF8Encoding(false)
                )) {
                    writer.Write(Serializer().Serialize(new {
                        action = operation,
                        hideLike = legacyHidden
                    }));
                    writer.Flush();
                    stream.Flush(true);
                }
                System.IO.File.Move(temporary, signal);
            } finally { if(System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        }

        /// <summary>
        /// Keys are matched against the names ignoring case. A value counts only if its invariant
        /// text parses as a true boolean, so {"HIDELIKE": "True"} matches while {"likeHidden": 1}
        /// does not, because "1" fails to parse.
        /// </summary>
        private static bool HasHiddenMarker(System.Collections.Generic.IDictionary<string, object> source) {
            string[] names = {
                "likeHidden","HideLike","hideLikeButton","likeButtonHidden",
                "quicker.like.hidden.v1","点赞已隐藏"
            };
            foreach(System.Collections.Generic.KeyValuePair<string, object> item in source) {
                if(!names.Contains(item.Key, System.StringComparer.OrdinalIgnoreCase)
                    || item.Value == null) continue;
                bool value;
                if(bool.TryParse(System.Convert.ToString(item.Value, Inv), out value) && value)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Hashing the lowercased root gives one fixed-length name per settings folder, and roots
        /// that differ only in case share it. The "Local\" prefix scopes the name to the current
        /// logon session.
        /// </summary>
        private string SettingsMutexName() {
            using(System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
                return "Local\\PdfWorkbench.Settings." + System.BitConverter.ToString(
                    sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(root.ToLowerInvariant()))
                ).Replace("-", "");
            }
        }

        /// <summary>
        /// Null or unknown input gives "". Case and surrounding spaces are ignored, so " Full "
        /// gives "full".
        /// </summary>
        internal static string ParseStartupCommand(string input) {
            string normalized = (input ?? "").Trim().ToLowerInvariant();
            return normalized == "settings" || normalized == "full" || normalized == "compact"
                ? normalized
                : "";
        }

        /// <summary>
        /// StartupInput is either an operation key or a JSON object. Input with "steps" is refused
        /// before anything loads. "paths" is added before the operation is validated, so those
        /// files load even when the operation is unsupported. Any error lands in StartupMessage
        /// instead of propagating.
        /// </summary>
        private void ReadInitialOperation() {
            if(StartupInput.Length == 0) return;
            if(Labels.ContainsKey(StartupInput)) { InitialOperation = StartupInput; return; }
            if(!StartupInput.StartsWith("{", System.StringComparison.Ordinal)) { StartupMessage = "未识别启动参数，请在窗口中选择操作。"; return; }
            try {
                System.Collections.Generic.Dictionary<string, object> raw = AsMap(
                    Serializer().DeserializeObject(StartupInput)
                );
                string action = StringValue(raw, "operation", "");
                if(raw.ContainsKey("steps")) {
                    StartupMessage = "旧版多步骤参数未载入；请在紧凑窗口选择本次操作。";
                    return;
                }
                object paths;
                if(raw.TryGetValue("paths", out paths)) AddFiles(
                    Values(paths).Select(value => System.Convert.ToString(value, Inv))
                );
                if(!Labels.ContainsKey(action)) {
                    StartupMessage = "启动参数中的操作不受支持。"; return;
                }
                InitialOperation = action;
                // The variable paths is reused here for "params", which is deep-copied through
                // CloneMap.
                if(raw.TryGetValue("params", out paths) && paths != null)
                    InitialArguments = CloneMap(AsMap(paths));
            } catch(System.Exception error) {
                StartupMessage = "启动参数未能读取：" + error.Message;
            }
        }

        /// <summary>
        /// Copies the listed properties into a new QuickFile.
        /// </summary>
        private static QuickFile CloneFile(QuickFile file) {
            return new QuickFile {
                Path = file.Path, Name = file.Name, Kind = file.Kind, Size = file.Size,
                Pages = file.Pages, PasswordRequired = file.PasswordRequired, Error = file.Error
            };
        }

        private static System.Web.Script.Serialization.JavaScriptSerializer Serializer() {
            // A new serializer is created per call, with a 32 MiB text limit and nesting capped at
            // 128.
            return new System.Web.Script.Serialization.JavaScriptSerializer {
                MaxJsonLength = 32 * 1024 * 1024,
                RecursionLimit = 128
            };
        }

        private static System.Collections.Generic.Dictionary<string, object> ReadObject(
            string path,
            int maxBytes
        ) {
            // The size cap is checked before reading, and a missing file throws from
            // FileInfo.Length.
            if(new System.IO.FileInfo(path).Length > maxBytes)
                throw new System.IO.InvalidDataException("配置文件过大：" + System.IO.Path.GetFileName(path));
            try {
                return AsMap(Serializer().DeserializeObject(
                    System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8)
                ));
            } catch(System.ArgumentException error) {
                throw new System.IO.InvalidDataException(
                    "配置文件损坏，已保留原文件：" + System.IO.Path.GetFileName(path), error
                );
            }
        }

        /// <summary>
        /// An existing Dictionary is returned as the same instance, not a copy. Any other
        /// IDictionary is copied into a new dictionary with the default, case-sensitive comparer.
        /// Null and non-objects throw.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> AsMap(object value) {
            System.Collections.Generic.Dictionary<string, object> direct = value as
                System.Collections.Generic.Dictionary<string, object>;
            if(direct != null) return direct;
            System.Collections.Generic.IDictionary<string, object> dictionary = value as
                System.Collections.Generic.IDictionary<string, object>;
            if(dictionary != null) return new System.Collections.Generic.Dictionary<string, object>(dictionary);
            throw new System.IO.InvalidDataException("需要 JSON 对象。");
        }

        /// <summary>
        /// A deep copy made by a JSON round trip, so nested values become the serializer's own
        /// types and the serializer limits apply.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> CloneMap(
            System.Collections.Generic.IDictionary<string, object> value
        ) { return AsMap(Serializer().DeserializeObject(Serializer().Serialize(value))); }

        internal static System.Collections.Generic.List<object> Values(object value) {
            System.Collections.Generic.List<object> values = new System.Collections.Generic.List<object>();
            if(value == null) return values;
            // Strings are IEnumerable of char, so they are checked first and kept whole: "a.pdf"
            // gives ["a.pdf"]. Null gives an empty list, and a non-enumerable scalar throws.
            if(value is string) { values.Add(value); return values; }
            System.Collections.IEnumerable enumerable = value as System.Collections.IEnumerable;
            if(enumerable == null) throw new System.IO.InvalidDataException("参数需要数组。");
            foreach(object item in enumerable) values.Add(item);
            return values;
        }

        internal static string StringValue(
            System.Collections.Generic.IDictionary<string, object> source,
            string key,
            string fallback
        ) {
            object value;
            // A missing or null value gives the fallback. Others are converted with the invariant
            // culture, so 1.5 gives "1.5" and true gives "True".
            return source.TryGetValue(key, out value) && value != null
                ? System.Convert.ToString(value, Inv)
                : fallback;
        }

        private static bool BooleanValue(
            System.Collections.Generic.IDictionary<string, object> source,
            string key,
            bool fallback
        ) {
            object value;
            if(!source.TryGetValue(key, out value) || value == null) return fallback;
            bool result;
            // Accepts "true" or "false" in any case; "1" or "yes" throws instead of falling back.
            if(!bool.TryParse(System.Convert.ToString(value, Inv), out result))
                throw new System.IO.InvalidDataException(key + " 需要 true 或 false。");
            return result;
        }

        /// <summary>
        /// Strips extended-length prefixes: \\?\UNC\srv\share becomes \\srv\share, and \\?\C:\x
        /// becomes C:\x. Other \\?\ forms and \\.\ device paths are rejected. An empty input
        /// throws.
        /// </summary>
        internal static string PlainPath(string path) {
            if(string.IsNullOrWhiteSpace(path))
                throw new System.ArgumentException("文件路径不能为空。");
            if(path.StartsWith("\\\\?\\UNC\\", System.StringComparison.OrdinalIgnoreCase))
                path = "\\\\" + path.Substring(8);
            else if(path.StartsWith("\\\\?\\", System.StringComparison.OrdinalIgnoreCase)) {
                path = path.Substring(4);
                if(path.Length < 3 || !char.IsLetter(path[0]) || path[1] != ':' || path[2] != '\\')
                    throw new System.ArgumentException("不支持此设备路径。");
            }
            if(path.StartsWith("\\\\.\\", System.StringComparison.OrdinalIgnoreCase))
                throw new System.ArgumentException("不支持此设备路径。");
            return System.IO.Path.GetFullPath(path);
        }

        /// <summary>
        /// On Windows the plain full path gains the extended-length prefix: C:\out\a.pdf becomes
        /// \\?\C:\out\a.pdf, and \\srv\s\a.pdf becomes \\?\UNC\srv\s\a.pdf. Because PlainPath
        /// strips any prefix first, applying IoPath twice gives the same result.
        /// </summary>
        internal static string IoPath(string path) {
            string full = PlainPath(path);
            if(System.IO.Path.DirectorySeparatorChar == '/') return full;
            return full.StartsWith("\\\\", System.StringComparison.Ordinal)
                ? "\\\\?\\UNC\\" + full.Substring(2)
                : "\\\\?\\" + full;
        }

        internal static bool Within(string directory, string path) {
            if(string.IsNullOrWhiteSpace(path)) return false;
            // A separator is appended before the case-insensitive prefix test, so C:\data does not
            // contain C:\database\x. The directory itself also returns false, because its full
            // path lacks that trailing separator.
            string root = System.IO.Path.GetFullPath(directory).TrimEnd('\\', '/')
                + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
