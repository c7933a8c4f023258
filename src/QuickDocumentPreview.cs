/*
 * Plain data holder for one preview result: image path, source pages, unit label and count, size
 * and split flag.
 */
namespace PdfWorkbench
{
    public sealed class QuickDocumentPreview
    {
        public string ImagePath;
        public string SourcePages;
        public string UnitLabel;
        internal string PreparedDocumentPath;
        public int Unit;
        public int Total;
        public int Width;
        public int Height;
        public bool SplitForLimits;
    }
}
