using System;
using System.Collections.Generic;
using System.Threading;

namespace PdfWorkbench
{
    internal sealed partial class PdfEngine
    {
        private readonly EngineServices services;

        public PdfEngine(EngineServices services)
        {
            this.services = services;
        }

        // SKELETON (to be filled by the engine issues): the members the callers use.
        public object Execute(string operation, Dictionary<string, object> args, JobContext context) { throw new NotImplementedException("PdfEngine.Execute"); }
        public object Execute(string componentId, string operation, Dictionary<string, object> args, JobContext context) { throw new NotImplementedException("PdfEngine.Execute(component)"); }
        public static List<object> BookmarkList(string path, string password, CancellationToken cancellation) { throw new NotImplementedException("PdfEngine.BookmarkList"); }
        public QuickDocumentPreview BuildDocumentPreview(string operation, Dictionary<string, object> args, string pdf, int unit, int width, JobContext context) { throw new NotImplementedException("PdfEngine.BuildDocumentPreview"); }
        public Dictionary<string, object> EstimateLongImagePlan(string path, Dictionary<string, object> args, JobContext context) { throw new NotImplementedException("PdfEngine.EstimateLongImagePlan"); }
        public string PreviewEffect(string operation, Dictionary<string, object> args, string path, int page, int width, JobContext context) { throw new NotImplementedException("PdfEngine.PreviewEffect"); }
        public string PreparePageSequenceOverwrite(Dictionary<string, object> args, string source, string password, JobContext context) { throw new NotImplementedException("PdfEngine.PreparePageSequenceOverwrite"); }
        public void ValidatePageOverwrite(string candidate, string source, string password, int expectedPages, JobContext context) { throw new NotImplementedException("PdfEngine.ValidatePageOverwrite"); }
        public string UnitePageSequence(Dictionary<string, object> args, JobContext context) { throw new NotImplementedException("PdfEngine.UnitePageSequence"); }
        public void WriteBlankPageSource(List<PdfPageSize> sizes, string output, JobContext context) { throw new NotImplementedException("PdfEngine.WriteBlankPageSource"); }

        // 纸张名（A3、A4、A5、LETTER、LEGAL，后缀 L 为横向、P 为竖向）换算为以点为单位的宽高。
        public static void Paper(string name, out double width, out double height)
        {
            string paper = (name ?? "").Trim().ToUpperInvariant();
            bool landscape = false;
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
            if (landscape) { double value = width; width = height; height = value; }
        }
    }
}
