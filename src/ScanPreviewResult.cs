/*
 * Carries the outcome of a scan preview as public fields: image size, detected and candidate
 * corner points, paths of the preview, mask and output files, processing notes and warnings, and
 * detection details such as method, reason, diagnostics and whether review is needed.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench
{
    public sealed class ScanPreviewResult
    {
        public int Width;
        public int Height;
        public double[][] Corners;
        public bool Detected;
        public string SourcePreviewPath;
        public string OutputPath;
        public string MaskPreviewPath;
        public string[] ProcessingNotes;
        public string SourceSignature;
        public string CornerMethod;
        public string[] Warnings;
        public double[][] CandidateCorners;
        public bool NeedsReview;
        public string DetectionReason;
        public object DetectionDiagnostics;
    }
}
