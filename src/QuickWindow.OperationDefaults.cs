/*
 * Saves and clears per-operation default parameters, reads and writes named preset lists, and
 * opens the page manager window. Saving takes the current parameter arguments and passes them
 * through StableDefaultArguments, which first keeps each operation's allowed scalar options
 * through StablePresetArguments and then adds range strings and a validated output block. The
 * output block is then split off, and the rest is written under "operationDefaults", keyed by
 * DraftKey, inside an UpdateWorkbenchPreferences callback. Preset lists are read back through
 * PreferenceEntries, which checks every record. PreferenceMap, PreferenceArray and
 * PreferenceString turn deserialized JSON values into typed shapes and throw on the wrong shape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using System.Web.Script;
using System.Globalization;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        private void SaveCurrentAsOperationDefault(Op op)
        {
            // Preset-backed functions have no defaults of their own, so this returns before
            // anything is read or written.
            if (IsPresetFunction(op))
            {
                ShowPresetError("独立功能始终跟随关联原预设；请在预设管理中明确保存原预设。当前调整仅用于本次。");
                return;
            }
            // This returns silently when a run is in progress, no spec is active, or the shown
            // draft belongs to a different operation than op, so the wrong form is never saved.
            if (busy || activeSpec == null || DraftKey(activeSpec) != DraftKey(op)) return;
            StopAutoClose(true);
            try
            {
                // Only whitelisted scalar options, range strings and a validated output block
                // survive this filtering. Anything else read from the form is dropped before it
                // can be stored.
                Dictionary<string, object> values = StableDefaultArguments(op.Key, ReadCurrentParameterArguments(false, true));
                object outputValue;
                // The output block is validated here, then removed from values so that it is
                // stored separately through StoreFunctionOutputSettings.
                Dictionary<string, object> outputSettings = values.TryGetValue(WorkbenchOutputKey, out outputValue)
                    ? ValidateWorkbenchOutput(PreferenceMap(outputValue)) : null;
                values.Remove(WorkbenchOutputKey);
                // When each file has its own range, the shared "pages" value only applies to this
                // run and is not kept.
                if (separateRanges != null && separateRanges.IsChecked == true) values.Remove("pages");
                // Example: "unlockEditing" allows no keys and is not in any range list, so values
                // ends up empty and this throws unless an output block was present.
                if (values.Count == 0 && outputSettings == null)
                    throw new InvalidOperationException("此功能没有可长期保存的通用选项；密码、路径和每份分别设置的范围只用于当前任务。");
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                {
                    // Writing the map back to preferences matters because PreferenceMap returns a
                    // copy when the stored value is an IDictionary other than Dictionary.
                    object defaults; Dictionary<string, object> map = preferences.TryGetValue("operationDefaults", out defaults) ? PreferenceMap(defaults) : new Dictionary<string, object>();
                    // This replaces the whole saved entry for the operation rather than merging it
                    // with older values.
                    map[DraftKey(op)] = values; preferences["operationDefaults"] = map;
                    if (outputSettings != null) StoreFunctionOutputSettings(preferences, op, outputSettings);
                });
                if (presetStatus != null) { presetStatus.Text = "已设为默认"; presetStatus.ToolTip = "以后点击此功能图标会使用已保存的通用参数。"; Muted(presetStatus); }
                RefreshFavoritesBar();
            }
            catch (Exception error) { ShowPresetError("默认参数未保存：" + error.GetBaseException().Message); }
        }

        private void RestoreOperationDefaults(Op op)
        {
            if (IsPresetFunction(op))
            {
                ShowPresetError("独立功能使用关联原预设，没有单独的内置默认值。");
                return;
            }
            if (busy) return;
            StopAutoClose(true);
            try
            {
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                {
                    object defaults;
                    // Without an "operationDefaults" key nothing changes. Only the entry for this
                    // DraftKey is removed.
                    if (preferences.TryGetValue("operationDefaults", out defaults)) PreferenceMap(defaults).Remove(DraftKey(op));
                });
                // The tooltip states that the on-screen draft stays untouched; only the stored
                // defaults were cleared.
                if (presetStatus != null) { presetStatus.Text = "已恢复内置默认"; presetStatus.ToolTip = "当前参数草稿仍保留；下次直接触发使用内置默认。"; Muted(presetStatus); }
            }
            catch (Exception error) { ShowPresetError("默认参数未恢复：" + error.GetBaseException().Message); }
        }

        private List<Dictionary<string, object>> OperationPresets(string operation)
        {
            // The preferences are loaded before they are read, so the lookup works on the first
            // call too.
            EnsureWorkbenchPreferences(false);
            return PreferenceEntries(workbenchPreferences, operation);
        }

        /// <summary>
        /// This returns an empty list when there is no "operationPresets" object or no list for the
        /// operation. One malformed record makes the whole call throw instead of being skipped.
        /// </summary>
        private static List<Dictionary<string, object>> PreferenceEntries(Dictionary<string, object> preferences, string operation)
        {
            object presetsValue;
            var entries = new List<Dictionary<string, object>>();
            if (!preferences.TryGetValue("operationPresets", out presetsValue)) return entries;
            Dictionary<string, object> presets = PreferenceMap(presetsValue);
            object operationValue;
            if (!presets.TryGetValue(operation, out operationValue)) return entries;
            // Ids are compared ordinally, so "a" and "A" count as different ids; an exact repeat
            // is rejected.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object value in PreferenceArray(operationValue))
            {
                Dictionary<string, object> entry = PreferenceMap(value);
                if (String.IsNullOrWhiteSpace(PreferenceString(entry, "id")) || !ids.Add(PreferenceString(entry, "id")) ||
                    String.IsNullOrWhiteSpace(PreferenceString(entry, "name")) || !entry.ContainsKey("params"))
                    throw new InvalidDataException("预设记录格式不正确。");
                // The result is discarded; the call only makes "params" fail fast when it is not a
                // JSON object.
                PreferenceMap(entry["params"]);
                object outputValue;
                if (entry.TryGetValue("output", out outputValue)) ValidateWorkbenchOutput(PreferenceMap(outputValue));
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// The whole list for the operation is replaced, so callers must pass every entry they want
        /// to keep.
        /// </summary>
        private static void StorePreferenceEntries(Dictionary<string, object> preferences, string operation, List<Dictionary<string, object>> entries)
        {
            object presetsValue;
            Dictionary<string, object> presets = preferences.TryGetValue("operationPresets", out presetsValue) ? PreferenceMap(presetsValue) : new Dictionary<string, object>();
            presets[operation] = entries;
            preferences["operationPresets"] = presets;
        }

        /// <summary>
        /// Each operation has a fixed list of keys. Keys outside that list, and values that are not
        /// simple scalars, never reach saved presets or defaults.
        /// </summary>
        private static Dictionary<string, object> StablePresetArguments(string operation, IDictionary<string, object> values)
        {
            string[] allowed;
            switch (operation)
            {
                case "merge": allowed = new[] { "officeBackend", "folderGrouping" }; break;
                case "officeToPdf": case "convertToPdf": allowed = new[] { "officeBackend" }; break;
                case "duplexMerge": allowed = new[] { "duplexReverseBack", "duplexReverseFront" }; break;
                case "split": allowed = new[] { "mode", "size", "count" }; break;
                case "rotate": allowed = new[] { "angle" }; break;
                case "render": allowed = new[] { "format", "dpi", "quality", "colorMode", "grayscale" }; break;
                case "renderLong": allowed = new[] { "format", "dpi", "quality", "pagesPerImage", "widthMode", "width", "widthFit", "gap", "margin", "background", "includePages" }; break;
                case "markdownPdf": allowed = new[] { "paper", "orientation", "pageWidth", "pageHeight",
                    "marginTop", "marginBottom", "marginLeft", "marginRight", "fontFamily", "codeFontFamily", "fontSize", "lineHeight",
                    "style", "codeWrap", "networkImages", "missingResource", "pageNumbers", "encoding" }; break;
                case "markdownImages": allowed = new[] { "paper", "orientation", "pageWidth", "pageHeight",
                    "marginTop", "marginBottom", "marginLeft", "marginRight", "fontFamily", "codeFontFamily", "fontSize", "lineHeight",
                    "style", "codeWrap", "networkImages", "missingResource", "pageNumbers", "encoding", "layout",
                    "format", "dpi", "quality", "pagesPerImage", "widthMode", "width", "widthFit", "gap", "margin", "background",
                    "keepPdf", "includePages" }; break;
                case "scanPdf": allowed = new[] { "dpi", "quality" }; break;
                case "scanEnhancePdf": allowed = new[] { "scanStyle", "scanStyleBase", "colorMode", "strength", "denoise",
                    "shadowMode", "creaseMode", "dewarpMode", "finishMode",
                    "brightness", "contrast", "detectMode", "adaptiveMode", "borderMode", "borderWidth", "quality", "dpi", "paper", "mode", "folderGrouping" }; break;
                case "scanEnhanceImage": allowed = new[] { "scanStyle", "scanStyleBase", "colorMode", "strength", "denoise",
                    "shadowMode", "creaseMode", "dewarpMode", "finishMode",
                    "brightness", "contrast", "detectMode", "adaptiveMode", "borderMode", "borderWidth", "quality", "format" }; break;
                case "insertBlank": allowed = new[] { "blankPosition", "blankCount", "blankPaper", "blankOrientation" }; break;
                case "imagesToPdf": allowed = new[] { "mode", "paper", "dpi", "folderGrouping" }; break;
                case "blankCheck": allowed = new[] { "blankThreshold", "blankMaxInkPercent" }; break;
                case "splitSpread": allowed = new[] { "splitDirection", "splitRatio", "splitReverse", "splitKeepOthers" }; break;
                case "metadata": allowed = new[] { "metadataMode", "setTitle", "metadataTitle", "setAuthor",
                    "metadataAuthor", "setSubject", "metadataSubject", "setKeywords", "metadataKeywords", "clearXmp" }; break;
                case "crop": allowed = new[] { "margins" }; break;
                case "autoCrop": allowed = new[] { "cropMargin", "cropThreshold", "cropMode" }; break;
                case "resize": allowed = new[] { "paper", "scale" }; break;
                case "nup": allowed = new[] { "paper", "rows", "cols" }; break;
                case "booklet": allowed = new[] { "paper" }; break;
                case "watermark": allowed = new[] { "text", "fontSize", "opacity", "rotation", "color", "position" }; break;
                case "imageWatermark": allowed = new[] { "imagePath", "imageWidth", "position", "offsetX", "offsetY", "opacity", "rotation" }; break;
                case "pageNumber": allowed = new[] { "start", "position", "prefix", "suffix", "fontSize", "color" }; break;
                case "password": allowed = new[] { "remove" }; break;
                case "unlockEditing": allowed = new string[0]; break;
                case "bookmarks": case "attachments": allowed = new[] { "mode" }; break;
                case "optimize": allowed = new[] { "mode", "compressionPreset", "dpi", "quality" }; break;
                case "text": allowed = new[] { "textMode" }; break;
                // An unknown operation keeps nothing here, although StableDefaultArguments may
                // still add ranges and output.
                default: allowed = new string[0]; break;
            }
            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (string key in allowed)
            {
                object value;
                // A key that is present with a null value is kept. Nested maps, arrays and other
                // types are dropped.
                if (values.TryGetValue(key, out value) && (value == null || value is string || value is bool || value is int || value is long || value is double || value is decimal))
                    result[key] = value;
            }
            // "pages" is kept only when includePages is true. Example: renderLong with
            // includePages true and pages "1-3" keeps "1-3"; with includePages false the range is
            // dropped.
            if ((operation == "renderLong" || operation == "markdownImages") &&
                result.TryGetValue("includePages", out object withPages) && withPages is bool && (bool)withPages &&
                values.TryGetValue("pages", out object pages) && pages is string) result["pages"] = pages;
            return result;
        }

        /// <summary>
        /// Defaults may also keep page ranges, which presets leave out, and they keep the output
        /// block for the caller to split off.
        /// </summary>
        private static Dictionary<string, object> StableDefaultArguments(string operation, IDictionary<string, object> values)
        {
            Dictionary<string, object> result = StablePresetArguments(operation, values);
            // Example: "bookmarks" keeps "json", "split" keeps "pages" and "groups", "rotate"
            // keeps "pages", and "optimize" keeps no range key.
            string[] rangeKeys = operation == "bookmarks" ? new[] { "json" }
                : operation == "split" ? new[] { "pages", "groups" }
                : new[] { "extract", "delete", "merge", "rotate", "render", "renderLong", "markdownImages", "scanPdf", "insertBlank",
                    "crop", "autoCrop", "resize", "watermark", "imageWatermark", "pageNumber", "text", "nup", "booklet", "extractImages" }.Contains(operation)
                    ? new[] { "pages" } : new string[0];
            object value;
            foreach (string key in rangeKeys)
                if (values.TryGetValue(key, out value) && value is string) result[key] = value;
            // Validation runs here too, so an invalid output block throws before anything is
            // saved.
            if (values.TryGetValue(WorkbenchOutputKey, out value)) result[WorkbenchOutputKey] = ValidateWorkbenchOutput(PreferenceMap(value));
            return result;
        }

        /// <summary>
        /// The name is derived from the full path of the data root, lowercased, so different
        /// spellings or casing of the same folder give the same name. The 32-byte SHA-256 digest
        /// becomes 64 hex characters once the dashes are removed. The "Local\" prefix places the
        /// name in the session-local namespace.
        /// </summary>
        private string PreferenceMutexName()
        {
            using (SHA256 hash = SHA256.Create())
                return "Local\\PdfWorkbench.Preferences." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(session.DataRoot).ToLowerInvariant()))).Replace("-", "");
        }

        private static JavaScriptSerializer PreferenceSerializer()
        {
            // Input is capped at 2 × 1024 × 1024 = 2,097,152 characters and at 64 levels of
            // nesting.
            return new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024, RecursionLimit = 64 };
        }

        /// <summary>
        /// An existing Dictionary is returned as the same instance, so changes to it are visible to
        /// the caller. Any other IDictionary is copied, and anything else, null included, throws.
        /// </summary>
        private static Dictionary<string, object> PreferenceMap(object value)
        {
            var map = value as Dictionary<string, object>;
            if (map != null) return map;
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null) return new Dictionary<string, object>(dictionary);
            throw new InvalidDataException("preferences.json 中应为 JSON 对象。");
        }

        private static List<object> PreferenceArray(object value)
        {
            var enumerable = value as IEnumerable;
            // Strings and dictionaries are also enumerable, so they are ruled out explicitly to
            // accept only real JSON arrays. Null fails the cast and throws.
            if (enumerable == null || value is string || value is IDictionary)
                throw new InvalidDataException("preferences.json 中应为 JSON 数组。");
            return enumerable.Cast<object>().ToList();
        }

        private static string PreferenceString(IDictionary<string, object> data, string key)
        {
            object value;
            // A missing key or a null value gives "". Other values are converted with the
            // invariant culture, so 1.5 becomes "1.5" under any locale.
            if (!data.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void OpenPageManager(string singleFile = null)
        {
            // Nothing opens while the window is closing or a task is running. The action also
            // needs the full panel to be available.
            if (closed || closingWindows || busy) return;
            if (!EnsureFullPanelForAdvancedAction(true)) return;
            StopAutoClose(true);
            // The window is created once and reused; later calls only add documents and bring it
            // forward.
            if (pageManagerWindow == null) CreatePageManager();
            if (singleFile != null) AddPageDocument(singleFile);
            else foreach (QuickFile file in SelectedInputFiles().Where(file => file.Kind == "pdf")) AddPageDocument(file.Path);
            RefreshPageDocuments();
            if (!pageManagerWindow.IsVisible) pageManagerWindow.Show();
            pageManagerWindow.Activate();
            // The target is picked in this order: the document matching singleFile, or focusedPath
            // when singleFile is null (compared case-insensitively); then the current
            // pageDocument; then the first document.
            PageDocument target = pageDocuments.FirstOrDefault(document => String.Equals(document.Path, singleFile ?? focusedPath, StringComparison.OrdinalIgnoreCase))
                ?? pageDocument ?? pageDocuments.FirstOrDefault();
            if (target != null) SelectPageDocument(target);
            else PageFeedback("添加一份 PDF 后，可选页、重排、旋转或跨文档复制页面。", false);
        }
    }
}
