/*
 * Lays out the visible children in two to four columns of equal width, placing each child so that
 * the column heights stay close. MeasureOverride picks a column count from the width and measures
 * every child at the column width. It then passes their desired heights to BalancedColumns and
 * reports the tallest column as its height. ArrangeOverride repeats the column assignment at the
 * final width. If that width differs from the measured one, it measures the children again, stores
 * the width and asks for a new measure. The next measure then reuses that width while the
 * constraint stays the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    internal sealed class OperationMasonryPanel : Panel
    {
        internal const double ColumnBaseWidth = 144;
        internal double Gap = 8;
        private double lastConstraintWidth = double.NaN;
        private double measuredWidth = double.NaN;
        private double arrangedMeasureWidth = double.NaN;
        /// <summary>
        /// Adds one literal 8 to the width and divides by the base width plus 8, rounds down, then
        /// clamps the result to 2..4. For example, 334 gives 342/152 = 2.25, so 2 columns; 600
        /// gives 608/152 = 4 columns; 1000 is capped at 4.
        /// </summary>
        internal static int ColumnsForWidth(double width) { return Math.Max(2, Math.Min(4, (int)Math.Floor((Math.Max(0, width) + 8) / (ColumnBaseWidth + 8)))); }
        /// <summary>
        /// Returns the column index for each item, in input order. It throws on a null array, a
        /// column count outside 1..4, a negative gap, or any height that is NaN, infinite or
        /// negative.
        /// </summary>
        internal static int[] BalancedColumns(double[] itemHeights, int columns, double gap)
        {
            if (itemHeights == null) throw new ArgumentNullException("itemHeights");
            if (columns < 1 || columns > 4 || gap < 0) throw new ArgumentOutOfRangeException("columns");
            if (itemHeights.Any(height => double.IsNaN(height) || double.IsInfinity(height) || height < 0)) throw new ArgumentException("分类高度无效。", "itemHeights");
            var count = itemHeights.Length;
            if (count == 0) return new int[0];
            // With more than four items a greedy pass is used. Each item goes to the column that
            // is currently shortest, and ties go to the lowest index. For example, heights 100,
            // 50, 60, 40, 30 in 2 columns with gap 8 give columns 0, 1, 1, 0, 1 and final heights
            // 148 and 156.
            if (count > 4)
            {
                var result = new int[count]; var columnHeights = new double[columns]; var columnMembers = new int[columns];
                for (var item = 0; item < count; item++)
                {
                    var shortest = 0;
                    for (var column = 1; column < columns; column++) if (columnHeights[column] < columnHeights[shortest]) shortest = column;
                    result[item] = shortest;
                    // A gap is added only from a column's second member onward, so a column
                    // holding one item has exactly that item's height.
                    columnHeights[shortest] += itemHeights[item] + (++columnMembers[shortest] > 1 ? gap : 0);
                }
                return result;
            }
            // With one to four items the search tries every assignment. It keeps the one whose
            // tallest column is lowest and breaks ties within 0.01 by the smaller sum of squared
            // shortfalls below that tallest column. For example, 100, 60 and 40 in 2 columns with
            // gap 8 give 0, 1, 1, with a maximum of 108.
            var working = new int[count]; int[] best = null;
            var heights = new double[columns]; var members = new int[columns];
            var bestMaximum = double.PositiveInfinity; var bestImbalance = double.PositiveInfinity;
            Action<int,int> search = null;
            search = (item, used) =>
            {
                if (item == count)
                {
                    // A complete assignment counts only if it fills min(columns, count) columns,
                    // so no column is left empty while there are enough items to fill it.
                    if (used != Math.Min(columns, count)) return;
                    var maximum = heights.Max(); var imbalance = heights.Sum(height => (maximum - height) * (maximum - height));
                    if (maximum < bestMaximum - 0.01 || (Math.Abs(maximum - bestMaximum) <= 0.01 && imbalance < bestImbalance - 0.01)) { bestMaximum = maximum; bestImbalance = imbalance; best = (int[])working.Clone(); }
                    return;
                }
                var remaining = count - item;
                // Stops early when the items still left cannot open the columns that are still
                // unused.
                if (used + remaining < Math.Min(columns, count)) return;
                // An item may join any column already in use or open only the next new one.
                // Layouts that differ just by the numbering of the columns are therefore produced
                // once.
                for (int column = 0, limit = Math.Min(columns - 1, used); column <= limit; column++)
                {
                    if (column == used && used >= columns) continue;
                    var oldHeight = heights[column]; var oldMembers = members[column];
                    heights[column] += itemHeights[item] + (++members[column] > 1 ? gap : 0);
                    working[item] = column;
                    // Drops a branch as soon as one column is taller than the best maximum found
                    // so far, plus the tolerance.
                    if (heights[column] <= bestMaximum + 0.01) search(item + 1, Math.Max(used, column + 1));
                    // Restores the column's height and member count, so the shared arrays are
                    // correct for the next candidate column.
                    heights[column] = oldHeight; members[column] = oldMembers;
                }
            };
            search(0,0);
            // With the initial infinite bound a complete assignment is reached, so best is filled
            // whenever there is at least one item. The fallback puts every item in column 0.
            return best ?? new int[count];
        }
        /// <summary>
        /// Only collapsed children are left out. Hidden children still get a column slot and space.
        /// </summary>
        private List<UIElement> VisibleItems() { return InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToList(); }
        protected override Size MeasureOverride(Size constraint)
        {
            // An unbounded width falls back to the current ActualWidth, or to 334 before the panel
            // has any width.
            var availableWidth = double.IsInfinity(constraint.Width) ? (ActualWidth > 0 ? ActualWidth : 334) : Math.Max(0, constraint.Width);
            var measureWidth = availableWidth;
            // Measure with the last arranged width while the constraint is unchanged.
            if (!double.IsNaN(arrangedMeasureWidth) && Math.Abs(availableWidth - lastConstraintWidth) < 0.01) measureWidth = arrangedMeasureWidth;
            else arrangedMeasureWidth = double.NaN;
            lastConstraintWidth = availableWidth;
            // ArrangeOverride compares against measuredWidth to see whether the children were
            // measured at the width it gets.
            measuredWidth = measureWidth;
            var columns = ColumnsForWidth(measureWidth);
            var columnWidth = Math.Max(0, (measureWidth - Gap * (columns - 1)) / columns);
            var items = VisibleItems(); foreach (var child in items) child.Measure(new Size(columnWidth, double.PositiveInfinity));
            var assignments = BalancedColumns(items.Select(child => child.DesiredSize.Height).ToArray(), columns, Gap);
            var heights = new double[columns]; var counts = new int[columns];
            // Column heights are rebuilt with the same gap rule BalancedColumns uses, so the
            // reported height matches the arranged layout.
            for (var index = 0; index < items.Count; index++) { var column = assignments[index]; heights[column] += items[index].DesiredSize.Height + (++counts[column] > 1 ? Gap : 0); }
            // The desired height is the tallest column. With no visible children every column is
            // 0, so the height is 0.
            return new Size(measureWidth, heights.Max());
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            var columns = ColumnsForWidth(finalSize.Width);
            var columnWidth = Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns);
            var items = VisibleItems();
            // When the final width differs from the measured one, each child's DesiredSize is out
            // of date. The children are measured again at the new column width, the width is
            // stored for the next measure pass, and that pass is requested so the panel reports
            // the height that goes with this width.
            if (double.IsNaN(measuredWidth) || Math.Abs(finalSize.Width - measuredWidth) >= 0.01) { foreach (var child in items) child.Measure(new Size(columnWidth, double.PositiveInfinity)); arrangedMeasureWidth = finalSize.Width; InvalidateMeasure(); }
            var assignments = BalancedColumns(items.Select(child => child.DesiredSize.Height).ToArray(), columns, Gap);
            var heights = new double[columns]; var counts = new int[columns];
            for (var index = 0; index < items.Count; index++) {
                var child = items[index]; var column = assignments[index]; var height = child.DesiredSize.Height; if (++counts[column] > 1) heights[column] += Gap;
                // The x offset is the column index times the column width plus gap. For example,
                // column 2 with width 144 and gap 8 starts at 304. Each child gets its desired
                // height, and the next child in that column is placed below it.
                child.Arrange(new Rect(column * (columnWidth + Gap), heights[column], columnWidth, height)); heights[column] += height;
            }
            return finalSize;
        }
    }
}
