/*
 * Builds the workbench header and lays out operation lists in one of three sort modes ("fixed" by
 * category, "flat", "usage"). Operations and category headings can be reordered by drag and drop,
 * and the new order is saved to workbench preferences. Typing in the search box re-renders the
 * list. RenderOrderedOperations filters by the typed terms, reads the stored mode and orders rows
 * through OrderedOperationItems, which merges stored key lists with the current defaults. A drop
 * on a row goes through StoreOperationOrderMove and MoveOrderedKey inside
 * UpdateWorkbenchPreferences. The shared flags busy, closed, closingWindows and the drag flags
 * gate every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Interop;
namespace PdfWorkbench {
public sealed partial class QuickWindow : Window {
    /// <summary>
    /// Puts the search field in a star-width column and the library button in an auto-width column,
    /// then adds the sort selector below them. It assigns workbenchQuickSearch,
    /// workbenchAllOperations and workbenchQuickSort, which UpdateWorkbenchQuickHeader and
    /// QueueWorkbenchSearchFocus read later.
    /// </summary>
    private FrameworkElement BuildWorkbenchQuickHeader() {
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        // One control family: native search plus restrained native icon/actions.
        var search = new Grid();
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var field = new Grid();
        workbenchQuickSearch = new TextBox { FontSize = 13, MinHeight = 32, Padding = new Thickness(7, 5, 5, 5), ToolTip = "搜索功能名称、用途或关键词" };
        AutomationProperties.SetName(workbenchQuickSearch, "搜索功能");
        var placeholder = Text("搜索功能…", 13, false);
        // The placeholder sits on top of the TextBox in the same grid cell. Turning off hit
        // testing lets clicks pass through it to the box.
        placeholder.IsHitTestVisible = false;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        placeholder.Margin = new Thickness(8, 0, 4, 0);
        placeholder.TextTrimming = TextTrimming.CharacterEllipsis;
        Muted(placeholder);
        field.Children.Add(workbenchQuickSearch);
        field.Children.Add(placeholder);
        search.Children.Add(field);
        // Each edit toggles the placeholder, cancels auto-close and redraws the operations, so
        // filtering happens as the user types with no submit step.
        workbenchQuickSearch.TextChanged += delegate {
            placeholder.Visibility = workbenchQuickSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            StopAutoClose(true); RenderOperations();
        };
        workbenchQuickSearch.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
            // Return is swallowed, so Enter does nothing in the box. Escape is consumed only when
            // there is text to clear; on an empty box it stays unhandled and reaches other
            // handlers.
            if (args.Key == Key.Return) { args.Handled = true; return; }
            if (args.Key == Key.Escape && workbenchQuickSearch.Text.Length > 0) { workbenchQuickSearch.Clear(); args.Handled = true; }
        };
        workbenchAllOperations = ToolButton("", "全部操作：搜索、收藏和设置默认参数", delegate { ShowOperationLibrary(); });
        // Native vector icon, not color-emoji text.
        workbenchAllOperations.Content = QuickWindowVisuals.Icon("library", 16); workbenchAllOperations.MinWidth = 27; workbenchAllOperations.Padding = new Thickness(3); workbenchAllOperations.Margin = new Thickness(3, 0, 0, 0);
        Grid.SetColumn(workbenchAllOperations, 1);
        search.Children.Add(workbenchAllOperations);
        header.Children.Add(search);
        workbenchQuickSort = CreateOperationSortSelector(false);
        workbenchQuickSort.Margin = new Thickness(0, 4, 0, 0);
        header.Children.Add(workbenchQuickSort);
        return header;
    }
    /// <summary>
    /// Every field is null-checked, so this is harmless before the header has been built. Setting
    /// SelectedItem raises the selector's SelectionChanged, but that handler returns early because
    /// the mode already matches the stored one, so nothing is written.
    /// </summary>
    private void UpdateWorkbenchQuickHeader() {
        if (workbenchAllOperations != null) workbenchAllOperations.IsEnabled = !busy;
        if (workbenchQuickSearch != null) workbenchQuickSearch.IsEnabled = !busy;
        if (workbenchQuickSort == null) return;
        workbenchQuickSort.IsEnabled = !busy;
        string mode = GetOperationSortMode(false);
        foreach (ComboBoxItem item in workbenchQuickSort.Items) {
            if (Convert.ToString(item.Tag) == mode) { workbenchQuickSort.SelectedItem = item; break; }
        }
    }
    /// <summary>
    /// The pending flag allows only one queued focus request at a time. The conditions are checked
    /// again inside the callback because state can change between queueing and dispatch at Input
    /// priority.
    /// </summary>
    private void QueueWorkbenchSearchFocus() {
        if (workbenchSearchFocusPending || closed || IsCompactMode || markdownWorkspaceActive || workbenchQuickSearch == null) return;
        workbenchSearchFocusPending = true;
        Dispatcher.BeginInvoke(new Action(delegate {
            workbenchSearchFocusPending = false;
            // No stale/modal/other-window steal; next bounce can retry.
            if (closed || closingWindows || IsCompactMode || markdownWorkspaceActive || busy || !IsActive || !IsEnabled || LibraryOpen || HasCompactBusinessWindow() || !workbenchQuickSearch.IsVisible || !workbenchQuickSearch.IsEnabled) return;
            workbenchQuickSearch.Focus(); workbenchQuickSearch.SelectAll();
        }), DispatcherPriority.Input);
    }
    /// <summary>
    /// Looks up the operationSortModes map under "compact" or "full". A missing map, a non-string
    /// value or an unknown string all fall back to "fixed". For example, {"full":"usage"} with
    /// compact false gives "usage", while {"full":"alpha"} gives "fixed".
    /// </summary>
    private string GetOperationSortMode(bool compact) {
        EnsureWorkbenchPreferences(false);
        object value; if (workbenchPreferences.TryGetValue("operationSortModes", out value)) { object selected; var map = value as IDictionary<string,object>; if (map != null && map.TryGetValue(compact ? "compact" : "full", out selected) && selected is string && new[] { "fixed", "flat", "usage" }.Contains((string)selected)) return (string)selected; }
        return "fixed";
    }
    /// <summary>
    /// Each item keeps the mode code in Tag and the visible label in Content. The current mode is
    /// preselected before SelectionChanged is attached, so building the selector never writes
    /// preferences.
    /// </summary>
    private ComboBox CreateOperationSortSelector(bool compact) {
        var selector = new ComboBox { FontSize = 11, MinHeight = 27, MinWidth = 82, Padding = new Thickness(4, 2, 4, 2), ToolTip = "分类固定：按自定义分类排列并可拖排；固定列表：不分栏并可拖排；使用次数：按当前输入类型的历史次数排列。" };
        string current = GetOperationSortMode(compact);
        foreach (var option in new[] { new[] { "fixed", "分类固定" }, new[] { "flat", "固定列表" }, new[] { "usage", "使用次数" } }) {
            var item = new ComboBoxItem { Content = option[1], Tag = option[0] }; selector.Items.Add(item); if (option[0] == current) selector.SelectedItem = item;
        }
        AutomationProperties.SetName(selector, (compact ? "快捷面板" : "工作台") + "功能排序");
        selector.SelectionChanged += delegate {
            var item = selector.SelectedItem as ComboBoxItem; if (item == null || busy || closed || closingWindows) return;
            string next = Convert.ToString(item.Tag); if (next == GetOperationSortMode(compact)) return;
            StopAutoClose(true);
            // Only this selector's slot ("compact" or "full") in the rebuilt map is overwritten,
            // so the other panel's mode is kept. The presentation is refreshed on failure too,
            // which brings the selector back in line with the stored mode.
            try { UpdateWorkbenchPreferences(delegate(Dictionary<string,object> preferences) { QuickOperationOrderPreferences.Validate(preferences); object raw; var modes = preferences.TryGetValue("operationSortModes", out raw) ? PreferenceMap(raw) : new Dictionary<string,object>(); modes[compact ? "compact" : "full"] = next; preferences["operationSortModes"] = modes; }); RefreshActionPresentation(); }
            catch (Exception ex) { ShowMessage("排序方式未保存：" + ex.GetBaseException().Message, true); RefreshActionPresentation(); }
        };
        selector.IsEnabled = !busy; return selector;
    }
    /// <summary>
    /// Keeps only the string entries of the stored value. A string or a dictionary is rejected as a
    /// whole even though both are IEnumerable. Missing defaults are appended, then duplicates are
    /// removed with ordinal comparison. For example, stored ["b","x","b"] with defaults ["a","b"]
    /// gives ["b","x","b","a"] and then ["b","x","a"]. Stored keys with no matching default, like
    /// "x", are kept.
    /// </summary>
    private static List<string> OperationOrderList(IDictionary<string,object> preferences, string key, IEnumerable<string> defaults) {
        object raw; var result = new List<string>(); if (preferences.TryGetValue(key, out raw)) { var enumerable = raw as IEnumerable; if (enumerable != null && !(raw is string) && !(raw is IDictionary)) result.AddRange(enumerable.Cast<object>().OfType<string>()); }
        foreach (var value in defaults) if (!result.Contains(value, StringComparer.Ordinal)) result.Add(value); return result.Distinct(StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Each category's order lives under its id in operationOrderByGroup. If that map is absent or
    /// has the wrong type, an empty dictionary is used and the defaults alone decide the order.
    /// </summary>
    private static List<string> OperationGroupItems(IDictionary<string,object> preferences, string group, IEnumerable<string> defaults) {
        object raw; var groups = preferences.TryGetValue("operationOrderByGroup", out raw) ? raw as IDictionary<string,object> : null; return OperationOrderList(groups ?? new Dictionary<string,object>(), group, defaults);
    }
    /// <summary>
    /// Usage mode is handed to the ranking. In the other modes, every visible key was added as a
    /// default, so the positions lookup always finds it. In fixed mode the category comes from the
    /// first item, so callers pass operations from a single category. Ties keep input order. For
    /// example, visible [A,B,C] with stored ["C","A"] gives keys [C,A,B] and rows C, A, B.
    /// </summary>
    private List<Op> OrderedOperationItems(IEnumerable<Op> candidates, string mode) {
        var visible = candidates.ToList();
        if (mode == "usage") return GetRankedQuickOperations(visible);
        var orderKeys = mode == "flat" ? OperationOrderList(workbenchPreferences, "operationFlatOrder", visible.Select(DraftKey)) : (visible.Count == 0 ? new List<string>() : OperationGroupItems(workbenchPreferences, OperationCategoryId(visible[0]), visible.Select(DraftKey)));
        var positions = orderKeys.Select((key, index) => new { Key = key, Index = index }).ToDictionary(item => item.Key, item => item.Index, StringComparer.Ordinal);
        return visible.Select((op, index) => new { Op = op, Index = index }).OrderBy(item => positions[DraftKey(item.Op)]).ThenBy(item => item.Index).Select(item => item.Op).ToList();
    }
    /// <summary>
    /// The query is split on whitespace. An empty query keeps every candidate, and nothing is added
    /// to target when no operation matches. Non-fixed modes put every row in one pane: a WrapPanel
    /// when compact, otherwise a StackPanel. Fixed mode adds one bordered section per category in
    /// OperationCategoryIds order and skips empty categories.
    /// </summary>
    private void RenderOrderedOperations(Panel target, IEnumerable<Op> candidates, bool compact, string query, Func<Op,FrameworkElement> createItem) {
        EnsureWorkbenchPreferences(false);
        string mode = GetOperationSortMode(compact);
        string[] terms = (query ?? "").Trim().Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
        var visible = candidates.Where(op => terms.Length == 0 || LibraryMatches(op,terms)).ToList();
        if (visible.Count == 0) return;
        if (mode != "fixed") {
            Panel pane = compact ? (Panel)new WrapPanel { Margin = new Thickness(0, 0, -6, 0) } : new StackPanel();
            foreach (var op in OrderedOperationItems(visible, mode)) pane.Children.Add(OrderingOperationRow(createItem(op), op, compact, mode));
            target.Children.Add(pane);
            return;
        }
        Panel groups = compact ? (Panel)new OperationMasonryPanel { Gap = 8 } : new StackPanel();
        foreach (var group in OperationCategoryIds()) {
            var inGroup = visible.Where(op => OperationCategoryId(op) == group).ToList(); if (inGroup.Count == 0) continue;
            // The accent brush is assigned up front while the border thickness stays zero.
            // Group-drag hover later only changes the thickness to show where the drop will land.
            var pane = new StackPanel(); var outer = new Border { Child = pane, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, compact ? 0 : 5) }; outer.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
            // The group heading is the drag handle.
            var heading = new Grid { Margin = new Thickness(2, 4, 2, 4), Background = Brushes.Transparent, MinHeight = 23 };
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var grip = Text("⋮⋮", 11, false); Muted(grip); grip.Margin = new Thickness(0,0,5,0); grip.VerticalAlignment = VerticalAlignment.Center; heading.Children.Add(grip);
            var title = Text(OperationCategoryTitle(group), 12, true); Muted(title); title.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(title,1); heading.Children.Add(title);
            pane.Children.Add(heading); AttachOperationGroupOrdering(outer, heading, group);
            // Passing "fixed" applies this category's own stored order to its rows.
            foreach (var op in OrderedOperationItems(inGroup, "fixed")) pane.Children.Add(OrderingOperationRow(createItem(op), op, compact, mode));
            groups.Children.Add(outer);
        }
        target.Children.Add(groups);
    }
    /// <summary>
    /// Usage rows come back unwrapped, so they accept no drops. Other rows are tagged with their
    /// order key and wrapped in a border whose transparent background makes the whole area
    /// hit-testable for drops.
    /// </summary>
    private FrameworkElement OrderingOperationRow(FrameworkElement row, Op op, bool compact, string mode) {
        if (row == null) throw new InvalidOperationException("功能行缺失。");
        if (mode == "usage") return row;
        row.SetValue(OperationOrderKeyProperty, DraftKey(op));
        var target = new Border { Child = row, BorderThickness = new Thickness(0), AllowDrop = true, Background = Brushes.Transparent };
        target.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
        target.DragOver += delegate(object sender, DragEventArgs args) {
            string source = ReadOperationOrderingKey(args.Data);
            // Data that carries no ordering key is left unhandled, so group drags that pass over
            // rows can still reach the section border.
            if (source == null) return; args.Handled = true;
            bool valid = CanReorderOperation(source, op, compact, mode); args.Effects = valid ? DragDropEffects.Move : DragDropEffects.None;
            if (valid) {
                // Compact flat rows flow horizontally, so the horizontal half decides the side;
                // otherwise the vertical half does. A 2-pixel edge shows where the item will land.
                // For example, with a 100-wide target and the pointer at X 60, the item goes after
                // and the right edge lights up.
                bool flat = compact && mode == "flat"; bool after = flat ? args.GetPosition(target).X >= target.ActualWidth / 2 : args.GetPosition(target).Y >= target.ActualHeight / 2;
                target.BorderThickness = flat ? (after ? new Thickness(0,0,2,0) : new Thickness(2,0,0,0)) : (after ? new Thickness(0,0,0,2) : new Thickness(0,2,0,0));
            } else target.BorderThickness = new Thickness(0);
        };
        target.DragLeave += delegate { target.BorderThickness = new Thickness(0); };
        target.Drop += delegate(object sender, DragEventArgs args) {
            string source = ReadOperationOrderingKey(args.Data); if (source == null) return;
            args.Handled = true; target.BorderThickness = new Thickness(0);
            // Checked again on drop because busy state or the sort mode may have changed since the
            // last DragOver.
            if (!CanReorderOperation(source, op, compact, mode)) { args.Effects = DragDropEffects.None; return; }
            try {
                bool after = compact && mode == "flat" ? args.GetPosition(target).X >= target.ActualWidth / 2 : args.GetPosition(target).Y >= target.ActualHeight / 2;
                StoreOperationOrderMove(source, op, mode, after);
                compactFavoritesChangedByDrop = true;
                args.Effects = DragDropEffects.Move;
            }
            catch (Exception ex) { args.Effects = DragDropEffects.None; ShowMessage("功能顺序未保存：" + ex.GetBaseException().Message, true); }
        };
        return target;
    }
    /// <summary>
    /// Accepts only when a compact drag identity is present and the ordering format holds a
    /// non-blank string of at most 256 characters; anything else counts as no key.
    /// </summary>
    private string ReadOperationOrderingKey(IDataObject data) {
        if (ReadCompactOperationDragIdentity(data) == null || !data.GetDataPresent(OperationOrderDragFormat, false)) return null;
        string key = data.GetData(OperationOrderDragFormat, false) as string;
        return !string.IsNullOrWhiteSpace(key) && key.Length <= 256 ? key : null;
    }
    /// <summary>
    /// Strips everything from the last colon onward before the lookup. For example, "merge:2"
    /// becomes "merge" and "a:b:c" becomes "a:b". A key with no colon is used whole.
    /// </summary>
    private Op OperationForOrderKey(string key) {
        int separator = key.LastIndexOf(':');
        string value = separator < 0 ? key : key.Substring(0, separator);
        return FindOperationByIdentity(value);
    }
    /// <summary>
    /// Refuses while busy or closing, in usage mode, when the stored mode no longer matches the
    /// mode the rows were rendered with, on a drop onto itself, or when the source resolves to no
    /// operation. Fixed mode also requires both items to share a category.
    /// </summary>
    private bool CanReorderOperation(string source, Op target, bool compact, string mode) {
        if (busy || closed || closingWindows || mode == "usage" || GetOperationSortMode(compact) != mode || source == DraftKey(target)) return false;
        Op dragged = OperationForOrderKey(source);
        return dragged != null && (mode == "flat" || OperationCategoryId(dragged) == OperationCategoryId(target));
    }
    /// <summary>
    /// Appends either key if it is missing, removes every copy of source, then inserts it before or
    /// after the target's new index. For example, moving a after c in [a,b,c,d] gives [b,c,d],
    /// finds c at index 1, inserts at 2 and yields [b,c,a,d].
    /// </summary>
    private static void MoveOrderedKey(List<string> order, string source, string target, bool after) {
        if (source == target) return;
        if (!order.Contains(source, StringComparer.Ordinal)) order.Add(source);
        if (!order.Contains(target, StringComparer.Ordinal)) order.Add(target);
        order.RemoveAll(key => key == source); order.Insert(order.IndexOf(target) + (after ? 1 : 0), source);
    }
    private void StoreOperationOrderMove(string source, Op target, string mode, bool after) {
        string anchor = DraftKey(target), group = OperationCategoryId(target);
        // Preserve hidden/invalid keys by moving within the complete known order.
        string[] defaults = VisibleOperations().Select(DraftKey).ToArray();
        string[] groupDefaults = VisibleOperations().Where(op => OperationCategoryId(op) == group).Select(DraftKey).ToArray();
        UpdateWorkbenchPreferences(delegate(Dictionary<string,object> preferences) {
            QuickOperationOrderPreferences.Validate(preferences);
            // Flat mode replaces the whole flat list, stored as List<object>.
            if (mode == "flat") { var order = OperationOrderList(preferences, "operationFlatOrder", defaults); MoveOrderedKey(order, source, anchor, after); preferences["operationFlatOrder"] = order.Cast<object>().ToList(); return; }
            // Fixed mode rewrites only this category's entry and leaves every other category's
            // stored order in the map.
            object raw; var groups = preferences.TryGetValue("operationOrderByGroup", out raw) ? PreferenceMap(raw) : new Dictionary<string,object>();
            var groupOrder = OperationOrderList(groups, group, groupDefaults); MoveOrderedKey(groupOrder, source, anchor, after); groups[group] = groupOrder.Cast<object>().ToList(); preferences["operationOrderByGroup"] = groups;
        });
    }
    private void AttachOperationGroupOrdering(Border surface, FrameworkElement heading, string group) {
        // Each heading keeps its own armed point and pending flag in captured locals, so several
        // headings never share press state.
        Point armed = new Point(); bool pending = false;
        heading.Cursor = busy ? Cursors.Arrow : Cursors.SizeAll;
        heading.ToolTip = "拖动“" + OperationCategoryTitle(group) + "”调整分类顺序；两种模式共用。可在“管理分类”中编辑名称和归属。";
        heading.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) { if (!busy && !closed && !closingWindows) { armed = args.GetPosition(heading); pending = true; } };
        heading.PreviewMouseLeftButtonUp += delegate { pending = false; };
        heading.PreviewMouseMove += delegate(object sender, MouseEventArgs args) {
            if (!pending || args.LeftButton != MouseButtonState.Pressed || compactOperationDragging) return;
            Point position = args.GetPosition(heading);
            // Starts a drag only once the pointer, with the button held, moves past the system
            // minimum drag distance on at least one axis.
            if (Math.Abs(position.X - armed.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - armed.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Mouse capture is released before DoDragDrop, which blocks until the drag ends. The
            // finally block then clears the drag flags, hides the indicator and redraws.
            pending = false; args.Handled = true; StopAutoClose(true); Mouse.Capture(null);
            operationGroupDragging = true;
            // compactDropGraceUntil is set one second ahead while the drag runs and is reset to
            // half a second after it ends.
            compactOperationDragging = true; compactDropGraceUntil = DateTime.UtcNow.AddSeconds(1);
            // The payload is a two-element array of the window token and the category id, which
            // ReadOperationGroupDrag checks.
            try { DragDrop.DoDragDrop(heading, new DataObject(OperationGroupDragFormat, new[] { operationGroupDragToken, group }), DragDropEffects.Move); }
            catch (Exception ex) { ShowMessage("分类拖动未完成：" + ex.GetBaseException().Message, true); }
            finally {
                operationGroupDragging = false;
                compactOperationDragging = false; surface.BorderThickness = new Thickness(0);
                compactDropGraceUntil = DateTime.UtcNow.AddMilliseconds(500); compactOutsideDismissed = compactDismissRequested = false;
                if (!closed && !closingWindows) RefreshActionPresentation();
            }
        };
        surface.AllowDrop = true;
        surface.DragOver += delegate(object sender, DragEventArgs args) {
            string source = ReadOperationGroupDrag(args.Data); if (source == null) return; args.Handled = true;
            args.Effects = !busy && source != group ? DragDropEffects.Move : DragDropEffects.None;
            // Shows a top or bottom edge depending on the pointer's vertical half, and no edge
            // while hovering the group's own section.
            surface.BorderThickness = source != group ? (args.GetPosition(surface).Y >= surface.ActualHeight / 2 ? new Thickness(0,0,0,2) : new Thickness(0,2,0,0)) : new Thickness(0);
        };
        surface.DragLeave += delegate { surface.BorderThickness = new Thickness(0); };
        surface.Drop += delegate(object sender, DragEventArgs args) {
            string source = ReadOperationGroupDrag(args.Data); if (source == null) return; args.Handled = true; surface.BorderThickness = new Thickness(0);
            if (source == group || busy || closed || closingWindows) { args.Effects = DragDropEffects.None; return; }
            bool after = args.GetPosition(surface).Y >= surface.ActualHeight / 2;
            // Moves the source category before or after this one in operationGroupOrder, using the
            // known category ids as defaults.
            try { UpdateWorkbenchPreferences(delegate(Dictionary<string,object> preferences) { QuickOperationOrderPreferences.Validate(preferences); var order = OperationOrderList(preferences, "operationGroupOrder", OperationCategoryIds()); MoveOrderedKey(order, source, group, after); preferences["operationGroupOrder"] = order.Cast<object>().ToList(); }); args.Effects = DragDropEffects.Move; }
            catch (Exception ex) { args.Effects = DragDropEffects.None; ShowMessage("分类顺序未保存：" + ex.GetBaseException().Message, true); }
        };
    }
    /// <summary>
    /// Returns an id only while this window's group drag is active, the token matches and the id is
    /// a known category; any other drag yields null.
    /// </summary>
    private string ReadOperationGroupDrag(IDataObject data) {
        if (!operationGroupDragging || data == null || !data.GetDataPresent(OperationGroupDragFormat, false)) return null;
        var value = data.GetData(OperationGroupDragFormat, false) as string[];
        return value != null && value.Length == 2 && value[0] == operationGroupDragToken && OperationCategoryIds().Contains(value[1], StringComparer.Ordinal) ? value[1] : null;
    }
}
}
