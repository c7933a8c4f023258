/*
 * Runs the engine's image, text and page-content operations on small generated PDFs and images. It
 * checks the results by page size, by report values, or by counting pixels in rendered previews.
 * TextPdf writes a one-page PDF by hand so its text layer holds a known string. Ink renders a page
 * through PreviewAsync at 400 pixels wide and counts the pixels in a rectangle that pass a colour
 * test. Operations go through Run; Done is used to take a finished run's output paths and Report
 * its report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The engine's PDFium image, text and page-content jobs through QuickSession.ExecuteAsync, with PDFium and qpdf set as local tools.
    public class ImageOperationTests : TestSession
    {
        /// <summary>
        /// Every test instance gets a fresh session on the root.
        /// </summary>
        public ImageOperationTests() { session = LocalTools(new QuickSession(root, null)); }

        // One page of 300 × 200 points with a line of Helvetica text.
        string TextPdf(string text)
        {
            // The content stream selects F1 at 24 points, moves to (20, 100) and shows the text
            // once; the text is placed in a literal string unescaped, and every call writes the
            // same in/text.pdf path.
            string content = "BT /F1 24 Tf 20 100 Td (" + text + ") Tj ET", path = Path.Combine(root, "in", "text.pdf");
            // Objects are numbered index + 1 in this order: catalog, page tree, page, font,
            // content stream. The R references depend on that order, and /Length counts
            // characters, which equal bytes in ASCII.
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            // Each object's offset is the builder's length before the object is appended;
            // character counts match byte offsets only because the file is written as ASCII.
            for (int index = 0; index < objects.Length; index++) { offsets.Add(pdf.Length); pdf.Append(index + 1).Append(" 0 obj\n").Append(objects[index]).Append("\nendobj\n"); }
            int xref = pdf.Length;
            // The table lists 6 entries: object 0 as the head of the free list, then one for each
            // of the five objects.
            pdf.Append("xref\n0 6\n0000000000 65535 f \n");
            // Offsets are padded to 10 digits; with the " 00000 n \n" tail each xref entry is
            // exactly 20 bytes, as the format requires.
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            // startxref gives the offset where the xref keyword begins, taken before the table was
            // appended.
            pdf.Append("trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }

        // Dark pixels in an area of the page rendered 400 pixels wide.
        async Task<int> Ink(string pdf, int page, Rectangle area, Func<Color, bool> counts = null)
        {
            // The area must lie inside the rendered bitmap or GetPixel throws; at width 400 a
            // 400-point page maps one pixel per point.
            using (var bitmap = new Bitmap(await session.PreviewAsync(pdf, page, 400, "", CancellationToken.None)))
            {
                int ink = 0;
                for (int x = area.Left; x < area.Right; x++)
                    for (int y = area.Top; y < area.Bottom; y++)
                        if ((counts ?? (colour => colour.GetBrightness() < 0.6))(bitmap.GetPixel(x, y))) ink++;
                return ink;
            }
        }

        [Fact]
        public async Task ImagesMakeOnePdfOrOnePerImageOnThePaperAsked()
        {
            string wide = Image("wide.png", 300, 200), tall = Image("tall.png", 200, 300);
            // Merge with paper original at 72 dpi makes one PDF whose pages take the images' pixel
            // sizes.
            var merged = await Run("imagesToPdf", new Dictionary<string, object> { { "mode", "merge" }, { "paper", "original" }, { "dpi", 72 } }, wide, tall);
            Assert.Equal(new[] { "300x200@0", "200x300@0" }, await Sizes(merged.Outputs.Single().Path));
            var separate = await Run("imagesToPdf", new Dictionary<string, object> { { "mode", "separate" }, { "paper", "A4" } }, wide, tall);
            // Separate on A4 gives one PDF per image. The wide image gets an 842 x 595 page and
            // the tall one 595 x 842, so the paper turns to match the image.
            Assert.Equal(new[] { "842x595@0", "595x842@0" }, (await Task.WhenAll(separate.Outputs.Select(output => Sizes(output.Path)))).Select(sizes => sizes.Single()));
        }

        [Fact]
        public async Task AnImageFilePreviewsAsItsPictureAtTheAskedWidth()
        {
            // A 400 x 200 image with a 60 x 40 red block at (300, 20) on a background the
            // assertions expect to be white.
            string photo = Image("photo.png", 400, 200, new Rectangle(300, 20, 60, 40), Color.Red);
            using (var bitmap = new Bitmap(await session.PreviewAsync(photo, 1, 200, "", CancellationToken.None)))
            {
                // At width 200 the scale is 0.5, so the red block spans x 150–180 and y 10–30:
                // (165, 20) falls inside it and (50, 50) on white.
                Assert.Equal(new Size(200, 100), bitmap.Size);
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(165, 20).ToArgb());
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(50, 50).ToArgb());
            }
        }

        [Fact]
        public async Task RenderGivesAnImageOfEachSelectedPageAtTheDpiInGrey()
        {
            string pdf = Pdf("red.pdf", Image("a.png", 100, 50), Image("b.png", 120, 60, new Rectangle(0, 0, 120, 60), Color.Red));
            // Only page 2, the 120 x 60 all-red image, is rendered; 144 dpi is twice 72, giving
            // 240 x 120.
            string image = Done(await Run("render", new Dictionary<string, object> { { "pages", "2" }, { "format", "jpg" }, { "dpi", 144 }, { "colorMode", "gray" } }, pdf)).Single();
            using (var bitmap = new Bitmap(image))
            {
                Assert.Equal(new Size(240, 120), bitmap.Size);
                Color middle = bitmap.GetPixel(120, 60);
                // In grey the red and green channels stay within 8 of each other, allowing for
                // JPEG error, and the red is darker than 200.
                Assert.True(Math.Abs(middle.R - middle.G) < 8 && middle.R < 200, middle.ToString());
            }
        }

        [Fact]
        public async Task LongImagesJoinThePagesInGroupsAsPlannedAndPreviewed()
        {
            // Three pages, all 100 wide, with heights 50, 80 and 40.
            string pdf = Pdf("three.pdf", Image("a.png", 100, 50), Image("b.png", 100, 80), Image("c.png", 100, 40));
            var args = new Dictionary<string, object> { { "pagesPerImage", 2 }, { "dpi", 144 }, { "gap", 10 } };
            // The estimate takes the same args as the run, and 3 pages at 2 per image make 2
            // images.
            var plan = await session.EstimateLongImagesAsync(pdf, args, CancellationToken.None);
            Assert.Equal(2, plan["images"]);
            string[] images = Done(await Run("renderLong", args, pdf));
            // At 144 dpi every page doubles. Pages 1 and 2 stack into 200 x (100 + 10 + 160), with
            // the 10 gap added unscaled, and page 3 alone makes 200 x 80.
            using (var first = new Bitmap(images[0])) Assert.Equal(new Size(200, 100 + 10 + 160), first.Size);
            using (var second = new Bitmap(images[1])) Assert.Equal(new Size(200, 80), second.Size);
            var preview = await session.PreviewDocumentEffectAsync("renderLong", args, pdf, 2, 100, false, CancellationToken.None);
            // Unit 2 of 2 is built from source page "3", labelled 张, at full size 200 x 80; the
            // shown bitmap at width 100 is half that.
            Assert.Equal(new object[] { 2, 2, "3", "张", 200, 80 }, new object[] { preview.Unit, preview.Total, preview.SourcePages, preview.UnitLabel, preview.Width, preview.Height });
            using (var shown = new Bitmap(preview.ImagePath)) Assert.Equal(new Size(100, 40), shown.Size);
        }

        [Fact]
        public async Task TextComesFromTheTextLayerAndAScanPdfHasNone()
        {
            string pdf = TextPdf("Hello 2024");
            // In auto mode the string comes back from the text layer.
            Assert.Equal("Hello 2024", File.ReadAllText(Done(await Run("text", new Dictionary<string, object> { { "textMode", "auto" } }, pdf)).Single()).Trim());
            // scanPdf at 72 dpi keeps the 300 x 200 page size, and text mode then reads nothing
            // from the result.
            string scan = Done(await Run("scanPdf", new Dictionary<string, object> { { "dpi", 72 } }, pdf)).Single();
            Assert.Equal(new[] { "300x200@0" }, await Sizes(scan));
            Assert.Equal("", File.ReadAllText(Done(await Run("text", new Dictionary<string, object> { { "textMode", "text" } }, scan)).Single()).Trim());
            // Without Quicker there is no OCR for the scanned page.
            var refused = await Run("text", new Dictionary<string, object> { { "textMode", "auto" } }, scan);
            // In auto mode the page without text is sent toward Quicker OCR, and the run fails
            // with a message that it is not connected.
            Assert.Contains("没有连接 Quicker OCR", refused.Error);
        }

        [Fact]
        public async Task BlankCheckReportsTheNearlyWhitePage()
        {
            // Page 1 is plain white; page 2 carries a 40 x 40 mark.
            string pdf = Pdf("blank.pdf", Image("white.png", 200, 200), Image("marked.png", 200, 200, new Rectangle(50, 50, 40, 40)));
            var report = (Dictionary<string, object>)Report(await Run("blankCheck", new Dictionary<string, object>(), pdf));
            Assert.Equal(new object[] { 1 }, (object[])report["candidatePages"]);
            Assert.Equal(2, report["pageCount"]);
            // The report's modified value is the input file's last write time in ticks.
            Assert.Equal(new FileInfo(pdf).LastWriteTimeUtc.Ticks, Convert.ToInt64(report["modified"]));
        }

        [Fact]
        public async Task AutoCropCutsTheWhiteBorderToTheMargin()
        {
            // The content sits at x 100–300, y 50–150 in image pixels, counted from the top. PDF
            // counts y from the bottom, so on the 300-high page it becomes 150–250.
            string pdf = Pdf("square.pdf", Image("square.png", 400, 300, new Rectangle(100, 50, 200, 100)));
            string cropped = Done(await Run("autoCrop", new Dictionary<string, object> { { "cropMargin", 10 } }, pdf)).Single();
            // The probe with true returns per-page boxes, and the one page's box is read edge by
            // edge.
            var box = (Dictionary<string, object>)((IEnumerable<object>)(await session.ProbeAsync(cropped, "", CancellationToken.None, true))["pageSizes"]).Single();
            // The content spans 100–300 × 150–250 points; the box keeps the margin and a pixel or two of slack.
            var expected = new Dictionary<string, double> { { "left", 90 }, { "bottom", 140 }, { "right", 310 }, { "top", 260 } };
            // Each edge may be up to 4 off either way.
            Assert.All(expected, edge => Assert.InRange(Convert.ToDouble(box[edge.Key]), edge.Value - 4, edge.Value + 4));
            // Content fills this page to every edge, leaving no white border.
            string full = Pdf("full.pdf", Image("full.png", 100, 100, new Rectangle(0, 0, 100, 100)));
            var untouched = await Run("autoCrop", new Dictionary<string, object>(), full);
            Assert.Empty(untouched.Outputs);
            // With nothing to trim, the run writes no output and gives one warning instead of an
            // error.
            Assert.Contains("没有可裁掉的白边", untouched.Warnings.Single());
        }

        [Fact]
        public async Task SpreadsSplitAtTheRatioAndOtherPagesStayOrGo()
        {
            string pdf = Pdf("spread.pdf", Image("a.png", 400, 200), Image("b.png", 300, 100));
            // Only page 1 (400 x 200) is split; page 2 (300 x 100) is unselected and stays whole.
            var args = new Dictionary<string, object> { { "pages", "1" }, { "splitRatio", 0.25 }, { "splitReverse", true } };
            // The cut at 0.25 of the width makes parts 100 and 300 wide; with splitReverse the
            // 300-wide part comes first, then page 2 unchanged.
            Assert.Equal(new[] { "300x200@0", "100x200@0", "300x100@0" }, await Sizes(Done(await Run("splitSpread", args, pdf)).Single()));
            // Now unselected pages are dropped and page 1 is cut across its height at half, giving
            // two 400 x 100 pages.
            args["splitKeepOthers"] = false; args["splitDirection"] = "topBottom"; args["splitRatio"] = 0.5;
            Assert.Equal(new[] { "400x100@0", "400x100@0" }, await Sizes(Done(await Run("splitSpread", args, pdf)).Single()));
        }

        [Fact]
        public async Task WatermarkAndPageNumberAreDrawnOnTheSelectedPagesWhereAsked()
        {
            string pdf = Pdf("two.pdf", Image("a.png", 400, 400), Image("b.png", 400, 400));
            // The watermark goes on page 1 only, fully opaque and black.
            string marked = Done(await Run("watermark", new Dictionary<string, object> { { "text", "机密文件" }, { "pages", "1" }, { "opacity", 1 }, { "color", "#000000" } }, pdf)).Single();
            Assert.Equal(new[] { "400x400@0", "400x400@0" }, await Sizes(marked));
            // The middle 200 x 100 of page 1 shows more than 100 dark pixels, while page 2 has
            // none at all.
            Assert.True(await Ink(marked, 1, new Rectangle(100, 150, 200, 100)) > 100);
            Assert.Equal(0, await Ink(marked, 2, new Rectangle(0, 0, 400, 400)));
            // No pages argument is given, and page 2 is checked for a number.
            string numbered = Done(await Run("pageNumber", new Dictionary<string, object> { { "position", "top-right" }, { "fontSize", 20 }, { "color", "#000000" } }, pdf)).Single();
            Assert.True(await Ink(numbered, 2, new Rectangle(300, 0, 100, 60)) > 10);
            // Below the top band page 2 has no ink, so the number is all that was drawn there.
            Assert.Equal(0, await Ink(numbered, 2, new Rectangle(0, 100, 400, 300)));
        }

        [Fact]
        public async Task ImageWatermarkSitsInTheCornerAsked()
        {
            string pdf = Pdf("page.pdf", Image("a.png", 400, 400));
            var args = new Dictionary<string, object> { { "imagePath", Image("stamp.png", 40, 40, new Rectangle(0, 0, 40, 40), Color.Red) }, { "imageWidth", 25 }, { "position", "top-left" } };
            string stamped = Done(await Run("imageWatermark", args, pdf)).Single();
            Func<Color, bool> red = colour => colour.R > 200 && colour.G < 80;
            // The stamp fills most of the 100 x 100 corner, with more than 9000 of its 10000
            // pixels red, and none from (100, 100) to the far corner.
            Assert.True(await Ink(stamped, 1, new Rectangle(0, 0, 100, 100), red) > 9000);
            Assert.Equal(0, await Ink(stamped, 1, new Rectangle(100, 100, 300, 300), red));
            string effect = await session.PreviewEffectAsync("imageWatermark", args, pdf, 1, 200, CancellationToken.None);
            // The effect preview applies the same args to page 1 at width 200, half scale, so (25,
            // 25) is red and (150, 150) is not.
            using (var shown = new Bitmap(effect)) Assert.True(red(shown.GetPixel(25, 25)) && !red(shown.GetPixel(150, 150)));
        }
    }
}
