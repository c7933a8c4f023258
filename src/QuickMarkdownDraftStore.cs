/*
 * Holds three kinds of helpers: static wrappers that pass scan model resource calls to one shared
 * store each, Markdown preference readers with a bounded heuristic that guesses whether pasted
 * text is Markdown, and plain data holders for long PDF images. The largest part persists a single
 * Markdown draft as a JSON envelope. It takes an in-process lock and then a named mutex keyed by
 * the data directory. A SHA-256 digest of the last read or written file bytes catches changes made
 * by another window. Saves carry a generation number, so a newer SaveAsync or Flush makes older
 * pending saves return without writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace PdfWorkbench {
    /// <summary>
    /// Every public member passes its arguments unchanged to one ScanModelResourceStore. That store
    /// is built once, when the type is first used, from the lock file name, identifiers, display
    /// label, primary model path, required model list and download delegate given below.
    /// </summary>
    public static class ScanShadowResources {
        /// <summary>
        /// The primary model path is also the first entry of the two-entry required list.
        /// ScanMaskResources uses the same layout with a one-entry list.
        /// </summary>
        private static readonly ScanModelResourceStore Store = new ScanModelResourceStore(
            "PdfWorkbench.ScanShadow.resources.lock.json",
            "scan-shadow",
            "scanShadow",
            "白纸强去阴影",
            "models/gcnet.onnx",
            new string[] { "models/gcnet.onnx", "models/drnet.onnx" },
            Dependencies.DownloadScanShadowArchive);

        public static string Ensure(
            string root,
            string source,
            CancellationToken cancellation,
            Action<string, int> progress) {
            // Returns whatever the shared store returns; this wrapper adds no validation, locking
            // or exception handling of its own.
            return Store.Ensure(root, source, cancellation, progress);
        }

        public static string Find(string root) {
            return Store.Find(root);
        }

        public static Dictionary<string, object> GetStatus(string root) {
            return Store.GetStatus(root);
        }

        public static string Import(
            string root,
            string zip,
            CancellationToken cancellation,
            Action<string, int> progress) {
            return Store.Import(root, zip, cancellation, progress);
        }

        public static void SetLocal(
            string root,
            string path,
            CancellationToken cancellation) {
            Store.SetLocal(root, path, cancellation);
        }

        public static string Remove(string root, CancellationToken cancellation) {
            return Store.Remove(root, cancellation);
        }
    }

    /// <summary>
    /// Built the same way as ScanShadowResources, with its own lock file name, identifiers and a
    /// single required model. The two stores therefore keep separate state.
    /// </summary>
    public static class ScanMaskResources {
        /// <summary>
        /// The one model path appears both as the primary path and as the only required entry.
        /// </summary>
        private static readonly ScanModelResourceStore Store = new ScanModelResourceStore(
            "PdfWorkbench.ScanMask.resources.lock.json",
            "scan-mask",
            "scanMask",
            "原照纸张分割（实验）",
            "models/u2netp.onnx",
            new string[] { "models/u2netp.onnx" },
            Dependencies.DownloadScanMaskArchive);

        public static string Ensure(
            string root,
            string source,
            CancellationToken cancellation,
            Action<string, int> progress) {
            return Store.Ensure(root, source, cancellation, progress);
        }

        public static string Find(string root) {
            return Store.Find(root);
        }

        public static Dictionary<string, object> GetStatus(string root) {
            return Store.GetStatus(root);
        }

        public static string Import(
            string root,
            string zip,
            CancellationToken cancellation,
            Action<string, int> progress) {
            return Store.Import(root, zip, cancellation, progress);
        }

        public static void SetLocal(
            string root,
            string path,
            CancellationToken cancellation) {
            Store.SetLocal(root, path, cancellation);
        }

        public static string Remove(string root, CancellationToken cancellation) {
            return Store.Remove(root, cancellation);
        }
    }

    // Reading the Markdown preferences remains passive; the caller decides when
    // a clipboard result and this opt-in pref may authorize opening the editor.
    internal static class QuickMarkdownPreferences {
        /// <summary>
        /// These keys are read from the same dictionary, which is an untyped map. Validate checks
        /// that each one, when present, holds a boxed bool.
        /// </summary>
        internal const string ClipboardAutoReadKey =
            "markdownClipboardAutoRead";
        internal const string FeatureEnabledKey = "markdownEnabled";
        /// <summary>
        /// The feature is on by default: a null dictionary or a missing key gives true. A present
        /// value counts only when it is a bool true, so a value of "yes" or 1 turns the feature
        /// off.
        /// </summary>
        internal static bool FeatureEnabled(IDictionary<string, object> preferences) {
            object value;
            // A pref file lacking the key keeps the feature enabled. An
            // explicit false disables it.
            return preferences == null ||
                !preferences.TryGetValue(FeatureEnabledKey, out value) ||
                (value is bool && (bool)value);
        }

        /// <summary>
        /// Auto-read is off by default, the reverse of FeatureEnabled. Only a stored bool true
        /// enables it; null preferences, a missing key or a non-bool value all give false.
        /// </summary>
        internal static bool ClipboardAutoReadEnabled(
            IDictionary<string, object> preferences) {
            object value;
            return preferences != null &&
                preferences.TryGetValue(ClipboardAutoReadKey, out value) &&
                value is bool && (bool)value;
        }

        internal static void SetClipboardAutoReadEnabled(
            IDictionary<string, object> preferences, bool enabled) {
            // Stores a boxed bool, so the value passes Validate and reads back through
            // ClipboardAutoReadEnabled. A null dictionary fails here with a
            // NullReferenceException.
            preferences[ClipboardAutoReadKey] = enabled;
        }

        /// <summary>
        /// Checks types only. Missing keys pass, and the clipboard key is checked before the
        /// feature key, so the first failing key decides the message. A null dictionary is not
        /// handled and fails on the first TryGetValue.
        /// </summary>
        internal static void Validate(IDictionary<string, object> preferences) {
            object value;
            if (preferences.TryGetValue(ClipboardAutoReadKey, out value) &&
                !(value is bool)) {
                throw new InvalidDataException(
                    "Markdown 自动读取剪贴板开关需要布尔值。");
            }
            if (preferences.TryGetValue(FeatureEnabledKey, out value) &&
                !(value is bool)) {
                throw new InvalidDataException(
                    "Markdown 功能开关需要布尔值。");
            }
        }

        // Deliberately imperfect but finite, linear detection. It is a UI
        // suggestion only; the timer is a hostile-input CPU backstop rather
        // than a semantic parser limit on normal documents.
        internal static bool HasMarkdownSyntax(string text) {
            // Scans line by line and returns true at the first block or inline construct it
            // recognizes. Each line first gets a block check on its start, then a single
            // left-to-right inline pass for links, code spans and emphasis. Null, empty or
            // all-whitespace text gives false at once. If more than 250 ms pass, the result is
            // false rather than a partial answer.
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }
            // The clock is checked once per line and every 2048 scanned characters, so one huge
            // line still reaches the 250 ms cutoff.
            Stopwatch timer = Stopwatch.StartNew();
            bool previousText = false;
            bool previousPipe = false;
            int lineStart = 0;
            int scanned = 0;
            // Holds one slot per emphasis kind, storing the index where it could open. Slots 0–2
            // are *, ** and ***; slots 3–5 are _, __ and ___; slot 6 is ~~. A value of -1 means
            // not open, and all slots reset at the start of each line.
            int[] emphasisOpen = new int[7];
            while (lineStart < text.Length) {
                if (timer.ElapsedMilliseconds > 250) {
                    return false;
                }
                int lf = text.IndexOf('\n', lineStart);
                // A CRLF line drops its '\r', so a line ending is never taken as content or as a
                // trailing character of a marker.
                int lineEnd = lf < 0 ? text.Length : lf;
                if (lineEnd > lineStart && text[lineEnd - 1] == '\r') {
                    lineEnd--;
                }
                // Counts at most four leading spaces. Four or more make the indent too deep for
                // the block check below, but the inline pass still runs from the skipped position.
                int blockStart = lineStart;
                while (blockStart < lineEnd && blockStart - lineStart < 4 &&
                    text[blockStart] == ' ') {
                    blockStart++;
                }
                bool lineText = false;
                bool linePipe = false;
                // The blockStart < lineEnd test keeps empty or all-space lines out of
                // HasMarkdownBlock, which reads text[start] without a bounds check.
                if (blockStart - lineStart <= 3 && blockStart < lineEnd &&
                    HasMarkdownBlock(text, blockStart, lineEnd,
                    previousText, previousPipe)) {
                    return true;
                }
                // A line that is only a drive path, a UNC path or a whitespace-free web URL skips
                // all inline parsing. Its underscores, asterisks or brackets therefore never count
                // as Markdown.
                bool bareInput = IsBareMarkdownInputPath(
                    text, blockStart, lineEnd);
                // This link and code-span state lives for one line only. Constructs that span
                // lines are not matched by the inline pass.
                int linkLabel = -1;
                int linkTarget = -1;
                int codeStart = -1;
                int codeTicks = 0;
                bool linkText = false;
                bool codeText = false;
                for (int i = 0; i < emphasisOpen.Length; i++) {
                    emphasisOpen[i] = -1;
                }
                for (int i = blockStart; i < lineEnd; i++) {
                    // The shared counter runs across all lines, so the clock is read once every
                    // 2048 characters of the whole text.
                    if ((++scanned & 2047) == 0 && timer.ElapsedMilliseconds > 250) {
                        return false;
                    }
                    char letter = text[i];
                    // Both flags are set before the bare-path skip, so a path line still counts as
                    // text for a setext underline or as a pipe line for a table divider on the
                    // next line.
                    lineText |= !char.IsWhiteSpace(letter);
                    linePipe |= letter == '|';
                    if (bareInput) {
                        continue;
                    }
                    // A backslash hides the next character, so "\*a\*" does not count as emphasis.
                    // A trailing backslash simply ends the line.
                    if (letter == '\\') {
                        if (i + 1 < lineEnd) {
                            i++;
                        }
                        continue;
                    }
                    // Inside a link target, a ')' after any non-whitespace completes a link.
                    // "[a](b)" matches, but "[a]()" and "[a]( )" do not. A bare ')' or a new '['
                    // abandons the target.
                    if (linkTarget >= 0) {
                        if (letter == ')' && linkText) {
                            return true;
                        }
                        linkText |= !char.IsWhiteSpace(letter);
                        if (letter == ')' || letter == '[') {
                            linkTarget = -1;
                            linkText = false;
                        }
                    }
                    // Only the latest '[' is remembered. In "[x [y](z)" the label starts at the
                    // second bracket.
                    if (letter == '[') {
                        linkLabel = i;
                    }
                    // A ']' directly followed by '(' starts a target only if the label is
                    // non-empty or the brackets belong to an image "![](". Example "[a](b)": the
                    // label is at 0 and ']' is at 2, which is greater than 1, so the target starts
                    // at index 4.
                    if (letter == ']' && linkLabel >= 0 && i + 1 < lineEnd &&
                        text[i + 1] == '(' &&
                        (i > linkLabel + 1 ||
                        (linkLabel > blockStart && text[linkLabel - 1] == '!'))) {
                        linkTarget = i + 2;
                        linkText = false;
                        i++;
                        continue;
                    }
                    // The whole backtick run is measured. A later run of the same length, after
                    // non-whitespace between them, completes a code span, so "`x`" matches. A run
                    // of a different length replaces the remembered opener, and the scan then
                    // skips past the run.
                    if (letter == '`') {
                        int count = 1;
                        while (i + count < lineEnd && text[i + count] == '`') {
                            count++;
                        }
                        if (codeTicks == count && codeStart >= 0) {
                            if (codeText) {
                                return true;
                            }
                        }
                        codeStart = i;
                        codeTicks = count;
                        codeText = false;
                        i += count - 1;
                        continue;
                    }
                    if (codeStart >= 0) {
                        codeText |= !char.IsWhiteSpace(letter);
                    }
                    // Only *, _ and ~ can be emphasis; every other character ends its step here.
                    if (letter != '*' && letter != '_' && letter != '~') {
                        continue;
                    }
                    int run = 1;
                    while (i + run < lineEnd && text[i + run] == letter) {
                        run++;
                    }
                    // Maps a run to a slot. "*" goes to 0, "**" to 1 and "___" to 5, while only
                    // "~~" reaches 6. A run of four or more, or a single or triple tilde, gives -1
                    // and is ignored.
                    int slot = run <= 3 && letter != '~'
                        ? (letter == '*' ? 0 : 3) + run - 1
                        : letter == '~' && run == 2 ? 6 : -1;
                    if (slot >= 0) {
                        // Runs of ** and *** may open or close inside a word. A single * and any
                        // underscore run need a word boundary.
                        bool intraword = letter == '*' && run >= 2;
                        bool hasBefore = i > blockStart &&
                            !char.IsWhiteSpace(text[i - 1]);
                        // Closing needs a non-space character before the run and, unless the run
                        // is intraword, the end of the line, whitespace or punctuation after it.
                        bool close = hasBefore && (intraword ||
                            i + run == lineEnd ||
                            char.IsWhiteSpace(text[i + run]) ||
                            char.IsPunctuation(text[i + run]));
                        // Needs at least one character between the opener and the closer. For
                        // "*a*" the opener is at 0 and the closer at 2, and 2 > 0 + 1, so it
                        // matches. "**" alone never closes.
                        if (close && emphasisOpen[slot] >= 0 &&
                            i > emphasisOpen[slot] + run) {
                            return true;
                        }
                        // Opening needs a non-space character after the run, and the line start,
                        // whitespace or one of the listed ASCII or full-width opening marks before
                        // it. Intraword runs skip the check on the character before.
                        bool canOpen = i + run < lineEnd &&
                            !char.IsWhiteSpace(text[i + run]) &&
                            (intraword || i == blockStart ||
                            char.IsWhiteSpace(text[i - 1]) ||
                            "([{\"'“‘：:，,；;！？!?".IndexOf(
                            text[i - 1]) >= 0);
                        if (canOpen) {
                            emphasisOpen[slot] = i;
                        }
                    }
                    // Skips the rest of the run, so "***" is weighed once as one run of three, not
                    // three times.
                    i += run - 1;
                }
                previousText = lineText;
                previousPipe = linePipe;
                // The final line has no '\n'; without this break the loop would restart at index
                // 0.
                if (lf < 0) {
                    break;
                }
                lineStart = lf + 1;
            }
            return false;
        }

        /// <summary>
        /// Tests block markers in a fixed order: ATX heading, bullet, ordered item, blockquote,
        /// fence and "$$". Lines longer than 8192 characters stop before the three scans that
        /// follow: thematic break, setext '=' underline and table divider. The last two also depend
        /// on the previous line.
        /// </summary>
        private static bool HasMarkdownBlock(string text, int start, int end,
            bool previousText, bool previousPipe) {
            char first = text[start];
            int cursor = start;
            if (first == '#') {
                while (cursor < end && text[cursor] == '#') {
                    cursor++;
                }
                // Allows one to six '#' followed by whitespace and content. "####### x" and "#tag"
                // both fail.
                if (cursor - start <= 6 &&
                    HasMarkdownSpacedContent(text, cursor, end)) {
                    return true;
                }
            }
            if (first == '-' || first == '+' || first == '*') {
                // A bullet needs whitespace and then content, so "-x" and "- " fail. "***" reaches
                // the thematic break check further down instead.
                if (HasMarkdownSpacedContent(text, start + 1, end)) {
                    return true;
                }
            }
            if (first >= '0' && first <= '9') {
                cursor = start;
                // Reads at most ten digits, and the test below accepts at most nine before '.' or
                // ')'. "12. x" matches, while "2024.5" fails because '5' is not whitespace.
                while (cursor < end && cursor - start < 10 &&
                    text[cursor] >= '0' && text[cursor] <= '9') {
                    cursor++;
                }
                if (cursor - start <= 9 && cursor < end &&
                    (text[cursor] == '.' || text[cursor] == ')') &&
                    HasMarkdownSpacedContent(text, cursor + 1, end)) {
                    return true;
                }
            }
            if (first == '>') {
                cursor = start;
                while (cursor < end && text[cursor] == '>') {
                    cursor++;
                }
                // Any depth of '>' counts, but content must follow, so ">>" alone fails.
                if (HasMarkdownSpacedContent(text, cursor, end)) {
                    return true;
                }
            }
            if (first == '`' || first == '~') {
                cursor = start;
                while (cursor < end && text[cursor] == first &&
                    cursor - start < 3) {
                    cursor++;
                }
                // Three fence characters are enough, with an info string or without one. "``"
                // fails, and a mixed "`~`" stops counting at the second character.
                if (cursor - start >= 3) {
                    return true;
                }
            }
            // "$$" at the start of a line counts as a math block whatever follows.
            if (first == '$' && start + 1 < end && text[start + 1] == '$') {
                return true;
            }
            if (end - start > 8192) {
                return false;
            }
            // A line made only of the marker and whitespace, with at least three markers, is a
            // thematic break. "- - -" and "***" match, "--" does not. This also covers '-' setext
            // underlines.
            if (first == '*' || first == '-' || first == '_') {
                int markers = 0;
                cursor = start;
                while (cursor < end && (text[cursor] == first ||
                    char.IsWhiteSpace(text[cursor]))) {
                    if (text[cursor] == first) {
                        markers++;
                    }
                    cursor++;
                }
                if (cursor == end && markers >= 3) {
                    return true;
                }
            }
            // An '=' underline counts only under a line that had non-whitespace text, and it may
            // carry only trailing whitespace. "===" matches, "== =" does not.
            if (previousText && first == '=') {
                cursor = start;
                while (cursor < end && text[cursor] == '=') {
                    cursor++;
                }
                int markers = cursor - start;
                while (cursor < end && char.IsWhiteSpace(text[cursor])) {
                    cursor++;
                }
                if (markers >= 3 && cursor == end) {
                    return true;
                }
            }
            // A divider row counts only right after a line that contained a '|'.
            return previousPipe && IsMarkdownTableDivider(text, start, end);
        }

        private static bool HasMarkdownSpacedContent(
            string text, int cursor, int end) {
            // Requires at least one whitespace character right at cursor and then non-whitespace.
            // "# t" passes; "#t", "# " and a marker at the end of the line fail.
            if (cursor >= end || !char.IsWhiteSpace(text[cursor])) {
                return false;
            }
            while (cursor < end && char.IsWhiteSpace(text[cursor])) {
                cursor++;
            }
            return cursor < end;
        }

        private static bool IsMarkdownTableDivider(
            string text, int start, int end) {
            // Trims trailing whitespace, then strips at most one outer pipe on each side, so
            // "|:---|---:|" is split into exactly two cells.
            while (end > start && char.IsWhiteSpace(text[end - 1])) {
                end--;
            }
            if (start < end && text[start] == '|') {
                start++;
            }
            if (end > start && text[end - 1] == '|') {
                end--;
            }
            int columns = 0;
            while (start < end) {
                int separator = text.IndexOf('|', start, end - start);
                int stop = separator < 0 ? end : separator;
                int cursor = start;
                while (cursor < stop && char.IsWhiteSpace(text[cursor])) {
                    cursor++;
                }
                if (cursor < stop && text[cursor] == ':') {
                    cursor++;
                }
                int count = 0;
                while (cursor < stop && text[cursor] == '-') {
                    cursor++;
                    count++;
                }
                if (cursor < stop && text[cursor] == ':') {
                    cursor++;
                }
                while (cursor < stop && char.IsWhiteSpace(text[cursor])) {
                    cursor++;
                }
                // Each cell must be an optional colon, at least three dashes and an optional
                // colon, with only whitespace around them. An empty cell from "||" or a "--" cell
                // rejects the whole row.
                if (count < 3 || cursor != stop) {
                    return false;
                }
                columns++;
                if (separator < 0) {
                    break;
                }
                start = separator + 1;
            }
            // One column is not enough, so a lone "---" or "|---|" is not a divider here.
            return columns >= 2;
        }

        private static bool IsBareMarkdownInputPath(
            string text, int start, int end) {
            // A drive path such as a letter, a colon and a slash matches even if spaces follow. So
            // does a UNC prefix.
            if (end - start >= 3 && char.IsLetter(text[start]) && text[start + 1] == ':' &&
                (text[start + 2] == '\\' || text[start + 2] == '/')) {
                return true;
            }
            if (end - start >= 2 && text[start] == '\\' && text[start + 1] == '\\') {
                return true;
            }
            bool web = (end - start >= 7 &&
                string.Compare(text, start, "http://", 0, 7,
                StringComparison.OrdinalIgnoreCase) == 0) ||
                (end - start >= 8 &&
                string.Compare(text, start, "https://", 0, 8,
                StringComparison.OrdinalIgnoreCase) == 0);
            if (!web) {
                return false;
            }
            for (int i = start; i < end; i++) {
                if (char.IsWhiteSpace(text[i])) {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A mutable bag of fields with empty-string defaults. The draft store copies it through
    /// Snapshot on the way in and out, so callers never share an instance with it.
    /// </summary>
    public sealed class QuickMarkdownDraftRecord {
        public bool SourceDirty;
        public string Text = "";
        public string Title = "";
        public string Resources = "";
        public string SourcePath = "";
    }

    /// <summary>
    /// Holds only defaults: 5 pages per image, width mode "dpi" at 144, a fixed width of 1200, a
    /// "uniform" width fit and a white background. Gap and Margin start at zero. The two constants
    /// are declared limits of 30,000 per edge and 60,000,000 pixels.
    /// </summary>
    internal sealed class PdfLongImageSettings {
        internal const int MaximumEdge = 30000;
        internal const long MaximumPixels = 60000000L;

        internal int Gap;
        internal int Margin;
        internal int PagesPerImage = 5;
        internal string WidthMode = "dpi";
        internal string WidthFit = "uniform";
        internal double Dpi = 144.0;
        internal int Width = 1200;
        internal System.Drawing.Color Background = System.Drawing.Color.White;
    }

    /// <summary>
    /// A plain per-page size record with a page number.
    /// </summary>
    internal sealed class PdfLongImagePage {
        internal int Number;
        internal int Width;
        internal int Height;
    }

    internal sealed class PdfLongImageGroup {
        internal int Width;
        internal int Height;
        /// <summary>
        /// The list reference is fixed, but its contents may be added to or cleared.
        /// </summary>
        internal readonly List<PdfLongImagePage> Pages = new List<PdfLongImagePage>();
    }

    // A single JSON file owns the editable Markdown snapshot. Save writes
    // through a same-volume temporary file and either replaces an unchanged
    // source or keeps the previous valid file. Corrupt input is never repaired
    // by silently substituting an empty draft.
    internal sealed class QuickMarkdownDraftStore {
        /// <summary>
        /// The text limit is counted in characters and checked in Snapshot. The file limit is 64
        /// MiB, or 67,108,864 bytes. It bounds the file read, the bytes written and the
        /// serializer's MaxJsonLength.
        /// </summary>
        internal const int MaximumTextLength = 8000000;
        private const int MaximumFileBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Read rejects any file whose "format" value is not exactly this string.
        /// </summary>
        private const string Format = "PdfWorkbench.MarkdownDraft";
        private readonly string root;
        private readonly string filePath;
        /// <summary>
        /// The gate serializes Load and Save inside this process; the named mutex does the same
        /// between processes using the same directory.
        /// </summary>
        private readonly object gate = new object();
        private readonly string mutexName;
        /// <summary>
        /// Incremented by each SaveAsync and Flush call. A Save whose request number no longer
        /// matches has been superseded and returns without writing. Load does not change it.
        /// </summary>
        private long generation;
        private bool initialized;
        /// <summary>
        /// The SHA-256 hex of the file bytes last read or written, or null when no file existed. A
        /// Save refuses to write when the file on disk no longer hashes to it.
        /// </summary>
        private string expectedDigest;

        internal QuickMarkdownDraftStore(string directory) {
            // The directory must be non-blank and rooted. A relative path would make the file and
            // the mutex name depend on the current directory.
            if (string.IsNullOrWhiteSpace(directory) ||
                !Path.IsPathRooted(directory)) {
                throw new ArgumentException(
                    "MD 编辑记录需要有效的动作数据目录。", "directory");
            }
            root = Path.GetFullPath(directory);
            filePath = Path.Combine(root, "markdown-draft.json");
            using (SHA256 sha = SHA256.Create()) {
                // The mutex name comes from the upper-cased full path, so different casings of one
                // directory share a mutex. The Local\ prefix limits it to the current session.
                mutexName = @"Local\PdfWorkbench.MarkdownDraft." + Hex(
                    sha.ComputeHash(Utf8.GetBytes(root.ToUpperInvariant())));
            }
        }

        /// <summary>
        /// Reads under both locks and adopts the file's digest as the baseline for later conflict
        /// checks. Returns null when no file exists and a validated copy otherwise. A corrupt file
        /// throws, and the baseline is then left as it was.
        /// </summary>
        internal QuickMarkdownDraftRecord Load(
            CancellationToken cancellation) {
            lock (gate) {
                using (Mutex mutex = new Mutex(false, mutexName)) {
                    bool owned = false;
                    try {
                        Enter(mutex, cancellation);
                        owned = true;
                        DiskRecord disk = Read(cancellation);
                        expectedDigest = disk.Digest;
                        initialized = true;
                        return disk.Value == null ? null : Snapshot(disk.Value);
                    } finally {
                        if (owned) {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }

        internal Task SaveAsync(
            QuickMarkdownDraftRecord draft,
            CancellationToken cancellation) {
            // The snapshot is taken on the calling thread. Validation errors are thrown right
            // here, and later edits to the caller's record cannot reach the saved copy.
            QuickMarkdownDraftRecord snapshot = Snapshot(draft);
            // Taking a new number here makes every save still queued or running from an earlier
            // call give up at its next check.
            long request = Interlocked.Increment(ref generation);
            // Always run on the ThreadPool. Joining a mutex or doing disk I/O on
            // the WebView message thread would freeze the whole UI.
            return Task.Run(delegate {
                Save(snapshot, request, cancellation);
            }, cancellation);
        }

        /// <summary>
        /// Saves synchronously on the calling thread and cannot be canceled. It still bumps the
        /// generation, so pending async saves drop out, and it can still wait up to five seconds
        /// for the mutex.
        /// </summary>
        internal void Flush(QuickMarkdownDraftRecord draft) {
            QuickMarkdownDraftRecord snapshot = Snapshot(draft);
            long request = Interlocked.Increment(ref generation);
            Save(snapshot, request, CancellationToken.None);
        }

        private void Save(QuickMarkdownDraftRecord draft, long request,
            CancellationToken cancellation) {
            // An early check without the lock lets a superseded request skip waiting for the gate.
            if (Obsolete(request)) {
                return;
            }
            lock (gate) {
                cancellation.ThrowIfCancellationRequested();
                if (Obsolete(request)) {
                    return;
                }
                using (Mutex mutex = new Mutex(false, mutexName)) {
                    bool owned = false;
                    string temporary = null;
                    try {
                        Enter(mutex, cancellation);
                        owned = true;
                        if (Obsolete(request)) {
                            return;
                        }
                        // Compare before replacing so another window cannot
                        // overwrite this process's newer state.
                        DiskRecord disk = Read(cancellation);
                        // Any difference between the file and the baseline stops the save with an
                        // IOException and leaves the file untouched. This includes a file deleted
                        // or created by another window, because a missing file has a null digest.
                        if (initialized &&
                            !string.Equals(expectedDigest, disk.Digest,
                            StringComparison.Ordinal)) {
                            throw new IOException(
                                "MD 编辑记录已由另一窗口更改，本次未覆盖。"
                                + "请保留当前文本，重新打开后再处理。");
                        }
                        // A Save without a prior Load adopts whatever is on disk as its baseline,
                        // so its first write never reports a conflict.
                        if (!initialized) {
                            expectedDigest = disk.Digest;
                            initialized = true;
                        }
                        // When the stored draft already equals this one, nothing is written and
                        // the baseline stays. Same is false when no valid draft exists yet.
                        if (Same(disk.Value, draft)) {
                            return;
                        }
                        // Copies the existing envelope and draft maps so keys this code does not
                        // know survive the rewrite; only the keys set below change.
                        Dictionary<string, object> envelope = disk.Envelope == null
                            ? NewMap()
                            : NewMap(disk.Envelope);
                        Dictionary<string, object> payload = disk.Draft == null
                            ? NewMap()
                            : NewMap(disk.Draft);
                        payload["text"] = draft.Text;
                        payload["title"] = draft.Title;
                        payload["resources"] = draft.Resources;
                        payload["sourcePath"] = draft.SourcePath;
                        payload["sourceDirty"] = draft.SourceDirty;
                        envelope["format"] = Format;
                        envelope["schemaVersion"] = 1;
                        // A fresh revision is made on every write, and Read requires it to parse
                        // as a Guid.
                        envelope["revision"] = Guid.NewGuid()
                            .ToString("N");
                        envelope["draft"] = payload;
                        // The round-trip "o" format gives an ISO 8601 UTC timestamp that does not
                        // depend on culture.
                        envelope["updatedUtc"] = DateTime.UtcNow
                            .ToString("o", CultureInfo.InvariantCulture);
                        byte[] bytes = Utf8.GetBytes(Json().Serialize(envelope));
                        // The size is checked after encoding. Large text can pass Snapshot and
                        // still exceed 64 MiB once escaped as JSON.
                        if (bytes.Length > MaximumFileBytes) {
                            throw new InvalidDataException(
                                "MD 编辑记录超过本地保存大小限制。");
                        }
                        cancellation.ThrowIfCancellationRequested();
                        if (Obsolete(request)) {
                            return;
                        }
                        // The directory is checked both before and after CreateDirectory, so a
                        // link that appears at either point is refused.
                        RejectReparse(root);
                        Directory.CreateDirectory(root);
                        RejectReparse(root);
                        // A random name in the same directory keeps the later replace on one
                        // volume. CreateNew fails instead of reusing a file that is already there.
                        temporary = Path.Combine(root,
                            ".markdown-draft-" + Guid.NewGuid().ToString("N")
                            + ".tmp");
                        RejectReparse(temporary);
                        using (FileStream stream = new FileStream(
                            temporary, FileMode.CreateNew, FileAccess.Write,
                            FileShare.None, 64 * 1024,
                            FileOptions.WriteThrough)) {
                            // Writes in 64 KiB chunks, checking cancellation and supersession
                            // between them. An early return leaves the partial temporary file for
                            // the finally block to delete.
                            for (int offset = 0; offset < bytes.Length;
                                offset += 64 * 1024) {
                                cancellation.ThrowIfCancellationRequested();
                                if (Obsolete(request)) {
                                    return;
                                }
                                stream.Write(bytes, offset,
                                    Math.Min(64 * 1024,
                                    bytes.Length - offset));
                            }
                            // WriteThrough together with Flush(true) pushes the bytes to disk
                            // before the swap, so the replace never exposes unwritten data.
                            stream.Flush(true);
                        }
                        cancellation.ThrowIfCancellationRequested();
                        if (Obsolete(request)) {
                            return;
                        }
                        RejectReparse(filePath);
                        RejectReparse(temporary);
                        if (File.Exists(filePath)) {
                            // Replace swaps in the new file without keeping a backup; Move is used
                            // only when there is no earlier file to replace.
                            File.Replace(temporary, filePath, null);
                        } else {
                            File.Move(temporary, filePath);
                        }
                        // Clearing the path keeps the finally block from deleting it. The new
                        // baseline is the digest of exactly the bytes just written.
                        temporary = null;
                        expectedDigest = Digest(bytes);
                    } finally {
                        // Cleanup failures are swallowed so the exception that caused the early
                        // exit, if any, is the one that surfaces.
                        if (temporary != null) {
                            try {
                                RejectReparse(temporary);
                                if (File.Exists(temporary)) {
                                    File.Delete(temporary);
                                }
                            } catch (IOException) {
                            } catch (UnauthorizedAccessException) {
                            }
                        }
                        // The mutex is released only after Enter returned; a cancellation or
                        // timeout inside Enter leaves nothing to release.
                        if (owned) {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }

        private DiskRecord Read(CancellationToken cancellation) {
            cancellation.ThrowIfCancellationRequested();
            RejectReparse(filePath);
            // A missing file is not an error. It yields an all-null record whose null digest
            // becomes the baseline.
            if (!File.Exists(filePath)) {
                return new DiskRecord();
            }
            byte[] bytes;
            using (FileStream stream = new FileStream(
                filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // An empty file or one over 64 MiB is treated as corrupt. The cap also makes the
                // int cast below safe.
                if (stream.Length <= 0 || stream.Length > MaximumFileBytes) {
                    throw Corrupt();
                }
                bytes = new byte[(int)stream.Length];
                int filled = 0;
                while (filled < bytes.Length) {
                    cancellation.ThrowIfCancellationRequested();
                    int read = stream.Read(bytes, filled,
                        Math.Min(64 * 1024, bytes.Length - filled));
                    // A read of zero bytes before the buffer fills means the file shrank while
                    // being read; this is reported as an IOException, not as corruption.
                    if (read == 0) {
                        throw new IOException(
                            "MD 编辑记录读取不完整，原文件已保留。");
                    }
                    filled += read;
                }
            }
            try {
                // Strict UTF-8 decoding throws on invalid bytes, and that error becomes a corrupt
                // report below. A leading BOM is dropped before parsing but stays inside the
                // digested bytes.
                string json = Utf8.GetString(bytes);
                if (json.Length > 0 && json[0] == '\uFEFF') {
                    json = json.Substring(1);
                }
                Dictionary<string, object> envelope = Map(
                    Json().DeserializeObject(json));
                object value;
                if (!envelope.TryGetValue("format", out value) ||
                    !(value is string) || (string)value != Format) {
                    throw Corrupt();
                }
                // The schema number must arrive from the parser as an int equal to 1; any other
                // value or type is refused.
                if (!envelope.TryGetValue("schemaVersion", out value) ||
                    !(value is int) || (int)value != 1) {
                    throw Corrupt();
                }
                Guid ignoredRevision;
                if (!envelope.TryGetValue("revision", out value) ||
                    !(value is string) ||
                    !Guid.TryParse((string)value, out ignoredRevision)) {
                    throw Corrupt();
                }
                if (!envelope.TryGetValue("draft", out value)) {
                    throw Corrupt();
                }
                Dictionary<string, object> data = Map(value);
                // All four text fields are required strings, so a missing key or a null value
                // makes the file corrupt.
                QuickMarkdownDraftRecord record =
                    new QuickMarkdownDraftRecord {
                        Text = RequiredText(data, "text"),
                        Title = RequiredText(data, "title"),
                        Resources = RequiredText(data, "resources"),
                        SourcePath = RequiredText(data, "sourcePath")
                    };
                // sourceDirty is optional and defaults to false, but a value that is present must
                // be a bool.
                if (data.TryGetValue("sourceDirty", out value)) {
                    if (!(value is bool)) {
                        throw Corrupt();
                    }
                    record.SourceDirty = (bool)value;
                }
                // Run for validation only: its lengths and path rules reject a file that Save
                // itself would refuse to write. The copy is discarded.
                Snapshot(record);
                cancellation.ThrowIfCancellationRequested();
                return new DiskRecord {
                    Envelope = envelope,
                    Draft = data,
                    Value = record,
                    Digest = Digest(bytes)
                };
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception exception) {
                if (exception is ArgumentException ||
                    exception is InvalidOperationException ||
                    exception is InvalidDataException ||
                    exception is DecoderFallbackException) {
                    throw Corrupt(exception);
                }
                throw;
            }
        }

        private bool Obsolete(long request) {
            // True once a later SaveAsync or Flush has taken a newer number.
            return Interlocked.Read(ref generation) != request;
        }

        private static QuickMarkdownDraftRecord Snapshot(
            QuickMarkdownDraftRecord draft) {
            // Nulls become empty strings. The limits are 8,000,000 characters of text, 120 of
            // title and 32,767 each for resources and source path. A non-empty source path must be
            // rooted, and neither path may contain a NUL character.
            if (draft == null) {
                throw new ArgumentNullException("draft");
            }
            QuickMarkdownDraftRecord result = new QuickMarkdownDraftRecord {
                Text = draft.Text ?? "",
                Title = draft.Title ?? "",
                Resources = draft.Resources ?? "",
                SourcePath = draft.SourcePath ?? "",
                SourceDirty = draft.SourceDirty
            };
            if (result.Text.Length > MaximumTextLength ||
                result.Title.Length > 120 ||
                result.Resources.Length > 32767 ||
                result.SourcePath.Length > 32767) {
                throw new InvalidDataException(
                    "MD 编辑记录中的文本、名称或路径过长。");
            }
            if (result.SourcePath.Length > 0) {
                if (!Path.IsPathRooted(result.SourcePath) ||
                    result.SourcePath.IndexOf('\0') >= 0) {
                    throw new InvalidDataException(
                        "MD 编辑记录的源文件路径无效。");
                }
            }
            if (result.Resources.IndexOf('\0') >= 0) {
                throw new InvalidDataException(
                    "MD 编辑记录的图片资源目录无效。");
            }
            return result;
        }

        private static bool Same(QuickMarkdownDraftRecord left,
            QuickMarkdownDraftRecord right) {
            // Two nulls count as different, so a missing or invalid disk record never suppresses a
            // write. Strings are compared ordinally.
            return left != null && right != null &&
                left.Text == right.Text && left.Title == right.Title &&
                left.Resources == right.Resources &&
                left.SourcePath == right.SourcePath &&
                left.SourceDirty == right.SourceDirty;
        }

        /// <summary>
        /// Polls in 40 ms steps and checks cancellation between them, for about five seconds in
        /// total, before giving up with an IOException. An abandoned mutex is still acquired by
        /// that wait, so it counts as entered.
        /// </summary>
        private static void Enter(Mutex mutex, CancellationToken cancellation) {
            Stopwatch wait = Stopwatch.StartNew();
            do {
                cancellation.ThrowIfCancellationRequested();
                try {
                    if (mutex.WaitOne(40)) {
                        return;
                    }
                } catch (AbandonedMutexException) {
                    return;
                }
            } while (wait.ElapsedMilliseconds < 5000);
            throw new IOException("另一窗口正在保存 MD 编辑记录，请稍后重试。");
        }

        private static void RejectReparse(string path) {
            // Checks the path root first and then each deeper component in turn. For root\a\b it
            // checks root, root\a and root\a\b. Any existing component marked as a reparse point
            // is refused; components that do not exist yet are skipped.
            string full = Path.GetFullPath(path);
            string rooted = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(rooted)) {
                throw new InvalidDataException("MD 编辑记录路径无效。");
            }
            string[] parts = full.Substring(rooted.Length).Split(
                new char[] { Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            for (int i = -1; i < parts.Length; i++) {
                if (i >= 0) {
                    rooted = Path.Combine(rooted, parts[i]);
                }
                try {
                    if ((File.GetAttributes(rooted) &
                        FileAttributes.ReparsePoint) != 0) {
                        throw new InvalidDataException(
                            "MD 编辑记录路径不能经过重解析点。");
                    }
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {
                }
            }
        }

        private static Dictionary<string, object> Map(object value) {
            // Any JSON value that is not an object, such as an array or a string, makes the file
            // corrupt.
            Dictionary<string, object> result =
                value as Dictionary<string, object>;
            if (result == null) {
                throw Corrupt();
            }
            return result;
        }

        private static Dictionary<string, object> NewMap() {
            // Keys are compared ordinally, so a key differing only in case stays a separate entry.
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        private static Dictionary<string, object> NewMap(
            Dictionary<string, object> source) {
            return new Dictionary<string, object>(source, StringComparer.Ordinal);
        }

        private static string RequiredText(Dictionary<string, object> data,
            string key) {
            object value;
            // A missing key, a null, or a non-string value makes the file corrupt.
            if (!data.TryGetValue(key, out value) || !(value is string)) {
                throw Corrupt();
            }
            return (string)value;
        }

        private static JavaScriptSerializer Json() {
            // A new serializer is made per call. The length cap matches the file byte cap, and
            // nesting is limited to 16 levels.
            return new JavaScriptSerializer {
                MaxJsonLength = MaximumFileBytes,
                RecursionLimit = 16
            };
        }

        /// <summary>
        /// Produces 64 lowercase hex characters; expectedDigest compares against this ordinally.
        /// </summary>
        private static string Digest(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                return Hex(sha.ComputeHash(bytes));
            }
        }

        private static string Hex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static InvalidDataException Corrupt(Exception error = null) {
            // The inner exception is optional; the message is the same for every kind of
            // corruption.
            return new InvalidDataException(
                "本地 MD 编辑记录已损坏或格式不受支持，原文件已保留；请先备份该记录再处理，未覆盖旧数据。",
                error);
        }

        /// <summary>
        /// Writes no BOM, and throws on invalid bytes instead of substituting replacement
        /// characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 =
            new UTF8Encoding(false, true);

        /// <summary>
        /// All fields are null when the file is absent. Envelope and Draft keep the raw maps so
        /// Save can preserve keys it does not know.
        /// </summary>
        private sealed class DiskRecord {
            internal Dictionary<string, object> Envelope;
            internal Dictionary<string, object> Draft;
            internal QuickMarkdownDraftRecord Value;
            internal string Digest;
        }
    }
}
