/*
 * Checks three rules that need no running session: file ordering by name or size, the bookmark
 * tree's conversion to and from deserialized JSON, and the long-image plan that groups pages into
 * output images. Each test feeds small known inputs and compares the result against values worked
 * out by hand. It then checks that bad input is rejected with the expected exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using PdfWorkbench;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class PureRulesTests : TestSession
    {
        [Fact]
        public void FileSortOrdersNamesNaturallyAndSizesWithUnreadableLast()
        {
            // Writes files of given byte lengths so that size ordering has known keys. gone.pdf is
            // never written, so it is the unreadable entry.
            string Write(string name, int bytes) { string path = Path.Combine(root, "in", name); File.WriteAllBytes(path, new byte[bytes]); return path; }
            string p10 = Write("page10.pdf", 1), p2 = Write("Page2.pdf", 30), p1 = Write("page1.pdf", 20), missing = Path.Combine(root, "in", "gone.pdf");
            // Name order is natural and ignores case: page1, Page2, page10, rather than the
            // character order that puts page10 before page2.
            Assert.Equal(new[] { p1, p2, p10 }, QuickFileSort.Order(new[] { p10, p2, p1 }, "name", false));
            string warning = null;
            // Ordering by size, descending, gives 30, 20 and 1 bytes. The missing file goes last,
            // and a warning naming the count of unreadable files goes to the callback.
            Assert.Equal(new[] { p2, p1, p10, missing }, QuickFileSort.Order(new[] { missing, p10, p2, p1 }, "size", true, text => warning = text));
            Assert.Contains("1 项", warning);
            Assert.Throws<ArgumentException>(() => QuickFileSort.Order(new[] { p1 }, "random", false));
        }

        [Fact]
        public void BookmarkTreeReadsAndWritesBack()
        {
            // The page may arrive as a number or a numeric string, and the colour as R, G and B
            // fractions, so the child's "3" reads as page 3.
            var json = "{\"bookmarks\":[{\"title\":\"第一章\",\"page\":1,\"bold\":true,\"color\":{\"R\":1,\"G\":0,\"B\":0.5},\"kids\":[{\"title\":\"1.1\",\"page\":\"3\"}]}]}";
            var tree = QuickBookmarkNode.ReadTree(new JavaScriptSerializer().DeserializeObject(json));
            Assert.Single(tree);
            Assert.True(tree[0].Bold);
            Assert.Equal(3, tree[0].Children[0].Page);
            Assert.Equal(2, QuickBookmarkNode.All(tree).Count());
            // Writing back with a page count of 3 succeeds. With 2, the child's page 3 is out of
            // range and the write throws.
            var written = QuickBookmarkNode.WriteTree(tree, 3, true);
            var again = QuickBookmarkNode.ReadTree(written);
            Assert.Equal("1.1", again[0].Children[0].Title);
            Assert.Equal(0.5, (double)again[0].Color["B"]);
            Assert.Throws<InvalidDataException>(() => QuickBookmarkNode.WriteTree(tree, 2, true));
            // A non-numeric page string is rejected as invalid data, and so is a colour component
            // above 1.
            Assert.Throws<InvalidDataException>(() => QuickBookmarkNode.ReadTree(new JavaScriptSerializer().DeserializeObject("[{\"title\":\"x\",\"page\":\"one\"}]")));
            Assert.Throws<InvalidDataException>(() => QuickBookmarkNode.ReadColor(new Dictionary<string, object> { { "R", 2 }, { "G", 0 }, { "B", 0 } }));
        }
    
        [Fact]
        public void LongImagePlanSplitsByPageCountAndByPixelLimit()
        {
            var a4 = new PdfPageSize { Width = 595, Height = 842 };
            var sizes = Enumerable.Repeat(a4, 7).ToList();
            var plan = PdfLongImagePlan.Create(new[] { 1, 2, 3, 4, 5, 6, 7 }, sizes,
                new PdfLongImageSettings { PagesPerImage = 3, WidthMode = "width", Width = 600, Gap = 10, Margin = 5 }, CancellationToken.None);
            // Three pages per image over seven pages gives groups of 3, 3 and 1, with no split for
            // size limits.
            Assert.Equal(new[] { 3, 3, 1 }, plan.Groups.Select(group => group.Pages.Count).ToArray());
            Assert.False(plan.SplitForLimits);
            // The expected height 10 + 3×850 + 2×10 = 2580 reads as two 5-point margins, three
            // pages of 850 and two 10-point gaps.
            Assert.Equal(10 + 3 * 850 + 2 * 10, plan.Groups[0].Height);

            // With no per-image count and width 4000, one image of seven pages would pass the
            // pixel limit, so the plan splits it. Every group must stay within 60,000,000 pixels
            // and no page may be lost.
            var tall = PdfLongImagePlan.Create(Enumerable.Range(1, 7).ToArray(), sizes,
                new PdfLongImageSettings { PagesPerImage = 0, WidthMode = "width", Width = 4000 }, CancellationToken.None);
            Assert.True(tall.SplitForLimits);
            Assert.All(tall.Groups, group => Assert.True((long)group.Width * group.Height <= 60000000L));
            Assert.Equal(7, tall.Groups.Sum(group => group.Pages.Count));
            // Page 8 lies outside the seven known sizes and is refused.
            Assert.Throws<ArgumentException>(() => PdfLongImagePlan.Create(new[] { 8 }, sizes, new PdfLongImageSettings(), CancellationToken.None));
        }
    }
}
