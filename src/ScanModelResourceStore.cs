/*
 * Installs, finds and removes a pinned set of scan-model files under a per-component dependencies
 * folder, checking every file against a JSON manifest embedded in the assembly. Pin loads and
 * validates that manifest once and caches it, and every public method calls it first and then
 * resolves the folder through Base. Ensure and Import both end in Install, which extracts a
 * verified zip into a staging directory, hashes each file, writes a marker and moves the stage to
 * a folder named after the version. SetLocal can instead record an outside directory in a pointer
 * file, which Ensure and Find check before the managed copy. Methods that change the folder hold a
 * named mutex derived from the folder path, and paths are checked for reparse points along the
 * way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    /// <summary>
    /// Holds one component's settings; the manifest is read lazily and the download is delegated,
    /// so constructing an instance touches neither the disk nor the network.
    /// </summary>
    internal sealed class ScanModelResourceStore
    {
        /// <summary>
        /// Shape of the embedded manifest; the lowercase property names match the JSON keys that
        /// JavaScriptSerializer fills, and every field is range-checked in Pin before use.
        /// </summary>
        internal sealed class Package
        {
            public int schemaVersion { get; set; }
            public string version { get; set; }
            public string archiveName { get; set; }
            /// <summary>
            /// Exact length the archive file must have, accepted from 1 up to 268435456 bytes (256
            /// MiB); VerifyArchive compares it before hashing.
            /// </summary>
            public long archiveBytes { get; set; }
            /// <summary>
            /// Hex SHA-256 of the whole archive; it also names the cached download and is the exact
            /// text of the installed marker.
            /// </summary>
            public string sha256 { get; set; }
            /// <summary>
            /// Must equal the sum of every files[].bytes, at most 536870912; Install also caps the
            /// running extracted total with it.
            /// </summary>
            public long expandedBytes { get; set; }
            /// <summary>
            /// Between 3 and 500 entries with paths unique regardless of case.
            /// </summary>
            public FilePin[] files { get; set; }
        }

        internal sealed class FilePin
        {
            /// <summary>
            /// Forward-slash relative path used both as the zip entry name and the installed
            /// location, checked by SafeRelative.
            /// </summary>
            public string path { get; set; }
            /// <summary>
            /// Accepted from 0 up to 134217728 bytes per file.
            /// </summary>
            public long bytes { get; set; }
            public string sha256 { get; set; }
        }

        /// <summary>
        /// Written into a managed install with the archive hash as its only text; VerifyDirectory
        /// in managed mode requires it, and it is the one extra file tolerated beside the manifest
        /// files.
        /// </summary>
        private const string Marker = ".scan-model-installed.json";
        /// <summary>
        /// JSON file in the base folder holding a "path" key for an outside resource directory;
        /// when it exists it takes priority over the managed copy in Ensure and Find.
        /// </summary>
        private const string LocalPointer = "local-path.json";
        private readonly string resourceName;
        private readonly string dependencyDirectory;
        private readonly string componentId;
        private readonly string componentName;
        /// <summary>
        /// Relative path of the primary file; SetLocal uses its file name and its depth to walk
        /// from a selected file up to the resource root.
        /// </summary>
        private readonly string localFile;
        /// <summary>
        /// Paths Pin insists the manifest lists, compared case-insensitively.
        /// </summary>
        private readonly string[] requiredFiles;
        private readonly Download download;
        /// <summary>
        /// Cached manifest, assigned only after every check passes, so a failed load is retried on
        /// the next call.
        /// </summary>
        private Package pinned;
        /// <summary>
        /// Guards the pinned cache within this process only; cross-process exclusion comes from the
        /// mutex made by Gate.
        /// </summary>
        private readonly object ManifestGate = new object();

        /// <summary>
        /// Called with the share URL, a destination file, the expected byte count, a progress
        /// callback and the token; Ensure verifies the file afterwards whatever the delegate does.
        /// </summary>
        internal delegate void Download(string share, string destination, long bytes,
            Action<string, int> progress, CancellationToken cancellation);

        /// <summary>
        /// Arguments are stored without checks; a manifest missing any entry of files fails later
        /// in Pin.
        /// </summary>
        internal ScanModelResourceStore(
            string resource,
            string directory,
            string id,
            string name,
            string primaryFile,
            string[] files,
            Download downloader)
        {
            resourceName = resource;
            dependencyDirectory = directory;
            componentId = id;
            componentName = name;
            localFile = primaryFile;
            requiredFiles = files;
            download = downloader;
        }

        /// <summary>
        /// Returns the cached manifest or loads, validates and caches it under the lock, so
        /// concurrent first calls parse it once.
        /// </summary>
        private Package Pin()
        {
            lock (ManifestGate)
            {
                if (pinned != null) return pinned;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // A missing embedded resource is reported as InvalidDataException like every
                    // other manifest fault.
                    if (stream == null)
                        throw new InvalidDataException("工作程序缺少智能扫描组件版本清单，请更新 PDF 工作台。");
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        // Limits the JSON text to 1 MiB and nesting to 16 levels.
                        JavaScriptSerializer serializer =
                            new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 16 };
                        Package value = serializer.Deserialize<Package>(reader.ReadToEnd());
                        // archiveName must be a bare file name: Path.GetFileName of "a/b.zip"
                        // returns "b.zip", which differs, so any directory part is rejected.
                        if (value == null || value.schemaVersion != 1 || !SafeVersion(value.version) ||
                            !HashValid(value.sha256) || value.archiveBytes <= 0 ||
                            value.archiveBytes > 268435456 || value.expandedBytes <= 0 ||
                            value.expandedBytes > 536870912 || value.files == null || value.files.Length < 3 ||
                            value.files.Length > 500 || String.IsNullOrWhiteSpace(value.archiveName) ||
                            Path.GetFileName(value.archiveName) != value.archiveName)
                            throw new InvalidDataException("智能扫描组件版本清单无效。");
                        long expanded = 0;
                        // Case-insensitive so paths differing only in case count as duplicates,
                        // matching the case-insensitive lookups in Install and VerifyDirectory.
                        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (FilePin file in value.files)
                        {
                            if (file == null || !HashValid(file.sha256) || file.bytes < 0 ||
                                file.bytes > 134217728 || !seen.Add(file.path))
                                throw new InvalidDataException("智能扫描组件文件清单无效。");
                            // Called only for its exception; a path with "..", a backslash or a
                            // device name stops the load.
                            SafeRelative(file.path);
                            // For files of 10, 20 and 30 bytes this reaches 60, which
                            // expandedBytes must equal exactly.
                            expanded += file.bytes;
                        }
                        if (expanded != value.expandedBytes)
                            throw new InvalidDataException("智能扫描组件总长度无效。");
                        foreach (string required in requiredFiles)
                            if (!seen.Contains(required))
                                throw new InvalidDataException("智能扫描组件清单缺少必要文件：" + required);
                        // Cached only here, after the totals and required files have all passed.
                        pinned = value;
                    }
                }
                return pinned;
            }
        }

        /// <summary>
        /// Returns a directory that passed verification, trying in order the local pointer, an
        /// existing managed install, a cached archive and finally a download, with progress and
        /// cancellation passed through.
        /// </summary>
        public string Ensure(string root, string sourceUrl, CancellationToken cancellation,
            Action<string, int> progress)
        {
            Package item = Pin();
            string basePath = Base(root);
            cancellation.ThrowIfCancellationRequested();
            // The mutex name comes from the base path, so every instance and process in the
            // session using the same folder waits on the same gate.
            using (Mutex mutex = Gate(basePath))
            {
                Enter(mutex, cancellation);
                try
                {
                    // A pointer that exists but names a mismatching directory makes
                    // VerifyDirectory throw here; there is no fallback to the managed copy.
                    string local = LocalPath(basePath);
                    if (local != null)
                    {
                        VerifyDirectory(local, item, false, cancellation);
                        return local;
                    }

                    string installed = Child(basePath, item.version);
                    // A damaged install only returns false here; Install later moves it aside
                    // before placing the new copy.
                    if (Installed(installed, item, cancellation)) return Plain(installed);

                    Directory.CreateDirectory(basePath);
                    // Checked after creation because CreateDirectory succeeds on an existing link
                    // as well.
                    RejectLinks(basePath);
                    string downloads = Child(basePath, ".downloads");
                    Directory.CreateDirectory(downloads);
                    RejectLinks(downloads);
                    // The cache file is named by archive hash, so an archive of a different
                    // version is never taken for this one.
                    string archive = Child(downloads, item.sha256 + ".zip");
                    if (File.Exists(archive))
                    {
                        // A cached archive with the wrong length or hash is renamed aside with a
                        // random name, leaving the hash name free for a fresh download.
                        try { VerifyArchive(archive, item, cancellation); }
                        catch (InvalidDataException)
                        {
                            File.Move(archive, Child(downloads, "invalid-" + Guid.NewGuid().ToString("N") + ".zip"));
                        }
                    }
                    if (!File.Exists(archive))
                    {
                        if (String.IsNullOrWhiteSpace(sourceUrl))
                            throw new InvalidOperationException(
                                "智能扫描组件尚未配置下载地址。请在“设置 → 依赖组件”导入“" +
                                item.archiveName + "”，或待作者配置 WPS 分享后重试。");
                        // Each attempt writes to its own random .part name, so an interrupted
                        // download never occupies the cache name.
                        string part = Child(downloads, "scan-" + Guid.NewGuid().ToString("N") + ".part");
                        try
                        {
                            // The archive reaches its cache name only after the length and hash
                            // check passes.
                            download(sourceUrl, part, item.archiveBytes, progress, cancellation);
                            VerifyArchive(part, item, cancellation);
                            cancellation.ThrowIfCancellationRequested();
                            // Looks at the target path and its parents for links before the move.
                            RejectLinks(archive);
                            File.Move(part, archive);
                        }
                        finally { DeleteFile(part); }
                    }
                    // Install verifies the archive once more and returns the version folder.
                    return Install(basePath, archive, item, cancellation, progress);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Read-only lookup without the mutex that returns null when nothing usable is found;
        /// errors from reading the pointer file itself still propagate, and only verification
        /// failures of the pointed directory become null.
        /// </summary>
        public string Find(string root)
        {
            Package item = Pin();
            string basePath = Base(root);
            string local = LocalPath(basePath);
            if (local != null)
            {
                try { VerifyDirectory(local, item, false, CancellationToken.None); return local; }
                catch (InvalidDataException) { return null; }
                catch (IOException) { return null; }
                catch (UnauthorizedAccessException) { return null; }
            }
            // Reached only when no pointer file exists.
            string path = Child(basePath, item.version);
            if (!Installed(path, item, CancellationToken.None)) return null;
            return Plain(path);
        }

        /// <summary>
        /// Builds a dictionary describing install state for display, turning expected file-system
        /// and data errors into the error text instead of throwing.
        /// </summary>
        public Dictionary<string, object> GetStatus(string root)
        {
            Package item = Pin();
            string path = null;
            // Default text kept when nothing is installed and no exception occurs; it becomes
            // empty once a path is found.
            string error = "首次使用对应的智能扫描功能时才准备；也可导入离线包。";
            string basePath = null;
            bool local = false;
            try
            {
                // basePath is assigned inside the call so it stays null if Base throws, which
                // leaves archivePresent and managed false.
                local = LocalPath(basePath = Base(root)) != null;
                path = Find(root);
                if (path != null) error = "";
            }
            catch (Exception ex)
            {
                // Only these exception types become messages; any other exception is rethrown.
                if (!(ex is InvalidDataException || ex is IOException ||
                    ex is UnauthorizedAccessException || ex is ArgumentException)) throw;
                error = ex.Message;
            }
            bool archivePresent = basePath != null && File.Exists(
                Child(Child(basePath, ".downloads"), item.sha256 + ".zip"));
            // Only checks that the version folder exists, not that it passes verification.
            bool managed = basePath != null && Directory.Exists(Child(basePath, item.version));
            return new Dictionary<string, object>
            {
                { "id", componentId }, { "name", componentName }, { "version", item.version },
                { "installed", path != null }, { "path", path ?? "" }, { "local", local },
                { "managed", managed },
                { "canRemove", local || archivePresent || managed },
                { "error", error }, { "archiveBytes", item.archiveBytes },
                { "archiveName", item.archiveName }
            };
        }

        /// <summary>
        /// Installs from a user-supplied zip, which must match the pinned length and hash, and then
        /// drops any pointer so Find and Ensure pick up the managed copy.
        /// </summary>
        public string Import(string root, string zip, CancellationToken cancellation, Action<string, int> progress)
        {
            Package item = Pin();
            string basePath = Base(root);
            // Checked before taking the mutex, so a missing file fails without waiting.
            if (String.IsNullOrWhiteSpace(zip) || !File.Exists(zip))
                throw new FileNotFoundException("找不到智能扫描离线包。", zip);
            using (Mutex mutex = Gate(basePath))
            {
                Enter(mutex, cancellation);
                try
                {
                    string result = Install(basePath, Path.GetFullPath(zip), item, cancellation, progress);
                    // Uses the error-swallowing delete; if it fails the pointer stays and still
                    // takes priority over the fresh install.
                    DeleteFile(Child(basePath, LocalPointer));
                    return result;
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// An empty resourcePath clears the pointer; otherwise the directory is verified and
        /// recorded atomically as the new pointer.
        /// </summary>
        public void SetLocal(string root, string resourcePath, CancellationToken cancellation)
        {
            Package item = Pin();
            string basePath = Base(root);
            if (String.IsNullOrWhiteSpace(resourcePath))
            {
                using (Mutex mutex = Gate(basePath))
                {
                    Enter(mutex, cancellation);
                    // Unlike in Import, failure to delete the pointer here is reported to the
                    // caller.
                    try { DeleteRequiredFile(Child(basePath, LocalPointer)); }
                    finally { mutex.ReleaseMutex(); }
                }
                return;
            }
            if (!Path.IsPathRooted(resourcePath))
                throw new ArgumentException("请选择完整智能扫描资源目录或其中的模型/运行库文件。");
            string selected = Path.GetFullPath(resourcePath);
            string primaryName = Path.GetFileName(localFile);
            // If the user picked the primary file itself, walk up to the resource root: with
            // localFile "models/det/main.onnx" and "D:\res\models\det\main.onnx", the file's
            // directory is D:\res\models\det and two more steps give D:\res.
            if (String.Equals(Path.GetFileName(selected), primaryName, StringComparison.OrdinalIgnoreCase))
            {
                selected = Path.GetDirectoryName(selected);
                // Only the file name was compared, so the walk assumes the selected file sits at
                // the same depth as localFile.
                int up = localFile.Split('/').Length - 1;
                while (up-- > 0) selected = Path.GetDirectoryName(selected);
            }
            // Verified without the marker requirement, before taking the mutex, since the outside
            // directory is not under the managed folder; a marker file is still tolerated there.
            VerifyDirectory(selected, item, false, cancellation);
            using (Mutex mutex = Gate(basePath))
            {
                Enter(mutex, cancellation);
                try
                {
                    Directory.CreateDirectory(basePath);
                    RejectLinks(basePath);
                    var value = new Dictionary<string, string> { { "path", selected } };
                    // Written through a temporary file and replace, so readers of the pointer
                    // never see a half-written file.
                    AtomicText(Child(basePath, LocalPointer),
                        new JavaScriptSerializer().Serialize(value), cancellation);
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Deletes the managed version folder, the pointer and the cached archive, each only if
        /// present, and returns a confirmation message.
        /// </summary>
        public string Remove(string root, CancellationToken cancellation)
        {
            Package item = Pin();
            string basePath = Base(root);
            using (Mutex mutex = Gate(basePath))
            {
                Enter(mutex, cancellation);
                try
                {
                    string installed = Child(basePath, item.version);
                    if (Directory.Exists(installed))
                    {
                        // The install must pass full verification before anything is deleted; a
                        // mismatching folder throws and leaves the pointer and archive in place
                        // too.
                        VerifyDirectory(installed, item, true, cancellation);
                        foreach (FilePin file in item.files)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            // Only manifest files and the marker are deleted; RemoveEmptyTree then
                            // removes directories that became empty.
                            DeleteRequiredFile(Child(installed, file.path));
                        }
                        DeleteRequiredFile(Child(installed, Marker));
                        RemoveEmptyTree(installed);
                    }
                    DeleteRequiredFile(Child(basePath, LocalPointer));
                    string archive = Child(Child(basePath, ".downloads"), item.sha256 + ".zip");
                    if (File.Exists(archive))
                    {
                        // A cached archive that no longer matches throws instead of being deleted.
                        VerifyArchive(archive, item, cancellation);
                        DeleteRequiredFile(archive);
                    }
                    return componentName + "已清理；外部本地资源、原图片和输出文件保留。";
                }
                finally { mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Extracts a verified archive into a random staging folder inside basePath, checks every
        /// entry against the manifest, then moves the stage into the version folder, returning that
        /// folder in plain form.
        /// </summary>
        private string Install(string basePath, string archive, Package item,
            CancellationToken cancellation, Action<string, int> progress)
        {
            VerifyArchive(archive, item, cancellation);
            Directory.CreateDirectory(basePath);
            RejectLinks(basePath);
            // Staging inside basePath keeps the stage on the same volume as the target for the
            // final Directory.Move.
            string stage = Child(basePath, ".stage-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            try
            {
                var expected = new Dictionary<string, FilePin>(StringComparer.OrdinalIgnoreCase);
                foreach (FilePin pin in item.files) expected.Add(pin.path, pin);
                var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long expanded = 0;
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // The entry count must equal the manifest count; with the uniqueness and
                    // membership checks below, each manifest file appears exactly once, so
                    // directory entries like "a/" fail SafeRelative on their empty last part.
                    if (zip.Entries.Count != item.files.Length)
                        throw new InvalidDataException("扫描离线包文件数量不符。");
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        SafeRelative(entry.FullName);
                        FilePin pin;
                        // Rejects duplicate or unlisted names, a declared length different from
                        // the pin, and entries whose external attributes have bit 0x400 set or
                        // whose upper 16 bits carry file-type value 0xA000.
                        if (!extracted.Add(entry.FullName) || !expected.TryGetValue(entry.FullName, out pin) ||
                            entry.Length != pin.bytes || (entry.ExternalAttributes & 0x400) != 0 ||
                            ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                            throw new InvalidDataException("扫描离线包含有未知、重复或无效文件。");
                        // Child keeps the output inside the stage even for odd entry names.
                        string output = Child(stage, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(output));
                        RejectLinks(output);
                        // CreateNew fails if the file already exists in the stage.
                        using (Stream input = entry.Open())
                        using (FileStream write = new FileStream(output, FileMode.CreateNew,
                            FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536];
                            long written = 0;
                            int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                cancellation.ThrowIfCancellationRequested();
                                written += count;
                                expanded += count;
                                // Counts the bytes actually decompressed, not the declared entry
                                // length, capping both the single file and the running total.
                                if (written > pin.bytes || expanded > item.expandedBytes)
                                    throw new InvalidDataException("智能扫描包解压大小超出清单。");
                                write.Write(buffer, 0, count);
                            }
                            // A stream shorter than the pinned size is rejected too.
                            if (written != pin.bytes)
                                throw new InvalidDataException("智能扫描组件文件解压不完整。");
                            // Flushed to disk before the file is reopened for hashing.
                            write.Flush(true);
                        }
                        if (!String.Equals(Digest(output, cancellation), pin.sha256, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("智能扫描组件文件摘要不匹配。");
                        // Integer progress from 75 toward 95: with 10 files, after the fifth 75 +
                        // 5 * 20 / 10 = 85 and after the last 95; 100 is reported once the folder
                        // is in place.
                        if (progress != null) progress("正在配置智能扫描组件…", 75 + extracted.Count * 20 / expected.Count);
                    }
                }
                if (expanded != item.expandedBytes)
                    throw new InvalidDataException("智能扫描组件总长度不符。");
                // The marker goes in before the verification because managed mode requires it.
                AtomicText(Child(stage, Marker), item.sha256, cancellation);
                // Re-verifies the whole stage, including that no extra file exists, before it can
                // replace anything.
                VerifyDirectory(stage, item, true, cancellation);
                string target = Child(basePath, item.version);
                string old = null;
                // If a valid copy already sits at the target, it is kept and the stage is
                // discarded in the finally block.
                if (Installed(target, item, cancellation)) return Plain(target);
                // An existing but failing target is moved aside rather than deleted, so it can be
                // restored if the next move fails.
                if (Directory.Exists(target))
                {
                    RejectLinks(target);
                    old = Child(basePath, ".invalid-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(target, old);
                }
                try
                {
                    cancellation.ThrowIfCancellationRequested();
                    Directory.Move(stage, target);
                }
                catch
                {
                    // Puts the old folder back only if the target slot is still empty.
                    if (old != null && !Directory.Exists(target)) Directory.Move(old, target);
                    throw;
                }
                // Best-effort cleanup; a folder that cannot be deleted remains under its .invalid-
                // name.
                if (old != null)
                    try { Directory.Delete(old, true); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                if (progress != null) progress("智能扫描组件已准备好", 100);
                return Plain(target);
            }
            finally
            {
                // The stage still exists only when the move did not happen; only manifest files
                // and the marker are deleted, then empty directories.
                if (Directory.Exists(stage))
                {
                    foreach (FilePin pin in item.files) DeleteFile(Child(stage, pin.path));
                    DeleteFile(Child(stage, Marker));
                    RemoveEmptyTree(stage);
                }
            }
        }

        /// <summary>
        /// Maps verification failures to false; cancellation still propagates as an exception.
        /// </summary>
        private static bool Installed(string directory, Package item, CancellationToken cancellation)
        {
            if (!Directory.Exists(directory)) return false;
            try { VerifyDirectory(directory, item, true, cancellation); return true; }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Checks that a directory holds exactly the manifest files with matching length and
        /// SHA-256, plus the marker when managed is true; the first mismatch throws.
        /// </summary>
        private static void VerifyDirectory(string directory, Package item,
            bool managed, CancellationToken cancellation)
        {
            // Long-path prefixed form so deep trees can be read on Windows.
            directory = Io(directory);
            RejectLinks(directory);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("智能扫描资源目录不存在。");
            if (managed)
            {
                string marker = Child(directory, Marker);
                RejectLinks(marker);
                // Marker content is compared exactly with ordinal equality, unlike file hashes
                // which ignore case; AtomicText writes it without a BOM so it holds exactly the
                // hash.
                if (!File.Exists(marker) || new FileInfo(marker).Length > 128 ||
                    File.ReadAllText(marker, Encoding.UTF8) != item.sha256)
                    throw new InvalidDataException("智能扫描组件安装标记与当前版本不一致。");
            }
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FilePin file in item.files)
            {
                cancellation.ThrowIfCancellationRequested();
                string path = Child(directory, file.path);
                RejectLinks(path);
                allowed.Add(path);
                // Length is checked first so a file of the wrong size is never hashed.
                if (!File.Exists(path) || new FileInfo(path).Length != file.bytes ||
                    !String.Equals(Digest(path, cancellation), file.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("智能扫描组件缺失或与锁定版本不符：" + file.path);
            }
            allowed.Add(Child(directory, Marker));
            // Any file found anywhere below the directory that is neither a manifest file nor the
            // marker fails verification; empty directories are not reported.
            foreach (string path in EnumerateFiles(directory))
                if (!allowed.Contains(path))
                    throw new InvalidDataException("智能扫描组件目录含有清单外文件：" + Path.GetFileName(path) + "。请选择原版完整资源目录。");
        }

        /// <summary>
        /// Lazily yields every file below a directory, depth first, checking each directory and
        /// file for links as it goes.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string directory)
        {
            RejectLinks(directory);
            foreach (string file in Directory.GetFiles(directory))
            {
                RejectLinks(file);
                yield return file;
            }
            foreach (string child in Directory.GetDirectories(directory))
                foreach (string file in EnumerateFiles(child))
                    yield return file;
        }

        /// <summary>
        /// Length first, then hash, so a file of the wrong size fails without being read.
        /// </summary>
        internal static void VerifyArchive(string archive, Package item, CancellationToken cancellation)
        {
            RejectLinks(archive);
            if (!File.Exists(archive) || new FileInfo(archive).Length != item.archiveBytes ||
                !String.Equals(Digest(archive, cancellation), item.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("智能扫描离线包长度或 SHA256 与当前版本不符，请选择“" + item.archiveName + "”。");
        }

        /// <summary>
        /// Returns the recorded outside directory in plain form, or null when no pointer file
        /// exists; an oversized or malformed pointer throws instead of being ignored.
        /// </summary>
        private string LocalPath(string basePath)
        {
            string pointer = Child(basePath, LocalPointer);
            if (!File.Exists(pointer)) return null;
            RejectLinks(pointer);
            // Pointer files above 32768 bytes are rejected unread.
            if (new FileInfo(pointer).Length > 32768) throw new InvalidDataException("扫描本地资源设置无效。");
            try
            {
                var value = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(pointer, Encoding.UTF8));
                string path;
                if (value == null || !value.TryGetValue("path", out path) ||
                    String.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path))
                    throw new InvalidDataException("智能扫描本地资源设置无效。");
                return Plain(Path.GetFullPath(path));
            }
            catch (ArgumentException ex)
            {
                throw new InvalidDataException("扫描本地资源设置损坏，未覆盖。", ex);
            }
        }

        /// <summary>
        /// Resolves root\dependencies\dependencyDirectory in long-path form; root must be a
        /// non-empty rooted path.
        /// </summary>
        private string Base(string root)
        {
            if (String.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
                throw new ArgumentException("智能扫描组件缺少有效的动作数据目录。");
            string value = Io(Path.Combine(Path.GetFullPath(root), "dependencies", dependencyDirectory));
            RejectLinks(value);
            return value;
        }

        /// <summary>
        /// Joins a forward-slash relative path to root and returns the full path, throwing if the
        /// result is not inside root.
        /// </summary>
        private static string Child(string root, string relative)
        {
            SafeRelative(relative);
            // The trailing separator stops a sibling like C:\base2 from passing a prefix check
            // against C:\base.
            string full = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string output = Path.GetFullPath(Path.Combine(full,
                relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!output.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("智能扫描组件路径超出管理目录。");
            return output;
        }

        /// <summary>
        /// Accepts only non-empty forward-slash paths with no leading slash and at most 2048
        /// characters, where each segment is a valid file name that is not "." or "..", does not
        /// end in a dot or space and is not a device name.
        /// </summary>
        private static void SafeRelative(string path)
        {
            if (String.IsNullOrWhiteSpace(path) || path.Length > 2048 || path.IndexOf('\\') >= 0 ||
                path.StartsWith("/", StringComparison.Ordinal))
                throw new InvalidDataException("智能扫描包文件路径无效。");
            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) ||
                    part.EndsWith(" ", StringComparison.Ordinal) ||
                    part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("智能扫描包文件路径无效。");
                // The stem is the text before the first dot: "nul.txt" gives NUL and "com1.bin"
                // gives COM1, both rejected, while "com10" has five characters and passes.
                string stem = part.Split('.')[0].ToUpperInvariant();
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CLOCK$" ||
                    (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && Char.IsDigit(stem[3])))
                    throw new InvalidDataException("智能扫描包文件路径含保留名称。");
            }
        }

        /// <summary>
        /// Allows letters, digits, '-', '_' and '.' up to 80 characters; "." and ".." are refused
        /// because the version becomes a folder name.
        /// </summary>
        private static bool SafeVersion(string value)
        {
            if (String.IsNullOrWhiteSpace(value) || value.Length > 80 || value == "." || value == "..") return false;
            foreach (char c in value)
                if (!Char.IsLetterOrDigit(c) && c != '-' && c != '_' && c != '.') return false;
            return true;
        }

        /// <summary>
        /// Exactly 64 hex digits in either case.
        /// </summary>
        private static bool HashValid(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Streams the file in 64 KiB blocks, checking cancellation between blocks, and returns
        /// lowercase hex.
        /// </summary>
        private static string Digest(string path, CancellationToken cancellation)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buffer = new byte[65536];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, null, 0);
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// The mutex name uses the SHA-256 of the uppercased plain path, so prefixed and plain
        /// forms or different casing of one folder share a mutex; "Local\" scopes it to the
        /// session.
        /// </summary>
        private static Mutex Gate(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string name = "Local\\PdfWorkbench.ScanModels." +
                    BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                        Plain(path).ToUpperInvariant()))).Replace("-", "");
                return new Mutex(false, name);
            }
        }

        /// <summary>
        /// Polls in 150 ms waits so a cancelled token is noticed while another holder keeps the
        /// mutex.
        /// </summary>
        private static void Enter(Mutex mutex, CancellationToken cancellation)
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                try { if (mutex.WaitOne(150)) return; }
                catch (AbandonedMutexException) { return; }
            }
        }

        /// <summary>
        /// Writes text to a uniquely named temporary file beside the target, then replaces or moves
        /// it into place, so the target never holds partial text.
        /// </summary>
        private static void AtomicText(string target, string text, CancellationToken cancellation)
        {
            RejectLinks(target);
            string file = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(file, text, new UTF8Encoding(false));
                cancellation.ThrowIfCancellationRequested();
                if (File.Exists(target)) File.Replace(file, target, null);
                else File.Move(file, target);
            }
            finally { DeleteFile(file); }
        }

        /// <summary>
        /// Best-effort delete that ignores I/O and access errors; an InvalidDataException from the
        /// link check is not caught.
        /// </summary>
        private static void DeleteFile(string path)
        {
            try { RejectLinks(path); if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Like DeleteFile but lets every error reach the caller; a missing file is not an error.
        /// </summary>
        private static void DeleteRequiredFile(string path)
        {
            RejectLinks(path);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Removes empty directories bottom-up; a directory that still holds files stays along with
        /// its parents.
        /// </summary>
        private static void RemoveEmptyTree(string directory)
        {
            RejectLinks(directory);
            foreach (string child in Directory.GetDirectories(directory)) RemoveEmptyTree(child);
            if (Directory.GetFiles(directory).Length == 0 && Directory.GetDirectories(directory).Length == 0)
                Directory.Delete(directory, false);
        }

        /// <summary>
        /// Walks from path up to its root and throws if any existing component carries the
        /// reparse-point attribute; components that do not exist are skipped.
        /// </summary>
        private static void RejectLinks(string path)
        {
            for (string sample = path; !String.IsNullOrWhiteSpace(sample); sample = Path.GetDirectoryName(sample))
            {
                if ((File.Exists(sample) || Directory.Exists(sample)) &&
                    ((File.GetAttributes(sample) & FileAttributes.ReparsePoint) != 0))
                    throw new InvalidDataException("智能扫描组件路径不能经过链接或重解析点。");
                string parent = Path.GetDirectoryName(sample);
                // Stops when GetDirectoryName returns the same path; at a root it returns null,
                // which also ends the loop.
                if (String.Equals(parent, sample, StringComparison.OrdinalIgnoreCase)) break;
            }
        }

        /// <summary>
        /// On Windows turns a full path into long-path form: C:\x becomes \\?\C:\x and
        /// \\server\share\x becomes \\?\UNC\server\share\x; already prefixed paths and other
        /// platforms are returned unchanged.
        /// </summary>
        private static string Io(string path)
        {
            path = Path.GetFullPath(path);
            if (Path.DirectorySeparatorChar == '/') return path;
            if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
            return path.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
        }

        /// <summary>
        /// Reverses Io for returned values: \\?\UNC\server\share becomes \\server\share and
        /// \\?\C:\x becomes C:\x.
        /// </summary>
        private static string Plain(string path)
        {
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path.Substring(4) : path;
        }
    }
}
