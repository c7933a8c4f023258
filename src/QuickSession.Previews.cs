/*
 * Builds preview results for a session: scan-enhancement previews of images, rendered page
 * previews of documents (Markdown is first laid out as a PDF), and long-image grouping estimates.
 * Each call links the caller's token to the session lifetime token and waits on a semaphore, so
 * only one call per gate runs at a time. Scan previews use their own gate; the other three calls
 * share previewGate. Each call hands the helper or engine a context bound to a scratch directory.
 * Directories backing a returned result are registered as previews; the rest are deleted in
 * finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PdfWorkbench;

public sealed partial class QuickSession : IDisposable
{
    /// <summary>
    /// Exactly one output path is set: detect mode passes a source-image path and an empty result
    /// path, otherwise the reverse. One scan directory is reused across calls.
    /// </summary>
    private async Task<ScanPreviewResult> RefreshScanMaskPreviewAsync(string input, double[][] points, IDictionary<string, object> snapshot, bool detect, CancellationToken cancellation, Action<int, string> progress)
    {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
            // This wait sits outside the try, so a cancelled wait throws without reaching the
            // Release in finally.
            await scanPreviewGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                if (Kind(input) != "image" || !File.Exists(IoPath(input))) { throw new ArgumentException("扫描增强需要有效的图片文件。"); }
                // The directory is recreated and registered again if it was never made or has
                // since been removed from disk.
                if (string.IsNullOrEmpty(scanPreviewDirectory) || !Directory.Exists(IoPath(scanPreviewDirectory)))
                {
                    scanPreviewDirectory = CreateTaskDirectory("preview");
                    RegisterPreview(scanPreviewDirectory);
                }
                // A fresh nonce per call gives every output a new filename, so a file an earlier
                // preview returned is never overwritten.
                var nonce = Guid.NewGuid().ToString("N");
                var resultPath = detect ? string.Empty : Path.Combine(scanPreviewDirectory, "scan-result-" + nonce + ".png");
                var sourcePath = detect ? Path.Combine(scanPreviewDirectory, "scan-source-" + nonce + ".png") : string.Empty;
                var childContext = Context(scanPreviewDirectory, linked.Token, progress);
                // maxEdge is read from the snapshot, with 1200 as the default and 1 and 30000 as
                // the bounds.
                var preview = RunScanHelper(input, points, snapshot, resultPath, sourcePath, detect, ScanNumber(snapshot, "maxEdge", 1200, 1, 30000), childContext);
                linked.Token.ThrowIfCancellationRequested();
                // Keeps the 32 newest result images by write time. Delete failures are swallowed,
                // because a file may still be open.
                foreach (var file in new DirectoryInfo(IoPath(scanPreviewDirectory)).GetFiles("scan-result-*.png").OrderByDescending(file => file.LastWriteTimeUtc).Skip(32)) { try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                // Same pruning for masks, except the mask this call returns is never deleted.
                // Paths are compared case-insensitively.
                foreach (var file in new DirectoryInfo(IoPath(scanPreviewDirectory)).GetFiles("scan-mask-*.png").OrderByDescending(file => file.LastWriteTimeUtc).Skip(32)) { if (!string.Equals(PlainPath(file.FullName), preview.MaskPreviewPath, StringComparison.OrdinalIgnoreCase)) { try { file.Delete(); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
                return preview;
            }
            finally { scanPreviewGate.Release(); }
        }
    }

    /// <summary>
    /// Makes up to six attempts, 350 ms apart (about 2.1 s in all). The directory leaves the
    /// tracked set only after a successful delete; if every attempt fails, it stays tracked.
    /// </summary>
    private async Task DeleteMarkdownInputDirectory(string pending)
    {
        for (var attempt = 0; attempt < 6; ++attempt)
        {
            await Task.Delay(350).ConfigureAwait(false);
            if (DeleteScratch(pending, "markdown-input-")) { lock (gate) { this.markdownInputDirectories.Remove(pending); } break; }
        }
    }

    private async Task<QuickDocumentPreview> RefreshDocumentPreviewAsync(
        bool markdownInput,
        Dictionary<string, object> args,
        QuickSettings settings,
        string operation,
        string path,
        int unit,
        int width,
        bool refreshLayout,
        CancellationToken cancellation)
    {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
            // WaitAsync is inside the try here, so this flag keeps finally from releasing a gate
            // that was never entered.
            var acquired = false;
            string directory = null;
            var directoryRegistered = false;
            try
            {
                await previewGate.WaitAsync(linked.Token).ConfigureAwait(false);
                acquired = true;
                if (markdownInput && !MarkdownFeatureEnabled) { throw new InvalidOperationException("Markdown 功能已关闭，可在设置的功能管理中开启。"); }
                directory = CreateTaskDirectory("preview");
                var childContext = Context(directory, linked.Token);
                var renderPath = path;
                if (operation == "markdownPdf" || operation == "markdownImages")
                {
                    var source = new FileInfo(path);
                    if (!source.Exists) { throw new FileNotFoundException("Markdown 源文件已不存在。", path); }
                    // Ordinal key sorting makes the serialized arguments independent of insertion
                    // order, so equal options always give an equal cache key.
                    var cacheArgs = new SortedDictionary<string, object>(args, StringComparer.Ordinal);
                    string cacheKey;
                    // The key hashes the full path, byte length, last-write ticks and serialized
                    // options. Editing the file or changing any option therefore forces a new
                    // layout.
                    using (var digest = SHA256.Create()) { cacheKey = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(source.FullName + "\n" + source.Length.ToString(Inv) + "\n" + source.LastWriteTimeUtc.Ticks.ToString(Inv) + "\n" + Serializer().Serialize(cacheArgs)))); }
                    // Layout runs again when forced, when the key changed, or when the cached PDF
                    // is gone.
                    if (refreshLayout || cacheKey != markdownPreviewKey || string.IsNullOrWhiteSpace(markdownPreviewPdf) || !File.Exists(markdownPreviewPdf))
                    {
                        renderPath = Engine(childContext, settings).PrepareMarkdownPdf(path, args, childContext);
                        linked.Token.ThrowIfCancellationRequested();
                        // The produced PDF must sit inside this call's directory, because that
                        // directory is what gets registered and kept.
                        if (!Within(directory, renderPath) || !File.Exists(renderPath)) { throw new IOException("Markdown 排版预览未生成有效 PDF。"); }
                        markdownPreviewKey = cacheKey;
                        markdownPreviewPdf = renderPath;
                        // The directory is registered at once because the cache now points into
                        // it, so it must outlive this call even if a later step throws.
                        RegisterPreview(directory);
                        directoryRegistered = true;
                    }
                    else { renderPath = markdownPreviewPdf; }
                    // This runs after the key is computed and overwrites the caller's dictionary
                    // in place, for both the fresh and the cached PDF.
                    args["password"] = "";
                }
                var preview = Engine(childContext, settings).BuildDocumentPreview(operation, args, renderPath, unit, width, childContext);
                // Records which PDF was rendered, so a later RefreshPreparedDocumentPreviewAsync
                // can preview it again without layout.
                if (operation == "markdownPdf" || operation == "markdownImages") { preview.PreparedDocumentPath = renderPath; }
                linked.Token.ThrowIfCancellationRequested();
                // A missing image, an empty image, or an image outside the directory is rejected
                // before anything is registered.
                if (!Within(directory, preview.ImagePath) || !File.Exists(preview.ImagePath) || new FileInfo(preview.ImagePath).Length == 0L) { throw new IOException("文档效果预览图片未生成。"); }
                // On a cache hit the directory was not registered above; registering here keeps
                // the new image alive.
                if (!directoryRegistered) { RegisterPreview(directory); directoryRegistered = true; }
                return preview;
            }
            finally
            {
                // Runs on any throw or cancellation. On a cache hit the reused PDF lives in an
                // earlier registered directory, so it survives this delete.
                if (!directoryRegistered && directory != null) { DeleteScratch(directory, "preview-"); }
                if (acquired) { previewGate.Release(); }
            }
        }
    }

    /// <summary>
    /// Previews an already prepared PDF again with no layout step, passing null settings to the
    /// engine.
    /// </summary>
    private async Task<QuickDocumentPreview> RefreshPreparedDocumentPreviewAsync(
        Dictionary<string, object> args,
        string operation,
        string prepared,
        int unit,
        int width,
        CancellationToken cancellation)
    {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
            var acquired = false;
            string directory = null;
            var directoryRegistered = false;
            try
            {
                await previewGate.WaitAsync(linked.Token).ConfigureAwait(false);
                acquired = true;
                // The prepared file may have been released since it was produced.
                if (!File.Exists(prepared)) { throw new IOException("上次排版预览已释放，请点击“渲染预览”重新生成。"); }
                directory = CreateTaskDirectory("preview");
                var childContext = Context(directory, linked.Token);
                var preview = Engine(childContext, null).BuildDocumentPreview(operation, args, prepared, unit, width, childContext);
                linked.Token.ThrowIfCancellationRequested();
                if (!Within(directory, preview.ImagePath) || !File.Exists(preview.ImagePath) || new FileInfo(preview.ImagePath).Length == 0L) { throw new IOException("文档效果预览图片未生成。"); }
                preview.PreparedDocumentPath = prepared;
                RegisterPreview(directory);
                directoryRegistered = true;
                return preview;
            }
            finally
            {
                if (!directoryRegistered && directory != null) { DeleteScratch(directory, "preview-"); }
                if (acquired) { previewGate.Release(); }
            }
        }
    }

    private async Task<Dictionary<string, object>> RefreshLongImagePlanAsync(string path, Dictionary<string, object> args, CancellationToken cancellation)
    {
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
            var acquired = false;
            string directory = null;
            try
            {
                await previewGate.WaitAsync(linked.Token).ConfigureAwait(false);
                acquired = true;
                var pdfium = dependencies.FindTool("pdfium");
                if (string.IsNullOrWhiteSpace(pdfium)) { throw new InvalidOperationException("PDFium 尚未配置；准备组件后可计算分组，或点击预览按需准备。"); }
                // The native library is loaded before the engine can call into it.
                PdfiumNative.EnsureLoaded(pdfium);
                directory = CreateTaskDirectory("preview");
                var childContext = Context(directory, linked.Token);
                return Engine(childContext, null).EstimateLongImagePlan(path, args, childContext);
            }
            finally
            {
                // The scratch directory is always deleted, because only the plan dictionary is
                // returned and nothing references files inside it.
                if (directory != null) { DeleteScratch(directory, "preview-"); }
                if (acquired) { previewGate.Release(); }
            }
        }
    }
}
