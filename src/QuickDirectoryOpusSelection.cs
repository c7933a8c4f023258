/*
 * Moves a file manager's selection onto a newly generated result file, but only when the shell's
 * default folder verb launches a rooted dopusrt.exe. EnsureConfiguredManagerSelection asks that
 * program, through IInterop, which tabs show the result's folder, picks one tab, lists its items
 * and sends a select command for the matching item, then lists again until the item reports as
 * selected. WindowsInterop.Query writes each answer to a fresh XML file, reads it back and checks
 * it with Parse, and ChooseTab and FindItem check it further. Every step draws on one 4000 ms
 * deadline read from interop.Milliseconds, and malformed, duplicate or ambiguous answers raise
 * IOException before the selection is changed. QuickPageRef at the end is a separate page record.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace PdfWorkbench {
    /// <summary>
    /// Selects a generated result in the Directory Opus tab that shows its folder,
    /// when Directory Opus is the configured folder handler.
    /// </summary>
    internal static class QuickDirectoryOpusSelection {
        /// <summary>
        /// Budget in milliseconds for the whole operation, shared by every query, select and pause;
        /// once it is spent, Budget throws and every retry loop stops.
        /// </summary>
        private const int TotalMilliseconds = 4000;
        /// <summary>
        /// Cap for a single process run or response wait, so one slow call cannot use up the whole
        /// 4000 ms.
        /// </summary>
        private const int ProcessMilliseconds = 1000;
        /// <summary>
        /// 4 MiB (4,194,304) limit applied to the response file length, the bytes read, the string
        /// length and the parsed character count.
        /// </summary>
        private const int MaxXmlBytes = 1024 * 1024 * 4;

        /// <summary>
        /// Production entry point that binds the registry, process and file-system implementation.
        /// </summary>
        internal static void EnsureConfiguredManagerSelection(string root, string path) {
            EnsureConfiguredManagerSelection(root, path, new WindowsInterop());
        }

        /// <summary>
        /// The parent folder comes from the trimmed target: for C:\out\a.pdf it is C:\out, and
        /// trimming keeps a trailing backslash from making the target its own folder. A root such
        /// as C:\ trims to C:, which has no parent, so the method returns without querying.
        /// </summary>
        internal static void EnsureConfiguredManagerSelection(
            string root, string path, IInterop interop) {
            if (interop == null) throw new ArgumentNullException("interop");
            string executable = interop.ConfiguredExecutable();
            if (String.IsNullOrEmpty(executable)) return; // Not requested; do not touch another program.
            string target = Canonical(path);
            string folder = Path.GetDirectoryName(target.TrimEnd('\\'));
            if (String.IsNullOrEmpty(folder)) return;
            folder = Canonical(folder);
            // The deadline is fixed once here, and every later Budget and Pause call measures
            // against it.
            long deadline = interop.Milliseconds + TotalMilliseconds;
            Tab tab = null;
            // Repeats until some tab shows the folder; a query failure or an ambiguous tab set
            // throws at once, and Pause throws once the deadline passes.
            while (tab == null) {
                tab = ChooseTab(Parse(interop.Query(executable, root, "paths",
                    Budget(interop, deadline))), folder);
                if (tab == null) Pause(interop, deadline);
            }
            // The chosen tab stays fixed from here on; FindItem throws if that tab no longer shows
            // the folder.
            while (true) {
                string listCommand = "list," + tab.Handle;
                // A stale earlier response cannot prove that the requested entry is current.
                Item item = FindItem(Parse(interop.Query(executable, root, listCommand,
                    Budget(interop, deadline))), tab.Handle, folder, target);
                // An item that is already selected ends the method without sending any select
                // command.
                if (item != null && item.Selected) return;
                // The file may not be listed yet, so wait and list again.
                if (item == null) { Pause(interop, deadline); continue; }
                interop.Select(executable, tab.Handle, item.Id, Budget(interop, deadline));
                // The select command's exit is not taken as proof; only a fresh listing that shows
                // sel="1" ends the loop.
                Item after = FindItem(Parse(interop.Query(executable, root, listCommand,
                    Budget(interop, deadline))), tab.Handle, folder, target);
                if (after != null && after.Selected) return;
                Pause(interop, deadline); // Do not retry at the IPC work rate.
            }
        }

        /// <summary>
        /// Returns the smaller of 1000 and the time left: with the deadline at 4000 and the clock
        /// at 3700 it returns 300. When nothing remains it throws, and that throw is how every loop
        /// above ends.
        /// </summary>
        private static int Budget(IInterop interop, long deadline) {
            long remaining = deadline - interop.Milliseconds;
            if (remaining <= 0) throw new IOException("结果已生成，但文件管理器未能在限定时间内确认选中。请在结果页重试定位。");
            return (int)Math.Min(ProcessMilliseconds, remaining);
        }
        /// <summary>
        /// Sleeps 80 ms, or less when less remains (50 ms left gives 50), and throws through Budget
        /// when the deadline has passed.
        /// </summary>
        private static void Pause(IInterop interop, long deadline) {
            interop.Pause((int)Math.Min(80, Budget(interop, deadline)));
        }

        /// <summary>
        /// Visible is true when active_tab is 1 or 2, and Active is true when active_lister is 1.
        /// </summary>
        private sealed class Tab { internal string Handle; internal bool Visible; internal bool Active; }
        private sealed class Item { internal string Id; internal bool Selected; }

        /// <summary>
        /// Collects every path element whose text names the folder and rejects any handle that is
        /// invalid or repeated (compared ignoring case, since it is hex). Returns null when none
        /// match, so the caller waits and retries.
        /// </summary>
        private static Tab ChooseTab(XmlDocument document, string folder) {
            var all = new List<Tab>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in document.SelectNodes("/results/path")) {
                var element = node as XmlElement;
                if (element == null || !SamePath(element.InnerText, folder)) continue;
                string handle = element.GetAttribute("tab"); ValidateHandle(handle);
                if (!seen.Add(handle)) throw new IOException("文件管理器返回了重复的目录标签标识，未修改选择。");
                string visibility = element.GetAttribute("active_tab");
                all.Add(new Tab { Handle = handle, Visible = visibility == "1" || visibility == "2",
                    Active = element.GetAttribute("active_lister") == "1" });
            }
            if (all.Count == 0) return null;
            // Preference order: the single visible tab in the active lister, else the single
            // visible tab, else the only matching tab. Two visible tabs with neither active, or
            // two hidden tabs, end in the exception below.
            var visibleActive = all.Where(value => value.Visible && value.Active).ToArray();
            if (visibleActive.Length == 1) return visibleActive[0];
            var visible = all.Where(value => value.Visible).ToArray();
            if (visible.Length == 1) return visible[0];
            if (all.Count == 1) return all[0];
            throw new IOException("同一结果目录存在多个可见标签，无法确定定位目标；请在结果页重试。");
        }

        /// <summary>Returns the full dopusrt.exe path named by the folder open command, or null.</summary>
        internal static string ParseConfiguredCommand(string command, Func<string, bool> exists) {
            // Rejects blank text, text over 32768 characters and any control character before
            // further parsing.
            if (String.IsNullOrWhiteSpace(command) || command.Length > 32768
                || command.Any(char.IsControl)) return null;
            // Environment variables are expanded only here, because the registry read asks for the
            // raw, unexpanded value.
            string expanded = Environment.ExpandEnvironmentVariables(command.Trim());
            string executable;
            if (expanded.StartsWith("\"", StringComparison.Ordinal)) {
                // A quoted command takes the text between the first two quotes; an empty pair or a
                // missing closing quote gives a close index of 1 or -1 and returns null.
                int close = expanded.IndexOf('"', 1);
                if (close <= 1) return null; executable = expanded.Substring(1, close - 1);
            } else {
                // An unquoted command ends at the first space or tab, so C:\Program
                // Files\x\dopusrt.exe /x yields C:\Program, which fails the file-name check.
                int space = expanded.IndexOfAny(new[] { ' ', '\t' });
                executable = space < 0 ? expanded : expanded.Substring(0, space);
            }
            // Malformed path text makes the path methods throw; those exceptions are turned into
            // null, so a bad registry value just means no configured manager.
            try {
                // Only a rooted dopusrt.exe is accepted.
                if (!Path.IsPathRooted(executable)
                    || !String.Equals(Path.GetFileName(executable), "dopusrt.exe",
                        StringComparison.OrdinalIgnoreCase)) return null;
                // The existence check runs on the normalised full path, which is also the value
                // returned.
                executable = Path.GetFullPath(executable);
                return exists(executable) ? executable : null;
            } catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// The output path must be rooted and free of control characters, commas and quotes because
        /// commas separate the argument's fields. For example, C:\r\s\response.xml with paths gives
        /// /info "C:\r\s\response.xml",paths.
        /// </summary>
        internal static string BuildInfoQueryArguments(string output, string command) {
            if (String.IsNullOrWhiteSpace(output) || !Path.IsPathRooted(output)
                || output.Any(character => char.IsControl(character) || character == ',' || character == '"'))
                throw new IOException("文件管理器信息响应路径无效。");
            if (command != "paths") {
                if (command == null || !command.StartsWith("list,", StringComparison.Ordinal))
                    throw new IOException("无效的文件管理器查询类型。");
                // The text after "list," must itself be a valid tab handle.
                ValidateHandle(command.Substring(5));
            }
            return "/info " + QuoteInfoOutput(output) + "," + command;
        }

        internal static string BuildInfoSelectArguments(string tab, string item) {
            ValidateHandle(tab); uint ignored;
            // An item id must be 1 to 10 ASCII digits that fit in a UInt32, so 4294967296 is
            // rejected. Tab 0x1a2b with item 17 builds /info ,select,0x1a2b,17, with an empty
            // output field.
            if (String.IsNullOrEmpty(item) || item.Length > 10 || item.Any(character => character < '0' || character > '9')
                || !UInt32.TryParse(item, NumberStyles.None, CultureInfo.InvariantCulture, out ignored))
                throw new IOException("无效的文件管理器结果条目标识。");
            return "/info ,select," + tab + "," + item;
        }

        /// <summary>
        /// Quotes the path using the usual Windows argument rules. A run of backslashes is written
        /// literally unless it comes before a quote; before the closing quote the run is doubled,
        /// so C:\dir\ becomes "C:\dir\\".
        /// </summary>
        private static string QuoteInfoOutput(string value) {
            var output = new StringBuilder("\"");
            // Counts the current run of backslashes that has not been written yet.
            int pending = 0;
            foreach (char c in value) {
                if (c == '\\') pending++;
                else if (c == '"') { output.Append('\\', pending * 2 + 1).Append(c); pending = 0; }
                else { output.Append('\\', pending).Append(c); pending = 0; }
            }
            return output.Append('\\', pending * 2).Append('"').ToString();
        }

        /// <summary>
        /// Requires exactly one items element whose tab and path still match the chosen tab and
        /// folder, otherwise the view changed and the method throws. Returns the one item whose
        /// path matches the target, or null when it is absent; a second match throws.
        /// </summary>
        private static Item FindItem(XmlDocument document, string tab, string folder, string target) {
            XmlNodeList roots = document.SelectNodes("/results/items");
            if (roots == null || roots.Count != 1) throw new IOException("文件管理器未返回唯一的文件列表。");
            var root = roots[0] as XmlElement;
            if (root == null || !String.Equals(root.GetAttribute("tab"), tab, StringComparison.OrdinalIgnoreCase)
                || !SamePath(root.GetAttribute("path"), folder))
                throw new IOException("定位期间文件管理器的目录标签已改变，未继续修改选择。");
            Item result = null;
            foreach (XmlNode node in root.SelectNodes("item")) {
                var element = node as XmlElement;
                if (element == null || !SamePath(element.GetAttribute("path"), target)) continue;
                if (result != null) throw new IOException("文件管理器返回了重复的结果条目，未修改选择。");
                string id = element.GetAttribute("id"); uint ignored;
                // Uses the same id rule as BuildInfoSelectArguments, so any id found here can be
                // sent back in a select command.
                if (id.Length == 0 || id.Length > 10 || id.Any(character => character < '0' || character > '9')
                    || !UInt32.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out ignored))
                    throw new IOException("文件管理器返回了无效的结果条目标识。");
                result = new Item { Id = id, Selected = element.GetAttribute("sel") == "1" };
            }
            return result;
        }

        /// <summary>
        /// Accepts "0x" followed by 1 to 16 hex digits that are not all zero: "0x00ab" passes,
        /// while "0x0" and "0x" fail. The prefix is cut off because hex parsing does not accept it.
        /// </summary>
        private static void ValidateHandle(string value) {
            ulong ignored;
            if (value == null || value.Length < 3 || value.Length > 18
                || !value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                || !UInt64.TryParse(value.Substring(2), NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out ignored) || ignored == 0)
                throw new IOException("文件管理器返回了无效的目录标签标识。");
        }

        /// <summary>
        /// Requires a rooted path and strips the \\?\ and \\?\UNC\ prefixes, so \\?\UNC\srv\share\a
        /// compares equal to \\srv\share\a. Forward slashes become backslashes after full-path
        /// normalisation.
        /// </summary>
        private static string Canonical(string value) {
            if (String.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value))
                throw new IOException("结果定位需要完整路径。");
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                value = @"\\" + value.Substring(8);
            else if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) value = value.Substring(4);
            return Path.GetFullPath(value).Replace('/', '\\');
        }
        /// <summary>
        /// The expected value must already be canonical; callers pass values from Canonical. An
        /// unparsable path from the response counts as a mismatch, so it is skipped instead of
        /// aborting the search.
        /// </summary>
        private static bool SamePath(string value, string expected) {
            try {
                string actual = Canonical(value).TrimEnd('\\');
                return String.Equals(actual, expected.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            } catch (ArgumentException) { return false; }
            catch (IOException) { return false; } catch (NotSupportedException) { return false; }
        }

        /// <summary>
        /// Checks the length before parsing and turns off DTDs and external resolution. It requires
        /// a results root with result="1", and wraps XmlException as IOException so callers handle
        /// one exception type.
        /// </summary>
        internal static XmlDocument Parse(string text) {
            if (text == null || text.Length > MaxXmlBytes) throw new IOException("文件管理器响应超出允许范围。");
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null, MaxCharactersInDocument = MaxXmlBytes };
            var document = new XmlDocument { XmlResolver = null };
            try { using (var input = new StringReader(text))
                using (var reader = XmlReader.Create(input, settings)) document.Load(reader); }
            catch (XmlException error) { throw new IOException("文件管理器响应不是有效的安全 XML。", error); }
            if (document.DocumentElement == null || document.DocumentElement.Name != "results"
                || document.DocumentElement.GetAttribute("result") != "1")
                throw new IOException("文件管理器未能确认定位请求；请保留结果页并重试。");
            return document;
        }

        /// <summary>
        /// Time values are in milliseconds; Milliseconds is the clock that the deadline and Budget
        /// read.
        /// </summary>
        internal interface IInterop {
            string ConfiguredExecutable();
            long Milliseconds { get; }
            string Query(string executable, string root, string command, int milliseconds);
            void Select(string executable, string tab, string item, int milliseconds);
            void Pause(int milliseconds);
        }
        private sealed class WindowsInterop : IInterop {
            /// <summary>
            /// Starts at construction, and the overload at the top builds a new instance on each
            /// call, so the clock counts from that call.
            /// </summary>
            private readonly Stopwatch watch = Stopwatch.StartNew();
            public long Milliseconds { get { return watch.ElapsedMilliseconds; } }
            /// <summary>
            /// Reads the default value of HKCR\Folder\shell as a verb name and then that verb's
            /// command value. A verb that is empty, longer than 128 characters, or holds a slash or
            /// line break is rejected, so it cannot point to some other subkey.
            /// </summary>
            public string ConfiguredExecutable() {
                try { using (RegistryKey root = Registry.ClassesRoot.OpenSubKey("Folder\\shell")) {
                    if (root == null) return null;
                    string verb = Convert.ToString(root.GetValue("", "",
                        RegistryValueOptions.DoNotExpandEnvironmentNames), CultureInfo.InvariantCulture).Trim();
                    if (verb.Length == 0 || verb.Length > 128 || verb.IndexOfAny(new[] { '\\', '/', '\r', '\n', '\0' }) >= 0) return null;
                    using (RegistryKey command = root.OpenSubKey(verb + "\\command")) return command == null ? null :
                        QuickDirectoryOpusSelection.ParseConfiguredCommand(Convert.ToString(
                            command.GetValue("", "", RegistryValueOptions.DoNotExpandEnvironmentNames),
                            CultureInfo.InvariantCulture), File.Exists);
                }} catch (System.Security.SecurityException) { return null; }
                catch (UnauthorizedAccessException) { return null; } catch (IOException) { return null; }
            }
            /// <summary>
            /// Each call uses a new GUID-named session folder under root\result-selection, so a
            /// response file from an earlier call is never read. Link checks run both before and
            /// after the folder is created.
            /// </summary>
            public string Query(string executable, string root, string command, int milliseconds) {
                string directory = Path.Combine(Canonical(root), "result-selection");
                NoLinks(directory); Directory.CreateDirectory(directory); NoLinks(directory);
                string session = Path.Combine(directory, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(session); NoLinks(session);
                string output = Path.Combine(session, "response.xml");
                // A comma would be read as a field separator in the /info argument; the empty
                // session folder is removed before throwing.
                if (output.IndexOf(',') >= 0) {
                    Directory.Delete(session);
                    throw new IOException("动作数据路径含有文件管理器信息接口无法接受的分隔符。");
                }
                // This per-call timer is separate from the overall deadline; the caller's Budget
                // sets its length.
                var timer = Stopwatch.StartNew();
                try {
                    // Run waits for the process to exit, and then the loop below polls for the
                    // response file within the same per-call limit.
                    Run(executable, BuildInfoQueryArguments(output, command), milliseconds);
                    while (timer.ElapsedMilliseconds < milliseconds) {
                        if (File.Exists(output)) {
                            NoLinks(output);
                            var actual = new FileInfo(output);
                            if (actual.Length > MaxXmlBytes) throw new IOException("文件管理器响应超出允许范围。");
                            try {
                                string decoded;
                                // ReadWrite sharing lets the file open even while the writer still
                                // holds it.
                                using (var input = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                                    using (var retained = new MemoryStream()) {
                                        // Bytes are counted while reading because the file may
                                        // grow after the length check above.
                                        byte[] buffer = new byte[16384]; int read, total = 0;
                                        while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                                            total += read;
                                            if (total > MaxXmlBytes) throw new IOException("文件管理器响应超出允许范围。");
                                            retained.Write(buffer, 0, read);
                                        }
                                        retained.Position = 0;
                                        // Decodes as UTF-8 unless a byte-order mark names another
                                        // encoding.
                                        using (var reader = new StreamReader(retained, Encoding.UTF8, true)) decoded = reader.ReadToEnd();
                                    }
                                }
                                // A partly written file fails here, and the IOException handler
                                // below retries it.
                                Parse(decoded);
                                return decoded;
                            } catch (XmlException) {
                            } catch (IOException) {
                                // A response that is still being written or locked is retried within this call's
                                // own deadline. No stale output survives this method because session is deleted.
                                if (timer.ElapsedMilliseconds + 20 >= milliseconds) throw;
                            }
                        }
                        // Sleeps 20 ms, or the time left if that is shorter, but never less than 1
                        // ms.
                        Thread.Sleep((int)Math.Min(20, Math.Max(1, milliseconds - timer.ElapsedMilliseconds)));
                    }
                    throw new IOException("文件管理器未及时返回定位确认。");
                } finally {
                    // The nested finally still attempts to remove the session folder when deleting
                    // the file throws, and removes the folder only if it is empty.
                    try { if (File.Exists(output)) { NoLinks(output); File.Delete(output); } }
                    finally {
                        if (Directory.Exists(session) && Directory.GetFileSystemEntries(session).Length == 0)
                            Directory.Delete(session);
                    }
                }
            }
            public void Select(string executable, string tab, string item, int milliseconds) {
                // No response file is written for a select; the caller confirms it by listing
                // again.
                Run(executable, BuildInfoSelectArguments(tab, item), milliseconds);
            }
            public void Pause(int milliseconds) { Thread.Sleep(milliseconds); }
            /// <summary>
            /// Runs the program hidden and without the shell. On timeout it kills the process,
            /// ignoring the error if it has already exited, and throws; a launch failure
            /// (Win32Exception) becomes IOException.
            /// </summary>
            private static void Run(string executable, string arguments, int milliseconds) {
                using (var process = new Process()) { process.StartInfo = new ProcessStartInfo(executable, arguments) {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                    try {
                        if (!process.Start()) throw new IOException("文件管理器定位确认程序未能启动。");
                        if (!process.WaitForExit(Math.Max(1, milliseconds))) {
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            throw new IOException("文件管理器定位确认超时。");
                        }
                    } catch (System.ComponentModel.Win32Exception error) {
                        throw new IOException("文件管理器定位确认程序无法运行。", error);
                    }
                }
            }
            /// <summary>
            /// Walks from the full path up to the root and throws if any existing component is a
            /// reparse point such as a symbolic link or junction. Components that do not exist yet
            /// are skipped.
            /// </summary>
            private static void NoLinks(string path) {
                string full = Path.GetFullPath(path);
                for (string current = full; !String.IsNullOrEmpty(current);
                    current = Path.GetDirectoryName(current)) {
                    if (Directory.Exists(current) || File.Exists(current)) {
                        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                            throw new IOException("定位确认缓存路径不能经过链接。");
                    }
                    string parent = Path.GetDirectoryName(current);
                    if (parent == current) return;
                }
            }
        }
    }

    /// <summary>
    /// Describes one page of a document: its source file, page number, rotation, target paper and
    /// original size.
    /// </summary>
    public sealed class QuickPageRef {
        public string Id, Path, Password;
        public double SourceWidth, SourceHeight; public int Page, Rotation;
        public string Paper = ""; //空串:沿用原页尺寸
        public bool IsBlank;
        /// <summary>
        /// Copies every field into a new instance.
        /// </summary>
        public QuickPageRef Clone() { return new QuickPageRef { Id = Id, Path = Path, Password = Password, Page = Page, Rotation = Rotation, Paper = Paper, SourceWidth = SourceWidth, SourceHeight = SourceHeight, IsBlank = IsBlank }; }
        /// <summary>
        /// A named paper sets the size through PdfEngine.Paper and ignores rotation. Without one,
        /// the source size is swapped when the rotation is not a multiple of 180: 595 by 842
        /// rotated 90 (or -90) gives 842 by 595, while 180 leaves it unchanged.
        /// </summary>
        public void DisplaySize(out double width, out double height) {
            if (!String.IsNullOrEmpty(Paper)) PdfEngine.Paper(Paper, out width, out height);
            else { width = SourceWidth; height = SourceHeight; if (Rotation % 180 != 0) { double value = width; width = height; height = value; } }
        }
    }
}
