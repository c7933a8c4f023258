/*
 * Covers how a launch file from the host becomes a launch request and how a second process hands
 * that request to the first. LaunchFile writes a valid request tied to this test process's id, its
 * start time and the expected executable, and it lets a test change one field to see the request
 * refused. The single-instance tests check the fingerprint, the forward-and-reply exchange, and a
 * refusal once the file no longer matches. The last two tests run a watermark and then text
 * extraction through OCR, and check that an oversized JPEG is rejected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class StartupTests : TestSession
    {
        private readonly string exe;

        public StartupTests() { exe = Path.Combine(root, "PdfWorkbench.exe"); }

        // A launch file as Quicker writes it; `change` edits the JSON object before it is written.
        private string LaunchFile(string id, Action<Dictionary<string, object>> change = null)
        {
            int pid; long started;
            // The host identity is the process id together with its start time in UTC ticks, so a
            // reused id with a different start time does not count as the host.
            using (var me = Process.GetCurrentProcess()) { pid = me.Id; started = me.StartTime.ToUniversalTime().Ticks; }
            var document = new Dictionary<string, object> {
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
            string id = Guid.NewGuid().ToString("N"), path = LaunchFile(id);
            using (var single = new QuickSingleInstance(root))
            {
                // The file is read against the executable it expects. The request carries the
                // trimmed, lower-cased command and the path it was read from.
                var request = single.ReadStartupInvocation(path, exe);
                Assert.Equal(id, request.Id);
                Assert.False(request.PrepareOnly);
                Assert.True(QuickSingleInstance.ProcessIdentityAlive(request.HostPid, request.HostStartedUtcTicks));
                // A start time one second off does not match a live process, and neither does pid
                // 0.
                Assert.False(QuickSingleInstance.ProcessIdentityAlive(request.HostPid, request.HostStartedUtcTicks - TimeSpan.TicksPerSecond));
                Assert.False(QuickSingleInstance.ProcessIdentityAlive(0, request.HostStartedUtcTicks));
                Assert.Equal(new[] { Path.Combine(root, "a.pdf") }, request.Paths);
                Assert.Equal("compact", request.Command);
                Assert.Equal(path, request.StartupPath);
                // Reading the same file twice gives the same fingerprint, while setting prepare to
                // true changes it, so the fingerprint follows the content.
                Assert.Equal(request.Fingerprint, single.ReadStartupInvocation(path, exe).Fingerprint);
                LaunchFile(id, document => document["prepare"] = true);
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
                // Each of these is refused as invalid data: an id in the content that differs from
                // the one in the file name, prepare given as a string, an event prefix outside the
                // data root, an executable other than the expected one, and truncated JSON.
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(LaunchFile(id, d => d["id"] = Guid.NewGuid().ToString("N")), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(LaunchFile(id, d => d["prepare"] = "yes"), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(LaunchFile(id, d => d["eventPrefix"] = Path.Combine(Path.GetTempPath(), "elsewhere")), exe));
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(LaunchFile(id), Path.Combine(root, "old", "PdfWorkbench.exe")));
                string path = LaunchFile(id);
                File.WriteAllText(path, "{\"id\":\"" + id + "\",");
                Assert.Throws<InvalidDataException>(() => single.ReadStartupInvocation(path, exe));
            }
        }

        [Fact]
        public async Task SecondInstanceForwardsItsLaunchAndGetsThePrimarysReply()
        {
            string id = Guid.NewGuid().ToString("N"), path = LaunchFile(id);
            using (var primary = new QuickSingleInstance(root))
            using (var second = new QuickSingleInstance(root))
            {
                // Both instances share one root, and the one created first becomes primary.
                Assert.True(primary.IsPrimary);
                Assert.False(second.IsPrimary);
                // The primary is not listening yet: the second instance keeps trying.
                var forwarded = Task.Run(() => second.ForwardToPrimary(path, exe));
                await Task.Delay(500);
                QuickLaunchRequest seen = null;
                var afterReply = new ManualResetEventSlim();
                primary.StartListening(request => {
                    seen = request;
                    // AfterReply runs once the reply has been sent, which the wait on the event
                    // below confirms.
                    return new QuickLaunchReply { Id = request.Id, Ok = true, Attached = true, WorkerPid = 42, AfterReply = afterReply.Set };
                });
                var reply = await forwarded;
                Assert.True(reply.Ok && reply.Attached);
                Assert.Equal(id, reply.Id);
                Assert.Equal(42, reply.WorkerPid);
                Assert.Equal(new[] { Path.Combine(root, "a.pdf") }, seen.Paths);
                Assert.True(afterReply.Wait(5000));
                // Once the file holds an empty object its session id is gone, so the forward is
                // refused with an error about the session identifier.
                File.WriteAllText(path, "{}");
                var refused = second.ForwardToPrimary(path, exe);
                Assert.False(refused.Ok);
                Assert.Contains("会话标识", refused.Error);
            }
        }

        [Fact]
        public async Task TextOfAPageWithoutATextLayerIsReadByQuickersOcr()
        {
            // A white page watermarked with Chinese text: an image without a text layer, so "auto" hands it to OCR.
            string prefix = Quicker(), pdf = Pdf("page.pdf", Image("page.png", 600, 200));
            // Starts the host bridge, then a session on its prefix with the local tools set.
            session = LocalTools(Launch(new { eventPrefix = prefix }));
            string marked = Done(await Run("watermark", new Dictionary<string, object> {
                { "text", "工作台 OCR 2024" }, { "fontSize", 40 }, { "opacity", 1 }, { "rotation", 0 }, { "color", "#000000" } }, pdf)).Single();
            // Spaces are removed before checking, since the recognized text may split the words
            // differently.
            string text = File.ReadAllText(Done(await Run("text", new Dictionary<string, object> { { "textMode", "auto" } }, marked)).Single()).Replace(" ", "");
            Assert.Contains("工作台", text);
            Assert.Contains("OCR2024", text);
            // No OCR request file or consumed file may be left behind after the run.
            Assert.False(File.Exists(prefix + ".ocr.request") || File.Exists(prefix + ".ocr.consumed"));
        }

        [Fact]
        public void ImagePdfRefusesAJpegPastTheImageSizeLimit()
        {
            // SOI, an 8-bit grey SOF0 of 40000 × 10 pixels, EOI.
            string jpeg = Path.Combine(root, "wide.jpg"), pdf = Path.Combine(root, "wide.pdf");
            File.WriteAllBytes(jpeg, new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0, 11, 8, 0, 10, 0x9C, 0x40, 1, 1, 0x11, 0, 0xFF, 0xD9 });
            // The image size given in the header exceeds the limit, so the write fails with a
            // message naming 30000.
            var error = Assert.Throws<InvalidDataException>(() => PdfImageDocument.Write(new[] { jpeg }, new[] { new PdfPageSize { Width = 595, Height = 842 } }, pdf, CancellationToken.None));
            Assert.Contains("30000", error.Message);
        }
    }
}
