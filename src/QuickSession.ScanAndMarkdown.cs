/*
 * Runs an external scan worker once per image and checks its reply before using any file it names.
 * It writes a JSON request into the job's temp directory, runs the worker, then reads and
 * validates the JSON response. ExecuteScanImages calls RunScanHelper for each page of a batch,
 * then either publishes each page image or builds one PDF whose pages are sized by
 * ScanPdfPaperSize. The Markdown members write pasted text into scratch task directories and track
 * each file's resource and output folders in maps guarded by gate. ClearMarkdownInputs empties
 * those maps and deletes the directories. The remaining members check disposal, then forward
 * preview, estimate, bookmark and draft-storage calls.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PdfWorkbench
{
    public sealed partial class QuickSession : IDisposable
    {
        /// <summary>
        /// Runs one worker pass: detect when detect is true, otherwise render. An empty output
        /// means no effect file may come back. When detect is true, original names the source
        /// preview the worker must produce. Model folders are fetched only when the settings need
        /// them. For example, a render with manual corners and the default shadowMode "model" at
        /// strength 60 still needs the detection models, because needsShadow forces needsDetect.
        /// </summary>
        private ScanPreviewResult RunScanHelper(string input, double[][] corners, IDictionary<string, object> args, string output, string original, bool detect, int maxEdge, JobContext context)
        {
            // Cancellation is checked before any model download starts.
            context.CancellationToken.ThrowIfCancellationRequested();
            var normalized = ScanStyles.Normalize(args);
            // The base model folder is always ensured. Each lambda turns the (message, percent)
            // callback into context.Progress(percent, message) order and skips reporting when
            // Progress is null.
            var modelDirectory = ScanResources.Ensure(root, scanDependencyShare, context.CancellationToken,
                (message, percent) => { if (context.Progress != null) context.Progress(percent, message); });
            var manual = corners != null;
            var strength = ScanNumber(normalized, "strength", 60, 0, 100);
            // Shadow and border-mask models are only used for renders, and strength 0 turns shadow
            // removal off entirely.
            var needsShadow = !detect && strength > 0 && StringValue(normalized, "shadowMode", "model") == "model";
            var needsMask = !detect && StringValue(normalized, "borderMode", "off") == "model";
            // Auto corner detection needs the detection models only when no manual corners are
            // given. Shadow and mask processing need them either way.
            var needsDetect = (!manual && StringValue(normalized, "detectMode", "auto") == "auto") || needsShadow || needsMask;
            // An empty string stands for "not needed" and is passed to the worker as such.
            var aiDirectory = !needsDetect ? "" : ScanAiResources.Ensure(root, scanAiDependencyShare, context.CancellationToken,
                (message, percent) => { if (context.Progress != null) context.Progress(percent, message); });
            var shadowDirectory = !needsShadow ? "" : ScanShadowResources.Ensure(root, scanShadowDependencyShare, context.CancellationToken,
                (message, percent) => { if (context.Progress != null) context.Progress(percent, message); });
            var maskDirectory = !needsMask ? "" : ScanMaskResources.Ensure(root, scanMaskDependencyShare, context.CancellationToken,
                (message, percent) => { if (context.Progress != null) context.Progress(percent, message); });
            // The worker is prepared against the base and detection model folders, so those must
            // be resolved first.
            var helper = ScanWorkerResources.Ensure(root, modelDirectory, aiDirectory, context.CancellationToken);
            // A fresh token keeps the request, response and mask files of concurrent jobs that
            // share a temp directory apart.
            var token = Guid.NewGuid().ToString("N");
            var request = Path.Combine(context.TempDirectory, "scan-" + token + ".request.json");
            var response = Path.Combine(context.TempDirectory, "scan-" + token + ".response.json");
            // A mask preview is only requested for a sized render (maxEdge > 0) with border
            // cleanup on. Otherwise the path stays empty and any mask the worker returns is
            // rejected below.
            var maskPreview = !detect && maxEdge > 0
                && StringValue(normalized, "borderMode", "off") != "off"
                ? Path.Combine(context.TempDirectory, "scan-mask-" + token + ".png") : "";
            // Number options go through ScanNumber again here, so an out-of-range strength,
            // brightness, contrast or quality fails before the worker is started. borderWidth is
            // passed through as given, or as 1.0 when absent.
            var payload = new Dictionary<string, object> {
                { "schemaVersion", 1 }, { "operation", detect ? "detect" : "render" }, { "input", IoPath(input) },
                { "corners", corners }, { "colorMode", StringValue(normalized, "colorMode", "color") },
                { "scanStyle", StringValue(normalized, "scanStyle", "natural") },
                { "scanStyleBase", StringValue(normalized, "scanStyleBase", "natural") },
                { "denoise", StringValue(normalized, "denoise", "light") },
                { "borderMode", StringValue(normalized, "borderMode", "off") },
                { "borderWidth", normalized.ContainsKey("borderWidth") ? normalized["borderWidth"] : 1.0 },
                { "adaptiveMode", StringValue(normalized, "adaptiveMode", "off") },
                { "maskModelsDirectory", maskDirectory }, { "maskPreview", maskPreview },
                { "finishMode", StringValue(normalized, "finishMode", "off") },
                { "creaseMode", StringValue(normalized, "creaseMode", "off") },
                { "dewarpMode", StringValue(normalized, "dewarpMode", "off") },
                { "shadowMode", StringValue(normalized, "shadowMode", "model") },
                { "detectMode", StringValue(normalized, "detectMode", "auto") },
                { "brightness", ScanNumber(normalized, "brightness", 0, -30, 30) }, { "contrast", ScanNumber(normalized, "contrast", 0, -30, 30) },
                { "modelsDirectory", aiDirectory }, { "shadowModelsDirectory", shadowDirectory },
                { "strength", ScanNumber(normalized, "strength", 60, 0, 100) }, { "maxEdge", maxEdge },
                { "jpegQuality", ScanNumber(normalized, "quality", 92, 40, 100) },
                { "output", string.IsNullOrEmpty(output) ? "" : IoPath(output) },
                { "sourcePreview", string.IsNullOrEmpty(original) ? "" : IoPath(original) }
            };
            try
            {
                // The source stays open with FileShare.Read during the whole worker run, so other
                // processes can read it but not write it until the result is checked.
                using (var sourceStream = new FileStream(IoPath(input), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The signature is file length and last-write ticks, for example
                    // "204800:5000". A nonempty scanSourceSignature from args must match it, so
                    // corners found on an earlier version of the image are never applied to a
                    // changed file.
                    var current = sourceStream.Length.ToString(Inv) + ":" + File.GetLastWriteTimeUtc(IoPath(input)).Ticks.ToString(Inv);
                    var expected = StringValue(args, "scanSourceSignature", "");
                    if (expected.Length > 0 && current != expected) throw new IOException("源图片已在修正期间发生变化，请重新识别四角后导出。");
                    // The request file must exist before the worker starts because its path is the
                    // worker's first argument and the response path is its second.
                    WriteAtomic(IoPath(request), payload, false, context.CancellationToken);
                    var spec = new ProcessSpec
                    {
                        FileName = PlainPath(helper), WorkingDirectory = IoPath(Path.GetDirectoryName(helper)),
                        Arguments = new List<string> { IoPath(request), IoPath(response) }, SuccessExitCodes = new[] { 0 }
                    };
                    if (Path.DirectorySeparatorChar == '/') { spec.Arguments.Insert(0, spec.FileName); spec.FileName = "mono"; } // on Linux the .NET worker runs through mono
                    var process = RunProcess(spec, context);
                    // A cancel during the run is reported as cancellation rather than as a missing
                    // or partial response.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    if (!File.Exists(IoPath(response))) throw new IOException("扫描处理组件未返回结果，请检查组件完整性及本机运行库。");
                    // The response is read with a limit argument of 1 << 20, which is 1,048,576.
                    var result = ReadObject(IoPath(response), 1 << 20);
                    // The worker's own "ok" flag is checked before the exit code, so its error
                    // text is shown when it reports a failure.
                    if (!BooleanValue(result, "ok", false)) throw new InvalidOperationException(StringValue(result, "error", "扫描增强未完成。"));
                    if (process.ExitCode != 0) throw new InvalidOperationException("扫描处理组件异常结束，未发布结果。");
                    var resultOutput = StringValue(result, "outputPath", "");
                    if (!string.IsNullOrEmpty(resultOutput)) resultOutput = PlainPath(resultOutput);
                    // When an output was requested, the returned path must equal it (ignoring
                    // case), exist, and sit inside the job temp directory. Otherwise nothing is
                    // published.
                    if (!string.IsNullOrEmpty(output))
                    {
                        if (!string.Equals(resultOutput, PlainPath(output), StringComparison.OrdinalIgnoreCase)
                            || !File.Exists(IoPath(resultOutput)) || !Within(context.TempDirectory, resultOutput))
                            throw new InvalidDataException("扫描结果路径与当前任务不一致。");
                    }
                    // A detect-only call gave no output path, so any effect file in the reply is
                    // treated as invalid data.
                    if (string.IsNullOrEmpty(output) && !string.IsNullOrEmpty(resultOutput)) throw new InvalidDataException("扫描识别返回了非预期的效果文件。");
                    var prepared = StringValue(result, "sourcePreviewPath", "");
                    if (!string.IsNullOrEmpty(prepared)) prepared = PlainPath(prepared);
                    // For detect calls the returned source preview path must match the requested
                    // original and that file must exist.
                    if (detect && (!string.Equals(prepared, original, StringComparison.OrdinalIgnoreCase) || !File.Exists(IoPath(original))))
                        throw new InvalidDataException("扫描原件预览未生成。");
                    var resultMask = StringValue(result, "maskPreviewPath", "");
                    // A mask path is accepted only if one was requested, matches it exactly, lies
                    // in the temp directory and exists.
                    if (resultMask.Length > 0)
                    {
                        resultMask = PlainPath(resultMask);
                        if (string.IsNullOrEmpty(maskPreview) || !string.Equals(resultMask, maskPreview, StringComparison.OrdinalIgnoreCase)
                            || !Within(context.TempDirectory, resultMask) || !File.Exists(IoPath(resultMask)))
                            throw new InvalidDataException("扫描清理蒙版路径与当前任务不一致。");
                    }
                    // Width and height are read with the indexer, so a reply without them fails
                    // here instead of returning zeros. cornerMethod falls back to detectorMethod,
                    // and blank warnings and notes are dropped. current is returned so callers can
                    // send it back later as scanSourceSignature.
                    return new ScanPreviewResult {
                        Width = Convert.ToInt32(result["width"], Inv), Height = Convert.ToInt32(result["height"], Inv),
                        Corners = result.TryGetValue("corners", out var cornersRaw) ? ScanPoints(cornersRaw) : null,
                        Detected = BooleanValue(result, "detected", false), SourcePreviewPath = prepared, OutputPath = resultOutput,
                        SourceSignature = current, CornerMethod = StringValue(result, "cornerMethod", StringValue(result, "detectorMethod", "")),
                        Warnings = result.TryGetValue("warnings", out var warningsRaw) ? Values(warningsRaw).Select(value => Convert.ToString(value, Inv)).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray() : new string[0],
                        CandidateCorners = result.TryGetValue("candidateCorners", out cornersRaw) && cornersRaw != null ? ScanPoints(cornersRaw) : null,
                        NeedsReview = BooleanValue(result, "needsReview", false),
                        DetectionReason = StringValue(result, "detectionReason", ""),
                        DetectionDiagnostics = result.TryGetValue("detectionDiagnostics", out cornersRaw) ? cornersRaw : null,
                        MaskPreviewPath = resultMask,
                        ProcessingNotes = result.TryGetValue("processingNotes", out var notesRaw) ? Values(notesRaw).Select(value => Convert.ToString(value, Inv)).Where(value => !string.IsNullOrWhiteSpace(value)).ToArray() : new string[0]
                    };
                }
            }
            finally
            {
                // Only the request and response files are removed. The output and mask files stay
                // for the caller. Delete errors are ignored so they cannot hide the real result or
                // exception.
                foreach (var helperFile in new[] { request, response })
                    try { if (File.Exists(IoPath(helperFile))) File.Delete(IoPath(helperFile)); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// Options are checked once, before any page is processed, so a bad mode or format fails
        /// without doing any worker runs. The PDF operation always renders JPG pages, whatever
        /// format says.
        /// </summary>
        private Dictionary<string, object> ExecuteScanImages(IList<string> paths, string operation, IDictionary<string, object> args, JobContext context)
        {
            var pdf = operation == "scanEnhancePdf";
            var mode = StringValue(args, "mode", "merge");
            if (pdf && mode != "merge" && mode != "separate") throw new ArgumentException("扫描 PDF 输出方式应为合成或分别输出。");
            var format = StringValue(args, "format", "jpg").ToLowerInvariant();
            if (format != "jpg" && format != "png") throw new ArgumentException("扫描图片格式应为 JPG 或 PNG。");
            // dpi (72–600) and paper only matter for PDF page sizing.
            var dpi = ScanNumber(args, "dpi", 200, 72, 600);
            var paper = StringValue(args, "paper", "A4").Trim();
            var outputs = new List<string>();
            var pageFiles = new List<string>();
            var sizes = new List<PdfPageSize>();
            var details = new List<object>();
            for (var index = 0; index < paths.Count; index++)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                var path = paths[index];
                double[][] corners = null;
                // Manual corners are looked up by case-insensitive path match, and the first match
                // wins. Pages without an entry use auto detection.
                if (args.TryGetValue("scanCornersByPath", out var rawCorners) && rawCorners is IDictionary<string, object> cornerMap)
                    foreach (var pair in cornerMap)
                        if (string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase)) { corners = ScanPoints(pair.Value); break; }
                // Each page gets its own copy of args, so the source signature set for one page
                // never carries over to the next.
                var pageArgs = CloneMap(args);
                if (args.TryGetValue("scanSourceSignaturesByPath", out rawCorners) && rawCorners is IDictionary<string, object> signatures)
                    foreach (var pair in signatures)
                        if (string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase)) { pageArgs["scanSourceSignature"] = pair.Value; break; }
                // Page files are numbered by batch position. For example, index 3 becomes
                // scan-page-00003.jpg (or .png for image output in PNG).
                var output = Path.Combine(context.TempDirectory, "scan-page-" + index.ToString("D5", Inv) + (pdf || format == "jpg" ? ".jpg" : ".png"));
                // Pages share 0–90 percent of the progress bar. For example, page index 2 of 4
                // reports 2*90/4 = 45. The final 100 is sent after the optional PDF step.
                if (context.Progress != null) context.Progress(index * 90 / Math.Max(1, paths.Count), "扫描增强 " + (index + 1) + " / " + paths.Count + " · " + Path.GetFileName(path));
                // Renders pass no source preview and maxEdge 0, so no mask preview is requested.
                var result = RunScanHelper(path, corners, pageArgs, output, "", false, 0, context);
                details.Add(new { path, detected = result.Detected, corners = result.Corners, method = result.CornerMethod, warnings = result.Warnings });
                if (context.Warn != null && result.Warnings != null)
                    foreach (var warning in result.Warnings) context.Warn(Path.GetFileName(path) + "：" + warning);
                if (!pdf)
                {
                    outputs.Add(output);
                    if (context.AddOutput != null) context.AddOutput(output);
                }
                else
                {
                    pageFiles.Add(output);
                    // Only the pixel size is needed here. The file is opened read-only and closed
                    // again before PdfImageDocument reads it.
                    using (var stream = new FileStream(IoPath(output), FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var image = Image.FromStream(stream, false, false))
                        sizes.Add(ScanPdfPaperSize(paper, image.Width, image.Height, dpi));
                }
                // The warning only fires when auto detection was used and failed. Manual corners
                // never produce it.
                if (corners == null && !result.Detected && context.Warn != null)
                    context.Warn(Path.GetFileName(path) + "：未可靠识别纸张边缘，已保留整图；可在工作台模式中手动修正。");
            }
            if (pdf)
            {
                // All pages go into one PDF in batch order. pageFiles and sizes line up by index.
                var document = Path.Combine(context.TempDirectory, "扫描增强.pdf");
                PdfImageDocument.Write(pageFiles.Select(IoPath).ToArray(), sizes, IoPath(document), context.CancellationToken, true);
                outputs.Add(document);
                if (context.AddOutput != null) context.AddOutput(document);
            }
            if (context.Progress != null) context.Progress(100, "扫描增强已完成");
            return new Dictionary<string, object> { { "outputs", outputs.ToArray() }, { "details", details.ToArray() } };
        }
        /// <summary>
        /// Reads an integer option. A missing key or null args gives fallback, and the fallback is
        /// range-checked too. The range check runs before rounding, so 59.6 becomes 60, while 100.4
        /// with max 100 throws instead of being clamped.
        /// </summary>
        private static int ScanNumber(IDictionary<string, object> args, string key, int fallback, int min, int max)
        {
            var raw = args != null && args.TryGetValue(key, out var value) ? Convert.ToDouble(value, Inv) : fallback;
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < min || raw > max) throw new ArgumentException("扫描参数 " + key + " 超出范围。");
            return (int)Math.Round(raw);
        }
        /// <summary>
        /// Returns the page size in PDF points. For "original" or "auto" the pixels are scaled by
        /// 72/dpi, so 1654×2339 at 200 dpi gives about 595.4×842.0. Named papers come from
        /// PdfEngine.Paper. Only A4 is turned to landscape when the image is wider than tall.
        /// </summary>
        private static PdfPageSize ScanPdfPaperSize(string paper, int width, int height, int dpi)
        {
            if (string.Equals(paper, "original", StringComparison.OrdinalIgnoreCase) || string.Equals(paper, "auto", StringComparison.OrdinalIgnoreCase))
                return new PdfPageSize { Width = width * 72.0 / dpi, Height = height * 72.0 / dpi };
            PdfEngine.Paper(paper, out var paperWidth, out var paperHeight);
            if (string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase) && width > height) { var temp = paperWidth; paperWidth = paperHeight; paperHeight = temp; }
            return new PdfPageSize { Width = paperWidth, Height = paperHeight };
        }
        /// <summary>
        /// Needs exactly four points of exactly two numbers each, and converts each number with the
        /// invariant culture.
        /// </summary>
        private static double[][] ScanPoints(object raw)
        {
            var list = Values(raw); if (list.Count != 4) throw new ArgumentException("手动修正需要四个角点。");
            return list.Select(value => { var point = Values(value); if (point.Count != 2) throw new ArgumentException("扫描角点坐标格式错误。"); return new[] { Convert.ToDouble(point[0], Inv), Convert.ToDouble(point[1], Inv) }; }).ToArray();
        }
        /// <summary>
        /// The draft store is created on first use under its own lock, so concurrent first calls
        /// share a single instance.
        /// </summary>
        private QuickMarkdownDraftStore MarkdownDraftStorage
        {
            get
            {
                lock (markdownDraftStorageGate) return markdownDraftStorage ?? (markdownDraftStorage = new QuickMarkdownDraftStore(DataRoot));
            }
        }
        /// <summary>
        /// This only builds the path and does not check whether the file exists.
        /// </summary>
        internal string MarkdownDraftStorePath { get { return Path.Combine(DataRoot, "markdown-draft.json"); } }
        /// <summary>
        /// The store is resolved on the calling thread, and Load then runs on the thread pool with
        /// the same token.
        /// </summary>
        internal Task<QuickMarkdownDraftRecord> LoadMarkdownDraftAsync(CancellationToken cancellation)
        {
            ThrowIfDisposed();
            var storage = MarkdownDraftStorage;
            return Task.Run(() => storage.Load(cancellation), cancellation);
        }
        internal Task SaveMarkdownDraftAsync(QuickMarkdownDraftRecord draft, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            return MarkdownDraftStorage.SaveAsync(draft, cancellation);
        }
        /// <summary>
        /// Uses the same SaveAsync path as SaveMarkdownDraftAsync.
        /// </summary>
        internal Task ReplaceMarkdownDraftAsync(QuickMarkdownDraftRecord draft, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            return MarkdownDraftStorage.SaveAsync(draft, cancellation);
        }
        /// <summary>
        /// This is the synchronous counterpart of the save calls.
        /// </summary>
        internal void FlushMarkdownDraft(QuickMarkdownDraftRecord draft) { ThrowIfDisposed(); MarkdownDraftStorage.Flush(draft); }
        internal bool HasInitialFileInput { get; private set; }
        /// <summary>
        /// The public overload always adds the new file to the batch and rejects blank text.
        /// </summary>
        public string CreateMarkdownInput(string text, string title, string resourceDirectory)
        { return CreateMarkdownInput(text, title, resourceDirectory, true); }
        /// <summary>
        /// Writes text to a new task directory as a UTF-8 file without a BOM and returns its path.
        /// Text longer than the draft store's MaximumTextLength is refused. The title is cleaned
        /// with SafeName and one ".md" ending is removed, so "notes.md" becomes "notes.md" and not
        /// "notes.md.md". A title that ends up blank falls back to the default name.
        /// </summary>
        internal string CreateMarkdownInput(string text, string title, string resourceDirectory, bool addToBatch, bool allowEmpty = false)
        {
            ThrowIfDisposed(); text = text ?? "";
            if (!allowEmpty && string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("剪贴板中没有可处理的文本。");
            if (text.Length > QuickMarkdownDraftStore.MaximumTextLength)
                throw new ArgumentException("文本较大，请保存为 MD 文件后加入本批处理。");
            if (!string.IsNullOrWhiteSpace(resourceDirectory) && !Directory.Exists(resourceDirectory))
                throw new DirectoryNotFoundException("图片资源目录不存在。");
            var directory = CreateTaskDirectory("markdown-input");
            var safeTitle = SafeName(string.IsNullOrWhiteSpace(title) ? "剪贴板Markdown" : title);
            if (safeTitle.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) safeTitle = safeTitle.Substring(0, safeTitle.Length - 3);
            if (string.IsNullOrWhiteSpace(safeTitle)) safeTitle = "剪贴板Markdown";
            var path = Path.Combine(directory, safeTitle + ".md");
            // The directory is recorded before writing, so ClearMarkdownInputs can still find it
            // if cleanup after a failure does not succeed.
            lock (gate) { markdownInputDirectories.Add(directory); }
            try
            {
                File.WriteAllText(path, text, new UTF8Encoding(false));
                lock (gate)
                {
                    // The entry in this map is what makes the file count as transient. An empty
                    // string means there is no image resource folder.
                    markdownInputResources[path] = string.IsNullOrWhiteSpace(resourceDirectory)
                        ? "" : Path.GetFullPath(resourceDirectory);
                }
                if (addToBatch) AddFiles(new[] { path });
                return path;
            }
            catch
            {
                lock (gate) { markdownInputResources.Remove(path); }
                // The directory is dropped from the list only when DeleteScratch reports success.
                // Otherwise it stays recorded for ClearMarkdownInputs.
                if (DeleteScratch(directory, "markdown-input-")) lock (gate) { markdownInputDirectories.Remove(directory); }
                throw;
            }
        }
        /// <summary>
        /// Paths are normalised with GetFullPath before lookup, so relative and absolute forms
        /// match the same entry.
        /// </summary>
        internal bool IsTransientMarkdown(string path)
        { lock (gate) { return markdownInputResources.ContainsKey(Path.GetFullPath(path)); } }
        internal string MarkdownResourceDirectory(string path)
        { lock (gate) { return markdownInputResources.TryGetValue(Path.GetFullPath(path), out var value) ? value : ""; } }
        /// <summary>
        /// This is a fixed subfolder of the user's personal folder. It is used when a transient
        /// input has no output folder of its own.
        /// </summary>
        internal static string MarkdownClipboardOutputDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PDF工作台输出");
        }
        /// <summary>
        /// Chooses where output for a transient file goes. If the origin is itself transient, its
        /// recorded folder is used, or the default folder if none is recorded. Otherwise the origin
        /// file's own directory is used. For example, an origin of C:\docs\a.md sends output to
        /// C:\docs. Non-transient paths and blank sources are ignored.
        /// </summary>
        internal void SetMarkdownInputOrigin(string path, string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return;
            var full = Path.GetFullPath(path);
            var origin = Path.GetFullPath(source);
            lock (gate)
            {
                if (!markdownInputResources.ContainsKey(full)) return;
                string directory;
                if (markdownInputResources.ContainsKey(origin))
                    directory = markdownInputOutputDirectories.TryGetValue(origin, out directory)
                        ? directory : MarkdownClipboardOutputDirectory();
                else directory = Path.GetDirectoryName(origin);
                markdownInputOutputDirectories[full] = directory;
            }
        }
        internal string MarkdownInputOutputDirectory(string path)
        {
            lock (gate)
            {
                return markdownInputOutputDirectories.TryGetValue(Path.GetFullPath(path), out var value)
                    ? value : MarkdownClipboardOutputDirectory();
            }
        }
        /// <summary>
        /// The maps are cleared under the lock, but deleting files happens outside it. Directories
        /// that cannot be deleted now are handed to DeleteMarkdownInputDirectory on the thread pool
        /// and stay in the list.
        /// </summary>
        private void ClearMarkdownInputs()
        {
            string[] directories;
            lock (gate)
            {
                directories = markdownInputDirectories.ToArray();
                markdownInputResources.Clear();
                markdownInputOutputDirectories.Clear();
            }
            foreach (var directory in directories)
                if (DeleteScratch(directory, "markdown-input-")) lock (gate) { markdownInputDirectories.Remove(directory); }
                else { var pending = directory; Task.Run(() => DeleteMarkdownInputDirectory(pending)); }
        }
        public Task<QuickDocumentPreview> PreviewDocumentEffectAsync(string operation, IDictionary<string, object> arguments, string path, int unit, int width, bool refreshLayout, CancellationToken cancellation)
        {
            ThrowIfDisposed(); path = Path.GetFullPath(path);
            // A Markdown file counts even for other operations, so the feature switch also blocks
            // previews of .md inputs for operations such as conversion.
            var markdownInput = operation == "markdownPdf" || operation == "markdownImages" || Kind(path) == "markdown";
            if (markdownInput && !MarkdownFeatureEnabled)
                throw new InvalidOperationException("Markdown 功能已关闭，可在设置的功能管理中开启。");
            // The caller's arguments are cloned, so the encoding and resource settings added below
            // never change the caller's map.
            var args = CloneMap(arguments ?? new Dictionary<string, object>());
            if (operation == "markdownPdf" || operation == "markdownImages")
            {
                // Transient files were written as UTF-8, so their encoding is forced regardless of
                // what the caller asked for.
                if (IsTransientMarkdown(path)) args["encoding"] = "utf-8";
                var resources = MarkdownResourceDirectory(path);
                if (!string.IsNullOrWhiteSpace(resources)) args["resourceDirectory"] = resources;
            }
            // Settings are captured once, so a change made while the preview is running does not
            // mix old and new values.
            var settings = SnapshotSettings();
            return RefreshDocumentPreviewAsync(markdownInput, args, settings, operation, path, unit, width, refreshLayout, cancellation);
        }
        /// <summary>
        /// Previews an already prepared Markdown snapshot. The password is always blanked, so
        /// prepared content is never opened with the caller's password.
        /// </summary>
        internal Task<QuickDocumentPreview> PreviewPreparedMarkdownDocumentAsync(string operation, IDictionary<string, object> arguments, string prepared, int unit, int width, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            if (operation != "markdownPdf" && operation != "markdownImages") throw new ArgumentException("不是 Markdown 预览快照。");
            prepared = Path.GetFullPath(prepared);
            var args = CloneMap(arguments ?? new Dictionary<string, object>());
            args["password"] = "";
            return RefreshPreparedDocumentPreviewAsync(args, operation, prepared, unit, width, cancellation);
        }
        public Task<Dictionary<string, object>> EstimateLongImagesAsync(string path, IDictionary<string, object> arguments, CancellationToken cancellation)
        {
            ThrowIfDisposed(); path = Path.GetFullPath(path);
            var args = CloneMap(arguments ?? new Dictionary<string, object>());
            return RefreshLongImagePlanAsync(path, args, cancellation);
        }
        /// <summary>
        /// The length and modification ticks are taken before reading, so a caller can later tell
        /// whether the PDF changed after its bookmarks were loaded. The page count comes from
        /// ProbeAsync, which also tests the password first.
        /// </summary>
        public async Task<QuickBookmarkDocument> ReadBookmarksAsync(string path, string password, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            path = Path.GetFullPath(path);
            if (Kind(path) != "pdf" || !File.Exists(path)) throw new ArgumentException("请只选择一份现有 PDF 管理书签。");
            var info = new FileInfo(path);
            var probe = await ProbeAsync(path, password, cancellation).ConfigureAwait(false);
            // Bookmark parsing runs on the thread pool and the tree is built there too.
            var nodes = await Task.Run(() => QuickBookmarkNode.ReadTree(PdfEngine.BookmarkList(path, password ?? "", cancellation))).ConfigureAwait(false);
            return new QuickBookmarkDocument { Path = path, PageCount = Convert.ToInt32(probe["pages"], Inv), Length = info.Length, ModifiedUtcTicks = info.LastWriteTimeUtc.Ticks, Nodes = nodes };
        }
        /// <summary>
        /// Any folderGrouping other than "all" or "folder" throws, even for operations it does not
        /// affect. Grouping applies to merge, and to imagesToPdf or scanEnhancePdf unless mode is
        /// "separate". For example, imagesToPdf with folderGrouping "folder" and no mode groups the
        /// output, because mode defaults to "merge".
        /// </summary>
        private static bool FolderGroupingApplies(string operation, IDictionary<string, object> arguments)
        {
            var mode = StringValue(arguments, "folderGrouping", "all");
            if (mode != "all" && mode != "folder") throw new ArgumentException("文件夹分组方式应为 all 或 folder。");
            return mode == "folder" && (operation == "merge" || ((operation == "imagesToPdf" || operation == "scanEnhancePdf") && StringValue(arguments, "mode", "merge") != "separate"));
        }
        /// <summary>
        /// The target's old snapshot is always removed first, so a null source or a missing or null
        /// value leaves the target without one. A present value is passed through CloneMap rather
        /// than assigned straight from source.
        /// </summary>
        public static void CopyFolderGroupingSnapshot(IDictionary<string, object> source, IDictionary<string, object> target)
        {
            target.Remove(FolderGroupSnapshotKey);
            object value;
            if (source == null || !source.TryGetValue(FolderGroupSnapshotKey, out value) || value == null) return;
            var copy = CloneMap(new Dictionary<string, object> { { FolderGroupSnapshotKey, value } });
            target[FolderGroupSnapshotKey] = copy[FolderGroupSnapshotKey];
        }
    }
}
