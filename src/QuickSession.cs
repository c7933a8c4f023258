/*
 * Holds the session's state: data root, file list, settings and their persistence, startup input,
 * and the gates that serialise work. The constructor checks the data root, creates a lazily built
 * dependency provider and loads settings.json. When a startup document is given, it also reads
 * share locations, the event prefix, like flags, initial paths and the startup command from it.
 * The file list is guarded by gate and handed out as snapshots. Settings are saved under a
 * process-local lock and a named mutex, and the save merges into the existing JSON.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PdfWorkbench {
    public sealed partial class QuickSession : IDisposable {
        /// <summary>
        /// Full path of the data directory; settings, dependency and scratch paths are all built
        /// under it.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// ExecutionAndPublication makes concurrent first callers share a single Dependencies
        /// instance.
        /// </summary>
        private readonly Lazy<Dependencies> dependencyProvider;
        private Dependencies dependencies { get { return dependencyProvider.Value; } }
        /// <summary>
        /// The last settings document read from or written to settings.json. SaveSettings consults
        /// it so that the hidden-like marker stays set.
        /// </summary>
        private Dictionary<string, object> savedSettings;
        /// <summary>
        /// 0 while the session is live; it is read with Volatile.Read.
        /// </summary>
        private int disposed;
        /// <summary>
        /// A full path checked to lie under root; it stays null when the startup document gives no
        /// prefix.
        /// </summary>
        private string eventPrefix;
        private bool requestSent;
        private CancellationToken ocrBatchToken;
        private bool hasOcrBatch;
        private QuickSettingsSync settingsSync;
        private string scanPreviewDirectory;
        private QuickMarkdownDraftStore markdownDraftStorage;
        private string markdownPreviewKey;
        private string markdownPreviewPdf;
        /// <summary>
        /// gate guards files, previewDirectories and related lists. settingsGate serialises
        /// settings snapshots and saves within this process.
        /// </summary>
        private readonly object gate = new object(), settingsGate = new object();
        private readonly List<QuickFile> files = new List<QuickFile>();
        private readonly HashSet<string> readableResults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Preview scratch directories in registration order, oldest first; RegisterPreview trims
        /// this to twelve.
        /// </summary>
        private readonly List<string> previewDirectories = new List<string>();
        private readonly SemaphoreSlim executionGate = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim previewGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets only one PrepareStartupDependenciesAsync run at a time.
        /// </summary>
        private readonly SemaphoreSlim startupDependencyGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Its token is linked into dependency tasks, so cancelling it stops them.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly object likeGate = new object(), pageSnapshotGate = new object(), ocrBridgeGate = new object();
        private readonly List<string> pageSourceSnapshots = new List<string>();
        private readonly object settingsSyncGate = new object();
        private readonly SemaphoreSlim settingsCloudGate = new SemaphoreSlim(1, 1);
        private string ocrBatchEngine = "online";
        /// <summary>
        /// Share locations for the scan components, taken from the startup document; empty when
        /// none is given.
        /// </summary>
        private string scanDependencyShare = "", scanAiDependencyShare = "", scanShadowDependencyShare = "", scanMaskDependencyShare = "";
        private readonly SemaphoreSlim scanPreviewGate = new SemaphoreSlim(1, 1);
        private readonly object markdownDraftStorageGate = new object();
        private readonly Dictionary<string, string> markdownInputResources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> markdownInputOutputDirectories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> markdownInputDirectories = new List<string>();
        /// <summary>
        /// Declared volatile so a write made on one thread is seen by readers on other threads.
        /// </summary>
        internal volatile bool MarkdownFeatureEnabled = true;
        public QuickSettings Settings { get; private set; }
        public string DataRoot { get { return root; } }
        public string StartupInput { get; private set; }
        public string StartupCommand { get; private set; }
        public string InitialOperation { get; private set; }
        public Dictionary<string, object> InitialArguments { get; private set; }
        public string StartupMessage { get; private set; }
        public bool LikeAvailable { get; private set; }
        public bool LikeInitializationPending { get; private set; }
        public bool LikeInitializationFailed { get; private set; }
        public const string FolderGroupSnapshotKey = "workbenchFolderGroups";
        /// <summary>Resolves a PDF's owner password on the main process.</summary>
        public Func<string, string, CancellationToken, string> ResolveDocumentPassword { get; set; }
        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsV1 { get { return false; } }

        /// <summary>
        /// With ExactSpelling set, the runtime does not probe for A or W suffixed names, so each
        /// entry point must exist exactly as named.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CoInitializeEx", ExactSpelling = true)]
        private static extern int ResultCoInitializeEx(IntPtr reserved, uint concurrency);
        [DllImport("ole32.dll", EntryPoint = "CoUninitialize", ExactSpelling = true)]
        private static extern void ResultCoUninitialize();
        [DllImport("shell32.dll", EntryPoint = "SHParseDisplayName", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int ResultSHParseDisplayName(string name, IntPtr bindContext, out IntPtr pidl, uint attributesIn, out uint attributesOut);
        [DllImport("shell32.dll", EntryPoint = "ILFindLastID", ExactSpelling = true)]
        private static extern IntPtr ResultILFindLastID(IntPtr absolutePidl);
        [DllImport("shell32.dll", EntryPoint = "SHOpenFolderAndSelectItems", ExactSpelling = true)]
        private static extern int ResultSHOpenFolderAndSelectItems(IntPtr folderPidl, uint count, [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] IntPtr[] childPidls, uint flags);

        /// <summary>
        /// Rejects a blank or relative data root and creates the directory. Settings are loaded
        /// before the startup document is read, because merging the hidden-like marker needs
        /// Settings to exist.
        /// </summary>
        public QuickSession(string dataRoot, string startupPath) {
            if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathRooted(dataRoot)) throw new ArgumentException("未取得有效的动作数据目录。");
            root = Path.GetFullPath(dataRoot);
            Directory.CreateDirectory(root);
            string markdownDependencyShare = "";
            // The lambda captures the markdownDependencyShare variable, not its current value.
            // Because the provider is built on first use, it sees the share read later from the
            // startup document, provided nothing touches dependencies before then.
            dependencyProvider = new Lazy<Dependencies>(delegate() {
                Dependencies dependencyObject = new Dependencies(root);
                dependencyObject.ConfigureMarkdownDownloadSource(markdownDependencyShare);
                return dependencyObject;
            }, LazyThreadSafetyMode.ExecutionAndPublication);
            LoadSettings();
            StartupInput = ""; StartupCommand = ""; StartupMessage = ""; InitialOperation = "";
            InitialArguments = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(startupPath)) {
                // 2 << 20 caps the startup document at 2 MiB (2,097,152 bytes).
                var document = ReadObject(startupPath, 2 << 20);
                markdownDependencyShare = StringValue(document, "markdownDependencyShare", "");
                scanDependencyShare = StringValue(document, "scanDependencyShare", "");
                scanAiDependencyShare = StringValue(document, "scanAiDependencyShare", "");
                scanShadowDependencyShare = StringValue(document, "scanShadowDependencyShare", "");
                scanMaskDependencyShare = StringValue(document, "scanMaskDependencyShare", "");
                var prefixText = StringValue(document, "eventPrefix", "");
                if (!string.IsNullOrWhiteSpace(prefixText)) {
                    eventPrefix = Path.GetFullPath(prefixText);
                    // An event prefix outside the data root aborts construction rather than being
                    // ignored.
                    if (!Within(root, eventPrefix)) throw new InvalidDataException("当前会话的交互信号路径不在动作数据目录中。");
                }
                // Pending and available are mutually exclusive, and both require an event prefix.
                LikeInitializationPending = BooleanValue(document, "likePending", false) && !string.IsNullOrWhiteSpace(eventPrefix);
                LikeAvailable = !LikeInitializationPending && BooleanValue(document, "likeAvailable", false) && !string.IsNullOrWhiteSpace(eventPrefix);
                // True only when the startup document carries the hidden marker but the local
                // settings did not; it triggers the one-time save below. Hidden can only be
                // switched on here, never off.
                bool mirroredHidden = HasHiddenMarker(document) && !Settings.LikeHidden;
                Settings.LikeHidden = Settings.LikeHidden || HasHiddenMarker(document);
                if (document.TryGetValue("paths", out object pathValue)) {
                    var pathValues = Values(pathValue);
                    // Set before AddFiles, so it reflects the document even when adding a path
                    // throws out of the constructor.
                    HasInitialFileInput = pathValues.Any(x => !string.IsNullOrWhiteSpace(Convert.ToString(x, Inv)));
                    AddFiles(pathValues.Select(x => Convert.ToString(x, Inv)));
                }
                StartupInput = StringValue(document, "input", "").Trim();
                StartupCommand = ParseStartupCommand(StartupInput);
                // The initial operation is read only when the input is not a startup command.
                if (StartupCommand.Length == 0) ReadInitialOperation();
                // The save is skipped while like initialisation is still pending.
                if (mirroredHidden && !LikeInitializationPending) {
                    try { SaveSettings(); }
                    catch (Exception error) {
                        // Keep this startup-only migration local. Quicker's action object still hides
                        // the entry; never interrupt a valid focused operation to retry its file sync.
                        LikeAvailable = false;
                        StartupMessage = (StartupMessage.Length > 0 ? StartupMessage + Environment.NewLine : "") + "Quicker 已隐藏点赞入口；本地隐藏标记暂未能同步保存：" + error.Message;
                    }
                }
            }
        }
        /// <summary>
        /// Built under gate, passed through CloneFile and returned read-only, so callers never hold
        /// a live view of the list.
        /// </summary>
        public IList<QuickFile> Files { get { lock (gate) { return files.Select(CloneFile).ToList().AsReadOnly(); } } }
        public IList<string> Paths { get { lock (gate) { return files.Select(f => f.Path).ToList().AsReadOnly(); } } }
        /// <summary>
        /// Trims whitespace and surrounding quotes and resolves each path to its full form.
        /// Duplicates within the call and against the current list are dropped case-insensitively,
        /// keeping the first. If reading a path throws, the entries read before it are still added
        /// in finally and the original exception is rethrown. A null list does nothing, and blank
        /// entries are skipped.
        /// </summary>
        public void AddFiles(IEnumerable<string> paths) {
            ThrowIfDisposed();
            if (paths == null) return;
            var additions = new List<QuickFile>();
            var sessionAdditions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Exception readError = null;
            try {
                foreach (var raw in paths) {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var full = Path.GetFullPath(raw.Trim().Trim('"'));
                    var file = ReadAddedFile(full);
                    // ReadAddedFile runs before the duplicate check, so a duplicate path is still
                    // read, and a missing one still throws.
                    if (sessionAdditions.Add(full)) additions.Add(file);
                }
            } catch (Exception error) {
                readError = error;
                throw;
            } finally {
                try {
                    if (additions.Count > 0) lock (gate) {
                        var existing = new HashSet<string>(files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
                        foreach (var added in additions) if (existing.Add(added.Path)) files.Add(added);
                    }
                } catch {
                    if (readError == null) throw;
                }
            }
        }
        /// <summary>
        /// Builds a file entry, recognising folders by their attribute bit. Failures to read the
        /// attributes are swallowed and leave the sentinel (FileAttributes)(-1). In that case
        /// existence is checked directly, and a path that is neither a folder nor a file throws
        /// FileNotFoundException.
        /// </summary>
        private static QuickFile ReadAddedFile(string path) {
            FileInfo fileInformation = null;
            var attributes = (FileAttributes)(-1);
            try {
                fileInformation = new FileInfo(path);
                fileInformation.Refresh();
                attributes = fileInformation.Attributes;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            } catch (System.Security.SecurityException) {
            } catch (ArgumentException) {
            } catch (NotSupportedException) {
            }
            bool isDirectory;
            if (attributes != (FileAttributes)(-1)) {
                isDirectory = (attributes & FileAttributes.Directory) != 0;
            } else {
                // Fall back to Directory/File on the exact object when its attributes could not be read.
                isDirectory = Directory.Exists(path);
                if (!isDirectory && !File.Exists(path)) {
                    throw new FileNotFoundException("找不到文件或文件夹。", path);
                }
                // Cleared so that Size reads the length through a new FileInfo instead of the one
                // whose read failed.
                fileInformation = null;
            }
            var file = new QuickFile {
                Path = path,
                Name = isDirectory ? new DirectoryInfo(path).Name : Path.GetFileName(path),
                Kind = isDirectory ? "folder" : Kind(path),
                Size = isDirectory ? 0L : (fileInformation ?? new FileInfo(path)).Length,
                Pages = null,
                Error = ""
            };
            // Unknown kinds are still added, carrying an error message, so they stay visible in
            // the list.
            if (file.Kind == "unknown") file.Error = "暂不支持此文件类型";
            return file;
        }
        public void RemoveFile(string path) { ThrowIfDisposed(); lock (gate) files.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)); }
        public void ClearFiles() { ThrowIfDisposed(); lock (gate) files.Clear(); }
        /// <summary>
        /// The index is clamped after removal into 0..Count, so a large index moves the entry to
        /// the end and a negative one to the front. Example: with 5 files, moving to 10 leaves
        /// Count = 4 after removal, so the entry is inserted at 4, the end. A path that is not
        /// listed does nothing.
        /// </summary>
        public void MoveFile(string path, int index) {
            ThrowIfDisposed();
            lock (gate) {
                int old = files.FindIndex(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
                if (old < 0) return;
                var item = files[old];
                files.RemoveAt(old);
                files.Insert(Math.Max(0, Math.Min(index, files.Count)), item);
            }
        }
        /// <summary>
        /// Classifies by extension only, case-insensitively; the file's contents are never read.
        /// Any extension not listed, or none at all, gives unknown.
        /// </summary>
        public static string Kind(string path) {
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".pdf") return "pdf";
            if (extension == ".md" || extension == ".markdown") return "markdown";
            if (new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" }.Contains(extension)) return "image";
            if (new[] { ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm", ".ppt", ".pptx", ".pptm", ".rtf", ".odt", ".ods", ".odp" }.Contains(extension)) return "office";
            return "unknown";
        }

        /// <summary>
        /// Takes settingsGate first and then the named mutex, waiting up to 10 seconds; an
        /// abandoned mutex counts as acquired. It re-reads settings.json, overwrites only the keys
        /// this session owns and writes the file back atomically, so keys it does not set are kept.
        /// Validation may normalise Settings in place, or throw before anything is written.
        /// </summary>
        public void SaveSettings() {
            ThrowIfDisposed();
            lock (settingsGate) using (var mutex = new Mutex(false, SettingsMutexName())) {
                bool owned = false;
                try {
                    // Multiple Quicker processes can save settings at the same time.
                    // One atomic mutex round prevents a holder of one setting from rolling back another.
                    try { owned = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("另一窗口正在保存设置，请稍后重试。");
                    ValidateSettings(Settings);
                    var path = Path.Combine(root, "settings.json");
                    // Read while the mutex is held, so the merge starts from the latest file
                    // rather than the copy loaded at startup. 1 << 20 caps it at 1 MiB.
                    var current = File.Exists(path) ? ReadObject(path, 1 << 20) : new Dictionary<string, object>();
                    var document = new Dictionary<string, object>(current);
                    document["theme"] = Settings.Theme; document["accent"] = Settings.Accent; document["outputMode"] = Settings.OutputMode;
                    document["outputDirectory"] = Settings.OutputDirectory ?? ""; document["namePattern"] = Settings.NamePattern;
                    document["conflict"] = Settings.Conflict; document["continuous"] = Settings.Continuous;
                    document["libreOfficePath"] = Settings.LibreOfficePath ?? "";
                    document["ocrEngine"] = Settings.OcrEngine;
                    document["hideParameterIcons"] = Settings.HideParameterIcons;
                    document["confirmDeleteSources"] = Settings.ConfirmDeleteSources;
                    document["confirmOverwrite"] = Settings.ConfirmOverwrite;
                    document["startupPanelMode"] = Settings.StartupPanelMode;
                    document["lastPanelMode"] = Settings.LastPanelMode;
                    document["panelPosition"] = Settings.PanelPosition;
                    document["compactPanelPosition"] = Settings.CompactPanelPosition;
                    document["compactFavoritesLayout"] = Settings.CompactFavoritesLayout;
                    document["deferStartupDependencies"] = Settings.DeferStartupDependencies;
                    document["retainProcess"] = Settings.RetainProcess;
                    // Written only when a value is set; otherwise any stored value is kept.
                    if (officeDpi.HasValue) document["officeDpi"] = officeDpi.Value;
                    // Both spellings of the previewEnabled key are removed from the saved
                    // document.
                    document.Remove("previewEnabled"); document.Remove("PreviewEnabled");
                    // Once any saved copy or the current settings mark the entry hidden, it stays hidden.
                    bool likeHidden = HasHiddenMarker(savedSettings) || HasHiddenMarker(current) || Settings.LikeHidden;
                    // Written back to Settings as well, so the in-memory flag matches the file.
                    Settings.LikeHidden = likeHidden;
                    document["likeHidden"] = likeHidden;
                    WriteAtomic(path, document, true);
                    // Kept for the next save's hidden-marker check.
                    savedSettings = document;
                } finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// A missing settings.json gives all defaults. Read and validation errors propagate, so a
        /// malformed file fails session construction.
        /// </summary>
        private void LoadSettings() {
            var path = Path.Combine(root, "settings.json");
            savedSettings = File.Exists(path) ? ReadObject(path, 1 << 20) : new Dictionary<string, object>();
            Settings = SettingsFrom(savedSettings);
        }

        // Reads and validates one settings document (settings.json, or a synced copy before it is written).
        private static QuickSettings SettingsFrom(Dictionary<string, object> savedSettings) {
            // Each missing key falls back to its default; for example namePattern becomes
            // {name}_{operation}, conflict becomes rename and retainProcess becomes true.
            var settings = new QuickSettings {
                Theme = StringValue(savedSettings, "theme", "system"),
                Accent = QuickTheme.CanonicalAccent(StringValue(savedSettings, "accent", "teal")),
                OutputMode = StringValue(savedSettings, "outputMode", "source"),
                OutputDirectory = StringValue(savedSettings, "outputDirectory", ""),
                NamePattern = StringValue(savedSettings, "namePattern", "{name}_{operation}"),
                Conflict = StringValue(savedSettings, "conflict", "rename"),
                Continuous = BooleanValue(savedSettings, "continuous", false),
                LibreOfficePath = StringValue(savedSettings, "libreOfficePath", ""),
                OcrEngine = CanonicalOcrEngine(StringValue(savedSettings, "ocrEngine", "online")),
                HideParameterIcons = BooleanValue(savedSettings, "hideParameterIcons", false),
                ConfirmDeleteSources = BooleanValue(savedSettings, "confirmDeleteSources", true),
                ConfirmOverwrite = BooleanValue(savedSettings, "confirmOverwrite", true),
                StartupPanelMode = StringValue(savedSettings, "startupPanelMode", "memory"),
                LastPanelMode = StringValue(savedSettings, "lastPanelMode", "full"),
                PanelPosition = StringValue(savedSettings, "panelPosition", "pointerBottomRight"),
                CompactPanelPosition = StringValue(savedSettings, "compactPanelPosition", "pointerBottomRight"),
                CompactFavoritesLayout = StringValue(savedSettings, "compactFavoritesLayout", "top"),
                DeferStartupDependencies = BooleanValue(savedSettings, "deferStartupDependencies", false),
                RetainProcess = BooleanValue(savedSettings, "retainProcess", true)
            };
            settings.LikeHidden = HasHiddenMarker(savedSettings);
            // An unsupported theme, output mode or conflict, a bad name pattern or a relative
            // output directory throws here.
            ValidateSettings(settings);
            return settings;
        }

        /// <summary>
        /// Normalises in place. The OCR engine, accent and panel and layout values are coerced to
        /// defaults when unknown, while theme, output mode, conflict, name pattern and output
        /// directory throw InvalidDataException. Membership tests are case-sensitive. The name
        /// pattern must be non-blank and at most 200 characters, and the output directory may be
        /// empty but is otherwise rooted.
        /// </summary>
        private static void ValidateSettings(QuickSettings settings) {
            settings.OcrEngine = CanonicalOcrEngine(settings.OcrEngine);
            settings.Accent = QuickTheme.CanonicalAccent(settings.Accent);
            if (!new[] { "memory", "full", "compact" }.Contains(settings.StartupPanelMode)) settings.StartupPanelMode = "memory";
            if (!new[] { "full", "compact" }.Contains(settings.LastPanelMode)) settings.LastPanelMode = "full";
            if (!new[] { "pointerBottomRight", "pointerCenter", "screenCenter" }.Contains(settings.PanelPosition)) settings.PanelPosition = "pointerBottomRight";
            if (!new[] { "pointerBottomRight", "pointerCenter", "screenCenter" }.Contains(settings.CompactPanelPosition)) settings.CompactPanelPosition = "pointerBottomRight";
            if (!new[] { "top", "mixed" }.Contains(settings.CompactFavoritesLayout)) settings.CompactFavoritesLayout = "top";
            if (!new[] { "system", "light", "dark" }.Contains(settings.Theme)) throw new InvalidDataException("主题设置不受支持。");
            if (!new[] { "source", "directory" }.Contains(settings.OutputMode)) throw new InvalidDataException("输出方式应为 source 或 directory。");
            if (!new[] { "rename", "skip", "overwrite" }.Contains(settings.Conflict)) throw new InvalidDataException("重名处理方式不受支持。");
            if (string.IsNullOrWhiteSpace(settings.NamePattern) || settings.NamePattern.Length > 200) throw new InvalidDataException("请填写有效的输出命名规则（最多 200 个字符）。");
            if (!string.IsNullOrWhiteSpace(settings.OutputDirectory) && !Path.IsPathRooted(settings.OutputDirectory)) throw new InvalidDataException("输出目录需要完整路径。");
        }

        /// <summary>
        /// Anything other than offline, compared case-insensitively and including null, becomes
        /// online.
        /// </summary>
        private static string CanonicalOcrEngine(string value) {
            return string.Equals(value, "offline", StringComparison.OrdinalIgnoreCase) ? "offline" : "online";
        }
        // Captures one coherent preference set before long-running work, since SaveSettings
        // may run while an operation is still executing.
        private QuickSettings SnapshotSettings() {
            // Validates under the lock so the snapshot is already normalised, then copies the
            // listed fields into a new object.
            lock (settingsGate) {
                ValidateSettings(Settings);
                return new QuickSettings {
                    Theme = Settings.Theme, Accent = Settings.Accent, OutputMode = Settings.OutputMode, OutputDirectory = Settings.OutputDirectory,
                    NamePattern = Settings.NamePattern, Conflict = Settings.Conflict, Continuous = Settings.Continuous,
                    LibreOfficePath = Settings.LibreOfficePath, OcrEngine = Settings.OcrEngine,
                    HideParameterIcons = Settings.HideParameterIcons, ConfirmDeleteSources = Settings.ConfirmDeleteSources,
                    ConfirmOverwrite = Settings.ConfirmOverwrite, LikeHidden = Settings.LikeHidden, StartupPanelMode = Settings.StartupPanelMode,
                    LastPanelMode = Settings.LastPanelMode, PanelPosition = Settings.PanelPosition, CompactPanelPosition = Settings.CompactPanelPosition,
                    CompactFavoritesLayout = Settings.CompactFavoritesLayout, DeferStartupDependencies = Settings.DeferStartupDependencies,
                    RetainProcess = Settings.RetainProcess
                };
            }
        }
        /// <summary>
        /// The general dependencies come first, then the four scan components in a fixed order.
        /// </summary>
        public IList<Dictionary<string, object>> GetDependencyStatus() {
            ThrowIfDisposed();
            var result = dependencies.GetStatus().ToList();
            result.Add(ScanResources.GetStatus(root));
            result.Add(ScanAiResources.GetStatus(root));
            result.Add(ScanShadowResources.GetStatus(root));
            result.Add(ScanMaskResources.GetStatus(root));
            return result.AsReadOnly();
        }
        /// <summary>Classifies the one file-readiness path that needs no session selection.</summary>
        /// <remarks>
        /// A missing, unreadable, changed, or oversized marker always preserves the modal startup path.
        /// </remarks>
        public bool NeedsStartupDependencySetup() {
            ThrowIfDisposed();
            try {
                // Returns false only if every check passes: schema 1, the current lock hash, the
                // current local path hash, and exactly one tools entry per startup component. Each
                // entry needs a known id, no duplicates, a rooted path to a non-empty file, and
                // unchanged length and write time. Every listed exception also yields true.
                string marker = StartupDependencyMarkerPath();
                if (!File.Exists(marker)) return true;
                // 1 << 17 caps the marker at 128 KiB.
                Dictionary<string, object> document = ReadObject(marker, 1 << 17);
                object schema;
                if (!document.TryGetValue("schemaVersion", out schema) || Convert.ToInt32(schema, Inv) != 1) return true;
                if (!string.Equals(StringValue(document, "lockSha256", ""), StartupLockFingerprint(), StringComparison.Ordinal)) return true;
                if (!string.Equals(StringValue(document, "localPathsSha256", ""), LocalDependencyPathsFingerprint(), StringComparison.Ordinal)) return true;
                if (!document.TryGetValue("tools", out object toolObject)) return true;
                var tools = Values(toolObject);
                // The count check, together with the duplicate rejection below, makes every
                // startup component appear exactly once.
                if (tools.Count != StartupComponents.Length) return true;
                var observed = new HashSet<string>(StringComparer.Ordinal);
                foreach (object raw in tools) {
                    Dictionary<string, object> map = AsMap(raw);
                    string id = StringValue(map, "id", ""), path = StringValue(map, "path", "");
                    if (!StartupComponents.Contains(id) || !observed.Add(id) || !Path.IsPathRooted(path)) return true;
                    var file = new FileInfo(path);
                    if (!file.Exists || file.Length <= 0) return true;
                    if (!map.TryGetValue("length", out object expectedLength)
                        || !map.TryGetValue("lastWriteUtcTicks", out object expectedWrite)) return true;
                    // Length and write ticks must both match exactly, so touching a file without
                    // changing its content still triggers setup.
                    bool unchanged = file.Length == Convert.ToInt64(expectedLength, Inv)
                        && file.LastWriteTimeUtc.Ticks == Convert.ToInt64(expectedWrite, Inv);
                    if (!unchanged) return true;
                }
                return false;
            } catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
            catch (ArgumentException) { return true; }
            catch (FormatException) { return true; }
            catch (OverflowException) { return true; }
            catch (InvalidCastException) { return true; }
        }
    }
}
