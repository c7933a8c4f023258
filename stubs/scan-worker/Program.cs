// Stand-in for PdfScanWorker.exe, the scan worker that PDF工作台 runs for its scan jobs
// (QuickSession.RunScanHelper → ScanWorkerResources). The real worker is a separate program built on
// OpenCV and ONNX models and can't be had here. This one reads the same request.json and writes the same
// response.json, doing plain work with System.Drawing: corners at the bounds of the light page on a darker
// background (or at the image bounds), the image mapped from the four corners, brightness, contrast and
// colour mode applied, the outer band cleared when borderMode asks (with its mask preview), and the source
// preview for detection. Shadow, denoise, crease, dewarp and finish options are not modelled.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    internal static class PdfScanWorker
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static int Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("用法：PdfScanWorker.exe request.json response.json"); return 2; }
            var serializer = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
            Dictionary<string, object> response;
            var code = 0;
            try { response = Run((Dictionary<string, object>)serializer.DeserializeObject(File.ReadAllText(args[0], Encoding.UTF8))); }
            catch (Exception error) { response = new Dictionary<string, object> { { "ok", false }, { "error", error.Message } }; code = 1; }
            File.WriteAllText(args[1], serializer.Serialize(response), new UTF8Encoding(false));
            return code;
        }

        private static Dictionary<string, object> Run(Dictionary<string, object> request)
        {
            if (Convert.ToInt32(request["schemaVersion"], Inv) != 1) throw new InvalidDataException("扫描请求版本不受支持。");
            var detect = Text(request, "operation") == "detect";
            var maxEdge = Convert.ToInt32(request["maxEdge"], Inv);
            Bitmap source;
            try { using (var stream = File.OpenRead(Text(request, "input"))) using (var image = Image.FromStream(stream)) source = new Bitmap(image); }
            catch (Exception error) when (error is ArgumentException || error is OutOfMemoryException) { throw new InvalidDataException("无法读取图片：" + Path.GetFileName(Text(request, "input"))); }
            using (source)
            {
                var pixels = Pixels(source);
                var manual = request["corners"] as object[];
                var detected = false;
                double[][] corners;
                string method, reason;
                if (manual != null) { corners = manual.Select(point => ((object[])point).Select(value => Convert.ToDouble(value, Inv)).ToArray()).ToArray(); method = "manual"; reason = "按给定四角修正。"; }
                else if (Text(request, "detectMode") == "full") { corners = Bounds(0, 0, 1, 1); method = "full"; reason = "保留完整图片。"; }
                else
                {
                    corners = FindPage(pixels, source.Width, source.Height);
                    detected = corners != null; method = "classic";
                    reason = detected ? "按亮色纸面与背景的分界定位。" : "纸面与背景对比不足，已保留全图。";
                    if (!detected) corners = Bounds(0, 0, 1, 1);
                }
                var response = new Dictionary<string, object> {
                    { "ok", true }, { "width", source.Width }, { "height", source.Height }, { "corners", corners }, { "detected", detected },
                    { "cornerMethod", method }, { "detectionReason", reason }, { "needsReview", false }, { "warnings", new string[0] }, { "processingNotes", new string[0] },
                    { "outputPath", "" }, { "sourcePreviewPath", "" }, { "maskPreviewPath", "" }
                };
                if (detect)
                {
                    var preview = Text(request, "sourcePreview");
                    if (preview.Length > 0)
                    {
                        var scale = Scale(source.Width, source.Height, maxEdge);
                        using (var copy = new Bitmap(source, Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale))))
                            copy.Save(preview, ImageFormat.Png);
                        response["sourcePreviewPath"] = preview;
                    }
                    return response;
                }
                Render(request, pixels, source.Width, source.Height, corners, maxEdge, response);
                return response;
            }
        }

        private static void Render(Dictionary<string, object> request, int[] pixels, int width, int height, double[][] corners, int maxEdge, Dictionary<string, object> response)
        {
            Func<int, int, double> edge = (a, b) => Math.Sqrt(Math.Pow((corners[a][0] - corners[b][0]) * width, 2) + Math.Pow((corners[a][1] - corners[b][1]) * height, 2));
            double outWidth = (edge(0, 1) + edge(3, 2)) / 2, outHeight = (edge(0, 3) + edge(1, 2)) / 2;
            var scale = Scale(outWidth, outHeight, maxEdge);
            int w = Math.Max(1, (int)Math.Round(outWidth * scale)), h = Math.Max(1, (int)Math.Round(outHeight * scale));
            var brightness = Convert.ToDouble(request["brightness"], Inv) * 2.55;
            var contrast = (100 + Convert.ToDouble(request["contrast"], Inv)) / 100;
            var color = Text(request, "colorMode");
            var border = Text(request, "borderMode") == "off" ? 0 : (int)Math.Round(Math.Min(w, h) * Convert.ToDouble(request["borderWidth"], Inv) / 100);
            var result = new int[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // The output pixel's place inside the quadrilateral, by bilinear interpolation of its corners.
                    double u = (x + 0.5) / w, v = (y + 0.5) / h;
                    var sx = ((1 - u) * (1 - v) * corners[0][0] + u * (1 - v) * corners[1][0] + u * v * corners[2][0] + (1 - u) * v * corners[3][0]) * width;
                    var sy = ((1 - u) * (1 - v) * corners[0][1] + u * (1 - v) * corners[1][1] + u * v * corners[2][1] + (1 - u) * v * corners[3][1]) * height;
                    var pixel = pixels[Clamp((int)sy, height - 1) * width + Clamp((int)sx, width - 1)];
                    double r = Adjust((pixel >> 16) & 255, brightness, contrast), g = Adjust((pixel >> 8) & 255, brightness, contrast), b = Adjust(pixel & 255, brightness, contrast);
                    if (color != "color") r = g = b = 0.299 * r + 0.587 * g + 0.114 * b;
                    if (color == "bw") r = g = b = r < 128 ? 0 : 255;
                    if (x < border || y < border || x >= w - border || y >= h - border) r = g = b = 255;
                    result[y * w + x] = unchecked((int)0xFF000000) | ((int)r << 16) | ((int)g << 8) | (int)b;
                }
            var output = Text(request, "output");
            using (var image = ToBitmap(result, w, h))
            {
                if (output.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) image.Save(output, ImageFormat.Png);
                else
                {
                    var parameters = new EncoderParameters(1);
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Convert.ToInt64(request["jpegQuality"], Inv));
                    image.Save(output, ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Jpeg.Guid), parameters);
                }
            }
            response["outputPath"] = output;
            var mask = Text(request, "maskPreview");
            if (mask.Length == 0) return;
            // Red marks the outer band that the border cleaning whitens; the rest stays transparent.
            var marks = new int[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    if (x < border || y < border || x >= w - border || y >= h - border) marks[y * w + x] = unchecked((int)0xA0FF0000);
            using (var image = ToBitmap(marks, w, h)) image.Save(mask, ImageFormat.Png);
            response["maskPreviewPath"] = mask;
        }

        // The page is the light region: pixels above Otsu's threshold, and the rows and columns where they
        // make at least half of the fullest row or column. Null when that region is the whole image or too small.
        private static double[][] FindPage(int[] pixels, int width, int height)
        {
            var light = pixels.Select(pixel => (int)(0.299 * ((pixel >> 16) & 255) + 0.587 * ((pixel >> 8) & 255) + 0.114 * (pixel & 255))).ToArray();
            var histogram = new double[256];
            foreach (var value in light) histogram[value]++;
            double total = light.Length, sum = Enumerable.Range(0, 256).Sum(i => i * histogram[i]), below = 0, belowSum = 0, best = -1;
            var threshold = 0;
            for (var i = 0; i < 255; i++)
            {
                below += histogram[i]; belowSum += i * histogram[i];
                if (below == 0 || below == total) continue;
                double low = belowSum / below, high = (sum - belowSum) / (total - below), spread = below * (total - below) * (low - high) * (low - high);
                if (spread > best) { best = spread; threshold = i; }
            }
            var rows = new int[height]; var columns = new int[width];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    if (light[y * width + x] > threshold) { rows[y]++; columns[x]++; }
            int top = Array.FindIndex(rows, count => count * 2 >= rows.Max()), bottom = Array.FindLastIndex(rows, count => count * 2 >= rows.Max());
            int left = Array.FindIndex(columns, count => count * 2 >= columns.Max()), right = Array.FindLastIndex(columns, count => count * 2 >= columns.Max());
            if (best <= 0 || (top == 0 && left == 0 && bottom == height - 1 && right == width - 1)) return null;
            if ((right - left + 1) * (bottom - top + 1) < total / 10) return null;
            return Bounds((double)left / width, (double)top / height, (right + 1.0) / width, (bottom + 1.0) / height);
        }

        private static double[][] Bounds(double left, double top, double right, double bottom)
        { return new[] { new[] { left, top }, new[] { right, top }, new[] { right, bottom }, new[] { left, bottom } }; }
        private static double Scale(double width, double height, int maxEdge) { return maxEdge > 0 && Math.Max(width, height) > maxEdge ? maxEdge / Math.Max(width, height) : 1; }
        private static double Adjust(int value, double brightness, double contrast) { return Math.Max(0, Math.Min(255, (value - 128) * contrast + 128 + brightness)); }
        private static int Clamp(int value, int max) { return Math.Max(0, Math.Min(max, value)); }
        private static string Text(Dictionary<string, object> request, string key) { object value; return request.TryGetValue(key, out value) && value != null ? Convert.ToString(value, Inv) : ""; }

        private static int[] Pixels(Bitmap image)
        {
            var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new int[image.Width * image.Height];
            for (var y = 0; y < image.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width, image.Width);
            image.UnlockBits(data);
            return pixels;
        }

        private static Bitmap ToBitmap(int[] pixels, int width, int height)
        {
            var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (var y = 0; y < height; y++) Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
            image.UnlockBits(data);
            return image;
        }
    }
}
