/*
 * Manages one global list of favorite operations and draws them as icon buttons in the favorites
 * bar. It also counts how often each operation is used for each input type, checks the shape of
 * stored preferences, and resolves document passwords. Favorites are read through FavoriteKeys and
 * saved through UpdateWorkbenchPreferences with StoreFavoriteKeys, after which RefreshFavoritesBar
 * rebuilds one item per key with BuildFavoriteItem. A long press on an item enters a sort mode
 * held in favoriteSortMode, favoriteSortType, heldFavorite and favoriteHoldTimer; dropping one
 * item on another reorders the list. Password lookup turns an async task into a synchronous result
 * by pumping a nested dispatcher frame on the UI thread, and caches each entered password under
 * the file's full path together with its length and write time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Null gives "none". Office files are split by lower-cased extension, and pdf, image and
        /// folder kinds pass through unchanged; every other kind becomes "other". For example, kind
        /// "office" with path "Report.XLSX" yields ".xlsx" and so "excel", while an office file
        /// ending in ".txt" stays "office".
        /// </summary>
        private static string FavoriteFileType(QuickFile file)
        {
            if (file == null)
            {
                return "none";
            }

            if (file.Kind == "office")
            {
                // The empty-string fallback keeps GetExtension from getting null; a file with no
                // extension falls through to "office".
                var ext = Path.GetExtension(file.Path ?? "").ToLowerInvariant();
                if (new[] { ".xls", ".xlsx", ".xlsm", ".ods" }.Contains(ext)) return "excel";
                if (new[] { ".ppt", ".pptx", ".pptm", ".odp" }.Contains(ext)) return "ppt";
                if (new[] { ".doc", ".docx", ".docm", ".rtf", ".odt" }.Contains(ext)) return "word";
                return "office";
            }

            return file.Kind == "pdf" ||
                file.Kind == "image" ||
                file.Kind == "folder" ?
                    file.Kind : "other";
        }

        /// <summary>
        /// Any type without a case, including "none" and "other", gets an empty label, so callers
        /// can show nothing for it.
        /// </summary>
        private static string FavoriteTypeLabel(string type)
        {
            switch (type)
            {
                case "pdf":
                    return "PDF";
                case "image":
                    return "图片";
                case "word":
                    return "Word";
                case "excel":
                    return "Excel";
                case "ppt":
                    return "PPT";
                case "office":
                    return "文档";
                case "folder":
                    return "文件夹";
                case "mixed":
                    return "混合";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. "none" accepts every operation,
        /// folders accept everything except the page manager, and merge or convert accept any type
        /// but "other". The word, excel, ppt and office types all reach the last line, so an op of
        /// kind "office" returns true for "excel" and an op of kind "pdf" returns false.
        /// </summary>
        private static bool FavoriteSupportsType(Op op, string type)
        {
            if (type == "none")
            {
                return true;
            }
            if (type == "folder")
            {
                return op.Key != "pageManager";
            }
            if (op.Key == "merge" || op.Key == "convertToPdf")
            {
                return type != "other";
            }
            if (type == "mixed")
            {
                return true;
            }
            if (type == "other")
            {
                return false;
            }
            if (type == "pdf")
            {
                return op.Kind == "pdf" || op.Key == "pageManager";
            }
            if (type == "image")
            {
                return op.Kind == "image";
            }
            return op.Kind == "office";
        }

        /// <summary>
        /// An empty selection never blocks an operation. Otherwise every selected file must fit:
        /// only PDFs for the page manager, the four listed kinds for merge and convert, and for
        /// anything else the op's own kind, with folders always allowed. Selecting a pdf and a
        /// folder for a pdf op passes; adding an image makes it fail.
        /// </summary>
        private bool FavoriteSupportsCurrentInputs(Op op)
        {
            var selected = SelectedInputFiles();
            if (selected.Count == 0)
            {
                return true;
            }
            if (op.Key == "pageManager")
            {
                return selected.All(file => file.Kind == "pdf");
            }
            if (op.Key == "merge" || op.Key == "convertToPdf")
            {
                return selected.All(file => new[]
                    {
                        "pdf",
                        "image",
                        "office",
                        "folder"
                    }.Contains(file.Kind));
            }
            return selected.All(file =>
                file.Kind == op.Kind ||
                file.Kind == "folder");
        }

        /// <summary>
        /// When the global list exists it alone is used, with duplicates dropped in ordinal order
        /// so the first position of each key wins. Without it, the old "favoriteOperations" list is
        /// read first and then each per-type list in ordinal order of its type name.
        /// </summary>
        private static List<string> FavoriteKeys(
            Dictionary<string, object> preferences,
            string type)
        {
            object byType;
            object value;
            if (preferences.TryGetValue("globalFavoriteOperations", out value))
            {
                return PreferenceArray(value)
                    .Select(item => Convert.ToString(
                        item,
                        CultureInfo.InvariantCulture))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            }

            var keys = new List<string>();
            if (preferences.TryGetValue(
                    "favoriteOperations",
                    out value))
            {
                keys.AddRange(PreferenceArray(value)
                    .Select(item => Convert.ToString(
                        item,
                        CultureInfo.InvariantCulture)));
            }
            // Example: favoriteOperations [a,b] and a by-type map {pdf:[b,c], image:[d]} give a,b,
            // then image's d, then pdf's b,c; Distinct then returns a,b,d,c.
            if (preferences.TryGetValue(
                    "favoriteOperationsByType",
                    out byType))
            {
                foreach (var stored in PreferenceMap(byType).OrderBy(
                    item => item.Key,
                    StringComparer.Ordinal))
                {
                    keys.AddRange(PreferenceArray(stored.Value)
                        .Select(item => Convert.ToString(
                            item,
                            CultureInfo.InvariantCulture)));
                }
            }
            return keys.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Only the global key is ever written. Once it exists, FavoriteKeys ignores the older
        /// lists entirely, so the first save moves the merged legacy order into the global list.
        /// </summary>
        private static void StoreFavoriteKeys(
            Dictionary<string, object> preferences,
            string type,
            IEnumerable<string> keys)
        {
            preferences["globalFavoriteOperations"] = keys.Distinct(StringComparer.Ordinal)
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// A recycled operation never counts as a favorite, even if its key is still stored.
        /// </summary>
        private bool IsFavoriteOperation(string key)
        {
            EnsureWorkbenchPreferences(false);
            return !IsOperationRecycled(key) &&
                FavoriteKeys(
                    workbenchPreferences,
                    EffectiveInputType()).Contains(
                    key,
                    StringComparer.Ordinal);
        }

        /// <summary>
        /// The key must match a visible operation; if none matches, nothing is saved.
        /// </summary>
        private void ToggleFavoriteOperation(string key)
        {
            StopAutoClose(true);
            var op = VisibleOperations().FirstOrDefault(item =>
                OperationIdentity(item) == key);
            if (op == null)
            {
                return;
            }

            try
            {
                UpdateWorkbenchPreferences(preferences =>
                {
                    var keys = FavoriteKeys(preferences, "global");
                    // Remove returns false when the key was absent, so a new favorite is appended
                    // to the end and an existing one is taken out in place.
                    if (!keys.Remove(key))
                    {
                        keys.Add(key);
                    }
                    StoreFavoriteKeys(preferences, "global", keys);
                });
                RefreshActionPresentation();
            }
            catch (Exception exception)
            {
                ShowMessage(
                    "收藏未保存：" + exception.GetBaseException().Message,
                    true);
                // On failure the message is shown and the operation library is refreshed instead
                // of the action presentation.
                RefreshOperationLibrary();
            }
        }

        /// <summary>
        /// Clears and rebuilds every favorite item from the stored global order. Keys with no
        /// visible operation are skipped but stay stored, so they reappear in place when the
        /// operation becomes visible again.
        /// </summary>
        private void RefreshFavoritesBar()
        {
            if (favoritesBar == null || favoriteItems == null)
            {
                return;
            }

            EnsureWorkbenchPreferences(false);
            // The bar only shows the global list, so a sort session begun for any other type
            // cannot continue across a rebuild.
            if (favoriteSortMode && favoriteSortType != "global")
            {
                EndFavoriteSort();
            }
            // Stops any pending long-press timer and drops the held button before the children are
            // cleared, so nothing keeps pointing at a removed button.
            StopFavoriteHold();
            favoriteItems.Children.Clear();
            favoritesLabel.Text = "收藏";
            favoritesLabel.ToolTip = "所有文件共用同一收藏与顺序；当前不能执行的功能保留原位置，仍可右键配置参数。长按可用图标可拖动排序。";

            var keys = FavoriteKeys(workbenchPreferences, "global");
            var operations = VisibleOperations();
            foreach (var key in keys)
            {
                var op = operations.FirstOrDefault(item =>
                    OperationIdentity(item) == key);
                if (op != null)
                {
                    favoriteItems.Children.Add(
                        BuildFavoriteItem(op, "global"));
                }
            }
            // With no items the bar shows a hint instead. The text changes when preferences failed
            // to load, and the tooltip then carries the load error.
            if (favoriteItems.Children.Count == 0)
            {
                var placeholder = Text(
                    string.IsNullOrEmpty(preferenceLoadError)
                        ? "在全部功能中点 ☆ 添加"
                        : "收藏读取失败，点 ＋ 后重试",
                    11);
                Muted(placeholder);
                placeholder.VerticalAlignment =
                    VerticalAlignment.Center;
                placeholder.TextTrimming =
                    TextTrimming.CharacterEllipsis;
                placeholder.ToolTip = preferenceLoadError;
                favoriteItems.Children.Add(placeholder);
            }
            // The label was reset above, but sort mode may still be active, so its checkmark
            // button and accent bottom border are put back here.
            finishFavoriteSort.Visibility =
                favoriteSortMode
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            favoritesBar.SetResourceReference(
                Border.BorderBrushProperty,
                favoriteSortMode ? "Q.Accent" : "Q.Line");
            favoritesBar.BorderThickness = favoriteSortMode
                ? new Thickness(0, 0, 0, 1)
                : new Thickness(0);
        }

        /// <summary>
        /// Ignored while a task runs, while the window is closing, or during either kind of drag.
        /// Otherwise it ends any sort session before saving.
        /// </summary>
        private void RemoveFavoriteOperation(string identity)
        {
            if (busy || closed || closingWindows ||
                favoriteDragging || compactOperationDragging)
            {
                return;
            }

            StopAutoClose(true);
            EndFavoriteSort();
            try
            {
                UpdateWorkbenchPreferences(preferences =>
                {
                    var keys = FavoriteKeys(preferences, "global");
                    // Removes every ordinal match, so a duplicated identity cannot survive the
                    // removal.
                    keys.RemoveAll(key => string.Equals(
                        key,
                        identity,
                        StringComparison.Ordinal));
                    StoreFavoriteKeys(preferences, "global", keys);
                });
                RefreshActionPresentation();
            }
            catch (Exception exception)
            {
                ShowMessage(
                    "取消收藏未保存：" +
                        exception.GetBaseException().Message,
                    true);
            }
        }

        /// <summary>
        /// Builds a Border holding a Grid, whose horizontal panel holds the action button and an
        /// optional settings button; the remove button is overlaid in the Grid's corner. An empty
        /// reason string means the operation can run now.
        /// </summary>
        private FrameworkElement BuildFavoriteItem(
            Op op,
            string type)
        {
            var group = new Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 5, 3),
                BorderThickness = new Thickness(1),
                AllowDrop = true
            };
            group.SetResourceReference(
                Border.BorderBrushProperty,
                "Q.LineSoft");
            group.SetResourceReference(
                Border.BackgroundProperty,
                "Q.Card");
            var overlay = new Grid();
            group.Child = overlay;
            var inner = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            overlay.Children.Add(inner);
            // A running task takes priority. Next comes the input check, and the startup message
            // is used only when nothing else blocks the operation.
            var reason = busy
                ? "当前任务正在处理"
                : InputReason(op);
            if (!startupReady && reason.Length == 0)
            {
                reason = "基础组件尚未准备完成";
            }
            var identity = OperationIdentity(op);
            // In sort mode a click does nothing, so releasing the mouse after a drag never runs
            // the operation.
            var action = ToolButton(
                "",
                op.Label + "\n" + OperationDescription(op) +
                    "\n点击使用默认参数；长按可拖动排序。" +
                    (reason.Length == 0 ? "" : "\n" + reason),
                () => { if (!favoriteSortMode) InvokeOperation(op, false); });
            action.Content = QuickWindowVisuals.Icon(
                OperationIconKey(op),
                16,
                reason.Length == 0
                    ? "Q.AccentText"
                    : "Q.Muted");
            action.Padding = new Thickness(6, 5, 4, 5);
            action.MinWidth = 28;
            action.MinHeight = 28;
            // The button is disabled when any reason exists, but the tooltip still shows on the
            // disabled button, so the user can read why.
            action.IsEnabled = !busy && startupReady &&
                reason.Length == 0;
            action.Opacity = 1;
            ApplyFavoriteAvailability(
                group,
                action,
                op,
                true,
                reason.Length == 0);
            AutomationProperties.SetName(action, op.Label);
            ToolTipService.SetShowOnDisabled(
                action,
                true);
            // Right-clicking anywhere on the item gets a callback that invokes the operation with
            // true, the same call the settings button makes.
            AttachParameterRightClick(
                group,
                op,
                () => InvokeOperation(op, true));
            // The press point is stored relative to the button; the move handler below measures
            // drag distance from it.
            action.PreviewMouseLeftButtonDown += (_, args) =>
                StartFavoriteHold(
                    action,
                    identity,
                    type,
                    args.GetPosition(action));
            action.PreviewMouseLeftButtonUp += (_, __) =>
                StopFavoriteHold();
            // Reacts only for the button currently held while the left button is down.
            action.PreviewMouseMove += (_, args) =>
            {
                if ((heldFavorite != action) ||
                    args.LeftButton != MouseButtonState.Pressed)
                {
                    return;
                }

                var current = args.GetPosition(action);
                // Once movement passes the system drag threshold, sort mode starts a drag. Outside
                // sort mode the pending long press is cancelled, so sliding the pointer off never
                // switches into sorting.
                if (Math.Abs(current.X - heldFavoritePoint.X) >
                        SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(current.Y - heldFavoritePoint.Y) >
                        SystemParameters.MinimumVerticalDragDistance)
                {
                    if (favoriteSortMode) DragFavorite(action, identity);
                    else StopFavoriteHold();
                }
            };
            inner.Children.Add(action);
            // The settings button is left out for the page manager and when parameter icons are
            // hidden in session settings.
            if (op.Key != "pageManager" &&
                !session.Settings.HideParameterIcons)
            {
                var settings = ToolButton(
                    "",
                    "调整“" + op.Label + "”参数" +
                        (reason.Length == 0 ? "" : "\n" + reason),
                    () => InvokeOperation(op, true));
                settings.Content = QuickWindowVisuals.Icon(
                    "settings",
                    12,
                    "Q.Muted");
                settings.Padding = new Thickness(2, 5, 4, 5);
                settings.MinWidth = 18;
                settings.MinHeight = 28;
                // Enabled whenever no task runs, even if a reason blocks the action, so parameters
                // stay adjustable for operations that cannot run now.
                settings.IsEnabled = !busy;
                inner.Children.Add(settings);
                AutomationProperties.SetName(
                    settings,
                    op.Label + "参数");
            }
            var remove = ToolButton(
                "×",
                "取消收藏“" + op.Label + "”；保留功能、预设和参数",
                () => RemoveFavoriteOperation(identity));
            AddFavoriteRemoveOverlay(overlay, remove);
            remove.IsEnabled = !busy;
            AutomationProperties.SetName(
                remove,
                "取消收藏" + op.Label);
            // Only hit testing is switched here, and a disabled remove button stays unclickable
            // even when shown.
            Action<bool> showRemove =
                visible => remove.IsHitTestVisible =
                    visible && remove.IsEnabled;
            group.MouseEnter += (_, __) => showRemove(true);
            // The remove button stays active while keyboard focus is inside the item, so it can
            // still be reached from the keyboard after the pointer leaves.
            group.MouseLeave += (_, __) =>
            {
                if (!group.IsKeyboardFocusWithin)
                {
                    showRemove(false);
                }
            };
            group.GotKeyboardFocus += (_, __) =>
                showRemove(true);
            group.LostKeyboardFocus += (_, __) =>
            {
                if (!group.IsKeyboardFocusWithin)
                {
                    showRemove(false);
                }
            };
            // Drags without a favorite identity, or over the item itself, are refused. A valid
            // drag gets the Move effect and a thicker accent border as a drop marker.
            group.DragOver += (_, args) =>
            {
                if (!DraggedFavoriteIdentity(
                        args,
                        out var movingIdentity) ||
                    movingIdentity == identity)
                {
                    args.Effects = DragDropEffects.None;
                    args.Handled = true;
                    return;
                }
                args.Effects = DragDropEffects.Move;
                group.BorderThickness = new Thickness(2, 1, 2, 1);
                group.SetResourceReference(
                    Border.BorderBrushProperty,
                    "Q.Accent");
                args.Handled = true;
            };
            // DragLeave also fires when the pointer passes onto a child element. The bounds test
            // keeps the highlight while the pointer is still inside the border.
            group.DragLeave += (sender, args) =>
            {
                var border = (Border)sender;
                var position = args.GetPosition(border);
                if (position.X >= 0 &&
                    position.Y >= 0 &&
                    position.X <= border.ActualWidth &&
                    position.Y <= border.ActualHeight)
                {
                    return;
                }
                group.BorderThickness = new Thickness(1);
                group.SetResourceReference(
                    Border.BorderBrushProperty,
                    "Q.LineSoft");
            };
            // The highlight is always reset first. Drops without a favorite identity are left
            // unhandled so other drop handlers can still take them, and a drop onto itself is
            // handled without moving anything.
            group.Drop += (_, args) =>
            {
                group.BorderThickness = new Thickness(1);
                group.SetResourceReference(
                    Border.BorderBrushProperty,
                    "Q.LineSoft");
                if (!DraggedFavoriteIdentity(
                        args,
                        out var movingIdentity))
                {
                    return;
                }
                args.Handled = true;
                if (movingIdentity == identity)
                {
                    return;
                }
                MoveFavoriteOperation(
                    type,
                    movingIdentity,
                    identity);
            };
            AttachWorkbenchFavoriteDrop(group, identity);
            return group;
        }

        /// <summary>
        /// The 14-pixel button sits in the top-right corner with a negative 2-pixel margin.
        /// Clipping is turned off so that overhang stays visible, and the z-index keeps it above
        /// the inner panel. It starts transparent and not hit-testable.
        /// </summary>
        private static void AddFavoriteRemoveOverlay(
            Grid overlay,
            Button remove)
        {
            overlay.ClipToBounds = false;
            remove.Content = QuickWindowVisuals.Icon(
                "close",
                8,
                "Q.Muted");
            remove.Width = remove.MinWidth = 14;
            remove.Height = remove.MinHeight = 14;
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            remove.VerticalAlignment = VerticalAlignment.Top;
            remove.Padding = new Thickness(0);
            remove.Margin = new Thickness(0, -2, -2, 0);
            remove.SetResourceReference(
                Control.BackgroundProperty,
                "Q.Card");
            remove.SetResourceReference(
                Control.BorderBrushProperty,
                "Q.Line");
            remove.BorderThickness = new Thickness(1);
            remove.Opacity = 0;
            remove.IsHitTestVisible = false;
            Panel.SetZIndex(remove, 10);
            overlay.Children.Add(remove);
        }

        /// <summary>
        /// Records the button and press point even in sort mode, because dragging needs them.
        /// Outside sort mode it starts a 450 ms timer; sort mode begins only if, when the timer
        /// fires, the same button is still held, under the pointer, with the left button down and
        /// no task running.
        /// </summary>
        private void StartFavoriteHold(
            Button button,
            string key,
            string type,
            Point point)
        {
            StopAutoClose(true);
            StopFavoriteHold();
            heldFavorite = button;
            heldFavoritePoint = point;
            if (favoriteSortMode)
            {
                return;
            }

            favoriteHoldTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            favoriteHoldTimer.Tick += (_, __) =>
            {
                // The timer is stopped first so the handler runs at most once; the null check
                // covers the field having been cleared already.
                favoriteHoldTimer?.Stop();
                if (heldFavorite != button ||
                    !button.IsMouseOver ||
                    Mouse.LeftButton != MouseButtonState.Pressed ||
                    busy)
                {
                    return;
                }
                // Sets the same sort-mode chrome RefreshFavoritesBar would, but without
                // rebuilding, so the held button survives and can be dragged straight away.
                favoriteSortMode = true;
                favoriteSortType = type;
                finishFavoriteSort.Visibility = Visibility.Visible;
                favoritesBar.BorderThickness = new Thickness(0, 0, 0, 1);
                favoritesBar.SetResourceReference(
                    Border.BorderBrushProperty,
                    "Q.Accent");
                favoritesLabel.Text = "拖动排序";
                favoritesLabel.ToolTip = "拖动图标调整全局收藏；点击 ✓ 或按 Esc 完成。";
                button.Cursor = Cursors.SizeAll;
                button.Focus();
            };
            favoriteHoldTimer.Start();
        }

        /// <summary>
        /// With clear false only the timer stops, and the held button and its cursor are kept. The
        /// default also removes the local cursor value, so the button returns to its inherited
        /// cursor.
        /// </summary>
        private void StopFavoriteHold(bool clear = true)
        {
            if (favoriteHoldTimer != null)
            {
                favoriteHoldTimer.Stop();
                favoriteHoldTimer = null;
            }
            if (clear)
            {
                heldFavorite?.ClearValue(Control.CursorProperty);
                heldFavorite = null;
            }
        }

        /// <summary>
        /// Tolerates the bar controls being null. It resets the label text but not its tooltip,
        /// which RefreshFavoritesBar rewrites.
        /// </summary>
        private void EndFavoriteSort()
        {
            favoriteSortMode = false;
            favoriteSortType = null;
            StopFavoriteHold();
            if (finishFavoriteSort != null)
            {
                finishFavoriteSort.Visibility = Visibility.Collapsed;
            }
            if (favoritesBar != null)
            {
                favoritesBar.BorderThickness = new Thickness(0);
                favoritesBar.SetResourceReference(
                    Border.BorderBrushProperty,
                    "Q.Line");
            }
            if (favoritesLabel != null)
            {
                favoritesLabel.Text = "收藏";
            }
        }

        /// <summary>
        /// Returns true only when Escape ended an active sort session, and marks the key handled so
        /// it goes no further.
        /// </summary>
        private bool HandleFavoriteSortEscape(KeyEventArgs args)
        {
            if (args.Key != Key.Escape || !favoriteSortMode)
            {
                return false;
            }

            EndFavoriteSort();
            args.Handled = true;
            return true;
        }

        /// <summary>
        /// Uses the usage counts stored for the current input type, or none if that type has no
        /// entry. Recycled operations are left out, and the rest are ordered by count, highest
        /// first, with ties kept in their given order. For example, A,B,C with counts 0,5,5 become
        /// B,C,A.
        /// </summary>
        private List<Op> GetRankedQuickOperations(
            IEnumerable<Op> operations)
        {
            EnsureWorkbenchPreferences(false);
            var type = EffectiveInputType();
            object usageByType;
            object value;
            var usage = workbenchPreferences.TryGetValue(
                "operationUsageByType",
                out usageByType) &&
                PreferenceMap(usageByType).TryGetValue(type, out value)
                    ? PreferenceMap(value)
                    : new Dictionary<string, object>();
            return operations
                .Where(op => !IsOperationRecycled(
                    OperationIdentity(op)))
                .Select((op, index) => new { Op = op, Index = index, Count = UsageCount(usage, DraftKey(op)) })
                .OrderByDescending(item => item.Count)
                .ThenBy(item => item.Index)
                .Select(item => item.Op)
                .ToList();
        }

        /// <summary>
        /// A null operation is ignored. Without an explicit type the current effective input type
        /// is used, and missing maps are created and written back so a first use is stored.
        /// </summary>
        private void RecordOperationUsage(Op op, string inputType = null)
        {
            if (op == null)
            {
                return;
            }
            var type = inputType ?? EffectiveInputType();
            try
            {
                UpdateWorkbenchPreferences(preferences =>
                {
                    object byType;
                    object stored;
                    var usageByType = preferences.TryGetValue(
                        "operationUsageByType",
                        out byType)
                            ? PreferenceMap(byType)
                            : new Dictionary<string, object>();
                    var usage = usageByType.TryGetValue(type, out stored)
                        ? PreferenceMap(stored)
                        : new Dictionary<string, object>();
                    // Counts are keyed by DraftKey, the same key the ranking reads. The cap
                    // matches the validator's upper bound: a stored 1000000 stays at 1000000
                    // instead of reaching 1000001.
                    usage[DraftKey(op)] = Math.Min(1000000L, UsageCount(usage, DraftKey(op)) + 1);
                    usageByType[type] = usage;
                    preferences[
                        "operationUsageByType"] = usageByType;
                });
            }
            catch (Exception exception)
            {
                ShowMessage(
                    "使用次数未保存：" +
                        exception.GetBaseException().Message,
                    true);
            }
        }

        /// <summary>
        /// A missing key counts as zero.
        /// </summary>
        private static long UsageCount(
            IDictionary<string, object> counts,
            string key)
        {
            object value;
            return counts.TryGetValue(key, out value)
                ? Convert.ToInt64(
                    value,
                    CultureInfo.InvariantCulture)
                : 0L;
        }

        /// <summary>
        /// Throws InvalidDataException at the first malformed section. Calls whose results are
        /// discarded, such as PresetFunctionEntries and the inner PreferenceMap calls, matter only
        /// for any exception they raise.
        /// </summary>
        private static void ValidateFeaturePreferences(
            Dictionary<string, object> data)
        {
            PresetFunctionEntries(data);
            object value;
            // Every favorite and recycled entry must already be a string; unlike FavoriteKeys,
            // this check does not convert entries.
            if (data.TryGetValue(
                    "globalFavoriteOperations",
                    out value) &&
                PreferenceArray(value).Any(
                    item => !(item is string)))
            {
                throw new InvalidDataException(
                    "全局收藏的格式不正确。");
            }
            if (data.TryGetValue(
                    "recycledOperations",
                    out value) &&
                PreferenceArray(value).Any(
                    item => !(item is string)))
            {
                throw new InvalidDataException(
                    "功能回收站的格式不正确。");
            }
            if (data.TryGetValue(
                    "favoriteOperationsByType",
                    out value))
            {
                foreach (var stored in PreferenceMap(value).Values)
                {
                    if (PreferenceArray(stored).Any(
                        item => !(item is string)))
                    {
                        throw new InvalidDataException(
                            "按类型收藏的格式不正确。");
                    }
                }
            }
            if (data.TryGetValue(
                    "operationDefaults",
                    out value))
            {
                foreach (var stored in PreferenceMap(value).Values)
                {
                    PreferenceMap(stored);
                }
            }
            if (data.TryGetValue(
                    "operationUsageByType",
                    out value))
            {
                foreach (var byType in PreferenceMap(value).Values)
                {
                    foreach (var stored in PreferenceMap(byType).Values)
                    {
                        // Counts must be numeric values that are whole and between 0 and
                        // 1,000,000. So 2.5, -1 and 1000001 are each rejected, while 7.0 passes.
                        if (!(stored is int) &&
                            !(stored is long) &&
                            !(stored is double) &&
                            !(stored is decimal))
                        {
                            throw new InvalidDataException(
                                "功能使用次数格式不正确。");
                        }
                        var count = Convert.ToDouble(
                            stored,
                            CultureInfo.InvariantCulture);
                        if (double.IsNaN(count) ||
                            double.IsInfinity(count) ||
                            count < 0 ||
                            count > 1000000 ||
                            count != Math.Truncate(count))
                        {
                            throw new InvalidDataException(
                                "功能使用次数超出范围。");
                        }
                    }
                }
            }
            QuickOperationOrderPreferences.Validate(data);
            QuickOperationCategoryPreferences.Validate(data);
            QuickMarkdownPreferences.Validate(data);
        }

        /// <summary>
        /// Off the UI thread, or once the task has already finished, it simply blocks for the
        /// result. On the UI thread it pushes a nested dispatcher frame instead, so the dispatcher
        /// keeps processing queued work, such as prompts posted with BeginInvoke, while it waits.
        /// </summary>
        private string ResolveDocumentPassword(
            string path,
            string initial,
            CancellationToken cancellation)
        {
            var work = EnsureDocumentPasswordAsync(
                path,
                initial,
                cancellation);
            if (!Dispatcher.CheckAccess() || work.IsCompleted)
            {
                return work.GetAwaiter().GetResult();
            }

            var frame = new DispatcherFrame();
            // The continuation runs on the thread pool and posts the frame exit at Send priority.
            // If posting fails, it sets Continue directly so PushFrame can still return.
            work.ContinueWith(_ =>
            {
                try
                {
                    Dispatcher.BeginInvoke(
                        (Action)(() => frame.Continue = false),
                        DispatcherPriority.Send);
                }
                catch (InvalidOperationException)
                {
                    frame.Continue = false;
                }
            }, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            // GetResult rethrows a fault or cancellation of the task as the original exception
            // rather than an AggregateException.
            return work.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Identifies a file by its byte length and last write time in UTC ticks; a missing file
        /// throws FileNotFoundException.
        /// </summary>
        private static DocumentPasswordEntry ReadPasswordFileIdentity(
            string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                throw new FileNotFoundException(
                    "找不到需要读取的 PDF。",
                    path);
            }
            return new DocumentPasswordEntry
            {
                Length = info.Length,
                Modified = info.LastWriteTimeUtc.Ticks
            };
        }

        /// <summary>
        /// Two entries count as the same file only when both length and write ticks are equal.
        /// </summary>
        private static bool SamePasswordFile(
            DocumentPasswordEntry left,
            DocumentPasswordEntry right)
        {
            return left.Length == right.Length &&
                left.Modified == right.Modified;
        }

        /// <summary>
        /// A null probe or a missing key means no password is needed. The stored value's string
        /// form is compared ignoring case, so a boolean true, which becomes "True", matches.
        /// </summary>
        private static bool ProbeNeedsPassword(
            IDictionary<string, object> probe)
        {
            object required;
            return probe != null &&
                probe.TryGetValue(
                    "passwordRequired",
                    out required) &&
                string.Equals(
                    Convert.ToString(required),
                    "true",
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns a task that completes on the dispatcher. It is cancelled when the dialog is
        /// declined, when the token fires before or after the dialog, or when the dispatcher is
        /// shutting down or rejects the post; other exceptions fault it.
        /// </summary>
        private Task<string> PromptDocumentPasswordAsync(
            string path,
            CancellationToken token)
        {
            var answer =
                new TaskCompletionSource<string>();
            Action prompt = () =>
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    var dialog = ShowPasswordPrompt(path, token);
                    token.ThrowIfCancellationRequested();
                    if (!dialog.accepted)
                    {
                        answer.TrySetCanceled();
                        return;
                    }
                    // The cache is shared with ClearDocumentPasswords under the same lock. Keying
                    // by full path lets different spellings of one path find the same entry, and
                    // the length and write time are stored for later comparison.
                    lock (documentPasswordMemoryGate)
                    {
                        documentPasswords[Path.GetFullPath(path)] =
                            new DocumentPasswordEntry
                            {
                                Password = dialog.acceptedPassword,
                                Length =
                                    new FileInfo(path).Length,
                                Modified =
                                    new FileInfo(path)
                                        .LastWriteTimeUtc.Ticks
                            };
                    }
                    answer.TrySetResult(dialog.acceptedPassword);
                }
                catch (OperationCanceledException)
                {
                    answer.TrySetCanceled();
                }
                catch (Exception exception)
                {
                    answer.TrySetException(exception);
                }
            };
            if (Dispatcher.HasShutdownStarted ||
                Dispatcher.HasShutdownFinished)
            {
                answer.TrySetCanceled();
                return answer.Task;
            }
            try
            {
                Dispatcher.BeginInvoke(
                    prompt,
                    DispatcherPriority.Normal);
            }
            catch (InvalidOperationException)
            {
                answer.TrySetCanceled();
            }
            return answer.Task;
        }

        /// <summary>
        /// Cancels the shared password lifetime token first, then empties the cache under the lock
        /// used when storing passwords.
        /// </summary>
        private void ClearDocumentPasswords()
        {
            documentPasswordLifetime.Cancel();
            lock (documentPasswordMemoryGate)
            {
                documentPasswords.Clear();
            }
        }

        /// <summary>
        /// Returns an empty list until the file list control exists. Path matching ignores case,
        /// the result follows session order, and repeated selected paths collapse into one.
        /// </summary>
        private IList<QuickFile> SelectedInputFiles()
        {
            if (files == null)
            {
                return new List<QuickFile>();
            }
            var selected = new HashSet<string>(
                SelectedPaths(),
                StringComparer.OrdinalIgnoreCase);
            return session.Files
                .Where(file => selected.Contains(file.Path))
                .ToList();
        }

        /// <summary>
        /// Shows the session's total file count and the selected count; does nothing before the
        /// summary text exists.
        /// </summary>
        private void UpdateFileSelectionSummary()
        {
            if (fileSummary != null)
            {
                fileSummary.Text = "本次文件 · " +
                    session.Files.Count + " 项   已选 " +
                    SelectedPaths().Count;
            }
        }
    }
}
