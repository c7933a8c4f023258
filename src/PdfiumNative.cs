/*
 * Wraps the native PDFium library for a worker process. EnsureLoaded loads the library once and
 * initialises it, and every other entry point relies on that having happened first. Each operation
 * takes the shared Gate lock, opens the input through Document (a pinned in-memory copy of the
 * file) and releases native pages, bitmaps and documents in finally blocks. The operations cover
 * reading document and page facts, rendering pages to images, extracting text, bookmarks and
 * attachments, building new PDFs from images, text or resized pages, compressing images, changing
 * crop boxes, detecting blank pages and stitching pages into long images. New or modified
 * documents leave through Save, which streams PDFium's output into a file that must not yet exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PdfWorkbench {
/// <summary>
/// All state is static, so one process holds at most one loaded PDFium, shared by every caller
/// through the Gate lock.
/// </summary>
internal static class PdfiumNative {
    /// <summary>
    /// Serialises every call into PDFium. Public operations hold it for their whole run;
    /// TextDocument takes it once per call instead, so other operations can run between two of its
    /// page reads.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Full path of the library that was loaded. A later EnsureLoaded call compares its own path
    /// with this one to refuse switching libraries inside the same process.
    /// </summary>
    private static string LoadedPath;
    /// <summary>
    /// Native module handle. It is non-zero exactly when a load has succeeded, and it is never
    /// reset.
    /// </summary>
    private static IntPtr Library;
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);
    [DllImport("libdl.so.2")] static extern IntPtr dlopen(string fileName, int flags);
    /// <summary>
    /// The pdfium.dll imports bind by name on first use, so EnsureLoaded must have loaded the
    /// library and called FPDF_InitLibrary before any of them runs.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDF_InitLibrary();
    /// <summary>
    /// The password arrives as NUL-terminated UTF-8 from Utf8Z. The data pointer must stay valid
    /// while the document is open, which is why Document pins its byte array.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, UIntPtr size, [In] byte[] password);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern uint FPDF_GetLastError();
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_GetSecurityHandlerRevision(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern uint FPDF_GetDocPermissions(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_GetFileVersion(IntPtr document, out int version);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_GetSignatureCount(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_GetFormType(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern double FPDF_GetPageWidth(IntPtr page);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern double FPDF_GetPageHeight(IntPtr page);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_GetRotation(IntPtr page);
    /// <summary>
    /// Returns 0 when the page has no such box. GetSize relies on this to fall back to the media
    /// box and then to the page size.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFText_ClosePage(IntPtr textPage);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFText_CountChars(IntPtr textPage);
    /// <summary>
    /// Writes UTF-16LE text followed by a terminator and returns the number of code units written,
    /// including that terminator. ReadPageText sizes its buffer and decodes the result on this
    /// basis.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFText_GetText(IntPtr textPage, int start, int count, [Out] byte[] buffer);
    /// <summary>
    /// Called twice by ReadMeta: once with a null buffer to learn the byte length, then again with
    /// a buffer of exactly that size.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern uint FPDF_GetMetaText(IntPtr document, byte[] tag, [Out] byte[] buffer, uint length);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern uint FPDFBookmark_GetTitle(IntPtr bookmark, [Out] byte[] buffer, uint length);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFDoc_GetAttachmentCount(IntPtr document);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFDoc_GetAttachment(IntPtr document, int index);
    /// <summary>
    /// The same two-call pattern as the meta and bookmark title readers: a null buffer first
    /// returns the required byte length.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern uint FPDFAttachment_GetName(IntPtr attachment, [Out] byte[] buffer, uint length);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFAttachment_GetFile(IntPtr attachment, [Out] byte[] buffer, uint length, out ulong actualLength); // unsigned long*: 4 bytes on Windows, 8 on Linux; ulong holds either
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_CreateNewDocument();
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFPage_New(IntPtr document, int index, double width, double height);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
    /// <summary>
    /// Callers pass IntPtr.Zero and 0 for the page list, so the image is not tied to any loaded
    /// page when its bitmap is set.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFImageObj_SetBitmap(IntPtr pages, int count, IntPtr image, IntPtr bitmap);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFPageObj_Transform(IntPtr image, double a, double b, double c, double d, double e, double f);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFPageObj_Destroy(IntPtr obj);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_GenerateContent(IntPtr page);
    /// <summary>
    /// The writer struct is passed by reference, and the callback pointer inside it must stay alive
    /// until the call returns, which Save ensures with GC.KeepAlive.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_SaveAsCopy(IntPtr document, ref FileWrite writer, uint flags);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_ImportNPagesToOne(IntPtr source, float width, float height, UIntPtr columns, UIntPtr rows);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_NewXObjectFromPage(IntPtr destination, IntPtr source, int index);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDF_NewFormObjectFromXObject(IntPtr xobject);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDF_CloseXObject(IntPtr xobject);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_CountObjects(IntPtr page);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPageObj_GetType(IntPtr obj);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPageObj_GetMatrix(IntPtr obj, out PageMatrix matrix);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPageObj_SetMatrix(IntPtr obj, ref PageMatrix matrix);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFImageObj_GetImageMetadata(IntPtr image, IntPtr page, out ImageMetadata metadata);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr image);
    /// <summary>
    /// The JPEG bytes are pulled through the getBlock callback in JpegAccess. CompressImages keeps
    /// the delegate behind that pointer alive across this call.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFImageObj_LoadJpegFileInline(IntPtr pages, int count, IntPtr image, ref JpegAccess access);
    /// <summary>
    /// Maps a point in a device rectangle of the given size back to page coordinates.
    /// AutoCropDeviceBox uses it for the four corners of a rectangle.
    /// </summary>
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDF_DeviceToPage(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);
    [DllImport("pdfium.dll", CallingConvention=CallingConvention.StdCall)] static extern int FPDFPage_GetTrimBox(IntPtr page, out float left, out float bottom, out float right, out float top);
    /// <summary>
    /// Owns two resources: the pinned managed copy of the file and the PDFium document that reads
    /// from it. Dispose closes the document before unpinning because PDFium reads from that buffer
    /// for as long as the document is open.
    /// </summary>
    private sealed class Document : IDisposable {
        public IntPtr Handle;
        /// <summary>
        /// Pinning handle for the file bytes. It is freed only after the native document is closed,
        /// or immediately when opening fails.
        /// </summary>
        GCHandle Data;
        public Document(string path, string password) {
            // The size is checked before reading, so a file over 1 GiB is rejected without being
            // loaded into memory.
            long length = new FileInfo(path).Length;
            if (length > 1024L * 1024L * 1024L)
                throw new InvalidOperationException("当前预览引擎一次载入最多 1 GiB 的 PDF，请先拆分较大的文件。");
            byte[] bytes = File.ReadAllBytes(path);
            // Pinned so the garbage collector cannot move the array while PDFium holds a raw
            // pointer into it.
            Data = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            byte[] passwordBytes = Utf8Z(password ?? "");
            // LongLength is passed so the size is not limited to an int, matching the 64-bit
            // loader.
            Handle = FPDF_LoadMemDocument64(Data.AddrOfPinnedObject(), new UIntPtr((ulong)bytes.LongLength), passwordBytes);
            // The error code is read right after the failed call, and the pin is freed here
            // because Dispose never runs when a constructor throws. PdfOpenException carries the
            // PDFium error code to the caller.
            if (Handle == IntPtr.Zero) { uint error = FPDF_GetLastError(); Data.Free(); throw new PdfOpenException(error); }
        }
        /// <summary>
        /// Can be called more than once: the handle is zeroed after closing, and the pin is freed
        /// only while it is still allocated.
        /// </summary>
        public void Dispose() {
            if (Handle != IntPtr.Zero) { FPDF_CloseDocument(Handle); Handle = IntPtr.Zero; }
            if (Data.IsAllocated) Data.Free();
        }
    }
    /// <summary>
    /// Keeps one document open across many page reads, so a multi-page extraction parses the file
    /// only once. Each call takes Gate on its own, and Dispose must run to release the pinned
    /// buffer.
    /// </summary>
    internal sealed class TextDocument : IDisposable {
        private Document document;
        public readonly int PageCount;

        /// <summary>
        /// Cancellation is checked before waiting for the lock and again after acquiring it,
        /// because another operation may have held Gate for a long time.
        /// </summary>
        public TextDocument(string input, string password, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            lock (Gate) {
                token.ThrowIfCancellationRequested();
                document = new Document(input, password);
                // If reading the page count fails, the just-opened document is released before the
                // exception propagates, so no pinned buffer is left behind.
                try { PageCount = FPDF_GetPageCount(document.Handle); }
                catch { document.Dispose(); document = null; throw; }
            }
        }

        /// <summary>
        /// After Dispose, document is null, so any later read fails with ObjectDisposedException
        /// instead of passing a closed handle to PDFium.
        /// </summary>
        private IntPtr Handle {
            get {
                if (document == null) throw new ObjectDisposedException("TextDocument");
                return document.Handle;
            }
        }

        /// <summary>
        /// pageNumber is 1-based and is checked against the count cached at construction. It is
        /// converted to a 0-based index only for LoadPage.
        /// </summary>
        public string ReadPageText(int pageNumber, CancellationToken token) {
            lock (Gate) {
                token.ThrowIfCancellationRequested();
                if (pageNumber < 1 || pageNumber > PageCount)
                    throw new ArgumentException("提取页码超出范围。");
                IntPtr page = LoadPage(Handle, pageNumber - 1);
                try {
                    IntPtr textPage = FPDFText_LoadPage(page);
                    if (textPage == IntPtr.Zero) throw new InvalidOperationException("无法读取第 " + pageNumber + " 页文字。");
                    try {
                        int count = FPDFText_CountChars(textPage);
                        // A negative count means the text page could not be counted. The upper cap
                        // keeps the buffer at about 20 MB at most.
                        if (count < 0 || count > 10000000) throw new InvalidOperationException("单页文字数量异常，已停止提取。");
                        if (count == 0) return "";
                        // Two bytes per UTF-16 unit plus room for the terminator. For example, 5
                        // characters give a 12-byte buffer.
                        byte[] buffer = new byte[(count + 1) * 2];
                        int returned = FPDFText_GetText(textPage, 0, count, buffer);
                        // The returned count includes the terminator, so a valid result lies
                        // between 1 and count + 1.
                        if (returned < 1 || returned > count + 1)
                            throw new InvalidOperationException("无法读取第 " + pageNumber + " 页文字内容。");
                        token.ThrowIfCancellationRequested();
                        // The terminator is excluded: a return value of 6 decodes the first 10
                        // bytes, which are 5 characters.
                        return Encoding.Unicode.GetString(buffer, 0, (returned - 1) * 2);
                    }
                    finally { FPDFText_ClosePage(textPage); }
                }
                finally { FPDF_ClosePage(page); }
            }
        }

        public void RenderForOcr(int pageNumber, string output, CancellationToken token) {
            lock (Gate) {
                token.ThrowIfCancellationRequested();
                // Renders at 220 dpi to PNG with an edge limit of 3200 px and a limit of
                // 12,000,000 pixels, with fitting enabled, so large pages are scaled down instead
                // of rejected. For example, a 595×842 pt page gives 1819×2575 px, about 4.7
                // million pixels, and stays unscaled.
                RenderLoaded(Handle, pageNumber, output, 0, 220, "png", 100, token, 3200, 12000000L, true);
            }
        }

        public void Dispose() {
            lock (Gate) {
                // Taking Gate here means the document cannot be closed while another thread is
                // inside ReadPageText or RenderForOcr.
                if (document != null) { document.Dispose(); document = null; }
            }
        }
    }
    /// <summary>
    /// Per-page result of the white-margin analysis. Left, Top, Right and Bottom are pixel edges
    /// inside a PixelWidth×PixelHeight render. DisplayWidth and DisplayHeight are the page size
    /// multiplied by its user unit; ApplyUniformAutoCrop uses them to convert pixel insets into
    /// comparable units across pages.
    /// </summary>
    private sealed class AutoCropPlan {
        internal int Page;
        internal AutoCropBox Original;
        internal AutoCropBox Proposed;
        internal int PixelWidth;
        internal int PixelHeight;
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
        internal double DisplayWidth;
        internal double DisplayHeight;
    }
    /// <summary>
    /// Must succeed before any other member of this class is used. Repeating the call with the same
    /// path, compared case-insensitively after normalising, does nothing; a different path throws,
    /// because a loaded native library stays for the life of the process.
    /// </summary>
    public static void EnsureLoaded(string path) {
        lock (Gate) {
            // Normalised so that relative and absolute spellings of the same file compare equal
            // with LoadedPath.
            path = Path.GetFullPath(path);
            if (Library != IntPtr.Zero) {
                if (!string.Equals(path, LoadedPath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("此后台进程已加载另一版本的 PDFium。请在“设置 → 面板”关闭“保留后台进程”并保存，关窗重开后切换引擎。");
                return;
            }
            // Only a 64-bit process is accepted. The check runs before any load attempt, so a
            // wrong process fails with a clear message.
            if (IntPtr.Size != 8) throw new InvalidOperationException("PDF 工作台需要 x64 工作进程。");
            if (!File.Exists(path)) throw new FileNotFoundException("PDFium 组件尚未准备好。", path);
            // Linux: preload the library by its path; DllImport("pdfium.dll") then binds to it by its soname.
            Library = Environment.OSVersion.Platform == PlatformID.Unix ? dlopen(path, 0x102) : LoadLibraryEx(path, IntPtr.Zero, 0x00000008);
            // Library stays zero on failure, so a later call retries the load instead of returning
            // early.
            if (Library == IntPtr.Zero) throw new InvalidOperationException("无法加载 PDFium。请检查组件位数及其运行库依赖。Windows 错误 " + Marshal.GetLastWin32Error());
            LoadedPath = path;
            // FPDF_InitLibrary runs once, only after a successful load, because every later call
            // returns at the Library != IntPtr.Zero check.
            FPDF_InitLibrary();
        }
    }
    /// <summary>
    /// Reads document-level facts only and loads no pages, which makes it the cheapest of the
    /// probes.
    /// </summary>
    public static Dictionary<string, object> QuickProbe(string path, string password, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        lock (Gate) {
            token.ThrowIfCancellationRequested();
            using (Document document = new Document(path, password)) {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> info = ReadDocumentInfo(document.Handle);
                token.ThrowIfCancellationRequested();
                return info;
            }
        }
    }
    /// <summary>
    /// Adds the size and rotation of every page to the document facts. Each page is loaded and
    /// closed in turn, with a cancellation check per page.
    /// </summary>
    public static Dictionary<string, object> PageProbe(string path, string password, CancellationToken token) {
        lock (Gate) {
            using (Document document = new Document(path, password)) {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> info = ReadDocumentInfo(document.Handle);
                List<object> sizes = new List<object>();
                // The page count is stored boxed in the dictionary, so it is converted back with
                // the invariant culture.
                int count = Convert.ToInt32(info["pages"], System.Globalization.CultureInfo.InvariantCulture);
                for (int i = 0; i < count; i++) {
                    token.ThrowIfCancellationRequested();
                    IntPtr page = LoadPage(document.Handle, i);
                    try { sizes.Add(GetSize(page).ToObject()); }
                    finally { FPDF_ClosePage(page); }
                }
                info["pageSizes"] = sizes;
                return info;
            }
        }
    }
    /// <summary>
    /// Builds the shared fact set for the probes. Signature count, form type and security revision
    /// are each wrapped in EntryPointNotFoundException handlers, so a PDFium build without those
    /// exports reports -1 for them instead of failing. "encrypted" is derived from the security
    /// revision, so it is also false whenever that export is missing. "passwordRequired" is always
    /// false here, because the document has already opened.
    /// </summary>
    private static Dictionary<string, object> ReadDocumentInfo(IntPtr document) {
        int signatures = -1;
        int formType = -1;
        int securityRevision = -1;
        int version = 0;
        try { signatures = FPDF_GetSignatureCount(document); } catch (EntryPointNotFoundException) { }
        try { formType = FPDF_GetFormType(document); } catch (EntryPointNotFoundException) { }
        try { securityRevision = FPDF_GetSecurityHandlerRevision(document); } catch (EntryPointNotFoundException) { }
        // The return value is ignored, so version stays 0 when the file version cannot be read.
        FPDF_GetFileVersion(document, out version);
        return new Dictionary<string, object> {
            {"pages", FPDF_GetPageCount(document)},
            {"encrypted", securityRevision >= 0},
            {"passwordRequired", false},
            {"signatureCount", signatures},
            {"formType", formType},
            {"pdfVersion", version},
            {"permissions", FPDF_GetDocPermissions(document)}
        };
    }
    /// <summary>
    /// The fullest probe: page sizes, whether any page has a text layer, and eight metadata fields.
    /// Every page is loaded for its size, but text pages are opened only until the first page with
    /// at least one character is found.
    /// </summary>
    public static Dictionary<string, object> Probe(string path, string password, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        lock (Gate) {
            using (Document document = new Document(path, password)) {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> info = ReadDocumentInfo(document.Handle);
                int count = Convert.ToInt32(info["pages"], System.Globalization.CultureInfo.InvariantCulture);
                List<object> sizes = new List<object>();
                bool textAvailable = false;
                for (int i = 0; i < count; i++) {
                    token.ThrowIfCancellationRequested();
                    IntPtr page = LoadPage(document.Handle, i);
                    try {
                        sizes.Add(GetSize(page).ToObject());
                        // Once a page with text has been seen, the remaining pages skip
                        // FPDFText_LoadPage entirely, which saves work on long documents.
                        if (!textAvailable) {
                            IntPtr text = FPDFText_LoadPage(page);
                            // A page whose text page cannot be loaded counts as having no text,
                            // and the search continues on the next page.
                            if (text != IntPtr.Zero) {
                                try { textAvailable = FPDFText_CountChars(text) > 0; }
                                finally { FPDFText_ClosePage(text); }
                            }
                        }
                    } finally { FPDF_ClosePage(page); }
                }
                Dictionary<string, object> metadata = new Dictionary<string, object>();
                string[] keys = {"Title","Author","Subject","Keywords","Creator","Producer","CreationDate","ModDate"};
                // Each key is read through ReadMeta, so a missing field becomes an empty string
                // and an oversized one becomes a placeholder, never null.
                foreach (string key in keys) metadata[key] = ReadMeta(document.Handle, key);
                info["pageSizes"] = sizes;
                info["textAvailable"] = textAvailable;
                info["metadata"] = metadata;
                return info;
            }
        }
    }
    /// <summary>
    /// Takes a 0-based index but reports a 1-based page number in its error. A null page handle
    /// becomes an exception, so callers always receive a handle they must close.
    /// </summary>
    static IntPtr LoadPage(IntPtr doc, int index) {
        IntPtr page = FPDF_LoadPage(doc, index);
        if (page == IntPtr.Zero) throw new InvalidOperationException("无法读取 PDF 第 " + (index + 1) + " 页。");
        return page;
    }
    /// <summary>
    /// The box prefers the crop box, then the media box, then 0,0 to the page's width and height.
    /// Width, Height and Rotation are read separately, whichever box was found. For example, a page
    /// with only a media box of 0,0,612,792 reports that box.
    /// </summary>
    static PdfPageSize GetSize(IntPtr page) {
        float left, bottom, right, top;
        // Because && short-circuits, the media box is queried only when the crop box is missing.
        // Only when both are missing do the fallback values replace the outputs.
        if (FPDFPage_GetCropBox(page, out left, out bottom, out right, out top) == 0 &&
            FPDFPage_GetMediaBox(page, out left, out bottom, out right, out top) == 0) {
            left = bottom = 0;
            right = (float)FPDF_GetPageWidth(page);
            top = (float)FPDF_GetPageHeight(page);
        }
        return new PdfPageSize {
            Width = FPDF_GetPageWidth(page), Height = FPDF_GetPageHeight(page),
            Rotation = FPDFPage_GetRotation(page),
            Left = left, Bottom = bottom, Right = right, Top = top
        };
    }
    /// <summary>
    /// Returns typed sizes instead of dictionaries. The page count is read again on every loop
    /// iteration.
    /// </summary>
    public static List<PdfPageSize> GetSizes(string path, string password, CancellationToken token) {
        lock (Gate) using (Document d = new Document(path, password)) {
            List<PdfPageSize> sizes = new List<PdfPageSize>();
            for (int i = 0; i < FPDF_GetPageCount(d.Handle); i++) { token.ThrowIfCancellationRequested(); IntPtr p=LoadPage(d.Handle,i); try { sizes.Add(GetSize(p)); } finally { FPDF_ClosePage(p); } }
            return sizes;
        }
    }
    /// <summary>
    /// Opens the document for this one render and releases it as soon as the image is written, all
    /// under Gate.
    /// </summary>
    public static void Render(string input, string password, int pageNumber, string output, int targetWidth, double dpi, string format, int quality, CancellationToken token) {
        lock (Gate) using (Document d = new Document(input, password)) RenderLoaded(d.Handle, pageNumber, output, targetWidth, dpi, format, quality, token);
    }

    /// <summary>
    /// pages and outputs are parallel lists: the i-th page number goes to the i-th path. Rendering
    /// uses the dpi with no target width and the default size limits.
    /// </summary>
    public static void RenderMany(string input, string password, IList<int> pages, IList<string> outputs, double dpi, string format, int quality, CancellationToken token, Action<string> add, Action<int,string> progress) {
        lock (Gate) using (Document d = new Document(input, password)) {
            for (int i = 0; i < pages.Count; i++) {
                RenderLoaded(d.Handle, pages[i], outputs[i], 0, dpi, format, quality, token);
                if (add != null) add(outputs[i]);
                // Progress is an integer percentage of pages done. With three pages it reports 33,
                // 66 and then 100.
                if (progress != null) progress((i + 1) * 100 / pages.Count, "导出第 " + pages[i] + " 页");
            }
        }
    }
    /// <summary>
    /// Applies the default limits: 30,000 px per edge and 120,000,000 pixels, with fitting turned
    /// off, so a request that exceeds them throws instead of being scaled down.
    /// </summary>
    static void RenderLoaded(IntPtr document, int pageNumber, string output, int targetWidth, double dpi, string format,
                             int quality, CancellationToken token, bool grayscale = false) {
        RenderLoaded(document, pageNumber, output, targetWidth, dpi, format, quality, token,
            30000, 120000000L, false, grayscale);
    }

    /// <summary>
    /// Renders one 1-based page at either a fixed pixel width or a dpi, then writes it in the
    /// requested format. The PDFium page and bitmap are released in nested finally blocks.
    /// </summary>
    static void RenderLoaded(IntPtr document, int pageNumber, string output, int targetWidth, double dpi, string format,
                             int quality, CancellationToken token, int maxEdge, long maxPixels,
                             bool fitBounds, bool grayscale = false) {
        // The page number is checked against the live page count before anything is loaded.
        if (pageNumber < 1 || pageNumber > FPDF_GetPageCount(document)) throw new ArgumentException("预览页码超出范围。");
        token.ThrowIfCancellationRequested();
        IntPtr page = LoadPage(document, pageNumber - 1);
        try {
            double pageWidth = FPDF_GetPageWidth(page), pageHeight = FPDF_GetPageHeight(page);
            // Invalid page sizes are rejected before they can turn into a zero, NaN or infinite
            // pixel size.
            if (pageWidth <= 0 || pageHeight <= 0 || double.IsNaN(pageWidth) || double.IsNaN(pageHeight) ||
                double.IsInfinity(pageWidth) || double.IsInfinity(pageHeight))
                throw new InvalidOperationException("PDF 页面尺寸无效。");
            // A positive targetWidth overrides dpi. Otherwise points are converted at 72 per inch:
            // a 612 pt wide page at 150 dpi becomes 1275 px.
            double width = targetWidth > 0 ? targetWidth : Math.Ceiling(pageWidth * dpi / 72.0);
            // The height keeps the page's aspect ratio and is at least 1 px. For example, 792 pt ×
            // 1275 / 612 gives 1650 px.
            double height = Math.Max(1, Math.Ceiling(pageHeight * width / pageWidth));
            if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height))
                throw new InvalidOperationException("PDF 页面尺寸无效。");
            // With fitting on, one scale (never above 1) satisfies both the edge limit and the
            // pixel limit. A 4000×4000 request with limits of 3200 and 12,000,000 takes the edge
            // factor 0.8 over the pixel factor √0.75 ≈ 0.87 and becomes 3200×3200.
            if (fitBounds) {
                double scale = Math.Min(1, Math.Min(maxEdge / Math.Max(1, width), maxEdge / Math.Max(1, height)));
                scale = Math.Min(scale, Math.Sqrt(maxPixels / Math.Max(1, width) / Math.Max(1, height)));
                width = Math.Max(1, Math.Floor(width * scale));
                height = Math.Max(1, Math.Floor(height * scale));
            }
            // The final guard for both modes. Without fitting, this is where oversized requests
            // stop.
            if (width < 1 || height < 1 || width > maxEdge || height > maxEdge || width * height > maxPixels)
                throw new InvalidOperationException("请求的图片尺寸过大，请降低 DPI（单页最多 1.2 亿像素）。");
            int w = (int)width, h = (int)height;
            // The bitmap has an alpha channel, so it is filled with opaque white first. Areas the
            // page does not paint then come out white rather than transparent.
            IntPtr bitmap = FPDFBitmap_Create(w, h, 1);
            if (bitmap == IntPtr.Zero) throw new InvalidOperationException("PDF 页面渲染内存不足。");
            try {
                FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFFu);
                // Render flags 1|2 are always passed; 8 is added only when grayscale output is
                // requested.
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, 1 | 2 | (grayscale ? 8 : 0));
                token.ThrowIfCancellationRequested();
                // The GDI+ Bitmap wraps PDFium's buffer and stride directly, so it must be saved
                // and disposed before FPDFBitmap_Destroy runs in the finally.
                using (Bitmap image = new Bitmap(w, h, FPDFBitmap_GetStride(bitmap), PixelFormat.Format32bppArgb, FPDFBitmap_GetBuffer(bitmap)))
                    SaveBitmap(image, output, format, quality);
            } finally { FPDFBitmap_Destroy(bitmap); }
        } finally { FPDF_ClosePage(page); }
    }
    /// <summary>
    /// "jpg" and "jpeg" use the JPEG encoder with quality clamped to 1–100, so 0 becomes 1 and 150
    /// becomes 100. "tif" and "tiff" use TIFF, and every other value falls through to PNG.
    /// </summary>
    static void SaveBitmap(Bitmap image, string output, string format, int quality) {
        if (format == "jpg" || format == "jpeg") {
            ImageCodecInfo encoder = null;
            foreach (ImageCodecInfo item in ImageCodecInfo.GetImageEncoders()) if (item.MimeType == "image/jpeg") { encoder = item; break; }
            using (EncoderParameters p = new EncoderParameters(1)) {
                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(1, Math.Min(100, quality))); image.Save(output, encoder, p);
            }
        } else image.Save(output, format == "tif" || format == "tiff" ? ImageFormat.Tiff : ImageFormat.Png);
    }
    /// <summary>
    /// The selected pages are joined with CR LF, form feed, CR LF, and no separator follows the
    /// last page. Duplicate page numbers are read again each time they appear.
    /// </summary>
    public static string ExtractText(string input, string password, IList<int> pages, CancellationToken token, Action<int,string> progress) {
        // TextDocument locks per page rather than for the whole extraction, so other PDFium work
        // can run between pages of a long job.
        using (TextDocument document = new TextDocument(input, password, token)) {
            StringBuilder output = new StringBuilder();
            for (int i=0;i<pages.Count;i++){ token.ThrowIfCancellationRequested(); int page=pages[i]; output.Append(document.ReadPageText(page, token)); if(i<pages.Count-1)output.Append("\r\n\f\r\n"); if(progress!=null)progress((i+1)*100/Math.Max(1,pages.Count),"提取第 "+page+" 页文字"); }
            return output.ToString();
        }
    }
    /// <summary>
    /// Starts at the outline root (IntPtr.Zero) at depth 0. A single visited set is shared across
    /// the whole tree, so a bookmark reached twice anywhere counts as a loop.
    /// </summary>
    public static List<object> Bookmarks(string input, string password) { lock(Gate)using(Document d=new Document(input,password))return ReadBookmarks(d.Handle,IntPtr.Zero,0,new HashSet<IntPtr>()); }
    /// <summary>
    /// Walks the children of parent through first-child and next-sibling links. Nesting deeper than
    /// 100 levels throws, and so does reaching a handle already visited or more than 50,000
    /// bookmarks in total, so malformed outlines end in an exception rather than endless recursion.
    /// </summary>
    static List<object>ReadBookmarks(IntPtr doc,IntPtr parent,int depth,HashSet<IntPtr>visited){if(depth>100)throw new InvalidOperationException("书签嵌套过深。");List<object>items=new List<object>();for(IntPtr bookmark=FPDFBookmark_GetFirstChild(doc,parent);bookmark!=IntPtr.Zero;bookmark=FPDFBookmark_GetNextSibling(doc,bookmark)){if(!visited.Add(bookmark)||visited.Count>50000)throw new InvalidOperationException("PDF 书签存在循环或数量异常。");
    // The title length is asked for first, with the buffer capped at 1 MiB, and a longer title
    // throws. The destination comes from the bookmark itself or, failing that, from its action.
    // "page" is 1-based, or null when there is no destination; children are read recursively one
    // level deeper.
    uint length=FPDFBookmark_GetTitle(bookmark,null,0);byte[] title=new byte[Math.Min(length,1024U*1024U)];if(length>(uint)title.Length)throw new InvalidOperationException("PDF 书签标题过长。");if(length>0)FPDFBookmark_GetTitle(bookmark,title,length);IntPtr dest=FPDFBookmark_GetDest(doc,bookmark);IntPtr action;if(dest==IntPtr.Zero){action=FPDFBookmark_GetAction(bookmark);if(action!=IntPtr.Zero)dest=FPDFAction_GetDest(doc,action);}int pageIndex=dest==IntPtr.Zero?-1:FPDFDest_GetDestPageIndex(doc,dest);items.Add(new Dictionary<string,object>{{"title",DecodeWide(title)},{"page",pageIndex<0?null:(object)(pageIndex+1)},{"kids",ReadBookmarks(doc,bookmark,depth+1,visited)}});}return items;}
	    /// <summary>
	    /// Lists embedded files, at most 50,000 of them. Sizes are read with a null buffer; with a
	    /// directory, each file up to 512 MiB is written out. The name keeps only its last path
	    /// segment, with both slash styles treated alike, invalid characters replaced by '_', and
	    /// spaces and trailing dots trimmed. An empty name becomes attachment.bin. The 1-based
	    /// three-digit prefix keeps same-named files apart, as in 001_a.txt and 002_a.txt, and
	    /// CreateNew makes an existing file an error.
	    /// </summary>
	    public static List<object>Attachments(string input,string password,string directory,CancellationToken token){lock(Gate)using(Document d=new Document(input,password)){List<object>items=new List<object>();int count=FPDFDoc_GetAttachmentCount(d.Handle);if(count<0||count>50000)throw new InvalidOperationException("PDF 附件数量异常。");for(int i=0;i<count;i++){token.ThrowIfCancellationRequested();IntPtr attachment=FPDFDoc_GetAttachment(d.Handle,i);uint nameLength=FPDFAttachment_GetName(attachment,null,0);if(nameLength>1024U*1024U)throw new InvalidOperationException("PDF 附件名称过长。");byte[] nameBytes=new byte[nameLength];FPDFAttachment_GetName(attachment,nameBytes,nameLength);string name=DecodeWide(nameBytes);ulong size;if(FPDFAttachment_GetFile(attachment,null,0,out size)==0)throw new InvalidOperationException("无法读取附件 "+name);Dictionary<string,object>item=new Dictionary<string,object>{{"name",name},{"size",size}};if(directory!=null){if(size>512U*1024U*1024U)throw new InvalidOperationException("单个附件超过 512 MiB，无法在当前引擎中提取。");byte[] bytes=new byte[size];ulong actual;if(FPDFAttachment_GetFile(attachment,bytes,(uint)size,out actual)==0||actual!=size)throw new InvalidOperationException("附件读取不完整。");string clean=Path.GetFileName(name.Replace('/','\\'));foreach(char bad in Path.GetInvalidFileNameChars())clean=clean.Replace(bad,'_');clean=clean.Trim().TrimEnd('.');if(clean.Length==0)clean="attachment.bin";string path=Path.Combine(directory,(i+1).ToString("D3",System.Globalization.CultureInfo.InvariantCulture)+"_"+clean);using(FileStream stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write))stream.Write(bytes,0,bytes.Length);item["path"]=path;}items.Add(item);}return items;}}
	    /// <summary>
	    /// Each image, and each page of a multi-page image, becomes one PDF page. The page uses the
	    /// given paper size, or the image size at imageDpi when the paper size is zero. The image
	    /// is scaled to fit inside the margins and centred. The document is built entirely in
	    /// memory and written only by the final Save.
	    /// </summary>
	    public static void ImagesToPdf(IList<string> images, string output, double paperWidth, double paperHeight, double margin, double imageDpi, CancellationToken token, Action<int,string> progress, bool autoOrient = false) {
        lock (Gate) {
        IntPtr doc = FPDF_CreateNewDocument();
        if (doc == IntPtr.Zero) throw new InvalidOperationException("无法创建 PDF 文档。");
        try {
            int created = 0;
            for (int i = 0; i < images.Count; i++) {
                using (Image original = Image.FromFile(images[i])) {
                    // The pixel cap is checked on the image as loaded, before any frame is decoded
                    // to a bitmap.
                    if ((long)original.Width * (long)original.Height > 120000000L) throw new ArgumentException("单张图片超过 1.2 亿像素，请先缩小图片。");
                    // Images without a page dimension are treated as having one frame.
                    int frameCount = original.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? original.GetFrameCount(FrameDimension.Page) : 1;
                    for (int frame = 0; frame < frameCount; frame++) {
                        token.ThrowIfCancellationRequested();
                        if (frameCount > 1) original.SelectActiveFrame(FrameDimension.Page, frame);
                        // Runs after the frame is selected, so each frame is turned upright before
                        // it is copied. The orientation property is removed after the first use.
                        ApplyImageOrientation(original);
                        using (Bitmap source = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb)) {
                            // Drawing onto a white-cleared 32-bit bitmap flattens any transparency
                            // onto white before the pixels go to PDFium.
                            using (Graphics g = Graphics.FromImage(source)) { g.Clear(Color.White); g.DrawImage(original, 0, 0, original.Width, original.Height); }
                            // Without fixed paper, pixels are converted to points at imageDpi:
                            // 2480 px at 300 dpi gives 595.2 pt.
                            double w = paperWidth > 0 ? paperWidth : source.Width * 72.0 / imageDpi;
                            double h = paperHeight > 0 ? paperHeight : source.Height * 72.0 / imageDpi;
                            // When the image's orientation (wider than tall, or not) differs from
                            // the paper's, width and height are swapped, so a landscape photo gets
                            // landscape paper.
                            if (autoOrient && (source.Width > source.Height) != (w > h)) { double turned = w; w = h; h = turned; }
                            // The paper must leave room inside both margins, and each side is
                            // capped at 14,400 pt.
                            if (w <= 2 * margin || h <= 2 * margin || w > 14400 || h > 14400) throw new ArgumentException("图片 PDF 的纸张尺寸或边距不合法。");
                            // One scale fits both directions, and it may enlarge small images. On
                            // 595×842 pt paper with a 36 pt margin, a 2480×3508 px image gets
                            // min(523/2480, 770/3508) ≈ 0.2109, is drawn at 523×739.8 pt and
                            // centred about 51.1 pt from the bottom.
                            double scale = Math.Min((w - 2 * margin) / source.Width, (h - 2 * margin) / source.Height);
                            double drawW = source.Width * scale, drawH = source.Height * scale;
                            // created counts pages across all images and frames, so every new page
                            // is appended at the end.
                            IntPtr page = FPDFPage_New(doc, created++, w, h);
                            if (page == IntPtr.Zero){throw new InvalidOperationException("无法新增 PDF 页面。");}
                            // Page content must be generated before the page is closed, or the
                            // inserted image object is not written into the page.
                            try { AddImage(doc,page,source,drawW,drawH,(w-drawW)/2,(h-drawH)/2); Check(FPDFPage_GenerateContent(page),"图片 PDF 内容生成失败。"); }
                            finally { FPDF_ClosePage(page); }
                        }
                    }
                    // Progress advances once per input file, not once per frame.
                    if(progress!=null)progress((i+1)*100/Math.Max(1,images.Count),"处理图片 "+(i+1));
                }
            }
            // The document is closed in the finally even when Save throws, so a failed write does
            // not leak the native document.
            Save(doc,output);
        } finally { FPDF_CloseDocument(doc); }
        }
    }
	    /// <summary>
	    /// Builds a separate PDF with one page per entry in sizes. Only 1-based page numbers in
	    /// selection get content. The text is drawn with GDI+ at three pixels per point, with 6 px
	    /// of padding, onto a transparent bitmap whose alpha is 255 × opacity; the result is capped
	    /// at 16 million pixels. It is placed at a third of its pixel size in points and shrunk to
	    /// fit 24 pt inside the page width. A watermark is centred and rotated. Other text sits 18
	    /// pt from the bottom, or from the top for positions starting with "top", and 24 pt in from
	    /// the left or right for left/right positions.
	    /// </summary>
	    public static void TextOverlay(IList<PdfPageSize>sizes,ISet<int>selection,string output,Func<int,string>text,bool watermark,float fontSize,float opacity,float rotation,string position,string fontFamily,Color color,CancellationToken token){lock(Gate){IntPtr doc=FPDF_CreateNewDocument();try{for(int i=0;i<sizes.Count;i++){token.ThrowIfCancellationRequested();PdfPageSize s=sizes[i];IntPtr page=FPDFPage_New(doc,i,s.Width,s.Height);if(page==IntPtr.Zero)throw new InvalidOperationException("无法创建文字图层。");try{if(selection.Contains(i+1)){string watermarkText=text(i+1);using(Font font=new Font(fontFamily,fontSize*3,FontStyle.Regular,GraphicsUnit.Pixel)){using(Bitmap probeBitmap=new Bitmap(1,1)){using(Graphics probe=Graphics.FromImage(probeBitmap)){SizeF measured=probe.MeasureString(watermarkText,font);int tw=Math.Max(2,(int)Math.Ceiling(measured.Width)+12),th=Math.Max(2,(int)Math.Ceiling(measured.Height)+12);if((long)tw*th>16000000L)throw new ArgumentException("水印文字过长或字号过大。");using(Bitmap image=new Bitmap(tw,th,PixelFormat.Format32bppArgb)){using(Graphics g=Graphics.FromImage(image)){using(SolidBrush brush=new SolidBrush(Color.FromArgb((int)(255*opacity),color))){g.Clear(Color.Transparent);g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;g.DrawString(watermarkText,font,brush,6,6);}}double wPt=tw/3.0,hPt=th/3.0;double fit=Math.Min(1,(s.Width-24)/wPt);wPt*=fit;hPt*=fit;double x=(s.Width-wPt)/2,y=watermark?(s.Height-hPt)/2:18;if(!watermark&&position!=null){if(position.EndsWith("left",StringComparison.OrdinalIgnoreCase)||position=="bl"||position=="tl")x=24;if(position.EndsWith("right",StringComparison.OrdinalIgnoreCase)||position=="br"||position=="tr")x=s.Width-wPt-24;if(position.StartsWith("top",StringComparison.OrdinalIgnoreCase)||position=="tl"||position=="tc"||position=="tr")y=s.Height-hPt-18;}AddImage(doc,page,image,wPt,hPt,x,y,watermark?rotation:0);}}}}}
                // Content is generated for every page, so unselected pages are still saved as
                // empty pages and the output page count always equals sizes.Count.
                Check(FPDFPage_GenerateContent(page),"文字图层生成失败。");}finally{FPDF_ClosePage(page);}}Save(doc,output);}finally{FPDF_CloseDocument(doc);}}}
    // Each page scaled, keeping its proportions, and centred on a new w×h page (the page manager's paper).
    internal static void FitPages(string input,string password,string output,double w,double h,CancellationToken token){lock(Gate)using(Document d=new Document(input,password)){IntPtr doc=FPDF_CreateNewDocument();if(doc==IntPtr.Zero)throw new InvalidOperationException("无法创建纸张页面。");try{for(int i=0;i<FPDF_GetPageCount(d.Handle);i++){token.ThrowIfCancellationRequested();PdfPageSize s;IntPtr source=LoadPage(d.Handle,i);try{s=GetSize(source);}finally{FPDF_ClosePage(source);}IntPtr page=FPDFPage_New(doc,i,w,h);if(page==IntPtr.Zero)throw new InvalidOperationException("无法创建纸张页面。");try{IntPtr xobject=FPDF_NewXObjectFromPage(doc,d.Handle,i);if(xobject==IntPtr.Zero)throw new InvalidOperationException("无法读取第 "+(i+1)+" 页内容。");try{IntPtr form=FPDF_NewFormObjectFromXObject(xobject);if(form==IntPtr.Zero)throw new InvalidOperationException("无法放置第 "+(i+1)+" 页内容。");double sw=s.Right-s.Left,sh=s.Top-s.Bottom,scale=Math.Min(w/sw,h/sh);FPDFPageObj_Transform(form,scale,0,0,scale,(w-sw*scale)/2-s.Left*scale,(h-sh*scale)/2-s.Bottom*scale);FPDFPage_InsertObject(page,form);}finally{FPDF_CloseXObject(xobject);}Check(FPDFPage_GenerateContent(page),"纸张页面内容生成失败。");}finally{FPDF_ClosePage(page);}}token.ThrowIfCancellationRequested();Save(doc,output);}finally{FPDF_CloseDocument(doc);}}}
	    /// <summary>
	    /// PDFium builds a new document with columns × rows source pages laid out on each w×h
	    /// sheet; columns is passed before rows. The new document is closed in the finally, and the
	    /// source is released by the using.
	    /// </summary>
	    public static void Nup(string input,string password,string output,int rows,int columns,double w,double h,CancellationToken token){lock(Gate)using(Document d=new Document(input,password)){token.ThrowIfCancellationRequested();IntPtr doc=FPDF_ImportNPagesToOne(d.Handle,(float)w,(float)h,new UIntPtr((uint)columns),new UIntPtr((uint)rows));if(doc==IntPtr.Zero)throw new InvalidOperationException("PDF 多页拼版失败。");try{token.ThrowIfCancellationRequested();Save(doc,output);}finally{FPDF_CloseDocument(doc);}}}
    /// <summary>
    /// Unrotated placement: an angle of 0 makes the matrix a plain scale to w×h plus a move to (x,
    /// y).
    /// </summary>
    static void AddImage(IntPtr doc,IntPtr page,Bitmap bitmap,double w,double h,double x,double y){AddImage(doc,page,bitmap,w,h,x,y,0);}
    /// <summary>
    /// Reads property 0x0112 as a 16-bit value and applies the matching rotation or flip for values
    /// 2–8. Any other value leaves the pixels unchanged. The property is removed whenever it
    /// exists, so a second call on the same image does nothing and the image is never rotated
    /// twice.
    /// </summary>
    public static void ApplyImageOrientation(Image image) {
        if (!Array.Exists(image.PropertyIdList, delegate(int id) { return id == 0x0112; })) return;
        byte[] value = image.GetPropertyItem(0x0112).Value;
        // A value shorter than two bytes is ignored and left in place.
        if (value.Length < 2) return;
        int orientation = BitConverter.ToUInt16(value, 0);
        RotateFlipType flip = RotateFlipType.RotateNoneFlipNone;
        switch (orientation) {
            case 2: flip = RotateFlipType.RotateNoneFlipX; break;
            case 3: flip = RotateFlipType.Rotate180FlipNone; break;
            case 4: flip = RotateFlipType.Rotate180FlipX; break;
            case 5: flip = RotateFlipType.Rotate90FlipX; break;
            case 6: flip = RotateFlipType.Rotate90FlipNone; break;
            case 7: flip = RotateFlipType.Rotate270FlipX; break;
            case 8: flip = RotateFlipType.Rotate270FlipNone; break;
        }
        if (flip != RotateFlipType.RotateNoneFlipNone) image.RotateFlip(flip);
        image.RemovePropertyItem(0x0112);
    }
	    /// <summary>
	    /// The locked GDI+ pixels are handed to PDFium through the external-buffer constructor,
	    /// which is why the lock is released last. The matrix scales the image to w×h points and
	    /// rotates it by angle about the centre of the box at (x, y): the centre of the unit
	    /// square, ((a+c)/2+tx, (b+d)/2+ty), lands at (x+w/2, y+h/2). Once the image is inserted,
	    /// the page owns it, so image is zeroed to stop the finally from destroying it.
	    /// </summary>
	    static void AddImage(IntPtr doc,IntPtr page,Bitmap bitmap,double w,double h,double x,double y,double angle){BitmapData data=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);IntPtr nativeBitmap=IntPtr.Zero,image=IntPtr.Zero;try{nativeBitmap=FPDFBitmap_CreateEx(bitmap.Width,bitmap.Height,4,data.Scan0,data.Stride);if(nativeBitmap==IntPtr.Zero)throw new InvalidOperationException("无法创建 PDF 图片缓冲区。");image=FPDFPageObj_NewImageObj(doc);if(image==IntPtr.Zero)throw new InvalidOperationException("无法创建 PDF 图片对象。");Check(FPDFImageObj_SetBitmap(IntPtr.Zero,0,image,nativeBitmap),"无法嵌入图片。");double radians=angle*Math.PI/180;double a=w*Math.Cos(radians),b=w*Math.Sin(radians),c=-h*Math.Sin(radians),d=h*Math.Cos(radians);double tx=x+w/2-(a+c)/2,ty=y+h/2-(b+d)/2;FPDFPageObj_Transform(image,a,b,c,d,tx,ty);FPDFPage_InsertObject(page,image);image=IntPtr.Zero;}finally{if(image!=IntPtr.Zero)FPDFPageObj_Destroy(image);if(nativeBitmap!=IntPtr.Zero)FPDFBitmap_Destroy(nativeBitmap);bitmap.UnlockBits(data);}}
    /// <summary>
    /// Matches PDFium's write callback: it returns 1 to continue and 0 to abort the save.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int WriteBlock(IntPtr self, IntPtr data, uint size);
    /// <summary>
    /// version must be 1, and writeBlock holds the pointer made from a WriteBlock delegate.
    /// </summary>
    struct FileWrite { public int version; public IntPtr writeBlock; }
    /// <summary>
    /// Six floats in a, b, c, d, e, f order: the 2×3 affine matrix of a page object.
    /// </summary>
    struct PageMatrix { public float a, b, c, d, e, f; }
    /// <summary>
    /// The field order and sizes must match PDFium's image metadata struct, because it is filled
    /// through an out parameter.
    /// </summary>
    struct ImageMetadata { public uint width, height; public float horizontalDpi, verticalDpi; public uint bitsPerPixel; public int colorspace, markedContentId; }
    // FPDF_FILEACCESS: unsigned long is 4 bytes on Windows and 8 on Linux; UIntPtr fills its pointer-aligned slot on either, and the callback reads only the low 32 bits.
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ReadBlock(IntPtr param, UIntPtr position, IntPtr buffer, UIntPtr size);
    /// <summary>
    /// length is the total JPEG size, getBlock is a ReadBlock pointer, and param is left zero
    /// because the callback captures its data itself.
    /// </summary>
    struct JpegAccess { public UIntPtr length; public IntPtr getBlock; public IntPtr param; }
    // 压缩图片：各页上高于 dpi 的不透明图片由 PDFium 按其颜色与遮罩渲染到 dpi 对应的像素，再以 quality 编码为 JPEG 换入；带透明的与已够小的图片、文字与矢量不动。
    internal static void CompressImages(string input, string password, string output, double dpi, int quality, CancellationToken token) {
        // swapped lives across all pages. After the first replaced image, every later qualifying
        // image is also marked as changed.
        lock (Gate) using (Document d = new Document(input, password)) {
            bool swapped = false;
            for (int i = 0; i < FPDF_GetPageCount(d.Handle); i++) {
                IntPtr page = LoadPage(d.Handle, i);
                try {
                    bool regenerate = false;
                    // The object count is read again on every pass rather than cached.
                    for (int j = 0; j < FPDFPage_CountObjects(page); j++) {
                        token.ThrowIfCancellationRequested();
                        IntPtr image = FPDFPage_GetObject(page, j);
                        ImageMetadata meta; PageMatrix matrix;
                        // Only objects of type 3 with readable metadata, at least 8 bits per pixel
                        // and a readable matrix are considered; everything else is left untouched.
                        if (FPDFPageObj_GetType(image) != 3 || FPDFImageObj_GetImageMetadata(image, page, out meta) == 0 || meta.bitsPerPixel < 8 || FPDFPageObj_GetMatrix(image, out matrix) == 0) continue;
                        // The target dpi is divided by the image's larger effective dpi. An image
                        // of 3000×2000 px placed at 600 dpi, with a target of 150, gets scale 0.25
                        // and becomes 750×500 px.
                        double scale = dpi / Math.Max(meta.horizontalDpi, meta.verticalDpi);
                        int w = (int)Math.Round(meta.width * scale), h = (int)Math.Round(meta.height * scale);
                        // Only genuine reductions in both directions are re-encoded, so images
                        // already at or below the target stay as they are.
                        if (w >= 1 && h >= 1 && w < meta.width && h < meta.height) {
                            // A matrix of w×h with no offset makes the rendered bitmap come out at
                            // exactly the target pixel size. The original matrix is restored
                            // afterwards.
                            PageMatrix pixels = new PageMatrix { a = w, d = h };
                            FPDFPageObj_SetMatrix(image, ref pixels);
                            // The temporary JPEG path is derived from the output path.
                            // RenderedJpeg deletes that file once it has read it back.
                            byte[] jpeg = RenderedJpeg(d.Handle, page, image, w, h, quality, output + ".jpg");
                            if (jpeg != null) {
                                // Serves PDFium's reads straight from the managed JPEG array,
                                // using the low 32 bits of position and size.
                                ReadBlock read = delegate(IntPtr param, UIntPtr position, IntPtr buffer, UIntPtr size) { Marshal.Copy(jpeg, (int)(position.ToUInt64() & 0xFFFFFFFF), buffer, (int)(size.ToUInt64() & 0xFFFFFFFF)); return 1; };
                                JpegAccess access = new JpegAccess { length = new UIntPtr((uint)jpeg.Length), getBlock = Marshal.GetFunctionPointerForDelegate(read) };
                                Check(FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, image, ref access), "无法换入压缩后的图片。");
                                // Keeps the delegate alive until the native load has finished,
                                // because PDFium holds only the raw function pointer.
                                GC.KeepAlive(read);
                                swapped = true;
                            }
                        }
                        // Runs for every considered image, whether or not it was replaced, so the
                        // placement on the page is unchanged.
                        FPDFPageObj_SetMatrix(image, ref matrix);
                        // 自第一张换入起，图片都标记为已改、其页重新生成内容，让与前页共用的图片也指向换入的 JPEG。
                        if (swapped) FPDFPageObj_Transform(image, 1, 0, 0, 1, 0, 0);
                        // Once anything has been replaced, every page with a considered image
                        // regenerates its content.
                        regenerate |= swapped;
                    }
                    if (regenerate) Check(FPDFPage_GenerateContent(page), "压缩后的页面内容生成失败。");
                } finally { FPDF_ClosePage(page); }
            }
            // The modified in-memory copy is written to output. The input file is not written to,
            // because the document came from a byte copy.
            Save(d.Handle, output);
        }
    }
    // 图片按当前矩阵（宽 w、高 h 像素）渲染；全不透明时返回以 quality 编码的 JPEG，带透明时返回 null。
    static byte[] RenderedJpeg(IntPtr document, IntPtr page, IntPtr image, int w, int h, int quality, string file) {
        // A zero handle means PDFium could not render the image, and the image is then left as it
        // was.
        IntPtr bitmap = FPDFImageObj_GetRenderedBitmap(document, page, image);
        if (bitmap == IntPtr.Zero) return null;
        try {
            int stride = FPDFBitmap_GetStride(bitmap);
            // Copies stride × h bytes, relying on the w×h matrix set by the caller to make the
            // rendered bitmap that height.
            byte[] bgra = new byte[stride * h];
            Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), bgra, 0, bgra.Length);
            // Any pixel whose alpha byte is not 255 rejects the whole image, so images with
            // transparency keep their original encoding.
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) if (bgra[y * stride + x * 4 + 3] != 255) return null;
            // Wraps the buffer as 32bppRgb, so the alpha byte is ignored when the JPEG is encoded.
            using (Bitmap picture = new Bitmap(w, h, stride, PixelFormat.Format32bppRgb, FPDFBitmap_GetBuffer(bitmap))) SaveBitmap(picture, file, "jpg", quality);
            // The JPEG goes through a temporary file because SaveBitmap writes to a path. The file
            // is removed as soon as its bytes are in memory.
            byte[] jpeg = File.ReadAllBytes(file);
            File.Delete(file);
            return jpeg;
        } finally { FPDFBitmap_Destroy(bitmap); }
    }
    /// <summary>
    /// FileMode.CreateNew makes an existing output an error before PDFium writes anything. The
    /// callback copies each block in chunks of at most 64 KiB: 150,000 bytes go as 65,536, 65,536
    /// and 18,928. A write exception is stored and returns 0, which stops the save, and is then
    /// rethrown wrapped in an IOException ahead of the plain failure check.
    /// </summary>
    static void Save(IntPtr doc,string output){Exception failure=null;using(FileStream stream=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None)){WriteBlock callback=delegate(IntPtr self,IntPtr data,uint size){try{byte[]buffer=new byte[Math.Min(65536L,size)];long done=0;while(done<size){int count=(int)Math.Min(buffer.Length,size-done);Marshal.Copy(new IntPtr(data.ToInt64()+done),buffer,0,count);stream.Write(buffer,0,count);done+=count;}return 1;}catch(Exception ex){failure=ex;return 0;}};FileWrite writer=new FileWrite{version=1,writeBlock=Marshal.GetFunctionPointerForDelegate(callback)};int ok=FPDF_SaveAsCopy(doc,ref writer,2);GC.KeepAlive(callback);if(failure!=null)throw new IOException("保存 PDF 失败。",failure);Check(ok,"PDFium 未能保存 PDF。");stream.Flush();}}
    /// <summary>
    /// Reads UTF-16LE metadata with the two-call pattern. A length of 0 means the field is absent
    /// and gives an empty string; more than 1 MiB gives a placeholder instead of the value.
    /// </summary>
    static string ReadMeta(IntPtr doc,string key){uint length=FPDF_GetMetaText(doc,Utf8Z(key),null,0);if(length==0)return "";if(length > 1024U*1024U)return "[字段过长]";byte[]buffer=new byte[length];FPDF_GetMetaText(doc,Utf8Z(key),buffer,length);return DecodeWide(buffer);}
    /// <summary>
    /// Decodes UTF-16LE and strips the trailing NUL characters that PDFium includes in its lengths.
    /// </summary>
    static string DecodeWide(byte[] value) {
        return Encoding.Unicode.GetString(value).TrimEnd('\0');
    }
    /// <summary>
    /// PDFium expects NUL-terminated UTF-8 byte strings for tags and passwords.
    /// </summary>
    static byte[] Utf8Z(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
    /// <summary>
    /// PDFium reports success as non-zero, so 0 becomes an exception carrying the given message.
    /// </summary>
    static void Check(int value,string message){if(value==0)throw new InvalidOperationException(message);}
    /// <summary>
    /// All input is checked before Gate is taken, so a bad size list fails without waiting for or
    /// touching PDFium. Every page gets generated, empty content.
    /// </summary>
    internal static void WriteBlankPages(IList<PdfPageSize> sizes, string output, CancellationToken token) {
        if (sizes == null || sizes.Count < 1 || sizes.Count > 200000)
            throw new ArgumentException("空白页数量应为 1 至 200000 页。");
        if (string.IsNullOrWhiteSpace(output))
            throw new ArgumentException("空白页输出位置不能为空。");
        List<PdfPageSize> verified = new List<PdfPageSize>(sizes.Count);
        foreach (PdfPageSize size in sizes) {
            token.ThrowIfCancellationRequested();
            if (size == null || !ValidBlankPageDimension(size.Width) || !ValidBlankPageDimension(size.Height))
                throw new ArgumentException("空白页纸张尺寸必须为有效正数，且每边不超过 14400 点（约 5.08 米）。");
            // Only width and height are carried over into fresh objects, so later changes to the
            // caller's list cannot affect the pages written.
            verified.Add(new PdfPageSize { Width = size.Width, Height = size.Height });
        }
        lock (Gate) {
            token.ThrowIfCancellationRequested();
            IntPtr doc = FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new InvalidOperationException("无法创建空白页 PDF。");
            try {
                for (int i = 0; i < verified.Count; i++) {
                    token.ThrowIfCancellationRequested();
                    PdfPageSize s = verified[i];
                    IntPtr page = FPDFPage_New(doc, i, s.Width, s.Height);
                    if (page == IntPtr.Zero) throw new InvalidOperationException("无法新增空白页面。");
                    try { Check(FPDFPage_GenerateContent(page), "空白页内容生成失败。"); }
                    finally { FPDF_ClosePage(page); }
                }
                token.ThrowIfCancellationRequested();
                Save(doc, output);
                token.ThrowIfCancellationRequested();
            } finally { FPDF_CloseDocument(doc); }
        }
    }
    /// <summary>
    /// Besides positive, finite and at most 14,400 pt, the value must stay positive when narrowed
    /// to float; a value such as 1e-50 fails that last test.
    /// </summary>
    static bool ValidBlankPageDimension(double value) {
        return value > 0 && value <= 14400 && !double.IsNaN(value) && !double.IsInfinity(value) && (float)value > 0;
    }

    /// <summary>
    /// Computes the grouping and sizes of the long images without rendering anything. This is the
    /// same plan RenderLongImages and the preview rebuild.
    /// </summary>
    public static Dictionary<string,object> PlanLongImages(string input, string password, IList<int> pages,
        PdfLongImageSettings settings, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        lock (Gate) {
            using (Document document = new Document(input, password)) {
                return ReadLongImagePlan(document.Handle, pages, settings, token).ToObject();
            }
        }
    }

    /// <summary>
    /// Renders each planned group onto one canvas and saves it. With resume, finished groups are
    /// skipped and each finished group is recorded. Every group is written to a .part file in the
    /// output directory and then moved, so a completed output name only ever holds a whole image.
    /// </summary>
    public static Dictionary<string,object> RenderLongImages(string input, string password, IList<int> pages,
        PdfLongImageSettings settings, string format, int quality, Func<int,string> outputForGroup,
        CancellationToken token, Action<string> add, Action<int,string> progress, ImageGroupResume resume = null) {
        // Only PNG and JPEG are accepted, and this is checked before the document is opened.
        if (format != "png" && format != "jpg" && format != "jpeg") throw new ArgumentException("长图仅支持 PNG 或 JPG。");
        if (outputForGroup == null) throw new ArgumentNullException("outputForGroup");
        token.ThrowIfCancellationRequested();
        lock (Gate) using (Document document = new Document(input, password)) {
            PdfLongImagePlan plan = ReadLongImagePlan(document.Handle, pages, settings, token);
            if (resume != null) {
                resume.BindPlan(plan.ToObject());
                if (resume.BeforeGroups != null) resume.BeforeGroups();
            }
            int completedPages = 0;
            List<object> outputs = new List<object>();
            for (int groupIndex = 0; groupIndex < plan.Groups.Count; groupIndex++) {
                token.ThrowIfCancellationRequested();
                PdfLongImageGroup group = plan.Groups[groupIndex];
                // Group numbers for resume are 1-based. A skipped group still counts its pages
                // toward progress, so the percentage stays continuous.
                if (resume != null && resume.IsComplete(groupIndex + 1)) {
                    completedPages += group.Pages.Count;
                    resume.SkippedOutput();
                    if (progress != null) progress(completedPages * 100 / pages.Count,
                        "沿用已完成长图 " + (groupIndex + 1) + "/" + plan.Groups.Count);
                    continue;
                }
                string output = outputForGroup(groupIndex + 1);
                // The temporary file sits in the same directory as the output, so File.Move
                // renames it in place. A move onto an existing output fails.
                string temporary = Path.Combine(Path.GetDirectoryName(output), ".img-" + Guid.NewGuid().ToString("N") + ".part");
                try {
                    using (Bitmap canvas = new Bitmap(group.Width, group.Height, PixelFormat.Format32bppArgb))
                    using (Graphics graphics = Graphics.FromImage(canvas)) {
                        graphics.Clear(settings.Background);
                        // The first page starts at the top margin. Gaps go between pages only.
                        int y = settings.Margin;
                        for (int pageIndex = 0; pageIndex < group.Pages.Count; pageIndex++) {
                            PdfLongImagePage planned = group.Pages[pageIndex];
                            token.ThrowIfCancellationRequested();
                            // Each page is centred horizontally using integer division. The group
                            // width is the widest page plus margins, as set by the plan.
                            DrawLongImagePage(document.Handle, planned, graphics, (group.Width - planned.Width) / 2, y,
                                settings.Background, token);
                            // With a margin of 20, two 1000 px pages and a gap of 10, the pages
                            // start at y = 20 and y = 1030, and y ends at 2030.
                            y += planned.Height + (pageIndex + 1 < group.Pages.Count ? settings.Gap : 0);
                            completedPages++;
                            if (progress != null) progress(completedPages * 100 / pages.Count,
                                "拼接第 " + planned.Number + " 页（长图 " + (groupIndex + 1) + "/" + plan.Groups.Count + "）");
                        }
                        token.ThrowIfCancellationRequested();
                        SaveBitmap(canvas, temporary, format, quality);
                    }
                    token.ThrowIfCancellationRequested();
                    File.Move(temporary, output);
                    if (add != null) add(output);
                    if (resume != null) resume.RecordComplete(groupIndex + 1, output);
                    outputs.Add(new Dictionary<string,object>{{"output",output},{"pages",Array.ConvertAll(group.Pages.ToArray(),page=>page.Number)},{"width",group.Width},{"height",group.Height}});
                }
                finally {
                    // A .part file left behind by any failure is removed. Errors during cleanup
                    // are swallowed so they do not replace the original exception.
                    try { if (File.Exists(temporary)) File.Delete(temporary); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
            // The result is the plan itself plus an entry for each group written in this run;
            // groups skipped through resume are not listed.
            Dictionary<string,object> result = plan.ToObject();
            result["outputs"] = outputs.ToArray();
            return result;
        }
    }

    /// <summary>
    /// Page sizes are read only for the selected pages, and a page listed twice is loaded once. The
    /// array is indexed by page number minus 1, and unselected entries stay null.
    /// </summary>
    static PdfLongImagePlan ReadLongImagePlan(IntPtr document, IList<int> pages, PdfLongImageSettings settings,
        CancellationToken token) {
        int count = FPDF_GetPageCount(document);
        PdfPageSize[] sizes = new PdfPageSize[count];
        foreach (int page in pages) {
            token.ThrowIfCancellationRequested();
            if (page < 1 || page > count) throw new ArgumentException("长图页码超出文档范围。");
            if (sizes[page - 1] == null) {
                IntPtr pagePointer = LoadPage(document, page - 1);
                try { sizes[page - 1] = GetSize(pagePointer); }
                finally { FPDF_ClosePage(pagePointer); }
            }
        }
        return PdfLongImagePlan.Create(pages, sizes, settings, token);
    }

    /// <summary>
    /// Each page is rendered into its own PDFium bitmap at the planned pixel size and drawn
    /// unscaled at (x, y). The canvas therefore receives exactly the planned pixels.
    /// </summary>
    static void DrawLongImagePage(IntPtr document, PdfLongImagePage planned, Graphics canvas, int x, int y,
        Color background, CancellationToken token) {
        token.ThrowIfCancellationRequested();
        IntPtr page = LoadPage(document, planned.Number - 1);
        try {
            IntPtr bitmap = FPDFBitmap_Create(planned.Width, planned.Height, 1);
            if (bitmap == IntPtr.Zero) throw new InvalidOperationException("PDF 页面渲染内存不足，请降低 DPI 或宽度。");
            try {
                // ToArgb gives 0xAARRGGBB, the colour layout FillRect takes, so the page
                // background matches the canvas background.
                FPDFBitmap_FillRect(bitmap, 0, 0, planned.Width, planned.Height, (uint)background.ToArgb());
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, planned.Width, planned.Height, 0, 1 | 2);
                token.ThrowIfCancellationRequested();
                using (Bitmap image = new Bitmap(planned.Width, planned.Height, FPDFBitmap_GetStride(bitmap),
                        PixelFormat.Format32bppArgb, FPDFBitmap_GetBuffer(bitmap)))
                    canvas.DrawImageUnscaled(image, x, y);
            }
            finally { FPDFBitmap_Destroy(bitmap); }
        }
        finally { FPDF_ClosePage(page); }
    }

    /// <summary>
    /// Like RenderMany, but adds target width, grayscale and resume support, and writes each page
    /// through a .part file. Resume indices are 1-based positions in the list, not page numbers.
    /// </summary>
    public static void RenderManyWithWidth(string input, string password, IList<int> pages, IList<string> outputs,
        int targetWidth, double dpi, string format, int quality, CancellationToken token, Action<string> add,
        Action<int,string> progress, ImageGroupResume resume = null, bool grayscale = false) {
        // The lists must pair one to one; otherwise nothing is rendered.
        if (pages==null||outputs==null||pages.Count!=outputs.Count) throw new ArgumentException("导出页码与输出数量不一致。");
        lock (Gate) using (Document d = new Document(input,password)) {
            for (int i=0;i<pages.Count;i++) {
                if (resume != null && resume.IsComplete(i+1)) {
                    resume.SkippedOutput();
                    if(progress!=null)progress((i+1)*100/pages.Count,"沿用已完成第 "+pages[i]+" 页");
                    continue;
                }
                token.ThrowIfCancellationRequested();
                string temporary=Path.Combine(Path.GetDirectoryName(outputs[i]),".img-"+Guid.NewGuid().ToString("N")+".part");
                try {
                    // This uses the overload with the default size limits and no fitting, so an
                    // oversized page throws.
                    RenderLoaded(d.Handle,pages[i],temporary,targetWidth,dpi,format,quality,token,grayscale);
                    token.ThrowIfCancellationRequested();
                    File.Move(temporary,outputs[i]);
                    if(add!=null)add(outputs[i]);
                    if (resume != null) resume.RecordComplete(i+1, outputs[i]);
                    if(progress!=null)progress((i+1)*100/pages.Count,"导出第 "+pages[i]+" 页");
                } finally {
                    try { if(File.Exists(temporary))File.Delete(temporary); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }
    }

    /// <summary>
    /// Renders one planned group, scaled down to fit targetWidth × targetHeight, as a PNG. If
    /// anything fails before the end, including cancellation, the partly written output is deleted.
    /// </summary>
    internal static void RenderLongImagePreview(string input, string password, IList<int> pages,
        PdfLongImageSettings settings, int groupNumber, int targetWidth, int targetHeight, string output, CancellationToken token) {
        bool finished = false;
        try {
            token.ThrowIfCancellationRequested();
            lock (Gate) using (Document document = new Document(input, password)) {
                PdfLongImagePlan plan = ReadLongImagePlan(document.Handle, pages, settings, token);
                // The plan is rebuilt from the current settings, so a group number from an older
                // plan may no longer exist.
                if (groupNumber < 1 || groupNumber > plan.Groups.Count) throw new ArgumentException("预览分组已变化，请重新生成效果。");
                PdfLongImageGroup group = plan.Groups[groupNumber - 1];
                // The scale is never above 1. A 1200×6000 group with a 400×800 target gets min(1,
                // 0.333, 0.133) = 0.133 and becomes a 160×800 preview.
                double scale = Math.Min(1, Math.Min((double)targetWidth/group.Width, (double)targetHeight/group.Height));
                int width = Math.Max(1, (int)Math.Ceiling(group.Width * scale));
                int height = Math.Max(1, (int)Math.Ceiling(group.Height * scale));
                using (Bitmap canvas = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                using (Graphics graphics = Graphics.FromImage(canvas)) {
                    graphics.Clear(settings.Background);
                    int y = settings.Margin;
                    for (int index = 0; index < group.Pages.Count; index++) {
                        token.ThrowIfCancellationRequested();
                        // The gap is added before every page after the first, which is the same
                        // spacing RenderLongImages uses.
                        if(index>0)y+=settings.Gap;
                        PdfLongImagePage original = group.Pages[index];
                        PdfLongImagePage scaled = new PdfLongImagePage { Number=original.Number,
                            Width=Math.Max(1,(int)Math.Round(original.Width*scale)),
                            Height=Math.Max(1,(int)Math.Round(original.Height*scale)) };
                        // Positions are kept in full-size pixels and scaled only when drawing, so
                        // rounding errors do not build up down a long group.
                        DrawLongImagePage(document.Handle, scaled, graphics,
                            (int)Math.Round((group.Width-original.Width)*scale/2), (int)Math.Round(y*scale),
                            settings.Background, token);
                        y += original.Height;
                    }
                    token.ThrowIfCancellationRequested();
                    using (FileStream file=new FileStream(output,FileMode.CreateNew,FileAccess.Write,FileShare.None))canvas.Save(file,ImageFormat.Png);
                }
                token.ThrowIfCancellationRequested();
                finished = true;
            }
        } finally {
            // finished becomes true only after the PNG is written and the final cancellation check
            // passes.
            if (!finished) {
                try { if (File.Exists(output)) File.Delete(output); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Classifies each selected page without changing the document. A page becomes a candidate only
    /// if the document has no form, its text layer could be counted and is empty, and its rendered
    /// ink share is at most maximumInkPercent. Every page still gets a report, whether it is a
    /// candidate or not.
    /// </summary>
    internal static List<Dictionary<string,object>> CheckBlankPages(string input, string password,
        IList<int> selected, int threshold, double maximumInkPercent, CancellationToken token,
        Action<int,string> progress) {
        if (selected == null || selected.Count == 0) throw new ArgumentException("请指定需要检查的页面。");
        List<Dictionary<string,object>> reports = new List<Dictionary<string,object>>();
        lock (Gate) using (Document document = new Document(input, password)) {
            // The form type is a property of the whole document, so it excludes every page from
            // candidacy.
            bool formFields = FPDF_GetFormType(document.Handle) > 0;
            int total = FPDF_GetPageCount(document.Handle);
            int completed = 0;
            foreach (int number in selected) {
                token.ThrowIfCancellationRequested();
                if (number < 1 || number > total) throw new ArgumentException("空白页检查页码超出范围。");
                IntPtr page = LoadPage(document.Handle, number - 1);
                try {
                    bool hasText = false, textKnown = false;
                    IntPtr textPage = FPDFText_LoadPage(page);
                    if (textPage != IntPtr.Zero) {
                        try {
                            int characters = FPDFText_CountChars(textPage);
                            // A negative count means the text state is unknown, which keeps the
                            // page out of candidacy.
                            textKnown = characters >= 0; hasText = characters > 0;
                        }
                        finally { FPDFText_ClosePage(textPage); }
                    }
                    double width = FPDF_GetPageWidth(page), height = FPDF_GetPageHeight(page);
                    if (!Finite(width) || !Finite(height) || width <= 0 || height <= 0)
                        throw new InvalidDataException("第 " + number + " 页的页面尺寸无效。");
                    // The render is at most 4/3 px per point, with each edge at most 1800 px and
                    // at most 2.4 million pixels. A 595×842 pt page keeps 4/3 and is checked at
                    // 794×1123 px.
                    double scale = Math.Min(4.0/3.0, Math.Min(1800/width, 1800/height));
                    scale = Math.Min(scale, Math.Sqrt(2400000 / width / height));
                    int pixelWidth = Math.Max(1,(int)Math.Ceiling(width*scale)), pixelHeight = Math.Max(1,(int)Math.Ceiling(height*scale));
                    IntPtr bitmap = FPDFBitmap_Create(pixelWidth,pixelHeight,1);
                    if (bitmap == IntPtr.Zero) throw new InvalidOperationException("空白页检查内存不足。");
                    long ink;
                    try {
                        FPDFBitmap_FillRect(bitmap,0,0,pixelWidth,pixelHeight,0xFFFFFFFFu);
                        FPDF_RenderPageBitmap(bitmap,page,0,0,pixelWidth,pixelHeight,0,1|2);
                        token.ThrowIfCancellationRequested();
                        IntPtr buffer=FPDFBitmap_GetBuffer(bitmap);int stride=FPDFBitmap_GetStride(bitmap);
                        // The stride must cover four bytes per pixel, or the row copies below
                        // would read outside each row.
                        if(buffer==IntPtr.Zero||stride<pixelWidth*4)throw new InvalidDataException("空白页检查图像缓冲区无效。");
                        byte[] row=new byte[pixelWidth*4];ink=0;
                        // Rows are copied one at a time, so only one row of managed memory is
                        // used. Cancellation is checked every 32 rows.
                        for(int y=0;y<pixelHeight;y++){if((y&31)==0)token.ThrowIfCancellationRequested();Marshal.Copy(new IntPtr(buffer.ToInt64()+(long)y*stride),row,0,row.Length);ink+=CountBlankCheckInk(row,pixelWidth,threshold);}
                    } finally { FPDFBitmap_Destroy(bitmap); }
                    // The ink share is a percentage of all rendered pixels.
                    double percent = ink*100.0/((long)pixelWidth*pixelHeight);
                    bool candidate = !formFields && textKnown && !hasText && percent <= maximumInkPercent;
                    // Reasons are chosen in priority order: forms, then unknown text, then text,
                    // then the ink result.
                    string state = formFields ? "含交互表单，排除自动候选" :
                        !textKnown ? "文字层状态不明，保留" :
                        hasText ? "含文字层，保留" :
                        candidate ? "近白页面，需人工复核" : "检测到可见内容，保留";
                    reports.Add(new Dictionary<string,object>{{"page",number},{"candidate",candidate},{"inkPercent",percent},{"hasText",hasText},{"textKnown",textKnown},{"hasForm",formFields},{"reason",state}});
                } finally { FPDF_ClosePage(page); }
                completed++;
                if (progress != null) progress(completed*100/selected.Count,"检查第 "+number+" 页");
            }
        }
        return reports;
    }

    /// <summary>
    /// Counts the pixels in one BGRA row that have any colour channel below threshold; the alpha
    /// byte is ignored. With threshold 245, a pixel of 250, 250, 240 counts as ink. The threshold
    /// must be between 200 and 254.
    /// </summary>
    internal static long CountBlankCheckInk(byte[] row, int width, int threshold) {
        if (row == null || width < 1 || (long)width*4 > row.Length || threshold < 200 || threshold > 254)
            throw new ArgumentException("空白页像素检查参数无效。");
        long ink = 0;
        for (int x = 0; x < width; x++) {
            int offset = x * 4;
            if (row[offset] < threshold || row[offset + 1] < threshold || row[offset + 2] < threshold) ink++;
        }
        return ink;
    }

    /// <summary>
    /// Computes two crop boxes per page by cutting a virtual 1,000,000 × 1,000,000 device square at
    /// the ratio and mapping each part back to page coordinates. The split is left/right when
    /// leftRight is set, otherwise top/bottom in device order. reverse swaps the two boxes.
    /// Documents with forms are refused.
    /// </summary>
    internal static Dictionary<int,AutoCropBox[]> SpreadPageBoxes(string input, string password,
        IList<int> selected, bool leftRight, double ratio, bool reverse, CancellationToken token) {
        if (selected == null || selected.Count == 0 || !Finite(ratio) || ratio < 0.1 || ratio > 0.9)
            throw new ArgumentException("双页切分参数无效。");
        Dictionary<int,AutoCropBox[]> result = new Dictionary<int,AutoCropBox[]>();
        lock (Gate) using (Document document = new Document(input, password)) {
            if (FPDF_GetFormType(document.Handle) > 0)
                throw new InvalidOperationException("此 PDF 含交互表单，请先固化表单后再切分页面，原文件未修改。");
            int total = FPDF_GetPageCount(document.Handle);
            foreach (int number in selected) {
                token.ThrowIfCancellationRequested();
                if (number < 1 || number > total) throw new ArgumentException("双页切分页码超出范围。");
                IntPtr page = LoadPage(document.Handle, number-1);
                try {
                    const int full = 1000000;
                    // A ratio of 0.4 gives cut = 400,000, so the first part covers 40% of the
                    // device width or height.
                    int cut = (int)Math.Round(full * ratio);
                    AutoCropBox first = leftRight ? AutoCropDeviceBox(page,full,full,0,0,cut,full) : AutoCropDeviceBox(page,full,full,0,0,full,cut);
                    AutoCropBox second = leftRight ? AutoCropDeviceBox(page,full,full,cut,0,full,full) : AutoCropDeviceBox(page,full,full,0,cut,full,full);
                    if (!ValidAutoCropBox(first) || !ValidAutoCropBox(second))
                        throw new InvalidDataException("第 " + number + " 页的切分范围过小或坐标无效。");
                    // Keyed by page number. A page selected twice gets the same boxes again.
                    result[number] = reverse ? new AutoCropBox[]{second,first} : new AutoCropBox[]{first,second};
                } finally { FPDF_ClosePage(page); }
            }
        }
        return result;
    }

    // The pages keyed by number get these crop boxes (the halves of SpreadPageBoxes); the document is saved to output.
    internal static void SetCropBoxes(string input, string password, string output, IDictionary<int,AutoCropBox> boxes, CancellationToken token) {
        // Each key is a 1-based page whose crop box is replaced in memory. The whole document is
        // then saved to output.
        lock (Gate) using (Document document = new Document(input, password)) {
            foreach (KeyValuePair<int,AutoCropBox> pair in boxes) {
                token.ThrowIfCancellationRequested();
                IntPtr page = LoadPage(document.Handle, pair.Key - 1);
                try { FPDFPage_SetCropBox(page, (float)pair.Value.Left, (float)pair.Value.Bottom, (float)pair.Value.Right, (float)pair.Value.Top); }
                finally { FPDF_ClosePage(page); }
            }
            Save(document.Handle, output);
        }
    }

    /// <summary>
    /// Analyses the selected pages in ascending order and builds a crop plan for each page with
    /// reliable content. With uniform set, the plans are evened out across pages. Crop boxes that
    /// move inward by more than 0.25 unit on any side are applied. Output is saved only when at
    /// least one page changed, and the report counts changed, unchanged and blank or uncertain
    /// pages.
    /// </summary>
    internal static AutoCropReport AutoCropDocument(string input, string password, string output, ISet<int> selected,
        double margin, int threshold, bool uniform, CancellationToken token, Action<int,string> progress,
        IDictionary<int,double> pageUserUnits = null) {
        if (selected == null || selected.Count == 0) throw new ArgumentException("请指定需要自动裁边的页面。");
        if (!Finite(margin) || margin < 0 || margin > 200 || threshold < 200 || threshold > 254)
            throw new ArgumentException("自动裁边参数超出范围。");
        AutoCropReport report = new AutoCropReport();
        lock (Gate) using (Document document = new Document(input, password)) {
            token.ThrowIfCancellationRequested();
            int formType=FPDF_GetFormType(document.Handle);
            if(formType>0)throw new InvalidOperationException("此 PDF 包含交互表单，自动裁边无法可靠判断动态字段边界。请先将表单固化后再裁边，原文件未修改。");
            int count = FPDF_GetPageCount(document.Handle);
            // Every page number is checked before any analysis, so a bad selection fails without
            // partial work.
            if (selected.Any(page => page < 1 || page > count)) throw new ArgumentException("自动裁边页码超出范围。");
            List<AutoCropPlan> plans = new List<AutoCropPlan>();
            int analysed = 0;
            foreach (int number in selected.OrderBy(page => page)) {
                token.ThrowIfCancellationRequested();
                IntPtr page = LoadPage(document.Handle, number-1);
                try {
                    double pageUnit=1;
                    // Without pageUserUnits every page uses unit 1. When the map is given, every
                    // selected page must have an entry in (0, 75000].
                    if(pageUserUnits!=null&&!pageUserUnits.TryGetValue(number,out pageUnit))
                        throw new ArgumentException("自动裁边页面单位缺失，未生成结果。");
                    if(!Finite(pageUnit)||pageUnit<=0||pageUnit>75000)
                        throw new ArgumentException("自动裁边页面单位无效，未生成结果。");
                    AutoCropPlan plan;
                    if (TryAnalyzeAutoCrop(page, margin, threshold, pageUnit, token, out plan)) { plan.Page=number; plans.Add(plan); }
                    else report.BlankOrUncertain++;
                } finally { FPDF_ClosePage(page); }
                analysed++;
                // Analysis fills 0–85% of the progress: with four pages it reports 21, 42, 63 and
                // 85.
                if (progress != null) progress(analysed * 85 / selected.Count, "分析第 " + number + " 页白边");
            }
	            // Must run before the apply loop, because it replaces each plan's Proposed box.
	            if (uniform && plans.Count>0) ApplyUniformAutoCrop(document.Handle,plans,token);
	            foreach (AutoCropPlan plan in plans) {
	                token.ThrowIfCancellationRequested();
		                if (!AutoCropChanges(plan.Original, plan.Proposed)) { report.Unchanged++; continue; }
	                IntPtr page = LoadPage(document.Handle,plan.Page-1);
	                try { AutoCropBox p=plan.Proposed;FPDFPage_SetCropBox(page,(float)p.Left,(float)p.Bottom,(float)p.Right,(float)p.Top);report.Changed++;}
	                finally { FPDF_ClosePage(page); }
	            }
            token.ThrowIfCancellationRequested();
            // When nothing changed, no output file is created; the final progress message says the
            // original crop range was kept.
            if (report.Changed > 0) Save(document.Handle, output);
            token.ThrowIfCancellationRequested();
            if (progress != null) progress(100, report.Changed > 0 ? "自动裁边完成" : "保留原裁剪范围");
        }
        return report;
    }

    /// <summary>
    /// Renders the page at up to 4/3 px per page unit times the user unit, within 1800 px per edge
    /// and 2.4 million pixels. It finds the inked bounds and widens them by the margin converted to
    /// pixels. The pixel box is mapped to page coordinates and clamped to the current visible area.
    /// It returns false for invalid sizes, unreliable bounds or boxes that are too small.
    /// </summary>
    static bool TryAnalyzeAutoCrop(IntPtr page, double margin, int threshold, double unit, CancellationToken token, out AutoCropPlan plan) {
        plan = null;
        double pageWidth=FPDF_GetPageWidth(page),pageHeight=FPDF_GetPageHeight(page);
        if(!Finite(pageWidth)||!Finite(pageHeight)||pageWidth<=0||pageHeight<=0)return false;
        double displayWidth=pageWidth*unit,displayHeight=pageHeight*unit;
        if(!Finite(displayWidth)||!Finite(displayHeight))return false;
        // The user unit raises the pixel density per page unit: with unit 2, the first term is 8/3
        // px per unit before the caps apply.
        double scale=Math.Min(4.0/3.0*unit,Math.Min(1800/pageWidth,1800/pageHeight));
        scale=Math.Min(scale,Math.Sqrt(2400000/pageWidth/pageHeight));
        int width=Math.Max(1,(int)Math.Ceiling(pageWidth*scale)),height=Math.Max(1,(int)Math.Ceiling(pageHeight*scale));
        // The box of the whole render, mapped to page coordinates, serves as the current visible
        // area that proposals are clamped to.
        AutoCropBox original=AutoCropDeviceBox(page,width,height,0,0,width,height);
        if(!ValidAutoCropBox(original))return false;
        IntPtr bitmap=FPDFBitmap_Create(width,height,1);
        if(bitmap==IntPtr.Zero)throw new InvalidOperationException("自动裁边分析内存不足，请减少本批页数。");
        try{
            FPDFBitmap_FillRect(bitmap,0,0,width,height,0xFFFFFFFFu);
            FPDF_RenderPageBitmap(bitmap,page,0,0,width,height,0,1|2);
            token.ThrowIfCancellationRequested();
            IntPtr buffer=FPDFBitmap_GetBuffer(bitmap);int stride=FPDFBitmap_GetStride(bitmap);
            if(buffer==IntPtr.Zero||stride<width*4)throw new InvalidOperationException("自动裁边图像缓冲区无效。");
            AutoCropPixelBounds bounds=new AutoCropPixelBounds();byte[]row=new byte[width*4];
            for(int y=0;y<height;y++){if((y&31)==0)token.ThrowIfCancellationRequested();Marshal.Copy(new IntPtr(buffer.ToInt64()+(long)y*stride),row,0,row.Length);bounds.IncludeBgraRow(row,width,y,threshold);}
            if(!bounds.IsReliable)return false;
            // The margin is in display units and becomes pixels through displayWidth: with 794 px
            // over 595 units, 18 units is about 24 px, so an ink edge at 100 gives floor(100 − 2 −
            // 24.02) = 73.
            int left=(int)Math.Floor(Math.Max(0,bounds.Left-2-margin/displayWidth*width)),top=(int)Math.Floor(Math.Max(0,bounds.Top-2-margin/displayHeight*height));
            // The right and bottom edges get 3 px of slack against 2 px on the left and top. An
            // ink edge at 700 gives ceil(min(794, 727.02)) = 728.
            int right=(int)Math.Ceiling(Math.Min(width,bounds.Right+3+margin/displayWidth*width)),bottom=(int)Math.Ceiling(Math.Min(height,bounds.Bottom+3+margin/displayHeight*height));
            // Clamping keeps the proposed crop inside the original box, so auto-crop can only
            // shrink the visible area.
            AutoCropBox proposed=ClampAutoCropBox(AutoCropDeviceBox(page,width,height,left,top,right,bottom),original);
            if(!ValidAutoCropBox(proposed))return false;
            plan=new AutoCropPlan{
                Original=original,
                Proposed=proposed,
                PixelWidth=width,
                PixelHeight=height,
                Left=left,
                Top=top,
                Right=right,
                Bottom=bottom,
                DisplayWidth=displayWidth,
                DisplayHeight=displayHeight
            };
            return true;
        }finally{FPDFBitmap_Destroy(bitmap);}
    }

    /// <summary>
    /// Maps all four corners of a device rectangle to page coordinates and takes their minimum and
    /// maximum. This gives an ordered box even though device y grows downward while page y grows
    /// upward. It returns null if any corner fails to map or maps to a non-finite value.
    /// </summary>
    static AutoCropBox AutoCropDeviceBox(IntPtr page,int width,int height,int left,int top,int right,int bottom){double minX=double.PositiveInfinity,minY=double.PositiveInfinity,maxX=double.NegativeInfinity,maxY=double.NegativeInfinity;foreach(int[] point in new[]{new[]{left,top},new[]{right,top},new[]{left,bottom},new[]{right,bottom}}){double x,y;if(FPDF_DeviceToPage(page,0,0,width,height,0,point[0],point[1],out x,out y)==0||!Finite(x)||!Finite(y))return null;minX=Math.Min(minX,x);minY=Math.Min(minY,y);maxX=Math.Max(maxX,x);maxY=Math.Max(maxY,y);}return new AutoCropBox{Left=minX,Bottom=minY,Right=maxX,Top=maxY};}

    /// <summary>
    /// Turns each plan's pixel insets into display units and takes the smallest inset on each side
    /// across all plans. No page then loses content. If page A's left inset is 37 units and page
    /// B's is 22, both are cut 22 units in.
    /// </summary>
    static void ApplyUniformAutoCrop(IntPtr document,IList<AutoCropPlan>plans,CancellationToken token){
        double left=plans.Min(plan=>plan.Left*plan.DisplayWidth/plan.PixelWidth);
        double top=plans.Min(plan=>plan.Top*plan.DisplayHeight/plan.PixelHeight);
        // The right and bottom insets are measured from the far edges: pixel extent minus the crop
        // edge.
        double right=plans.Min(plan=>(plan.PixelWidth-plan.Right)*plan.DisplayWidth/plan.PixelWidth);
        double bottom=plans.Min(plan=>(plan.PixelHeight-plan.Bottom)*plan.DisplayHeight/plan.PixelHeight);
        foreach(AutoCropPlan plan in plans){
            token.ThrowIfCancellationRequested();
            IntPtr page=LoadPage(document,plan.Page-1);
            try{
                // Floor keeps each re-converted inset at or below the common one. Rounding can
                // therefore widen the crop, never cut into content.
                int l=(int)Math.Floor(left*plan.PixelWidth/plan.DisplayWidth);
                int t=(int)Math.Floor(top*plan.PixelHeight/plan.DisplayHeight);
                int r=plan.PixelWidth-(int)Math.Floor(right*plan.PixelWidth/plan.DisplayWidth);
                int b=plan.PixelHeight-(int)Math.Floor(bottom*plan.PixelHeight/plan.DisplayHeight);
                AutoCropBox uniform=ClampAutoCropBox(AutoCropDeviceBox(page,plan.PixelWidth,plan.PixelHeight,l,t,r,b),plan.Original);
                // Throws rather than skipping, so the uniform result covers all pages or none.
                if(!ValidAutoCropBox(uniform))throw new InvalidOperationException("统一裁边的页面坐标转换失败，未生成结果。");
                plan.Proposed=uniform;
            }finally{FPDF_ClosePage(page);}
        }
    }

    /// <summary>
    /// Returns the intersection of the two boxes, and null when either input is null, which
    /// ValidAutoCropBox then rejects.
    /// </summary>
    static AutoCropBox ClampAutoCropBox(AutoCropBox box,AutoCropBox original){
        if(box==null||original==null)return null;
        return new AutoCropBox{
            Left=Math.Max(original.Left,box.Left),
            Bottom=Math.Max(original.Bottom,box.Bottom),
            Right=Math.Min(original.Right,box.Right),
            Top=Math.Min(original.Top,box.Top)
        };
    }

    /// <summary>
    /// True when any side moves inward by more than 0.25 unit. After clamping, no side can move
    /// outward, so only inward moves are tested.
    /// </summary>
    static bool AutoCropChanges(AutoCropBox original,AutoCropBox proposed){
        return proposed.Left-original.Left>0.25||proposed.Bottom-original.Bottom>0.25||original.Right-proposed.Right>0.25||original.Top-proposed.Top>0.25;
    }

    /// <summary>
    /// Rejects null boxes, non-finite coordinates and boxes whose width or height is at most 1
    /// unit.
    /// </summary>
    static bool ValidAutoCropBox(AutoCropBox box){
        return box!=null&&Finite(box.Left)&&Finite(box.Bottom)&&Finite(box.Right)&&Finite(box.Top)&&
            box.Width>1&&box.Height>1;
    }

    /// <summary>
    /// Finite here means neither NaN nor infinite.
    /// </summary>
    static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}

    /// <summary>
    /// Collects the geometry of every page for image watermarking: the media box, the crop box
    /// clipped to the media box, the trim box (or the crop box when there is none) and the
    /// quarter-turn rotation. Every box is passed through PdfImageOverlayLayer.ValidateBox. The
    /// document must have between 1 and 200,000 pages.
    /// </summary>
    internal static List<PdfImageOverlayPage> ImageOverlayGeometry(string input, string password, CancellationToken token) {
        lock (Gate) using (Document document = new Document(input, password)) {
            int count = FPDF_GetPageCount(document.Handle);
            if (count < 1 || count > 200000) throw new ArgumentException("图片水印需要 1 至 200000 页的 PDF。");
            List<PdfImageOverlayPage> pages = new List<PdfImageOverlayPage>();
            for (int index=0; index<count; index++) {
                token.ThrowIfCancellationRequested();
                IntPtr page = LoadPage(document.Handle,index);
                try {
                    float l,b,r,t;
                    // A page without a media box is an error here, unlike GetSize, which falls
                    // back to the page size.
                    if (FPDFPage_GetMediaBox(page,out l,out b,out r,out t)==0)
                        throw new ArgumentException("第 "+(index+1)+" 页没有有效的纸张边界。");
                    PdfImageOverlayPage geometry=new PdfImageOverlayPage{
                        Media=new[]{l,b,r,t},Rotation=FPDFPage_GetRotation(page)
                    };
                    // A missing crop box falls back to the media box.
                    if(FPDFPage_GetCropBox(page,out l,out b,out r,out t)==0){l=geometry.Media[0];b=geometry.Media[1];r=geometry.Media[2];t=geometry.Media[3];}
                    float[] crop=new[]{l,b,r,t};
                    // The crop box is clipped to the media box: a crop of −10, 0, 620, 800 inside
                    // a media box of 0, 0, 612, 792 becomes 0, 0, 612, 792.
                    geometry.Crop=new[]{Math.Max(crop[0],geometry.Media[0]),Math.Max(crop[1],geometry.Media[1]),
                        Math.Min(crop[2],geometry.Media[2]),Math.Min(crop[3],geometry.Media[3])};
                    geometry.HasTrim=FPDFPage_GetTrimBox(page,out l,out b,out r,out t)!=0;
	            // Without a trim box, Trim takes the crop box as read, before clipping to the
	            // media box.
	            geometry.Trim=geometry.HasTrim?new[]{l,b,r,t}:crop;
                    PdfImageOverlayLayer.ValidateBox(geometry.Media);PdfImageOverlayLayer.ValidateBox(geometry.Crop);PdfImageOverlayLayer.ValidateBox(geometry.Trim);
                    // Rotation must be 0–3 quarter turns; any other value stops the whole scan.
                    if(geometry.Rotation<0||geometry.Rotation>3)throw new ArgumentException("第 "+(index+1)+" 页的旋转信息无效。");

                    pages.Add(geometry);
                } finally { FPDF_ClosePage(page); }
            }
            return pages;
        }
    }
}
}
