/*
 * Dispatches named operations to handlers across the class's partial files. It also provides the
 * shared machinery those handlers use: typed readers over loosely typed argument dictionaries,
 * output and scratch path allocation, progress reporting, and launching external tools resolved
 * through EngineServices. Handlers collect results in an Outcome, which forwards outputs and
 * warnings to the JobContext callbacks and builds the outputs/warnings/details dictionary. PDFium
 * work here is preceded by Pdfium(), which loads the native library from its resolved path. qpdf
 * runs go through Qpdf, which turns exit code 3 into a warning and qpdf's invalid-password failure
 * into PdfOpenException code 4.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    internal sealed partial class PdfEngine
    {
        /// <summary>
        /// All numbers are parsed and formatted with the invariant culture, so "1.5" means one and
        /// a half regardless of the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly EngineServices services;

        public PdfEngine(EngineServices services)
        {
            this.services = services;
        }

        // 执行一项操作，返回 {outputs, warnings, details}（thumbnail 返回 {path}）。
        // 各操作写在本类的分部文件中。
        public object Execute(string operation, Dictionary<string, object> args, JobContext context)
        {
            // Cancellation is checked before dispatch, so a job cancelled while queued does no
            // work.
            args = args ?? new Dictionary<string, object>();
            context.CancellationToken.ThrowIfCancellationRequested();
            switch (operation)
            {
                // 页面整理与文档信息（PdfEngine.cs、PdfEngine.Pages.cs）
                case "pageSequence": return PageSequence(args, context);
                case "thumbnail": return Thumbnail(args, context);
                case "info": return Info(args, context);

                // qpdf / pdfcpu 文档操作（PdfEngine.Documents.cs）
                case "merge": case "extract": case "delete": case "split": case "rotate": case "insertBlank":
                case "duplexMerge": case "password": case "unlockEditing": case "optimize": case "attachments":
                case "metadata": case "bookmarks": case "crop": case "resize": case "nup": case "booklet":
                case "extractImages":
                    return Documents(operation, args, context);

                // PDFium 图片、文字与页面内容操作（PdfEngine.Images.cs）
                case "imagesToPdf": return ImagesToPdf(args, context);
                case "render": return Render(args, context);
                case "renderLong": return RenderLong(args, context);
                case "text": return ExtractText(args, context);
                case "blankCheck": return BlankCheck(args, context);
                case "autoCrop": return AutoCrop(args, context);
                case "splitSpread": return SplitSpread(args, context);
                case "watermark": case "pageNumber": return TextStamp(operation, args, context);
                case "imageWatermark": return ImageWatermark(args, context);
                case "scanPdf": return ScanPdf(args, context);

                // Office 与 Markdown 转换（PdfEngine.Convert.cs）
                case "officeToPdf": return OfficeToPdf(args, context);
                case "markdownPdf": return MarkdownPdf(args, context);
                case "markdownImages": return MarkdownImages(args, context);

                case "scanEnhancePdf": case "scanEnhanceImage":
                    throw new NotSupportedException("扫描增强由扫描组件处理，不经过 PDF 引擎。");
                default:
                    throw new ArgumentException("不支持的操作：" + operation);
            }
        }

        // 组件直达：PDFium 的 info（页数、是否需要密码、页面尺寸）与 render（单页位图；图片文件给出按宽度缩放的图片本身）。
        public object Execute(string componentId, string operation, Dictionary<string, object> args, JobContext context)
        {
            // && binds tighter than ||, so this rejects any component other than PDFium, and any
            // operation other than info or render.
            if (componentId != DependencyCatalog.PdfiumId || operation != "info" && operation != "render")
                throw new ArgumentException("组件 " + componentId + " 不提供操作：" + operation);
            args = args ?? new Dictionary<string, object>();
            string path = Path.GetFullPath(Text(args, "path", ""));
            string password = Text(args, "password", "");
            Pdfium();
            if (operation == "render")
            {
                int page = Integer(args, "page", 1, 1, int.MaxValue);
                string output = OutputPath(context, "page-" + page.ToString(Inv) + ".png");
                // Image files bypass PDFium, and a scaled copy of the image is written instead of
                // a rendered page.
                if (QuickSession.Kind(path) == "image") ImagePreview(path, output, Integer(args, "width", 640, 1, 30000));
                else PdfiumNative.Render(path, password, page, output, Integer(args, "width", 640, 1, 30000), 0, "png", 90, context.CancellationToken);
                return new Dictionary<string, object> { { "outputs", new[] { output } } };
            }
            try
            {
                // pageSizes selects the fuller probe; otherwise only the quick probe runs.
                return Flag(args, "pageSizes", false)
                    ? PdfiumNative.PageProbe(path, password, context.CancellationToken)
                    : PdfiumNative.QuickProbe(path, password, context.CancellationToken);
            }
            catch (PdfOpenException error) when (error.ErrorCode == 4)
            {
                return new Dictionary<string, object> { { "pages", 0 }, { "encrypted", true }, { "passwordRequired", true } };
            }
        }

        // 文档信息：每份 PDF 的页数、页面尺寸、加密与元数据，写成 JSON 报告。
        private Dictionary<string, object> Info(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            var details = new List<object>();
            Pdfium();
            string[] paths = Inputs(args);
            for (int index = 0; index < paths.Length; index++)
            {
                // Progress is reported before each file, so four files report 0, 25, 50 and 75,
                // and 100 is reported at the end.
                Report(context, index * 100 / paths.Length, "读取 " + Path.GetFileName(paths[index]));
                Dictionary<string, object> info = PdfiumNative.Probe(paths[index], PasswordFor(args, paths[index]), context.CancellationToken);
                info["path"] = paths[index];
                info["size"] = new FileInfo(paths[index]).Length;
                // OutputPath disambiguates same-named inputs from different folders, giving
                // "a.json" and then "a(2).json".
                string report = OutputPath(context, Path.GetFileNameWithoutExtension(paths[index]) + ".json");
                File.WriteAllText(report, new JavaScriptSerializer().Serialize(info), new UTF8Encoding(false));
                outcome.Emit(report);
                details.Add(info);
            }
            Report(context, 100, "文档信息已读取");
            outcome.Details = details.ToArray();
            return outcome.Result();
        }

        // 缩略图：把一页渲染为指定宽度的 PNG，返回 {path}。
        private Dictionary<string, object> Thumbnail(Dictionary<string, object> args, JobContext context)
        {
            string path = Path.GetFullPath(Text(args, "path", ""));
            int page = Integer(args, "page", 1, 1, int.MaxValue);
            string output = OutputPath(context, "thumbnail-" + page.ToString(Inv) + ".png");
            Pdfium();
            PdfiumNative.Render(path, Text(args, "password", ""), page, output, Integer(args, "width", 160, 1, 30000), 0, "png", 90, context.CancellationToken);
            return new Dictionary<string, object> { { "path", output } };
        }

        // ---- 各操作共用的机制 ----

        // 一次操作的结果：Emit 登记输出并交给 context.AddOutput；Warn 走 context.Warn，没有时随结果返回。
        private sealed class Outcome
        {
            private readonly JobContext context;
            internal readonly List<string> Outputs = new List<string>();
            internal readonly List<string> Warnings = new List<string>();
            internal object Details;

            internal Outcome(JobContext context) { this.context = context; }

            /// <summary>
            /// Outputs are both recorded for Result and forwarded immediately, so a listener sees
            /// each file as it is written.
            /// </summary>
            internal string Emit(string path)
            {
                Outputs.Add(path);
                if (context.AddOutput != null) context.AddOutput(path);
                return path;
            }

            /// <summary>
            /// A warning is either streamed or returned, never both, so a caller with a Warn
            /// callback gets an empty warnings array.
            /// </summary>
            internal void Warn(string message)
            {
                if (context.Warn != null) context.Warn(message);
                else Warnings.Add(message);
            }

            internal Dictionary<string, object> Result()
            {
                return new Dictionary<string, object>
                {
                    { "outputs", Outputs.ToArray() }, { "warnings", Warnings.ToArray() }, { "details", Details }
                };
            }
        }

        private static void Report(JobContext context, int percent, string message)
        {
            if (context.Progress != null) context.Progress(percent, message);
        }

        private static object Value(IDictionary<string, object> args, string key)
        {
            object value;
            // A null args dictionary reads as if every key were missing.
            return args != null && args.TryGetValue(key, out value) ? value : null;
        }

        private static string Text(IDictionary<string, object> args, string key, string fallback)
        {
            object value = Value(args, key);
            // Non-string values are converted with the invariant culture; for example, 2.5 becomes
            // "2.5".
            return value == null ? fallback : Convert.ToString(value, Inv);
        }

        private static double Number(IDictionary<string, object> args, string key, double fallback, double min, double max)
        {
            object value = Value(args, key);
            double number;
            // A missing or blank value takes the fallback, which is still range-checked below.
            if (value == null || value is string && ((string)value).Trim().Length == 0) number = fallback;
            else if (!double.TryParse(Convert.ToString(value, Inv), NumberStyles.Float, Inv, out number))
                throw new ArgumentException("参数 " + key + " 必须是数字。");
            // TryParse with NumberStyles.Float accepts "NaN", so NaN needs its own rejection.
            if (double.IsNaN(number) || number < min || number > max)
                throw new ArgumentException("参数 " + key + " 超出范围（" + min.ToString(Inv) + " 至 " + max.ToString(Inv) + "）。");
            return number;
        }

        private static int Integer(IDictionary<string, object> args, string key, int fallback, int min, int max)
        {
            double number = Number(args, key, fallback, min, max);
            // "3.0" is accepted as 3, and "3.5" is rejected. Because the range check has already
            // bounded the value to int limits, the cast cannot overflow.
            if (number != Math.Floor(number)) throw new ArgumentException("参数 " + key + " 必须是整数。");
            return (int)number;
        }

        private static bool Flag(IDictionary<string, object> args, string key, bool fallback)
        {
            object value = Value(args, key);
            bool flag;
            if (value == null) return fallback;
            // Accepts "true" or "false" in any case, and a bool value, which converts to "True" or
            // "False". "1" and "yes" are rejected.
            if (!bool.TryParse(Convert.ToString(value, Inv), out flag)) throw new ArgumentException("参数 " + key + " 必须为 true 或 false。");
            return flag;
        }

        private static List<object> Items(object value)
        {
            var items = new List<object>();
            if (value == null) return items;
            // A string is itself IEnumerable of characters, so it is kept whole as a single item
            // rather than split.
            if (value is string) { items.Add(value); return items; }
            var list = value as IEnumerable;
            if (list == null) throw new ArgumentException("参数应为列表。");
            foreach (object item in list) items.Add(item);
            return items;
        }

        private static IDictionary<string, object> Map(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map == null) throw new ArgumentException("参数项应为对象。");
            return map;
        }

        // 本次输入：args 的 paths（没有时取 path），均为现有文件的完整路径。
        private static string[] Inputs(IDictionary<string, object> args)
        {
            List<object> items = Items(Value(args, "paths"));
            // path is consulted only when paths is absent or empty.
            if (items.Count == 0 && Value(args, "path") != null) items.Add(Value(args, "path"));
            if (items.Count == 0) throw new ArgumentException("没有需要处理的文件。");
            var paths = items.Select(item => Path.GetFullPath(Convert.ToString(item, Inv))).ToArray();
            foreach (string path in paths)
                if (!File.Exists(path)) throw new FileNotFoundException("找不到输入文件：" + Path.GetFileName(path), path);
            return paths;
        }

        // 文件的打开密码：passwordByFile 中该文件的项优先，其次是 password。
        private static string PasswordFor(IDictionary<string, object> args, string path)
        {
            // Keys and the path are both normalized to full paths, so relative and absolute
            // spellings of the same file match. A matching entry wins even when its value is
            // empty.
            var byFile = Value(args, "passwordByFile") as IDictionary<string, object>;
            if (byFile != null)
                foreach (var pair in byFile)
                    if (string.Equals(Path.GetFullPath(pair.Key), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                        return Convert.ToString(pair.Value, Inv) ?? "";
            return Text(args, "password", "");
        }

        // 页码范围（如 “1,3-5”；空或 all 为全部）按书写顺序展开为页码列表。
        private static List<int> PageList(string spec, int total)
        {
            var pages = new List<int>();
            spec = (spec ?? "").Trim();
            if (spec.Length == 0 || string.Equals(spec, "all", StringComparison.OrdinalIgnoreCase))
            {
                for (int page = 1; page <= total; page++) pages.Add(page);
                return pages;
            }
            // Both the ASCII comma and the full-width comma separate parts.
            foreach (string raw in spec.Split(',', '，'))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                // "5" has one part, so first and last are both 5. "-5" fails because its first
                // part is empty, and NumberStyles.None rejects signs and decimals. Order and
                // duplicates are kept: "3,1-2,3" gives 3, 1, 2, 3.
                string[] ends = part.Split('-');
                int first, last;
                if (ends.Length > 2 || !int.TryParse(ends[0].Trim(), NumberStyles.None, Inv, out first) ||
                    !int.TryParse(ends[ends.Length - 1].Trim(), NumberStyles.None, Inv, out last))
                    throw new ArgumentException("无法识别的页码：" + part);
                if (first < 1 || last < first) throw new ArgumentException("页码范围无效：" + part);
                if (last > total) throw new ArgumentException("页码 " + last + " 超出范围（共 " + total + " 页）。");
                for (int page = first; page <= last; page++) pages.Add(page);
            }
            // A spec made only of separators, such as ",,", lands here.
            if (pages.Count == 0) throw new ArgumentException("请填写页码范围。");
            return pages;
        }

        // 页码列表写成 qpdf 的范围（连续页合并，如 “1-3,5”）。
        private static string Ranges(IList<int> pages)
        {
            // Only ascending runs in steps of one merge: [1, 2, 3, 5] gives "1-3,5", [3, 2, 1]
            // gives "3,2,1", and an empty list gives "".
            var parts = new List<string>();
            for (int start = 0; start < pages.Count;)
            {
                int end = start;
                while (end + 1 < pages.Count && pages[end + 1] == pages[end] + 1) end++;
                parts.Add(end == start ? pages[start].ToString(Inv) : pages[start].ToString(Inv) + "-" + pages[end].ToString(Inv));
                start = end + 1;
            }
            return string.Join(",", parts);
        }

        // 任务目录中的新输出文件路径；同名时追加序号。
        private static string OutputPath(JobContext context, string name)
        {
            Directory.CreateDirectory(context.TempDirectory);
            // Invalid file-name characters become underscores before any collision check.
            foreach (char bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
            string path = Path.Combine(context.TempDirectory, name);
            // Directories count as taken too; successive calls for "a.pdf" give "a.pdf",
            // "a(2).pdf", "a(3).pdf" only once each earlier file exists.
            for (int index = 2; File.Exists(path) || Directory.Exists(path); index++)
                path = Path.Combine(context.TempDirectory, stem + "(" + index.ToString(Inv) + ")" + extension);
            return path;
        }

        // 中间文件的私有目录（在任务目录内），用完由调用方删除。
        private static string ScratchDirectory(JobContext context)
        {
            // The GUID name keeps concurrent compositions in the same job directory apart.
            string directory = Path.Combine(context.TempDirectory, "work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static void DeleteScratch(string directory)
        {
            // Failures are swallowed so cleanup in a finally block cannot replace the operation's
            // own result or exception.
            try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private void Pdfium()
        {
            PdfiumNative.EnsureLoaded(services.ResolveTool(DependencyCatalog.PdfiumId));
        }

        // 以组件 id（qpdf、pdfcpu…）运行外部工具；退出码不在 success 中时以其输出报错。
        private ProcessResult Run(string toolId, JobContext context, IEnumerable<string> arguments, params int[] success)
        {
            // With no success codes given, only exit code 0 counts as success.
            if (success.Length == 0) success = new[] { 0 };
            ProcessResult result = services.RunProcess(new ProcessSpec
            {
                FileName = services.ResolveTool(toolId), Arguments = arguments.ToList(), SuccessExitCodes = success
            }, context);
            // Checked after the process ends, so a cancelled job surfaces as a cancellation rather
            // than as a tool failure.
            context.CancellationToken.ThrowIfCancellationRequested();
            if (!success.Contains(result.ExitCode))
            {
                // stderr is preferred when it has content; otherwise stdout is used, or an empty
                // message if both are empty.
                string message = ((result.Stderr ?? "").Trim().Length > 0 ? result.Stderr : result.Stdout ?? "").Trim();
                throw new InvalidOperationException(toolId + " 处理失败（退出码 " + result.ExitCode + "）：" + message);
            }
            return result;
        }

        // 运行 qpdf：退出码 3 表示已修复的结构问题，转为警告；密码错误报为打开密码错误。
        private ProcessResult Qpdf(JobContext context, params string[] arguments)
        {
            try
            {
                ProcessResult result = Run("qpdf", context, arguments, 0, 3);
                // Only the first line of stderr is kept. Without a Warn callback, exit code 3
                // passes silently.
                if (result.ExitCode == 3 && context.Warn != null)
                    context.Warn("qpdf 已自动修复 PDF 中的结构问题：" + (result.Stderr ?? "").Trim().Split('\n')[0].Trim());
                return result;
            }
            catch (InvalidOperationException error) when (error.Message.Contains("invalid password"))
            {
                throw new PdfOpenException(4);
            }
        }

        private static string[] PasswordArgument(string password)
        {
            // An empty password adds no argument, so unencrypted files open normally.
            return string.IsNullOrEmpty(password) ? new string[0] : new[] { "--password=" + password };
        }

        private int PageCount(string path, string password, JobContext context)
        {
            ProcessResult result = Qpdf(context, PasswordArgument(password).Concat(new[] { "--show-npages", path }).ToArray());
            // After trimming, the output must be plain digits; anything else raises
            // FormatException.
            return int.Parse(result.Stdout.Trim(), NumberStyles.None, Inv);
        }

        // 纸张名（A3、A4、A5、LETTER、LEGAL，后缀 L 为横向、P 为竖向）换算为以点为单位的宽高。
        public static void Paper(string name, out double width, out double height)
        {
            string paper = (name ?? "").Trim().ToUpperInvariant();
            bool landscape = false;
            // The length guard stops "A3" from losing its "3". LEGAL is excluded because it ends
            // in L. So "A4L" is A4 landscape, "A4P" is portrait, and "LETTERL" is landscape
            // Letter.
            if (paper != "LEGAL" && paper.Length > 2 && (paper.EndsWith("L", StringComparison.Ordinal) || paper.EndsWith("P", StringComparison.Ordinal)))
            {
                landscape = paper.EndsWith("L", StringComparison.Ordinal);
                paper = paper.Substring(0, paper.Length - 1);
            }
            switch (paper)
            {
                case "A3": width = 841.89; height = 1190.55; break;
                case "A4": width = 595.28; height = 841.89; break;
                case "A5": width = 419.53; height = 595.28; break;
                case "LETTER": width = 612; height = 792; break;
                case "LEGAL": width = 612; height = 1008; break;
                default: throw new ArgumentException("不支持的纸张：" + name);
            }
            // Landscape swaps the sides: A4L gives 841.89 wide by 595.28 high.
            if (landscape) { double value = width; width = height; height = value; }
        }
    }
}
