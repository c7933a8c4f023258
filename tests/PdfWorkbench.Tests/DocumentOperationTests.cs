/*
 * Runs the page, security, metadata, bookmark, attachment, layout and compression operations
 * through QuickSession and checks their outputs with Sizes, ProbeAsync and the report a run
 * returns. Inputs come from Pdf, where each number is a page width and, as the expected sizes
 * show, the height is 400. Sizes gives each page as width x height @ rotation. Done gives a run's
 * output paths, and Args turns alternating keys and values into the argument dictionary.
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
    // The qpdf and pdfcpu document operations through QuickSession.ExecuteAsync, as the window runs them.
    public class DocumentOperationTests : TestSession
    {
        public DocumentOperationTests()
        {
            session = LocalTools(new QuickSession(root, null));
            session.SetLocalTool("pdfcpu", Pdfcpu);
        }

        static Dictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            // Keys sit at even indexes with values after them; a repeated key keeps its last
            // value, and an odd count throws at pairs[index + 1].
            for (int index = 0; index < pairs.Length; index += 2) args[(string)pairs[index]] = pairs[index + 1];
            return args;
        }

        [Fact]
        public async Task MergeJoinsTheFilesAndDuplexMergeInterleavesTheReversedBackPaddingWithABlank()
        {
            string a = Pdf("a.pdf", 200, 210), b = Pdf("b.pdf", 300, 310, 320);
            // Merge keeps file order and page order: a's two pages, then b's three.
            Assert.Equal(new[] { "200x400@0", "210x400@0", "300x400@0", "310x400@0", "320x400@0" }, await Sizes(Done(await Run("merge", Args(), a, b)).Single()));
            // duplexMerge takes b as fronts and a as backs. Reversed, a gives 210, 200, and since
            // b has one page more the backs are padded with a blank of the 320x400 size of the
            // front it faces, giving 300, 210, 310, 200, 320, blank.
            Assert.Equal(new[] { "300x400@0", "210x400@0", "310x400@0", "200x400@0", "320x400@0", "320x400@0" },
                await Sizes(Done(await Run("duplexMerge", Args("duplexReverseBack", true), b, a)).Single()));
        }

        [Fact]
        public async Task PagesAreExtractedDeletedRotatedAndBlanksInserted()
        {
            string a = Pdf("a.pdf", 200, 210, 220);
            // Extract keeps the order of the list, so "3,1" yields 220 then 200.
            Assert.Equal(new[] { "220x400@0", "200x400@0" }, await Sizes(Done(await Run("extract", Args("pages", "3,1"), a)).Single()));
            Assert.Equal(new[] { "200x400@0", "220x400@0" }, await Sizes(Done(await Run("delete", Args("pages", "2"), a)).Single()));
            // Page 2 turned by 90 shows as 400x210@90, so Sizes reports the size as displayed.
            Assert.Equal(new[] { "200x400@0", "400x210@90", "220x400@0" }, await Sizes(Done(await Run("rotate", Args("angle", 90, "pages", "2"), a)).Single()));
            // One A5 landscape blank (595x420 points) goes before page 1 and one before page 3.
            Assert.Equal(new[] { "595x420@0", "200x400@0", "210x400@0", "595x420@0", "220x400@0" }, await Sizes(Done(await Run("insertBlank",
                Args("pages", "1,3", "blankPosition", "before", "blankCount", 1, "blankPaper", "A5", "blankOrientation", "landscape"), a)).Single()));
            // "match" gives blanks the size of the page they follow, so two after page 2 add two
            // more 210x400 pages.
            Assert.Equal(new[] { "200x400@0", "210x400@0", "210x400@0", "210x400@0", "220x400@0" }, await Sizes(Done(await Run("insertBlank",
                Args("pages", "2", "blankPosition", "after", "blankCount", 2, "blankPaper", "match"), a)).Single()));

            // Each file is a group of its own: the bar moves on through the groups and never goes back.
            var percents = new List<int>();
            // Sorting the reported percents must leave their order unchanged.
            Done(await session.ExecuteAsync("rotate", Args("angle", 90), new[] { a, Pdf("b.pdf", 300) }, new Reported(progress => percents.Add(progress.Percent)), CancellationToken.None));
            Assert.Equal(percents.OrderBy(percent => percent), percents);
        }

        [Fact]
        public async Task SplitCutsBySizeCountAndGroupsAndRefusesAGroupPastTheEnd()
        {
            string a = Pdf("a.pdf", 200, 210, 220, 230, 240);
            Func<Dictionary<string, object>, Task<string>> parts = async args =>
            {
                var widths = new List<string>();
                // Substring(0, 3) keeps each page's three-digit width, so each part reads as its
                // list of widths.
                foreach (string part in Done(await Run("split", args, a))) widths.Add(string.Join(",", (await Sizes(part)).Select(size => size.Substring(0, 3))));
                return string.Join(" | ", widths);
            };
            // Size 2 cuts every two pages: 2, 2, 1.
            Assert.Equal("200,210 | 220,230 | 240", await parts(Args("mode", "pages", "size", 2)));
            // Count 2 makes two files; the five pages split 2 then 3.
            Assert.Equal("200,210 | 220,230,240", await parts(Args("mode", "count", "count", 2)));
            // Groups are separated by semicolons, and each becomes a file in the order given.
            Assert.Equal("240 | 200,220", await parts(Args("mode", "ranges", "groups", "5;1,3")));
            // Page 6 past the end fails the whole split: no part is written, not even the valid
            // 1-2.
            var refused = await Run("split", Args("mode", "ranges", "groups", "1-2;4-6"), a);
            Assert.Equal("a.pdf：页码 6 超出范围（共 5 页）。", refused.Error);
            Assert.Empty(refused.Outputs);
        }

        [Fact]
        public async Task PasswordIsSetChangedAndRemovedAndEditingUnlocked()
        {
            string a = Pdf("a.pdf", 200);
            string locked = Done(await Run("password", Args("newPassword", "one"), a)).Single();
            // With an empty password, the new file asks for one.
            Assert.Equal(true, (await session.ProbeAsync(locked, "", CancellationToken.None))["passwordRequired"]);
            string changed = Done(await Run("password", Args("newPassword", "two", "password", "one"), locked)).Single();
            // After the change, the old password "one" no longer opens it, while "two" does.
            Assert.Equal(true, (await session.ProbeAsync(changed, "one", CancellationToken.None))["passwordRequired"]);
            Assert.Equal(new[] { "200x400@0" }, await Sizes(changed, "two"));
            string open = Done(await Run("password", Args("remove", true, "password", "two"), changed)).Single();
            Assert.Equal(false, (await session.ProbeAsync(open, "", CancellationToken.None))["encrypted"]);
            // qpdf encrypts with an empty user password, owner password "owner", 256-bit keys and
            // modification forbidden; unlockEditing must give an unencrypted file without being
            // given any password.
            string restricted = Qpdf("restricted.pdf", a, "--encrypt \"\" owner 256 --modify=none --");
            string unlocked = Done(await Run("unlockEditing", Args(), restricted)).Single();
            Assert.Equal(false, (await session.ProbeAsync(unlocked, "", CancellationToken.None))["encrypted"]);
        }

        [Fact]
        public async Task MetadataFieldsAreSetAndCleared()
        {
            // Takes the metadata dictionary out of the info report.
            Func<string, Task<Dictionary<string, object>>> metadata = async path =>
                (Dictionary<string, object>)((Dictionary<string, object>)Report(await Run("info", Args(), path)))["metadata"];
            // setAuthor false means metadataAuthor is ignored, so Author stays empty while Title
            // is set.
            string titled = Done(await Run("metadata", Args("metadataMode", "set", "setTitle", true, "metadataTitle", "季度报告", "setAuthor", false, "metadataAuthor", "张三"), Pdf("a.pdf", 200))).Single();
            Assert.Equal("季度报告", (await metadata(titled))["Title"]);
            Assert.Equal("", (await metadata(titled))["Author"]);
            // Clear mode empties Title as well.
            string cleared = Done(await Run("metadata", Args("metadataMode", "clear", "clearXmp", true), titled)).Single();
            Assert.Equal("", (await metadata(cleared))["Title"]);
        }

        [Fact]
        public async Task BookmarksAreImportedExportedReadBackAndRemoved()
        {
            // One top-level entry for page 1 with one bold child for page 3.
            var tree = new List<object> { new Dictionary<string, object> { { "title", "第一章" }, { "page", 1 }, { "kids", new List<object> {
                new Dictionary<string, object> { { "title", "1.1" }, { "page", 3 }, { "bold", true } } } } } };
            string marked = Done(await Run("bookmarks", Args("mode", "import", "tree", tree), Pdf("a.pdf", 200, 210, 220))).Single();
            var read = await session.ReadBookmarksAsync(marked, "", CancellationToken.None);
            // All lists parent before child, each as title/page.
            Assert.Equal("第一章/1 1.1/3", string.Join(" ", QuickBookmarkNode.All(read.Nodes).Select(node => node.Title + "/" + node.Page)));
            // Export's report reads back as a tree, with the bold flag kept on the child.
            var exported = QuickBookmarkNode.ReadTree(Report(await Run("bookmarks", Args("mode", "export"), marked)));
            Assert.True(exported[0].Children[0].Bold);
            string removed = Done(await Run("bookmarks", Args("mode", "remove"), marked)).Single();
            Assert.Empty((await session.ReadBookmarksAsync(removed, "", CancellationToken.None)).Nodes);
        }

        [Fact]
        public async Task AttachmentsAreListedAndOneIsExtractedByIndex()
        {
            string note = Path.Combine(root, "note.txt"), data = Path.Combine(root, "data.bin");
            File.WriteAllText(note, "附件");
            File.WriteAllBytes(data, new byte[] { 1, 2, 3 });
            // qpdf attaches note.txt first and data.bin second.
            string a = Qpdf("attached.pdf", Pdf("a.pdf", 200), "--add-attachment \"" + note + "\" -- --add-attachment \"" + data + "\" --");
            var list = (object[])Report(await Run("attachments", Args("mode", "list"), a));
            // The listing puts data.bin first. Sizes are byte counts, and note.txt's two CJK
            // characters take 3 bytes each in the UTF-8 that File.WriteAllText writes by default,
            // so 6.
            Assert.Equal("data.bin:3 note.txt:6", string.Join(" ", list.Cast<Dictionary<string, object>>().Select(item => item["name"] + ":" + item["size"])));
            // fileIndex 1 extracts data.bin's three bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Done(await Run("attachments", Args("mode", "extract", "fileIndex", 1), a)).Single()));
        }

        [Fact]
        public async Task PagesAreCroppedResizedAndLaidOutOnPaper()
        {
            string a = Pdf("a.pdf", 200, 210, 220, 230);
            // Of the four margins, the first and third come off the width (200 - 10 - 40 = 150)
            // and the second and fourth off the height (400 - 20 - 20 = 360); only page 1 is
            // cropped.
            Assert.Equal(new[] { "150x360@0", "210x400@0" }, (await Sizes(Done(await Run("crop", Args("margins", "10,20,40,20", "pages", "1"), a)).Single())).Take(2));
            // Page 2 becomes A5 portrait, 420x595, while page 1 keeps its size.
            Assert.Equal(new[] { "200x400@0", "420x595@0" }, (await Sizes(Done(await Run("resize", Args("paper", "A5", "scale", 0.5, "pages", "2"), a)).Single())).Take(2));
            // Four pages at two per A4 sheet give two sheets.
            Assert.Equal(new[] { "595x842@0", "595x842@0" }, await Sizes(Done(await Run("nup", Args("paper", "A4", "rows", 1, "cols", 2), a)).Single()));
            Assert.Equal(new[] { "595x842@0", "595x842@0" }, await Sizes(Done(await Run("booklet", Args("paper", "A4"), a)).Single()));
        }

        [Fact]
        public async Task CropCutsEachMarginFromTheSideAsShownWhateverThePageRotation()
        {
            // Page 2 of the file gets a 90-degree rotation.
            string turned = Qpdf("turned.pdf", Pdf("a.pdf", 200, 300), "--rotate=+90:2");
            // With the last argument true, the probe's pageSizes carry each page box's left,
            // bottom, right and top.
            var probe = await session.ProbeAsync(Done(await Run("crop", Args("margins", "10,0,0,0"), turned)).Single(), "", CancellationToken.None, true);
            // Page 1 loses 10 at its left. Page 2 is shown turned 90 degrees clockwise, so its
            // left side as shown is the box's bottom, which moves up to 10.
            Assert.Equal(new[] { "10,0,200,400", "0,10,300,400" }, ((IEnumerable<object>)probe["pageSizes"]).Cast<Dictionary<string, object>>()
                .Select(box => string.Join(",", new[] { "left", "bottom", "right", "top" }.Select(side => Math.Round(Convert.ToDouble(box[side]))))));
        }

        [Fact]
        public async Task CompressionDownsamplesALargePhotoAndGivesNoOutputForAFileThatCannotShrink()
        {
            string photo = Path.Combine(root, "photo.png");
            using (var bitmap = new Bitmap(900, 1200))
            {
                // Colour changes with x and y and the third channel varies irregularly, so the
                // picture compresses poorly as it stands.
                for (int y = 0; y < 1200; y++) for (int x = 0; x < 900; x++) bitmap.SetPixel(x, y, Color.FromArgb(x * 255 / 900, y * 255 / 1200, x * y % 256));
                bitmap.Save(photo);
            }
            // Two pages from the photo; Sizes shows them as 900x1200 points.
            string a = Pdf("a.pdf", photo, photo);
            var custom = Args("compressionPreset", "custom", "dpi", 36, "quality", 80);
            string smaller = Done(await Run("optimize", custom, a)).Single();
            // The output must be under a tenth of the input, with page sizes unchanged.
            Assert.True(new FileInfo(smaller).Length < new FileInfo(a).Length / 10);
            Assert.Equal(new[] { "900x1200@0", "900x1200@0" }, await Sizes(smaller));
            // At 36 dpi, a 900-point width is 12.5 inches, so 450 pixels, and 1200 points give
            // 600.
            using (var image = new Bitmap(Done(await Run("extractImages", Args("pages", "2"), smaller)).Single())) Assert.Equal(new Size(450, 600), image.Size);
            // A second pass can't shrink the file further: it gives no output and one warning
            // naming the file.
            var again = await Run("optimize", custom, smaller);
            Assert.Empty(Done(again));
            Assert.Equal(new[] { Path.GetFileName(smaller) + "：压缩后没有变小，未生成新文件。" }, again.Warnings);
        }

        [Fact]
        public async Task ImagesOfTheChosenPagesAreExtracted()
        {
            // Only page 2's image is extracted, and its size is pinned at 30x40 pixels.
            string image = Done(await Run("extractImages", Args("pages", "2"), Pdf("a.pdf", 200, 300))).Single();
            using (var bitmap = new Bitmap(image)) Assert.Equal(new Size(30, 40), bitmap.Size);
        }
    }
}
