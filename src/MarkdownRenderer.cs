/*
 * Converts a Markdown file into a paged PDF by loading it into a hidden WebView2 page built from
 * bundled renderer assets, then printing that page to PDF. RenderPdf validates and reads the input
 * and builds a settings dictionary. It then starts a dedicated STA thread with its own dispatcher,
 * which runs RenderOnStaAsync and hands the result back through a TaskCompletionSource while the
 * caller blocks. RenderOnStaAsync writes a generated render.html into a per-run profile folder and
 * serves it and the assets through virtual host mappings, passing every web request through a
 * filter. It polls a page-side state object until ready, then prints. A static semaphore lets only
 * one render run at a time, and the profile folder is deleted afterwards, with background retries
 * while it is locked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench
{
    public static class MarkdownRenderer
    {
        /// <summary>
        /// One slot, so concurrent RenderPdf calls queue here; the slot is held from before the
        /// input is read until the STA render thread has produced or failed its result.
        /// </summary>
        private static readonly SemaphoreSlim RenderGate = new SemaphoreSlim(1, 1);
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The three host names use the reserved .invalid domain, so they cannot resolve on a real
        /// network. The render host maps to the assets folder and the document host to the per-run
        /// folder. The local host is never mapped and is answered only by the request handler.
        /// </summary>
        private const string RenderHost = "pdfworkbench-render.invalid";
        private const string DocumentHost = "pdfworkbench-document.invalid";
        private const string LocalHost = "pdfworkbench-local.invalid";
        /// <summary>
        /// Compared ordinally and exactly in the request and navigation handlers; this is the only
        /// page the control may navigate to.
        /// </summary>
        private const string DocumentUrl = "https://pdfworkbench-document.invalid/render.html";
        /// <summary>
        /// Blocks the caller until the PDF is written and returns its path inside
        /// job.TempDirectory. Failures, cancellation and timeouts are rethrown after any partial
        /// output is deleted.
        /// </summary>
        public static string RenderPdf(string inputPath, IDictionary<string, object> arguments, JobContext job)
        {
            if (job == null || string.IsNullOrWhiteSpace(job.TempDirectory)) throw new ArgumentException("Markdown 临时目录未初始化。");
            if (arguments == null) arguments = new Dictionary<string, object>();
            job.CancellationToken.ThrowIfCancellationRequested();
            // Waiting with the job token lets a cancelled job leave the queue; the wait sits
            // before the try, so Release runs only after a successful Wait.
            RenderGate.Wait(job.CancellationToken);
            try
            {
                var assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "md-render");
                // OrdinaryPath strips a long-path prefix so GetFullPath behaves normally, and
                // IoPath adds it back for each file-system call.
                var input = Path.GetFullPath(OrdinaryPath(inputPath));
                if (!File.Exists(IoPath(input))) throw new FileNotFoundException("找不到需要转换的 Markdown 文件。", input);
                // The 16 MiB limit (16777216 bytes) is checked on the raw file size before any
                // decoding.
                if (new FileInfo(IoPath(input)).Length > 16L * 1024L * 1024L) throw new ArgumentException("Markdown 文本超过 16 MB，请拆分后转换。");
                string encodingName = Text(arguments, "encoding", "utf-8");
                // Only the exact lowercase value "gb18030" selects GB18030, and any other value
                // falls back to UTF-8. Both encodings throw on invalid bytes instead of
                // substituting characters, which the catch turns into InvalidDataException.
                Encoding encoding = encodingName == "gb18030"
                    ? Encoding.GetEncoding("GB18030", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                    : new UTF8Encoding(false, true);
                string markdown;
                try { markdown = File.ReadAllText(IoPath(input), encoding); }
                catch (DecoderFallbackException) { throw new InvalidDataException("Markdown 编码无法读取，请在参数中选择正确的文本编码。"); }
                job.CancellationToken.ThrowIfCancellationRequested();
                RequireAssets(assets);
                var settings = Settings(arguments, input, markdown);
                // Output name is "md-" plus the first 12 hex digits of a new GUID, giving names
                // such as md-3f2a9c0b1d4e.pdf.
                string output = Path.Combine(Path.GetFullPath(job.TempDirectory), "md-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".pdf");
                // The qkmd- prefix placed directly under the temp path is the exact shape
                // TryDeleteProfileDirectory accepts for deletion.
                string profile = Path.Combine(Path.GetFullPath(Path.GetTempPath()), "qkmd-" + Guid.NewGuid().ToString("N"));
                var completion = new TaskCompletionSource<string>();
                // The WPF WebView2 control needs an STA thread with a message loop. Dispatcher.Run
                // pumps that loop, the queued async lambda drives the render, and its finally
                // shuts the dispatcher down so Run returns and the thread ends.
                var renderer = new Thread(() =>
                {
                    var dispatcher = Dispatcher.CurrentDispatcher;
                    dispatcher.BeginInvoke(new Action(async () =>
                    {
                        // ConfigureAwait(true) keeps each continuation on this dispatcher thread,
                        // where the window and WebView2 objects were created and must be used.
                        try { completion.TrySetResult(await RenderOnStaAsync(assets, output, profile, settings, job).ConfigureAwait(true)); }
                        catch (OperationCanceledException) { completion.TrySetCanceled(); }
                        catch (Exception ex) { completion.TrySetException(ex); }
                        finally { dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
                    }));
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "PDF workbench Markdown renderer" };
                renderer.SetApartmentState(ApartmentState.STA);
                renderer.Start();
                // GetAwaiter().GetResult rethrows the render's own exception rather than an
                // AggregateException.
                try { return completion.Task.GetAwaiter().GetResult(); }
                catch { TryDelete(output); throw; }
            }
            finally { RenderGate.Release(); }
        }


        /// <summary>
        /// Must run on the STA dispatcher thread. It probes the runtime, creates the environment
        /// and hidden window, locks down the control, maps hosts, writes the page, installs request
        /// filters, navigates, polls for readiness and prints. Every await is bounded by the
        /// combined timeout token.
        /// </summary>
        private static async Task<string> RenderOnStaAsync(string assets, string output, string profile, Dictionary<string, object> settings, JobContext job)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(job.CancellationToken))
            {
                // Job cancellation and a two-minute deadline share one token; the catch below
                // tells them apart by checking the job token.
                timeout.CancelAfter(TimeSpan.FromMinutes(2));
                // responses collects file streams handed to WebView2, which reads them after the
                // handler returns; they are disposed only in the finally.
                Window window = null; WebView2 web = null; var responses = new List<Stream>();
                try
                {
                    // Used only as a probe, because it throws when no WebView2 runtime is
                    // installed.
                    try { CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
                    catch (WebView2RuntimeNotFoundException) { throw new InvalidOperationException("Markdown 排版需要 Microsoft Edge WebView2 Runtime。请安装后重试：https://developer.microsoft.com/microsoft-edge/webview2/#download-section"); }
                    if (job.Progress != null) job.Progress(8, "正在准备 Markdown 排版…");
                    string renderRoot = Path.Combine(profile, "document");
                    Directory.CreateDirectory(renderRoot);
                    // A browser user-data folder inside the profile keeps cache and cookies per
                    // run and lets them be removed with the profile.
                    var environment = await Bounded(CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "browser")), timeout.Token).ConfigureAwait(true);
                    double widthMm = Convert.ToDouble(settings["paperWidth"], Inv), heightMm = Convert.ToDouble(settings["paperHeight"], Inv);
                    // Millimetres to device-independent pixels at 96 per inch, so A4 width 210 mm
                    // becomes 210 × 96 / 25.4 ≈ 793.7.
                    web = new WebView2 { Width = widthMm * 96d / 25.4, Height = heightMm * 96d / 25.4 };
                    // Placed far off-screen, fully transparent and never activated, so the control
                    // gets a real window to host it without being seen.
                    window = new Window { Content = web, Width = web.Width, Height = web.Height, Left = -32000, Top = -32000,
                        WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                        ShowActivated = false, Opacity = 0, Title = "PDF 工作台 · Markdown 排版" };
                    window.Show();
                    await Bounded(web.EnsureCoreWebView2Async(environment), timeout.Token).ConfigureAwait(true);
                    var core = web.CoreWebView2;
                    core.Settings.AreDevToolsEnabled = false; core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.IsStatusBarEnabled = false; core.Settings.AreDefaultScriptDialogsEnabled = false;
                    core.Settings.AreHostObjectsAllowed = false; core.Settings.IsWebMessageEnabled = false;
                    // Allow lets the generated page load renderer assets. Deny keeps other origins
                    // from reading the per-run document folder.
                    core.SetVirtualHostNameToFolderMapping(RenderHost, assets, CoreWebView2HostResourceAccessKind.Allow);
                    core.SetVirtualHostNameToFolderMapping(DocumentHost, renderRoot, CoreWebView2HostResourceAccessKind.Deny);
                    string nonce = Guid.NewGuid().ToString("N");
                    // Scripts run only with this run's nonce or from the render host. Fetches,
                    // frames, objects and forms are blocked. Images may come from any https or
                    // data URI, and the request handler narrows that further.
                    string csp = "default-src 'none'; script-src 'nonce-" + nonce + "' https://" + RenderHost + "; style-src 'unsafe-inline' https://" + RenderHost + "; img-src https: data:; font-src https://" + RenderHost + "; connect-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'";
                    string data = Serializer().Serialize(settings).Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029");
                    // Fills the template placeholders; the CSP text is HTML-encoded before
                    // insertion.
                    string page = File.ReadAllText(Path.Combine(assets, "renderer.html"), Encoding.UTF8).Replace("@@NONCE@@", nonce).Replace("@@CSP@@", WebUtility.HtmlEncode(csp)).Replace("@@DATA@@", data);
                    File.WriteAllText(Path.Combine(renderRoot, "render.html"), page, new UTF8Encoding(false));
                    timeout.Token.ThrowIfCancellationRequested();
                    // Recovers the resource directory from sourceBase, the file URI of a
                    // placeholder file inside that directory built by Settings.
                    string sourceRoot = Path.GetDirectoryName(new Uri(Convert.ToString(settings["sourceBase"], Inv)).LocalPath);
                    // The "*" filter with context All routes every request, including the page's
                    // own, through the handler below.
                    core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                    // Checks run in order. Unparseable URIs get 403. The document page and render
                    // assets pass through to their host mappings. Local-host requests get a file
                    // from under sourceRoot or 403. An https image without user info passes only
                    // when networkImages is on. Everything else gets 403, and any exception in the
                    // handler becomes 404.
                    core.WebResourceRequested += (_, request) =>
                    {
                        try
                        {
                            Uri requested;
                            if (!Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out requested)) { request.Response = EmptyResponse(environment, 403); return; }
                            if (string.Equals(requested.AbsoluteUri, DocumentUrl, StringComparison.Ordinal)) return;
                            if (string.Equals(requested.Host, RenderHost, StringComparison.OrdinalIgnoreCase)) return;
                            if (string.Equals(requested.Host, LocalHost, StringComparison.OrdinalIgnoreCase)) { request.Response = OutsideRoot(requested, sourceRoot) ? EmptyResponse(environment, 403) : LocalImageResponse(environment, requested, responses); return; }
                            if (request.ResourceContext == CoreWebView2WebResourceContext.Image && Convert.ToBoolean(settings["networkImages"], Inv) && requested.Scheme == Uri.UriSchemeHttps && requested.UserInfo.Length == 0) return;
                            request.Response = EmptyResponse(environment, 403);
                        }
                        catch { request.Response = EmptyResponse(environment, 404); }
                    };
                    // Cancels every navigation except the generated page, so links clicked or
                    // followed inside the document go nowhere.
                    core.NavigationStarting += (_, navigation) => { if (!string.Equals(navigation.Uri, DocumentUrl, StringComparison.Ordinal)) navigation.Cancel = true; };
                    core.NewWindowRequested += (_, popup) => popup.Handled = true;
                    core.BasicAuthenticationRequested += (_, authentication) => authentication.Cancel = true;
                    var loaded = new TaskCompletionSource<bool>();
                    core.NavigationCompleted += (_, navigation) => { if (navigation.IsSuccess) loaded.TrySetResult(true); else loaded.TrySetException(new InvalidOperationException("Markdown 排版页面未能加载（" + navigation.WebErrorStatus + "）。")); };
                    core.Navigate(DocumentUrl);
                    await Bounded(loaded.Task, timeout.Token).ConfigureAwait(true);
                    if (job.Progress != null) job.Progress(20, "正在渲染 Markdown、图片、公式及图表…");
                    // The page script publishes window.__qkMarkdownState. The script returns
                    // JSON.stringify output, so ExecuteScriptAsync yields a JSON string literal
                    // that is decoded twice, first to the inner string and then to a dictionary. A
                    // missing state decodes to null, not a string, so polling continues every 80
                    // ms until ready, error or timeout.
                    while (true)
                    {
                        timeout.Token.ThrowIfCancellationRequested();
                        string script = await Bounded(core.ExecuteScriptAsync("JSON.stringify(window.__qkMarkdownState || null)"), timeout.Token).ConfigureAwait(true);
                        object decoded = Serializer().DeserializeObject(script);
                        var state = decoded is string ? Serializer().DeserializeObject((string)decoded) as Dictionary<string, object> : null;
                        if (state != null)
                        {
                            string status = Text(state, "status", "");
                            // An "error" status aborts with the page's own message, or a default
                            // when the page gave none.
                            if (status == "error") throw new InvalidDataException(Text(state, "message", "Markdown 内容未能完整渲染。"));
                            if (status == "ready")
                            {
                                string warning = Text(state, "warning", "");
                                if (warning.Length > 0 && job.Warn != null) job.Warn(warning);
                                break;
                            }
                        }
                        await Task.Delay(80, timeout.Token).ConfigureAwait(true);
                    }
                    if (job.Progress != null) job.Progress(60, "正在生成分页 PDF…");
                    // WebView2 print sizes are in inches, so each millimetre value is divided by
                    // 25.4; for example, a 15 mm margin becomes about 0.59 in. The margins were
                    // already range-checked in Settings.
                    var print = environment.CreatePrintSettings();
                    print.PageWidth = widthMm / 25.4; print.PageHeight = heightMm / 25.4;
                    print.MarginTop = Number(settings,"marginTop",15)/25.4; print.MarginBottom = Number(settings,"marginBottom",15)/25.4;
                    print.MarginLeft = Number(settings,"marginLeft",15)/25.4; print.MarginRight = Number(settings,"marginRight",15)/25.4;
                    print.ShouldPrintBackgrounds = true; print.ShouldPrintHeaderAndFooter = false;
                    print.Orientation = CoreWebView2PrintOrientation.Portrait; print.ScaleFactor = 1;
                    // A true result alone is not trusted; the file must also exist and be
                    // non-empty.
                    bool printed = await Bounded(core.PrintToPdfAsync(output, print), timeout.Token).ConfigureAwait(true);
                    timeout.Token.ThrowIfCancellationRequested();
                    if (!printed || !File.Exists(IoPath(output)) || new FileInfo(IoPath(output)).Length == 0) throw new IOException("Markdown 排版完成，但 PDF 未能完整写入。");
                    return output;
                }
                catch (OperationCanceledException)
                {
                    // Job cancellation propagates as cancellation; otherwise the linked token
                    // fired because of the two-minute deadline, which is reported as a timeout.
                    if (job.CancellationToken.IsCancellationRequested) throw;
                    throw new TimeoutException("Markdown 排版等待超过两分钟。请检查网络图片，或分段转换后重试。");
                }
                finally
                {
                    // Teardown stops and disposes the control, closes the window, then releases
                    // the served streams. The browser process may still hold profile files, so
                    // deletion is retried on a thread-pool thread up to 20 times at 100 ms
                    // intervals, roughly two seconds.
                    if (web != null)
                    {
                        try { if (web.CoreWebView2 != null) web.CoreWebView2.Stop(); } catch { }
                        try { web.Dispose(); } catch { }
                    }
                    if (window != null) { try { window.Content = null; window.Close(); } catch { } }
                    foreach (var response in responses) { try { response.Dispose(); } catch { } }
                    timeout.Dispose();
                    if (!TryDeleteProfileDirectory(profile)) ThreadPool.QueueUserWorkItem(delegate { for (int i = 0; i < 20; i++) { Thread.Sleep(100); if (TryDeleteProfileDirectory(profile)) break; } });
                }
            }
        }

        /// <summary>
        /// Waits for the task or for the token, whichever comes first. On cancellation it throws
        /// without cancelling the underlying task, which may keep running, and the finally cancels
        /// the internal delay so it does not linger.
        /// </summary>
        private static async Task<T> Bounded<T>(Task<T> task, CancellationToken token)
        {
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var timeout = Task.Delay(Timeout.Infinite, stop.Token);
                try
                {
                    var completed = await Task.WhenAny(task, timeout).ConfigureAwait(true);
                    if (!ReferenceEquals(completed, task)) { token.ThrowIfCancellationRequested(); throw new TimeoutException(); }
                    return await task.ConfigureAwait(true);
                }
                finally { stop.Cancel(); }
            }
        }

        /// <summary>
        /// Same as the generic overload for tasks without a result.
        /// </summary>
        private static async Task Bounded(Task task, CancellationToken token)
        {
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                var timeout = Task.Delay(Timeout.Infinite, stop.Token);
                try
                {
                    var completed = await Task.WhenAny(task, timeout).ConfigureAwait(true);
                    if (!ReferenceEquals(completed, task)) { token.ThrowIfCancellationRequested(); throw new TimeoutException(); }
                    await task.ConfigureAwait(true);
                }
                finally { stop.Cancel(); }
            }
        }

        /// <summary>
        /// Validates page, margin, style and resource options and returns the dictionary that is
        /// serialized into the page and read back by RenderOnStaAsync. All lengths are in
        /// millimetres.
        /// </summary>
        private static Dictionary<string,object> Settings(IDictionary<string,object> args, string inputPath, string markdown)
        {
            string paper = Text(args,"paper","A4"); double width = 210, height = 297;
            if (paper.Equals("A3", StringComparison.OrdinalIgnoreCase)) { width = 297; height = 420; }
            else if (paper.Equals("A5", StringComparison.OrdinalIgnoreCase)) { width = 148; height = 210; }
            else if (paper.Equals("Letter", StringComparison.OrdinalIgnoreCase)) { width = 215.9; height = 279.4; }
            else if (paper.Equals("custom", StringComparison.OrdinalIgnoreCase)) { width = Range(args,"pageWidth",210,25,2000); height = Range(args,"pageHeight",297,25,2000); }
            else if (!paper.Equals("A4", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Markdown 纸张类型无效。");
            string orientation = Text(args,"orientation","portrait");
            // Landscape swaps the dimensions, so A4 becomes 297 × 210.
            if (orientation == "landscape") { double swap = width; width = height; height = swap; }
            else if (orientation != "portrait") throw new ArgumentException("Markdown 纸张方向无效。");
            double top = Range(args,"marginTop",15,0,500), bottom = Range(args,"marginBottom",15,0,500), left = Range(args,"marginLeft",15,0,500), right = Range(args,"marginRight",15,0,500);
            // Each axis needs at least 10 mm of body; for example, A5 at 148 mm wide with 70 mm
            // side margins leaves 8 mm and is rejected.
            if (width - left - right < 10 || height - top - bottom < 10) throw new ArgumentException("页边距过大，纸张正文区域至少需要 10 mm。");
            string theme = Text(args,"style","reading"); string missing = Text(args,"missingResource","fail"); string resourceDirectory = Text(args,"resourceDirectory","");
            if (theme != "reading" && theme != "print") throw new ArgumentException("Markdown 排版样式无效。");
            if (missing != "fail" && missing != "placeholder") throw new ArgumentException("Markdown 资源失败处理方式无效。");
            // With no resource directory given, relative images resolve against the folder of the
            // Markdown file.
            string sourceRoot = string.IsNullOrWhiteSpace(resourceDirectory) ? Path.GetDirectoryName(inputPath) : Path.GetFullPath(resourceDirectory);
            if (!Directory.Exists(IoPath(sourceRoot))) throw new DirectoryNotFoundException("Markdown 图片资源目录不存在，请重新选择。");
            // sourceBase points at a file that need not exist inside the resource folder, giving
            // the page a base URI for resolving relative image paths.
            return new Dictionary<string,object> {
                {"markdown", markdown}, {"sourceBase", new Uri(Path.Combine(sourceRoot, "__md_source__.md")).AbsoluteUri},
                {"paperWidth", width}, {"paperHeight", height}, {"marginTop", top}, {"marginBottom", bottom}, {"marginLeft", left}, {"marginRight", right},
                {"fontFamily", Text(args,"fontFamily","Microsoft YaHei")}, {"codeFontFamily", Text(args,"codeFontFamily","Consolas")}, {"fontSize", Range(args,"fontSize",12,6,72)}, {"lineHeight", Range(args,"lineHeight",1.6,1,3)},
                {"style", theme}, {"codeWrap", Flag(args,"codeWrap",true)}, {"networkImages", Flag(args,"networkImages",true)}, {"missingResource", missing}
            };
        }

        /// <summary>
        /// Expects a query starting exactly with "?path=" followed by an escaped absolute file URI.
        /// Unknown extensions get 415, and missing files or files over 32 MiB get 404. The stream
        /// is opened read-only with read sharing and kept in streams for later disposal, because
        /// WebView2 reads it after this returns.
        /// </summary>
        private static CoreWebView2WebResourceResponse LocalImageResponse(CoreWebView2Environment environment, Uri request, List<Stream> streams)
        {
            if (!request.Query.StartsWith("?path=", StringComparison.Ordinal)) return EmptyResponse(environment, 404);
            Uri file;
            if (!Uri.TryCreate(Uri.UnescapeDataString(request.Query.Substring(6)), UriKind.Absolute, out file) || !file.IsFile || file.UserInfo.Length > 0) return EmptyResponse(environment, 403);
            string path = Path.GetFullPath(file.LocalPath), type; string extension = Path.GetExtension(path).ToLowerInvariant();
            switch (extension) { case ".png": type="image/png"; break; case ".jpg": case ".jpeg": type="image/jpeg"; break; case ".gif": type="image/gif"; break; case ".webp": type="image/webp"; break; case ".bmp": type="image/bmp"; break; case ".svg": type="image/svg+xml"; break; case ".ico": type="image/x-icon"; break; default: return EmptyResponse(environment, 415); }
            if (!File.Exists(IoPath(path)) || new FileInfo(IoPath(path)).Length > 32L*1024L*1024L) return EmptyResponse(environment,404);
            var stream = new FileStream(IoPath(path), FileMode.Open, FileAccess.Read, FileShare.Read); streams.Add(stream);
            return environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store");
        }
        /// <summary>
        /// Returns false when the query is not a parseable file URI, leaving LocalImageResponse to
        /// reject it, and true when no root is known. The trailing separator keeps sibling folders
        /// out: root C:\docs gives prefix C:\docs\, so C:\docs2\a.png counts as outside.
        /// </summary>
        private static bool OutsideRoot(Uri request, string root)
        {
            Uri file;
            if (!request.Query.StartsWith("?path=", StringComparison.Ordinal) || !Uri.TryCreate(Uri.UnescapeDataString(request.Query.Substring(6)), UriKind.Absolute, out file) || !file.IsFile) return false;
            if (string.IsNullOrEmpty(root)) return true;
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return !Path.GetFullPath(file.LocalPath).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        private static CoreWebView2WebResourceResponse EmptyResponse(CoreWebView2Environment environment, int code) { return environment.CreateWebResourceResponse(null, code, "Unavailable", "Cache-Control: no-store"); }
        /// <summary>
        /// A fresh serializer per call, with raised length and depth limits for the large settings
        /// and state payloads.
        /// </summary>
        private static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 40 * 1024 * 1024, RecursionLimit = 48 }; }
        /// <summary>
        /// Missing or null values give the fallback; other values are converted with the invariant
        /// culture.
        /// </summary>
        private static string Text(IDictionary<string,object> values, string key, string fallback) { object value; return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value,Inv) : fallback; }
        /// <summary>
        /// Accepts bool values or the strings true/false in any case; anything else throws instead
        /// of falling back.
        /// </summary>
        private static bool Flag(IDictionary<string,object> values, string key, bool fallback) { object value; if (!values.TryGetValue(key, out value) || value == null) return fallback; bool parsed; if (!bool.TryParse(Convert.ToString(value,Inv), out parsed)) throw new ArgumentException(key + " 需要 true 或 false。"); return parsed; }
        /// <summary>
        /// Parses with the invariant culture, so "1.5" is valid regardless of the system locale;
        /// NaN and infinities are rejected.
        /// </summary>
        private static double Number(IDictionary<string,object> values, string key, double fallback) { object value; if (!values.TryGetValue(key, out value) || value == null) return fallback; double parsed; if (!double.TryParse(Convert.ToString(value,Inv), NumberStyles.Float, Inv, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed)) throw new ArgumentException(key + " 需要有效数字。"); return parsed; }
        /// <summary>
        /// Both bounds are inclusive, so 0 and 500 are valid margins.
        /// </summary>
        private static double Range(IDictionary<string,object> values, string key, double fallback, double min, double max) { double parsed = Number(values,key,fallback); if (parsed < min || parsed > max) throw new ArgumentException(key + " 超出有效范围。"); return parsed; }
        /// <summary>
        /// Turns \\?\UNC\server\share into \\server\share and \\?\C:\x into C:\x; other paths are
        /// returned unchanged.
        /// </summary>
        private static string OrdinaryPath(string path) { if (path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + path.Substring(8); return path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path.Substring(4) : path; }
        /// <summary>
        /// Turns C:\x into \\?\C:\x and \\server\share into \\?\UNC\server\share, so file calls
        /// accept paths beyond the classic length limit.
        /// </summary>
        private static string IoPath(string path) { string full = Path.GetFullPath(OrdinaryPath(path)); return full.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + full.Substring(2) : "\\\\?\\" + full; }
        /// <summary>
        /// Throws on the first listed asset that is missing, naming its relative path.
        /// </summary>
        internal static void RequireAssets(string root) { foreach (string relative in new[]{"renderer.html","renderer.js","renderer.css","vendor/markdown-it.min.js","vendor/markdown-it-footnote.min.js","vendor/highlight.min.js","vendor/purify.min.js","vendor/katex.min.js","vendor/katex.min.css","vendor/mermaid.min.js"}) if (!File.Exists(Path.Combine(root,relative))) throw new FileNotFoundException("Markdown 渲染组件不完整，请更新完整工作程序包。", relative); }
        /// <summary>
        /// Ignores I/O and access errors, so cleanup never replaces the exception being rethrown.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(IoPath(path))) File.Delete(IoPath(path)); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// Returns true when deletion succeeded or nothing should be deleted: the path is not a
        /// direct qkmd- child of the temp folder, is absent, or is a reparse point. It returns
        /// false only on I/O or access errors, which tells the caller to retry.
        /// </summary>
        private static bool TryDeleteProfileDirectory(string path)
        {
            try
            {
                string full = Path.GetFullPath(OrdinaryPath(path)), temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                if (!string.Equals(Path.GetDirectoryName(full), temp, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("qkmd-", StringComparison.Ordinal) || !Directory.Exists(IoPath(full)) || ((File.GetAttributes(IoPath(full)) & FileAttributes.ReparsePoint) != 0)) return true;
                Directory.Delete(IoPath(full), true); return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
