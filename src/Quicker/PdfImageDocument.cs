using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PdfWorkbench {
    internal static class PdfImageDocument {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static void Write(IList<string> images, IList<PdfPageSize> sizes, string output, System.Threading.CancellationToken token, bool fitImage = false) {
            if (images == null || sizes == null || images.Count == 0 || images.Count != sizes.Count || images.Count > 200000)
                throw new ArgumentException("纯图 PDF 的图片与页面尺寸必须逐页对应（1 至 200000 页）。");
            if (string.IsNullOrWhiteSpace(output)) throw new ArgumentException("纯图 PDF 输出位置不能为空。");
            for (int index = 0; index < sizes.Count; index++)
                if (sizes[index] == null || !ValidPoints(sizes[index].Width) || !ValidPoints(sizes[index].Height))
                    throw new ArgumentException("第 " + (index + 1) + " 页的纸张尺寸无效。");
            token.ThrowIfCancellationRequested();
            int maximum = checked(2 + images.Count * 3);
            var offsets = new long[maximum + 1];
            using (var stream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                Ascii(stream, "%PDF-1.4\n%"); stream.Write(new byte[] { 226, 227, 207, 211, 10 }, 0, 5);
                BeginObject(stream, offsets, 1); Ascii(stream, "<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                BeginObject(stream, offsets, 2);
                Ascii(stream, "<< /Type /Pages /Count " + images.Count.ToString(Inv) + " /Kids [");
                for (int index = 0; index < images.Count; index++) Ascii(stream, (3 + index * 3).ToString(Inv) + " 0 R ");
                Ascii(stream, "] >>\nendobj\n");
                for (int index = 0; index < images.Count; index++) {
                    token.ThrowIfCancellationRequested();
                    int page = 3 + index * 3, content = page + 1, image = page + 2;
                    string width = Points(sizes[index].Width), height = Points(sizes[index].Height);
                    using (var source = new FileStream(images[index], FileMode.Open, FileAccess.Read, FileShare.Read)) {
                        int imageWidth, imageHeight, components;
                        ReadJpeg(source, out imageWidth, out imageHeight, out components);
                        BeginObject(stream, offsets, page);
                        Ascii(stream, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /XObject << /Im0 " + image.ToString(Inv) + " 0 R >> >> /Contents " + content.ToString(Inv) + " 0 R >>\nendobj\n");
                        double drawWidth = sizes[index].Width, drawHeight = sizes[index].Height, x = 0, y = 0;
                        if (fitImage) {
                            double scale = Math.Min(drawWidth / imageWidth, drawHeight / imageHeight);
                            drawWidth = imageWidth * scale; drawHeight = imageHeight * scale;
                            x = (sizes[index].Width - drawWidth) / 2; y = (sizes[index].Height - drawHeight) / 2;
                        }
                        string operations = "q\n" + Points(drawWidth) + " 0 0 " + Points(drawHeight) + " " + Points(x) + " " + Points(y) + " cm\n/Im0 Do\nQ\n";
                        BeginObject(stream, offsets, content);
                        Ascii(stream, "<< /Length " + Encoding.ASCII.GetByteCount(operations).ToString(Inv) + " >>\nstream\n" + operations + "endstream\nendobj\n");
                        BeginObject(stream, offsets, image);
                        Ascii(stream, "<< /Type /XObject /Subtype /Image /Width " + imageWidth.ToString(Inv) + " /Height " + imageHeight.ToString(Inv) + " /ColorSpace " + (components == 1 ? "/DeviceGray" : "/DeviceRGB") + " /BitsPerComponent 8 /Filter /DCTDecode /Length " + source.Length.ToString(Inv) + " >>\nstream\n");
                        source.Position = 0; Copy(source, stream, token);
                        Ascii(stream, "\nendstream\nendobj\n");
                    }
                }
                token.ThrowIfCancellationRequested();
                long xref = stream.Position;
                Ascii(stream, "xref\n0 " + (maximum + 1).ToString(Inv) + "\n0000000000 65535 f \n");
                for (int index = 1; index <= maximum; index++) Ascii(stream, offsets[index].ToString("D10", Inv) + " 00000 n \n");
                Ascii(stream, "trailer\n<< /Size " + (maximum + 1).ToString(Inv) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(Inv) + "\n%%EOF\n");
                stream.Flush();
                token.ThrowIfCancellationRequested();
            }
        }
        private static bool ValidPoints(double value) { return value > 0 && value <= 10000000 && !double.IsNaN(value) && !double.IsInfinity(value); }
        private static string Points(double value) { return value.ToString("0.########", Inv); }
        private static void BeginObject(Stream stream, long[] offsets, int number) {
            if (stream.Position > 9999999999L) throw new IOException("纯图 PDF 过大，请拆分后处理。");
            offsets[number] = stream.Position; Ascii(stream, number.ToString(Inv) + " 0 obj\n");
        }
        private static void Ascii(Stream stream, string value) { byte[] bytes = Encoding.ASCII.GetBytes(value); stream.Write(bytes, 0, bytes.Length); }
        private static void Copy(Stream input, Stream output, System.Threading.CancellationToken token) {
            var buffer = new byte[65536]; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
        }
        private static int Byte(Stream stream) { int value = stream.ReadByte(); if (value < 0) throw new InvalidDataException("JPEG 图片数据不完整。"); return value; }
        private static int Word(Stream stream) { return Byte(stream) * 256 + Byte(stream); }
        private static void ReadJpeg(FileStream stream, out int width, out int height, out int components) {
            width = height = components = 0;
            if (stream.Length < 4 || stream.Length > 1024L * 1024 * 1024 || Byte(stream) != 255 || Byte(stream) != 216) throw new InvalidDataException("纯图 PDF 仅接受本次生成的有效 JPEG 图片。");
            stream.Position = stream.Length - 2;
            if (Byte(stream) != 255 || Byte(stream) != 217) throw new InvalidDataException("JPEG 图片缺少结束标记。");
            stream.Position = 2;
            while (stream.Position < stream.Length && stream.Position <= 8 * 1024 * 1024) {
                if (Byte(stream) != 255) throw new InvalidDataException("JPEG 图片头格式无效。");
                int marker; do { marker = Byte(stream); } while (marker == 255);
                if (marker == 0 || marker == 216 || marker == 217 || marker == 218) throw new InvalidDataException("JPEG 图片没有可用的尺寸信息。");
                if (marker == 1 || (marker >= 208 && marker <= 215)) continue;
                int segment = Word(stream);
                if (segment < 2 || stream.Position + segment - 2 > stream.Length) throw new InvalidDataException("JPEG 图片头长度无效。");
                if (marker == 192 || marker == 193 || marker == 194) {
                    if (segment < 8 || Byte(stream) != 8) throw new InvalidDataException("仅支持 8 位 JPEG 图片。");
                    height = Word(stream); width = Word(stream); components = Byte(stream);
                    if ((components != 1 && components != 3) || segment < 8 + components * 3) throw new InvalidDataException("JPEG 图片必须为灰度或 RGB。");
                    PdfImageCodec.ValidateDimensions(width, height);
                    return;
                }
                stream.Position += segment - 2;
            }
            throw new InvalidDataException("未能读取 JPEG 图片尺寸。");
        }
    }
}
