using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PdfWorkbench
{
    // 转换：Office 文档（Microsoft Office 或 LibreOffice）与 Markdown（WebView2 排版）转为 PDF。
    internal sealed partial class PdfEngine
    {
        public string PrepareMarkdownPdf(string path, Dictionary<string, object> args, JobContext context)
        {
            services.EnsureMarkdownResources(context);
            return MarkdownRenderer.RenderPdf(path, args, context);
        }

        // 在 directory 中生成与源文件同名的 PDF；backend 为 office 时用已安装的 Microsoft Office，否则用 LibreOffice。
        private string ConvertOffice(string input, string backend, string directory, JobContext context)
        {
            Directory.CreateDirectory(directory);
            string output = Path.Combine(directory, Path.GetFileNameWithoutExtension(input) + ".pdf");
            if (backend == "office") ExportWithOffice(input, output);
            else
            {
                string profile = Path.Combine(context.TempDirectory, "libreoffice-profile");
                ProcessResult result = services.RunProcess(new ProcessSpec
                {
                    FileName = services.ResolveTool("libreoffice"),
                    WorkingDirectory = directory,
                    Arguments = new List<string> { "--headless", "--norestore", "--nolockcheck", "-env:UserInstallation=" + new Uri(profile).AbsoluteUri,
                        "--convert-to", "pdf", "--outdir", directory, input }
                }, context);
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    throw new IOException("LibreOffice 未能转换 " + Path.GetFileName(input) + "：" + ((result.Stderr ?? "").Trim().Length > 0 ? result.Stderr.Trim() : "退出代码 " + result.ExitCode));
            }
            return output;
        }

        // Microsoft Office 经 COM 导出 PDF：Word、Excel、PowerPoint 按扩展名选择。
        private static void ExportWithOffice(string input, string output)
        {
            string extension = Path.GetExtension(input).ToLowerInvariant();
            bool word = new[] { ".doc", ".docx", ".docm", ".rtf" }.Contains(extension), excel = new[] { ".xls", ".xlsx", ".xlsm" }.Contains(extension);
            string progId = word ? "Word.Application" : excel ? "Excel.Application" : new[] { ".ppt", ".pptx", ".pptm" }.Contains(extension) ? "PowerPoint.Application" : null;
            Type type = progId == null ? null : Type.GetTypeFromProgID(progId, false);
            if (type == null) throw new InvalidOperationException("没有找到可转换此文件的 Microsoft Office，请改用 LibreOffice。");
            dynamic application = Activator.CreateInstance(type), document = null;
            try
            {
                if (word) { application.DisplayAlerts = 0; document = application.Documents.Open(input, false, true, false); document.ExportAsFixedFormat(output, 17); }
                else if (excel) { application.DisplayAlerts = false; document = application.Workbooks.Open(input, 0, true); document.ExportAsFixedFormat(0, output); }
                else { document = application.Presentations.Open(input, -1, 0, 0); document.SaveAs(output, 32); }
            }
            finally
            {
                if (document != null)
                {
                    try { if (word) document.Close(0); else if (excel) document.Close(false); else document.Close(); } catch (COMException) { }
                    Marshal.FinalReleaseComObject(document);
                }
                try { application.Quit(); } catch (COMException) { }
                Marshal.FinalReleaseComObject(application);
            }
            if (!File.Exists(output)) throw new IOException("Microsoft Office 未能导出 PDF：" + Path.GetFileName(input));
        }
    }
}
