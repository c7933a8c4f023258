/*
 * Makes sure the Markdown render assets under md-render next to the program are complete, and
 * fetches them from the configured share as a zip only when the asset check fails. A second check
 * runs under the shared gate lock, so callers that waited while another thread installed the
 * assets return without downloading again. The zip is extracted into a uniquely named stage
 * directory and validated there before it replaces md-render, so a broken archive never overwrites
 * working assets.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace PdfWorkbench
{
    // Markdown 排版组件：排版页面与前端库随程序位于 md-render/；不完整时从 Quicker 提供的下载分享（zip）补齐。
    internal sealed partial class Dependencies
    {
        private string markdownShare = "";

        public void ConfigureMarkdownDownloadSource(string share)
        {
            markdownShare = (share ?? "").Trim();
        }

        public void PrepareMarkdownRuntime(string baseDirectory, Action<string, int> progress, CancellationToken cancellation)
        {
            string target = Path.Combine(baseDirectory, "md-render");
            if (progress != null) progress("正在检查 Markdown 渲染组件…", 2);
            try { MarkdownRenderer.RequireAssets(target); return; }
            catch (FileNotFoundException) when (markdownShare.Length > 0) { }
            lock (gate)
            {
                try { MarkdownRenderer.RequireAssets(target); return; }
                catch (FileNotFoundException) { }
                string part = Downloads("markdown");
                string stage = Path.Combine(baseDirectory, ".md-render-" + Guid.NewGuid().ToString("N"));
                try
                {
                    Fetch(markdownShare, part, 0, "Markdown 渲染组件", progress, cancellation);
                    if (progress != null) progress("正在解压 Markdown 渲染组件…", 75);
                    ZipFile.ExtractToDirectory(part, stage);
                    MarkdownRenderer.RequireAssets(stage);
                    cancellation.ThrowIfCancellationRequested();
                    if (Directory.Exists(target)) Directory.Delete(target, true);
                    Directory.Move(stage, target);
                }
                finally
                {
                    // The downloaded zip and any stage left behind by a failed or cancelled run
                    // are deleted in both cases; after a successful move the stage no longer
                    // exists.
                    File.Delete(part);
                    if (Directory.Exists(stage)) Directory.Delete(stage, true);
                }
            }
            if (progress != null) progress("Markdown 渲染组件已准备好", 100);
        }
    }
}
