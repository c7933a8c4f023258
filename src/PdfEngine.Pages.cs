/*
 * Builds a new PDF from an ordered list of page references drawn from one or more source files, by
 * turning the list into a qpdf argument file and running qpdf once. PageSequence starts that build
 * from an empty document, while PreparePageSequenceOverwrite starts it from the source file.
 * ValidatePageOverwrite then checks the resulting candidate against that source. Pages that ask
 * for a paper size are first cut out, rotated and fitted into files in a scratch directory, which
 * ComposePages deletes whether it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PdfWorkbench
{
    // 页面整理：多份 PDF 的页面按任意顺序组成新文档（旋转、纸张、空白页），以及页面管理器的覆盖保存。
    internal sealed partial class PdfEngine
    {
        /// <summary>
        /// The output is named after the first entry's file: a path of "C:\docs\report.pdf" gives
        /// "report.pdf" in the job directory, or "report(2).pdf" if that name is taken. An empty
        /// order only reaches the fallback name, because ComposePages throws on it. Each entry adds
        /// exactly one page, so "pages" equals the output's page count.
        /// </summary>
        private Dictionary<string, object> PageSequence(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            List<object> order = Items(Value(args, "pageOrder"));
            string first = order.Count == 0 ? "页面整理" : Path.GetFileNameWithoutExtension(Text(Map(order[0]), "path", ""));
            outcome.Emit(ComposePages(args, order, null, "", OutputPath(context, first + ".pdf"), context));
            Report(context, 100, "页面整理完成");
            outcome.Details = new Dictionary<string, object> { { "pages", order.Count } };
            return outcome.Result();
        }

        // 覆盖保存的候选文件：以源文件为主文档（保留其文档属性与加密），页面按 pageOrder 重组。
        public string PreparePageSequenceOverwrite(Dictionary<string, object> args, string source, string password, JobContext context)
        {
            // Passing the full source path as primary makes qpdf keep the source as the main
            // document. The result is written into the job directory, so the source file itself is
            // left untouched here.
            return ComposePages(args, Items(Value(args, "pageOrder")), Path.GetFullPath(source), password ?? "",
                OutputPath(context, Path.GetFileNameWithoutExtension(source) + ".pdf"), context);
        }

        // 覆盖前的闭环验证：候选文件能以源文件的密码打开，页数符合预期，加密状态与源文件一致，结构检查通过。
        public void ValidatePageOverwrite(string candidate, string source, string password, int expectedPages, JobContext context)
        {
            // A zero-byte or absent candidate is rejected before either file is opened.
            if (!File.Exists(candidate) || new FileInfo(candidate).Length == 0) throw new IOException("整理结果为空，未覆盖原文件。");
            Pdfium();
            // Both files are probed with the source's password, so a candidate that needs a
            // different password fails to open here.
            Dictionary<string, object> before = PdfiumNative.QuickProbe(source, password ?? "", context.CancellationToken);
            Dictionary<string, object> after = PdfiumNative.QuickProbe(candidate, password ?? "", context.CancellationToken);
            int pages = Convert.ToInt32(after["pages"], Inv);
            if (pages != expectedPages) throw new IOException("整理结果有 " + pages + " 页，应为 " + expectedPages + " 页，未覆盖原文件。");
            if ((bool)after["encrypted"] != (bool)before["encrypted"]) throw new IOException("整理结果的加密状态与原文件不一致，未覆盖原文件。");
            // Through Qpdf, a check that ends with exit code 3 becomes a warning rather than a
            // failure.
            Qpdf(context, PasswordArgument(password).Concat(new[] { "--check", candidate }).ToArray());
        }

        // 空白页来源：每个尺寸一页的空白 PDF（页面管理器插入空白页时引用它）。
        public void WriteBlankPageSource(List<PdfPageSize> sizes, string output, JobContext context)
        {
            // PDFium must be loaded before any PdfiumNative call.
            Pdfium();
            PdfiumNative.WriteBlankPages(sizes, output, context.CancellationToken);
        }

        // 按页序 [{path, page, rotation, paper, password}] 组成一份 PDF。rotation 在原旋转上叠加（90 的倍数）；
        // paper 非空时，该页连同旋转缩放居中到这张纸上。primary 非空时以它为主文档，否则从空文档开始。
        private string ComposePages(Dictionary<string, object> args, List<object> order, string primary, string primaryPassword,
            string output, JobContext context)
        {
            if (order.Count == 0) throw new ArgumentException("页面整理至少需要一页。");
            string scratch = ScratchDirectory(context);
            try
            {
                // Caches page counts per full path, case-insensitively, so qpdf counts each source
                // only once however often it appears.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Keyed by normalized angle and sorted, so the --rotate arguments come out in
                // ascending angle order. Each value lists 1-based positions in the output.
                var rotations = new SortedDictionary<int, List<int>>();
                var lines = new List<string>();
                if (primary == null) lines.Add("--empty");
                else { lines.Add(primary); lines.AddRange(PasswordArgument(primaryPassword)); }
                lines.Add("--pages");
                string groupPath = null, groupPassword = null;
                var group = new List<int>();
                // Consecutive entries with the same file and password share one page spec. For
                // example, a.pdf 1, a.pdf 2, a.pdf 3, b.pdf 1, a.pdf 5 becomes "a.pdf 1-3", "b.pdf
                // 1", "a.pdf 5", which keeps the order.
                Action flush = delegate
                {
                    if (group.Count == 0) return;
                    lines.Add(groupPath);
                    lines.AddRange(PasswordArgument(groupPassword));
                    lines.Add(Ranges(group));
                    group.Clear();
                };
                for (int index = 0; index < order.Count; index++)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    IDictionary<string, object> item = Map(order[index]);
                    string path = Path.GetFullPath(Text(item, "path", ""));
                    string password = Text(item, "password", "");
                    if (password.Length == 0) password = PasswordFor(args, path);
                    int page = Integer(item, "page", 0, 1, int.MaxValue);
                    int rotation = Integer(item, "rotation", 0, -360000, 360000);
                    if (rotation % 90 != 0) throw new ArgumentException("旋转角度必须是 90 度的倍数。");
                    // Maps any multiple of 90 into 0–270; for example, -90 gives ((-90 % 360) +
                    // 360) % 360 = 270, and 450 gives 90.
                    rotation = (rotation % 360 + 360) % 360;
                    string paper = Text(item, "paper", "").Trim();
                    if (!File.Exists(path)) throw new FileNotFoundException("找不到页面来源：" + Path.GetFileName(path), path);
                    int count;
                    if (!counts.TryGetValue(path, out count)) counts[path] = count = PageCount(path, password, context);
                    if (page > count) throw new ArgumentException(Path.GetFileName(path) + " 没有第 " + page + " 页（共 " + count + " 页）。");
                    // The page is extracted with its rotation flattened into the content and then
                    // fitted to the paper. The entry is then replaced by page 1 of that file with
                    // no extra rotation. Each fitted file has its own index-based name, so it
                    // never joins a neighbour's group.
                    if (paper.Length > 0)
                    {
                        double width, height;
                        Paper(paper, out width, out height);
                        string single = Path.Combine(scratch, index.ToString(Inv) + ".pdf"), fitted = Path.Combine(scratch, index.ToString(Inv) + "-paper.pdf");
                        var extract = new List<string> { "--empty", "--pages", path };
                        extract.AddRange(PasswordArgument(password));
                        extract.AddRange(new[] { page.ToString(Inv), "--", "--rotate=+" + rotation.ToString(Inv) + ":1", "--flatten-rotation", single });
                        Qpdf(context, extract.ToArray());
                        Pdfium();
                        PdfiumNative.FitPages(single, "", fitted, width, height, context.CancellationToken);
                        path = fitted; password = ""; page = 1; rotation = 0;
                    }
                    if (!string.Equals(path, groupPath, StringComparison.OrdinalIgnoreCase) || password != groupPassword)
                    {
                        flush();
                        groupPath = path; groupPassword = password;
                    }
                    group.Add(page);
                    if (rotation != 0)
                    {
                        if (!rotations.ContainsKey(rotation)) rotations[rotation] = new List<int>();
                        // qpdf's --rotate page numbers refer to the output, so the entry's 1-based
                        // position is used, not its source page.
                        rotations[rotation].Add(index + 1);
                    }
                    // Progress runs from 0 to 90 over the entries; 95 marks the final write.
                    Report(context, (index + 1) * 90 / order.Count, "整理第 " + (index + 1) + " / " + order.Count + " 页");
                }
                flush();
                lines.Add("--");
                // For example, {90: [1, 2, 3], 270: [5]} yields "--rotate=+90:1-3" and
                // "--rotate=+270:5".
                foreach (var pair in rotations) lines.Add("--rotate=+" + pair.Key.ToString(Inv) + ":" + Ranges(pair.Value));
                lines.Add(output);
                // 参数写入文件交给 qpdf（@文件），页序再长也不受命令行长度限制。
                string arguments = Path.Combine(scratch, "qpdf-arguments.txt");
                // Written without a byte-order mark, so no extra bytes precede the first argument.
                File.WriteAllLines(arguments, lines, new UTF8Encoding(false));
                Report(context, 95, "正在写出 PDF…");
                Qpdf(context, "@" + arguments);
                return output;
            }
            finally { DeleteScratch(scratch); }
        }
    }
}
