using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class StartupTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "qstart-" + Guid.NewGuid().ToString("N"));
        private readonly string exe;

        public StartupTests()
        {
            Directory.CreateDirectory(root);
            exe = Path.Combine(root, "PdfWorkbench.exe");
        }

        public void Dispose() { Directory.Delete(root, true); }

        // A launch file as Quicker writes it; `change` edits the JSON object before it is written.
        private string Launch(string id, Action<System.Collections.Generic.Dictionary<string, object>> change = null)
        {
            int pid; long started;
            using (var me = Process.GetCurrentProcess()) { pid = me.Id; started = me.StartTime.ToUniversalTime().Ticks; }
            var document = new System.Collections.Generic.Dictionary<string, object> {
                { "id", id }, { "prepare", false }, { "hostPid", pid }, { "hostStartedUtcTicks", started },
                { "expectedExecutable", exe }, { "paths", new[] { Path.Combine(root, "a.pdf") } },
                { "input", " compact " }, { "eventPrefix", Path.Combine(root, "events", id) } };
            if (change != null) change(document);
            string path = Path.Combine(root, "launch-" + id + ".json");
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(document));
            return path;
        }

        [Fact]
        public void LaunchFileIsReadWithAFingerprintOfItsContent()
        {
            string id = Guid.NewGuid().ToString("N"), path = Launch(id);
            using (var single = new QuickSingleInstance(root))
            {
                var request = single.ReadStartupInvocation(path, exe);
                Assert.Equal(id, request.Id);
                Assert.False(request.PrepareOnly);
                Assert.True(QuickSingleInstance.ProcessIdentityAlive(request.HostPid, request.HostStartedUtcTicks));
                Assert.Equal(new[] { Path.Combine(root, "a.pdf") }, request.Paths);
                Assert.Equal("compact", request.Command);
                Assert.Equal(path, request.StartupPath);
                Assert.Equal(request.Fingerprint, single.ReadStartupInvocation(path, exe).Fingerprint);
                Launch(id, document => document["prepare"] = true);
                var prepared = single.ReadStartupInvocation(path, exe);
                Assert.True(prepared.PrepareOnly);
                Assert.NotEqual(request.Fingerprint, prepared.Fingerprint);
            }
        }

        [Fact]
        public void LaunchFileIsRefused()
        {
            using (var single = new QuickSingleInstance(root))
            {
                string id = Guid.NewGuid().ToString("N");
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(Launch(id, d => d["id"] = Guid.NewGuid().ToString("N")), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(Launch(id, d => d["prepare"] = "yes"), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(Launch(id, d => d["eventPrefix"] = Path.Combine(Path.GetTempPath(), "elsewhere")), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(Launch(id), Path.Combine(root, "old", "PdfWorkbench.exe")));
                string path = Launch(id);
                File.WriteAllText(path, "{\"id\":\"" + id + "\",");
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(path, exe));
            }
        }

        [Fact]
        public async Task SecondInstanceForwardsItsLaunchAndGetsThePrimarysReply()
        {
            string id = Guid.NewGuid().ToString("N"), path = Launch(id);
            using (var primary = new QuickSingleInstance(root))
            using (var second = new QuickSingleInstance(root))
            {
                Assert.True(primary.IsPrimary);
                Assert.False(second.IsPrimary);
                // The primary is not listening yet: the second instance keeps trying.
                var forwarded = Task.Run(() => second.ForwardToPrimary(path, exe));
                await Task.Delay(500);
                QuickLaunchRequest seen = null;
                var afterReply = new ManualResetEventSlim();
                primary.StartListening(request => {
                    seen = request;
                    return new QuickLaunchReply { Id = request.Id, Ok = true, Attached = true, WorkerPid = 42, AfterReply = afterReply.Set };
                });
                var reply = await forwarded;
                Assert.True(reply.Ok && reply.Attached);
                Assert.Equal(id, reply.Id);
                Assert.Equal(42, reply.WorkerPid);
                Assert.Equal(new[] { Path.Combine(root, "a.pdf") }, seen.Paths);
                Assert.True(afterReply.Wait(5000));
                File.WriteAllText(path, "{}");
                var refused = second.ForwardToPrimary(path, exe);
                Assert.False(refused.Ok);
                Assert.Contains("会话标识", refused.Error);
            }
        }

        [Fact]
        public async Task TextOfAPageWithoutATextLayerIsReadByQuickersOcr()
        {
            // A blank page watermarked with Chinese text: an image without a text layer, so "auto" hands it to OCR.
            string prefix = Path.Combine(root, "events", "ocr"), pdf = Path.Combine(root, "page.pdf"), pdfium = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpdfium.so");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            File.WriteAllText(prefix, "");
            PdfiumNative.EnsureLoaded(pdfium);
            PdfiumNative.WriteBlankPages(new[] { new PdfPageSize { Width = 600, Height = 200 } }, pdf, CancellationToken.None);
            string launch = Path.Combine(root, "launch-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(launch, new JavaScriptSerializer().Serialize(new { eventPrefix = prefix }));
            var stop = new CancellationTokenSource();
            var bridge = Task.Run(() => new QuickerStandIn.QuickerBridge(prefix, Path.Combine(root, "cloud")).Run(stop.Token));
            try
            {
                using (var session = new QuickSession(root, launch))
                {
                    session.SetLocalTool("qpdf", "/usr/bin/qpdf");
                    session.SetLocalTool("pdfium", pdfium);
                    var marked = await session.ExecuteAsync("watermark", new System.Collections.Generic.Dictionary<string, object> {
                        { "text", "工作台 OCR 2024" }, { "fontSize", 40 }, { "opacity", 1 }, { "rotation", 0 }, { "color", "#000000" } }, new[] { pdf }, null, CancellationToken.None);
                    var read = await session.ExecuteAsync("text", new System.Collections.Generic.Dictionary<string, object> { { "textMode", "auto" } },
                        new[] { marked.Outputs[0].Path }, null, CancellationToken.None);
                    Assert.Equal("", read.Error);
                    string text = File.ReadAllText(read.Outputs[0].Path).Replace(" ", "");
                    Assert.Contains("工作台", text);
                    Assert.Contains("OCR2024", text);
                    Assert.False(File.Exists(prefix + ".ocr.request") || File.Exists(prefix + ".ocr.consumed"));
                }
            }
            finally { stop.Cancel(); await bridge; }
        }

        [Fact]
        public void ImagePdfRefusesAJpegPastTheImageSizeLimit()
        {
            // SOI, an 8-bit grey SOF0 of 40000 × 10 pixels, EOI.
            string jpeg = Path.Combine(root, "wide.jpg"), pdf = Path.Combine(root, "wide.pdf");
            File.WriteAllBytes(jpeg, new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 10, 0x9C, 0x40, 1, 1, 0x11, 0, 0xFF, 0xD9 });
            var error = Assert.Throws<InvalidDataException>(() => PdfImageDocument.Write(new[] { jpeg }, new[] { new PdfPageSize { Width = 595, Height = 842 } }, pdf, CancellationToken.None));
            Assert.Contains("30000", error.Message);
        }

        [Fact]
        public void ProcessIdentityNeedsThePidAndItsStartTime()
        {
            using (var me = Process.GetCurrentProcess())
            {
                long started = me.StartTime.ToUniversalTime().Ticks;
                Assert.True(QuickSingleInstance.ProcessIdentityAlive(me.Id, started));
                Assert.False(QuickSingleInstance.ProcessIdentityAlive(me.Id, started - TimeSpan.TicksPerSecond));
                Assert.False(QuickSingleInstance.ProcessIdentityAlive(0, started));
            }
        }
    }
}
