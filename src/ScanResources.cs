/*
 * Keeps a pinned set of scan-worker files under root\dependencies\scan. A manifest embedded in the
 * assembly fixes the version, the archive hash and size, and each file's path, size and SHA-256,
 * and the public entry points check what is on disk against it. Ensure, Import, SetLocal and
 * Remove take a named mutex derived from the base path, while Find and GetStatus read without it.
 * A zip reaches the version folder only through Install, which verifies the archive, extracts into
 * a fresh staging directory under size limits, rehashes each file, writes a marker holding the
 * archive hash and then moves the staged folder into place. A separate pointer file can redirect
 * lookups to an external directory, which is verified file by file but needs no marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench {
    public static class ScanResources {
        private const string ResourceName = "PdfWorkbench.Scan.resources.lock.json";
        /// <summary>
        /// A staged install writes this file last, and its content must equal the archive SHA-256.
        /// A managed directory without it, or with a different hash in it, counts as not installed.
        /// </summary>
        private const string Marker = ".scan-installed.json";
        /// <summary>
        /// Pointer file in the base directory holding a JSON object with a path to an external
        /// PdfScanWorker.exe. While it exists, Ensure and Find use that location instead of the
        /// managed copy.
        /// </summary>
        private const string LocalPointer = "scan-local-path.json";
        private static readonly object ManifestGate = new object();
        /// <summary>
        /// Cached only after every check in Pin passes, so a failed load leaves it null and the
        /// next call tries again.
        /// </summary>
        private static Package pinned;

        // 首次读取后只保留内存中的已校验副本。不读取运行时可篡改目录中的第二份清单。
        private static Package Pin() {
            lock (ManifestGate) {
                if (pinned != null) return pinned;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)) {
                    if (stream == null) throw new InvalidDataException("工作程序缺少扫描组件版本清单，请更新 PDF 工作台。");
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true)) {
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 16 };
                        var value = serializer.Deserialize<Package>(reader.ReadToEnd());
                        // Limits: the archive is at most 268435456 bytes (256 MiB), the expanded
                        // total at most 536870912 (512 MiB), and there are 3 to 500 entries. The
                        // archive name must be a bare file name. The version must pass SafeVersion
                        // because it becomes a directory name under the base path.
                        if (value == null || value.schemaVersion != 1 || !SafeVersion(value.version) ||
                            !HashValid(value.sha256) || value.archiveBytes <= 0 || value.archiveBytes > 268435456 ||
                            value.expandedBytes <= 0 || value.expandedBytes > 536870912 || value.files == null ||
                            value.files.Length < 3 || value.files.Length > 500 || string.IsNullOrWhiteSpace(value.archiveName) ||
                            Path.GetFileName(value.archiveName) != value.archiveName)
                            throw new InvalidDataException("扫描组件版本清单无效。");
                        // Paths are compared without regard to case, so two entries that differ
                        // only in case count as duplicates.
                        long total = 0; var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var file in value.files) {
                            if (file == null || !HashValid(file.sha256) || file.bytes < 0 || file.bytes > 134217728 || !paths.Add(file.path))
                                throw new InvalidDataException("扫描组件文件清单无效。");
                            // SafeRelative throws for anything other than a plain forward-slash
                            // relative path, so every manifest path can later go through Child
                            // without leaving its root.
                            SafeRelative(file.path); total += file.bytes;
                        }
                        // The declared expanded size must equal the exact sum of the file sizes;
                        // for example, files of 10, 20 and 30 bytes need expandedBytes of 60. All
                        // four named files must be present, so in practice at least four entries
                        // are needed even though the lower bound is three.
                        if (total != value.expandedBytes || !paths.Contains("PdfScanWorker.exe") ||
                            !paths.Contains("PdfScanWorker.exe.config") || !paths.Contains("OpenCvSharp.dll") ||
                            !paths.Contains("OpenCvSharpExtern.dll"))
                            throw new InvalidDataException("扫描组件清单缺少必要文件。");
                        pinned = value;
                        return pinned;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a usable PdfScanWorker.exe path, in this order: an external pointer wins
        /// outright, and a failing external directory throws instead of falling back. Next comes a
        /// verified managed install, then a cached archive named by its hash, and last a fresh
        /// download from sourceUrl. Everything after Enter runs under the per-base mutex.
        /// </summary>
        public static string Ensure(string root, string sourceUrl, CancellationToken cancellation, Action<string, int> progress) {
            Package item = Pin();
            string basePath = Base(root);
            cancellation.ThrowIfCancellationRequested();
            using (var gate = Gate(basePath)) {
                Enter(gate, cancellation);
                try {
                    string local = LocalPath(basePath);
                    // With managed set to false the external directory needs no marker, but it
                    // must hold exactly the manifest files.
                    if (local != null) { VerifyDirectory(Path.GetDirectoryName(local), item, false, cancellation); return local; }
                    string current = Child(basePath, item.version);
                    if (Installed(current, item, cancellation)) return Plain(Child(current, "PdfScanWorker.exe"));
                    Directory.CreateDirectory(basePath); RejectLinks(basePath);
                    string downloads = Child(basePath, ".downloads");
                    Directory.CreateDirectory(downloads); RejectLinks(downloads);
                    string archive = Child(downloads, item.sha256 + ".zip");
                    // A cached archive that fails the length or hash check is renamed with an
                    // invalid- prefix. This frees the hash-named slot for a new download.
                    if (File.Exists(archive)) {
                        try { VerifyArchive(archive, item, cancellation); }
                        catch (InvalidDataException) { File.Move(archive, Child(downloads, "invalid-" + Guid.NewGuid().ToString("N") + ".zip")); }
                    }
                    if (!File.Exists(archive)) {
                        if (string.IsNullOrWhiteSpace(sourceUrl))
                            throw new InvalidOperationException("扫描增强组件尚未配置下载地址。请在“设置 → 依赖组件”导入“" + item.archiveName + "”，或待作者配置 WPS 分享后重试。");
                        // The download goes to a uniquely named .part file and takes the
                        // hash-named slot only after VerifyArchive passes, so that name never
                        // holds an unchecked file. The finally block removes the partial file if a
                        // step throws; after a successful move that file no longer exists.
                        string partial = Child(downloads, "scan-" + Guid.NewGuid().ToString("N") + ".part");
                        try {
                            Dependencies.DownloadScanArchive(sourceUrl, partial, item.archiveBytes, progress, cancellation);
                            VerifyArchive(partial, item, cancellation); cancellation.ThrowIfCancellationRequested();
                            RejectLinks(archive); File.Move(partial, archive);
                        } finally { DeleteFile(partial); }
                    }
                    return Install(basePath, archive, item, cancellation, progress);
                } finally { gate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Reads without the mutex and writes nothing. When a pointer exists it decides the result:
        /// a failing external directory yields null, and the managed copy is not consulted. Errors
        /// while reading the pointer itself propagate.
        /// </summary>
        public static string Find(string root) {
            Package item = Pin();
            string basePath = Base(root);
            string local = LocalPath(basePath);
            if (local != null) {
                try { VerifyDirectory(Path.GetDirectoryName(local), item, false, CancellationToken.None); return local; }
                catch (InvalidDataException) { }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                return null;
            }
            string directory = Child(basePath, item.version);
            return Installed(directory, item, CancellationToken.None) ? Plain(Child(directory, "PdfScanWorker.exe")) : null;
        }

        public static Dictionary<string, object> GetStatus(string root) {
            Package item = Pin();
            // The default error text stands when nothing is installed and nothing throws. It is
            // cleared only once Find returns a path.
            string path = null, error = "首次使用扫描增强时才下载；也可导入离线包。", basePath = null; bool local = false;
            try {
                // basePath is assigned inside this expression. If Base throws, basePath stays
                // null, and the archive and managed flags below both report false.
                local = LocalPath(basePath = Base(root)) != null;
                path = Find(root);
                if (path != null) error = "";
            } catch (Exception exception) {
                // Only file, data, access and argument errors become a status message; any other
                // exception is rethrown.
                if (!(exception is InvalidDataException) && !(exception is IOException) &&
                    !(exception is UnauthorizedAccessException) && !(exception is ArgumentException)) throw;
                error = exception.Message;
            }
            bool archive = basePath != null && File.Exists(Child(Child(basePath, ".downloads"), item.sha256 + ".zip"));
            // This flag only checks that the version folder exists, while the installed flag
            // reflects full verification.
            bool managed = basePath != null && Directory.Exists(Child(basePath, item.version));
            return new Dictionary<string, object> {
                {"id","scan"}, {"name","扫描增强"}, {"version",item.version}, {"installed",path != null}, {"path",path ?? ""},
                {"local",local}, {"managed",managed},
                {"canRemove",local || archive || managed}, {"error",error},
                {"archiveBytes",item.archiveBytes}, {"archiveName",item.archiveName}
            };
        }

        /// <summary>
        /// Installs from a user-chosen zip, which must match the pinned archive length and hash
        /// exactly. It then deletes the pointer so that later lookups use the managed copy.
        /// </summary>
        public static string Import(string root, string zip, CancellationToken cancellation, Action<string, int> progress) {
            Package item = Pin();
            string basePath = Base(root);
            if (string.IsNullOrWhiteSpace(zip) || !File.Exists(zip)) throw new FileNotFoundException("找不到扫描增强离线包。", zip);
            using (var gate = Gate(basePath)) {
                Enter(gate, cancellation);
                try {
                    string path = Install(basePath, Path.GetFullPath(zip), item, cancellation, progress);
                    DeleteFile(Child(basePath, LocalPointer));
                    return path;
                } finally { gate.ReleaseMutex(); }
            }
        }

        public static void SetLocal(string root, string helperExe, CancellationToken cancellation) {
            Package item = Pin();
            string basePath = Base(root);
            // An empty helperExe clears the pointer. Unlike DeleteFile, DeleteRequiredFile lets
            // delete errors reach the caller.
            if (string.IsNullOrWhiteSpace(helperExe)) {
                using (var gate = Gate(basePath)) { Enter(gate, cancellation); try { DeleteRequiredFile(Child(basePath, LocalPointer)); } finally { gate.ReleaseMutex(); } }
                return;
            }
            if (string.IsNullOrWhiteSpace(helperExe) || !Path.IsPathRooted(helperExe) ||
                !string.Equals(Path.GetFileName(helperExe), "PdfScanWorker.exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("请选择完整扫描资源目录中的 PdfScanWorker.exe。");
            string full = Path.GetFullPath(helperExe);
            // This hashes every manifest file in the chosen directory before the mutex is taken;
            // only writing the pointer is serialized.
            VerifyDirectory(Path.GetDirectoryName(full), item, false, cancellation);
            using (var gate = Gate(basePath)) {
                Enter(gate, cancellation);
                try {
                    Directory.CreateDirectory(basePath); RejectLinks(basePath);
                    AtomicText(Child(basePath, LocalPointer), new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "path", full } }), cancellation);
                } finally { gate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Deletes the listed files, the marker, directories left empty, the pointer and the
        /// hash-named archive. The version folder is verified first, so a modified or extended
        /// install throws before anything in it is deleted. External directories, invalid- archives
        /// and leftover staging folders are not touched here.
        /// </summary>
        public static string Remove(string root, CancellationToken cancellation) {
            Package item = Pin();
            string basePath = Base(root);
            using (var gate = Gate(basePath)) {
                Enter(gate, cancellation);
                try {
                    string current = Child(basePath, item.version);
                    if (Directory.Exists(current)) {
                        VerifyDirectory(current, item, true, cancellation);
                        foreach (var file in item.files) { cancellation.ThrowIfCancellationRequested(); DeleteRequiredFile(Child(current, file.path)); }
                        DeleteRequiredFile(Child(current, Marker));
                        RemoveEmptyTree(current);
                    }
                    DeleteRequiredFile(Child(basePath, LocalPointer));
                    string archive = Child(Child(basePath, ".downloads"), item.sha256 + ".zip");
                    // A cached archive is deleted only if it still matches. A mismatching one
                    // makes VerifyArchive throw after the install and the pointer are already
                    // gone.
                    if (File.Exists(archive)) { VerifyArchive(archive, item, cancellation); DeleteRequiredFile(archive); }
                    return "扫描组件已清理；外部本地资源、原图片和输出文件保留。";
                } finally { gate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Both callers hold the base-path mutex while this runs. Each entry is checked against the
        /// manifest before, during and after copying into .stage-&lt;guid&gt;, and only then does
        /// the staged folder replace the version directory.
        /// </summary>
        private static string Install(string basePath, string archive, Package item, CancellationToken cancellation, Action<string, int> progress) {
            VerifyArchive(archive, item, cancellation);
            Directory.CreateDirectory(basePath); RejectLinks(basePath);
            string staging = Child(basePath, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try {
                var entries = new Dictionary<string, FilePin>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in item.files) entries.Add(file.path, file);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long expanded = 0;
                using (var zipArchive = ZipFile.OpenRead(archive)) {
                    // The entry count must match the manifest, and together with the duplicate
                    // check below this means each listed file appears exactly once.
                    if (zipArchive.Entries.Count != item.files.Length) throw new InvalidDataException("扫描离线包文件数量不符。");
                    foreach (var entry in zipArchive.Entries) {
                        cancellation.ThrowIfCancellationRequested();
                        SafeRelative(entry.FullName);
                        FilePin pin;
                        // Rejects an entry that repeats, is not listed, or declares a length other
                        // than its pin. It also rejects an entry whose external attributes carry
                        // the reparse-point bit in the low word or a Unix symbolic-link mode in
                        // the high word.
                        if (!seen.Add(entry.FullName) || !entries.TryGetValue(entry.FullName, out pin) || entry.Length != pin.bytes ||
                            (entry.ExternalAttributes & 0x400) != 0 || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                            throw new InvalidDataException("扫描离线包含有未知、重复或无效文件。");
                        string target = Child(staging, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        RejectLinks(target);
                        // CreateNew fails if the target already exists, so extraction never
                        // overwrites a file.
                        using (Stream source = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[65536]; long written = 0; int count;
                            while ((count = source.Read(buffer, 0, buffer.Length)) != 0) {
                                cancellation.ThrowIfCancellationRequested();
                                // Counting the bytes actually read, rather than trusting
                                // entry.Length, keeps a file within its pin and the total within
                                // expandedBytes. For example, with a 1000-byte pin, the read that
                                // takes written to 1001 throws before anything is written.
                                written += count; expanded += count;
                                if (written > pin.bytes || expanded > item.expandedBytes) throw new InvalidDataException("扫描包解压大小超出清单。");
                                output.Write(buffer, 0, count);
                            }
                            if (written != pin.bytes) throw new InvalidDataException("扫描组件文件解压不完整。");
                            // Flush(true) pushes the data to disk before the file is hashed again.
                            output.Flush(true);
                        }
                        if (!string.Equals(Digest(target, cancellation), pin.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("扫描组件文件摘要不匹配。");
                        // Extraction progress runs from 75 to 95; for example, after 3 of 10
                        // entries the value is 75 + 60 / 10 = 81 with integer division.
                        if (progress != null) progress("正在配置扫描增强组件…", 75 + seen.Count * 20 / entries.Count);
                    }
                }
                if (expanded != item.expandedBytes) throw new InvalidDataException("扫描组件总长度不符。");
                // The marker is written last, and the staged folder then gets the same managed
                // verification that Installed applies later.
                AtomicText(Child(staging, Marker), item.sha256, cancellation);
                VerifyDirectory(staging, item, true, cancellation);
                string final = Child(basePath, item.version), oldPath = null;
                // If a valid install appeared in the version folder meanwhile, it is kept and the
                // finally block discards the staged copy.
                if (Installed(final, item, cancellation)) return Plain(Child(final, "PdfScanWorker.exe"));
                // An existing but invalid version folder is moved to .invalid-<guid> to free the
                // name. If the next move fails, the catch moves the old folder back while the name
                // is still free, then rethrows.
                if (Directory.Exists(final)) {
                    RejectLinks(final); oldPath = Child(basePath, ".invalid-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(final, oldPath);
                }
                try { cancellation.ThrowIfCancellationRequested(); Directory.Move(staging, final); }
                catch { if (oldPath != null && !Directory.Exists(final)) Directory.Move(oldPath, final); throw; }
                // Deleting the old folder is best effort, and a leftover .invalid- folder does not
                // affect lookups.
                if (oldPath != null) try { Directory.Delete(oldPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                if (progress != null) progress("扫描增强组件已准备好", 100);
                return Plain(Child(final, "PdfScanWorker.exe"));
            } finally {
                // After a successful move the staging path is gone. Otherwise only the manifest
                // files and the marker are deleted, and directories are removed only once they are
                // empty.
                if (Directory.Exists(staging)) {
                    foreach (var file in item.files) DeleteFile(Child(staging, file.path));
                    DeleteFile(Child(staging, Marker)); RemoveEmptyTree(staging);
                }
            }
        }

        /// <summary>
        /// Returns false for a missing directory or for any data, IO or access error from
        /// verification; cancellation still throws.
        /// </summary>
        private static bool Installed(string directory, Package item, CancellationToken cancellation) {
            if (!Directory.Exists(directory)) return false;
            try { VerifyDirectory(directory, item, true, cancellation); return true; }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// With managed set to true, the marker must exist, be at most 128 bytes and hold exactly
        /// the manifest hash string. Every listed file must match its size and SHA-256, and no
        /// other file may exist except the marker. The first mismatch throws.
        /// </summary>
        private static void VerifyDirectory(string directory, Package item, bool managed, CancellationToken cancellation) {
            directory = Io(directory); RejectLinks(directory);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("扫描增强资源目录不存在。");
            if (managed) {
                string marker = Child(directory, Marker); RejectLinks(marker);
                if (!File.Exists(marker) || new FileInfo(marker).Length > 128 || File.ReadAllText(marker, Encoding.UTF8) != item.sha256)
                    throw new InvalidDataException("扫描组件安装标记与当前版本不一致。");
            }
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in item.files) {
                cancellation.ThrowIfCancellationRequested();
                string full = Child(directory, file.path); RejectLinks(full); expected.Add(full);
                // Size is compared before hashing, so a file of the wrong size fails without its
                // contents being read.
                if (!File.Exists(full) || new FileInfo(full).Length != file.bytes || !string.Equals(Digest(full, cancellation), file.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("扫描组件缺失或与锁定版本不符：" + file.path);
            }
            expected.Add(Child(directory, Marker));
            // Any unlisted file at any depth fails the check, so an external directory may hold
            // only the manifest files and, optionally, the marker.
            foreach (var present in EnumerateFiles(directory))
                if (!expected.Contains(present)) throw new InvalidDataException("扫描组件目录含有清单外文件：" + Path.GetFileName(present) + "。请选择原版完整资源目录。");
        }

        /// <summary>
        /// Recurses through subdirectories, running RejectLinks on each directory and file it
        /// yields, so a linked entry stops the walk with an exception.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string directory) {
            RejectLinks(directory);
            foreach (var file in Directory.GetFiles(directory)) { RejectLinks(file); yield return file; }
            foreach (var child in Directory.GetDirectories(directory)) foreach (var file in EnumerateFiles(child)) yield return file;
        }

        internal static void VerifyArchive(string archive, Package item, CancellationToken cancellation) {
            RejectLinks(archive);
            // Length is checked before the hash, so an archive of the wrong size is rejected
            // without being read.
            if (!File.Exists(archive) || new FileInfo(archive).Length != item.archiveBytes ||
                !string.Equals(Digest(archive, cancellation), item.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("扫描增强离线包长度或 SHA256 与当前版本不符，请选择“" + item.archiveName + "”。");
        }

        /// <summary>
        /// Returns null only when no pointer file exists. A pointer over 32768 bytes, a parse
        /// failure reported as ArgumentException, or a path that is not rooted or not named
        /// PdfScanWorker.exe throws InvalidDataException. The directory the pointer names is not
        /// checked here.
        /// </summary>
        private static string LocalPath(string basePath) {
            string file = Child(basePath, LocalPointer);
            if (!File.Exists(file)) return null;
            RejectLinks(file);
            if (new FileInfo(file).Length > 32768) throw new InvalidDataException("扫描本地资源设置无效。");
            try {
                var values = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(file, Encoding.UTF8));
                string path;
                if (values == null || !values.TryGetValue("path", out path) || string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) ||
                    !string.Equals(Path.GetFileName(path), "PdfScanWorker.exe", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("扫描本地资源设置无效。");
                return Plain(Path.GetFullPath(path));
            } catch (ArgumentException exception) { throw new InvalidDataException("扫描本地资源设置损坏，未覆盖。", exception); }
        }

        private static string Base(string root) {
            // root must be absolute, and the result is always root\dependencies\scan in Io form.
            if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root)) throw new ArgumentException("扫描组件缺少有效的动作数据目录。");
            string path = Io(Path.Combine(Path.GetFullPath(root), "dependencies", "scan"));
            RejectLinks(path);
            return path;
        }

        /// <summary>
        /// Joins a relative path under root and confirms the result still starts with root plus a
        /// separator. For example, C:\data\scan with 1.0/bin/a.dll gives
        /// C:\data\scan\1.0\bin\a.dll, and the trailing separator stops a sibling such as
        /// C:\data\scan2 from passing.
        /// </summary>
        private static string Child(string root, string relative) {
            SafeRelative(relative);
            string parent = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(parent, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("扫描组件路径超出管理目录。");
            return full;
        }

        /// <summary>
        /// Rejects backslashes, a leading slash, empty, . or .. segments, segments ending in a dot
        /// or space, and characters invalid in file names. It also rejects a Windows device name
        /// before the first dot: nul.txt and COM1.dll fail, while COM10 passes.
        /// </summary>
        private static void SafeRelative(string path) {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 2048 || path.IndexOf('\\') >= 0 || path.StartsWith("/", StringComparison.Ordinal)) throw new InvalidDataException("扫描包文件路径无效。");
            foreach (string part in path.Split('/')) {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("扫描包文件路径无效。");
                string device = part.Split('.')[0].ToUpperInvariant();
                if (device == "CON" || device == "PRN" || device == "AUX" || device == "NUL" || device == "CLOCK$" || (device.Length == 4 && (device.StartsWith("COM") || device.StartsWith("LPT")) && char.IsDigit(device[3])))
                    throw new InvalidDataException("扫描包文件路径含保留名称。");
            }
        }

        private static bool SafeVersion(string value) {
            // Allows letters, digits, hyphen, underscore and dot, up to 80 characters, and refuses
            // . and .. because the value becomes a directory name.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 80 || value == "." || value == "..") return false;
            foreach (char ch in value) if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '_' && ch != '.') return false;
            return true;
        }
        /// <summary>
        /// Requires exactly 64 hex digits in either case; other comparisons ignore case.
        /// </summary>
        private static bool HashValid(string value) { if (value == null || value.Length != 64) return false; foreach (char ch in value) if (!Uri.IsHexDigit(ch)) return false; return true; }
        /// <summary>
        /// Hashes in 64 KiB blocks, checking for cancellation between reads, and returns lowercase
        /// hex without separators.
        /// </summary>
        private static string Digest(string path, CancellationToken cancellation) {
            using (var hash = SHA256.Create()) using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var buffer = new byte[65536]; int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) != 0) { cancellation.ThrowIfCancellationRequested(); hash.TransformBlock(buffer, 0, count, null, 0); }
                hash.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// The name comes from the SHA-256 of the upper-cased plain path, so the same directory
        /// maps to one mutex regardless of case or the extended-length prefix. The Local\ prefix
        /// limits the mutex to the current session.
        /// </summary>
        private static Mutex Gate(string path) { using (var sha = SHA256.Create()) return new Mutex(false, "Local\\PdfWorkbench.Scan." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Plain(path).ToUpperInvariant()))).Replace("-", "")); }
        /// <summary>
        /// Waits in 150 ms slices so that cancellation is noticed while waiting. An
        /// AbandonedMutexException still grants ownership, so it counts as acquired; callers
        /// release the mutex in finally.
        /// </summary>
        private static void Enter(Mutex mutex, CancellationToken cancellation) {
            while (true) { cancellation.ThrowIfCancellationRequested(); try { if (mutex.WaitOne(150)) return; } catch (AbandonedMutexException) { return; } }
        }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark to a unique temp file beside the target, then
        /// replaces or moves it into place. The finally block deletes the temp file if a step left
        /// it behind.
        /// </summary>
        private static void AtomicText(string target, string text, CancellationToken cancellation) {
            RejectLinks(target); string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllText(temp, text, new UTF8Encoding(false)); cancellation.ThrowIfCancellationRequested(); if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); }
            finally { DeleteFile(temp); }
        }
        /// <summary>
        /// IO and access errors are swallowed, but a reparse point on the path still throws
        /// InvalidDataException.
        /// </summary>
        private static void DeleteFile(string path) { try { RejectLinks(path); if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        /// <summary>
        /// A missing file is not an error, but any delete failure propagates.
        /// </summary>
        private static void DeleteRequiredFile(string path) { RejectLinks(path); if (File.Exists(path)) File.Delete(path); }
        /// <summary>
        /// Works depth-first and deletes each directory only if it is empty after its children are
        /// pruned.
        /// </summary>
        private static void RemoveEmptyTree(string directory) { RejectLinks(directory); foreach (string child in Directory.GetDirectories(directory)) RemoveEmptyTree(child); if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0) Directory.Delete(directory, false); }
        /// <summary>
        /// Walks from the path up to its root and throws if any existing component is a reparse
        /// point. Components that do not exist yet are skipped, so the check works on targets
        /// before they are created.
        /// </summary>
        private static void RejectLinks(string path) { for (string current = path; !string.IsNullOrWhiteSpace(current); current = Path.GetDirectoryName(current)) { if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("扫描组件路径不能经过链接或重解析点。"); if (string.Equals(Path.GetDirectoryName(current), current, StringComparison.OrdinalIgnoreCase)) break; } }
        /// <summary>
        /// On Windows this adds the \\?\ extended-length prefix, or \\?\UNC\ for network paths;
        /// where the separator is '/' the full path is returned unchanged.
        /// </summary>
        private static string Io(string path) { path = Path.GetFullPath(path); if (Path.DirectorySeparatorChar == '/') return path; return path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path : (path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + path.Substring(2) : "\\\\?\\" + path); }
        /// <summary>
        /// Reverses Io for paths returned to callers or hashed into the mutex name; for example,
        /// \\?\UNC\server\share\x becomes \\server\share\x.
        /// </summary>
        private static string Plain(string path) { return path.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase) ? "\\\\" + path.Substring(8) : (path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path.Substring(4) : path); }

        /// <summary>
        /// Pin checks every field of the deserialized manifest before caching it.
        /// </summary>
        internal sealed class Package {
            public int schemaVersion { get; set; } public string version { get; set; } public string archiveName { get; set; } public long archiveBytes { get; set; }
            public string sha256 { get; set; } public long expandedBytes { get; set; } public FilePin[] files { get; set; }
        }
        internal sealed class FilePin { public string path { get; set; } public long bytes { get; set; } public string sha256 { get; set; } }
    }
}
