/*
 * Builds a directory named after the content of the scan worker and its native dependencies, fills
 * it with verified copies, and returns the worker executable's path. Ensure reads the embedded
 * worker and its config, collects the OpenCvSharp libraries beside stableHelper and any runtime
 * files found under aiRoot, and hashes them into a sorted name-and-digest token. Each file is then
 * published into a subfolder of root/scan-worker named from a prefix of that token's SHA-256.
 * Publish copies through a verified temporary file and tolerates a concurrent identical publish,
 * while NoLinks rejects reparse points along each path. ScanAiResources forwards its operations to
 * one shared model resource store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PdfWorkbench
{
    /// <summary>
    /// Content-addresses the worker program and its exact native dependencies.
    /// </summary>
    internal static class ScanWorkerResources
    {
        /// <summary>
        /// Any change in a file's bytes changes the token and therefore the directory, so an
        /// existing directory is reused only for identical content. Cancellation is checked between
        /// files and during hashing and copying.
        /// </summary>
        internal static string Ensure(string root, string stableHelper, string aiRoot, CancellationToken cancellation)
        {
            // Sorted maps keep the token's order fixed regardless of listing order, and Add throws
            // on a duplicate name.
            var exact = new SortedDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in new[] { "PdfScanWorker.exe", "PdfScanWorker.exe.config" })
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PdfWorkbench.ScanWorker." + name))
            {
                // A missing resource, or one larger than 2097152 bytes, stops the launch before
                // anything is written.
                if (stream == null || stream.Length > 2097152) throw new InvalidDataException("缺少新版扫描处理程序，请更新 PDF 工作台。");
                using (var copy = new MemoryStream()) { stream.CopyTo(copy); exact.Add(name, copy.ToArray()); }
            }
            // OpenCvSharp and its native libraries are published into the same
            // content-addressed directory as the helper.
            var directory = Path.GetDirectoryName(stableHelper);
            var sources = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // These six libraries are not checked for existence here, so a missing one fails when
            // it is hashed below.
            foreach (var name in new[] { "OpenCvSharp.dll", "OpenCvSharpExtern.dll", "System.Buffers.dll", "System.Memory.dll", "System.Numerics.Vectors.dll", "System.Runtime.CompilerServices.Unsafe.dll" })
                sources.Add(name, Path.Combine(directory, name));
            // These files are added only if present, so whether they exist under aiRoot changes
            // the token and the directory.
            if (!String.IsNullOrWhiteSpace(aiRoot)) foreach (var name in new[] { "Microsoft.ML.OnnxRuntime.dll", "onnxruntime.dll", "onnxruntime_providers_shared.dll", "msvcp140.dll", "msvcp140_1.dll", "vcruntime140.dll", "vcruntime140_1.dll" })
                {
                    var source = Path.Combine(aiRoot, name);
                    if (File.Exists(Io(source))) sources.Add(name, source);
                }
            var token = new StringBuilder();
            // Each entry contributes "name:lowercase-hex-sha256" followed by a newline.
            foreach (var item in exact) token.Append(item.Key).Append(':').Append(Hash(item.Value)).Append('\n');
            var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in sources)
            {
                cancellation.ThrowIfCancellationRequested(); NoLinks(item.Value);
                var digest = HashFile(item.Value, cancellation); hashes[item.Key] = digest; token.Append(item.Key).Append(':').Append(digest).Append('\n');
            }
            // Keeping 24 hex characters uses the first 96 bits of the token's digest as the
            // directory name.
            var final = Path.GetFullPath(Path.Combine(root, "scan-worker", Hash(Encoding.UTF8.GetBytes(token.ToString())).Substring(0, 24)));
            // Checked again after creation, so nothing is written into a directory that is, or
            // sits under, a reparse point.
            NoLinks(final); Directory.CreateDirectory(Io(final)); NoLinks(final);
            foreach (var item in exact) Publish(final, item.Key, item.Value, null, Hash(item.Value), cancellation);
            foreach (var item in sources) Publish(final, item.Key, null, item.Value, hashes[item.Key], cancellation);
            return Path.Combine(final, "PdfScanWorker.exe");
        }
        /// <summary>
        /// Only one of bytes or source is used: bytes when non-null, otherwise the file at source
        /// is streamed. expected is the lowercase hex SHA-256 that the published file must have.
        /// </summary>
        private static void Publish(string directory, string name, byte[] bytes, string source, string expected, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested(); var target = Path.Combine(directory, name); NoLinks(target);
            if (File.Exists(Io(target)))
            {
                // A file that already matches is left untouched, which lets repeated launches
                // reuse the directory without copying.
                if (HashFile(target, cancellation) == expected) return;
                // A same-path replacement may be stale and locked, unlike the content-addressed directory.
                cancellation.ThrowIfCancellationRequested();
                // The mismatching file is renamed aside under a unique name instead of deleted. If
                // the rename throws an IOException, the file is reported as in use.
                try { File.Move(Io(target), Io(target + ".invalid-" + Guid.NewGuid().ToString("N"))); }
                catch (IOException) { throw new IOException("新版扫描程序缓存损坏且正被占用，请结束扫描修正并关闭工作台后重试。"); }
            }
            // A unique .part name opened with CreateNew keeps concurrent launches from writing
            // into each other's temporary file.
            var part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                using (var output = new FileStream(Io(part), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    if (bytes != null) output.Write(bytes, 0, bytes.Length);
                    else using (var input = new FileStream(Io(source), FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            byte[] buffer = new byte[65536]; int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) != 0) { cancellation.ThrowIfCancellationRequested(); output.Write(buffer, 0, count); }
                        }
                }
                // The copy is hashed again before the move, so target only receives content that
                // matches expected.
                if (HashFile(part, cancellation) != expected) throw new InvalidDataException("扫描程序资源复制校验失败。");
                cancellation.ThrowIfCancellationRequested(); NoLinks(target);
                try { File.Move(Io(part), Io(target)); }
                catch (IOException)
                {
                    // Another launch published the identical verified file concurrently.
                    if (!File.Exists(Io(target)) || HashFile(target, cancellation) != expected) throw;
                }
            }
            finally { if (File.Exists(Io(part))) File.Delete(Io(part)); }
        }
        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) { return Hex(sha.ComputeHash(bytes)); } }
        /// <summary>
        /// Streams in 64 KiB blocks so large native libraries are never read whole, and checks
        /// cancellation after each block.
        /// </summary>
        private static string HashFile(string file, CancellationToken cancellation)
        {
            using (var input = new FileStream(Io(file), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                var buffer = new byte[65536]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0) { cancellation.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, count, null, 0); }
                sha.TransformFinalBlock(new byte[0], 0, 0); return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// A 32-byte SHA-256 becomes 64 lowercase characters with the separators removed, the form
        /// every digest comparison here uses.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        private static string Io(string path) { return QuickSession.IoPath(path); }
        /// <summary>
        /// Throws if the path itself exists and is a reparse point, or if any existing ancestor
        /// directory is one. Ancestors that do not exist yet are skipped.
        /// </summary>
        private static void NoLinks(string path)
        {
            var full = new FileInfo(Path.GetFullPath(path));
            if ((File.Exists(Io(path)) || Directory.Exists(Io(path))) && (File.GetAttributes(Io(path)) & FileAttributes.ReparsePoint) != 0) throw new IOException("扫描程序路径不能使用重解析点。");
            for (var current = full.Directory; current != null; current = current.Parent) if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("扫描程序目录不能使用重解析点。");
        }
    }
    public static class ScanAiResources
    {
        /// <summary>
        /// Built once from a lock resource name, the "scan-ai" folder name and the list of eight
        /// required files. Every public method below forwards to this shared instance.
        /// </summary>
        private static readonly ScanModelResourceStore Store = new ScanModelResourceStore("PdfWorkbench.ScanAi.resources.lock.json", "scan-ai", "scanAi", "智能四角定位", "onnxruntime.dll", new[] { "Microsoft.ML.OnnxRuntime.dll", "onnxruntime.dll", "onnxruntime_providers_shared.dll", "models/lc100.onnx", "msvcp140.dll", "msvcp140_1.dll", "vcruntime140.dll", "vcruntime140_1.dll" }, Dependencies.DownloadScanAiArchive);
        public static string Ensure(string root, string source, CancellationToken cancellation, Action<string, int> progress) { return Store.Ensure(root, source, cancellation, progress); }
        public static string Find(string root) { return Store.Find(root); }
        public static Dictionary<string, object> GetStatus(string root) { return Store.GetStatus(root); }
        public static string Import(string root, string zip, CancellationToken cancellation, Action<string, int> progress) { return Store.Import(root, zip, cancellation, progress); }
        public static void SetLocal(string root, string path, CancellationToken cancellation) { Store.SetLocal(root, path, cancellation); }
        public static string Remove(string root, CancellationToken cancellation) { return Store.Remove(root, cancellation); }
    }
}
