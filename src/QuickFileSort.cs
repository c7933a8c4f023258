/*
 * Orders paths by natural file-name comparison, creation time, last-write time or file size,
 * reading each path's metadata at most once and never recursing into folders. Each path is paired
 * with its input index. For the metadata modes a value is read up front and failures are counted.
 * The comparison puts paths without a value last and breaks ties by input index, so equal entries
 * keep their relative order. A single summary of failures goes to the optional warning callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace PdfWorkbench
{
    // QuickFileSort 是非持久、非递归排序的纯逻辑边界：它不触碰 PDF 或工作区，
    // 只读取当前列表 ref 的运行时 FileSystemInfo 元数据。时间只转换为 DateTime
    // 以取得 UTC 排序语义，从不改写底层 ref、工作区或 PDF。
    public static class QuickFileSort
    {
        private sealed class Entry
        {
            internal string Path;
            internal int Index;
            internal DateTime? Time;
            internal long? Size;
        }

        // 回调只承载一条本地化短摘要；调用方仍负责 UI 分发，
        // 排序器不重新计算失败项、排序或写入工作区。
        public static List<string> Order(IEnumerable<string> paths, string mode, bool descending, Action<string> warning = null)
        {
            if (mode != "name" && mode != "created" && mode != "modified" && mode != "size")
                throw new ArgumentException("排序方式应为 name、created、modified 或 size。");

            // A null sequence yields an empty list; Index records input position for the final
            // tie-break.
            var entries = (paths ?? Enumerable.Empty<string>())
                .Select((path, index) => new Entry { Path = path, Index = index })
                .ToList();
            int metadataFailures = 0;
            if (mode != "name")
            {
                foreach (var entry in entries)
                {
                    try
                    {
                        // Folders get a DirectoryInfo so their times can be read; in size mode
                        // they have no length and count as failures.
                        FileSystemInfo info = Directory.Exists(entry.Path)
                            ? (FileSystemInfo)new DirectoryInfo(entry.Path)
                            : new FileInfo(entry.Path);
                        info.Refresh();
                        if (!info.Exists) { metadataFailures++; continue; }
                        if (mode == "size")
                        {
                            var file = info as FileInfo;
                            if (file != null) entry.Size = file.Length;
                            else metadataFailures++;
                        }
                        else
                        {
                            // UTC times avoid ordering shifts caused by local time-zone or
                            // daylight-saving rules.
                            entry.Time = mode == "created" ? info.CreationTimeUtc : info.LastWriteTimeUtc;
                        }
                    }
                    catch (IOException) { metadataFailures++; }
                    catch (UnauthorizedAccessException) { metadataFailures++; }
                    catch (ArgumentException) { metadataFailures++; }
                    catch (NotSupportedException) { metadataFailures++; }
                    catch (SecurityException) { metadataFailures++; }
                }
            }
            // List.Sort is not stable, so the Index fallback is what keeps equal entries in input
            // order.
            entries.Sort((left, right) =>
            {
                int comparison;
                if (mode == "name")
                {
                    comparison = QuickNaturalComparer.Instance.Compare(Path.GetFileName(left.Path), Path.GetFileName(right.Path));
                }
                else
                {
                    bool leftHasValue = mode == "size" ? left.Size.HasValue : left.Time.HasValue;
                    bool rightHasValue = mode == "size" ? right.Size.HasValue : right.Time.HasValue;
                    // Entries lacking a value go last in both directions, because this return
                    // happens before the descending flip.
                    if (leftHasValue != rightHasValue) return leftHasValue ? -1 : 1;
                    comparison = !leftHasValue ? 0 :
                        (mode == "size" ? left.Size.Value.CompareTo(right.Size.Value) : left.Time.Value.CompareTo(right.Time.Value));
                }
                // Descending only inverts non-zero results: sizes 10 and 20 give -1 ascending and
                // 1 descending, while ties fall through to Index either way.
                if (comparison != 0) return descending ? (comparison < 0 ? 1 : -1) : (comparison < 0 ? -1 : 1);
                return left.Index.CompareTo(right.Index);
            });
            if (metadataFailures > 0 && warning != null) warning("有 " + metadataFailures + " 项无法读取" + (mode == "size" ? "文件大小（文件夹不计算大小）" : "时间") + "，已放在末尾并保留相对顺序。");
            return entries.Select(entry => entry.Path).ToList();
        }
    }
}
