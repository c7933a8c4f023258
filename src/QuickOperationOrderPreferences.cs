/*
 * Checks and reads preference data held in string-keyed object dictionaries. One class checks the
 * operation-order entries, and the other checks the custom categories and the category each
 * operation is assigned to. A key that is missing is skipped, and the first failed rule throws
 * InvalidDataException. The category class can also copy a single entry into fresh containers
 * after checking it. It reads categories and assignments with defaults, and resolves an
 * operation's category, falling back to the uncategorized id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PdfWorkbench
{
    internal static class QuickOperationOrderPreferences
    {
        /// <summary>
        /// Validate looks up these same names as literals, so a change to one needs the same change
        /// to the other.
        /// </summary>
        internal static readonly string[] Keys = new string[]
        {
            "operationGroupOrder",
            "operationOrderByGroup",
            "operationFlatOrder",
            "operationSortModes"
        };

        /// <summary>
        /// Each limit applies to one key: the group order holds at most 64 names and the flat order
        /// at most 4096. The per-group map holds at most 64 groups, each listing up to 4096 names,
        /// and the sort-mode map holds at most 16 groups, each set to fixed, flat or usage.
        /// </summary>
        internal static void Validate(IDictionary<string, object> data)
        {
            object value;
            if (data.TryGetValue("operationGroupOrder", out value)) Strings(value, 64);
            if (data.TryGetValue("operationFlatOrder", out value)) Strings(value, 4096);
            if (data.TryGetValue("operationOrderByGroup", out value))
            {
                var order = Map(value);
                if (order.Count > 64) throw new InvalidDataException("功能分类排序记录过多。");
                foreach (var item in order) { Name(item.Key); Strings(item.Value, 4096); }
            }
            if (data.TryGetValue("operationSortModes", out value))
            {
                var modes = Map(value);
                if (modes.Count > 16) throw new InvalidDataException("功能排序方式记录过多。");
                foreach (var item in modes)
                {
                    Name(item.Key);
                    var text = item.Value as string;
                    if (text == null || !new[] { "fixed", "flat", "usage" }.Contains(text)) throw new InvalidDataException("功能排序方式无效。");
                }
            }
        }
        private static IDictionary<string, object> Map(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map == null) throw new InvalidDataException("功能排序需要对象记录。");
            return map;
        }
        /// <summary>
        /// A null reaches this check when an element or value was not a string, so non-text entries
        /// fail here as well.
        /// </summary>
        private static void Name(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256) throw new InvalidDataException("功能排序身份无效。");
        }
        private static void Strings(object value, int maximum)
        {
            var sequence = value as IEnumerable;
            // Strings and dictionaries are also enumerable. They are rejected so that a bare
            // string is not read as a list of characters and an object is not read as a list.
            if (sequence == null || value is string || value is IDictionary) throw new InvalidDataException("功能排序需要文本列表。");
            var count = 0;
            var found = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in sequence)
            {
                var text = item as string; Name(text);
                // The count check comes before the duplicate check on the same element. With a
                // maximum of 64, the 65th name throws, and any name repeated under ordinal
                // comparison throws at once.
                if (++count > maximum || !found.Add(text)) throw new InvalidDataException("功能排序记录过多或身份重复。");
            }
        }
    }

    internal static class QuickOperationCategoryPreferences
    {
        internal static readonly string[] Keys = new[] { "operationCategories", "operationCategoryAssignments" };
        /// <summary>
        /// These ids double as display names when no custom category list is stored.
        /// </summary>
        internal static readonly string[] BuiltInIds = { "页面", "转换", "标注", "文档" };
        internal const string Uncategorized = "__uncategorized";
        /// <summary>
        /// The same limit caps both the number of categories and the length of a category name.
        /// </summary>
        internal const int MaximumCategories = 32;

        internal static bool IsCategoryId(string value)
        {
            if (value == Uncategorized || BuiltInIds.Contains(value, StringComparer.Ordinal)) return true;
            // A custom id is "category-" followed by 32 lowercase hex digits, which makes 41
            // characters. Uppercase hex or any other length fails.
            if (value == null || value.Length != 41 || !value.StartsWith("category-", StringComparison.Ordinal)) return false;
            return value.Substring(9).All(character => (character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'));
        }
        internal static void Validate(IDictionary<string, object> data)
        {
            object value;
            if (data.TryGetValue(Keys[0], out value))
            {
                var ids = new HashSet<string>(StringComparer.Ordinal);
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var count = 0;
                foreach (var item in Sequence(value))
                {
                    var map = Map(item); object rawId, rawName;
                    // The id must be a string that passes IsCategoryId, must not be the
                    // uncategorized sentinel, and must be unique under ordinal comparison.
                    // Built-in ids are accepted here.
                    if (!map.TryGetValue("id", out rawId) || !(rawId is string) || !IsCategoryId((string)rawId) || (string)rawId == Uncategorized || !ids.Add((string)rawId)) throw new InvalidDataException("功能分类身份无效或重复。");
                    if (!map.TryGetValue("name", out rawName) || !(rawName is string)) throw new InvalidDataException("功能分类名称需要文本。");
                    var name = (string)rawName;
                    // The name must be non-blank, at most 32 characters, free of leading or
                    // trailing whitespace and of control characters. It may not be one of three
                    // reserved labels, and it must be unique ignoring case, so two names differing
                    // only in letter case collide.
                    if (string.IsNullOrWhiteSpace(name) || name.Length > MaximumCategories || name != name.Trim() || name.Any(char.IsControl) || new[] { "全部", "收藏", "未分类" }.Contains(name, StringComparer.OrdinalIgnoreCase) || !names.Add(name)) throw new InvalidDataException("分类名称需为 1–32 个字符，不能重名或使用“全部、收藏、未分类”。");
                    // The count is checked after the entry passes, so the 33rd valid entry is the
                    // one that throws.
                    if (++count > MaximumCategories) throw new InvalidDataException("功能分类最多支持 " + MaximumCategories + " 个。");
                }
            }
            if (data.TryGetValue(Keys[1], out value))
            {
                var map = Map(value);
                if (map.Count > 4096) throw new InvalidDataException("功能分类归属记录过多。");
                foreach (var item in map)
                {
                    // Each key is an operation identity of at most 256 characters with no control
                    // characters. Its value only has to look like a category id, so the
                    // uncategorized sentinel or an id absent from the category list is accepted.
                    if (string.IsNullOrWhiteSpace(item.Key) || item.Key.Length > 256 || item.Key.Any(char.IsControl) || !(item.Value is string) || !IsCategoryId((string)item.Value)) throw new InvalidDataException("功能分类归属身份无效。");
                }
            }
        }
        /// <summary>
        /// Wraps the single key so Validate checks just that entry. For categories it then builds
        /// new maps that keep only id and name and drop any other fields. For assignments it copies
        /// into an ordinal dictionary. A key that is neither of the two passes Validate unchecked
        /// and then throws.
        /// </summary>
        internal static object CopyPortable(string key, object value)
        {
            var wrapper = new Dictionary<string, object> { { key, value } };
            Validate(wrapper);
            if (key == Keys[0]) return Sequence(value).Cast<object>().Select(item => { var map = Map(item); return new Dictionary<string, object> { { "id", map["id"] }, { "name", map["name"] } }; }).ToList();
            if (key == Keys[1]) return Map(value).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            throw new InvalidDataException("未知的功能分类偏好字段。");
        }
        internal static List<Dictionary<string, object>> ReadCategories(IDictionary<string, object> data)
        {
            object value;
            // With no stored list, each built-in id is returned with its name equal to its id.
            if (!data.TryGetValue(Keys[0], out value)) return BuiltInIds.Select(id => new Dictionary<string, object> { { "id", id }, { "name", id } }).ToList();
            // Entries are copied into new ordinal maps without being checked, so callers depend on
            // Validate having run when the data was stored.
            return Sequence(value).Cast<object>().Select(item => new Dictionary<string, object>(Map(item), StringComparer.Ordinal)).ToList();
        }
        internal static Dictionary<string, object> ReadAssignments(IDictionary<string, object> data)
        {
            object value;
            if (!data.TryGetValue(Keys[1], out value)) return new Dictionary<string, object>(StringComparer.Ordinal);
            return new Dictionary<string, object>(Map(value), StringComparer.Ordinal);
        }
        /// <summary>
        /// An explicit assignment takes priority over the original group. If the assigned value is
        /// not a string, it becomes null and resolves to uncategorized rather than to the original
        /// group. For example, an operation assigned to a custom id that is no longer in ids also
        /// resolves to uncategorized.
        /// </summary>
        internal static string ResolveCategoryId(IDictionary<string,object> assignments, IEnumerable<string> ids, string identity, string originalGroup)
        {
            object assigned;
            var result = assignments.TryGetValue(identity, out assigned) ? assigned as string : originalGroup;
            return result != null && ids.Contains(result, StringComparer.Ordinal) ? result : Uncategorized;
        }
        private static IDictionary<string, object> Map(object value)
        {
            var map = value as IDictionary<string, object>;
            if (map == null) throw new InvalidDataException("功能分类需要对象记录。");
            return map;
        }
        private static IEnumerable Sequence(object value)
        {
            var sequence = value as IEnumerable;
            if (sequence == null || value is string || value is IDictionary) throw new InvalidDataException("功能分类需要列表。");
            return sequence;
        }
    }
}
