using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PdfWorkbench
{
    // PDF page box facts for image overlay: MediaBox, CropBox and, when
    // present, TrimBox, together with the page rotation and user unit.
    internal sealed class PdfImageOverlayPage
    {
        /// <summary>
        /// Starts at 1, a neutral scale factor for the box coordinates.
        /// </summary>
        internal double UserUnit = 1;

        internal float[] Media;
        internal float[] Crop;
        internal float[] Trim;
        internal int Rotation;
        internal bool HasTrim;
        internal bool AdjustTrim;
    }
}
