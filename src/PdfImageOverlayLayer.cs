/*
 * Turns a PNG, JPG or BMP file into a new single-purpose PDF 1.4 file in which chosen pages show
 * that image as an overlay. ReadImage decodes and size-checks the file into a 32bpp ARGB bitmap.
 * Write passes the bitmap to Encode, which builds zlib-wrapped RGB and opacity-scaled alpha
 * streams, and then writes every object in a fixed numbering. Object 1 is the catalog, 2 the page
 * tree, 3 the image and 4 its soft mask, followed by one page and one content stream per source
 * page. For each selected page, Matrix turns size, nine-grid position, offsets and image rotation
 * into a cm matrix. It expects position names in the form that Position returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PdfWorkbench {
    /// <summary>
    /// Builds a PDF image layer. One shared FlateDecode RGB image with a DeviceGray soft mask is
    /// written once. Every source page gets a page object with the same boxes, rotation and user
    /// unit, and only selected pages draw the image. Coordinates are PDF points measured from the
    /// bottom-left corner of the crop box. An image that lies entirely outside the visible page is
    /// rejected.
    /// </summary>
    internal static class PdfImageOverlayLayer {
        /// <summary>
        /// Used for every number written into the PDF, so decimal separators are always '.'.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        internal static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
        internal static void ValidateBox(float[] box){
            // Rejects a null box, a box without four entries, a NaN, infinite or over-1e7
            // coordinate, and any box with zero or negative width or height.
            if(box==null||box.Length!=4||box.Any(v=>!Finite(v)||Math.Abs(v)>10000000f)||box[2]<=box[0]||box[3]<=box[1])throw new ArgumentException("PDF 页框无效，未生成图片水印。");
        }
        /// <summary>
        /// Treats boxes as equal when each coordinate differs by less than 0.0001.
        /// </summary>
        internal static bool SameBox(float[] a,float[] b)=>Enumerable.Range(0,4).All(i=>Math.Abs(a[i]-b[i])<.0001);
        internal static string Position(string position){
            string value=(position??"").Trim().ToLowerInvariant();
            // Matching ignores case and surrounding spaces, and the aliases map onto the nine
            // canonical names. A null input becomes an empty string and fails the check below.
            if(value=="center"||value=="middle"||value=="center-center")value="middle-center";
            if(value=="center-left")value="middle-left";
            if(value=="center-right")value="middle-right";
            string[] order={"top-left","top-center","top-right","middle-left","middle-center","middle-right","bottom-left","bottom-center","bottom-right"};
            if(!order.Contains(value))throw new ArgumentException("请选择九宫格中的有效图片位置。");
            return value;
        }
        internal static Bitmap ReadImage(string path,CancellationToken token){
            string extension=Path.GetExtension(path).ToLowerInvariant();
            if(!new[]{".png",".jpg",".jpeg",".bmp"}.Contains(extension))throw new ArgumentException("图片水印目前支持 PNG、JPG 和 BMP；透明签名或印章请使用 PNG。");
            if(Directory.Exists(path)||!File.Exists(path))throw new FileNotFoundException("找不到所选水印图片，请重新选择。",path);
            var info=new FileInfo(path);
            // Allows 1 byte up to 64 MiB (67,108,864 bytes).
            if(info.Length<1||info.Length>64L*1024*1024)throw new ArgumentException("水印图片不能为空，且文件不能超过 64 MiB。");
            token.ThrowIfCancellationRequested();
            try{
                using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                using(var raw=Image.FromStream(stream,false,false)){
                    if(raw.RawFormat.Guid!=ImageFormat.Png.Guid&&raw.RawFormat.Guid!=ImageFormat.Jpeg.Guid&&raw.RawFormat.Guid!=ImageFormat.Bmp.Guid)throw new ArgumentException("所选文件的实际内容不是 PNG、JPG 或 BMP 图片。");
                    // Limits each side to 16384 pixels and the total to 16,000,000 pixels. For
                    // example, 4000×4000 passes, but 5000×4000 is 20M pixels and fails.
                    if(raw.Width<1||raw.Height<1||raw.Width>16384||raw.Height>16384||(long)raw.Width*raw.Height>16000000)throw new ArgumentException("水印图片最多 1600 万像素，单边最多 16384 像素；请先缩小图片。");
                    token.ThrowIfCancellationRequested();
                    Bitmap copy=new Bitmap(raw.Width,raw.Height,PixelFormat.Format32bppArgb);
                    try{
                        using(var graphics=Graphics.FromImage(copy)){
                            // Copy RGBA as decoded, including real alpha pixels.
                            graphics.CompositingMode=System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                            graphics.DrawImage(raw,new Rectangle(0,0,copy.Width,copy.Height),0,0,raw.Width,raw.Height,GraphicsUnit.Pixel);
                        }
                        token.ThrowIfCancellationRequested();
                        return copy;
                    }catch{copy.Dispose();throw;}
                }
            }catch(ArgumentException error){throw new ArgumentException("水印图片无法读取："+error.Message,error);}
            catch(OutOfMemoryException error){throw new ArgumentException("水印图片损坏或解码所需内存过大，请换用较小的 PNG、JPG 或 BMP。",error);}
        }
        /// <summary>
        /// Works in visible-page units, with the rotated page's bottom-left corner at the origin,
        /// and maps back to user space at the end. Example: a 612×792 crop, rotation 0, 50%, a
        /// 200×100 px image, 0° and middle-center give footprint 306×153, left 153, bottom 319.5,
        /// and the result [306 0 0 153 153 319.5].
        /// </summary>
        internal static double[] Matrix(PdfImageOverlayPage page,int pixelWidth,int pixelHeight,double percent,string position,double offsetX,double offsetY,double rotation,out bool clipped){
            // PDF rotation is clockwise and integral for this command.
            double width=page.Crop[2]-page.Crop[0],height=page.Crop[3]-page.Crop[1];
            // Rotation counts clockwise quarter turns. Odd values swap the sides, so a 612×792
            // crop at Rotation 1 is 792 wide and 612 tall.
            double visibleWidth=page.Rotation%2==0?width:height;
            double visibleHeight=page.Rotation%2==0?height:width;
            double footprint=visibleWidth*percent/100;
            // Height follows the pixel aspect ratio, so a 200×100 px image at 306 pt wide is 153
            // pt tall.
            double footprintHeight=footprint*pixelHeight/pixelWidth;
            double radians=rotation*Math.PI/180;
            double a=footprint*Math.Cos(radians),b=footprint*Math.Sin(radians);
            double c=-footprintHeight*Math.Sin(radians),d=footprintHeight*Math.Cos(radians);
            // Fit the rotated rectangle's axis-aligned extents before position/offsets.
            double extentWidth=Math.Abs(a)+Math.Abs(c),extentHeight=Math.Abs(b)+Math.Abs(d);
            // Only shrinks, never enlarges. For example, 150% on a 612-wide page at 0° gives 918
            // pt, which is scaled by 612/918 to fit.
            double scale=Math.Min(1,Math.Min(visibleWidth/extentWidth,visibleHeight/extentHeight));
            a*=scale;b*=scale;c*=scale;d*=scale;extentWidth*=scale;extentHeight*=scale;
            double left=position.EndsWith("-left",StringComparison.Ordinal)?0:(position.EndsWith("-right",StringComparison.Ordinal)?visibleWidth-extentWidth:(visibleWidth-extentWidth)/2);
            double bottom=position.StartsWith("bottom-",StringComparison.Ordinal)?0:(position.StartsWith("top-",StringComparison.Ordinal)?visibleHeight-extentHeight:(visibleHeight-extentHeight)/2);
            // Offsets are divided by UserUnit, which converts them into the page's user-space
            // units.
            left+=offsetX/page.UserUnit;bottom+=offsetY/page.UserUnit;
            if(left+extentWidth<=0||bottom+extentHeight<=0||left>=visibleWidth||bottom>=visibleHeight)throw new ArgumentException("图片整体位于页面可见范围外，请减小偏移或更换位置。");
            // Partial overhang beyond a 0.0001 tolerance is only reported, not rejected.
            clipped=left<-.0001||bottom<-.0001||left+extentWidth>visibleWidth+.0001||bottom+extentHeight>visibleHeight+.0001;
            // This is the translation that makes the rotated unit square's bounding box begin at
            // left/bottom. At 90° the corners span x from -153 to 0, so centerX becomes left+153.
            double centerX=left+extentWidth/2-(a+c)/2;
            double centerY=bottom+extentHeight/2-(b+d)/2;
            double xFromX=1,xFromY=0,yFromX=0,yFromY=1,originX=page.Crop[0],originY=page.Crop[1];
            // These coefficients map a visible point (x,y) into user space. For Rotation 1 it
            // lands at (Crop[2]-y, Crop[1]+x), because the clockwise turn puts the crop's
            // bottom-right corner at the visible bottom-left.
            if(page.Rotation==1){xFromX=0;xFromY=-1;yFromX=1;yFromY=0;originX=page.Crop[2];}
            else if(page.Rotation==2){xFromX=-1;xFromY=0;yFromX=0;yFromY=-1;originX=page.Crop[2];originY=page.Crop[3];}
            else if(page.Rotation==3){xFromX=0;xFromY=1;yFromX=-1;yFromY=0;originY=page.Crop[3];}
            // Composes the image matrix with the page mapping, giving the six cm operands a b c d
            // e f.
            return new[]{
                xFromX*a+xFromY*b,yFromX*a+yFromY*b,xFromX*c+xFromY*d,yFromX*c+yFromY*d,
                originX+xFromX*centerX+xFromY*centerY,originY+yFromX*centerX+yFromY*centerY
            };
        }
        internal static void Write(Bitmap image,IList<PdfImageOverlayPage> pages,ISet<int> selection,string output,double percent,string position,double offsetX,double offsetY,double opacity,double rotation,CancellationToken token,out bool clipped){
            byte[] rgb,alpha;Encode(image,opacity,token,out rgb,out alpha);
            // Two fixed objects, two images and two objects per page. offsets[0] stays unused for
            // the free xref entry. Three pages give objects 1 to 10, with pages 5, 7 and 9 and
            // contents 6, 8 and 10.
            clipped=false;int total=checked(4+pages.Count*2);long[] offsets=new long[total+1];
            // CreateNew makes the write fail instead of overwriting an existing output file.
            using(var stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                Ascii(stream,"%PDF-1.4\n");
                Begin(stream,offsets,1);Ascii(stream,"<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
                Begin(stream,offsets,2);Ascii(stream,"<< /Type /Pages /Count "+pages.Count.ToString(Inv)+" /Kids [");
                for(int i=0;i<pages.Count;i++)Ascii(stream,(5+i*2).ToString(Inv)+" 0 R ");Ascii(stream,"] >>\nendobj\n");
                string metadata=" /Width "+image.Width.ToString(Inv)+" /Height "+image.Height.ToString(Inv)+" /BitsPerComponent 8 /Filter /FlateDecode";
                // The RGB image references object 4 as its soft mask. Both share the same width,
                // height and 8-bit Flate settings.
                StreamObject(stream,offsets,3,"/Type /XObject /Subtype /Image /ColorSpace /DeviceRGB /SMask 4 0 R"+metadata,rgb,token);
                StreamObject(stream,offsets,4,"/Type /XObject /Subtype /Image /ColorSpace /DeviceGray"+metadata,alpha,token);
                for(int i=0;i<pages.Count;i++){
                    token.ThrowIfCancellationRequested();var page=pages[i];int pageObject=5+i*2;
                    Begin(stream,offsets,pageObject);
                    // Every page carries the source boxes, rotation and user unit and names the
                    // shared image /Stamp. TrimBox is set to the crop box.
                    Ascii(stream,"<< /Type /Page /Parent 2 0 R /MediaBox "+Box(page.Media)+" /CropBox "+Box(page.Crop)+" /TrimBox "+Box(page.Crop)+" /Rotate "+(page.Rotation*90).ToString(Inv)+" /UserUnit "+Number(page.UserUnit)+" /Resources << /XObject << /Stamp 3 0 R >> >> /Contents "+(pageObject+1)+" 0 R >>\nendobj\n");
                    string content="";
                    // Selection holds 1-based page numbers. Unselected pages still get a content
                    // stream, but it is empty.
                    if(selection.Contains(i+1)){
                        bool pageClipped;double[] m=Matrix(page,image.Width,image.Height,percent,position,offsetX,offsetY,rotation,out pageClipped);clipped|=pageClipped;
                        // q/Q isolate the cm change so it does not leak past this drawing.
                        content="q\n"+string.Join(" ",m.Select(Number).ToArray())+" cm\n/Stamp Do\nQ\n";
                    }
                    StreamObject(stream,offsets,pageObject+1,"",Encoding.ASCII.GetBytes(content),token);
                }
                // The xref count equals offsets.Length, so it includes object 0.
                token.ThrowIfCancellationRequested();long xref=stream.Position;Ascii(stream,"xref\n0 "+offsets.Length.ToString(Inv)+"\n0000000000 65535 f \n");
                // Each entry needs a 10-digit offset. Begin refuses positions above 9999999999 for
                // this reason.
                for(int i=1;i<offsets.Length;i++)Ascii(stream,offsets[i].ToString("D10",Inv)+" 00000 n \n");
                Ascii(stream,"trailer\n<< /Size "+offsets.Length+" /Root 1 0 R >>\nstartxref\n"+xref.ToString(Inv)+"\n%%EOF\n");
                token.ThrowIfCancellationRequested();stream.Flush();
            }
        }
        private static void Encode(Bitmap image,double opacity,CancellationToken token,out byte[] rgb,out byte[] alpha){
            using(var rgbCompressed=new MemoryStream())using(var alphaCompressed=new MemoryStream()){
                // DeflateStream emits raw deflate, so the zlib header (0x78 0x9c) is written by
                // hand and the Adler-32 trailer is appended later.
                rgbCompressed.WriteByte(0x78);rgbCompressed.WriteByte(0x9c);alphaCompressed.WriteByte(0x78);alphaCompressed.WriteByte(0x9c);
                // Adler-32 starts with a=1 and b=0, so each image has its own running pair.
                uint rgbA=1,rgbB=0,alphaA=1,alphaB=0;bool visible=false;
                using(var rgbDeflate=new DeflateStream(rgbCompressed,CompressionMode.Compress,true))
                using(var alphaDeflate=new DeflateStream(alphaCompressed,CompressionMode.Compress,true)){
                    var data=image.LockBits(new Rectangle(0,0,image.Width,image.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);
                    try{
                        var row=new byte[image.Width*4];var rgbRow=new byte[image.Width*3];var alphaRow=new byte[image.Width];
                        for(int y=0;y<image.Height;y++){
                            token.ThrowIfCancellationRequested();Marshal.Copy(IntPtr.Add(data.Scan0,y*data.Stride),row,0,row.Length);
                            for(int x=0;x<image.Width;x++){
                                int source=x*4,target=x*3;rgbRow[target]=row[source+2];rgbRow[target+1]=row[source+1];rgbRow[target+2]=row[source];
                                // Do not unpremultiply, quantize/dither, threshold, or treat black pixels as absent.
                                alphaRow[x]=(byte)Math.Round(row[source+3]*opacity);visible|=alphaRow[x]!=0;
                            }
                            // Each row is compressed and checksummed from the same uncompressed
                            // bytes. There is no PNG-style predictor byte, which matches the
                            // dictionary having no DecodeParms.
                            rgbDeflate.Write(rgbRow,0,rgbRow.Length);alphaDeflate.Write(alphaRow,0,alphaRow.Length);
                            Adler(rgbRow,ref rgbA,ref rgbB);Adler(alphaRow,ref alphaA,ref alphaB);
                        }
                    }finally{image.UnlockBits(data);}
                }
                // The deflate streams were disposed, and so flushed, before this point, so the
                // trailer lands after all compressed data. An opacity of 0 makes every alpha zero
                // and lands here.
                if(!visible)throw new ArgumentException("水印图片完全透明，没有可见内容。");
                // For example, an alpha of 200 at opacity 0.5 was stored as 100.
                Checksum(rgbCompressed,rgbA,rgbB);Checksum(alphaCompressed,alphaA,alphaB);
                rgb=rgbCompressed.ToArray();alpha=alphaCompressed.ToArray();
            }
        }
        private static void Adler(byte[] bytes,ref uint a,ref uint b){
            // Reduce modulo 65521 after each 5552-byte block.
            for(int i=0;i<bytes.Length;i+= 5552){
                // Blocks of 5552 bytes are the largest size whose sums cannot overflow 32 bits
                // before the modulo.
                for(int j=Math.Min(bytes.Length,i+5552),k=i;k<j;k++){a+=bytes[k];b+=a;}
                a%=65521u;b%=65521u;
            }
        }
        /// <summary>
        /// Writes b&lt;&lt;16|a as four big-endian bytes, as the zlib trailer requires.
        /// </summary>
        private static void Checksum(Stream stream,uint a,uint b){uint value=(b<<16)|a;for(int i=24;i>=0;i-=8)stream.WriteByte((byte)(value>>i));}
        /// <summary>
        /// Writes up to eight decimals and no exponent, so 0.5 becomes "0.5" and 612 becomes "612".
        /// </summary>
        private static string Number(double value)=>value.ToString("0.########",Inv);
        private static string Box(float[] box)=>"["+string.Join(" ",box.Select(v=>Number(v)).ToArray())+"]";
        private static void Ascii(Stream stream,string value){byte[] bytes=Encoding.ASCII.GetBytes(value);stream.Write(bytes,0,bytes.Length);}
        private static void Begin(Stream stream,long[] offsets,int number){
            // Records the object's byte offset before its header, as the xref table needs.
            if(stream.Position>9999999999L)throw new IOException("图片图层过大。");offsets[number]=stream.Position;Ascii(stream,number.ToString(Inv)+" 0 obj\n");
        }
        /// <summary>
        /// /Length is the byte count of data alone, excluding the newlines around stream and
        /// endstream.
        /// </summary>
        private static void StreamObject(Stream stream,long[] offsets,int number,string dictionary,byte[] data,CancellationToken token){
            Begin(stream,offsets,number);Ascii(stream,"<< "+dictionary+" /Length "+data.Length.ToString(Inv)+" >>\nstream\n");
            // Keep large streams cancellable while they are being written.
            for(int offset=0;offset<data.Length;offset+=65536){token.ThrowIfCancellationRequested();int length=Math.Min(65536,data.Length-offset);stream.Write(data,offset,length);}
            Ascii(stream,"\nendstream\nendobj\n");
        }
    }
}
