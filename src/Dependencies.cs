using System;
using System.Collections.Generic;
using System.Threading;

namespace PdfWorkbench
{
    // Finds, downloads, imports and removes the program's components (qpdf, pdfcpu, pdfium) under <data root>/dependencies/.
    internal sealed partial class Dependencies
    {
        private readonly string root;

        public Dependencies(string root)
        {
            this.root = root;
        }

        private string markdownShare;
        public void ConfigureMarkdownDownloadSource(string share) { markdownShare = share; }
        public string Ensure(string id, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.Ensure"); }
        public void EnsureRequired(Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.EnsureRequired"); }
        public string FindTool(string id) { throw new NotImplementedException("Dependencies.FindTool"); }
        public IList<Dictionary<string, object>> GetStatus() { throw new NotImplementedException("Dependencies.GetStatus"); }
        public void SetLocalPath(string id, string path) { throw new NotImplementedException("Dependencies.SetLocalPath"); }
        public string ImportOfflinePackage(string id, string archive, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.ImportOfflinePackage"); }
        public string RemoveConfiguredComponent(string id, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.RemoveConfiguredComponent"); }
        public void PrepareMarkdownRuntime(string baseDirectory, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.PrepareMarkdownRuntime"); }

        public static void DownloadScanArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.DownloadScanArchive"); }
        public static void DownloadScanAiArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.DownloadScanAiArchive"); }
        public static void DownloadScanShadowArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.DownloadScanShadowArchive"); }
        public static void DownloadScanMaskArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation) { throw new NotImplementedException("Dependencies.DownloadScanMaskArchive"); }
    }
}
