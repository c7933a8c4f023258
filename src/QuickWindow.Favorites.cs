using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace PdfWorkbench
{
    // 收藏栏与功能列表的状态：长按排序、拖入收藏的高亮、功能和分类的拖动排序。
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// Custom clipboard format for favorite drags. Only data under this format, from a drag
        /// this window started, is treated as a favorite move.
        /// </summary>
        private const string FavoriteDragFormat = "PdfWorkbench.Favorite";
        private Border favoritesBar;
        private WrapPanel favoriteItems;
        private TextBlock favoritesLabel;
        private Button finishFavoriteSort, heldFavorite, workbenchAllOperations;
        private TextBox workbenchQuickSearch;
        private ComboBox workbenchQuickSort;
        private Window workbenchHelpWindow;
        private readonly List<Button> operationButtons = new List<Button>();
        private bool favoriteSortMode, favoriteDragging, favoritePulseCleanupAttached, workbenchSearchFocusPending, operationGroupDragging;
        private string favoriteSortType, favoritePulseIdentity;
        private readonly string operationGroupDragToken = Guid.NewGuid().ToString("N");
        private Point heldFavoritePoint;
        private DispatcherTimer favoriteHoldTimer, favoritePulseTimer;
        private DateTime favoritePulseUntil;
        private readonly Dictionary<string, List<WeakReference>> favoriteDropTargets = new Dictionary<string, List<WeakReference>>(StringComparer.Ordinal);
        private readonly List<FavoritePulseAdorner> favoritePulseAdorners = new List<FavoritePulseAdorner>();

        // 排序模式中拖动收藏图标；放到另一收藏项上即占据它的位置。
        private void DragFavorite(Button action, string identity)
        {
            // DoDragDrop blocks until the drop ends. The flag is set before it so
            // DraggedFavoriteIdentity accepts drops only while this window's own drag is running.
            favoriteDragging = true;
            try { DragDrop.DoDragDrop(action, new DataObject(FavoriteDragFormat, identity), DragDropEffects.Move); }
            catch (Exception error) { ShowMessage("收藏拖动未完成：" + error.GetBaseException().Message, true); }
            finally
            {
                // Runs even when the drag throws, so a failed drag never leaves the flag set or
                // the hold cursor on the button.
                favoriteDragging = false;
                StopFavoriteHold();
            }
        }

        private bool DraggedFavoriteIdentity(DragEventArgs args, out string identity)
        {
            // Both the in-progress flag and the format are required. Data with the same format
            // from another source is ignored while no local drag runs.
            identity = favoriteDragging && args.Data.GetDataPresent(FavoriteDragFormat, false)
                ? args.Data.GetData(FavoriteDragFormat, false) as string : null;
            return !string.IsNullOrEmpty(identity);
        }

        private void MoveFavoriteOperation(string type, string moving, string target)
        {
            if (busy || closed || closingWindows) return;
            try
            {
                UpdateWorkbenchPreferences(delegate(Dictionary<string, object> preferences)
                {
                    var keys = FavoriteKeys(preferences, type);
                    int from = keys.IndexOf(moving), to = keys.IndexOf(target);
                    // Indices are looked up inside the preference update. If either key is gone
                    // because another window changed the list, the update is aborted and the
                    // message below is shown.
                    if (from < 0 || to < 0) throw new InvalidOperationException("收藏已由另一窗口修改，请重新拖动。");
                    // Remove-then-insert at the target's old index. For [A,B,C,D], A onto C gives
                    // from 0, to 2, so [B,C,A,D]: A lands after C. D onto B gives [A,D,B,C]: D
                    // lands before B.
                    keys.RemoveAt(from);
                    keys.Insert(to, moving);
                    StoreFavoriteKeys(preferences, type, keys);
                });
                RefreshActionPresentation();
            }
            catch (Exception error)
            {
                ShowMessage("收藏顺序未保存：" + error.GetBaseException().Message, true);
            }
        }

        // 拖入已有收藏时，在原收藏项上描一圈强调色。
        private sealed class FavoritePulseAdorner : Adorner
        {
            private readonly Pen pen;

            internal FavoritePulseAdorner(UIElement surface, Brush brush) : base(surface)
            {
                pen = new Pen(brush, 2);
                // Frozen so the pen cannot change after construction and costs no change tracking.
                pen.Freeze();
                // Must not take hit tests, or it would sit over the item and swallow drag and
                // mouse events. It starts fully transparent.
                IsHitTestVisible = false;
                Opacity = 0;
            }

            protected override void OnRender(DrawingContext context)
            {
                // A null brush draws only the outline. Radius 6 matches the favorite item's
                // CornerRadius.
                context.DrawRoundedRectangle(null, pen, new Rect(AdornedElement.RenderSize), 6, 6);
            }
        }
    }
}
