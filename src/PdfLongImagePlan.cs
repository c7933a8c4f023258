/*
 * Works out how selected PDF pages are stitched into one or more tall images. Create first checks
 * the settings, then turns each page into a pixel size based on DPI or a fixed width. It then
 * packs the pages, in the order given, into groups that stay within the per-image page count and
 * the edge and pixel limits. ToObject reports the result as a plain dictionary of page numbers and
 * group sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PdfWorkbench
{
    internal sealed class PdfLongImagePlan
    {
        /// <summary>
        /// Groups in output order. Each group holds consecutive pages from the input list.
        /// </summary>
        internal readonly List<PdfLongImageGroup> Groups = new List<PdfLongImageGroup>();
        /// <summary>
        /// Set only when a group is split because of the size limits, and not because of the page
        /// count.
        /// </summary>
        internal bool SplitForLimits;

        internal static PdfLongImagePlan Create(IList<int> pages, IList<PdfPageSize> sizes,
            PdfLongImageSettings settings, CancellationToken token)
        {
            if (pages == null || pages.Count == 0) throw new ArgumentException("没有选择要拼接的页面。");
            if (settings == null) throw new ArgumentNullException("settings");
            if (settings.PagesPerImage < 0 || settings.PagesPerImage > 200000)
                throw new ArgumentException("每张最多页数应为 0（全部）或正整数。");
            if (settings.WidthMode != "dpi" && settings.WidthMode != "width")
                throw new ArgumentException("长图尺寸方式应选择 DPI 或指定宽度。");
            if (settings.WidthFit != "uniform" && settings.WidthFit != "original")
                throw new ArgumentException("页面宽度处理方式无效。");
            if (double.IsNaN(settings.Dpi) || double.IsInfinity(settings.Dpi) || settings.Dpi < 36.0 || settings.Dpi > 1200.0)
                throw new ArgumentException("DPI 应在 36 到 1200 之间。");
            if (settings.Width < 1 || settings.Width > 30000 || settings.Gap < 0 ||
                settings.Gap > 30000 || settings.Margin < 0 || settings.Margin > 10000)
                throw new ArgumentException("长图宽度、间距或外边距超出允许范围。");
            // The first listed page sets the reference width. In "width" mode this is the
            // configured width. In "dpi" mode it is the point width times DPI over 72: for
            // example, 612 pt at 150 DPI gives ceil(1275) = 1275 px.
            int firstNumber = pages[0];
            if (firstNumber < 1 || firstNumber > sizes.Count) throw new ArgumentException("长图页码超出文档范围。");
            ValidateSize(sizes[firstNumber - 1]);
            double referenceWidth = settings.WidthMode == "width" ? settings.Width
                : Math.Ceiling(sizes[firstNumber - 1].Width * settings.Dpi / 72.0);
            if (referenceWidth < 1 || referenceWidth > PdfLongImageSettings.MaximumEdge)
                throw new ArgumentException("参考页宽度过大，请降低 DPI 或指定较小宽度。");
            var rendered = new List<PdfLongImagePage>();
            // contentWidth starts at the reference width. In "original" fit with "dpi" mode, a
            // wider page can raise it.
            int contentWidth = (int)referenceWidth;
            foreach (int number in pages)
            {
                token.ThrowIfCancellationRequested();
                if (number < 1 || number > sizes.Count) throw new ArgumentException("长图页码超出文档范围。");
                PdfPageSize size = sizes[number - 1]; ValidateSize(size);
                double width = referenceWidth;
                // In "uniform" fit every page takes the reference width. In "original" fit a page
                // keeps its own DPI-based width, which in "width" mode is capped at the reference.
                if (settings.WidthFit == "original")
                {
                    width = Math.Ceiling(size.Width * settings.Dpi / 72.0);
                    if (settings.WidthMode == "width") width = Math.Min(width, referenceWidth);
                }
                // The height keeps the page's aspect ratio: for a 612×792 pt page at 1275 px wide,
                // ceil(792·1275/612) = 1650.
                double height = Math.Max(1.0, Math.Ceiling(size.Height * width / size.Width));
                if (width < 1 || height < 1 || width > PdfLongImageSettings.MaximumEdge || height > PdfLongImageSettings.MaximumEdge)
                    throw new ArgumentException("第 " + number + " 页转图尺寸过大，请降低 DPI 或指定较小宽度。");
                var item = new PdfLongImagePage { Number = number, Width = (int)width, Height = (int)height };
                rendered.Add(item);
                contentWidth = Math.Max(contentWidth, item.Width);
            }
            // All groups share one width: the widest page plus a margin on each side, computed in
            // long so that it cannot overflow.
            long groupWidth = (long)contentWidth + 2L * settings.Margin;
            if (groupWidth > PdfLongImageSettings.MaximumEdge) throw new ArgumentException("长图总宽度过大，请减小宽度或外边距。");
            var plan = new PdfLongImagePlan();
            PdfLongImageGroup current = null;
            foreach (PdfLongImagePage page in rendered)
            {
                token.ThrowIfCancellationRequested();
                // A page that cannot fit even alone with its margins can never be placed, so it is
                // rejected before any packing.
                long pageHeight = (long)page.Height + 2L * settings.Margin;
                if (!Fits(groupWidth, pageHeight))
                    throw new ArgumentException("第 " + page.Number + " 页自身超过长图尺寸上限，请降低 DPI、宽度或外边距。");
                if (current == null) current = NewGroup(plan, (int)groupWidth, settings.Margin);
                // The gap is added only between pages. With margin 10 and gap 20, a group starts
                // at 20, becomes 1670 after a 1650 px page, and 3340 after a second one.
                long nextHeight = (long)current.Height + page.Height + (current.Pages.Count == 0 ? 0 : settings.Gap);
                bool pageLimit = settings.PagesPerImage > 0 && current.Pages.Count >= settings.PagesPerImage;
                bool heightLimit = !Fits(groupWidth, nextHeight);
                // A group is never left empty: the first page always goes in, and a new group
                // starts only when the current one already has pages. The new height leaves out
                // the gap, and the check at the top of the loop has already shown that this height
                // fits.
                if (current.Pages.Count > 0 && (pageLimit || heightLimit))
                {
                    if (!pageLimit && heightLimit) plan.SplitForLimits = true;
                    current = NewGroup(plan, (int)groupWidth, settings.Margin);
                    nextHeight = (long)current.Height + page.Height;
                }
                current.Pages.Add(page);
                current.Height = (int)nextHeight;
            }
            return plan;
        }

        private static PdfLongImageGroup NewGroup(PdfLongImagePlan plan, int width, int margin)
        {
            // A new group starts at twice the margin, for the top and bottom margins.
            var group = new PdfLongImageGroup { Width = width, Height = margin * 2 };
            plan.Groups.Add(group); return group;
        }
        /// <summary>
        /// Both edges must lie between 1 and MaximumEdge and the area must not exceed
        /// MaximumPixels. The product is taken in long.
        /// </summary>
        private static bool Fits(long width, long height)
        {
            return width >= 1 && height >= 1 && width <= PdfLongImageSettings.MaximumEdge && height <= PdfLongImageSettings.MaximumEdge &&
                width * height <= PdfLongImageSettings.MaximumPixels;
        }
        /// <summary>
        /// Rejects a missing page size, or one whose width or height is zero, negative, NaN or
        /// infinite.
        /// </summary>
        private static void ValidateSize(PdfPageSize size)
        {
            if (size == null || size.Width <= 0 || size.Height <= 0 ||
                double.IsNaN(size.Width) || double.IsNaN(size.Height) ||
                double.IsInfinity(size.Width) || double.IsInfinity(size.Height))
                throw new ArgumentException("PDF 页面尺寸无效，不能合成长图。");
        }

        /// <summary>
        /// Reports the group count, the split flag and, for each group, its page numbers and pixel
        /// size.
        /// </summary>
        internal Dictionary<string, object> ToObject()
        {
            return new Dictionary<string, object>
            {
                { "images", Groups.Count },
                { "splitForLimits", SplitForLimits },
                { "groups", Groups.Select(group => (object)new Dictionary<string, object>
                {
                    { "pages", group.Pages.Select(page => page.Number).ToArray() },
                    { "width", group.Width },
                    { "height", group.Height }
                }).ToArray() }
            };
        }
    }
}
