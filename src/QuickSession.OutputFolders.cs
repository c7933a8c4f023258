/*
 * Assigns each source file its own output subfolder under a chosen directory and records the
 * assignment in an output-folders.json registry under root. Registry keys are SHA-256 hashes of
 * normalized paths, and two named mutexes serialize access per output directory and per registry.
 * The path helpers refuse reparse points, file-occupied path components and any child that is not
 * directly inside the chosen directory. The class also finalizes the like-control initialization,
 * merges its hidden flag into settings.json, and exposes settings-sync helpers. Its public entry
 * points clone or normalize caller data before handing it to async workers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWorkbench {
    public sealed partial class QuickSession : IDisposable {
        /// <summary>
        /// Returns the folder for this source inside directory. It reuses the recorded folder when
        /// that folder still exists with the recorded creation time, and recreates it under the
        /// same name when it is gone. Otherwise it allocates the first free numbered name. Both
        /// mutexes are held for the whole read-modify-write of the registry, so concurrent
        /// processes never assign the same name twice.
        /// </summary>
        private string ReserveSourceOutputDirectory(string directory, string source, CancellationToken cancellation) {
            // Both identities come from OutputIdentityHash, so paths differing only in case or a
            // trailing separator map to the same registry key.
            string baseIdentity = OutputIdentityHash(directory), sourceIdentity = OutputIdentityHash(source);
            string mapPath = Path.Combine(root, "output-folders.json");
            // Only the first 32 of the 64 hex characters name the mutex. The Local\ prefix scopes
            // the mutex to the current session.
            using (var baseMutex = new Mutex(false, "Local\\PdfWorkbench.OutputBase." + baseIdentity.Substring(0, 32)))
            using (var registryMutex = new Mutex(false, "Local\\PdfWorkbench.OutputFolders." + OutputIdentityHash(root).Substring(0, 32))) {
                // The base mutex is always taken before the registry mutex. Code taking the same
                // pair in the opposite order could deadlock against this method.
                EnterOutputMutex(baseMutex, cancellation);
                try {
                    EnterOutputMutex(registryMutex, cancellation);
                    try {
                        // Waiting for the mutexes can take a while, so cancellation is checked
                        // again once both are held.
                        cancellation.ThrowIfCancellationRequested();
                        // Both directories must already exist and be free of links; nothing is
                        // created here.
                        RequireOutputDirectory(directory, false);
                        RequireOutputDirectory(root, false);
                        RejectOutputLink(mapPath);
                        // Do not load, repair, or rewrite unrelated lifecycle records on post-write scans.
                        Dictionary<string,object> registry = File.Exists(mapPath)
                            ? ReadObject(mapPath, 16777216)
                            : new Dictionary<string,object> { { "schemaVersion", 1 } };
                        // bool and string values are rejected explicitly because Convert.ToInt32
                        // would accept true or "1" as 1. Throwing before any write leaves the
                        // existing file untouched.
                        object rawSchema;
                        if (!registry.TryGetValue("schemaVersion", out rawSchema) || rawSchema is bool || rawSchema is string ||
                            Convert.ToInt32(rawSchema, Inv) != 1)
                            throw new InvalidDataException("源文件夹映射格式不受支持，原记录已保留。");
                        // OutputMap inserts missing maps into registry in place. These empty maps
                        // reach disk only if a later PersistOutputFolderMap call runs.
                        Dictionary<string,object> bases = OutputMap(registry, "bases");
                        Dictionary<string,object> sources = OutputMap(OutputMap(bases, baseIdentity), "sources");
                        object reusedRaw;
                        if (sources.TryGetValue(sourceIdentity, out reusedRaw)) {
                            Dictionary<string,object> entry = AsMap(reusedRaw);
                            string candidate = OutputAssignedName(entry);
                            // A recorded name that has been tampered with, such as one containing
                            // a separator, fails either here or in OutputAssignedName.
                            string candidatePath = SafeOutputChild(directory, candidate);
                            RejectOutputLink(candidatePath);
                            object ticksRaw;
                            // The ticks value follows the same type rule as schemaVersion.
                            if (!entry.TryGetValue("createdUtcTicks", out ticksRaw) || ticksRaw is bool || ticksRaw is string)
                                throw new InvalidDataException("源文件夹身份记录无效，原记录已保留。");
                            long storedTicks = Convert.ToInt64(ticksRaw, Inv);
                            // Matching creation ticks show this is the folder that was created
                            // earlier. Suppose "Report" is recorded with ticks T but the folder on
                            // disk has ticks U. The folder is not reused; "Report" stays in the
                            // assigned set, so the loop below picks "Report (2)" if it is free.
                            if (Directory.Exists(candidatePath) &&
                                new DirectoryInfo(candidatePath).CreationTimeUtc.Ticks == storedTicks)
                                return candidatePath;
                            // If the name is occupied by a file, this branch is skipped and the
                            // source receives a new name from the loop.
                            if (!File.Exists(candidatePath) && !Directory.Exists(candidatePath)) {
                                // Preserve a successfully assigned name if its folder was disconnected.
                                RequireOutputDirectory(candidatePath, true);
                                // The recreated folder has a new creation time, so the stored
                                // ticks are replaced to keep the next reuse check passing.
                                entry["createdUtcTicks"] = new DirectoryInfo(candidatePath).CreationTimeUtc.Ticks;
                                PersistOutputFolderMap(mapPath, registry, cancellation);
                                return candidatePath;
                            }
                        } 
                        // The comparison ignores case to match Windows file-name comparison. It
                        // also includes the current source's own stale name, so that name is never
                        // handed out again.
                        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // A single invalid record makes OutputAssignedName throw, which blocks
                        // allocation for every source under this base.
                        foreach (object raw in sources.Values) assigned.Add(OutputAssignedName(AsMap(raw)));
                        string stem = SafeName(Path.GetFileNameWithoutExtension(source));
                        // Intentionally count every assigned name and retain names whose folders were deleted.
                        for (int number = 1; number < 100000; number++) {
                            cancellation.ThrowIfCancellationRequested();
                            string candidate = OutputFolderCandidate(stem, number);
                            string candidatePath = SafeOutputChild(directory, candidate);
                            // A name is usable only if no registry record claims it and no file or
                            // folder exists at that path.
                            if (!assigned.Contains(candidate) && !File.Exists(candidatePath) && !Directory.Exists(candidatePath)) {
                                RequireOutputDirectory(candidatePath, true);
                                // This replaces any stale entry for the same source that the reuse
                                // branch could not use.
                                sources[sourceIdentity] = new Dictionary<string,object> { {
                                        "directory", candidate }, { "createdUtcTicks", new DirectoryInfo(candidatePath).CreationTimeUtc.Ticks } };
                                PersistOutputFolderMap(mapPath, registry, cancellation);
                                return candidatePath;
                            }
                        }
                        throw new IOException("无法为此来源分配独立输出文件夹，请选择其它输出位置。");
                    } finally { registryMutex.ReleaseMutex(); }
                } finally { baseMutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Returns the nested map stored under key. If the key is missing, it creates an empty map
        /// and attaches it to parent, so writes into the result become part of the registry tree.
        /// </summary>
        private static Dictionary<string,object> OutputMap(IDictionary<string,object> parent, string key) {
            object raw;
            if (parent.TryGetValue(key, out raw)) return AsMap(raw);
            var result = new Dictionary<string,object>();
            parent[key] = result;
            return result;
        }
        /// <summary>
        /// A valid name is non-blank, unchanged by SafeName, has no directory part, and is neither
        /// "." nor "..". Any other value throws, and the registry is left as it was.
        /// </summary>
        private static string OutputAssignedName(IDictionary<string,object> record) {
            string name = OutputPolicyText(record, "directory", "");
            if (string.IsNullOrWhiteSpace(name) || name != SafeName(name) || name != Path.GetFileName(name) || name == "." || name == "..")
                throw new InvalidDataException("源文件夹映射包含无效名称，原记录已保留。");
            return name;
        }
        /// <summary>
        /// Number 1 returns the stem unchanged. For higher numbers the stem is cut so stem plus
        /// suffix is at most 160 characters, and trailing dots and spaces are trimmed. Example:
        /// stem "Scan" with number 3 gives suffix " (3)", a cap of 156, and the result "Scan (3)".
        /// </summary>
        private static string OutputFolderCandidate(string stem, int number) {
            if (number == 1) return stem;
            string suffix = " (" + number.ToString(Inv) + ")";
            return stem.Substring(0, Math.Min(stem.Length, 160 - suffix.Length)).TrimEnd('.', ' ') + suffix;
        }
        /// <summary>
        /// Two checks are needed. Within confines the path to the directory tree, and the parent
        /// comparison rejects names such as "a\b" that would land deeper than one level.
        /// </summary>
        private static string SafeOutputChild(string directory, string name) {
            directory = CanonicalOutputDirectory(directory);
            string path = Path.GetFullPath(Path.Combine(directory, name));
            if (!Within(directory, path) || !string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("输出文件夹不在所选目录内。");
            return path;
        }
        /// <summary>
        /// A drive root keeps its separator, for example "C:\" stays "C:\". Other paths lose
        /// trailing separators, so "C:\Out\" becomes "C:\Out", which matches the form
        /// GetDirectoryName returns.
        /// </summary>
        private static string CanonicalOutputDirectory(string path) {
            string full = Path.GetFullPath(path);
            string pathRoot = Path.GetPathRoot(full);
            if (full.Length <= pathRoot.Length) return pathRoot;
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        /// <summary>
        /// Both the map file and its .bak sibling are checked for links before WriteAtomic writes.
        /// </summary>
        private static void PersistOutputFolderMap(string path, object registry, CancellationToken cancellation) {
            RejectOutputLink(path);
            RejectOutputLink(path + ".bak");
            WriteAtomic(path, registry, true, cancellation);
        }
        private static string OutputIdentityHash(string value) {
            // Uppercasing the invariant full path makes "c:\out\" and "C:\OUT" produce the same
            // 64-character lowercase hex hash.
            string comparison = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(comparison))).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Waits in 100 ms slices so a cancellation request is noticed while another process holds
        /// the mutex. An abandoned mutex is treated as acquired, because WaitOne grants ownership
        /// when it throws AbandonedMutexException; the caller's later ReleaseMutex is therefore
        /// valid.
        /// </summary>
        private static void EnterOutputMutex(Mutex mutex, CancellationToken cancellation) {
            while (true) {
                cancellation.ThrowIfCancellationRequested();
                try { if (mutex.WaitOne(TimeSpan.FromMilliseconds(100))) break; }
                catch (AbandonedMutexException) { break; }
            }
        }
        /// <summary>
        /// Walks from the full path up through every ancestor, rejecting reparse points and any
        /// component that exists as a file. It then creates the directory if create is true,
        /// requires that it exists, and checks the final path for a link once more after creation.
        /// </summary>
        private static void RequireOutputDirectory(string directory, bool create) {
            string full = Path.GetFullPath(directory);
            for (string cursor = full; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor)) {
                RejectOutputLink(cursor);
                if (File.Exists(IoPath(cursor)) && !Directory.Exists(IoPath(cursor)))
                    throw new IOException("输出目录路径被同名文件占用。");
                string parent = Path.GetDirectoryName(cursor);
                if (string.Equals(parent, cursor, StringComparison.OrdinalIgnoreCase)) break;
            }
            if (create) Directory.CreateDirectory(IoPath(full));
            if (!Directory.Exists(IoPath(full))) throw new DirectoryNotFoundException("输出文件夹已不存在。");
            RejectOutputLink(full);
        }
        /// <summary>
        /// A missing path passes silently, and only an existing reparse point throws. Other errors
        /// from GetAttributes, such as access denied, propagate to the caller.
        /// </summary>
        private static void RejectOutputLink(string path) {
            try {
                if ((File.GetAttributes(IoPath(path)) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("输出位置包含链接，未向该位置写入结果。");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// A false return means initialization is not pending, eventPrefix is blank, or the result
        /// file has not appeared yet. The result file is read with a 64 KiB limit.
        /// </summary>
        internal bool TryReadLikeInitialization(out Dictionary<string,object> result) {
            result = null;
            if (!LikeInitializationPending || string.IsNullOrWhiteSpace(eventPrefix)) return false;
            var path = eventPrefix + ".like.init.result";
            if (!File.Exists(path)) return false;
            result = ReadObject(path, 65536);
            return true;
        }

        /// <summary>
        /// Statuses READY, HIDDEN and any status beginning with UNSUPPORTED count as loaded, and
        /// every other status marks initialization as failed. The hidden flag can only be switched
        /// on here. The method returns true only when the control is now hidden but the stored
        /// settings lack the marker, meaning the hidden state is not yet on disk.
        /// </summary>
        internal bool CompleteLikeInitialization(Dictionary<string,object> result) {
            if (!LikeInitializationPending) return false;
            string status = StringValue(result, "status", "");
            bool loaded = status == "READY" || status == "HIDDEN" || status.StartsWith("UNSUPPORTED", StringComparison.Ordinal);
            bool storedHidden = HasHiddenMarker(savedSettings);
            // The loader owns the effective hidden state during rollout. This process
            // may have been started before the control was installed, so the native
            // result and durable snapshot are authoritative for the real toolbar.
            Settings.LikeHidden = Settings.LikeHidden || storedHidden || HasHiddenMarker(result);
            LikeInitializationFailed = !loaded;
            LikeAvailable = loaded && BooleanValue(result, "likeAvailable", false) && !string.IsNullOrWhiteSpace(eventPrefix);
            LikeInitializationPending = false;
            return Settings.LikeHidden && !storedHidden;
        }

        /// <summary>
        /// Clears the pending flag and leaves the control marked as failed and unavailable.
        /// </summary>
        internal void FailLikeInitialization() {
            LikeInitializationPending = false;
            LikeInitializationFailed = true;
            LikeAvailable = false;
        }

        /// <summary>
        /// Rereads settings.json under both the in-process lock and the cross-process mutex, and
        /// adds likeHidden=true only when the marker is missing. Because it merges into the file's
        /// current content, keys written by other windows are kept.
        /// </summary>
        internal void PersistMergedLikeHidden() {
            ThrowIfDisposed();
            lock (settingsGate) {
                using (var mutex = new Mutex(false, SettingsMutexName())) {
                    bool owns = false;
                    try {
                        // Waits up to 10 seconds before giving up with an IOException. An
                        // abandoned mutex counts as owned.
                        try { owns = mutex.WaitOne(10000); }
                        catch (AbandonedMutexException) { owns = true; }
                        if (!owns) throw new IOException("另一窗口正在保存设置，请稍后重试。");
                        // Disposal may have happened during the wait, so it is checked again
                        // before the file is touched.
                        ThrowIfDisposed();
                        var path = Path.Combine(root, "settings.json");
                        var current = File.Exists(path) ? ReadObject(path, 1048576) : new Dictionary<string,object>();
                        if (!HasHiddenMarker(current)) {
                            var merged = new Dictionary<string,object>(current);
                            merged["likeHidden"] = true;
                            WriteAtomic(path, merged, true);
                            current = merged;
                        }
                        savedSettings = current;
                    } finally { if (owns) mutex.ReleaseMutex(); }
                }
            }
        }

        /// <summary>
        /// Rejects an empty page selection and resolves sourcePath to a full path. Pages and
        /// arguments are cloned so the running task does not share them with the caller. The output
        /// scope is set to the source before ApplyExecutionOutputPolicy reads the arguments.
        /// </summary>
        public Task<QuickResult> ExecutePageOperationAsync(string operation, IDictionary<string,object> arguments, IList<QuickPageRef> pages, string sourcePath, IProgress<QuickProgress> progress, CancellationToken cancellation) {
            ThrowIfDisposed();
            if (pages == null || pages.Count == 0) throw new ArgumentException("请先选择页面。");
            string anchor = Path.GetFullPath(sourcePath);
            var copied = pages.Select(page => page.Clone()).ToList();
            var args = CloneMap(arguments ?? new Dictionary<string,object>());
            var settings = SnapshotSettings();
            args["workbenchOutputScope"] = new[] { anchor };
            var policy = ApplyExecutionOutputPolicy(operation, args, settings, new[] { anchor });
            return RunSelectedPagesOperationAsync(operation, args, copied, anchor, settings, policy, cancellation, progress);
        }

        /// <summary>
        /// Works on a clone, so the caller's page object is not shared with the preview task.
        /// </summary>
        public Task<string> PreviewManagedPaperAsync(QuickPageRef page, int width, CancellationToken cancellation) {
            ThrowIfDisposed();
            var reference = page.Clone();
            return PreviewPaperAsync(reference, width, cancellation);
        }

        /// <summary>
        /// Accepts 1 to 200000 non-null templates and clones each one before creating the page
        /// source.
        /// </summary>
        public Task<List<QuickPageRef>> CreateBlankPageReferencesAsync(IList<QuickPageRef> templates, CancellationToken cancellation) {
            ThrowIfDisposed();
            if (templates == null || templates.Count < 1 || templates.Count > 200000) throw new ArgumentException("请选择 1 至 200000 个空白页尺寸模板。");
            var copied = new List<QuickPageRef>(templates.Count);
            foreach (var template in templates) {
                if (template == null) throw new ArgumentException("空白页尺寸模板不能为空。");
                copied.Add(template.Clone());
            }
            return CreatePageSourceAsync(copied, cancellation);
        }

        public QuickSettingsSync SettingsSync {
            get {
                // Created lazily inside the lock, so concurrent first reads get the same instance.
                // Disposal is checked inside the lock as well.
                lock (settingsSyncGate) { ThrowIfDisposed(); return settingsSync ?? (settingsSync = new QuickSettingsSync(this)); }
            }
        }

        /// <summary>
        /// Takes the same lock as creation, so disposal cannot interleave with lazy construction.
        /// </summary>
        internal void DisposeSettingsSync() { lock (settingsSyncGate) { if (settingsSync != null) settingsSync.Dispose(); } }

        internal void ReloadSettingsAfterSync() {
            ThrowIfDisposed();
            lock (settingsGate) {
                // Captures the flag before LoadSettings overwrites it, so a control hidden in
                // memory stays hidden even if the synced file says otherwise.
                bool wasHidden = Settings.LikeHidden;
                LoadSettings();
                // Preserve the current concealment until the native retirement handshake finishes.
                Settings.LikeHidden = wasHidden || Settings.LikeHidden;
            }
        }

        /// <summary>
        /// Returns a copy of the saved settings with a default filled in for every missing key;
        /// keys already present keep their stored values. Example: when "theme" is absent, the copy
        /// gets "system".
        /// </summary>
        internal Dictionary<string,object> StoredSettingsForSync() {
            var stored = CloneMap(savedSettings);
            var defaults = new Dictionary<string,object> {
                {"theme","system"}, {"accent","teal"}, {"outputMode","source"}, {"outputDirectory",""},
                {"namePattern","{name}_{operation}"}, {"conflict","rename"}, {"continuous",false},
                {"ocrEngine","online"}, {"hideParameterIcons",false}, {"confirmDeleteSources",true},
                {"confirmOverwrite",true}, {"startupPanelMode","memory"}, {"lastPanelMode","full"},
                {"compactFavoritesLayout","top"}, {"retainProcess",true}, {"likeHidden",false}
            };
            foreach (var entry in defaults) if (!stored.ContainsKey(entry.Key)) stored[entry.Key] = entry.Value;
            return stored;
        }

        internal Task<Dictionary<string,object>> RequestSettingsCloud(string operation, string key, string value, CancellationToken cancellation) {
            return SyncSettingsAsync(operation, key, value, cancellation);
        }

        /// <summary>
        /// Passes no planning arguments, so folder grouping is never applied and no snapshot is
        /// produced.
        /// </summary>
        public IList<string> ExpandScanInputs(IEnumerable<string> inputs, bool recursive, CancellationToken cancellation) {
            return ExpandScanInputs(inputs, recursive, cancellation, null);
        }

        /// <summary>
        /// Expands input paths into image files. When planning arguments are given and folder
        /// grouping applies, it enumerates once and stores a snapshot of the groups in the caller's
        /// dictionary for later steps. It returns the grouped paths flattened in group order.
        /// </summary>
        public IList<string> ExpandScanInputs(IEnumerable<string> inputs, bool recursive, CancellationToken cancellation,
                                              IDictionary<string,object> planningArguments) {
            ThrowIfDisposed();
            var folderArgs = CloneMap(planningArguments ?? new Dictionary<string,object>());
            folderArgs["recursive"] = recursive;
            // Runtime-only state never enters Run plans or validation fingerprints.
            folderArgs.Remove(FolderGroupSnapshotKey);
            // The caller's own dictionary is cleared too, so a snapshot left from an earlier run
            // is never reused.
            if (planningArguments != null) planningArguments.Remove(FolderGroupSnapshotKey);
            if (planningArguments != null && FolderGroupingApplies("scanEnhancePdf", folderArgs)) {
                // One enumeration and one preview/runtime snapshot. The later panel may inspect the
                // retained plan, but detection, OCR, and PDF assembly all use these saved groups.
                var folderGroups = BuildFolderInputGroups(inputs, folderArgs, "scanEnhanceImage", delegate { }, cancellation);
                // Checked before storing the snapshot, so a cancelled expansion leaves no snapshot
                // behind.
                cancellation.ThrowIfCancellationRequested();
                planningArguments[FolderGroupSnapshotKey] = CaptureFolderInputGroups(folderGroups);
                return folderGroups.SelectMany(group => group.Paths).ToList().AsReadOnly();
            }
            return ExpandInputs(inputs, recursive, "scanEnhanceImage", delegate { }, cancellation).AsReadOnly();
        }

        /// <summary>
        /// Detection passes no corners and sets detect to true. Rendering passes the caller's
        /// corners with detect false.
        /// </summary>
        public Task<ScanPreviewResult> ScanDetectAsync(string path, CancellationToken cancellation, Action<int, string> progress = null) {
            return ScanPreviewAsync(path, null, null, true, cancellation, progress); }
        public Task<ScanPreviewResult> ScanDetectAsync(string path, IDictionary<string,object> args, CancellationToken cancellation, Action<int, string> progress = null) {
            return ScanPreviewAsync(path, null, args, true, cancellation, progress); }
        public Task<ScanPreviewResult> ScanRenderAsync(string path, double[][] corners, IDictionary<string,object> args, CancellationToken cancellation, Action<int, string> progress = null) {
            return ScanPreviewAsync(path, corners, args, false, cancellation, progress); }
        private Task<ScanPreviewResult> ScanPreviewAsync(string path, double[][] corners, IDictionary<string,object> args,
                                                         bool detect, CancellationToken cancellation, Action<int, string> progress) {
            ThrowIfDisposed();
            // Normalize synchronously each queued command receives its own immutable snapshot.
            var input = PlainPath(path);
            var snapshot = ScanStyles.Normalize(CloneMap(args ?? new Dictionary<string,object>()));
            // Each corner array is copied, so changes the caller makes after queuing do not reach
            // the command.
            var points = corners == null ? null : corners.Select(point => point.ToArray()).ToArray();
            return RefreshScanMaskPreviewAsync(input, points, snapshot, detect, cancellation, progress);
        }
    }
}
