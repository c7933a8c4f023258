/*
 * Converts a bookmark tree between loosely typed dictionary-and-list data and QuickBookmarkNode
 * objects, and lets a document detect that its source PDF changed on disk. ReadTree and WriteTree
 * each recurse through the tree. Both thread one ref counter through every level, so the 50000
 * item cap applies to the whole tree, and both limit how deep the nesting can go. ReadColor checks
 * colours on both the read and the write path. QuickBookmarkDocument keeps the length and write
 * time that ValidateSource compares against the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows;

namespace PdfWorkbench
{
    // 书签树由标题、1 基目标页和可选子项组成；
    // 页码与颜色的边界在解析时校验，失败即抛出。
    public sealed class QuickBookmarkNode
    {
        public string Title = "";
        public int Page;
        /// <summary>
        /// Only set when Page is below 1 and the input carried a positive originalPage, so a draft
        /// with an unresolved target can remember its former page.
        /// </summary>
        public int OriginalPage;
        public bool Bold;
        public bool Italic;
        public Dictionary<string, object> Color;
        public readonly List<QuickBookmarkNode> Children = new List<QuickBookmarkNode>();

        public static List<QuickBookmarkNode> ReadTree(object value)
        {
            var dictionary = value as System.Collections.Generic.IDictionary<string, object>;
            object bookmarks;
            // Accepts either a bare array or an object wrapping it under "bookmarks"; any other
            // object reaches ReadNodes unchanged and is rejected there.
            if (dictionary != null && dictionary.TryGetValue("bookmarks", out bookmarks)) value = bookmarks;
            int count = 0;
            return ReadNodes(value, 0, ref count);
        }

        private static List<QuickBookmarkNode> ReadNodes(object value, int depth, ref int count)
        {
            if (depth > 64) throw new InvalidDataException("书签层级超过 64 层。");
            var items = value as System.Collections.IEnumerable;
            // Strings and dictionaries are also enumerable, so they are excluded explicitly;
            // otherwise a string would be walked character by character.
            if (items == null || value is string || value is System.Collections.IDictionary)
                throw new InvalidDataException("书签内容需要 JSON 数组。");
            var result = new List<QuickBookmarkNode>();
            foreach (var item in items)
            {
                // count is shared by reference across all levels, so the cap covers the total of
                // every nested item, not each array separately.
                if (++count > 50000) throw new InvalidDataException("书签总数超过 50000 项。");
                var fields = item as System.Collections.Generic.IDictionary<string, object>;
                if (fields == null) throw new InvalidDataException("每项书签需要标题和目标页码。");
                object title, page, kids, bold, italic, color, oldPage;
                fields.TryGetValue("title", out title);
                fields.TryGetValue("page", out page);
                // A missing title becomes an empty string rather than an error; blank titles are
                // only rejected by WriteTree when validating.
                string titleText = Convert.ToString(title, CultureInfo.InvariantCulture) ?? "";
                if (titleText.Length > 10000) throw new InvalidDataException("书签标题过长。");
                int pageNumber = 0;
                // A missing page stays 0. A present one must read as an integer in invariant form:
                // 3 and "3" pass, while 3.5 or "abc" throw. The range is not checked here.
                if (page != null && !int.TryParse(Convert.ToString(page, CultureInfo.InvariantCulture),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out pageNumber))
                    throw new InvalidDataException("书签目标页码需要整数。");
                var node = new QuickBookmarkNode { Title = titleText, Page = pageNumber };
                { int parsedOldPage;
                    if (pageNumber < 1 && fields.TryGetValue("originalPage", out oldPage) && oldPage != null &&
                        int.TryParse(Convert.ToString(oldPage, CultureInfo.InvariantCulture), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out parsedOldPage) && parsedOldPage > 0) node.OriginalPage = parsedOldPage;
                }
                if (fields.TryGetValue("bold", out bold))
                {
                    // Both a JSON true, which converts to "True", and the string "true" match
                    // case-insensitively; every other value leaves the flag false.
                    node.Bold = string.Equals(Convert.ToString(bold), "true", StringComparison.OrdinalIgnoreCase);
                }
                if (fields.TryGetValue("italic", out italic))
                {
                    node.Italic = string.Equals(Convert.ToString(italic), "true", StringComparison.OrdinalIgnoreCase);
                }
                if (fields.TryGetValue("color", out color) && color != null) node.Color = ReadColor(color);
                // "children" is consulted only when "kids" is absent; a "kids" key holding null
                // ends the lookup and the node gets no children.
                if (fields.TryGetValue("kids", out kids) || fields.TryGetValue("children", out kids))
                    if (kids != null) node.Children.AddRange(ReadNodes(kids, depth + 1, ref count));
                result.Add(node);
            }
            return result;
        }

        public static List<object> WriteTree(IEnumerable<QuickBookmarkNode> nodes, int pageCount, bool validate)
        {
            int count = 0;
            return WriteNodes(nodes, pageCount, validate, 0, ref count);
        }

        private static List<object> WriteNodes(IEnumerable<QuickBookmarkNode> nodes, int pageCount, bool validate, int depth, ref int count)
        {
            if (depth > 64) throw new InvalidDataException("书签层级超过 64 层。");
            var result = new List<object>();
            foreach (var node in nodes)
            {
                if (++count > 50000) throw new InvalidDataException("书签总数超过 50000 项。");
                // A null or overlong title always fails. With validate, blank titles and pages
                // outside 1..pageCount fail too, e.g. page 11 with pageCount 10.
                if (node.Title == null || node.Title.Length > 10000 ||
                    (validate && (string.IsNullOrWhiteSpace(node.Title) || node.Page < 1 || node.Page > pageCount)))
                    throw new InvalidDataException("每项书签都需要标题和 1 到 " + pageCount + " 的目标页码；请检查“无有效目标页”的项目。");
                var item = new Dictionary<string, object>
                {
                    { "title", node.Title ?? "" }, { "page", node.Page }, { "bold", node.Bold },
                    { "italic", node.Italic }, { "kids", WriteNodes(node.Children, pageCount, validate, depth + 1, ref count) }
                };
                // Passing the stored colour through ReadColor rechecks it and writes a fresh R/G/B
                // copy, dropping any other keys.
                if (node.Color != null) item["color"] = ReadColor(node.Color);
                // originalPage is only written for drafts, since validated output never contains a
                // page below 1.
                if (!validate && node.Page < 1 && node.OriginalPage > 0) item["originalPage"] = node.OriginalPage;
                result.Add(item);
            }
            return result;
        }

        public static Dictionary<string, object> ReadColor(object value)
        {
            var color = value as System.Collections.Generic.IDictionary<string, object>;
            if (color == null) throw new InvalidDataException("书签颜色需要 R / G / B 对象。");
            var result = new Dictionary<string, object>();
            foreach (string key in new[] { "R", "G", "B" })
            {
                object raw;
                double channel;
                // Each of R, G and B must be present and parse as a finite number in 0..1: 0.5 or
                // "0.5" passes, while 1.2, "NaN" or a boolean throws.
                if (!color.TryGetValue(key, out raw) || raw == null || raw is bool ||
                    !double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out channel) ||
                    double.IsNaN(channel) || double.IsInfinity(channel) || channel < 0 || channel > 1)
                    throw new InvalidDataException("书签颜色 R / G / B 均需要 0 到 1 的数值。");
                result[key] = channel;
            }
            return result;
        }

        /// <summary>
        /// Lazily yields nodes depth-first, each parent before its children: A with kids B and C,
        /// followed by D, gives A, B, C, D.
        /// </summary>
        public static IEnumerable<QuickBookmarkNode> All(IEnumerable<QuickBookmarkNode> nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var child in All(node.Children)) yield return child;
            }
        }
    }

    // 以文件长度和修改时间识别原 PDF 是否在外部被改动或移走。
    public sealed class QuickBookmarkDocument
    {
        public string Path;
        public int PageCount;
        public long Length;
        public long ModifiedUtcTicks;
        public List<QuickBookmarkNode> Nodes = new List<QuickBookmarkNode>();

        public void ValidateSource()
        {
            var info = new FileInfo(Path);
            // Deletion, or any difference in length or last-write ticks from the stored values,
            // counts as an external change and throws.
            if (!info.Exists || info.Length != Length || info.LastWriteTimeUtc.Ticks != ModifiedUtcTicks)
                throw new IOException("原 PDF 已在外部修改或移走；书签草稿已保留，请导出 JSON 后重新打开文件。");
        }
    }
}
