/*
 * Resolves each pinned component to a tool path. A user-set local file wins, then an unpacked copy
 * under the component's version folder. Only when neither exists does Ensure download the release
 * archive, check it and extract it. Pin parses the embedded lock once and caches it in a static
 * field, and lookups by id go through Pinned, so an id absent from the lock fails before any disk
 * work. Downloads and imports both pass through Install, which stages extraction beside the target
 * folder and moves it in only after the tool file is found. Ensure, SetLocalPath,
 * ImportOfflinePackage and RemoveConfiguredComponent hold the per-instance gate; FindTool and
 * GetStatus read without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    // Finds, downloads, imports and removes the program's components (qpdf, pdfcpu, pdfium) under <data root>/dependencies/.
    // The embedded dependencies.lock.json pins each component: its version, the tool file in its original release
    // archive, the archive's name, and (where the lock gives them) the archive's length and SHA-256, which are checked.
    // Downloads try the component's WPS share, then its public release; the environment setting
    // PDFWORKBENCH_DEPENDENCY_SOURCE, where set, replaces both with <source>/<archiveName>.
    internal sealed partial class Dependencies
    {
        /// <summary>
        /// One lock entry, filled by the serializer by property name, so the properties keep the
        /// lock file's lower-case keys. Install skips archiveBytes and sha256 when they are absent.
        /// </summary>
        internal sealed class Component
        {
            public string id { get; set; }
            public string name { get; set; }
            public string version { get; set; }
            public string tool { get; set; }
            public string archiveName { get; set; }
            /// <summary>
            /// Null skips the length check in Install, and Ensure then passes 0 to Fetch, which
            /// neither bounds the download nor rejects a short one.
            /// </summary>
            public long? archiveBytes { get; set; }
            /// <summary>
            /// Hex SHA-256 of the archive; an empty value skips the hash check.
            /// </summary>
            public string sha256 { get; set; }
            /// <summary>
            /// Tried before url; a blank value is dropped from the candidates.
            /// </summary>
            public string share { get; set; }
            public string url { get; set; }
        }

        private sealed class LockFile
        {
            public int schemaVersion { get; set; }
            public Component[] components { get; set; }
        }

        private const string SourceSetting = "PDFWORKBENCH_DEPENDENCY_SOURCE";
        /// <summary>
        /// Shared by every download. The infinite timeout keeps HttpClient's default time limit
        /// from cutting off large archives, so the CancellationToken passed to Fetch is the only
        /// way to stop a stalled transfer.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Filled by the first Pin call and reused afterwards; because it is static, instances with
        /// different data roots share it.
        /// </summary>
        private static Component[] pinned;
        private readonly string root;
        /// <summary>
        /// Serializes install, import, override and removal work within this instance only; another
        /// Dependencies over the same root has its own gate.
        /// </summary>
        private readonly object gate = new object();

        public Dependencies(string root)
        {
            this.root = root;
        }

        public string Ensure(string id, Action<string, int> progress, CancellationToken cancellation)
        {
            // Resolved before taking the lock, so an unknown id throws ArgumentException without
            // waiting behind another install.
            Component item = Pinned(id);
            lock (gate)
            {
                cancellation.ThrowIfCancellationRequested();
                // Checked again inside the lock, so a caller that waited while another thread
                // installed the same component returns that copy instead of downloading it again.
                string found = FindTool(id);
                if (found != null) return found;
                string source = Environment.GetEnvironmentVariable(SourceSetting);
                // The setting replaces both pinned sources: a source of mirror/ and the archive
                // name a b.zip become mirror/a%20b.zip, with TrimEnd avoiding a doubled slash.
                // Without the setting, share is tried before url.
                string[] sources = !string.IsNullOrWhiteSpace(source) ? new[] { source.TrimEnd('/') + "/" + Uri.EscapeDataString(item.archiveName) }
                    : new[] { item.share, item.url }.Where(url => !string.IsNullOrWhiteSpace(url)).ToArray();
                if (sources.Length == 0)
                    throw new InvalidOperationException(item.name + " 尚未配置下载地址。请在“设置 → 依赖组件”导入“" + item.archiveName + "”。");
                // Holds only the most recent failure; an earlier source's error is lost once a
                // later one fails.
                Exception failure = null;
                foreach (string url in sources)
                {
                    // Each attempt gets a new GUID-named .part file. The finally block deletes it
                    // both after a successful Install, since the extracted copy no longer needs
                    // it, and after a failure.
                    string part = Downloads("download");
                    try
                    {
                        Fetch(url, part, item.archiveBytes ?? 0, item.name, progress, cancellation);
                        // Install runs inside the same try, so a length, hash or layout mismatch
                        // from one source also falls through to the next source.
                        return Install(item, part, progress, cancellation);
                    }
                    catch (Exception error) when (!(error is OperationCanceledException))
                    {
                        // The filter lets cancellation leave at once instead of trying the
                        // remaining sources; every other failure is recorded and the loop
                        // continues.
                        failure = error;
                    }
                    finally { File.Delete(part); }
                }
                // Reached only after every source failed. failure cannot be null here: sources is
                // non-empty, and each iteration returns, records an error or lets cancellation
                // escape.
                throw new IOException(item.name + " 下载未完成：" + failure.GetBaseException().Message + " 也可在设置中导入离线包。", failure);
            }
        }

        public void EnsureRequired(Action<string, int> progress, CancellationToken cancellation)
        {
            // Components are prepared one after another in lock order, each through Ensure, so
            // components that are already present finish immediately.
            Component[] items = Pin();
            for (int index = 0; index < items.Length; index++)
            {
                int done = index;
                Ensure(items[index].id, delegate (string message, int percent)
                {
                    // Maps each component's 0–100 onto one overall 0–85 range. With three
                    // components, the second at 50 percent gives (1*100+50)*85/300 = 42.
                    if (progress != null) progress(message, (done * 100 + Math.Max(0, Math.Min(100, percent))) * 85 / (items.Length * 100));
                }, cancellation);
            }
        }

        public string FindTool(string id)
        {
            // Throws ArgumentException for an unknown id; FindTool does not take the gate.
            Component item = Pinned(id);
            string local;
            // A local override wins only while its file still exists; a stale override falls
            // through to the managed copy.
            if (LocalPaths().TryGetValue(id, out local) && File.Exists(local)) return local;
            string installed = Path.Combine(Base(id), item.version);
            if (!Directory.Exists(installed)) return null;
            // The tool may sit at any depth of the unpacked release. Among several matches the
            // shortest path wins, so bin/tool.exe beats bin/x/tool.exe; with no match the result
            // is null.
            return Directory.GetFiles(installed, item.tool, SearchOption.AllDirectories).OrderBy(path => path.Length).FirstOrDefault();
        }

        public IList<Dictionary<string, object>> GetStatus()
        {
            var rows = new List<Dictionary<string, object>>();
            foreach (Component item in Pin())
            {
                // error starts as a setup hint for a component that is neither installed nor
                // overridden. It becomes empty once the tool is found, or a stale-override message
                // when the override's file is gone.
                string path = null, error = "首次执行时自动准备：优先 WPS，失败自动尝试 GitHub；也可导入离线包。";
                bool local = false;
                try
                {
                    local = LocalPaths().ContainsKey(item.id);
                    path = FindTool(item.id);
                    if (path != null) error = "";
                    else if (local) error = "本地组件路径已失效，请重新指定或清除。";
                }
                catch (Exception exception)
                {
                    // Only file-system and data errors become the row's message; any other
                    // exception propagates and aborts the whole status list.
                    if (!(exception is InvalidDataException || exception is IOException || exception is UnauthorizedAccessException)) throw;
                    error = exception.Message;
                }
                // managed is true whenever the version folder exists, even if the tool file inside
                // it is missing.
                bool managed = Directory.Exists(Path.Combine(Base(item.id), item.version));
                // canRemove is also true for leftover staging folders or other versions under the
                // component's base, which is what RemoveConfiguredComponent deletes.
                rows.Add(new Dictionary<string, object>
                {
                    { "id", item.id }, { "name", item.name }, { "version", item.version },
                    { "installed", path != null }, { "path", path ?? "" }, { "local", local },
                    { "managed", managed }, { "canRemove", local || Directory.Exists(Base(item.id)) }, { "error", error },
                    { "archiveBytes", item.archiveBytes }, { "archiveName", item.archiveName }
                });
            }
            return rows;
        }

        public void SetLocalPath(string id, string path)
        {
            Component item = Pinned(id);
            lock (gate)
            {
                Dictionary<string, string> paths = LocalPaths();
                // A blank path clears the override; clearing an id that has no entry still
                // rewrites the file.
                if (string.IsNullOrWhiteSpace(path)) paths.Remove(id);
                else
                {
                    // The path must be absolute and must name an existing file; GetFullPath
                    // normalizes it before it is stored.
                    if (!Path.IsPathRooted(path) || !File.Exists(path))
                        throw new FileNotFoundException("找不到 " + item.name + " 组件文件：" + item.tool, path);
                    paths[id] = Path.GetFullPath(path);
                }
                SaveLocalPaths(paths);
            }
        }

        public string ImportOfflinePackage(string id, string archive, Action<string, int> progress, CancellationToken cancellation)
        {
            Component item = Pinned(id);
            // Checked outside the gate; a missing file throws FileNotFoundException carrying the
            // given path.
            if (string.IsNullOrWhiteSpace(archive) || !File.Exists(archive))
                throw new FileNotFoundException("找不到 " + item.name + " 离线包。", archive);
            lock (gate)
            {
                // When the chosen file is installed directly, the part file is never created, and
                // File.Delete in the finally block does not throw for a missing file.
                string part = Downloads("import");
                try
                {
                    string source = Path.GetFullPath(archive);
                    // A zip is either a bundle holding archives/<archiveName> or the release
                    // archive itself. Only in the bundle case is the entry copied to the part
                    // file; otherwise the chosen file goes to Install as is.
                    if (Kind(source) == "zip")
                        using (ZipArchive zip = ZipFile.OpenRead(source))
                        {
                            // Backslashes are normalized so entries stored with Windows separators
                            // still match; the comparison is otherwise exact and case-sensitive.
                            ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/') == "archives/" + item.archiveName);
                            if (entry != null)
                            {
                                entry.ExtractToFile(part);
                                source = part;
                            }
                        }
                    if (progress != null) progress("正在导入 " + item.name + "…", 10);
                    // Install applies the same length, hash and layout checks as a download, so a
                    // wrong file fails here and the installed copy is left untouched.
                    string tool = Install(item, source, progress, cancellation);
                    Dictionary<string, string> paths = LocalPaths();
                    // A successful import drops any local override so FindTool then resolves to
                    // the imported copy; the file is rewritten only when an entry was actually
                    // removed.
                    if (paths.Remove(id)) SaveLocalPaths(paths);
                    return tool;
                }
                finally { File.Delete(part); }
            }
        }

        public string RemoveConfiguredComponent(string id, CancellationToken cancellation)
        {
            // "all" selects every pinned component; any other id must be pinned, or Pinned throws.
            Component[] items = id == "all" ? Pin() : new[] { Pinned(id) };
            lock (gate)
            {
                Dictionary<string, string> paths = LocalPaths();
                foreach (Component item in items)
                {
                    // Cancellation between components skips SaveLocalPaths, so overrides dropped
                    // in earlier iterations stay in the file even though their folders are already
                    // deleted.
                    cancellation.ThrowIfCancellationRequested();
                    // Deletes the whole component base, including every version and any staging
                    // folder, but never the external file that a local override names.
                    if (Directory.Exists(Base(item.id))) Directory.Delete(Base(item.id), true);
                    paths.Remove(item.id);
                }
                SaveLocalPaths(paths);
            }
            return (id == "all" ? "PDF 基础组件" : items[0].name) + "已清理；外部本地组件保留。";
        }

        /// <summary>
        /// The four scan download helpers differ only in the display name passed to Fetch. None of
        /// them checks a hash, and bytes &gt; 0 is their only size check.
        /// </summary>
        public static void DownloadScanArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation)
        {
            Fetch(share, destination, bytes, "扫描增强组件", progress, cancellation);
        }

        public static void DownloadScanAiArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation)
        {
            Fetch(share, destination, bytes, "智能四角定位组件", progress, cancellation);
        }

        public static void DownloadScanShadowArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation)
        {
            Fetch(share, destination, bytes, "白纸强去阴影组件", progress, cancellation);
        }

        public static void DownloadScanMaskArchive(string share, string destination, long bytes, Action<string, int> progress, CancellationToken cancellation)
        {
            Fetch(share, destination, bytes, "原照纸张分割组件", progress, cancellation);
        }

        // Streams url into destination; a known length (bytes > 0) bounds the download and must be met exactly.
        private static void Fetch(string url, string destination, long bytes, string name, Action<string, int> progress, CancellationToken cancellation)
        {
            // Fetch reports 0 at the start and at most 70 while downloading, which leaves room for
            // Install's 75 and 100.
            if (progress != null) progress("正在下载" + name + "…", 0);
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered. The async calls are waited on synchronously, and a
            // non-success status throws before any file is created.
            using (HttpResponseMessage response = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                // The pinned length is preferred for progress. When neither it nor Content-Length
                // is known, total stays 0 and no percentages follow the first report.
                long total = bytes > 0 ? bytes : response.Content.Headers.ContentLength ?? 0;
                using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The body is read in 64 KiB chunks; FileMode.Create has already truncated any
                    // earlier content at the destination.
                    var buffer = new byte[65536];
                    long received = 0;
                    int count;
                    while ((count = input.ReadAsync(buffer, 0, buffer.Length, cancellation).GetAwaiter().GetResult()) != 0)
                    {
                        received += count;
                        // Checked before writing, so bytes past the pinned length never reach the
                        // file.
                        if (bytes > 0 && received > bytes) throw new InvalidDataException(name + "下载大小超出锁定长度。");
                        output.Write(buffer, 0, count);
                        // Example: 35,000,000 of 50,000,000 bytes gives 35,000,000*70/50,000,000 =
                        // 49.
                        if (progress != null && total > 0) progress("正在下载" + name + "…", (int)(received * 70 / total));
                    }
                    // A stream that ends short leaves a partial destination file, which the caller
                    // removes; Ensure does this in its finally block.
                    if (bytes > 0 && received != bytes) throw new EndOfStreamException(name + "下载不完整。");
                }
            }
        }

        // Checks an original release archive against what the lock pins, unpacks it and moves it into place.
        private string Install(Component item, string archive, Action<string, int> progress, CancellationToken cancellation)
        {
            // Length is compared first, so a wrong file is rejected without hashing it.
            if (item.archiveBytes.HasValue && new FileInfo(archive).Length != item.archiveBytes.Value)
                throw new InvalidDataException(item.name + " 归档长度与锁定版本不符，请选择“" + item.archiveName + "”。");
            // BitConverter yields dash-separated hex; the dashes are removed and the lock's value
            // is compared ignoring case.
            if (!string.IsNullOrEmpty(item.sha256))
                using (SHA256 sha = SHA256.Create())
                using (Stream input = File.OpenRead(archive))
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), item.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(item.name + " 归档 SHA256 与锁定版本不符，请选择“" + item.archiveName + "”。");
            if (progress != null) progress("正在解压 " + item.name + "…", 75);
            // Staging sits inside the component base, on the same volume as the target, so the
            // final Directory.Move is a rename. The GUID suffix keeps concurrent or leftover
            // stages apart.
            string stage = Path.Combine(Base(item.id), ".stage-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stage);
                // The format comes from the file's first two bytes, not its extension, so a
                // GUID-named .part file still unpacks.
                if (Kind(archive) == "zip") ZipFile.ExtractToDirectory(archive, stage);
                else if (Kind(archive) == "tgz") ExtractTarGz(archive, stage, cancellation);
                else throw new InvalidDataException(item.name + " 离线包不是 zip 或 tgz 归档。");
                // Confirms that the archive carries the pinned tool at some depth before the
                // installed version is touched.
                if (Directory.GetFiles(stage, item.tool, SearchOption.AllDirectories).Length == 0)
                    throw new InvalidDataException("“" + Path.GetFileName(archive) + "”中没有锁定的 " + item.tool + "，不是 " + item.name + " " + item.version + " 的原始发行归档。");
                cancellation.ThrowIfCancellationRequested();
                string target = Path.Combine(Base(item.id), item.version);
                // Directory.Move requires an absent target, so an existing copy of the same
                // version is deleted first.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(stage, target);
            }
            finally
            {
                // After a successful move the stage no longer exists, so this step only removes
                // partial extractions left by failed or cancelled installs.
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            if (progress != null) progress(item.name + " 已准备好", 100);
            // The path comes from FindTool, so a local override whose file exists still takes
            // precedence over the copy just installed.
            return FindTool(item.id);
        }

        private static void ExtractTarGz(string archive, string directory, CancellationToken cancellation)
        {
            // The trailing separator makes the containment check below reject a sibling folder
            // whose name merely starts with the stage folder's name.
            string full = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
            using (var tar = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress))
            {
                // Tar is read in 512-byte blocks: a header, then the entry's data padded to a
                // whole number of blocks.
                var header = new byte[512];
                string longName = null;
                // Stops at the end of the stream or at a block whose first byte is zero, as the
                // end-of-archive blocks are.
                while (ReadBlock(tar, header, 512) && header[0] != 0)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // A preceding long-name entry supplies the full name. Otherwise the prefix
                    // field at offset 345, when present, is joined to the name field with a slash.
                    string name = longName ?? (TarText(header, 345, 155).Length > 0 ? TarText(header, 345, 155) + "/" : "") + TarText(header, 0, 100);
                    longName = null;
                    // Size is octal text in the 12-byte field at offset 124. PadLeft turns an
                    // empty field into 0, and 00000001750 gives 1000.
                    long size = Convert.ToInt64(TarText(header, 124, 12).Trim().PadLeft(1, '0'), 8);
                    // Data is rounded up to whole blocks: 1000 bytes read 1024, and a size of 0
                    // reads nothing.
                    var data = new byte[(size + 511) / 512 * 512];
                    if (!ReadBlock(tar, data, data.Length)) throw new EndOfStreamException("tgz 归档不完整。");
                    char type = (char)header[156];
                    // Type L holds the next entry's name in its data, trimmed of trailing NULs,
                    // and writes no file.
                    if (type == 'L') { longName = Encoding.UTF8.GetString(data, 0, (int)size).TrimEnd('\0'); continue; }
                    // Only regular files are written. Directories, links and other types are
                    // skipped, and folders are created only as the files need them.
                    if (type != '0' && type != '\0') continue;
                    string path = Path.GetFullPath(Path.Combine(full, name.Replace('/', Path.DirectorySeparatorChar)));
                    // An entry that resolves outside the stage, such as ../x, stops the whole
                    // extraction.
                    if (!path.StartsWith(full, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("tgz 归档含有目录外路径：" + name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write)) output.Write(data, 0, (int)size);
                }
            }
        }

        /// <summary>
        /// Loops because a decompression stream may return fewer bytes than requested. It returns
        /// false when the stream ends first, and true at once for a length of 0.
        /// </summary>
        private static bool ReadBlock(Stream input, byte[] buffer, int length)
        {
            int total = 0, count;
            while (total < length && (count = input.Read(buffer, total, length - total)) > 0) total += count;
            return total == length;
        }

        private static string TarText(byte[] header, int offset, int length)
        {
            // Fields are NUL-padded, so the text ends at the first NUL; a field with no NUL keeps
            // all of its bytes.
            return Encoding.UTF8.GetString(header, offset, length).Split('\0')[0];
        }

        /// <summary>
        /// Recognizes zip by the PK signature and gzip by 1F 8B, treating the gzip as a wrapped
        /// tar. Anything else, or a file shorter than two bytes, yields an empty string.
        /// </summary>
        private static string Kind(string archive)
        {
            var magic = new byte[2];
            using (Stream input = File.OpenRead(archive))
                if (input.Read(magic, 0, 2) != 2) return "";
            return magic[0] == 'P' && magic[1] == 'K' ? "zip" : magic[0] == 0x1F && magic[1] == 0x8B ? "tgz" : "";
        }

        private static Component[] Pin()
        {
            // The cache is checked without locking, so concurrent first calls may each parse the
            // resource.
            if (pinned != null) return pinned;
            // The manifest resource name must match exactly; a missing resource throws
            // InvalidDataException.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("dependencies.lock.json"))
            {
                if (stream == null) throw new InvalidDataException("缺少嵌入的 dependencies.lock.json，无法准备基础组件。");
                using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    LockFile value = new JavaScriptSerializer().Deserialize<LockFile>(reader.ReadToEnd());
                    // One bad entry rejects the whole lock. Every entry needs an id, version, tool
                    // and archiveName, and tool and archiveName must be bare file names, because
                    // they are later used in Path.Combine and as search patterns. Duplicate ids
                    // are not rejected; Pinned returns the first one.
                    if (value == null || value.schemaVersion != 1 || value.components == null || value.components.Any(item =>
                        item == null || string.IsNullOrWhiteSpace(item.id) || string.IsNullOrWhiteSpace(item.version) ||
                        string.IsNullOrWhiteSpace(item.tool) || string.IsNullOrWhiteSpace(item.archiveName) ||
                        Path.GetFileName(item.archiveName) != item.archiveName || Path.GetFileName(item.tool) != item.tool))
                        throw new InvalidDataException("依赖锁清单格式错误。");
                    return pinned = value.components;
                }
            }
        }

        private static Component Pinned(string id)
        {
            // Ids are compared with ==, so the comparison is case-sensitive, like the ordinal map
            // of local overrides.
            Component item = Pin().FirstOrDefault(component => component.id == id);
            if (item == null) throw new ArgumentException("未知的依赖组件：" + id);
            return item;
        }

        private string Base(string id)
        {
            // Versions of a component live under <root>/dependencies/<id>/<version>.
            return Path.Combine(Path.GetFullPath(root), "dependencies", id);
        }

        private string Downloads(string kind)
        {
            // The folder is created on every call; kind only prefixes the GUID file name to tell
            // downloads from imports.
            string directory = Path.Combine(Path.GetFullPath(root), "dependencies", ".downloads");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, kind + "-" + Guid.NewGuid().ToString("N") + ".part");
        }

        private Dictionary<string, string> LocalPaths()
        {
            string path = Path.Combine(Path.GetFullPath(root), "dependencies", "local-paths.json");
            if (!File.Exists(path)) return new Dictionary<string, string>(StringComparer.Ordinal);
            // A JSON null also yields an empty map. The copy uses an ordinal comparer, so id
            // lookups stay case-sensitive.
            return new Dictionary<string, string>(new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path, Encoding.UTF8)) ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }

        private void SaveLocalPaths(Dictionary<string, string> paths)
        {
            string path = Path.Combine(Path.GetFullPath(root), "dependencies", "local-paths.json");
            // An empty map deletes the file, so a missing file always means no overrides.
            if (paths.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes to a uniquely named temp file and then swaps it in with File.Replace or
            // File.Move, so a failed write leaves the previous file in place.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(paths), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
