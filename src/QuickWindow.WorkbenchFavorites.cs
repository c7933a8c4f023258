/*
 * Lets the user drag an operation row onto the favorites area to add it to the global favorite
 * list or move it within that list, then briefly pulses every visible copy of that favorite. A
 * drag is armed on a press inside the row's action button and started once the pointer passes the
 * system drag distance. The drop handlers find which favorite the pointer is over and choose
 * before or after it by the horizontal midpoint, and StoreWorkbenchFavoriteDrop writes the change
 * through UpdateWorkbenchPreferences. Surfaces built by ApplyFavoriteAvailability are kept as weak
 * references for the pulse. The lower part caches the category model against the current
 * preferences object and opens a single category manager dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PdfWorkbench {
    public sealed partial class QuickWindow {
        private void AttachWorkbenchFavoriteDrag(FrameworkElement row, Button action, Op op) {
            if (row == null || action == null || op == null) return;
            // Variant operations are mapped back to the base operation with the same Key, because
            // StoreWorkbenchFavoriteDrop only accepts operations whose Variant is null.
            var original = op.Variant == null ? op : AllOperations().FirstOrDefault(item => item.Key == op.Key);
            if (original == null) return;
            action.ToolTip = Convert.ToString(action.ToolTip) + "\n拖到收藏可添加；重复收藏只高亮原项。";
            row.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args) {
                if (busy || closed || closingWindows || compactOperationDragging) return;
                var pressPoint = args.GetPosition(action);
                // The position is measured in the button's own coordinates, so a press elsewhere
                // on the row does not arm a drag.
                if (pressPoint.X < 0 || pressPoint.Y < 0 || pressPoint.X > action.ActualWidth || pressPoint.Y > action.ActualHeight) return;
                StopAutoClose(true);
                compactArmedDragSource = row;
                compactArmedDragOperation = original;
                compactArmedDragPoint = args.GetPosition(row);
                // Capturing on the row keeps later move and release events on the row while the
                // button is disabled, so a favorite that ApplyFavoriteAvailability has disabled
                // can still be dragged.
                if (!action.IsEnabled) row.CaptureMouse();
            };
            // A release before the drag has started clears the armed state, so a plain click never
            // becomes a late drag.
            row.PreviewMouseLeftButtonUp += delegate { if (!compactOperationDragging) ResetCompactOperationDragArm(); };
            row.PreviewMouseMove += delegate(object sender, MouseEventArgs args) {
                // Only the row and operation that armed the drag react, so other rows sharing
                // these fields ignore the movement.
                if (compactArmedDragSource != row || compactArmedDragOperation != original || compactOperationDragging) return;
                if (args.LeftButton != MouseButtonState.Pressed) { ResetCompactOperationDragArm(); return; }
                var point = args.GetPosition(row);
                // The drag starts once either axis reaches the system distance; with a distance of
                // 4, a move of (3, 2) is still a click and a move of (5, 0) starts the drag.
                if (Math.Abs(point.X - compactArmedDragPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(point.Y - compactArmedDragPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                args.Handled = true;
                BeginCompactOperationDrag(row, original, false);
            };
        }

        /// <summary>
        /// An empty anchor marks the whole favorites container, where a drop appends; a non-empty
        /// anchor marks one favorite item and holds that item's identity.
        /// </summary>
        private void AttachWorkbenchFavoriteDrop(FrameworkElement target, string anchor) {
            if (target == null) return;
            target.AllowDrop = true;
            target.SetValue(WorkbenchFavoriteAnchorProperty, anchor);
            DragEventHandler preview = delegate(object sender, DragEventArgs args) {
                var identity = ReadCompactOperationDragIdentity(args.Data);
                if (identity == null) return;
                args.Handled = true;
                // While the window is busy or closing, the cursor shows no drop, and the drop
                // handler refuses the change as well.
                args.Effects = busy || closed || closingWindows ? DragDropEffects.None : CompactFavoriteDropEffect(identity);
            };
            DragEventHandler drop = delegate(object sender, DragEventArgs args) {
                var identity = ReadCompactOperationDragIdentity(args.Data);
                if (identity == null) return;
                args.Handled = true;
                // Walks up from the element under the pointer to the nearest element that has an
                // anchor, so a drop on a child inside a favorite still uses that favorite.
                var actual = FindWorkbenchFavoriteAnchor(args.OriginalSource as DependencyObject, target);
                var hitAnchor = actual == null ? anchor : actual.GetValue(WorkbenchFavoriteAnchorProperty) as string;
                var hitTarget = actual ?? target;
                // The right half means after; for a target 120 wide, X = 60 inserts after it and X
                // = 59 inserts before it.
                var after = args.GetPosition(hitTarget).X >= hitTarget.ActualWidth / 2;
                bool edited;
                // Reordering applies only when the dragged row came from the favorites and landed
                // on a specific item; otherwise an existing favorite is only highlighted.
                var ok = StoreWorkbenchFavoriteDrop(identity, hitAnchor, after, compactDraggingWasFavorite && !string.IsNullOrEmpty(hitAnchor), out edited);
                if (edited) compactFavoritesChangedByDrop = true;
                args.Effects = ok ? CompactFavoriteDropEffect(identity) : DragDropEffects.None;
            };
            // The container uses the tunneling events, so it handles and marks the drop before any
            // child item does; this is why the anchor is resolved by walking the tree above.
            if (string.IsNullOrEmpty(anchor)) { target.PreviewDragOver += preview; target.PreviewDrop += drop; }
            else { target.DragOver += preview; target.Drop += drop; }
        }

        /// <summary>
        /// The boundary is tested for an anchor before the walk stops at it. Content elements such
        /// as text runs have no visual parent, so their Parent property is followed instead.
        /// </summary>
        private static FrameworkElement FindWorkbenchFavoriteAnchor(DependencyObject original, FrameworkElement boundary) {
            DependencyObject current = original;
            while (current != null) {
                var element = current as FrameworkElement;
                if (element != null && !string.IsNullOrEmpty(element.GetValue(WorkbenchFavoriteAnchorProperty) as string)) return element;
                if (current == boundary) return null;
                var content = current as FrameworkContentElement;
                if (content != null) current = content.Parent;
                else if (current is System.Windows.Media.Visual || current is System.Windows.Media.Media3D.Visual3D) current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                else current = LogicalTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Returns true when the favorite was saved or was already present; changed is true only
        /// when the stored list was actually edited.
        /// </summary>
        private bool StoreWorkbenchFavoriteDrop(string identity, string anchor, bool after, bool reorder, out bool changed) {
            changed = false;
            if (busy || closed || closingWindows || string.IsNullOrEmpty(identity)) return false;
            // The identity must match a visible base operation, so a hidden operation is refused.
            var operation = VisibleOperations().FirstOrDefault(item => item.Variant == null && OperationIdentity(item) == identity);
            if (operation == null) return false;
            try {
                EnsureWorkbenchPreferences(true);
                // A load error is raised as an exception so that the catch below reports it to the
                // user.
                if (!string.IsNullOrEmpty(preferenceLoadError)) throw new InvalidOperationException(preferenceLoadError);
                var current = FavoriteKeys(workbenchPreferences, "global");
                // This is a quick path with no write: an existing favorite that is not being
                // reordered, or that was dropped on itself, is only highlighted.
                if (current.Contains(identity, StringComparer.Ordinal) && (!reorder || identity == anchor)) {
                    HighlightFavoriteDrop(identity);
                    return true;
                }
                var edited = false;
                // The checks are repeated inside the update against the preferences it passes in,
                // because another window may have changed them since the read above.
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences) {
                    var keys = FavoriteKeys(preferences, "global");
                    if (IsPresetFunction(operation) && !CreatePresetFunctionOperations(preferences).Any(item => OperationIdentity(item) == identity)) {
                        throw new InvalidOperationException("此预设功能已被删除，请刷新后重试。");
                    }
                    var alreadyInList = keys.Contains(identity, StringComparer.Ordinal);
                    if (alreadyInList && (!reorder || identity == anchor)) return;
                    // The anchor must still be in the list; if another window removed it, the drop
                    // fails with a message instead of inserting at the wrong place.
                    if (!string.IsNullOrEmpty(anchor) && !keys.Contains(anchor, StringComparer.Ordinal)) throw new InvalidOperationException("收藏已由另一窗口修改，请重新拖动。");
                    // The item is removed before the index is taken. With [A, B, C], dropping A on
                    // the right half of C gives [B, C] and index 1 + 1 = 2, so [B, C, A]. Dropping
                    // A on the left half of B gives index 0, so [A, B, C].
                    if (alreadyInList) keys.Remove(identity);
                    var index = string.IsNullOrEmpty(anchor) ? keys.Count : keys.IndexOf(anchor) + (after ? 1 : 0);
                    keys.Insert(index, identity);
                    StoreFavoriteKeys(preferences, "global", keys);
                    edited = true;
                });
                // edited stays false when the update returned early because the favorite was
                // already in place.
                changed = edited;
                HighlightFavoriteDrop(identity);
                return true;
            } catch (Exception error) {
                // The drop handler turns the false result into DragDropEffects.None.
                ShowMessage("收藏未保存：" + error.GetBaseException().Message, true);
                return false;
            }
        }

        /// <summary>
        /// Affects only favorite surfaces. ready also needs startup to be finished and the window
        /// not busy, and both the brushes and IsEnabled follow it.
        /// </summary>
        private void ApplyFavoriteAvailability(FrameworkElement surface, Button action, Op op, bool favorite, bool available) {
            if (!favorite || surface == null || action == null || op == null) return;
            var ready = available && !busy && startupReady;
            var background = ready ? "Q.AccentSurface" : "Q.Card";
            var border = surface as Border;
            if (border != null) {
                border.SetResourceReference(Border.BackgroundProperty, background);
                border.SetResourceReference(Border.BorderBrushProperty, ready ? "Q.AccentLine" : "Q.LineSoft");
            }
            var panel = surface as Panel;
            if (panel != null) panel.SetResourceReference(Panel.BackgroundProperty, background);
            action.SetResourceReference(Control.BackgroundProperty, background);
            action.SetResourceReference(Control.ForegroundProperty, ready ? "Q.AccentText" : "Q.Muted");
            // Opacity is kept at full, so an unavailable favorite looks muted through its brushes
            // rather than fading, and it can still be dragged.
            action.Opacity = 1;
            action.IsEnabled = ready;
            AutomationProperties.SetItemStatus(action, ready ? "可用收藏" : "当前不可用，仍可右键配置参数");
            RegisterFavoriteTarget(OperationIdentity(op), surface);
        }

        /// <summary>
        /// Weak references let rebuilt favorite surfaces be collected; dead entries are purged on
        /// each call and a surface is never added twice.
        /// </summary>
        private void RegisterFavoriteTarget(string identity, FrameworkElement surface) {
            if (string.IsNullOrEmpty(identity) || surface == null) return;
            List<WeakReference> targets;
            if (!favoriteDropTargets.TryGetValue(identity, out targets)) favoriteDropTargets[identity] = targets = new List<WeakReference>();
            targets.RemoveAll(item => !item.IsAlive || item.Target == null);
            if (!targets.Any(item => item.Target == surface)) targets.Add(new WeakReference(surface));
            // The Closed handler is attached only once, however many surfaces register.
            if (!favoritePulseCleanupAttached) {
                favoritePulseCleanupAttached = true;
                Closed += delegate {
                    StopFavoritePulse();
                    favoriteDropTargets.Clear();
                    favoritePulseIdentity = null;
                };
            }
            // A surface created while a highlight is still active for its identity, for example
            // when the list is rebuilt after a drop, is pulsed once layout has run.
            if (identity == favoritePulseIdentity && DateTime.UtcNow < favoritePulseUntil) Dispatcher.BeginInvoke((Action)(() => {
                if (!closed && surface.IsVisible) PulseFavoriteTarget(surface);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// The highlight is active for 900 ms; the 950 ms timer then stops any pulse and clears the
        /// identity, so RegisterFavoriteTarget stops pulsing new surfaces.
        /// </summary>
        private void HighlightFavoriteDrop(string identity) {
            StopFavoritePulse();
            favoritePulseIdentity = identity;
            favoritePulseUntil = DateTime.UtcNow.AddMilliseconds(900);
            List<WeakReference> targets;
            if (favoriteDropTargets.TryGetValue(identity, out targets)) foreach (var item in targets.ToArray()) {
                var surface = item.Target as FrameworkElement;
                if (surface != null && surface.IsVisible) PulseFavoriteTarget(surface);
            }
            favoritePulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(950) };
            favoritePulseTimer.Tick += delegate { StopFavoritePulse(); favoritePulseIdentity = null; };
            favoritePulseTimer.Start();
        }

        private void PulseFavoriteTarget(FrameworkElement surface) {
            // Where no adorner layer exists, the element's own opacity dips to 0.55 and returns;
            // FillBehavior.Stop restores the base value after 360 ms.
            if (closed || surface == null || !surface.IsVisible) return;
            var layer = AdornerLayer.GetAdornerLayer(surface);
            if (layer == null) {
                surface.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, .55, TimeSpan.FromMilliseconds(180)) { AutoReverse = true, FillBehavior = FillBehavior.Stop });
                return;
            }
            // A surface that already has a pulse adorner is skipped, so repeated highlights do not
            // stack outlines.
            if (favoritePulseAdorners.Any(item => item.AdornedElement == surface)) return;
            var brush = surface.TryFindResource("Q.Accent") as System.Windows.Media.Brush;
            if (brush == null) return;
            var adorner = new FavoritePulseAdorner(surface, brush);
            layer.Add(adorner);
            favoritePulseAdorners.Add(adorner);
            // Fades in to 0.8 over 210 ms and back out, 420 ms in all; the adorner stays in its
            // layer until StopFavoritePulse removes it.
            var pulse = new DoubleAnimation(0, .8, TimeSpan.FromMilliseconds(210)) { AutoReverse = true, FillBehavior = FillBehavior.Stop };
            adorner.BeginAnimation(UIElement.OpacityProperty, pulse);
        }

        /// <summary>
        /// Stops the timer and removes every pulse adorner, so a new highlight always starts from a
        /// clean state.
        /// </summary>
        private void StopFavoritePulse() {
            if (favoritePulseTimer != null) { favoritePulseTimer.Stop(); favoritePulseTimer = null; }
            foreach (var adorner in favoritePulseAdorners) {
                var layer = adorner.Parent as AdornerLayer;
                if (layer != null) layer.Remove(adorner);
            }
            favoritePulseAdorners.Clear();
        }

        /// <summary>
        /// The model is rebuilt only when the preferences object is a different instance, so a
        /// reload invalidates the cache while edits made in place to the same dictionary do not.
        /// </summary>
        void EnsureOperationCategoryModel() {
            EnsureWorkbenchPreferences(false);
            if (object.ReferenceEquals(categoryModelPreferences, workbenchPreferences)) return;
            var records = QuickOperationCategoryPreferences.ReadCategories(workbenchPreferences);
            categoryNames = records.ToDictionary(record => (string)record["id"], record => (string)record["name"], StringComparer.Ordinal);
            // The uncategorized entry is set after the records are read, so its title always wins
            // and its id is always the last one in categoryIds.
            categoryNames[QuickOperationCategoryPreferences.Uncategorized] = "未分类";
            categoryIds = records.Select(record => (string)record["id"]).Concat(new[] { QuickOperationCategoryPreferences.Uncategorized }).ToArray();
            categoryAssignments = QuickOperationCategoryPreferences.ReadAssignments(workbenchPreferences);
            categoryModelPreferences = workbenchPreferences;
        }

        string OperationCategoryId(Op op) {
            EnsureOperationCategoryModel();
            // The assignments map and op.Group both go to ResolveCategoryId, which resolves the
            // operation's category.
            return QuickOperationCategoryPreferences.ResolveCategoryId(categoryAssignments, categoryIds, OperationIdentity(op), op.Group);
        }

        string OperationCategoryTitle(string id) {
            EnsureOperationCategoryModel();
            string title;
            // A null or unknown id shows the uncategorized title instead of failing.
            return id != null && categoryNames.TryGetValue(id, out title) ? title : "未分类";
        }

        string[] OperationCategoryIds() {
            EnsureOperationCategoryModel();
            // The saved order is filtered to known ids, so an order entry for a deleted category
            // drops out.
            return OperationOrderList(workbenchPreferences, "operationGroupOrder", categoryIds)
                .Where(categoryNames.ContainsKey).ToArray();
        }

        bool HasOpenCategoryManager { get { return operationCategoryEditor != null && operationCategoryEditor.Window.IsVisible; } }

        /// <summary>
        /// Serializes only the category keys plus operationGroupOrder, leaving out missing keys;
        /// the result is the editor's baseline for spotting unsaved changes.
        /// </summary>
        string CategoryPreferencesFingerprint(IDictionary<string, object> preferences) {
            var subset = new Dictionary<string, object>();
            foreach (var key in QuickOperationCategoryPreferences.Keys.Concat(new[] { "operationGroupOrder" })) {
                object value;
                if (preferences.TryGetValue(key, out value)) subset[key] = value;
            }
            return PreferenceSerializer().Serialize(subset);
        }

        void ShowOperationCategoryManager() {
            if (busy || closed || closingWindows) return;
            // Only one manager exists at a time; a second request activates the open one.
            if (HasOpenCategoryManager) { operationCategoryEditor.Window.Activate(); return; }
            StopAutoClose(true);
            EnsureWorkbenchPreferences(true);
            if (!string.IsNullOrEmpty(preferenceLoadError)) { ShowMessage(preferenceLoadError, true); return; }
            try {
                QuickOperationCategoryPreferences.Validate(workbenchPreferences);
                var state = new OperationCategoryEditorState {
                    Categories = QuickOperationCategoryPreferences.ReadCategories(workbenchPreferences),
                    Assignments = QuickOperationCategoryPreferences.ReadAssignments(workbenchPreferences),
                    Operations = VisibleOperations().Where(op => op.Variant == null).GroupBy(OperationIdentity).Select(group => group.First()).ToArray(),
                    Baseline = CategoryPreferencesFingerprint(workbenchPreferences)
                };
                var order = OperationCategoryIds();
                // Array.IndexOf gives -1 for an id missing from the order, so such categories sort
                // ahead of the ordered ones.
                state.Categories = state.Categories.OrderBy(record => Array.IndexOf(order, (string)record["id"])).ToList();
                state.Window = NewDialog("PDF 工作台 · 管理分类", 880, 650, "operation-category-manager");
                // The minimum size is capped by the maximum the dialog allows, so it never exceeds
                // it.
                state.Window.MinWidth = Math.Min(660.0, state.Window.MaxWidth);
                state.Window.MinHeight = Math.Min(470.0, state.Window.MaxHeight);
                operationCategoryEditor = state;
                BuildOperationCategoryManager(state);
                state.Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) {
                    // Closing is cancelled unless the editor is being disposed or the user agrees
                    // to discard changes.
                    if (!state.Disposing && !ConfirmOperationCategoryDiscard(state)) args.Cancel = true;
                };
                // The field is cleared only if it still points to this editor, so a newer editor
                // is not dropped.
                state.Window.Closed += delegate { if (object.ReferenceEquals(operationCategoryEditor, state)) operationCategoryEditor = null; };
                state.Window.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
                    // Ctrl+S saves in place; Escape closes through the Closing check above, so
                    // unsaved edits are confirmed.
                    if (args.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0) { args.Handled = true; SaveOperationCategories(state); }
                    else if (args.Key == Key.Escape) { args.Handled = true; state.Window.Close(); }
                };
                // ShowDialog blocks here until the manager closes.
                state.Window.ShowDialog();
            } catch (Exception error) { ShowMessage("分类管理未打开：" + error.GetBaseException().Message, true); }
        }

        /// <summary>
        /// Builds a wrapping 13-point label bound to the theme text brush.
        /// </summary>
        private static TextBlock CategoryText(string value, bool strong = false) {
            var text = new TextBlock { Text = value, FontSize = 13, FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
            text.SetResourceReference(TextBlock.ForegroundProperty, "Q.Text");
            return text;
        }

        /// <summary>
        /// Builds a compact ToolButton for the category manager's toolbar.
        /// </summary>
        private Button CategoryTool(string title, string hint, Action action) {
            var button = ToolButton(title, hint, action);
            button.FontSize = 13;
            button.MinHeight = 30;
            button.Padding = new Thickness(9, 4, 9, 4);
            button.Margin = new Thickness(0, 0, 5, 4);
            return button;
        }
    }
}
