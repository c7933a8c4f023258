/*
 * Checks how dependencies become available to operations: local tool paths set by hand, release
 * archives and offline bundles imported from disk, downloads from a source named by the
 * PDFWORKBENCH_DEPENDENCY_SOURCE environment variable, and the Markdown renderer components
 * fetched by Dependencies. Ready reads a capability's Configured flag, and the tests use it to see
 * which operations a dependency unlocks. Archive builds the zip or tgz fixtures. Serve starts a
 * loopback HTTP server and stores it in server and its request loop in serving. A test that calls
 * Serve awaits serving to check that all expected requests came, and closes server in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class DependenciesTests : TestSession
    {
        /// <summary>
        /// Set by Serve; the tests that call Serve close it in their finally blocks.
        /// </summary>
        HttpListener server;
        /// <summary>
        /// The request loop; it completes after the number of requests given to Serve, so awaiting
        /// it shows that many requests arrived.
        /// </summary>
        Task serving;

        public DependenciesTests() { session = new QuickSession(root, null); }

        /// <summary>
        /// Single throws if the operation is absent from the capabilities or listed twice.
        /// </summary>
        bool Ready(string operation) => session.GetCapabilities().Single(c => c.Key == operation).Configured;

        // A release archive as the lock names it: a zip, or a gzip'd tar made by tar, holding the given files.
        string Archive(string name, params string[] files)
        {
            // A fresh GUID-named folder per call, so archives built in one test share no content
            // folder.
            string content = Path.Combine(root, "content-" + Guid.NewGuid().ToString("N"));
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(content, file)));
                // Every file holds the same short text; only the names and layout matter.
                File.WriteAllText(Path.Combine(content, file), "tool");
            }
            string path = Path.Combine(root, name);
            // Names ending .zip become zip archives; anything else, such as .tgz, goes through the
            // tar program. Its -C makes entries relative to the content folder, e.g.
            // ./bin/pdfium.dll, and the call blocks until tar exits.
            if (name.EndsWith(".zip")) ZipFile.CreateFromDirectory(content, path);
            else Process.Start("tar", "-czf \"" + path + "\" -C \"" + content + "\" .").WaitForExit();
            return path;
        }

        // Starts a loopback HTTP server that answers as many requests as asked with the data root's file named by each URL's last segment; gives its address.
        string Serve(int requests)
        {
            // Binding to port 0 lets the OS choose a free port, which is read back and released so
            // HttpListener can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            serving = Task.Run(() =>
            {
                // Exactly `requests` requests are answered; if fewer arrive the loop keeps
                // waiting, and an await on serving then hangs.
                for (int i = 0; i < requests; i++)
                {
                    HttpListenerContext request = server.GetContext();
                    // The last URL segment is a file name under root, so /md-render.zip serves
                    // root/md-render.zip; a missing file throws inside the task and faults
                    // serving.
                    byte[] body = File.ReadAllBytes(Path.Combine(root, request.Request.Url.Segments.Last()));
                    request.Response.ContentLength64 = body.Length;
                    request.Response.OutputStream.Write(body, 0, body.Length);
                    request.Response.Close();
                }
            });
            // No trailing slash; callers append the path.
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public async Task LocalToolsAreFoundAndReportedReadyAndPrepareStartup()
        {
            // A fresh session has no qpdf, so merge isn't ready, and a path to a missing file is
            // refused with FileNotFoundException.
            Assert.False(Ready("merge"));
            Assert.Throws<FileNotFoundException>(() => session.SetLocalTool("qpdf", Path.Combine(root, "missing")));
            session.SetLocalTool("qpdf", "/usr/bin/qpdf");
            Assert.True(Ready("merge"));
            // qpdf alone doesn't make crop ready; crop, render and optimize are ready only once
            // pdfcpu and pdfium are set too.
            Assert.False(Ready("crop"));
            // With a local path set, EnsureDependencyAsync returns that path.
            Assert.Equal("/usr/bin/qpdf", await session.EnsureDependencyAsync("qpdf", null, CancellationToken.None));

            session.SetLocalTool("pdfcpu", Pdfcpu);
            session.SetLocalTool("pdfium", Pdfium);
            Assert.True(Ready("crop") && Ready("render") && Ready("optimize"));
            // Setup is reported as needed until PrepareStartupDependenciesAsync has run; clearing
            // qpdf with an empty path makes it needed again and takes merge out of ready.
            Assert.True(session.NeedsStartupDependencySetup());
            await session.PrepareStartupDependenciesAsync(null, CancellationToken.None);
            Assert.False(session.NeedsStartupDependencySetup());
            session.SetLocalTool("qpdf", "");
            Assert.True(session.NeedsStartupDependencySetup());
            Assert.False(Ready("merge"));
        }

        [Fact]
        public async Task OfflinePackagesAreImportedFoundAndRemoved()
        {
            // The release zip nests its files under a versioned folder; the import still returns
            // the path of pdfcpu.exe inside it.
            string zip = Archive("pdfcpu_0.11.0_Windows_x86_64.zip", "pdfcpu_0.11.0_Windows_x86_64/pdfcpu.exe", "pdfcpu_0.11.0_Windows_x86_64/README.md");
            string pdfcpu = await session.ImportDependencyAsync("pdfcpu", zip, null, CancellationToken.None);
            Assert.Equal("pdfcpu.exe", Path.GetFileName(pdfcpu));
            Assert.True(File.Exists(pdfcpu) && Ready("crop"));

            // An offline bundle carries the original release archives under archives/; PDFium's is a tgz.
            string tgz = Archive("pdfium-win-x64.tgz", "bin/pdfium.dll", "include/fpdfview.h");
            string bundle = Path.Combine(root, "offline.zip");
            using (ZipArchive archive = ZipFile.Open(bundle, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(tgz, "archives/pdfium-win-x64.tgz");
            string pdfium = await session.ImportDependencyAsync("pdfium", bundle, null, CancellationToken.None);
            Assert.EndsWith(Path.Combine("bin", "pdfium.dll"), pdfium);
            Assert.True(Ready("render"));

            // An archive without pdfium.dll is refused with InvalidDataException, and the pdfium
            // already installed stays in place.
            string wrong = Archive("other.zip", "bin/qpdf.exe");
            await Assert.ThrowsAsync<InvalidDataException>(() => session.ImportDependencyAsync("pdfium", wrong, null, CancellationToken.None));
            Assert.True(File.Exists(pdfium));

            // Removing pdfcpu deletes its file and makes crop unready, while render stays ready on
            // pdfium.
            await session.RemoveDependencyAsync("pdfcpu", CancellationToken.None);
            Assert.False(Ready("crop"));
            Assert.False(File.Exists(pdfcpu));
            Assert.True(Ready("render"));
        }

        [Fact]
        public async Task AWholeOfflinePackageIsTakenAtAnyArchiveSizeWhereTheLockGivesNone()
        {
            // qpdf.exe is a managed program that hands its arguments on to Debian's qpdf (Mono runs it, as Windows runs the real one).
            string content = Path.Combine(root, "qpdf-content", "qpdf-11.9.1-msvc64", "bin");
            Directory.CreateDirectory(content);
            // The compiled stub wraps each argument in quotes, runs qpdf with them and returns its
            // exit code; the next line checks that it compiled.
            var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(new[] { "System.dll" }) { GenerateExecutable = true, OutputAssembly = Path.Combine(content, "qpdf.exe") },
                "class Qpdf { static int Main(string[] a) { var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(\"qpdf\", \"\\\"\" + string.Join(\"\\\" \\\"\", a) + \"\\\"\") { UseShellExecute = false }); p.WaitForExit(); return p.ExitCode; } }");
            Assert.Empty(compiled.Errors);
            string qpdf = Path.Combine(root, "qpdf-11.9.1-msvc64.zip");
            // Zipping qpdf-content gives the entry path qpdf-11.9.1-msvc64/bin/qpdf.exe.
            ZipFile.CreateFromDirectory(Path.Combine(root, "qpdf-content"), qpdf);
            string[] archives = { qpdf, Archive("pdfcpu_0.11.0_Windows_x86_64.zip", "pdfcpu_0.11.0_Windows_x86_64/pdfcpu.exe"), Archive("pdfium-win-x64.tgz", "bin/pdfium.dll") };
            // Builds a bundle with the first count archives under archives/; bundle(2) holds qpdf
            // and pdfcpu but not the pdfium tgz.
            Func<int, string> bundle = count =>
            {
                string path = Path.Combine(root, "offline-" + count + ".zip");
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                    foreach (string archive in archives.Take(count)) zip.CreateEntryFromFile(archive, "archives/" + Path.GetFileName(archive));
                return path;
            };

            // Importing "all" from bundle(2) is refused with InvalidDataException, whose message
            // names the missing pdfium-win-x64.tgz; bundle(3) then imports all three.
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => session.ImportDependencyAsync("all", bundle(2), null, CancellationToken.None));
            Assert.Contains("pdfium-win-x64.tgz", refused.Message);
            await session.ImportDependencyAsync("all", bundle(3), null, CancellationToken.None);
            Assert.True(Ready("merge") && Ready("crop") && Ready("render"));
            // The merge runs through the stub, so two one-page inputs give a two-page PDF only if
            // the arguments reached qpdf intact.
            var merged = await Run("merge", new System.Collections.Generic.Dictionary<string, object>(), Pdf("a.pdf", 100), Pdf("b.pdf", 200));
            Assert.Equal(2, Pages(Done(merged).Single()));
        }

        [Fact]
        public async Task DownloadsFromTheConfiguredSourceAndRefusesWhatTheLockDoesNotPin()
        {
            string good = Archive("qpdf-11.9.1-msvc64.zip", "qpdf-11.9.1-msvc64/bin/qpdf.exe", "qpdf-11.9.1-msvc64/bin/qpdf29.dll");
            // This archive lacks pdfcpu.exe.
            string bad = Archive("pdfcpu_0.11.0_Windows_x86_64.zip", "pdfcpu_0.11.0_Windows_x86_64/README.md");
            // The source is the loopback server, which answers two requests: the qpdf zip and then
            // the pdfcpu zip.
            Environment.SetEnvironmentVariable("PDFWORKBENCH_DEPENDENCY_SOURCE", Serve(2));
            try
            {
                string qpdf = await session.EnsureDependencyAsync("qpdf", null, CancellationToken.None);
                Assert.EndsWith(Path.Combine("bin", "qpdf.exe"), qpdf);
                Assert.True(Ready("merge"));

                // The pdfcpu download is refused with an IOException naming the missing
                // pdfcpu.exe, and crop stays unready.
                var refused = await Assert.ThrowsAsync<IOException>(() => session.EnsureDependencyAsync("pdfcpu", null, CancellationToken.None));
                Assert.Contains("pdfcpu.exe", refused.Message);
                Assert.False(Ready("crop"));
                // Confirms both archives were requested.
                await serving;
            }
            finally
            {
                // Cleared so later tests don't download from this server's address.
                Environment.SetEnvironmentVariable("PDFWORKBENCH_DEPENDENCY_SOURCE", null);
                server.Close();
            }
        }

        [Fact]
        public async Task MarkdownComponentsMissingBesideTheProgramComeFromTheShare()
        {
            string package = Path.Combine(root, "md-render.zip"), program = Path.Combine(root, "program");
            // Ten entries, each holding its own name as text, which the last assert reads back.
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                foreach (string name in new[] { "renderer.html", "renderer.js", "renderer.css", "vendor/markdown-it.min.js", "vendor/markdown-it-footnote.min.js", "vendor/highlight.min.js", "vendor/purify.min.js", "vendor/katex.min.js", "vendor/katex.min.css", "vendor/mermaid.min.js" })
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(name);
            // Only one request is answered, so the second caller must not fetch the package again;
            // a second request would go unanswered until its 5-second token cancels.
            string address = Serve(1);
            try
            {
                var dependencies = new Dependencies(root);
                dependencies.ConfigureMarkdownDownloadSource(address + "/md-render.zip");
                // An empty md-render folder beside the program, without the components.
                Directory.CreateDirectory(Path.Combine(program, "md-render"));
                // A second caller that finds the components missing while the first installs them waits, then takes the installed ones.
                Task second = null;
                var checking = new ManualResetEventSlim();
                // When the first install reports exactly 75 percent, a second
                // PrepareMarkdownRuntime starts on the thread pool. The first waits until the
                // second reports any progress, then sleeps 200 ms before going on, so the second
                // runs while the install is still unfinished. The test depends on a report at 75;
                // without it second stays null.
                dependencies.PrepareMarkdownRuntime(program, (message, percent) =>
                {
                    if (percent != 75) return;
                    second = Task.Run(() => dependencies.PrepareMarkdownRuntime(program, (text, value) => checking.Set(), new CancellationTokenSource(5000).Token));
                    checking.Wait();
                    Thread.Sleep(200);
                }, CancellationToken.None);
                await second;
                // The mermaid file holds the downloaded text, so the installed package is in place
                // once both calls end.
                Assert.Equal("vendor/mermaid.min.js", File.ReadAllText(Path.Combine(program, "md-render", "vendor", "mermaid.min.js")));
                await serving;
            }
            finally { server.Close(); }
        }
    }
}
