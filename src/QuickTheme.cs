/*
 * Turns an accent name into the matching lowercase entry of a fixed key list, so callers always
 * get one of those keys back.
 */
using System;

namespace PdfWorkbench
{
    // 主题中不依赖 WPF 的部分：主色调的键与规范化。设置的读取与保存（QuickSession）只用到这里。
    internal static partial class QuickTheme
    {
        internal static readonly string[] AccentKeys = { "blue", "teal", "green", "purple", "orange", "rose", "graphite" };

        // 未知或空的主色调回到默认的青绿。
        internal static string CanonicalAccent(string accent)
        {
            foreach (string key in AccentKeys)
                if (string.Equals(key, (accent ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return key;
            return "teal";
        }
    }
}
