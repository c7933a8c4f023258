/*
 * Holds the output settings on the parameter window's "output" page: save location, target
 * directory, naming pattern, conflict handling and per-source subfolders. LoadParameterOutput
 * fills the controls under a loading flag, so values set by code are not taken as user edits. A
 * real edit adds the function's draft key to parameterOutputEdited. Before processing,
 * SaveParameterOutputIfEdited validates the controls and writes them under functionOutputs in the
 * preferences. FunctionOutputSettings and CopyPresetOutputToArguments read saved or preset output
 * back into argument dictionaries, and ValidateWorkbenchOutput runs on each of these store and
 * copy paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 参数窗的“输出”页：各功能首次使用时沿用全局输出设置，在此修改后按功能另行保存（偏好 functionOutputs），执行时随参数交给 QuickSession。
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// Draft keys (from DraftKey) of functions whose output page the user changed, compared
        /// ordinally. A key is removed only after that function's settings have been written
        /// successfully.
        /// </summary>
        private readonly HashSet<string> parameterOutputEdited = new HashSet<string>(StringComparer.Ordinal);
        private FrameworkElement parameterOutputPage;
        private Button outputTab;
        private ComboBox outputModeChoice, outputConflictChoice;
        private TextBox outputDirectoryText, outputPatternText;
        private CheckBox outputSourceFolders;
        private TextBlock parameterOutputError;
        /// <summary>
        /// True while LoadParameterOutput assigns control values, so the change handlers skip
        /// marking the function as edited.
        /// </summary>
        private bool loadingParameterOutput;

        /// <summary>
        /// The page starts collapsed. Combo items carry their stored value in Tag, which
        /// ChoiceValue and SelectChoice use; Content is only the visible label.
        /// </summary>
        private FrameworkElement BuildParameterOutputPage()
        {
            var page = new StackPanel { Visibility = Visibility.Collapsed };
            outputModeChoice = AddField(page, "保存位置", new ComboBox { MinHeight = 30, FontSize = 12 });
            outputModeChoice.Items.Add(new ComboBoxItem { Content = "源文件所在目录", Tag = "source" });
            outputModeChoice.Items.Add(new ComboBoxItem { Content = "指定目录", Tag = "directory" });
            outputDirectoryText = AddField(page, "输出目录", new TextBox { MinHeight = 30, FontSize = 12 });
            var browse = SmallButton("选择目录…", "选择本功能结果的保存目录", delegate
            {
                using (var folder = new System.Windows.Forms.FolderBrowserDialog { Description = "选择本功能结果的保存目录", ShowNewFolderButton = true })
                    if (folder.ShowDialog() == System.Windows.Forms.DialogResult.OK) { outputDirectoryText.Text = folder.SelectedPath; SelectChoice(outputModeChoice, "directory"); }
            });
            browse.HorizontalAlignment = HorizontalAlignment.Left;
            browse.Margin = new Thickness(0, -4, 0, 10);
            page.Children.Add(browse);
            outputPatternText = AddField(page, "命名规则（{name} 原名、{operation} 功能、{date} 日期、{n} 序号）", new TextBox { MinHeight = 30, FontSize = 12 });
            outputConflictChoice = AddField(page, "同名文件", new ComboBox { MinHeight = 30, FontSize = 12 });
            outputConflictChoice.Items.Add(new ComboBoxItem { Content = "自动编号", Tag = "rename" });
            outputConflictChoice.Items.Add(new ComboBoxItem { Content = "跳过", Tag = "skip" });
            outputConflictChoice.Items.Add(new ComboBoxItem { Content = "覆盖", Tag = "overwrite" });
            outputSourceFolders = new CheckBox { Content = "多份结果按源文件分文件夹存放", FontSize = 12, Margin = new Thickness(0, 0, 0, 10), ToolTip = "适用于转图片、拆分、提取图片和提取附件等会生成多份结果的功能" };
            page.Children.Add(outputSourceFolders);
            parameterOutputError = Text("", 12);
            parameterOutputError.TextWrapping = TextWrapping.Wrap;
            parameterOutputError.Visibility = Visibility.Collapsed;
            parameterOutputError.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
            page.Children.Add(parameterOutputError);
            AddNote(page, "修改后在下次处理时保存为本功能的输出设置，不影响其他功能和全局默认。");
            // One handler for every control on the page. The directory field and browse button
            // show only in "directory" mode, and that part runs even while loading so visibility
            // follows the loaded values. The edit mark is skipped while loading or when no
            // function is active.
            Action edited = delegate
            {
                SetFieldVisible(outputDirectoryText, ChoiceValue(outputModeChoice) == "directory");
                browse.Visibility = ChoiceValue(outputModeChoice) == "directory" ? Visibility.Visible : Visibility.Collapsed;
                if (loadingParameterOutput || activeSpec == null) return;
                parameterOutputEdited.Add(DraftKey(activeSpec));
                // An edit hides the previous validation message, which may no longer apply.
                parameterOutputError.Visibility = Visibility.Collapsed;
            };
            outputModeChoice.SelectionChanged += delegate { edited(); };
            outputConflictChoice.SelectionChanged += delegate { edited(); };
            outputDirectoryText.TextChanged += delegate { edited(); };
            outputPatternText.TextChanged += delegate { edited(); };
            outputSourceFolders.Checked += delegate { edited(); };
            outputSourceFolders.Unchecked += delegate { edited(); };
            parameterOutputPage = page;
            return page;
        }

        // 参数中带有输出设置（草稿、预设或本功能已保存的设置）时显示它，否则显示全局默认。
        private void LoadParameterOutput()
        {
            object value;
            // Supplied arguments win when they carry a non-null output entry (a draft, a preset or
            // saved function output). Otherwise the global session settings are shown, with
            // per-source folders off.
            Dictionary<string, object> output = suppliedArguments.TryGetValue(WorkbenchOutputKey, out value) && value != null ? PreferenceMap(value) : new Dictionary<string, object>
            {
                { "outputMode", session.Settings.OutputMode }, { "outputDirectory", session.Settings.OutputDirectory ?? "" },
                { "namePattern", session.Settings.NamePattern }, { "conflict", session.Settings.Conflict }, { "sourceFolders", false }
            };
            // Set before the assignments and cleared in finally, so an exception while filling the
            // controls does not leave later edits ignored.
            loadingParameterOutput = true;
            try
            {
                SelectChoice(outputModeChoice, PreferenceString(output, "outputMode"));
                outputDirectoryText.Text = PreferenceString(output, "outputDirectory");
                outputPatternText.Text = PreferenceString(output, "namePattern");
                SelectChoice(outputConflictChoice, PreferenceString(output, "conflict"));
                // Only a real boolean true ticks the box; a missing key or the string "true"
                // leaves it unticked.
                outputSourceFolders.IsChecked = output.TryGetValue("sourceFolders", out value) && value is bool && (bool)value;
            }
            finally { loadingParameterOutput = false; }
            // Clears an error left over from the previously loaded function.
            parameterOutputError.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the controls with the text trimmed. With validate false the raw values are
        /// returned for drafts and preset snapshots. With validate true a failure is shown on the
        /// page, the output tab is selected, and the same exception is rethrown to the caller.
        /// </summary>
        private Dictionary<string, object> ReadParameterOutputSettings(bool validate)
        {
            var output = new Dictionary<string, object>
            {
                { "outputMode", ChoiceValue(outputModeChoice) }, { "outputDirectory", outputDirectoryText.Text.Trim() },
                { "namePattern", outputPatternText.Text.Trim() }, { "conflict", ChoiceValue(outputConflictChoice) }, { "sourceFolders", outputSourceFolders.IsChecked == true }
            };
            if (!validate) return output;
            try { return ValidateWorkbenchOutput(output); }
            catch (InvalidDataException error)
            {
                parameterOutputError.Text = error.Message;
                parameterOutputError.Visibility = Visibility.Visible;
                SelectParameterOutputTab(true);
                throw;
            }
        }

        /// <summary>
        /// Checks the five keys and returns a new dictionary holding only them, so any other key is
        /// dropped. An empty directory passes in either mode, but a non-empty one must be rooted:
        /// "out" fails while "C:\out" passes. The pattern must be non-blank and at most 200
        /// characters, conflict must be rename, skip or overwrite, and sourceFolders must be a
        /// boolean.
        /// </summary>
        private static Dictionary<string, object> ValidateWorkbenchOutput(Dictionary<string, object> output)
        {
            string mode = PreferenceString(output, "outputMode"), directory = PreferenceString(output, "outputDirectory");
            string pattern = PreferenceString(output, "namePattern"), conflict = PreferenceString(output, "conflict");
            object folders;
            if (mode != "source" && mode != "directory") throw new InvalidDataException("输出位置应为源文件所在目录或指定目录。");
            if (directory.Length > 0 && !Path.IsPathRooted(directory)) throw new InvalidDataException("输出目录需要完整路径。");
            if (pattern.Trim().Length == 0 || pattern.Length > 200) throw new InvalidDataException("请填写有效的输出命名规则（最多 200 个字符）。");
            if (!new[] { "rename", "skip", "overwrite" }.Contains(conflict)) throw new InvalidDataException("重名处理方式不受支持。");
            if (!output.TryGetValue("sourceFolders", out folders) || !(folders is bool)) throw new InvalidDataException("输出设置 sourceFolders 需要布尔值。");
            return new Dictionary<string, object>
            {
                { "outputMode", mode }, { "outputDirectory", directory }, { "namePattern", pattern }, { "conflict", conflict }, { "sourceFolders", folders }
            };
        }

        // 只有修改过“输出”页时才写入草稿；未修改的功能继续跟随已保存设置。
        private Dictionary<string, object> CaptureParameterOutputDraft()
        {
            // Null means not edited, so the function keeps following its saved settings. The draft
            // values are not validated here.
            return activeSpec != null && parameterOutputEdited.Contains(DraftKey(activeSpec)) ? ReadParameterOutputSettings(false) : null;
        }

        // 处理前保存本功能修改过的输出设置；独立功能的输出跟随关联预设，只用于本次。
        private void SaveParameterOutputIfEdited()
        {
            // Preset functions return here because their output follows the linked preset; their
            // edit mark stays in the set.
            if (activeSpec == null || !parameterOutputEdited.Contains(DraftKey(activeSpec)) || IsPresetFunction(activeSpec)) return;
            // The function and the validated output are read into locals first, so the delegate
            // writes exactly these values inside the preferences lock.
            var op = activeSpec;
            var output = ReadParameterOutputSettings(true);
            UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences) { StoreFunctionOutputSettings(preferences, op, output); });
            // Removed only after the write succeeds. If validation or saving throws, the mark
            // stays and the next processing attempt saves again.
            parameterOutputEdited.Remove(DraftKey(op));
        }

        /// <summary>
        /// Replaces only this function's entry inside functionOutputs, keeping other functions'
        /// entries, and validates again before the data reaches the file.
        /// </summary>
        private static void StoreFunctionOutputSettings(Dictionary<string, object> preferences, Op op, Dictionary<string, object> output)
        {
            object stored;
            var map = preferences.TryGetValue("functionOutputs", out stored) ? PreferenceMap(stored) : new Dictionary<string, object>();
            map[DraftKey(op)] = ValidateWorkbenchOutput(output);
            preferences["functionOutputs"] = map;
        }

        /// <summary>
        /// Returns the validated saved output for this function, or null when none is stored. An
        /// invalid stored entry throws InvalidDataException rather than returning null.
        /// </summary>
        private Dictionary<string, object> FunctionOutputSettings(Op op)
        {
            EnsureWorkbenchPreferences(false);
            object stored, output;
            return workbenchPreferences.TryGetValue("functionOutputs", out stored) && PreferenceMap(stored).TryGetValue(DraftKey(op), out output)
                ? ValidateWorkbenchOutput(PreferenceMap(output)) : null;
        }

        /// <summary>
        /// A preset without an "output" entry leaves the arguments untouched, so any output value
        /// already there stays.
        /// </summary>
        private static void CopyPresetOutputToArguments(Dictionary<string, object> preset, Dictionary<string, object> arguments)
        {
            object output;
            if (preset.TryGetValue("output", out output)) arguments[WorkbenchOutputKey] = ValidateWorkbenchOutput(PreferenceMap(output));
        }

        // 应用带输出设置的预设后，“输出”页按已修改处理，处理时一并保存。
        private void PrepareParameterOutputPresetApply(Op op, bool hasOutput)
        {
            // When hasOutput is false, any earlier edit mark for this function is left as it was.
            if (hasOutput) parameterOutputEdited.Add(DraftKey(op));
        }
    }
}
