using System.Windows;

namespace PdfWorkbench
{
    internal sealed class AutoCropReport
    {
        internal int Changed;
        internal int BlankOrUncertain;
        internal int Unchanged;
    }

    internal sealed class AutoCropBox
    {
        internal double Left;
        internal double Bottom;
        internal double Right;
        internal double Top;

        internal double Width { get { return Right - Left; } }
        internal double Height { get { return Top - Bottom; } }
    }

    internal sealed class AutoCropPixelBounds
    {
        internal long Foreground;
        /// <summary>
        /// Left and Top start at int.MaxValue and Right and Bottom at -1, so the first dark pixel
        /// sets all four. With no dark pixels they stay inverted, and IsReliable is false.
        /// </summary>
        internal int Left = int.MaxValue;
        internal int Top = int.MaxValue;
        internal int Right = -1;
        internal int Bottom = -1;

        // A 1px border stroke or binarisation speck is below this. Two pixels keeps
        // the smallest reliable content extent while remaining independent of source DPI.
        const int MinimumContentPixels = 8;
        const int MinimumDimensionPixels = 2;

        /// <summary>
        /// The row holds at least width * 4 bytes. Top and Bottom follow y, the row index, so rows
        /// may be fed in any order.
        /// </summary>
        internal void IncludeBgraRow(byte[] row, int width, int y, int threshold)
        {
            for (int x = 0; x < width; x++)
            {
                int i = x * 4;
                // Bytes are in B,G,R,A order; any colour channel below the
                // threshold counts as dark foreground.
                if (row[i] < threshold || row[i + 1] < threshold || row[i + 2] < threshold)
                {
                    Foreground++;
                    if (x < Left) Left = x;
                    if (x > Right) Right = x;
                    if (y < Top) Top = y;
                    if (y > Bottom) Bottom = y;
                }
            }
        }

        internal bool IsReliable
        {
            get
            {
                // Extents are differences of inclusive indices. Dark pixels at x=10 and x=12 give
                // Right - Left = 2, which meets the minimum.
                return Foreground >= MinimumContentPixels
                    && Right - Left >= MinimumDimensionPixels
                    && Bottom - Top >= MinimumDimensionPixels;
            }
        }
    }
}
