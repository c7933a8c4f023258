/*
 * Dispatches document operations over the job's inputs. merge and duplexMerge build one output
 * from all files; every other operation runs once per file with that file's password and emits
 * into one shared Outcome. Page-level edits turn a pages selection into page items (path, page,
 * password, rotation). Blank pages come from a scratch PDF that PdfiumNative writes, and they are
 * referenced as ordinary items. The remaining operations call qpdf, pdfcpu or PdfiumNative
 * directly, and each scratch folder is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    // qpdf 与 pdfcpu 的文档操作：合并、提取、删页、拆分、旋转、插入空白页、正背穿插、密码、解锁编辑、压缩、
    // 附件、属性、书签、裁剪、调整纸张、多合一、小册子与提取原始图片。按页重组的操作都经 ComposePages 交给 qpdf。
    internal sealed partial class PdfEngine
    {
        private Dictionary<string, object> Documents(string operation, Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            string[] paths = Inputs(args);
            // Both combining operations name their output after the first input.
            if (operation == "merge") outcome.Emit(Merge(args, paths, context));
            else if (operation == "duplexMerge") outcome.Emit(DuplexMerge(args, paths, context));
            else
                for (int index = 0; index < paths.Length; index++)
                {
                    string path = paths[index], password = PasswordFor(args, path);
                    // Progress counts files already started, so two files report 0 and 50, then
                    // 100 once all are done.
                    Report(context, index * 100 / paths.Length, "处理 " + Path.GetFileName(path));
                    // An operation name that matches no case produces no output for that file.
                    switch (operation)
                    {
                        // Extract keeps only the selected pages, in the order PageList returns
                        // them.
                        case "extract": outcome.Emit(ComposePages(args, PageItems(path, password, Selected(args, path, password, context)), path, password, PdfOutput(context, path), context)); break;
                        case "delete": outcome.Emit(Delete(args, path, password, context)); break;
                        case "split": Split(args, path, password, outcome, context); break;
                        case "rotate": outcome.Emit(Rotate(args, path, password, context)); break;
                        case "insertBlank": outcome.Emit(InsertBlank(args, path, password, context)); break;
                        case "password": outcome.Emit(Password(args, path, password, context)); break;
                        case "unlockEditing": outcome.Emit(UnlockEditing(path, password, context)); break;
                        case "optimize": Optimize(args, path, password, outcome, context); break;
                        case "attachments": Attachments(args, path, password, outcome, context); break;
                        case "metadata": outcome.Emit(Metadata(args, path, password, context)); break;
                        case "bookmarks": outcome.Emit(Bookmarks(args, path, password, context)); break;
                        case "crop": outcome.Emit(Crop(args, path, password, context)); break;
                        case "resize": outcome.Emit(Resize(args, path, password, context)); break;
                        case "nup": outcome.Emit(Nup(args, path, password, context)); break;
                        case "booklet": outcome.Emit(Booklet(args, path, password, context)); break;
                        case "extractImages": ExtractImages(args, path, password, outcome, context); break;
                    }
                }
            Report(context, 100, "处理完成");
            return outcome.Result();
        }

        // 书签树（title、page、kids），供书签编辑器读取；PDFium 已由调用方的探测加载。
        public static List<object> BookmarkList(string path, string password, CancellationToken cancellation)
        {
            // Cancellation is checked only before the native call, which then runs to completion.
            cancellation.ThrowIfCancellationRequested();
            return PdfiumNative.Bookmarks(path, password);
        }

        private static string PdfOutput(JobContext context, string path)
        {
            return OutputPath(context, Path.GetFileNameWithoutExtension(path) + ".pdf");
        }

        // 本文件中 pages 参数选中的页码（空或 all 为全部）。
        private List<int> Selected(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            return PageList(Text(args, "pages", ""), PageCount(path, password, context));
        }

        // 页序项 {path, page, password, rotation}，交给 ComposePages。
        private static List<object> PageItems(string path, string password, IEnumerable<int> pages)
        {
            // Rotation 0 adds nothing to a page's own rotation.
            return pages.Select(page => (object)PageItem(path, page, password, 0)).ToList();
        }

        private static Dictionary<string, object> PageItem(string path, int page, string password, int rotation)
        {
            return new Dictionary<string, object> { { "path", path }, { "page", page }, { "password", password }, { "rotation", rotation } };
        }

        // 合并：各 PDF 按列表顺序、按同一页码范围依次接起；有 pageOrder 时按它的页序。
        private string Merge(Dictionary<string, object> args, string[] paths, JobContext context)
        {
            // A caller-supplied pageOrder replaces the per-file selections entirely. Its items
            // carry their own paths and passwords, which is why ComposePages gets no single source
            // and an empty password.
            List<object> order = Items(Value(args, "pageOrder"));
            if (order.Count == 0)
                foreach (string path in paths)
                    order.AddRange(PageItems(path, PasswordFor(args, path), Selected(args, path, PasswordFor(args, path), context)));
            return ComposePages(args, order, null, "", PdfOutput(context, paths[0]), context);
        }

        private string Delete(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            int total = PageCount(path, password, context);
            // With 5 pages and pages 2,4, kept is 1, 3 and 5; a selection covering every page
            // throws instead of producing an empty PDF.
            var removed = new HashSet<int>(PageList(Text(args, "pages", ""), total));
            List<int> kept = Enumerable.Range(1, total).Where(page => !removed.Contains(page)).ToList();
            if (kept.Count == 0) throw new ArgumentException("不能删除全部页面，本次未生成输出。");
            return ComposePages(args, PageItems(path, password, kept), path, password, PdfOutput(context, path), context);
        }

        // 拆分：mode=pages 每 size 页一份；count 平均分成 count 份；ranges 按 groups（以 ; 分隔的页码范围）各成一份。
        private void Split(Dictionary<string, object> args, string path, string password, Outcome outcome, JobContext context)
        {
            int total = PageCount(path, password, context);
            string mode = Text(args, "mode", "pages");
            var groups = new List<List<int>>();
            if (mode == "ranges")
            {
                // Groups split on ASCII or full-width semicolons; blank groups are skipped, and
                // each group is bounded by the page total.
                foreach (string group in Text(args, "groups", "").Split(';', '；'))
                    if (group.Trim().Length > 0) groups.Add(PageList(group, total));
                if (groups.Count == 0) throw new ArgumentException("请填写分段页码。");
            }
            else if (mode == "pages" || mode == "count")
            {
                List<int> pages = PageList(Text(args, "pages", ""), total);
                int size = mode == "pages" ? Integer(args, "size", 1, 1, 100000) : 0;
                // In pages mode, 10 selected pages with size 3 make 4 parts of 3, 3, 3 and 1. In
                // count mode the count is capped at the number of selected pages, so no part is
                // empty.
                int parts = mode == "pages" ? (pages.Count + size - 1) / size : Math.Min(Integer(args, "count", 2, 2, 10000), pages.Count);
                for (int part = 0; part < parts; part++)
                {
                    // Count mode places part boundaries with integer division: 10 pages in 3 parts
                    // start at 0, 3 and 6, giving 3, 3 and 4 pages.
                    int start = mode == "pages" ? part * size : part * pages.Count / parts;
                    int end = mode == "pages" ? Math.Min(pages.Count, start + size) : (part + 1) * pages.Count / parts;
                    groups.Add(pages.GetRange(start, end - start));
                }
            }
            else throw new ArgumentException("不支持的拆分方式：" + mode);
            string stem = Path.GetFileNameWithoutExtension(path);
            // Parts are numbered with three digits from 1, as in report-001.pdf.
            for (int index = 0; index < groups.Count; index++)
                outcome.Emit(ComposePages(args, PageItems(path, password, groups[index]), path, password,
                    OutputPath(context, stem + "-" + (index + 1).ToString("D3", Inv) + ".pdf"), context));
        }

        // 旋转：选中页在原旋转上顺时针叠加 angle 度。
        private string Rotate(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            int total = PageCount(path, password, context), angle = Integer(args, "angle", 90, -360, 360);
            var selected = new HashSet<int>(PageList(Text(args, "pages", ""), total));
            // Every page stays in the output; only selected pages carry angle and the rest carry
            // 0, so the document is not cut down to the selection.
            List<object> order = Enumerable.Range(1, total).Select(page => (object)PageItem(path, page, password, selected.Contains(page) ? angle : 0)).ToList();
            return ComposePages(args, order, path, password, PdfOutput(context, path), context);
        }

        // 插入空白页：在每个参考页之前或之后插入 blankCount 页，纸张与参考页相同（match）或为指定纸张与方向。
        private string InsertBlank(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            // Page sizes come from PDFium, and its page count also bounds the selection.
            Pdfium();
            List<PdfPageSize> sizes = PdfiumNative.GetSizes(path, password, context.CancellationToken);
            var selected = new HashSet<int>(PageList(Text(args, "pages", ""), sizes.Count));
            bool before = Text(args, "blankPosition", "after") == "before";
            int count = Integer(args, "blankCount", 1, 1, 100);
            string paper = Text(args, "blankPaper", "match");
            // landscape appends L to the paper name that Paper resolves; match ignores
            // orientation.
            if (paper != "match" && Text(args, "blankOrientation", "portrait") == "landscape") paper += "L";
            var blanks = new List<PdfPageSize>();
            var order = new List<object>();
            string scratch = ScratchDirectory(context), blank = Path.Combine(scratch, "blank.pdf");
            try
            {
                for (int page = 1; page <= sizes.Count; page++)
                {
                    // After mode adds the reference page before its blanks, and before mode adds
                    // it after them. With pages 2, count 2 and after, the order is 1, 2, blank 1,
                    // blank 2, 3.
                    if (!before) order.Add(PageItem(path, page, password, 0));
                    if (selected.Contains(page))
                        for (int copy = 0; copy < count; copy++)
                        {
                            blanks.Add(paper == "match" ? new PdfPageSize { Width = sizes[page - 1].Width, Height = sizes[page - 1].Height } : PaperSize(paper));
                            // A blank's page number is its 1-based position in blanks, and it is
                            // read back from blank.pdf once that file is written.
                            order.Add(PageItem(blank, blanks.Count, "", 0));
                        }
                    if (before) order.Add(PageItem(path, page, password, 0));
                }
                // blank.pdf must exist before ComposePages reads the items that point into it, and
                // the scratch folder that holds it lives until ComposePages returns.
                PdfiumNative.WriteBlankPages(blanks, blank, context.CancellationToken);
                return ComposePages(args, order, path, password, PdfOutput(context, path), context);
            }
            finally { DeleteScratch(scratch); }
        }

        private static PdfPageSize PaperSize(string name)
        {
            double width, height;
            Paper(name, out width, out height);
            return new PdfPageSize { Width = width, Height = height };
        }

        // 正背穿插：第一份为正面、第二份为背面，可分别逆序；一面页数不足处以对面页尺寸的空白页补齐。
        private string DuplexMerge(Dictionary<string, object> args, string[] paths, JobContext context)
        {
            if (paths.Length != 2) throw new ArgumentException("正背穿插需要恰好两份 PDF：第一份为正面，第二份为背面。");
            Pdfium();
            var sides = new List<List<object>>();
            var sizes = new List<List<PdfPageSize>>();
            foreach (string path in paths)
            {
                string password = PasswordFor(args, path);
                sizes.Add(PdfiumNative.GetSizes(path, password, context.CancellationToken));
                List<object> pages = PageItems(path, password, Enumerable.Range(1, sizes[sizes.Count - 1].Count));
                // By default only the back side is reversed. Sizes are reversed together with the
                // pages, so sizes[side][index] keeps describing the same page.
                if (Flag(args, sides.Count == 0 ? "duplexReverseFront" : "duplexReverseBack", sides.Count == 1)) { pages.Reverse(); sizes[sizes.Count - 1].Reverse(); }
                sides.Add(pages);
            }
            var blanks = new List<PdfPageSize>();
            var order = new List<object>();
            string scratch = ScratchDirectory(context), blank = Path.Combine(scratch, "blank.pdf");
            try
            {
                // Pages alternate front and back, and a side that has run out gets a blank sized
                // like the other side's page at that index. After any reversal, fronts F1–F3 and
                // backs B1–B2 give F1, B1, F2, B2, F3 and a blank sized like F3.
                for (int index = 0; index < Math.Max(sides[0].Count, sides[1].Count); index++)
                    for (int side = 0; side < 2; side++)
                        if (index < sides[side].Count) order.Add(sides[side][index]);
                        else
                        {
                            blanks.Add(sizes[1 - side][index]);
                            order.Add(PageItem(blank, blanks.Count, "", 0));
                        }
                // blank.pdf is written only when padding was needed.
                if (blanks.Count > 0) PdfiumNative.WriteBlankPages(blanks, blank, context.CancellationToken);
                return ComposePages(args, order, null, "", PdfOutput(context, paths[0]), context);
            }
            finally { DeleteScratch(scratch); }
        }

        // 密码：remove 为 true 时移除加密；否则以 newPassword 为打开密码、ownerPassword（留空时同打开密码）为权限密码，AES-256 加密。
        private string Password(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            string output = PdfOutput(context, path);
            // Removal decrypts with the current password and ignores the new-password fields.
            if (QuickPasswordOperationOptions.RemovesEncryption("password", args))
            {
                Qpdf(context, PasswordArgument(password).Concat(new[] { "--decrypt", path, output }).ToArray());
                return output;
            }
            string user = Text(args, "newPassword", ""), owner = Text(args, "ownerPassword", "");
            if (user.Length == 0) throw new ArgumentException("请填写新的打开密码。");
            // qpdf's --encrypt takes the user password, owner password and key length 256, and the
            // trailing -- ends the encryption options. PasswordArgument supplies the current
            // password that opens the source.
            Qpdf(context, PasswordArgument(password).Concat(new[] { path, output, "--encrypt", user, owner.Length > 0 ? owner : user, "256", "--" }).ToArray());
            return output;
        }

        // 解锁编辑：确认文档没有数字签名后移除加密与权限限制。
        private string UnlockEditing(string path, string password, JobContext context)
        {
            Pdfium();
            var probe = PdfiumNative.QuickProbe(path, password, context.CancellationToken);
            // The signature count from PDFium's probe is checked before qpdf writes anything.
            QuickPasswordOperationOptions.RequireUnsignedUnlock(Convert.ToInt32(probe["signatureCount"], Inv));
            string output = PdfOutput(context, path);
            Qpdf(context, PasswordArgument(password).Concat(new[] { "--decrypt", path, output }).ToArray());
            return output;
        }

        // 压缩档位：图片最高 DPI 与 JPEG 质量；custom 取参数 dpi、quality，structure 只做结构优化。
        private static readonly Dictionary<string, int[]> CompressionTiers = new Dictionary<string, int[]>
        {
            { "high", new[] { 220, 90 } }, { "standard", new[] { 150, 80 } }, { "medium", new[] { 120, 70 } }, { "low", new[] { 96, 55 } }
        };

        // 压缩：图片档位先由 PDFium 把高于档位 DPI 的图片缩小并重新编码为 JPEG，再由 qpdf 重写对象流、重新压缩数据流并去掉不再引用的资源；
        // 结果不比原文件小时不输出，只给出提示。
        private void Optimize(Dictionary<string, object> args, string path, string password, Outcome outcome, JobContext context)
        {
            string preset = Text(args, "compressionPreset", "standard"), scratch = ScratchDirectory(context), source = path;
            int[] tier;
            // custom reads dpi within 36–1200 and quality within 20–100. structure has no table
            // entry, so TryGetValue leaves tier null and only the qpdf pass runs; any other
            // unknown preset throws.
            if (preset == "custom") tier = new[] { Integer(args, "dpi", 150, 36, 1200), Integer(args, "quality", 80, 20, 100) };
            else if (!CompressionTiers.TryGetValue(preset, out tier) && preset != "structure") throw new ArgumentException("不支持的压缩档位：" + preset);
            try
            {
                if (tier != null)
                {
                    Pdfium();
                    source = Path.Combine(scratch, "images.pdf");
                    // The PDFium pass writes images.pdf, which then becomes qpdf's source.
                    PdfiumNative.CompressImages(path, password, source, tier[0], tier[1], context.CancellationToken);
                }
                string smaller = Path.Combine(scratch, "optimized.pdf");
                Qpdf(context, PasswordArgument(password).Concat(new[] { source, "--object-streams=generate", "--compress-streams=y", "--recompress-flate",
                    "--compression-level=9", "--remove-unreferenced-resources=yes", smaller }).ToArray());
                // Sizes are compared against the original input, not the PDFium intermediate.
                // Details is set before the check, so the caller receives both sizes even when
                // nothing is emitted: 4,800,000 bytes before and 5,000,000 after only warns.
                long before = new FileInfo(path).Length, after = new FileInfo(smaller).Length;
                outcome.Details = new Dictionary<string, object> { { "before", before }, { "after", after } };
                if (after >= before) { outcome.Warn(Path.GetFileName(path) + "：压缩后没有变小，未生成新文件。"); return; }
                string output = PdfOutput(context, path);
                File.Move(smaller, output);
                outcome.Emit(output);
            }
            finally { DeleteScratch(scratch); }
        }

        // 附件：list 写出附件清单（名称、字节数）；extract 提取全部附件，fileIndex（从 1 起）只取其中一个。
        private void Attachments(Dictionary<string, object> args, string path, string password, Outcome outcome, JobContext context)
        {
            Pdfium();
            string stem = Path.GetFileNameWithoutExtension(path);
            // Any mode other than extract lists the attachments; the list goes both to a JSON
            // report and to Details.
            if (Text(args, "mode", "list") != "extract")
            {
                List<object> list = PdfiumNative.Attachments(path, password, null, context.CancellationToken);
                string report = OutputPath(context, stem + "-附件清单.json");
                File.WriteAllText(report, new JavaScriptSerializer().Serialize(list), new UTF8Encoding(false));
                outcome.Emit(report);
                outcome.Details = list;
                return;
            }
            // fileIndex 0 extracts every attachment; 3 extracts only the third.
            int wanted = Integer(args, "fileIndex", 0, 0, int.MaxValue);
            string scratch = ScratchDirectory(context);
            try
            {
                // PdfiumNative writes the attachments into the scratch folder and returns entries
                // with name and path.
                List<object> files = PdfiumNative.Attachments(path, password, scratch, context.CancellationToken);
                // This check comes before the empty warning, so asking for index 1 in a file
                // without attachments throws instead of warning.
                if (wanted > files.Count) throw new ArgumentException("附件序号 " + wanted + " 超出范围（共 " + files.Count + " 个）。");
                if (files.Count == 0) outcome.Warn(Path.GetFileName(path) + " 没有附件。");
                for (int index = 0; index < files.Count; index++)
                {
                    if (wanted > 0 && index + 1 != wanted) continue;
                    var file = Map(files[index]);
                    // Each output is named after the attachment's own name.
                    string target = OutputPath(context, Convert.ToString(file["name"], Inv));
                    File.Move(Convert.ToString(file["path"], Inv), target);
                    outcome.Emit(target);
                }
            }
            finally { DeleteScratch(scratch); }
        }

        // 属性：set 修改勾选的标题、作者、主题、关键词；clear 清空文档信息字典；clearXmp 另删文档级 XMP。
        // 经 qpdf JSON 读出 trailer、信息字典与目录，改后以 --update-from-json 写回。
        private string Metadata(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Func<string[], Dictionary<string, object>> read = references =>
            {
                var command = new List<string>(PasswordArgument(password)) { "--json=2", "--json-key=qpdf", "--json-stream-data=none" };
                // qpdf selects objects as trailer or as number,generation, so the reference 12 0 R
                // becomes 12,0.
                command.AddRange(references.Select(reference => "--json-object=" + (reference == "trailer" ? reference : reference.Replace(" R", "").Replace(' ', ','))));
                command.Add(path);
                var qpdf = (object[])((Dictionary<string, object>)json.DeserializeObject(Qpdf(context, command.ToArray()).Stdout))["qpdf"];
                // The second element of the qpdf array holds the requested objects. maxobjectid is
                // copied from the header element so later steps can allocate a new object.
                var found = (Dictionary<string, object>)qpdf[1];
                found["maxobjectid"] = ((Dictionary<string, object>)qpdf[0])["maxobjectid"];
                return found;
            };
            Func<Dictionary<string, object>, string, Dictionary<string, object>> value = (found, reference) =>
                (Dictionary<string, object>)((Dictionary<string, object>)found[reference == "trailer" ? reference : "obj:" + reference])["value"];
            Dictionary<string, object> head = read(new[] { "trailer" });
            var trailer = value(head, "trailer");
            string infoReference = trailer.ContainsKey("/Info") ? Convert.ToString(trailer["/Info"], Inv) : null;
            string rootReference = Convert.ToString(trailer["/Root"], Inv);
            // A second read fetches the catalog and, when the trailer names one, the information
            // dictionary.
            Dictionary<string, object> objects = read(infoReference == null ? new[] { rootReference } : new[] { rootReference, infoReference });
            var update = new Dictionary<string, object>();
            var info = infoReference == null ? new Dictionary<string, object>() : value(objects, infoReference);
            if (infoReference == null)
            {
                // Without /Info, a new object is allocated one past maxobjectid, so 40 gives 41 0
                // R, and the rewritten trailer points to it.
                infoReference = (Convert.ToInt32(head["maxobjectid"], Inv) + 1).ToString(Inv) + " 0 R";
                trailer["/Info"] = infoReference;
                update["trailer"] = new Dictionary<string, object> { { "value", trailer } };
            }
            // clear empties the dictionary but still writes it. Otherwise only fields whose set
            // flag is on change, stored with qpdf's u: prefix for Unicode text, so an empty text
            // sets an empty string rather than removing the key.
            if (Text(args, "metadataMode", "set") == "clear") info.Clear();
            else
                foreach (string field in new[] { "Title", "Author", "Subject", "Keywords" })
                    if (Flag(args, "set" + field, false)) info["/" + field] = "u:" + Text(args, "metadata" + field, "");
            update["obj:" + infoReference] = new Dictionary<string, object> { { "value", info } };
            if (Flag(args, "clearXmp", false))
            {
                var root = value(objects, rootReference);
                // Removing /Metadata from the catalog detaches the document-level XMP stream.
                root.Remove("/Metadata");
                update["obj:" + rootReference] = new Dictionary<string, object> { { "value", root } };
            }
            string scratch = ScratchDirectory(context), output = PdfOutput(context, path);
            try
            {
                string file = Path.Combine(scratch, "metadata.json");
                // The update file repeats the JSON version 2 header with the maxobjectid from the
                // first read and holds only the changed objects.
                var header = new Dictionary<string, object>
                {
                    { "jsonversion", 2 }, { "pushedinheritedpageresources", false }, { "calledgetallpages", false }, { "maxobjectid", head["maxobjectid"] }
                };
                File.WriteAllText(file, json.Serialize(new Dictionary<string, object> { { "qpdf", new object[] { header, update } } }), new UTF8Encoding(false));
                Qpdf(context, PasswordArgument(password).Concat(new[] { path, "--update-from-json=" + file, output }).ToArray());
                return output;
            }
            finally { DeleteScratch(scratch); }
        }

        // pdfcpu 的命令行：打开密码用 -upw，放在 “--” 之前。
        private ProcessResult Pdfcpu(JobContext context, string command, string password, IEnumerable<string> options, params string[] files)
        {
            // Commands that contain spaces, such as bookmarks export or extract -m image, become
            // separate arguments. Options follow, then -upw when a password is set, then the files
            // after --.
            var arguments = command.Split(' ').ToList();
            arguments.AddRange(options);
            if (!string.IsNullOrEmpty(password)) arguments.AddRange(new[] { "-upw", password });
            arguments.Add("--");
            arguments.AddRange(files);
            return Run("pdfcpu", context, arguments);
        }

        private string[] PdfcpuPages(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            // Ranges turns the selected page list into pdfcpu's page-range text for -p.
            return new[] { "-p", Ranges(Selected(args, path, password, context)) };
        }

        // 书签：export 写出 pdfcpu 书签 JSON；import 以 tree（书签编辑器）或 json 替换书签；remove 移除全部书签。
        private string Bookmarks(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            string mode = Text(args, "mode", "export");
            if (mode == "export")
            {
                string report = OutputPath(context, Path.GetFileNameWithoutExtension(path) + "-书签.json");
                Pdfcpu(context, "bookmarks export", password, new string[0], path, report);
                return report;
            }
            string output = PdfOutput(context, path);
            if (mode == "remove")
            {
                Pdfcpu(context, "bookmarks remove", password, new string[0], path, output);
                return output;
            }
            if (mode != "import") throw new ArgumentException("不支持的书签处理方式：" + mode);
            // A tree from the editor takes precedence over json text. WriteTree receives the page
            // count, and -r makes pdfcpu replace the existing bookmarks.
            object source = Value(args, "tree") ?? new JavaScriptSerializer().DeserializeObject(Text(args, "json", ""));
            List<object> tree = QuickBookmarkNode.WriteTree(QuickBookmarkNode.ReadTree(source), PageCount(path, password, context), true);
            string scratch = ScratchDirectory(context);
            try
            {
                string file = Path.Combine(scratch, "bookmarks.json");
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "bookmarks", tree } }), new UTF8Encoding(false));
                Pdfcpu(context, "bookmarks import", password, new[] { "-r" }, path, file, output);
                return output;
            }
            finally { DeleteScratch(scratch); }
        }

        // 裁剪：margins 为页面显示方向上的 “左,下,右,上”（pt），pdfcpu 的边距顺序是上、右、下、左。
        // pdfcpu 裁的是未旋转的页框：顺时针 /Rotate 90×k 的页，显示的第 i 边是页框的第 (i+k)%4 边，同旋转的页一起裁。
        private string Crop(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            // Margins may be separated by ASCII or full-width commas or by spaces; exactly four
            // non-negative numbers are required.
            string[] margins = Text(args, "margins", "").Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double number;
            if (margins.Length != 4 || margins.Any(margin => !double.TryParse(margin, NumberStyles.Float, Inv, out number) || number < 0))
                throw new ArgumentException("裁剪边距应为 左,下,右,上 四个不小于 0 的数值（pt）。");
            string output = PdfOutput(context, path), input = path;
            Pdfium();
            List<PdfPageSize> sizes = PdfiumNative.GetSizes(path, password, context.CancellationToken);
            // Pages are grouped by rotation so that each pdfcpu call applies one mapping from
            // displayed sides to page-box sides.
            foreach (IGrouping<int, int> turn in PageList(Text(args, "pages", ""), sizes.Count).GroupBy(page => sizes[page - 1].Rotation))
            {
                // side(box) returns the displayed margin for a page-box side. With turn.Key 1,
                // pdfcpu's top, right, bottom and left receive the right, bottom, left and top
                // margins.
                Func<int, string> side = box => margins[(box + 4 - turn.Key) % 4];
                Pdfcpu(context, "crop", password, new[] { "-p", Ranges(turn.ToList()) },
                    string.Join(" ", side(3), side(2), side(1), side(0), "abs"), input, output);
                // Later groups crop the previous group's output in place, so every group ends up
                // in one file.
                input = output;
            }
            return output;
        }

        // 调整纸张：选中页改为 paper 纸张（内容等比缩放），scale 不为 1 时再按比例缩放内容。
        private string Resize(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            PdfPageSize paper = PaperSize(Text(args, "paper", "A4"));
            double scale = Number(args, "scale", 1, 0.1, 10);
            string[] pages = PdfcpuPages(args, path, password, context);
            string output = PdfOutput(context, path);
            // The target size is passed in points taken from PaperSize.
            Pdfcpu(context, "resize", password, pages, "dimensions:" + paper.Width.ToString(Inv) + " " + paper.Height.ToString(Inv), path, output);
            // zoom runs in place on the resized output, with the same page selection.
            if (scale != 1) Pdfcpu(context, "zoom", password, pages, "factor:" + scale.ToString(Inv), output);
            return output;
        }

        // 多合一：选中页按 rows×cols 排到 paper 纸张上（PDFium）。
        private string Nup(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            PdfPageSize paper = PaperSize(Text(args, "paper", "A4"));
            int rows = Integer(args, "rows", 2, 1, 10), cols = Integer(args, "cols", 2, 1, 10);
            string scratch = ScratchDirectory(context), selected = Path.Combine(scratch, "pages.pdf"), output = PdfOutput(context, path);
            try
            {
                // qpdf first copies only the selected pages into a scratch PDF, which PDFium then
                // opens without a password.
                Qpdf(context, new[] { "--empty", "--pages", path }.Concat(PasswordArgument(password))
                    .Concat(new[] { Ranges(Selected(args, path, password, context)), "--", selected }).ToArray());
                Pdfium();
                PdfiumNative.Nup(selected, "", output, rows, cols, paper.Width, paper.Height, context.CancellationToken);
                return output;
            }
            finally { DeleteScratch(scratch); }
        }

        // 小册子：选中页每面两页排到 paper 纸张上，按对折装订的顺序。
        private string Booklet(Dictionary<string, object> args, string path, string password, JobContext context)
        {
            PdfPageSize paper = PaperSize(Text(args, "paper", "A4"));
            string output = PdfOutput(context, path);
            // pdfcpu's booklet command takes the output file before the count 2 and the input
            // file.
            Pdfcpu(context, "booklet", password, PdfcpuPages(args, path, password, context),
                "dimensions:" + paper.Width.ToString(Inv) + " " + paper.Height.ToString(Inv), output, "2", path);
            return output;
        }

        // 提取原始图片：选中页中的图片按原编码写出。
        private void ExtractImages(Dictionary<string, object> args, string path, string password, Outcome outcome, JobContext context)
        {
            string scratch = ScratchDirectory(context);
            try
            {
                Pdfcpu(context, "extract -m image", password, PdfcpuPages(args, path, password, context), path, scratch);
                // Natural ordering keeps image 2 before image 10.
                string[] images = Directory.GetFiles(scratch).OrderBy(file => file, QuickNaturalComparer.Instance).ToArray();
                if (images.Length == 0) outcome.Warn(Path.GetFileName(path) + " 的选中页没有图片。");
                foreach (string image in images)
                {
                    string target = OutputPath(context, Path.GetFileName(image));
                    // Each image keeps the file name pdfcpu gave it.
                    File.Move(image, target);
                    outcome.Emit(target);
                }
            }
            finally { DeleteScratch(scratch); }
        }
    }
}
