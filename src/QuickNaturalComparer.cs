/*
 * Sorts names naturally: digit runs on both sides compare as numbers, other characters compare one
 * at a time ignoring case, and an ordinal comparison of the whole strings settles any remaining
 * tie.
 */
using System;
using System.Collections.Generic;

namespace PdfWorkbench
{
    // 文件名的自然顺序：连续数字按数值比较（“第2页” 在 “第10页” 之前），其余字符不区分大小写。
    public sealed class QuickNaturalComparer : IComparer<string>
    {
        public static readonly QuickNaturalComparer Instance = new QuickNaturalComparer();

        public int Compare(string left, string right)
        {
            // The same reference, including two nulls, is equal; otherwise null sorts first.
            if (ReferenceEquals(left, right)) return 0;
            if (left == null) return -1;
            if (right == null) return 1;
            int i = 0, j = 0;
            while (i < left.Length && j < right.Length)
            {
                if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
                {
                    int startLeft = i, startRight = j;
                    while (i < left.Length && char.IsDigit(left[i])) i++;
                    while (j < right.Length && char.IsDigit(right[j])) j++;
                    // Trimming leading zeros lets a longer run mean a larger number without
                    // parsing, so long runs cannot overflow: "page2" vs "page10" gives runs "2"
                    // and "10", lengths 1 and 2, so "page2" comes first.
                    string a = left.Substring(startLeft, i - startLeft).TrimStart('0'), b = right.Substring(startRight, j - startRight).TrimStart('0');
                    if (a.Length != b.Length) return a.Length < b.Length ? -1 : 1;
                    int digits = string.CompareOrdinal(a, b);
                    if (digits != 0) return digits;
                    continue;
                }
                int chars = string.Compare(left, i, right, j, 1, StringComparison.OrdinalIgnoreCase);
                if (chars != 0) return chars;
                i++; j++;
            }
            if (i < left.Length || j < right.Length) return i < left.Length ? 1 : -1;
            // Reached only when both strings are used up, so "007" vs "7" or "A" vs "a" still get
            // a stable order here.
            return string.Compare(left, right, StringComparison.Ordinal);
        }
    }
}
