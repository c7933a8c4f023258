/*
 * Builds the argument dictionaries a function starts with and manages named parameter presets.
 * GetOperationDefaults layers built-in defaults, then saved defaults or the linked preset's
 * parameters, then output settings. RebasePresetFunctionDraft reapplies a preset function's preset
 * over a draft while keeping per-run values. UpdatePresetStatus compares the current parameters
 * with the applied or linked preset. InstallPresetStateTracking reruns that check on each
 * parameter control change, guarded by presetUiVersion and the bar host. The preset manager dialog
 * edits operationPresets and presetFunctions through UpdateWorkbenchPreferences and rebuilds its
 * list from disk after each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 默认参数与预设：内置默认（Defaults）叠加“设为默认”保存的通用参数和本功能输出设置；预设按功能保存在偏好 operationPresets，
    // 可另存为独立功能（presetFunctions），独立功能始终跟随关联原预设。
    public sealed partial class QuickWindow
    {
        // 参数窗中最近一次应用的预设；用于预设栏显示名称和是否已修改。
        private sealed class AppliedPresetState
        {
            /// <summary>
            /// Id is matched against the "id" of stored preset entries; Name is the display name.
            /// </summary>
            internal string Id, Name;
        }

        /// <summary>
        /// Keyed by DraftKey, so each function draft has at most one applied preset.
        /// </summary>
        private readonly Dictionary<string, AppliedPresetState> appliedPresets = new Dictionary<string, AppliedPresetState>();
        private Op presetBarOperation;
        /// <summary>
        /// The bar host that tracking handlers belong to; handlers from a replaced bar compare
        /// against it and do nothing.
        /// </summary>
        private Border presetBarHost;
        private TextBlock presetStatus;
        /// <summary>
        /// Unsubscribe actions for the handlers InstallPresetStateTracking attaches; running them
        /// detaches exactly those handlers.
        /// </summary>
        private readonly List<Action> presetTrackingCleanup = new List<Action>();
        /// <summary>
        /// Version of the preset bar. Tracking requests and handlers that carry an older version
        /// are ignored.
        /// </summary>
        private int presetUiVersion;

        /// <summary>
        /// Layers values in order: built-in Defaults for the key, "separate" mode for that variant,
        /// then either the linked preset (for preset functions) or the saved operationDefaults
        /// entry followed by saved output. Later layers overwrite earlier keys. Preset functions
        /// skip saved defaults and saved function output entirely.
        /// </summary>
        private Dictionary<string, object> GetOperationDefaults(Op op)
        {
            var values = Defaults(op.Key);
            if (op.Variant == "separate") values["mode"] = "separate";
            if (IsPresetFunction(op))
            {
                // A missing linked preset leaves only the built-in values here;
                // RebasePresetFunctionDraft rejects that case.
                var preset = OperationPresets(op.Key).FirstOrDefault(entry => PreferenceString(entry, "id") == op.Preset);
                if (preset != null)
                {
                    // Only keys that StablePresetArguments keeps are copied from the preset's
                    // params; preset output is then copied and validated separately.
                    foreach (var pair in StablePresetArguments(op.Key, PreferenceMap(preset["params"]))) values[pair.Key] = pair.Value;
                    CopyPresetOutputToArguments(preset, values);
                }
                return values;
            }
            EnsureWorkbenchPreferences(false);
            object stored, saved;
            // Saved defaults are looked up by DraftKey inside operationDefaults and filtered
            // through StableDefaultArguments before they are laid over the built-in ones.
            if (workbenchPreferences.TryGetValue("operationDefaults", out stored) && PreferenceMap(stored).TryGetValue(DraftKey(op), out saved))
                foreach (var pair in StableDefaultArguments(op.Key, PreferenceMap(saved))) values[pair.Key] = pair.Value;
            // Saved output goes in last under WorkbenchOutputKey; with none saved, this step adds
            // no output key.
            var output = FunctionOutputSettings(op);
            if (output != null) values[WorkbenchOutputKey] = output;
            return values;
        }

        // 文档工具类功能的内置默认。
        private static void AddDocumentToolDefaults(string key, Dictionary<string, object> d)
        {
            // Each key fills only its own set of values, and a key not listed here gets nothing.
            // For example, renderLong starts as PNG at 144 DPI, quality 90, five pages per image,
            // on a #FFFFFF background.
            if (key == "renderLong") { d["format"] = "png"; d["dpi"] = 144; d["quality"] = 90; d["pagesPerImage"] = 5; d["widthMode"] = "dpi"; d["width"] = 1200; d["widthFit"] = "uniform"; d["gap"] = 0; d["margin"] = 0; d["background"] = "#FFFFFF"; d["pages"] = "all"; }
            if (key == "blankCheck") { d["blankThreshold"] = 245; d["blankMaxInkPercent"] = 0.1; d["pages"] = "all"; }
            if (key == "splitSpread") { d["splitDirection"] = "leftRight"; d["splitRatio"] = 0.5; d["splitReverse"] = false; d["splitKeepOthers"] = true; d["pages"] = "all"; }
            if (key == "metadata") { d["metadataMode"] = "set"; d["clearXmp"] = false; }
        }

        // 独立功能打开参数时：通用参数取关联原预设的当前值，本次填写的页码、密码等保留。
        private Dictionary<string, object> RebasePresetFunctionDraft(Op op, Dictionary<string, object> draftValues)
        {
            // Fails early when the linked preset is gone, so this path does not fall back to
            // built-in defaults alone.
            if (!OperationPresets(op.Key).Any(entry => PreferenceString(entry, "id") == op.Preset))
                throw new InvalidOperationException("关联的原预设已删除，此独立功能无法使用；可在全部功能中删除它。");
            var values = GetOperationDefaults(op);
            if (draftValues == null) return values;
            // The draft's stable keys and its output entry are dropped so they follow the preset,
            // and every other draft key replaces the default. For example, a draft holding a
            // stable key and a page range keeps the page range but takes the stable value from the
            // preset.
            var stable = StablePresetArguments(op.Key, draftValues);
            foreach (var pair in draftValues)
                if (!stable.ContainsKey(pair.Key) && pair.Key != WorkbenchOutputKey) values[pair.Key] = pair.Value;
            return values;
        }

        private void ShowPresetError(string message)
        {
            // Without a built preset bar or an open parameter window, the message goes to the main
            // message area instead.
            if (presetStatus == null || !ParametersOpen) { ShowMessage(message, true); return; }
            presetStatus.Text = message;
            presetStatus.ToolTip = message;
            presetStatus.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
        }

        // 预设栏状态：已应用（或独立功能关联）的预设名称，参数与预设不同时注明“已修改”。
        private void UpdatePresetStatus(Op op)
        {
            if (presetStatus == null) return;
            AppliedPresetState applied;
            appliedPresets.TryGetValue(DraftKey(op), out applied);
            // An explicitly applied preset takes priority over the preset linked to a preset
            // function. With neither, id is null and the status stays empty.
            string id = applied != null ? applied.Id : op.Preset;
            presetStatus.Text = "";
            presetStatus.ToolTip = null;
            Muted(presetStatus);
            if (id == null) return;
            try
            {
                var preset = OperationPresets(op.Key).FirstOrDefault(entry => PreferenceString(entry, "id") == id);
                if (preset == null) { presetStatus.Text = "预设已删除"; return; }
                var current = CurrentPresetSnapshot(op);
                // Compares each stable preset parameter with the current snapshot as trimmed
                // invariant-culture text, so a stored 300 matches "300" and 0.5 reads as "0.5" in
                // any locale. Keys missing from the snapshot do not count as changes.
                bool changed = StablePresetArguments(op.Key, PreferenceMap(preset["params"])).Any(pair =>
                {
                    string value;
                    return current.TryGetValue(pair.Key, out value) && value != Convert.ToString(pair.Value ?? "", CultureInfo.InvariantCulture).Trim();
                });
                presetStatus.Text = (applied != null ? "已应用：" : "关联预设：") + PreferenceString(preset, "name") + (changed ? " · 已修改" : "");
                presetStatus.ToolTip = changed ? "当前参数与预设不同；修改只用于本次，需要时可在管理中更新预设。" : presetStatus.Text;
            }
            catch (InvalidDataException error) { ShowPresetError(error.Message); }
        }

        private void InstallPresetStateTracking(Op op, FrameworkElement host, int version)
        {
            // A request from an older bar version, or for a host that is no longer the current
            // bar, is dropped before anything is attached.
            if (version != presetUiVersion || !ReferenceEquals(host, presetBarHost)) return;
            // Rechecked when the event fires, because handlers stay attached until the cleanup
            // actions run and the bar may have been rebuilt in the meantime.
            Action changed = delegate { if (version == presetUiVersion && ReferenceEquals(host, presetBarHost)) UpdatePresetStatus(op); };
            // Only TextBox, ComboBox and CheckBox controls are tracked; changes to other control
            // types do not update the status.
            foreach (var control in parameterControls.Values)
            {
                var text = control as TextBox;
                var choice = control as ComboBox;
                var check = control as CheckBox;
                TextChangedEventHandler typed = delegate { changed(); };
                SelectionChangedEventHandler selected = delegate { changed(); };
                RoutedEventHandler toggled = delegate { changed(); };
                // Each subscription is paired with a cleanup action that holds the same delegate
                // instance, which is what lets the later unsubscribe remove it.
                if (text != null) { text.TextChanged += typed; presetTrackingCleanup.Add(delegate { text.TextChanged -= typed; }); }
                if (choice != null) { choice.SelectionChanged += selected; presetTrackingCleanup.Add(delegate { choice.SelectionChanged -= selected; }); }
                if (check != null) { check.Checked += toggled; check.Unchecked += toggled; presetTrackingCleanup.Add(delegate { check.Checked -= toggled; check.Unchecked -= toggled; }); }
            }
            // Runs once right away so the status matches the controls before any change.
            UpdatePresetStatus(op);
        }

        // 预设管理：保存当前通用参数为新预设（可含输出设置），重命名、用当前参数更新、删除，或另存为独立功能。
        private void OpenPresetManager(Op op, bool saveNew, bool fromBar)
        {
            if (busy || closed) return;
            StopAutoClose(true);
            Dictionary<string, object> current, output;
            try
            {
                // The parameters and the output page are captured once, when the dialog opens;
                // later edits in the parameter window are not seen until it is reopened. A failure
                // reading them aborts before the dialog is built.
                current = StablePresetArguments(op.Key, ReadCurrentParameterArguments(false, true));
                output = ReadParameterOutputSettings(false);
            }
            catch (Exception error) { ShowPresetError(error.GetBaseException().Message); return; }
            var dialog = NewDialog(AppName + " · " + Find(op.Key).Label + "预设", 560, 520, "preset-manager");
            // Owned by the parameter window while it is visible, otherwise by the main window.
            dialog.Owner = parameterWindow != null && parameterWindow.IsVisible ? parameterWindow : this;
            var root = new DockPanel { Margin = new Thickness(16) };
            var feedback = Text("", 12);
            feedback.TextWrapping = TextWrapping.Wrap;
            feedback.Margin = new Thickness(0, 8, 0, 0);
            // Docked children are added before the scroll viewer, because DockPanel gives its last
            // child the remaining space.
            DockPanel.SetDock(feedback, Dock.Bottom);
            root.Children.Add(feedback);
            var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(head, Dock.Top);
            root.Children.Add(head);
            var name = AddField(head, "新预设名称", new TextBox { MinHeight = 30, FontSize = 13, MaxLength = 64 });
            var withOutput = new CheckBox { Content = "同时保存“输出”页的设置", FontSize = 12, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(withOutput);
            var list = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Action<string, bool> report = delegate(string message, bool error)
            {
                feedback.Text = message;
                if (error) feedback.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error"); else Muted(feedback);
            };
            // Declared before change, which calls it, and assigned further down.
            Action refresh = null;
            // Runs one preset edit under the preferences lock: reread this function's entries,
            // apply the mutation and store them back. Then it reports, rebuilds the list and
            // refreshes the action views, plus the bar when opened from it. Any exception, such as
            // a preset deleted elsewhere, appears in the feedback line, and nothing further is
            // refreshed.
            Action<string, Action<Dictionary<string, object>, List<Dictionary<string, object>>>> change = delegate(string done, Action<Dictionary<string, object>, List<Dictionary<string, object>>> mutate)
            {
                try
                {
                    UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                    {
                        var entries = PreferenceEntries(preferences, op.Key);
                        mutate(preferences, entries);
                        StorePreferenceEntries(preferences, op.Key, entries);
                    });
                    report(done, false);
                    refresh();
                    RefreshActionPresentation();
                    if (fromBar) RefreshPresetBar();
                }
                catch (Exception error) { report("预设未保存：" + error.GetBaseException().Message, true); }
            };
            var save = SmallButton("保存为新预设", "把当前通用参数命名保存；密码、路径与每份分别设置的范围不保存", delegate
            {
                string value = name.Text.Trim();
                if (value.Length == 0) { report("请填写预设名称。", true); return; }
                change("已保存预设“" + value + "”。", delegate(Dictionary<string, object> preferences, List<Dictionary<string, object>> entries)
                {
                    // Each preset gets a new GUID id. Params is a copy, so entries built from the
                    // same snapshot do not share one dictionary.
                    var entry = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "name", value }, { "params", new Dictionary<string, object>(current) } };
                    // Output is stored only when the box is ticked, and it is validated here, so
                    // an invalid output page makes the save fail.
                    if (withOutput.IsChecked == true) entry["output"] = ValidateWorkbenchOutput(output);
                    entries.Add(entry);
                });
                name.Clear();
            });
            save.HorizontalAlignment = HorizontalAlignment.Left;
            head.Children.Add(save);
            refresh = delegate
            {
                list.Children.Clear();
                List<Dictionary<string, object>> presets;
                // Reloads from disk each time, so the list also shows changes made by other
                // windows.
                try { EnsureWorkbenchPreferences(true); presets = OperationPresets(op.Key); }
                catch (Exception error) { report(error.GetBaseException().Message, true); return; }
                if (presets.Count == 0) AddNote(list, "此功能还没有预设。");
                foreach (var preset in presets)
                {
                    // Each row's buttons capture this id and look the entry up again when clicked.
                    string id = PreferenceString(preset, "id");
                    var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
                    var title = new TextBox { Text = PreferenceString(preset, "name"), MinHeight = 28, FontSize = 12, MaxLength = 64 };
                    row.Children.Add(title);
                    var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                    actions.Children.Add(PresetCompactButton("改名", "使用上方文本作为新名称", delegate
                    {
                        string value = title.Text.Trim();
                        if (value.Length == 0) { report("预设名称不能为空。", true); return; }
                        change("已改名。", delegate(Dictionary<string, object> preferences, List<Dictionary<string, object>> entries) { PresetEntry(entries, id)["name"] = value; });
                    }));
                    actions.Children.Add(PresetCompactButton("用当前参数更新", "以参数窗中的通用参数替换此预设；关联的独立功能随之更新", delegate
                    {
                        change("已更新预设参数。", delegate(Dictionary<string, object> preferences, List<Dictionary<string, object>> entries)
                        {
                            var entry = PresetEntry(entries, id);
                            entry["params"] = new Dictionary<string, object>(current);
                            // With the box unticked, the preset's existing output entry is kept.
                            if (withOutput.IsChecked == true) entry["output"] = ValidateWorkbenchOutput(output);
                        });
                    }));
                    actions.Children.Add(PresetCompactButton("另存为独立功能", "在功能列表中增加一个直接使用此预设的入口", delegate
                    {
                        change("已添加独立功能“" + title.Text.Trim() + "”。", delegate(Dictionary<string, object> preferences, List<Dictionary<string, object>> entries)
                        {
                            // Called only for its check: it throws when the preset has been
                            // deleted, so no function gets linked to a missing preset.
                            PresetEntry(entries, id);
                            var functions = PresetFunctionEntries(preferences);
                            // The function stores the operation key and the preset id rather than
                            // a copy of the parameters, which is how it follows later updates to
                            // the preset.
                            functions.Add(new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "operation", op.Key }, { "preset", id }, { "name", title.Text.Trim() } });
                            preferences["presetFunctions"] = functions.Cast<object>().ToList();
                        });
                    }));
                    actions.Children.Add(PresetCompactButton("删除", "删除此预设；关联的独立功能将不可用", delegate
                    {
                        // Linked functions stay in presetFunctions; RebasePresetFunctionDraft
                        // rejects them once their preset is gone.
                        if (MessageBox.Show(dialog, "删除预设“" + PreferenceString(preset, "name") + "”？关联的独立功能将无法使用。", AppName, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                        change("已删除预设。", delegate(Dictionary<string, object> preferences, List<Dictionary<string, object>> entries) { entries.Remove(PresetEntry(entries, id)); });
                    }));
                    row.Children.Add(actions);
                    list.Children.Add(row);
                }
            };
            refresh();
            dialog.Content = root;
            // Focus moves to the name field only when the dialog was opened to save a new preset.
            dialog.Loaded += delegate { if (saveNew) name.Focus(); };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Throws instead of returning null, which aborts the surrounding change and shows its
        /// message.
        /// </summary>
        private static Dictionary<string, object> PresetEntry(List<Dictionary<string, object>> entries, string id)
        {
            var entry = entries.FirstOrDefault(item => PreferenceString(item, "id") == id);
            if (entry == null) throw new InvalidOperationException("此预设已被删除，请重新打开管理。");
            return entry;
        }

        // 复制 {"operation", "params"} 调用参数；Quicker 以此启动时先打开参数窗确认，不直接处理。
        private void CopyCurrentInvocation(Op op)
        {
            StopAutoClose(true);
            try
            {
                // Only stable arguments are included, so the copied JSON holds no per-run values;
                // it has the shape {"operation": key, "params": {...}}.
                var invocation = new Dictionary<string, object> { { "operation", op.Key }, { "params", StablePresetArguments(op.Key, ReadCurrentParameterArguments(false, true)) } };
                Clipboard.SetText(PreferenceSerializer().Serialize(invocation), TextDataFormat.UnicodeText);
                presetStatus.Text = "已复制调用参数";
                presetStatus.ToolTip = "粘贴到 Quicker 动作的启动参数中；启动后在参数窗确认再处理。";
                Muted(presetStatus);
            }
            catch (Exception error) { ShowPresetError("调用参数未复制：" + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Builds static help text; HelpCard places the titled card in holder and returns the panel
        /// that the notes are added to.
        /// </summary>
        private UIElement BuildPresetUsageCard()
        {
            var holder = new StackPanel();
            var card = HelpCard(holder, "参数预设", "把常用参数保存为预设，下次选择即可填入；也可另存为独立功能，像内置功能一样直接点击。");
            AddNote(card, "1. 创建：右键功能或点击参数图标打开参数窗，调好参数后在预设栏点“保存”并命名；需要时勾选同时保存输出设置。");
            AddNote(card, "2. 调用：在预设下拉中选择，参数会填入参数窗，本次的文件、密码和页码草稿保留；在“管理”中可另存为独立功能。");
            AddNote(card, "3. 处理：确认后点“处理”。直接点击功能图标时使用“设为默认”保存的通用参数，不打开参数窗。");
            AddNote(card, "示例：“转图片”保存 300 DPI 的预设用于打印；“文字水印”保存“内部资料”、透明度 0.25 的预设后另存为独立功能。");
            AddNote(card, "快捷调用：在预设栏点“复制调用参数”，把得到的 JSON 填入 Quicker 轮盘或快捷键动作的启动参数；启动后仍需在参数窗确认处理。");
            return holder;
        }

        private void ShowPresetUsageHelp()
        {
            StopAutoClose(true);
            var dialog = NewDialog(AppName + " · 预设使用说明", 520, 520, "preset-help");
            if (parameterWindow != null && parameterWindow.IsVisible) dialog.Owner = parameterWindow;
            var root = new DockPanel { Margin = new Thickness(16) };
            // IsCancel lets Escape close the dialog. Docking the button at the bottom before
            // adding the scroll viewer leaves the viewer the remaining space.
            var close = MakeButton("关闭", delegate { dialog.Close(); });
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 10, 0, 0);
            close.IsCancel = true;
            DockPanel.SetDock(close, Dock.Bottom);
            root.Children.Add(close);
            root.Children.Add(new ScrollViewer { Content = BuildPresetUsageCard(), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            dialog.Content = root;
            dialog.ShowDialog();
        }
    }
}
