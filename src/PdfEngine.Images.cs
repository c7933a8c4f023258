/*
 * Runs the image, text and page-content jobs through PDFium helpers, using qpdf where page copying
 * or overlays are needed. Each job reads its arguments with clamped defaults, loads PDFium, and
 * for each input resolves the password and the selected pages. It then calls one native routine
 * and emits outputs to an Outcome while mapping native progress onto Report. Jobs that need
 * intermediate files work in a scratch directory that is deleted in finally. The preview entry
 * points reuse the same code: BuildDocumentPreview plans long-image groups or picks one page, and
 * PreviewEffect reruns a job through Execute on a decrypted extract of the needed pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    // PDFium 的图片、文字与页面内容操作：图片建 PDF、转图片与长图、提取文字（含 OCR）、空白检查、自动裁白边、双页切分、
    // 文字水印、图片水印、页码、扫描件 PDF，以及参数窗中长图、Markdown 与逐页效果的预览。
    internal sealed partial class PdfEngine
    {
        // 图片建 PDF：mode=merge 时全部图片按顺序合成一份，separate 时每张各一份；paper 为 original（按 dpi 换算图片原尺寸）、
        // A4（随图片自动横竖）或固定纸张（A4P、A4L…），图片等比居中。
        private Dictionary<string, object> ImagesToPdf(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            string[] images = Inputs(args);
            string paper = Text(args, "paper", "original");
            // dpi is clamped to 72–600. width and height stay 0 for original paper; only a named
            // paper fills them through Paper.
            double dpi = Number(args, "dpi", 150, 72, 600), width = 0, height = 0;
            if (!string.Equals(paper, "original", StringComparison.OrdinalIgnoreCase)) Paper(paper, out width, out height);
            // With separate, each image becomes a one-element group and produces its own PDF.
            // Otherwise a single group holds every image in order. Either way the output is named
            // after the group's first image.
            List<string[]> groups = Text(args, "mode", "merge") == "separate"
                ? images.Select(image => new[] { image }).ToList() : new List<string[]> { images };
            Pdfium();
            for (int index = 0; index < groups.Count; index++)
            {
                // The for variable is one shared variable, so the progress closure captures this
                // per-iteration copy.
                int done = index;
                string output = OutputPath(context, Path.GetFileNameWithoutExtension(groups[index][0]) + ".pdf");
                // Overall progress spreads the groups evenly: with 3 groups, group index 1 at 50%
                // gives (100 + 50) / 3 = 50. The final flag is true only for paper A4, which the
                // native call uses for automatic orientation.
                PdfiumNative.ImagesToPdf(groups[index], output, width, height, 0, dpi, context.CancellationToken,
                    (percent, message) => Report(context, (done * 100 + percent) / groups.Count, message),
                    string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase));
                outcome.Emit(output);
            }
            Report(context, 100, "图片 PDF 已生成");
            return outcome.Result();
        }

        // 图片文件的预览：如图片建 PDF 读取图片并按 EXIF 方向摆正，缩放到 width 像素宽，写成 PNG。
        private static void ImagePreview(string path, string output, int width)
        {
            using (Image original = Image.FromFile(path))
            {
                // Orientation is applied before the size is read, so an image rotated by EXIF uses
                // its upright width and height.
                PdfiumNative.ApplyImageOrientation(original);
                // The height keeps the aspect ratio and is at least 1: a 4000×3000 image at width
                // 800 gives 3000 × 800 / 4000 = 600.
                using (var bitmap = new Bitmap(width, Math.Max(1, (int)Math.Round((double)original.Height * width / original.Width))))
                {
                    // The canvas is cleared to white first, so transparent areas of the source
                    // come out white in the PNG.
                    using (Graphics graphics = Graphics.FromImage(bitmap)) { graphics.Clear(Color.White); graphics.DrawImage(original, 0, 0, bitmap.Width, bitmap.Height); }
                    bitmap.Save(output, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        // 转图片：选中页逐页导出，format 为 png、jpg 或 tiff，dpi、quality，colorMode=gray（或 grayscale）出灰度图；
        // 已发布的页记入 ImageGroupResume，重试时沿用。
        private Dictionary<string, object> Render(Dictionary<string, object> args, JobContext context)
        {
            string format = Text(args, "format", "png").ToLowerInvariant();
            var outcome = new Outcome(context);
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path);
                List<int> pages = PageList(Text(args, "pages", ""), PdfiumPageCount(path, password, context));
                var resume = new ImageGroupResume(path, "render", args, context);
                // The resume record is bound to this exact page plan before rendering, so a retry
                // can match pages it already published.
                resume.BindPlan(pages.ToArray());
                // Output names are the file name plus the page number: report.pdf page 3 becomes
                // report_3.png. dpi defaults to 144 within 36–1200, and quality to 90 within
                // 1–100. Grayscale is used when colorMode is gray or the grayscale flag is set.
                PdfiumNative.RenderManyWithWidth(path, password, pages,
                    pages.Select(page => OutputPath(context, Path.GetFileNameWithoutExtension(path) + "_" + page.ToString(Inv) + "." + format)).ToList(),
                    0, Number(args, "dpi", 144, 36, 1200), format, Integer(args, "quality", 90, 1, 100), context.CancellationToken,
                    output => outcome.Emit(output), (percent, message) => Report(context, percent, message), resume,
                    Text(args, "colorMode", "color") == "gray" || Flag(args, "grayscale", false));
            }
            Report(context, 100, "转图片完成");
            return outcome.Result();
        }

        // 长图：选中页按顺序纵向拼接，每张最多 pagesPerImage 页；已发布的组记入 ImageGroupResume。
        private Dictionary<string, object> RenderLong(Dictionary<string, object> args, JobContext context)
        {
            string format = Text(args, "format", "png").ToLowerInvariant();
            var outcome = new Outcome(context);
            var details = new List<object>();
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path);
                // Each input adds one result object from RenderLongImages to details. Group
                // outputs are named file_group.format, for example report_2.jpg for the second
                // group.
                details.Add(PdfiumNative.RenderLongImages(path, password, PageList(Text(args, "pages", ""), PdfiumPageCount(path, password, context)),
                    LongImageSettings(args), format, Integer(args, "quality", 90, 1, 100),
                    group => OutputPath(context, Path.GetFileNameWithoutExtension(path) + "_" + group.ToString(Inv) + "." + format), context.CancellationToken,
                    output => outcome.Emit(output), (percent, message) => Report(context, percent, message), new ImageGroupResume(path, "renderLong", args, context)));
            }
            Report(context, 100, "长图已生成");
            outcome.Details = details.ToArray();
            return outcome.Result();
        }

        // 长图分组的估算（参数窗显示将生成几张、每张的页与尺寸）；调用方已载入 PDFium。
        public Dictionary<string, object> EstimateLongImagePlan(string path, Dictionary<string, object> args, JobContext context)
        {
            string password = PasswordFor(args, path);
            return PdfiumNative.PlanLongImages(path, password, PageList(Text(args, "pages", ""), PdfiumPageCount(path, password, context)),
                LongImageSettings(args), context.CancellationToken);
        }

        private static PdfLongImageSettings LongImageSettings(IDictionary<string, object> args)
        {
            var settings = new PdfLongImageSettings();
            // Each setting starts from the PdfLongImageSettings default and is overridden only by
            // a clamped argument. pagesPerImage may be 0. gap and margin fall back to 0 rather
            // than to the settings defaults.
            settings.PagesPerImage = Integer(args, "pagesPerImage", settings.PagesPerImage, 0, 200000);
            settings.WidthMode = Text(args, "widthMode", settings.WidthMode);
            settings.WidthFit = Text(args, "widthFit", settings.WidthFit);
            settings.Dpi = Number(args, "dpi", settings.Dpi, 36, 1200);
            settings.Width = Integer(args, "width", settings.Width, 1, 30000);
            settings.Gap = Integer(args, "gap", 0, 0, 30000);
            settings.Margin = Integer(args, "margin", 0, 0, 10000);
            settings.Background = ColorArgument(args, "background", Color.White);
            return settings;
        }

        // 颜色参数（#RRGGBB 或颜色名），留空时取 fallback。
        private static Color ColorArgument(IDictionary<string, object> args, string key, Color fallback)
        {
            string value = Text(args, key, "").Trim();
            if (value.Length == 0) return fallback;
            // FromHtml accepts #RRGGBB and known color names. Any parse failure is rethrown as an
            // ArgumentException that names the argument key.
            try { return ColorTranslator.FromHtml(value); }
            catch (Exception) { throw new ArgumentException("参数 " + key + " 不是有效的颜色（如 #808080）。"); }
        }

        // 提取文字：textMode=text 只读文字层；auto 读文字层，没有文字的页（扫描页）交给 OCR；ocr 每页都 OCR。
        // 每份 PDF 写成一个 UTF-8 文本，页间以换页符分隔。
        private Dictionary<string, object> ExtractText(Dictionary<string, object> args, JobContext context)
        {
            string mode = Text(args, "textMode", "auto");
            var outcome = new Outcome(context);
            var details = new List<object>();
            Pdfium();
            foreach (string path in Inputs(args))
            {
                var text = new StringBuilder();
                int recognized = 0;
                string scratch = ScratchDirectory(context);
                try
                {
                    using (var document = new PdfiumNative.TextDocument(path, PasswordFor(args, path), context.CancellationToken))
                    {
                        List<int> pages = PageList(Text(args, "pages", ""), document.PageCount);
                        for (int index = 0; index < pages.Count; index++)
                        {
                            // In ocr mode the text layer is never read, so the page starts empty
                            // and always goes to OCR. In text mode a page with no text stays
                            // empty.
                            string page = mode == "ocr" ? "" : document.ReadPageText(pages[index], context.CancellationToken);
                            // A page holding only whitespace counts as having no text layer.
                            if (mode != "text" && page.Trim().Length == 0)
                            {
                                string image = Path.Combine(scratch, "page-" + pages[index].ToString(Inv) + ".png");
                                document.RenderForOcr(pages[index], image, context.CancellationToken);
                                // A null recognition result becomes an empty page. recognized
                                // counts OCR attempts, not pages where text was found.
                                page = services.RecognizeImage(image, context) ?? "";
                                recognized++;
                            }
                            // Pages are joined by CRLF, form feed, CRLF, with nothing before the
                            // first page.
                            if (index > 0) text.Append("\r\n\f\r\n");
                            text.Append(page);
                            // Progress follows the selected pages: after the 2nd of 4 pages it
                            // reports (2 × 100) / 4 = 50.
                            Report(context, (index + 1) * 100 / pages.Count, "提取第 " + pages[index] + " 页文字");
                        }
                    }
                }
                finally { DeleteScratch(scratch); }
                string output = OutputPath(context, Path.GetFileNameWithoutExtension(path) + ".txt");
                File.WriteAllText(output, text.ToString(), Encoding.UTF8);
                outcome.Emit(output);
                details.Add(new Dictionary<string, object> { { "path", path }, { "ocrPages", recognized } });
            }
            outcome.Details = details.ToArray();
            return outcome.Result();
        }

        // 空白检查：逐页判断是否近白，每份 PDF 写一份 JSON 报告。details 中每份 PDF 的 candidatePages 是复核窗口列出的候选页，
        // length 与 modified（最后写入时间的 UTC 刻度）让复核后删页时确认文件未变。
        private Dictionary<string, object> BlankCheck(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            var details = new List<object>();
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path);
                var file = new FileInfo(path);
                int total = PdfiumPageCount(path, password, context);
                // blankThreshold defaults to 245 within 200–254, and blankMaxInkPercent to 0.1
                // within 0–5. Both are passed straight to the native blank check.
                List<Dictionary<string, object>> pages = PdfiumNative.CheckBlankPages(path, password, PageList(Text(args, "pages", ""), total),
                    Integer(args, "blankThreshold", 245, 200, 254), Number(args, "blankMaxInkPercent", 0.1, 0, 5), context.CancellationToken,
                    (percent, message) => Report(context, percent, message));
                var report = new Dictionary<string, object>
                {
                    { "path", path }, { "pageCount", total }, { "length", file.Length }, { "modified", file.LastWriteTimeUtc.Ticks },
                    { "candidatePages", pages.Where(page => (bool)page["candidate"]).Select(page => (int)page["page"]).ToArray() }, { "pages", pages }
                };
                string output = OutputPath(context, Path.GetFileNameWithoutExtension(path) + ".json");
                // The JSON report is written as UTF-8 without a byte order mark.
                File.WriteAllText(output, new JavaScriptSerializer().Serialize(report), new UTF8Encoding(false));
                outcome.Emit(output);
                details.Add(report);
            }
            outcome.Details = details.ToArray();
            return outcome.Result();
        }

        // 自动裁白边：按背景阈值找出内容范围，留 cropMargin 点边距设为裁剪框；cropMode=uniform 时各页取同一组边距。
        private Dictionary<string, object> AutoCrop(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            var details = new List<object>();
            Pdfium();
            foreach (string path in Inputs(args))
            {
                // The output keeps the input's file name inside the job's output location.
                string password = PasswordFor(args, path), output = OutputPath(context, Path.GetFileName(path));
                AutoCropReport report = PdfiumNative.AutoCropDocument(path, password, output,
                    new HashSet<int>(PageList(Text(args, "pages", ""), PdfiumPageCount(path, password, context))),
                    Number(args, "cropMargin", 6, 0, 200), Integer(args, "cropThreshold", 245, 200, 254), Text(args, "cropMode", "perPage") == "uniform",
                    context.CancellationToken, (percent, message) => Report(context, percent, message));
                // A file is emitted only when at least one page's crop box changed; otherwise the
                // job warns and emits nothing for this input.
                if (report.Changed > 0) outcome.Emit(output);
                else outcome.Warn(Path.GetFileName(path) + "：没有可裁掉的白边，未生成新文件。");
                if (report.BlankOrUncertain > 0)
                    outcome.Warn(Path.GetFileName(path) + "：" + report.BlankOrUncertain + " 页空白或内容范围不明确，保留原裁剪范围。");
                details.Add(new Dictionary<string, object>
                {
                    { "path", path }, { "changed", report.Changed }, { "unchanged", report.Unchanged }, { "blankOrUncertain", report.BlankOrUncertain }
                });
            }
            outcome.Details = details.ToArray();
            return outcome.Result();
        }

        // 双页切分：选中页在 splitRatio 处切成两页（左右或上下，splitReverse 时后一半在前），未选页按 splitKeepOthers 保留或舍去。
        // qpdf 把选中页各复制一份，PDFium 再给每一半设裁剪框。
        private Dictionary<string, object> SplitSpread(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            bool keep = Flag(args, "splitKeepOthers", true);
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path), scratch = ScratchDirectory(context);
                try
                {
                    int total = PdfiumPageCount(path, password, context);
                    // The direction is left/right unless splitDirection is exactly topBottom. The
                    // split ratio is clamped to 0.1–0.9.
                    Dictionary<int, AutoCropBox[]> halves = PdfiumNative.SpreadPageBoxes(path, password, PageList(Text(args, "pages", ""), total),
                        Text(args, "splitDirection", "leftRight") != "topBottom", Number(args, "splitRatio", 0.5, 0.1, 0.9),
                        Flag(args, "splitReverse", false), context.CancellationToken);
                    var order = new List<int>();
                    var boxes = new Dictionary<int, AutoCropBox>();
                    // This builds the new page order and the crop box of each new page by its
                    // 1-based position. With 3 pages, page 2 split and others kept, order is [1,
                    // 2, 2, 3] and boxes are {2: first half, 3: second half}. Without keep, order
                    // is [2, 2] and boxes are {1, 2}.
                    for (int page = 1; page <= total; page++)
                    {
                        AutoCropBox[] parts;
                        if (halves.TryGetValue(page, out parts)) foreach (AutoCropBox part in parts) { order.Add(page); boxes[order.Count] = part; }
                        else if (keep) order.Add(page);
                    }
                    string doubled = Path.Combine(scratch, "doubled.pdf"), output = OutputPath(context, Path.GetFileName(path));
                    // qpdf copies pages from the input ('.' names the primary file) in the listed
                    // order, so a split page appears twice in doubled.pdf.
                    Qpdf(context, PasswordArgument(password).Concat(new[] { path, "--pages", ".", Ranges(order), "--", doubled }).ToArray());
                    // The keys of boxes are page numbers in doubled.pdf. Pages without a key keep
                    // their original box.
                    PdfiumNative.SetCropBoxes(doubled, password, output, boxes, context.CancellationToken);
                    outcome.Emit(output);
                }
                finally { DeleteScratch(scratch); }
            }
            Report(context, 100, "双页切分完成");
            return outcome.Result();
        }

        // 文字水印与页码：PDFium 按各页尺寸画出只在选中页有文字的图层，qpdf 把图层叠到原页面上。
        // 页码从 start 起按选中页的顺序编号，前后加 prefix、suffix。
        private Dictionary<string, object> TextStamp(string operation, Dictionary<string, object> args, JobContext context)
        {
            bool watermark = operation == "watermark";
            string text = Text(args, "text", "");
            // Only the watermark needs text; page numbers build their text for each page.
            if (watermark && text.Trim().Length == 0) throw new ArgumentException("请填写水印文字。");
            int start = Integer(args, "start", 1, 0, 1000000);
            // Defaults depend on the job: watermark 32 pt at opacity 0.25 and −35°, page numbers
            // 10 pt, opaque and unrotated.
            float size = (float)Number(args, "fontSize", watermark ? 32 : 10, 1, 500), opacity = (float)Number(args, "opacity", watermark ? 0.25 : 1, 0.05, 1);
            float rotation = (float)Number(args, "rotation", watermark ? -35 : 0, -180, 180);
            Color color = ColorArgument(args, "color", Color.FromArgb(60, 60, 60));
            var outcome = new Outcome(context);
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path), scratch = ScratchDirectory(context);
                try
                {
                    List<PdfPageSize> sizes = PdfiumNative.GetSizes(path, password, context.CancellationToken);
                    List<int> pages = PageList(Text(args, "pages", ""), sizes.Count);
                    string layer = Path.Combine(scratch, "layer.pdf");
                    PdfiumNative.TextOverlay(sizes, new HashSet<int>(pages), layer,
                        page => watermark ? text : Text(args, "prefix", "") + (start + pages.IndexOf(page)).ToString(Inv) + Text(args, "suffix", ""),
                        watermark, size, opacity, rotation, Text(args, "position", "bottom-center"), OverlayFont(), color, context.CancellationToken);
                    outcome.Emit(Overlay(path, password, layer, context));
                }
                finally { DeleteScratch(scratch); }
            }
            Report(context, 100, watermark ? "水印已添加" : "页码已添加");
            return outcome.Result();
        }

        // 文字图层的字体：程序所用的微软雅黑；没有它的系统（Linux）用 Noto Sans CJK SC。
        private static string OverlayFont()
        {
            using (var fonts = new InstalledFontCollection())
                return fonts.Families.Any(family => family.GetName(CultureInfo.GetCultureInfo("en-US").LCID) == "Microsoft YaHei") ? "Microsoft YaHei" : "Noto Sans CJK SC";
        }

        // 图片水印：图片按各页页框写成图层（PdfImageOverlayLayer），只画在选中页上，qpdf 把图层叠到原页面上。
        private Dictionary<string, object> ImageWatermark(Dictionary<string, object> args, JobContext context)
        {
            // The position is normalised once, before any file is opened.
            string position = PdfImageOverlayLayer.Position(Text(args, "position", "bottom-right"));
            var outcome = new Outcome(context);
            Pdfium();
            // The watermark image is read once, shared by every input and disposed after the loop.
            using (Bitmap image = PdfImageOverlayLayer.ReadImage(Path.GetFullPath(Text(args, "imagePath", "")), context.CancellationToken))
                foreach (string path in Inputs(args))
                {
                    string password = PasswordFor(args, path), scratch = ScratchDirectory(context);
                    try
                    {
                        List<PdfImageOverlayPage> pages = PdfiumNative.ImageOverlayGeometry(path, password, context.CancellationToken);
                        string layer = Path.Combine(scratch, "layer.pdf");
                        bool clipped;
                        // imageWidth is clamped to 1–100 and defaults to 25. Offsets are clamped
                        // to ±2000, opacity to 0.05–1 and rotation to ±180. clipped reports
                        // whether part of the image falls outside a visible page.
                        PdfImageOverlayLayer.Write(image, pages, new HashSet<int>(PageList(Text(args, "pages", ""), pages.Count)), layer,
                            Number(args, "imageWidth", 25, 1, 100), position, Number(args, "offsetX", 0, -2000, 2000), Number(args, "offsetY", 0, -2000, 2000),
                            Number(args, "opacity", 1, 0.05, 1), Number(args, "rotation", 0, -180, 180), context.CancellationToken, out clipped);
                        if (clipped) outcome.Warn(Path.GetFileName(path) + "：水印图片有部分超出页面可见范围，超出部分不显示。");
                        outcome.Emit(Overlay(path, password, layer, context));
                    }
                    finally { DeleteScratch(scratch); }
                }
            Report(context, 100, "图片水印已添加");
            return outcome.Result();
        }

        // qpdf 把图层的第 n 页叠到原文件第 n 页上（保留原文件的加密）。
        private string Overlay(string path, string password, string layer, JobContext context)
        {
            string output = OutputPath(context, Path.GetFileName(path));
            // Any password arguments come first, then the source, the overlay layer and the output
            // after "--".
            Qpdf(context, PasswordArgument(password).Concat(new[] { path, "--overlay", layer, "--", output }).ToArray());
            return output;
        }

        // 扫描件 PDF：选中页按 dpi 渲染为 JPEG，写成页面尺寸不变、每页一张图片的纯图 PDF。
        private Dictionary<string, object> ScanPdf(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            Pdfium();
            foreach (string path in Inputs(args))
            {
                string password = PasswordFor(args, path), scratch = ScratchDirectory(context);
                try
                {
                    List<PdfPageSize> sizes = PdfiumNative.GetSizes(path, password, context.CancellationToken);
                    List<int> pages = PageList(Text(args, "pages", ""), sizes.Count);
                    // Scratch JPEGs are named by position (00000.jpg, 00001.jpg…), so their order
                    // matches the pages list.
                    var images = pages.Select((page, index) => Path.Combine(scratch, index.ToString("D5", Inv) + ".jpg")).ToList();
                    PdfiumNative.RenderManyWithWidth(path, password, pages, images, 0, Number(args, "dpi", 200, 72, 600), "jpg",
                        Integer(args, "quality", 90, 1, 100), context.CancellationToken, null, (percent, message) => Report(context, percent * 9 / 10, message));
                    string output = OutputPath(context, Path.GetFileName(path));
                    // Each image gets the size of its source page; the pages are 1-based, hence
                    // page − 1.
                    PdfImageDocument.Write(images, pages.Select(page => sizes[page - 1]).ToList(), output, context.CancellationToken);
                    outcome.Emit(output);
                }
                finally { DeleteScratch(scratch); }
            }
            Report(context, 100, "扫描件 PDF 已生成");
            return outcome.Result();
        }

        // 长图与 Markdown 的效果预览：第 unit 个输出单位（长图的一组；PDF 或逐页图片的一页）缩到 width 宽的 PNG。
        public QuickDocumentPreview BuildDocumentPreview(string operation, Dictionary<string, object> args, string pdf, int unit, int width, JobContext context)
        {
            Pdfium();
            string password = PasswordFor(args, pdf);
            List<int> pages = PageList(Text(args, "pages", ""), PdfiumPageCount(pdf, password, context));
            var preview = new QuickDocumentPreview { ImagePath = OutputPath(context, "preview.png") };
            // && binds tighter than ||, so this branch covers renderLong and also markdownImages
            // with the long layout.
            if (operation == "renderLong" || operation == "markdownImages" && Text(args, "layout", "pages") == "long")
            {
                PdfLongImageSettings settings = LongImageSettings(args);
                Dictionary<string, object> plan = PdfiumNative.PlanLongImages(pdf, password, pages, settings, context.CancellationToken);
                var groups = (object[])plan["groups"];
                preview.Total = groups.Length;
                // The requested unit is clamped into 1..group count: unit 9 with 4 groups shows
                // group 4, and unit 0 shows group 1.
                preview.Unit = Math.Max(1, Math.Min(unit, groups.Length));
                var group = (Dictionary<string, object>)groups[preview.Unit - 1];
                preview.UnitLabel = "张";
                preview.SourcePages = Ranges((int[])group["pages"]);
                preview.Width = (int)group["width"];
                preview.Height = (int)group["height"];
                preview.SplitForLimits = (bool)plan["splitForLimits"];
                // The preview is rendered at the requested width, limited by MaximumEdge, while
                // Width and Height report the full-size group.
                PdfiumNative.RenderLongImagePreview(pdf, password, pages, settings, preview.Unit, width, PdfLongImageSettings.MaximumEdge,
                    preview.ImagePath, context.CancellationToken);
                return preview;
            }
            preview.Total = pages.Count;
            // The same clamping applies per page: unit 12 with 10 selected pages shows the 10th.
            preview.Unit = Math.Max(1, Math.Min(unit, pages.Count));
            preview.UnitLabel = "页";
            int page = pages[preview.Unit - 1];
            preview.SourcePages = page.ToString(Inv);
            if (operation == "markdownImages")
            {
                PdfPageSize size = PdfiumNative.GetSizes(pdf, password, context.CancellationToken)[page - 1];
                // The reported size is the image size the job would produce: points × dpi / 72,
                // rounded up. A 612×792 pt page at 144 dpi gives 1224 px wide and 792 × 1224 / 612
                // = 1584 px high.
                preview.Width = (int)Math.Ceiling(size.Width * Number(args, "dpi", 144, 36, 1200) / 72.0);
                preview.Height = (int)Math.Max(1, Math.Ceiling(size.Height * preview.Width / size.Width));
            }
            // The preview renders the source page itself at the preview width, not at the dpi
            // size.
            PdfiumNative.Render(pdf, password, page, preview.ImagePath, width, 0, "png", 90, context.CancellationToken);
            return preview;
        }

        // 参数窗的“效果”：用当前参数处理源文件第 page 页后渲染为 width 宽的 PNG。多合一处理该页所在的拼版组；
        // 小册子与统一裁边处理全部选中页，显示含该页的那一面；未选中的页原样显示。
        public string PreviewEffect(string operation, Dictionary<string, object> args, string path, int page, int width, JobContext context)
        {
            Pdfium();
            path = Path.GetFullPath(path);
            string password = PasswordFor(args, path), image = OutputPath(context, "effect-" + page.ToString(Inv) + ".png");
            string scratch = ScratchDirectory(context);
            try
            {
                List<int> pages = PageList(Text(args, "pages", ""), PdfiumPageCount(path, password, context));
                // position is −1 when the page is not selected; the job is then skipped and the
                // extracted page is shown as it is.
                int position = pages.IndexOf(page), shown = 1;
                List<int> part = new List<int> { page };
                if (position >= 0 && operation == "nup")
                {
                    int size = Integer(args, "rows", 2, 1, 10) * Integer(args, "cols", 2, 1, 10);
                    // The page's n-up group starts at the position rounded down to a multiple of
                    // rows × cols. For 2×2, position 6 gives 6 / 4 × 4 = 4, so pages[4..7] are
                    // processed and output page 1 is shown.
                    part = pages.Skip(position / size * size).Take(size).ToList();
                }
                else if (position >= 0 && (operation == "booklet" || operation == "autoCrop" && Text(args, "cropMode", "perPage") == "uniform"))
                {
                    part = pages;
                    int padded = (pages.Count + 3) / 4 * 4;
                    // Uniform crop keeps the page count, so the same position is shown. For a
                    // booklet the count is padded to a multiple of 4: with 6 pages it becomes 8,
                    // position 2 shows output page 3 and position 5 shows 8 − 5 = 3.
                    shown = operation == "autoCrop" ? position + 1 : position < padded / 2 ? position + 1 : padded - position;
                }
                string source = Path.Combine(scratch, "source.pdf"), shownPdf = source;
                // qpdf extracts only the needed pages and decrypts them, so the rerun and the
                // final render need no password.
                Qpdf(context, PasswordArgument(password).Concat(new[] { "--decrypt", path, "--pages", ".", Ranges(part), "--", source }).ToArray());
                if (position >= 0)
                {
                    // The rerun works on a copy of the arguments. The per-file password map is
                    // removed, and the input becomes the decrypted extract with all of its pages
                    // selected.
                    var effect = new Dictionary<string, object>(args);
                    effect.Remove("passwordByFile");
                    effect["path"] = source; effect["paths"] = new[] { source }; effect["password"] = ""; effect["pages"] = "all";
                    // For page numbers the start moves by the page's position, so the previewed
                    // page shows the number the real job gives it: start 1 at position 4 gives 5.
                    if (operation == "pageNumber") effect["start"] = Integer(args, "start", 1, 0, 1000000) + position;
                    // The nested context writes outputs into scratch, so they are removed in
                    // finally along with the extract.
                    var outputs = (string[])((Dictionary<string, object>)Execute(operation, effect,
                        new JobContext { TempDirectory = scratch, CancellationToken = context.CancellationToken }))["outputs"];
                    // A job that emits nothing, such as a crop with nothing to trim, leaves the
                    // extract as the page shown.
                    if (outputs.Length > 0) shownPdf = outputs[0];
                }
                PdfiumNative.Render(shownPdf, "", shown, image, width, 0, "png", 90, context.CancellationToken);
            }
            finally { DeleteScratch(scratch); }
            return image;
        }

        private static int PdfiumPageCount(string path, string password, JobContext context)
        {
            // The page count comes from the "pages" entry of QuickProbe's result.
            return Convert.ToInt32(PdfiumNative.QuickProbe(path, password, context.CancellationToken)["pages"], Inv);
        }
    }
}
