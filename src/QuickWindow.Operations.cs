/*
 * Defines the operation catalogue and the lookups built on it. Built-in operations come from a
 * fixed table of key, group and file kind, with labels from QuickSession.Labels. Preset functions
 * are extra Op instances built from the presetFunctions preference. Each one reuses its original's
 * key, group, kind and parameter flag, and is told apart by Function and Preset. OperationIdentity
 * gives built-ins their key and preset functions "function:" plus their id; visibility, recycling
 * and lookup by identity all rely on that distinction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PdfWorkbench
{
    // 功能目录：内置功能按 QuickSession 的功能名排列，分组对应内置分类，Kind 对应文件类型；
    // 独立功能由某功能的一个预设另存而成，记录在偏好的 presetFunctions 中，始终跟随关联原预设。
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// One entry in the operation list. Key is always a built-in key, even for a preset
        /// function; a non-null Function marks a preset function.
        /// </summary>
        internal sealed class Op
        {
            internal readonly string Key, Label, Group, Kind;
            internal readonly bool Parameters;
            internal string Variant;
            internal string Function;
            internal string Preset;

            internal Op(string key, string label, string group, string kind, bool parameters)
            {
                Key = key; Label = label; Group = group; Kind = kind; Parameters = parameters;
            }
        }

        private const string WorkbenchOutputKey = "workbenchOutput";
        private const string OperationOrderDragFormat = "PdfWorkbench.OperationOrder";
        private const string OperationGroupDragFormat = "PdfWorkbench.OperationGroup";
        /// <summary>
        /// Key set for the two merge operations, matched case-sensitively.
        /// </summary>
        private static readonly HashSet<string> MergeOperations = new HashSet<string>(StringComparer.Ordinal) { "merge", "duplexMerge" };
        /// <summary>
        /// Attached properties that tag UI elements with an operation-order key or a favourite
        /// anchor string.
        /// </summary>
        private static readonly DependencyProperty OperationOrderKeyProperty =
            DependencyProperty.RegisterAttached("OperationOrderKey", typeof(string), typeof(QuickWindow));
        private static readonly DependencyProperty WorkbenchFavoriteAnchorProperty =
            DependencyProperty.RegisterAttached("WorkbenchFavoriteAnchor", typeof(string), typeof(QuickWindow));

        // 键、分组、文件类型；页面管理没有参数，解锁编辑与文档信息不需要参数。
        private static readonly Op[] Catalogue = new[]
        {
            "pageManager 页面 pdf", "merge 页面 pdf", "duplexMerge 页面 pdf", "extract 页面 pdf", "delete 页面 pdf",
            "split 页面 pdf", "splitSpread 页面 pdf", "blankCheck 页面 pdf", "insertBlank 页面 pdf", "rotate 页面 pdf",
            "crop 页面 pdf", "autoCrop 页面 pdf", "resize 页面 pdf", "nup 页面 pdf", "booklet 页面 pdf",
            "imagesToPdf 转换 image", "scanEnhancePdf 转换 image", "scanEnhanceImage 转换 image", "convertToPdf 转换 office",
            "render 转换 pdf", "renderLong 转换 pdf", "markdownPdf 转换 markdown", "markdownImages 转换 markdown",
            "scanPdf 转换 pdf", "officeToPdf 转换 office",
            "watermark 标注 pdf", "imageWatermark 标注 pdf", "pageNumber 标注 pdf", "bookmarks 标注 pdf",
            "metadata 文档 pdf", "unlockEditing 文档 pdf", "password 文档 pdf", "optimize 文档 pdf", "attachments 文档 pdf",
            "text 文档 pdf", "extractImages 文档 pdf", "info 文档 pdf"
        }.Select(row => row.Split(' ')).Select(row => new Op(row[0], row[0] == "pageManager" ? "页面管理" : QuickSession.Labels[row[0]], row[1], row[2],
            row[0] != "pageManager" && row[0] != "unlockEditing" && row[0] != "info")).ToArray();

        private static IEnumerable<Op> AllOperations()
        {
            return Catalogue;
        }

        // 回收站中的功能从所有操作区域隐藏；独立功能排在内置功能之后。
        private List<Op> VisibleOperations()
        {
            // Rebuilds preset functions from the current preferences on every call, then removes
            // any operation whose identity is recycled.
            EnsureWorkbenchPreferences(false);
            return Catalogue.Concat(CreatePresetFunctionOperations(workbenchPreferences))
                .Where(op => !IsOperationRecycled(OperationIdentity(op))).ToList();
        }

        private static Op Find(string key)
        {
            // Searches only built-ins, so a preset function's key resolves to its original
            // operation; an unknown key gives null.
            return Catalogue.FirstOrDefault(op => op.Key == key);
        }

        private Op FindOperationByIdentity(string identity)
        {
            EnsureWorkbenchPreferences(false);
            // Matches by identity, so a built-in key and a preset function with the same key are
            // not confused.
            return Catalogue.Concat(CreatePresetFunctionOperations(workbenchPreferences)).FirstOrDefault(op => OperationIdentity(op) == identity);
        }

        private static string OperationIdentity(Op op)
        {
            // For example, built-in merge gives "merge", while a preset function with id abc gives
            // "function:abc".
            return op.Function == null ? op.Key : "function:" + op.Function;
        }

        private static string OperationIconKey(Op op)
        {
            // Variants share an icon with their base operation; any other key is used as its own
            // icon key.
            switch (op.Key)
            {
                case "duplexMerge": return "merge";
                case "splitSpread": return "split";
                case "blankCheck": return "search";
                case "autoCrop": return "crop";
                case "imageWatermark": return "watermark";
                case "renderLong": return "render";
                case "markdownPdf": return "convertToPdf";
                case "markdownImages": return "render";
                case "metadata": return "info";
                default: return op.Key;
            }
        }

        private string OperationDescription(Op op)
        {
            // A preset function is described through its original's label; a built-in uses the
            // library description.
            return IsPresetFunction(op) ? "独立功能：" + Find(op.Key).Label + "，使用关联预设的参数" : LibraryDescription(op.Key);
        }

        private static bool IsPresetFunction(Op op)
        {
            return op != null && op.Function != null;
        }

        // 每条记录：id、operation（内置功能键）、preset（关联预设 id）、name。
        private static List<Dictionary<string, object>> PresetFunctionEntries(Dictionary<string, object> preferences)
        {
            var entries = new List<Dictionary<string, object>>();
            object value;
            // Without a presetFunctions key the list is empty.
            if (!preferences.TryGetValue("presetFunctions", out value)) return entries;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in PreferenceArray(value))
            {
                var entry = PreferenceMap(item);
                var operation = Find(PreferenceString(entry, "operation"));
                // One bad entry rejects the whole list: a duplicate, blank or over-64-character
                // id, a blank name, an empty preset, or an unknown or pageManager operation each
                // throw.
                if (!ids.Add(PreferenceString(entry, "id")) || PreferenceString(entry, "id").Trim().Length == 0 || PreferenceString(entry, "id").Length > 64
                    || PreferenceString(entry, "name").Trim().Length == 0 || PreferenceString(entry, "preset").Length == 0
                    || operation == null || operation.Key == "pageManager")
                    throw new InvalidDataException("独立功能记录格式不正确。");
                entries.Add(entry);
            }
            return entries;
        }

        private static IEnumerable<Op> CreatePresetFunctionOperations(Dictionary<string, object> preferences)
        {
            return PresetFunctionEntries(preferences).Select(entry =>
            {
                // Validation in PresetFunctionEntries makes sure the operation exists, so original
                // is not null here.
                var original = Find(PreferenceString(entry, "operation"));
                return new Op(original.Key, PreferenceString(entry, "name"), original.Group, original.Kind, original.Parameters)
                {
                    Function = PreferenceString(entry, "id"),
                    Preset = PreferenceString(entry, "preset")
                };
            }).ToList();
        }

        private string GetPresetFunctionUnavailableReason(Op op)
        {
            // Built-in operations always return "", meaning available.
            if (!IsPresetFunction(op)) return "";
            try
            {
                // The function is unavailable when no preset of its operation has the linked id.
                if (!OperationPresets(op.Key).Any(preset => PreferenceString(preset, "id") == op.Preset))
                    return "关联的原预设已删除，此独立功能无法使用；可在全部功能中删除它。";
            }
            catch (InvalidDataException error) { return error.Message; }
            return "";
        }
    }
}
