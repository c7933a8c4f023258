/*
 * Keeps a cached copy of the workbench preferences file under the session data root and makes each
 * change through a locked read-modify-write. EnsureWorkbenchPreferences loads the cache lazily;
 * when the file can't be read or fails validation, it uses an empty map and records an error
 * message. UpdateWorkbenchPreferences takes a named mutex and rereads the file. It then applies
 * the caller's mutation, validates, writes through a temporary file, and only after that refreshes
 * the cache. The recycle, restore and rename actions build on it and refresh the action views
 * after a successful write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 工作台偏好（DataRoot/preferences.json）：收藏、使用次数、功能顺序与分类、默认参数、预设、独立功能和功能回收站。
    // 读取失败时保留原文件并以空偏好显示；每次修改都在跨进程互斥下重读、校验并整体替换文件。
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// Cached preferences; UpdateWorkbenchPreferences replaces the whole dictionary after a
        /// successful write.
        /// </summary>
        private Dictionary<string, object> workbenchPreferences = new Dictionary<string, object>();
        /// <summary>
        /// Null after a successful read or write; otherwise explains why the shown preferences are
        /// empty.
        /// </summary>
        private string preferenceLoadError;
        private bool workbenchPreferencesLoaded;
        // 本窗口当前使用的主题与主色；未切换时为 null，沿用设置。
        private string workbenchThemePreference, workbenchAccentPreference;

        private string WorkbenchPreferencesPath { get { return Path.Combine(session.DataRoot, "preferences.json"); } }

        private void EnsureWorkbenchPreferences(bool reload = false)
        {
            if (workbenchPreferencesLoaded && !reload) return;
            // Marked loaded before reading, so a failed read is not retried on every call; only
            // reload true reads again.
            workbenchPreferencesLoaded = true;
            try
            {
                workbenchPreferences = ReadWorkbenchPreferences();
                preferenceLoadError = null;
            }
            catch (Exception error)
            {
                // The file itself is left as it was; callers see empty preferences until a reload
                // or a write succeeds.
                workbenchPreferences = new Dictionary<string, object>();
                preferenceLoadError = "偏好读取失败，原文件已保留，修改暂不保存：" + error.GetBaseException().Message;
            }
        }

        private Dictionary<string, object> ReadWorkbenchPreferences()
        {
            if (!File.Exists(WorkbenchPreferencesPath)) return new Dictionary<string, object>();
            var data = PreferenceMap(PreferenceSerializer().DeserializeObject(File.ReadAllText(WorkbenchPreferencesPath, Encoding.UTF8)));
            // Throws on malformed content, which EnsureWorkbenchPreferences turns into the load
            // error.
            ValidateFeaturePreferences(data);
            return data;
        }

        private void UpdateWorkbenchPreferences(Action<Dictionary<string, object>> mutate)
        {
            using (var gate = new Mutex(false, PreferenceMutexName()))
            {
                // An AbandonedMutexException still leaves this thread owning the mutex, so the
                // update goes on and the release below stays balanced.
                try { gate.WaitOne(); } catch (AbandonedMutexException) { }
                try
                {
                    // Rereads from disk instead of using the cache, so changes other windows or
                    // processes made since the last load are kept. A read failure aborts before
                    // anything is written, leaving an unreadable file unchanged.
                    var data = ReadWorkbenchPreferences();
                    mutate(data);
                    // Validation runs after the mutation, so an invalid change throws before the
                    // file is touched.
                    ValidateFeaturePreferences(data);
                    // A unique temporary name keeps concurrent writers apart. The data is written
                    // there in full before it takes the real file's place.
                    string path = WorkbenchPreferencesPath, temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    try
                    {
                        File.WriteAllText(temporary, PreferenceSerializer().Serialize(data), new UTF8Encoding(false));
                        // File.Replace swaps in the new content over an existing file; Move
                        // handles the first save, because Replace needs the destination to exist.
                        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
                    }
                    finally { if (File.Exists(temporary)) File.Delete(temporary); }
                    // Cache and load state change only after the file has been written.
                    workbenchPreferences = data;
                    preferenceLoadError = null;
                    workbenchPreferencesLoaded = true;
                }
                finally { gate.ReleaseMutex(); }
            }
        }

        // 对当前偏好做修改并保存；返回失败说明，成功时为 null。
        private string SaveWorkbenchPreferences(Action mutate)
        {
            try
            {
                // The delegate points the cache at the freshly read data before mutate runs. That
                // way a mutate working on workbenchPreferences edits the copy that gets written.
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences) { workbenchPreferences = preferences; mutate(); });
                return null;
            }
            catch (Exception error)
            {
                // A failed save can leave the cache holding mutated, unsaved data, so it is
                // reloaded from disk.
                EnsureWorkbenchPreferences(true);
                return "偏好未保存：" + error.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Returns a new list, empty when the key is absent. Changes to it take effect only once
        /// stored back.
        /// </summary>
        private static List<string> RecycledOperations(Dictionary<string, object> preferences)
        {
            object value;
            return preferences.TryGetValue("recycledOperations", out value)
                ? PreferenceArray(value).Cast<string>().ToList() : new List<string>();
        }

        private bool IsOperationRecycled(string identity)
        {
            EnsureWorkbenchPreferences(false);
            return RecycledOperations(workbenchPreferences).Contains(identity, StringComparer.Ordinal);
        }

        // 内置功能移入回收站，恢复前从所有操作区域隐藏；独立功能直接删除，原预设保留。
        private void RecycleOperation(Op op)
        {
            // Ignored while processing is busy or the window is closing.
            if (busy || closed || closingWindows) return;
            StopAutoClose(true);
            string identity = OperationIdentity(op);
            try
            {
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                {
                    // A preset function is removed from presetFunctions by its id (op.Function);
                    // its preset in operationPresets is left in place.
                    if (IsPresetFunction(op))
                    {
                        preferences["presetFunctions"] = PresetFunctionEntries(preferences)
                            .Where(entry => PreferenceString(entry, "id") != op.Function).Cast<object>().ToList();
                        return;
                    }
                    var recycled = RecycledOperations(preferences);
                    // An identity already in the list is not added twice.
                    if (!recycled.Contains(identity, StringComparer.Ordinal)) recycled.Add(identity);
                    preferences["recycledOperations"] = recycled.Cast<object>().ToList();
                });
                RefreshActionPresentation();
                ShowMessage(IsPresetFunction(op) ? "已删除独立功能“" + op.Label + "”，原预设保留。" : "已将“" + op.Label + "”移入功能回收站，可在全部功能的回收站中恢复。", false);
            }
            catch (Exception error)
            {
                ShowMessage("功能未移入回收站：" + error.GetBaseException().Message, true);
            }
        }

        private void RestoreOperation(Op op)
        {
            if (busy || closed || closingWindows) return;
            StopAutoClose(true);
            string identity = OperationIdentity(op);
            try
            {
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                {
                    // Removes every occurrence of the identity. An identity that isn't listed
                    // still rewrites the same list.
                    preferences["recycledOperations"] = RecycledOperations(preferences)
                        .Where(item => item != identity).Cast<object>().ToList();
                });
                RefreshActionPresentation();
                ShowMessage("已恢复“" + op.Label + "”。", false);
            }
            catch (Exception error)
            {
                ShowMessage("功能未恢复：" + error.GetBaseException().Message, true);
            }
        }

        private void RenamePresetFunction(Op op)
        {
            if (busy || closed || closingWindows || !IsPresetFunction(op)) return;
            StopAutoClose(true);
            var dialog = NewDialog("PDF 工作台 · 重命名独立功能", 420, 200, "preset-function-rename");
            var root = new StackPanel { Margin = new Thickness(16) };
            var name = new TextBox { Text = op.Label, FontSize = 13, MinHeight = 30, MaxLength = 64, Margin = new Thickness(0, 6, 0, 6) };
            var error = Text("", 12);
            error.TextWrapping = TextWrapping.Wrap;
            error.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
            root.Children.Add(Text("新名称（原预设不会改名）", 12, true));
            root.Children.Add(name);
            root.Children.Add(error);
            var save = SmallButton("保存", "只修改独立功能的名称", delegate
            {
                string value = name.Text.Trim();
                try
                {
                    // An empty name is reported in the dialog like any other failure, and the
                    // dialog stays open.
                    if (value.Length == 0) throw new InvalidDataException("名称不能为空。");
                    UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                    {
                        var entries = PresetFunctionEntries(preferences);
                        // Looks the entry up again in the freshly read data, so a function deleted
                        // elsewhere since the dialog opened is reported instead of recreated.
                        var entry = entries.FirstOrDefault(item => PreferenceString(item, "id") == op.Function);
                        if (entry == null) throw new InvalidOperationException("此独立功能已被删除，请刷新后重试。");
                        entry["name"] = value;
                        preferences["presetFunctions"] = entries.Cast<object>().ToList();
                    });
                    // Closes only after the write has succeeded.
                    dialog.Close();
                    RefreshActionPresentation();
                }
                catch (Exception exception) { error.Text = "名称未保存：" + exception.GetBaseException().Message; }
            });
            save.IsDefault = true;
            save.HorizontalAlignment = HorizontalAlignment.Right;
            root.Children.Add(save);
            dialog.Content = root;
            dialog.Loaded += delegate { name.Focus(); name.SelectAll(); };
            dialog.ShowDialog();
        }

        // 右键功能入口：打开参数。
        private static void AttachParameterRightClick(FrameworkElement element, Op op, Action open)
        {
            element.MouseRightButtonUp += delegate(object sender, System.Windows.Input.MouseButtonEventArgs args)
            {
                // Marking the event handled stops it bubbling to parent elements, so their
                // right-click handlers do not also run.
                args.Handled = true;
                open();
            };
        }
    }
}
