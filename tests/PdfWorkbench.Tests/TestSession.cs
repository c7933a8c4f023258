using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PdfWorkbench.Tests
{
    // What the test classes share: a data root of their own with an "in" folder (removed after the test), the session
    // on it with the local tools set as a user sets them, Quicker's side of the event bridge, and small PDFs made and read.
    public abstract class TestSession : IDisposable
    {
        protected static readonly string Pdfium = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpdfium.so");
        protected static readonly string Pdfcpu = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/pdfcpu/pdfcpu"));
        /// <summary>
        /// A fresh folder per test instance, so tests running side by side never share files.
        /// </summary>
        protected readonly string root = Path.Combine(Path.GetTempPath(), "pdfworkbench-tests-" + Guid.NewGuid().ToString("N"));
        protected QuickSession session;
        readonly CancellationTokenSource stopQuicker = new CancellationTokenSource();
        /// <summary>
        /// Starts as a completed task, so Dispose can wait on it even when Quicker() was never
        /// called.
        /// </summary>
        Task quicker = Task.CompletedTask;

        protected TestSession() { Directory.CreateDirectory(Path.Combine(root, "in")); }

        public void Dispose()
        {
            // The session is disposed and the bridge stopped and awaited before the root is
            // deleted, so no file under it is still in use.
            if (session != null) session.Dispose();
            stopQuicker.Cancel();
            quicker.Wait();
            Directory.Delete(root, true);
        }

        // qpdf and PDFium set as local tools.
        protected static QuickSession LocalTools(QuickSession target)
        {
            target.SetLocalTool("qpdf", "/usr/bin/qpdf");
            target.SetLocalTool("pdfium", Pdfium);
            return target;
        }

        // A session started from a launch file as Quicker writes it.
        protected QuickSession Launch(object launch)
        {
            string file = Path.Combine(root, "launch-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(launch));
            return new QuickSession(root, file);
        }

        // Starts Quicker's side of the bridge (the stand-in's, keeping the cloud records in root/cloud) and gives its event prefix.
        protected string Quicker()
        {
            string prefix = Path.Combine(root, "events", "quicker");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            File.WriteAllText(prefix, "");
            quicker = Task.Run(() => new QuickerStandIn.QuickerBridge(prefix, Path.Combine(root, "cloud")).Run(stopQuicker.Token));
            return prefix;
        }

        // A white PNG of width × height pixels with a black (or given colour) rectangle, when one is given.
        protected string Image(string name, int width, int height, Rectangle mark = default(Rectangle), Color? colour = null)
        {
            string path = Path.Combine(root, "in", name);
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var brush = new SolidBrush(colour ?? Color.Black))
            {
                graphics.Clear(Color.White);
                // A default Rectangle is empty, so nothing is drawn when no mark is given.
                graphics.FillRectangle(brush, mark);
                bitmap.Save(path);
            }
            return path;
        }

        // Each image on a page of its own pixel size in points (72 dpi).
        protected string Pdf(string name, params string[] images) => ImagePdf(name, 72, images);

        // Pages 400 points high, page i being widths[i] wide, each drawn from a small red image (one pixel per 10 points).
        protected string Pdf(string name, params double[] widths)
        {
            // Width 595 gives a 59 × 40 pixel image; at 7.2 dpi that is 590 × 400 points, because
            // integer division drops the remainder below 10.
            return ImagePdf(name, 7.2, widths.Select((width, index) => Image(name + "-" + index + ".png", (int)width / 10, 40, new Rectangle(0, 0, (int)width / 10, 40), Color.Red)).ToArray());
        }

        string ImagePdf(string name, double dpi, string[] images)
        {
            string path = Path.Combine(root, "in", name);
            // PDFium has to be loaded before ImagesToPdf is called.
            PdfiumNative.EnsureLoaded(Pdfium);
            PdfiumNative.ImagesToPdf(images, path, 0, 0, 0, dpi, CancellationToken.None, null);
            return path;
        }

        // qpdf run on a source into root/in/name with the given options.
        protected string Qpdf(string name, string source, string arguments)
        {
            string path = Path.Combine(root, "in", name);
            // Both paths are quoted so spaces in them survive; the options are passed as written.
            using (var qpdf = Process.Start(new ProcessStartInfo("qpdf", "\"" + source + "\" \"" + path + "\" " + arguments) { UseShellExecute = false })) qpdf.WaitForExit();
            return path;
        }

        protected static int Pages(string pdf)
        {
            using (var qpdf = Process.Start(new ProcessStartInfo("qpdf", "--show-npages \"" + pdf + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
                return int.Parse(qpdf.StandardOutput.ReadToEnd().Trim());
        }

        // "width x height @ rotation" of each page, as the page manager reads them.
        protected async Task<string[]> Sizes(string path, string password = "")
        {
            var probe = await session.ProbeAsync(path, password, CancellationToken.None, true);
            // Each entry becomes text such as "595x842@0", with width and height rounded to whole
            // points.
            return ((IEnumerable<object>)probe["pageSizes"]).Cast<Dictionary<string, object>>()
                .Select(size => Math.Round(Convert.ToDouble(size["width"])) + "x" + Math.Round(Convert.ToDouble(size["height"])) + "@" + size["rotation"]).ToArray();
        }

        // Progress as the window takes it: each report goes to the given action at once.
        protected sealed class Reported : IProgress<QuickProgress>
        {
            readonly Action<QuickProgress> then;
            public Reported(Action<QuickProgress> then) { this.then = then; }
            /// <summary>
            /// The report runs at once on the reporting thread, whereas Progress&lt;T&gt; posts it
            /// to a captured context.
            /// </summary>
            public void Report(QuickProgress value) { then(value); }
        }

        protected Task<QuickResult> Run(string operation, Dictionary<string, object> args, params string[] paths)
        {
            return session.ExecuteAsync(operation, args, paths, null, CancellationToken.None);
        }

        // The outputs of a run that succeeded.
        protected static string[] Done(QuickResult result)
        {
            // A successful run leaves Error as the empty string; any other text fails here and
            // shows the message.
            Assert.Equal("", result.Error);
            return result.Outputs.Select(output => output.Path).ToArray();
        }

        // The JSON of a run's one output.
        protected static object Report(QuickResult result)
        {
            // Single throws unless the run produced exactly one output.
            return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Done(result).Single()));
        }
    }
}
