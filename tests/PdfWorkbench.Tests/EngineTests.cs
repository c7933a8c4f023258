/*
 * Drives QuickSession end to end on real PDFs built by the shared test base, checking what each
 * call returns or writes. The calls covered are probing pages and passwords, rendering previews,
 * exporting or overwriting a page sequence drawn from several files, making blank pages, and
 * running page operations on a selection. Results are read back through Sizes, whose strings,
 * judging by the expected values, read as width x height @ rotation. Encrypted inputs come from
 * qpdf with user password user and owner password owner, so every later read of them passes user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The engine's core jobs (probe, preview, the page manager) through QuickSession, with PDFium and qpdf set as local tools.
    public class EngineTests : TestSession
    {
        /// <summary>
        /// Every test instance builds its own session on the root, so no session state carries from
        /// one test to the next.
        /// </summary>
        public EngineTests() { session = LocalTools(new QuickSession(root, null)); }

        /// <summary>
        /// Writes an unencrypted PDF named plain-&lt;name&gt; with the given page widths, then has
        /// qpdf write an AES-256 copy under name; the -- closes qpdf's encryption options.
        /// </summary>
        string Encrypted(string name, params double[] widths) => Qpdf(name, Pdf("plain-" + name, widths), "--encrypt user owner 256 --");

        static QuickPageRef Page(string path, int page, int rotation = 0, string paper = "", string password = "")
        {
            // Guid format N gives a 32-digit hex Id, so two references to the same page of the
            // same file still differ; rotation defaults to 0 and paper and password to empty.
            return new QuickPageRef { Id = Guid.NewGuid().ToString("N"), Path = path, Page = page, Rotation = rotation, Paper = paper, Password = password };
        }

        [Fact]
        public async Task ProbeGivesPageCountAndSizesAndAsksForAMissingPassword()
        {
            string pdf = Pdf("a.pdf", 200, 210, 220), locked = Encrypted("locked.pdf", 250);
            // The trailing true is also passed in the auto-crop test, where the probe result
            // carries pageSizes; here only the page count is read.
            var probe = await session.ProbeAsync(pdf, "", CancellationToken.None, true);
            Assert.Equal(3, probe["pages"]);
            // Each width given to Pdf becomes an unrotated page 400 high.
            Assert.Equal(new[] { "200x400@0", "210x400@0", "220x400@0" }, await Sizes(pdf));
            // An empty password on the encrypted file does not fail the probe; it sets
            // passwordRequired instead.
            Assert.Equal(true, (await session.ProbeAsync(locked, "", CancellationToken.None))["passwordRequired"]);
            Assert.Equal(new[] { "250x400@0" }, await Sizes(locked, "user"));
        }

        [Fact]
        public async Task PreviewRendersThePageAtTheWidthAsked()
        {
            // Page 2 is 210 x 400, so asking for width 105 halves it and the bitmap is 105 x 200,
            // keeping the aspect ratio.
            string bitmap = await session.PreviewAsync(Pdf("a.pdf", 200, 210), 2, 105, "", CancellationToken.None);
            using (var image = new Bitmap(bitmap)) Assert.Equal(new Size(105, 200), image.Size);
        }

        [Fact]
        public async Task ExportedPageSequenceHasThosePagesInThatOrder()
        {
            string a = Pdf("a.pdf", 200, 210, 220), b = Pdf("b.pdf", 300, 310);
            // Pages may repeat, mix files and carry rotations. Traced: b:2 is 310 x 400 turned 90
            // and reads 400x310@90; a:3 is 220x400@0; a:1 at 180 is 200x400@180; b:1 is 300x400@0;
            // a:3 at -90 reads 400x220@270, so -90 is stored as 270 and quarter turns swap width
            // and height.
            var result = await session.ExportPageSequenceAsync(new[] { Page(b, 2, 90), Page(a, 3), Page(a, 1, 180), Page(b, 1), Page(a, 3, -90) }, a, null, CancellationToken.None);
            Assert.Equal("", result.Error);
            Assert.Equal(new[] { "400x310@90", "220x400@0", "200x400@180", "300x400@0", "400x220@270" }, await Sizes(result.Outputs.Single().Path));
            // One page past the end of b fails the whole export, with a message giving the file,
            // the page asked for and the file's page count (2).
            result = await session.ExportPageSequenceAsync(new[] { Page(a, 1), Page(b, 3) }, a, null, CancellationToken.None);
            Assert.Equal("b.pdf 没有第 3 页（共 2 页）。", result.Error);
        }

        [Fact]
        public async Task PaperPreviewFitsThePageOnThePaper()
        {
            // A 200 x 400 page turned 90 is laid on A4L paper; at thumbnail width 200 the height
            // is 142, near the landscape ratio 200 × 595 / 842 ≈ 141.3.
            string thumbnail = await session.PreviewManagedPaperAsync(Page(Pdf("a.pdf", 200), 1, 90, "A4L"), 200, CancellationToken.None);
            using (var image = new Bitmap(thumbnail)) Assert.Equal(new Size(200, 142), image.Size);
        }

        [Fact]
        public async Task BlankPagesComeFromASourceOfTheirSizes()
        {
            // The test never creates x.pdf; each reference only carries the blank flag and a 300 x
            // 500 source size set below.
            var blanks = await session.CreateBlankPageReferencesAsync(new[] { Page("x.pdf", 1), Page("x.pdf", 1, 0, "A5") }.Select((page, index) =>
            {
                page.SourceWidth = 300; page.SourceHeight = 500; page.IsBlank = true; return page;
            }).ToList(), CancellationToken.None);
            Assert.Equal(new[] { 1, 2 }, blanks.Select(page => page.Page));
            Assert.True(blanks.All(page => page.IsBlank && page.Path == blanks[0].Path));
            // The first blank keeps 300 x 500, while the second, with paper A5, becomes 420 x 595,
            // so a named paper takes the place of the source size.
            Assert.Equal(new[] { "300x500@0", "420x595@0" }, await Sizes(blanks[0].Path));
        }

        [Fact]
        public async Task OverwriteKeepsASnapshotTheNewPageCountAndThePassword()
        {
            string locked = Encrypted("locked.pdf", 200, 210, 220);
            var info = new FileInfo(locked);
            // Writes page 3 and then page 1 turned 90 back over the locked file itself; the stamp
            // passes the file's length and last write time as they were before the call.
            var saved = await session.OverwritePageSequenceAsync(new[] { Page(locked, 3, 0, "", "user"), Page(locked, 1, 90, "", "user") }, locked, "user",
                new[] { new QuickPageSourceStamp { Path = locked, Length = info.Length, WriteUtc = info.LastWriteTimeUtc } }, null, CancellationToken.None);
            Assert.Equal("", saved.Result.Error);
            Assert.Equal(new[] { "220x400@0", "400x200@90" }, await Sizes(locked, "user"));
            // An empty password is still refused after the overwrite, so the rewritten file stays
            // encrypted.
            Assert.Equal(true, (await session.ProbeAsync(locked, "", CancellationToken.None))["passwordRequired"]);
            // The snapshot holds the three pages from before the overwrite and still opens with
            // user.
            Assert.Equal(3, (await Sizes(saved.SnapshotPath, "user")).Length);
        }

        [Fact]
        public async Task SelectedPagesAreGatheredBeforeTheOperation()
        {
            string a = Pdf("a.pdf", 200, 210, 220), b = Pdf("b.pdf", 300, 310);
            // b:2 and a:3 are gathered into one input before info runs, so the report counts 2
            // pages whose widths follow selection order: 310, then 220.
            var report = (Dictionary<string, object>)Report(await session.ExecutePageOperationAsync("info", new Dictionary<string, object>(), new[] { Page(b, 2), Page(a, 3) }, a, null, CancellationToken.None));
            Assert.Equal(2, report["pages"]);
            Assert.Equal(new object[] { 310, 220 }, ((object[])report["pageSizes"]).Cast<Dictionary<string, object>>().Select(size => size["width"]));

            // Cancelled as the result is being published: the run ends cancelled, not failed.
            string margins = Pdf("margins.pdf", Image("margins.png", 200, 200, new Rectangle(50, 50, 100, 100)));
            var stop = new CancellationTokenSource();
            // Cancel runs inside the progress callback once the auto-crop completion message
            // arrives, after the crop itself has finished.
            var cancelled = await session.ExecutePageOperationAsync("autoCrop", new Dictionary<string, object>(), new[] { Page(margins, 1) }, margins,
                new Reported(progress => { if (progress.Message == "自动裁边完成") stop.Cancel(); }), stop.Token);
            Assert.True(cancelled.Cancelled);
            // A cancelled run carries an empty Error rather than an error text.
            Assert.Equal("", cancelled.Error);
        }

        [Fact]
        public async Task DocumentInfoNeedsTheOpenPassword()
        {
            string locked = Encrypted("locked.pdf", 250, 260);
            // Without a password, info writes nothing and fails with a message naming the file and
            // asking for the correct open password.
            var refused = await Run("info", new Dictionary<string, object>(), locked);
            Assert.Equal("locked.pdf：PDF 需要正确的打开密码。", refused.Error);
            Assert.Empty(refused.Outputs);
            // With password user in the arguments, info reads the file and reports it as
            // encrypted.
            var report = (Dictionary<string, object>)Report(await Run("info", new Dictionary<string, object> { { "password", "user" } }, locked));
            Assert.Equal(2, report["pages"]);
            Assert.Equal(true, report["encrypted"]);
        }
    }
}
