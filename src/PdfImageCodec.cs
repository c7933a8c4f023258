using System.IO;

namespace PdfWorkbench {
    internal static class PdfImageCodec {
        // The same bounds as the page images PDFium renders (PdfiumNative.RenderLoaded).
        internal static void ValidateDimensions(int width, int height) {
            // A 20000 by 10000 image passes both side limits but fails the 120,000,000 pixel cap.
            if (width < 1 || height < 1 || width > 30000 || height > 30000 || (long)width * height > 120000000L)
                throw new InvalidDataException("图片尺寸无效或过大（单边最多 30000 像素，单张最多 1.2 亿像素）。");
        }
    }
}
