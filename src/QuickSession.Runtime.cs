/*
 * Helpers and entry points for a PDF work session. They build safe file names, quote command-line
 * arguments, write JSON files atomically, and manage the session's lifetime. The page-sequence
 * methods check their input before handing off to the shared operation runners. OCR talks to an
 * external host through request, result, cancel and consumed files named after eventPrefix, and
 * ocrBridgeGate lets only one page request run at a time. Other members reveal a result in the
 * Windows shell, remove installed components under the startup and execution gates, and work out
 * where output goes from per-feature output settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench
{
    public sealed partial class QuickSession : IDisposable
    {
        /// <summary>
        /// Builds a usable Windows file name: invalid characters become '_', spaces and trailing
        /// dots are trimmed, and the length is capped at 160. A blank result gets a default name,
        /// and reserved device names get a '_' prefix, so "CON.pdf" becomes "_CON.pdf" and "a:b."
        /// becomes "a_b".
        /// </summary>
        private static string SafeName(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            if (name.Length > 160) name = name.Substring(0, 160).TrimEnd('.');
            // Checked after truncation, so a name made only of dots or spaces also gets the
            // default.
            if (string.IsNullOrWhiteSpace(name)) name = "PDF结果";
            // Device names stay reserved even with an extension, which is why "(\\.|$)" also
            // matches "NUL.txt".
            if (Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase)) name = "_" + name;
            return name;
        }
        /// <summary>
        /// Wraps one argument in double quotes using the Windows command-line backslash rules; a
        /// null argument becomes "". Backslashes are counted and only written once the next
        /// character shows how they are read.
        /// </summary>
        private static string Quote(string argument)
        {
            var value = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument ?? "")
            {
                if (c == '\\') slashes++;
                else if (c == '"')
                {
                    // Backslashes before a quote are doubled, and one more escapes the quote
                    // itself, so a\"b becomes "a\\\"b".
                    value.Append('\\', slashes * 2 + 1);
                    value.Append(c);
                    slashes = 0;
                }
                else
                {
                    // Backslashes not followed by a quote are literal and pass through unchanged.
                    value.Append('\\', slashes);
                    slashes = 0;
                    value.Append(c);
                }
            }
            // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            value.Append('\\', slashes * 2);
            value.Append('"');
            return value.ToString();
        }
        private static void WriteAtomic(string path, object data, bool backup) { WriteAtomic(path, data, backup, CancellationToken.None); }
        /// <summary>
        /// Serializes data to a uniquely named temp file beside the target, flushes it to disk,
        /// then swaps it into place. Readers therefore see either the old file or the complete new
        /// one, never a partial write.
        /// </summary>
        private static void WriteAtomic(string path, object data, bool backup, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            string absolute = IoPath(path);
            // The temp file sits in the same directory so File.Replace and File.Move work within
            // one volume; the GUID plus CreateNew keeps concurrent writers from sharing a temp
            // file.
            string temp = absolute + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(Serializer().Serialize(data));
                    writer.Flush();
                    // Flush(true) forces the bytes to disk before the rename makes them visible.
                    stream.Flush(true);
                }
                // A cancellation arriving after this point is ignored, because the swap is not
                // interrupted midway.
                cancellation.ThrowIfCancellationRequested();
                // When backup is true, the previous content is kept as "<path>.bak".
                if (File.Exists(absolute)) File.Replace(temp, absolute, backup ? absolute + ".bak" : null);
                else File.Move(temp, absolute);
            } finally {
                // Removes the temp file if serialization, cancellation or the swap failed; after a
                // successful swap the temp name no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        /// <summary>
        /// Current wall-clock time in the "China Standard Time" zone. Falls back to the machine's
        /// local time when that zone id is not registered.
        /// </summary>
        private static DateTime ChinaNow()
        {
            try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")); }
            catch (TimeZoneNotFoundException) { return DateTime.Now; }
        }
        /// <summary>
        /// Both Report overloads accept a null progress sink and then do nothing.
        /// </summary>
        private static void Report(IProgress<QuickProgress> progress, int percent, string message)
        {
            if (progress != null) progress.Report(new QuickProgress { Percent = percent, Message = message });
        }
        private static void Report(Action<int, string> progress, int percent, string message)
        {
            if (progress != null) progress(percent, message);
        }
        private void ThrowIfDisposed()
        {
            // Reads the flag that Dispose sets through Interlocked.Exchange, so any thread sees
            // disposal once it has happened.
            if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException("QuickSession");
        }
        public void Dispose()
        {
            // Only the first call gets past this line; later or concurrent calls return at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Cancelling first stops work linked to lifetime.Token, such as RemoveDependencyAsync,
            // before the state it uses is cleared.
            lifetime.Cancel();
            DisposeSettingsSync();
            ConfirmOfflineOcr = null;
            ResolveDocumentPassword = null;
            ClearPreviewCache();
            ReleasePageSourceSnapshots();
            ClearMarkdownInputs();
            lock (gate) { files.Clear(); readableResults.Clear(); }
            // Resets the OCR batch, so a later batch starts again from the "online" engine.
            lock (ocrBridgeGate) { hasOcrBatch = false; ocrBatchEngine = "online"; }
            if (InitialArguments != null) InitialArguments.Clear();
            StartupInput = StartupCommand = InitialOperation = StartupMessage = "";
        }

        public void ReleasePageSourceSnapshots()
        {
            // Loops over a copy so entries can be removed during the loop. A snapshot stays listed
            // when DeleteScratch reports failure, so a later call can retry it.
            lock (pageSnapshotGate)
                foreach (var snapshot in pageSourceSnapshots.ToList())
                    if (DeleteScratch(snapshot, "page-source-")) pageSourceSnapshots.Remove(snapshot);
        }

        public Task<QuickPageOverwriteResult> OverwritePageSequenceAsync(IList<QuickPageRef> pages, string sourcePath,
            string sourcePassword, IList<QuickPageSourceStamp> expectedSources,
            IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            // All checks run before the task is returned, so bad arguments throw from this call
            // itself and not from the awaited task.
            ThrowIfDisposed();
            if (pages == null || pages.Count == 0) throw new ArgumentException("请至少保留一个页面。");
            var target = Path.GetFullPath(sourcePath);
            // Clones the pages so that caller edits made after this call cannot change the saved
            // order.
            var copied = pages.Select(page => page.Clone()).ToList();
            // Stamp paths are made absolute so they match the normalized page paths compared
            // below.
            var stamps = expectedSources.Select(stamp => new QuickPageSourceStamp {
                Path = Path.GetFullPath(stamp.Path), Length = stamp.Length, WriteUtc = stamp.WriteUtc
            }).ToList();
            // Each distinct source must be a PDF and must have a matching stamp. Sources that
            // differ only in case count once.
            foreach (var source in copied.Select(page => page.Path).Distinct(StringComparer.OrdinalIgnoreCase)) {
                if (System.IO.Path.GetExtension(source).ToLowerInvariant() != ".pdf")
                    throw new IOException("页面编辑只能保存 PDF，请先转换：" + System.IO.Path.GetFileName(source));
                if (!stamps.Any(stamp => string.Equals(stamp.Path, Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase)))
                    throw new IOException("页面来源与保存确认不一致，请重新载入后保存。");
            }
            return OverwritePageSequenceAsync(target, copied, stamps, sourcePassword, progress, cancellation);
        }

        /// <summary>
        /// A source counts as unchanged only if it exists with exactly the recorded length and
        /// last-write time in UTC; any difference throws IOException.
        /// </summary>
        private static void ValidateOverwriteStamp(QuickPageSourceStamp stamp)
        {
            var info = new FileInfo(stamp.Path);
            if (!info.Exists || info.Length != stamp.Length || info.LastWriteTimeUtc != stamp.WriteUtc)
                throw new IOException("来源 PDF 已变化、缺失或无法读取：" + Path.GetFileName(stamp.Path));
        }

        /// <summary>
        /// SHA-256 of the file's contents as 64 uppercase hex characters: BitConverter yields
        /// "AB-CD-…" and the dashes are removed.
        /// </summary>
        private static string PageFileHash(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        /// <summary>
        /// Copies in 64 KiB chunks and checks for cancellation after each read. CreateNew makes the
        /// copy fail if the target already exists, and a cancelled copy leaves any partly written
        /// target for the caller to handle.
        /// </summary>
        private static void CopyPageFile(string source, string target, CancellationToken cancellation)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var buffer = new byte[65536];
                for (int length; (length = input.Read(buffer, 0, buffer.Length)) > 0;) {
                    cancellation.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, length);
                }
                output.Flush(true);
            }
        }

        /// <summary>
        /// Takes every path in the group off UnfinishedInputs, ignoring case. When failed is true,
        /// each one is also added to FailedInputs, skipping paths already there, so repeated calls
        /// don't add duplicates.
        /// </summary>
        private static void MarkInputGroup(QuickResult result, IEnumerable<string> group, bool failed)
        {
            var paths = new HashSet<string>(group, StringComparer.OrdinalIgnoreCase);
            result.UnfinishedInputs.RemoveAll(path => paths.Contains(path));
            if (failed) foreach (var path in paths) if (!result.FailedInputs.Contains(path, StringComparer.OrdinalIgnoreCase)) result.FailedInputs.Add(path);
        }
        public void SetInputFiles(IEnumerable<string> paths)
        {
            ThrowIfDisposed();
            // The new list is built outside the lock and swapped in only at the end. A missing
            // path throws before the swap and leaves the previous list as it was.
            var next = new List<QuickFile>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence is treated as empty, which clears the input list.
            foreach (string raw in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Surrounding quotes, as in pasted paths, are removed, and the result is made
                // absolute before the duplicate check.
                string path = Path.GetFullPath(raw.Trim().Trim('"'));
                if (!seen.Add(path)) continue;
                bool folder = Directory.Exists(path);
                if (!folder && !File.Exists(path)) throw new FileNotFoundException("找不到文件或文件夹。", path);
                string kind = folder ? "folder" : Kind(path);
                // Files of an unrecognized kind are kept with an error message, not rejected, so
                // they can still be listed.
                next.Add(new QuickFile { Path = path, Name = folder ? new DirectoryInfo(path).Name : Path.GetFileName(path), Kind = kind, Size = folder ? 0 : new FileInfo(path).Length, Pages = null, Error = kind == "unknown" ? "暂不支持此文件类型" : "" });
            }
            lock (gate) { files.Clear(); files.AddRange(next); }
        }

        /// <summary>
        /// Turns the page list into a "pageOrder" argument of path, page, rotation, paper and
        /// password entries and runs it as one aggregate operation anchored at sourcePath.
        /// </summary>
        public Task<QuickResult> ExportPageSequenceAsync(IList<QuickPageRef> pages, string sourcePath,
            IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            if (pages == null || pages.Count == 0) throw new ArgumentException("请至少保留一个页面。");
            var anchor = Path.GetFullPath(sourcePath);
            var order = new List<object>();
            foreach (var page in pages) {
                if (page == null) throw new ArgumentException("页序中包含无效页面。");
                order.Add(new Dictionary<string, object> {
                    { "path", Path.GetFullPath(page.Path) }, { "page", page.Page }, { "rotation", page.Rotation },
                    { "paper", page.Paper ?? "" }, { "password", page.Password ?? "" }
                });
            }
            // Distinct keeps the order of first appearance: pages A1, B1, A2 give paths [A, B] and
            // three pageOrder entries.
            var inputs = order.Cast<Dictionary<string, object>>().Select(item => (string)item["path"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var args = new Dictionary<string, object> { { "paths", inputs.ToArray() }, { "pageOrder", order } };
            // Settings are copied now, so changes made while the export runs don't affect it.
            return RunAggregateOperationAsync(anchor, args, inputs, SnapshotSettings(), cancellation, progress);
        }

        public Task<string> PreviewEffectAsync(string operation, IDictionary<string, object> arguments, string path, int page, int width, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            path = Path.GetFullPath(path);
            if (!MarkdownFeatureEnabled && (operation == "markdownPdf" || operation == "markdownImages" || Kind(path) == "markdown"))
                throw new InvalidOperationException("Markdown 功能已关闭，可在设置的功能管理中开启。");
            // Works on a copy so the caller's dictionary is never changed by the keys added below.
            var args = CloneMap(arguments ?? new Dictionary<string, object>());
            if (operation == "markdownPdf" || operation == "markdownImages")
            {
                string resources = MarkdownResourceDirectory(path);
                if (IsTransientMarkdown(path)) args["encoding"] = "utf-8";
                if (!string.IsNullOrWhiteSpace(resources)) args["resourceDirectory"] = resources;
            }
            // For attachment extraction the page parameter selects which attachment to use, and
            // the rendered preview page is fixed at 1.
            if (operation == "attachments" && StringValue(args, "mode", "list") == "extract") { args["fileIndex"] = page; args["page"] = 1; }
            // Width is held between 120 and 2600: a request for 50 uses 120, and one for 4000 uses
            // 2600.
            return PreparePagePreviewAsync(operation, args, SnapshotSettings(), path, page, Math.Max(120, Math.Min(2600, width)), cancellation);
        }

        /// <summary>
        /// Called when online OCR fails in a way that allows a fallback. It gets the failure text
        /// and the job token and returns true to switch the rest of the batch to offline
        /// recognition. Dispose sets it to null.
        /// </summary>
        public Func<string, CancellationToken, bool> ConfirmOfflineOcr { get; set; }

        /// <summary>
        /// The stored token identifies the batch; RecognizeImageThroughQuicker starts a new batch
        /// whenever a job arrives with a different token.
        /// </summary>
        void BeginOcrBatch(CancellationToken cancellation, string preferredEngine)
        {
            lock (ocrBridgeGate)
            {
                hasOcrBatch = true;
                ocrBatchToken = cancellation;
                ocrBatchEngine = CanonicalOcrEngine(preferredEngine);
            }
        }

        /// <summary>
        /// Recognizes one page image through the external host and returns its text. The whole
        /// exchange, including any switch to offline, happens under ocrBridgeGate, so pages are
        /// handled one at a time.
        /// </summary>
        string RecognizeImageThroughQuicker(string imagePath, JobContext job)
        {
            ThrowIfDisposed(); job.CancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(eventPrefix)) throw new InvalidOperationException("没有连接 Quicker OCR，请从更新后的完整动作启动工作台。");
            string image = Path.GetFullPath(imagePath);
            // The image must lie both under root's "native-tasks" folder and inside this job's own
            // temp directory.
            if (!Within(Path.Combine(root, "native-tasks"), image) || !Within(job.TempDirectory, image) || !File.Exists(image))
                throw new InvalidDataException("OCR 页面图像不在当前任务目录中。");
            lock (ocrBridgeGate)
            {
                job.CancellationToken.ThrowIfCancellationRequested();
                // A job without BeginOcrBatch, or with a new token, starts its own batch using the
                // engine from the current settings.
                if (!hasOcrBatch || ocrBatchToken != job.CancellationToken) {
                    hasOcrBatch = true; ocrBatchToken = job.CancellationToken; ocrBatchEngine = SnapshotSettings().OcrEngine;
                }
                var response = RequestQuickerOcr(image, ocrBatchEngine, job);
                if (BooleanValue(response, "recognized", false)) return StringValue(response, "content", "");
                string failure = StringValue(response, "error", "Quicker OCR 未完成，请稍后重试。");
                // The fallback applies only to an online failure that the host marks as eligible;
                // every other failure is raised as it is.
                if (ocrBatchEngine != "online" || !BooleanValue(response, "fallbackEligible", false)) throw new InvalidOperationException(failure);
                // Reading the callback into a local means a concurrent Dispose that clears it
                // cannot take effect between the null check and the call.
                var confirm = ConfirmOfflineOcr;
                if (confirm == null) throw new InvalidOperationException(failure + " 当前没有可用的离线配置确认窗口。");
                if (job.Progress != null) job.Progress(-1, "在线 OCR 未完成，等待选择是否配置离线识别…");
                // Declining the fallback ends the job as a cancellation, not as an error.
                if (!confirm(failure, job.CancellationToken)) throw new OperationCanceledException("已取消本次文字提取，已完成的文字会保留。", job.CancellationToken);
                job.CancellationToken.ThrowIfCancellationRequested();
                // Offline stays in force for the rest of this batch, because later pages keep the
                // same token and skip the reset above.
                ocrBatchEngine = "offline";
                if (job.Warn != null) job.Warn("Quicker 在线 OCR 未完成，本批次已按选择改用离线识别；下次处理会恢复设置中的 OCR 默认方式。");
                response = RequestQuickerOcr(image, "offline", job);
                if (!BooleanValue(response, "recognized", false)) throw new InvalidOperationException(StringValue(response, "error", "Quicker 离线 OCR 未完成，请检查本地模型或离线引擎。"));
                return StringValue(response, "content", "");
            }
        }

        /// <summary>
        /// Runs one request-and-response exchange with the host through files. It writes the
        /// request, then polls every 120 ms for up to ten minutes for a result file tagged with
        /// this request's id.
        /// </summary>
        Dictionary<string, object> RequestQuickerOcr(string image, string engine, JobContext job)
        {
            string request = eventPrefix + ".ocr.request", consumed = eventPrefix + ".ocr.consumed";
            // A request or consumed file left from an earlier page means the host is still busy,
            // so no second request is written.
            if (File.Exists(request) || File.Exists(consumed)) throw new InvalidOperationException("上一页 OCR 尚未结束，请稍后再试。");
            string id = Guid.NewGuid().ToString("N");
            string prefix = eventPrefix + ".ocr." + id;
            string resultFile = prefix + ".result", cancelFile = prefix + ".cancel";
            bool detachedRequest = false, cancelSent = false;
            try
            {
                if (job.Progress != null) job.Progress(-1, engine == "online" ? "正在调用 Quicker 在线 OCR（按账户额度间隔调用）…" : "正在调用 Quicker 离线 OCR，请按客户端提示准备模型…");
                WriteAtomic(request, new { id, image, engine }, false, job.CancellationToken);
                // From this point the request file belongs to the host, and the cleanup below must
                // not remove the cancel file early.
                detachedRequest = true;
                var deadline = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < deadline)
                {
                    // The session ends if the eventPrefix file disappears or a close request shows
                    // up.
                    if (!File.Exists(eventPrefix) || File.Exists(eventPrefix + ".close.request")) throw new OperationCanceledException("Quicker 已停止本次工作台会话。", job.CancellationToken);
                    // A cancel file is written only once. Polling then goes on so the host can
                    // finish the current page safely.
                    if (job.CancellationToken.IsCancellationRequested && !cancelSent)
                    {
                        WriteAtomic(cancelFile, new { cancelled = true }, false);
                        cancelSent = true;
                        if (job.Progress != null) job.Progress(-1, "正在等待当前页 OCR 安全结束，随后取消…");
                    }
                    // The result is read only once the host has no consumed marker pending.
                    if (File.Exists(resultFile) && !File.Exists(consumed))
                    {
                        var document = ReadObject(resultFile, 16777216);
                        // The id and engine echoed back must match this request, so a stale or
                        // mismatched result is rejected.
                        if (StringValue(document, "id", "") != id || StringValue(document, "engine", "") != engine)
                            throw new InvalidDataException("OCR 返回的页面标识或引擎不一致，请更新完整动作后重试。");
                        job.CancellationToken.ThrowIfCancellationRequested();
                        if (BooleanValue(document, "cancelled", false)) throw new OperationCanceledException("当前页 OCR 已取消。", job.CancellationToken);
                        return document;
                    }
                    Thread.Sleep(120);
                }
                // On timeout the host is also asked to cancel, and no retry or engine switch
                // follows.
                if (!cancelSent) { WriteAtomic(cancelFile, new { cancelled = true }, false); cancelSent = true; }
                throw new TimeoutException("当前页 OCR 等待超时，尚不能判断在线服务状态；已请求停止，不会自动重试或转用离线识别。");
            }
            finally
            {
                // The result file is always removed, and delete errors are ignored so they don't
                // hide the real outcome.
                if (File.Exists(resultFile)) { try { File.Delete(resultFile); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                // The cancel file is removed only if the request was never handed over or the host
                // has already cleared both its request and consumed files. Otherwise the host may
                // still need to see it.
                if (!detachedRequest || (!File.Exists(request) && !File.Exists(consumed)))
                    try { if (File.Exists(cancelFile)) File.Delete(cancelFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        private static void RevealResultInShell(string path)
        {
            RevealResultInShell(path, new WindowsResultShell());
        }

        /// <summary>
        /// Opens the folder that contains path and selects the item in it, through an
        /// IResultShellNative that callers can replace. A volume root such as "C:\" opens on its
        /// own with nothing selected, and "D:\out\a.pdf" opens "D:\out".
        /// </summary>
        internal static void RevealResultInShell(string path, IResultShellNative shell)
        {
            if (shell == null) throw new ArgumentNullException(nameof(shell));
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new ArgumentException("结果定位需要完整文件路径。", nameof(path));
            path = PlainPath(path);
            string pathRoot = Path.GetPathRoot(path), comparableRoot = pathRoot.TrimEnd('\\', '/'), comparablePath = path.TrimEnd('\\', '/');
            // For "C:\", both the root and the path reduce to "C:", which marks it as a volume
            // root.
            bool isVolumeRoot = string.Equals(comparablePath, comparableRoot, StringComparison.OrdinalIgnoreCase);
            string containerPath = isVolumeRoot ? path : Path.GetDirectoryName(path.TrimEnd('\\', '/'));
            if (string.IsNullOrWhiteSpace(containerPath)) throw new ArgumentException("无法确定结果所在目录。", nameof(path));
            int initialized = shell.Initialize();
            // A non-negative result means this call owns the initialization and must undo it. The
            // one tolerated negative code lets the call go on without owning it, and any other
            // negative code throws.
            bool initializedHere = initialized >= 0;
            if (initialized < 0 && initialized != -2147417850) ThrowResultShellError("初始化文件定位", initialized);

            IntPtr containerPidl = IntPtr.Zero, itemPidl = IntPtr.Zero;
            try
            {
                CheckResultShellPidl(shell.Parse(containerPath, out containerPidl), containerPidl, "解析结果目录");
                IntPtr[] itemPidls = null;
                if (!isVolumeRoot) {
                    CheckResultShellPidl(shell.Parse(path, out itemPidl), itemPidl, "解析结果文件");
                    // The relative id comes from itemPidl, which stays allocated until after Open
                    // has used it.
                    IntPtr relativeItem = shell.LastItem(itemPidl);
                    if (relativeItem == IntPtr.Zero) throw new IOException("无法取得结果文件的 Shell 标识。");
                    itemPidls = new[] { relativeItem };
                }
                int opened = shell.Open(containerPidl, itemPidls);
                if (opened < 0) ThrowResultShellError("定位结果文件", opened);
            }
            finally
            {
                // Nested finally blocks make each free run even if an earlier one throws, and
                // uninitialization always comes last.
                try { if (itemPidl != IntPtr.Zero) shell.Free(itemPidl); }
                finally
                {
                    try { if (containerPidl != IntPtr.Zero) shell.Free(containerPidl); }
                    finally { if (initializedHere) shell.Uninitialize(); }
                }
            }
        }

        /// <summary>
        /// Rejects both a failing result and a success that returned no pointer.
        /// </summary>
        private static void CheckResultShellPidl(int result, IntPtr pidl, string operation)
        {
            if (result < 0) ThrowResultShellError(operation, result);
            if (pidl == IntPtr.Zero) throw new IOException(operation + "未返回有效的 Shell 标识。");
        }

        private static void ThrowResultShellError(string operation, int result)
        {
            // Shows the code as eight hex digits through an unsigned cast, so -1 appears as
            // 0xFFFFFFFF, and keeps the matching exception as the inner exception.
            throw new IOException(operation + "未完成（0x" + ((uint)result).ToString("X8") + "）。", Marshal.GetExceptionForHR(result));
        }
        /// <summary>
        /// Removes an installed component on a worker thread. The linked token stops the work when
        /// either the caller cancels or the session is disposed.
        /// </summary>
        public Task<string> RemoveDependencyAsync(string id, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            return Task.Run(() =>
            {
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
                {
                    // The gates are taken in the order startup, then execution, and released in
                    // reverse order.
                    startupDependencyGate.Wait(linked.Token);
                    try {
                        executionGate.Wait(linked.Token);
                        try {
                            linked.Token.ThrowIfCancellationRequested();
                            // Startup dependencies are set to deferred and saved before anything
                            // is removed. If the save fails the old flag is restored; after a
                            // successful removal the flag stays set.
                            bool previousStartupPolicy = Settings.DeferStartupDependencies;
                            try {
                                Settings.DeferStartupDependencies = true;
                                SaveSettings();
                            } catch { Settings.DeferStartupDependencies = previousStartupPolicy; throw; }
                            // The four scan resource sets have their own removers. Every other id,
                            // including "all", goes to dependencies.
                            if (id == "scan") return ScanResources.Remove(root, linked.Token);
                            if (id == "scanAi") return ScanAiResources.Remove(root, linked.Token);
                            if (id == "scanShadow") return ScanShadowResources.Remove(root, linked.Token);
                            if (id == "scanMask") return ScanMaskResources.Remove(root, linked.Token);
                            string result = dependencies.RemoveConfiguredComponent(id, linked.Token);
                            // "all" also removes the four scan sets and joins every message with
                            // newlines.
                            if (id == "all") result += Environment.NewLine + ScanResources.Remove(root, linked.Token)
                                + Environment.NewLine + ScanAiResources.Remove(root, linked.Token)
                                + Environment.NewLine + ScanShadowResources.Remove(root, linked.Token)
                                + Environment.NewLine + ScanMaskResources.Remove(root, linked.Token);
                            return result;
                        } finally { executionGate.Release(); }
                    } finally { startupDependencyGate.Release(); }
                }
            });
        }
        /// <summary>
        /// Builds the output policy for one run. A per-feature "workbenchOutput" object overwrites
        /// output fields on the settings passed in, and the source scope is collected from the
        /// chosen paths plus "workbenchOutputScope".
        /// </summary>
        private static ExecutionOutputPolicy ApplyExecutionOutputPolicy(string operation, IDictionary<string, object> arguments, QuickSettings settings, IEnumerable<string> chosen)
        {
            var policy = new ExecutionOutputPolicy();
            object value;
            if (arguments.TryGetValue("workbenchOutput", out value)) {
                if (value == null) throw new InvalidDataException("本功能输出设置需要 JSON 对象。");
                var output = AsMap(value);
                // All five keys must be present; a missing key throws rather than falling back to
                // global output.
                foreach (var required in new[] { "outputMode", "outputDirectory", "namePattern", "conflict", "sourceFolders" }) {
                    if (!output.ContainsKey(required)) throw new InvalidDataException("本功能输出设置缺少 " + required + "，未回退到全局输出。");
                }
                settings.OutputMode = OutputPolicyText(output, "outputMode", settings.OutputMode);
                settings.OutputDirectory = OutputPolicyText(output, "outputDirectory", settings.OutputDirectory ?? "");
                settings.NamePattern = OutputPolicyText(output, "namePattern", settings.NamePattern);
                settings.Conflict = OutputPolicyText(output, "conflict", settings.Conflict);
                object split;
                if (!output.TryGetValue("sourceFolders", out split) || !(split is bool))
                    throw new InvalidDataException("输出设置 sourceFolders 需要布尔值。");
                // Per-source subfolders are used only by operations that can write several files
                // for one input; for all others the flag is ignored.
                policy.SourceFolders = (bool)split && (operation == "render" || operation == "renderLong" || operation == "markdownImages" || operation == "split" || operation == "extractImages" || (operation == "attachments" && StringValue(arguments, "mode", "list") == "extract"));
                // Checks the settings after the overrides, so an invalid per-feature value fails
                // here.
                ValidateSettings(settings);
            }
            IEnumerable values = null;
            if (arguments.TryGetValue("workbenchOutputScope", out value) && value != null) {
                values = value as IEnumerable;
                // Strings and dictionaries are enumerable too, so they are rejected explicitly;
                // only a plain array of paths is accepted.
                if (values == null || value is string || value is IDictionary)
                    throw new InvalidDataException("输出源文件范围需要路径数组。");
            }
            foreach (string path in chosen ?? new string[0]) AddOutputScopePath(policy, path);
            if (values != null) foreach (var item in values) {
                if (!(item is string)) throw new InvalidDataException("输出源文件范围中的路径需要文本。");
                AddOutputScopePath(policy, (string)item);
            }
            return policy;
        }
        /// <summary>
        /// Returns fallback when the key is absent and throws for any value that isn't a string,
        /// including null.
        /// </summary>
        private static string OutputPolicyText(IDictionary<string, object> output, string key, string fallback)
        {
            object value; if (!output.TryGetValue(key, out value)) return fallback;
            if (!(value is string)) throw new InvalidDataException("输出设置 " + key + " 需要文本。");
            return (string)value;
        }
        /// <summary>
        /// Blank paths are skipped. Others are made absolute and added once, ignoring case.
        /// </summary>
        private static void AddOutputScopePath(ExecutionOutputPolicy policy, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            string absolute = Path.GetFullPath(path.Trim().Trim('"'));
            if (!policy.SourceScope.Contains(absolute, StringComparer.OrdinalIgnoreCase)) policy.SourceScope.Add(absolute);
            // Checked after adding, so the 100,001st distinct path throws.
            if (policy.SourceScope.Count > 100000) throw new InvalidDataException("输出源文件范围过多，请分批处理。");
        }
        /// <summary>
        /// Returns the directory where output for one input is published. In "source" mode that is
        /// the input's own folder, or a separate markdown folder for transient markdown; otherwise
        /// it is the configured directory.
        /// </summary>
        private string ResolvePublishDirectory(string input, QuickSettings settings, ExecutionOutputPolicy policy, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            string baseDirectory = CanonicalOutputDirectory(settings.OutputMode == "source"
                ? (IsTransientMarkdown(input) ? MarkdownInputOutputDirectory(input) : Path.GetDirectoryName(Path.GetFullPath(input)))
                : settings.OutputDirectory);
            RequireOutputDirectory(baseDirectory, true);
            if (policy == null || !policy.SourceFolders) return baseDirectory;
            // The key joins the base and source paths with a newline, a character Windows paths
            // cannot contain, so different pairs never collide.
            string sourcePath = Path.GetFullPath(input), key = baseDirectory + "\n" + sourcePath;
            string destination; if (!policy.Directories.TryGetValue(key, out destination)) {
                // The subfolder is reserved once for each base-and-source pair, and later outputs
                // for the same input reuse it from policy.Directories.
                destination = ReserveSourceOutputDirectory(baseDirectory, sourcePath, cancellation);
                policy.Directories.Add(key, destination);
            }
            RequireOutputDirectory(destination, false);
            return destination;
        }
    }
}
