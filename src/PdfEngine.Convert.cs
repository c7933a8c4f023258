/*
 * Produces PDFs in the job's output folder from Office documents and Markdown files. Each Office
 * file converts inside its own scratch folder, either through the installed Office application
 * over COM or through headless LibreOffice, and the result is moved out before the scratch folder
 * is deleted. Markdown goes through MarkdownRenderer and, when requested, a nested pageNumber job.
 * MarkdownImages then feeds each resulting PDF to render or renderLong through Execute and gathers
 * their outputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfWorkbench
{
    // 转换：Office 文档（Microsoft Office 或 LibreOffice）与 Markdown（WebView2 排版）转为 PDF。
    // 分别转 PDF（convertToPdf）由 QuickSession 按文件类型拆成这些操作，不经过引擎。
    internal sealed partial class PdfEngine
    {
        // Office 文档转 PDF：backend 为 office 时用已安装的 Microsoft Office，否则用 LibreOffice（QuickSession 按 officeBackend 选定）；
        // officeDpi（设置中的 Office 文档清晰度）不为 0 时，LibreOffice 把图片降到该分辨率，Microsoft Office 的导出没有此选项。
        private Dictionary<string, object> OfficeToPdf(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            string[] paths = Inputs(args);
            // backend takes precedence over officeBackend; any value other than office selects
            // LibreOffice.
            string backend = Text(args, "backend", Text(args, "officeBackend", "libreoffice"));
            for (int index = 0; index < paths.Length; index++)
            {
                // Progress is the share of files already started: four files report 0, 25, 50 and
                // 75 before the final 100.
                Report(context, index * 100 / paths.Length, "转换 " + Path.GetFileName(paths[index]));
                outcome.Emit(ConvertOffice(paths[index], backend, Integer(args, "officeDpi", 0, 0, 1200), context));
            }
            Report(context, 100, "文档已转为 PDF");
            return outcome.Result();
        }

        // Markdown 转 PDF：每份 Markdown 排版为一份同名 PDF。
        private Dictionary<string, object> MarkdownPdf(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            foreach (string path in Inputs(args)) outcome.Emit(MarkdownDocument(path, args, context));
            return outcome.Result();
        }

        // Markdown 转图片：排版为 PDF 后如 render 导出分页图片（layout 为 long 时如 renderLong 拼接长图）；keepPdf 时一并输出 PDF。
        private Dictionary<string, object> MarkdownImages(Dictionary<string, object> args, JobContext context)
        {
            var outcome = new Outcome(context);
            foreach (string path in Inputs(args))
            {
                string pdf = MarkdownDocument(path, args, context);
                // The render job gets a copy of the arguments that points at the generated PDF.
                // password is blanked and passwordByFile removed, so no input password is applied
                // to the generated PDF.
                var render = new Dictionary<string, object>(args) { ["paths"] = new[] { pdf }, ["path"] = pdf, ["password"] = "" };
                render.Remove("passwordByFile");
                var images = (Dictionary<string, object>)Execute(Text(args, "layout", "pages") == "long" ? "renderLong" : "render", render, context);
                // Image paths are added to Outputs directly rather than through Emit.
                outcome.Outputs.AddRange(Items(images["outputs"]).Select(output => Convert.ToString(output, Inv)));
                // Without keepPdf, the intermediate PDF is not reported as an output.
                if (Flag(args, "keepPdf", false)) outcome.Emit(pdf);
            }
            return outcome.Result();
        }

        private string MarkdownDocument(string path, Dictionary<string, object> args, JobContext context)
        {
            string output = OutputPath(context, Path.GetFileNameWithoutExtension(path) + ".pdf");
            // The renderer's PDF is moved to an output name taken from the Markdown file, so
            // notes.md becomes notes.pdf.
            File.Move(PrepareMarkdownPdf(path, args, context), output);
            return output;
        }

        // Markdown 排版为任务目录中的 PDF（MarkdownRenderer，WebView2 打印）；pageNumbers 时由 pageNumber 在页脚加页码。
        public string PrepareMarkdownPdf(string path, Dictionary<string, object> args, JobContext context)
        {
            services.EnsureMarkdownResources(context);
            string pdf = MarkdownRenderer.RenderPdf(path, args, context);
            if (!Flag(args, "pageNumbers", false)) return pdf;
            // The nested job gets a new JobContext that carries over only the task id, temp
            // folder, cancellation token and the progress and warning callbacks.
            var inner = new JobContext { TaskId = context.TaskId, TempDirectory = context.TempDirectory, CancellationToken = context.CancellationToken, Progress = context.Progress, Warn = context.Warn };
            var numbered = (Dictionary<string, object>)Execute("pageNumber", new Dictionary<string, object> { { "path", pdf }, { "paths", new[] { pdf } } }, inner);
            // The unnumbered PDF is deleted; Single throws unless pageNumber produced exactly one
            // output.
            File.Delete(pdf);
            return Convert.ToString(Items(numbered["outputs"]).Single(), Inv);
        }

        // 在任务目录中生成与源文件同名的 PDF。
        private string ConvertOffice(string input, string backend, int dpi, JobContext context)
        {
            // The scratch folder, including any LibreOffice profile inside it, is removed whether
            // the conversion succeeds or throws.
            string scratch = ScratchDirectory(context);
            try
            {
                string converted = Path.Combine(scratch, Path.GetFileNameWithoutExtension(input) + ".pdf");
                string progId = QuickSession.OfficeProgId(input), extension = Path.GetExtension(input).ToLowerInvariant();
                // Chooses the LibreOffice export filter family: calc for Excel types or .ods,
                // impress for PowerPoint types or .odp, and writer otherwise.
                string filter = progId == "Excel.Application" || extension == ".ods" ? "calc" : progId == "PowerPoint.Application" || extension == ".odp" ? "impress" : "writer";
                // A dpi of 0 keeps the plain pdf target; otherwise the filter options cap image
                // resolution, so a .xlsx at 150 gets calc_pdf_Export with MaxImageResolution 150.
                // The Office path ignores this string.
                string format = dpi == 0 ? "pdf" : "pdf:" + filter + "_pdf_Export:{\"ReduceImageResolution\":{\"type\":\"boolean\",\"value\":\"true\"},\"MaxImageResolution\":{\"type\":\"long\",\"value\":\"" + dpi.ToString(Inv) + "\"}}";
                // LibreOffice gets a profile folder inside the scratch folder, passed as a file
                // URI, so each conversion starts from a fresh profile. It writes <stem>.pdf into
                // the scratch folder, which is why converted is computed beforehand.
                if (backend == "office") ExportWithOffice(input, converted);
                else Run("libreoffice", context, new[] { "--headless", "--norestore", "--nolockcheck",
                    "-env:UserInstallation=" + new Uri(Path.Combine(scratch, "profile")).AbsoluteUri, "--convert-to", format, "--outdir", scratch, input });
                // A missing or empty result counts as failure for either backend.
                if (!File.Exists(converted) || new FileInfo(converted).Length == 0)
                    throw new IOException((backend == "office" ? "Microsoft Office" : "LibreOffice") + " 未能把 " + Path.GetFileName(input) + " 转为 PDF。");
                string output = OutputPath(context, Path.GetFileName(converted));
                File.Move(converted, output);
                return output;
            }
            finally { DeleteScratch(scratch); }
        }

        // Microsoft Office 经 COM 导出 PDF：Word、Excel、PowerPoint 按扩展名选择（QuickSession.OfficeProgId）。
        private static void ExportWithOffice(string input, string output)
        {
            string progId = QuickSession.OfficeProgId(input);
            bool word = progId == "Word.Application", excel = progId == "Excel.Application";
            // An empty ProgId, or one that is not registered on this machine, means no matching
            // Office application is available.
            Type type = progId.Length == 0 ? null : Type.GetTypeFromProgID(progId, false);
            if (type == null) throw new InvalidOperationException("没有找到可转换此文件的 Microsoft Office，请改用 LibreOffice。");
            dynamic application = Activator.CreateInstance(type), document = null;
            try
            {
                // Word, Excel and PowerPoint each open the input with their own call and receive
                // numeric export arguments; alerts are switched off first for Word and Excel so no
                // dialog stalls the automation.
                if (word) { application.DisplayAlerts = 0; document = application.Documents.Open(input, false, true, false); document.ExportAsFixedFormat(output, 17); }
                else if (excel) { application.DisplayAlerts = false; document = application.Workbooks.Open(input, 0, true); document.ExportAsFixedFormat(0, output); }
                else { document = application.Presentations.Open(input, -1, 0, 0); document.SaveAs(output, 32); }
            }
            finally
            {
                // Cleanup runs even when opening or exporting throws. COM errors from Close and
                // Quit are swallowed so that both references still reach FinalReleaseComObject.
                if (document != null)
                {
                    try { if (word) document.Close(0); else if (excel) document.Close(false); else document.Close(); } catch (COMException) { }
                    Marshal.FinalReleaseComObject(document);
                }
                try { application.Quit(); } catch (COMException) { }
                Marshal.FinalReleaseComObject(application);
            }
        }
    }
}
