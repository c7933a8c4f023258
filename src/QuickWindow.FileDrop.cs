/*
 * Lets the user reorder the file list by dragging items inside it, add files dropped from outside,
 * drive the window from the keyboard, and build parts of the settings panel. A mouse move past the
 * system drag threshold packs the dragged paths, in session order, under a private data format.
 * The drag-over handler picks the effect and highlights the item under the pointer; the drop
 * handler either reinserts the moved paths around that item or hands external files to AddPaths.
 * The handlers share busy, dragStarted, dragOriginPath and dropTarget, and every handler stands
 * down while busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// dragOriginPath and dragPoint must already be set when the move arrives. dragStarted is
        /// set before the drag and not cleared here, so later moves in the same press do nothing.
        /// </summary>
        private void OnFileMouseMove(object sender, MouseEventArgs e)
        {
            if (IsFileActionElement(e.OriginalSource as DependencyObject)) return;
            if (busy || e.LeftButton != MouseButtonState.Pressed || dragStarted || dragOriginPath == null) return;
            Point position = e.GetPosition(files);
            // The drag is skipped only when both axes stay under their thresholds. For example,
            // with a threshold of 4, moving 5 pixels sideways and 0 down starts it.
            if (Math.Abs(position.X - dragPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - dragPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            List<string> selected = SelectedPaths();
            // Pressing on an item outside the current selection drags only that item.
            if (!selected.Contains(dragOriginPath, StringComparer.OrdinalIgnoreCase)) selected = new List<string> { dragOriginPath };
            HashSet<string> selectedSet = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
            // Filtering session.Paths keeps the payload in list order rather than selection order,
            // and drops any selected path the session no longer holds.
            selected = session.Paths.Where(delegate (string path) { return selectedSet.Contains(path); }).ToList();
            DataObject data = new DataObject("PdfWorkbench.FileOrder", selected.ToArray());
            dragStarted = true;
            // DoDragDrop blocks until the drop finishes, so the cleanup below runs after
            // OnFilesDrop.
            DragDrop.DoDragDrop(files, data, DragDropEffects.Move);
            deferredSelection = false;
            dragOriginPath = null;
            ClearDropTarget();
        }

        private void OnFilesDragOver(object sender, DragEventArgs e)
        {
            // While busy the effect is None; an internal reorder is Move; files from outside are
            // Copy.
            e.Effects = busy ? DragDropEffects.None : e.Data.GetDataPresent("PdfWorkbench.FileOrder") ? DragDropEffects.Move : e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            ListBoxItem target = ItemAt(e.OriginalSource as DependencyObject);
            // The highlight is repainted only when the pointer reaches a different item, and the
            // old one is cleared first.
            if (!object.ReferenceEquals(target, dropTarget))
            {
                ClearDropTarget();
                dropTarget = target;
                if (dropTarget != null) dropTarget.SetResourceReference(Control.BackgroundProperty, "Q.Hover");
            }
        }

        private void ClearDropTarget()
        {
            // ClearValue drops the local brush, so the item shows its styled background again.
            if (dropTarget != null) dropTarget.ClearValue(Control.BackgroundProperty);
            dropTarget = null;
        }

        private void OnFilesDrop(object sender, DragEventArgs e)
        {
            // While busy, the event is left unhandled.
            if (busy) return;
            e.Handled = true;
            ClearDropTarget();
            if (e.Data.GetDataPresent("PdfWorkbench.FileOrder"))
            {
                string[] moved = (string[])e.Data.GetData("PdfWorkbench.FileOrder");
                List<string> ordered = session.Paths.ToList();
                ListBoxItem target = ItemAt(e.OriginalSource as DependencyObject);
                QuickFile targetFile = target == null ? null : target.Tag as QuickFile;
                // Dropping onto one of the dragged items leaves the order unchanged.
                if (targetFile != null && moved.Contains(targetFile.Path, StringComparer.OrdinalIgnoreCase))
                    return;
                bool after;
                if (target != null)
                {
                    Point point = e.GetPosition(target);
                    // The upper half of the target inserts before it and the lower half after it.
                    // For example, with a height of 30, a drop at Y 20 goes after.
                    after = point.Y > target.ActualHeight / 2;
                }
                else
                    after = false;
                // The moved paths are removed first, so the index below counts only the remaining
                // items.
                ordered.RemoveAll(delegate(string p) { return moved.Contains(p, StringComparer.OrdinalIgnoreCase); });
                // For example, moving B onto the lower half of D in A,B,C,D leaves A,C,D; D sits
                // at index 2, plus 1 gives 3, so the result is A,C,D,B. A drop on empty space
                // appends.
                int insert = targetFile == null ? ordered.Count : ordered.FindIndex(delegate (string p) { return p == targetFile.Path; }) + (after ? 1 : 0);
                // If FindIndex misses while inserting before, it yields -1, which is sent to the
                // end here.
                if (insert < 0) insert = ordered.Count;
                ordered.InsertRange(insert, moved);
                ChangeOrder(ordered, true, moved);
                return;
            }
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) AddPaths((string[])e.Data.GetData(DataFormats.FileDrop));
        }

        /// <summary>
        /// Keys a child control has already handled are ignored. Any other key stops the
        /// auto-close.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled) return;
            StopAutoClose(true);
            // In the markdown workspace, Escape steps back one layer at a time, and Ctrl+K is
            // swallowed so the operation library stays closed.
            if (markdownWorkspaceActive)
            {
                if (e.Key == Key.Escape)
                {
                    if (busy) ShowMessage("任务仍在处理；点击“取消处理”可停止。", false);
                    else if (ParametersOpen) HideParameters();
                    else if (markdownWorkspaceShowingPreview) ShowMarkdownWorkspaceEditor();
                    else LeaveMarkdownWorkspace();
                    e.Handled = true; return;
                }
                if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.K) e.Handled = true;
                return;
            }
            if (HandleFavoriteSortEscape(e)) return;
            // Keys consumed by an IME composition are ignored.
            if (e.Key == Key.ImeProcessed) return;
            DependencyObject focus = Keyboard.FocusedElement as DependencyObject;
            bool editing = focus is TextBox || focus is PasswordBox;
            if (e.Key == Key.Escape)
            {
                // Escape first empties a non-empty quick search that has focus. After that, it
                // closes the innermost open layer, and the window itself only when nothing is
                // open.
                if (!busy && workbenchQuickSearch != null && workbenchQuickSearch.IsKeyboardFocusWithin && workbenchQuickSearch.Text.Length > 0) { workbenchQuickSearch.Clear(); e.Handled = true; return; }
                if (busy) { ShowMessage("任务仍在处理；点击“取消处理”可停止。", false); e.Handled = true; }
                else if (focus is ComboBox && ((ComboBox)focus).IsDropDownOpen) return;
                else if (LibraryOpen) { HideOperationLibrary(); e.Handled = true; }
                else if (ParametersOpen) { HideParameters(); RenderOperations(); e.Handled = true; }
                else if (previewOpen) { TogglePreview(); e.Handled = true; }
                else { Close(); e.Handled = true; }
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.K && !busy)
            {
                ShowOperationLibrary(); e.Handled = true; return;
            }
            // The shortcuts below are skipped while typing, so Ctrl+Z, Ctrl+A and Delete keep
            // their text-box behaviour. Ctrl+K above fires even while typing.
            if (editing) return;
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z) { UndoFiles(); e.Handled = true; }
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so both
            // properties are checked.
            if (Keyboard.Modifiers == ModifierKeys.Alt && (e.SystemKey == Key.Up || e.Key == Key.Up)) { MoveSelected(-1); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Alt && (e.SystemKey == Key.Down || e.Key == Key.Down)) { MoveSelected(1); e.Handled = true; }
            if (e.Key == Key.Delete && files.IsKeyboardFocusWithin) { RemoveSelection(); e.Handled = true; }
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A && files.IsKeyboardFocusWithin) { files.SelectAll(); e.Handled = true; }
        }

        private void UpdateOutputSummary()
        {
            // Any OutputMode other than "directory" means the source folder. Any Conflict other
            // than skip or overwrite means automatic numbering.
            string place = session.Settings.OutputMode == "directory" ? session.Settings.OutputDirectory : "源文件所在目录";
            string conflict = session.Settings.Conflict == "skip" ? "同名跳过" : (session.Settings.Conflict == "overwrite" ? "同名覆盖" : "同名自动编号");
            outputSummary.Text = "全局输出默认：" + place + " · " + conflict;
            outputSummary.ToolTip = outputSummary.Text + "\n各功能首次使用时复制全局默认，之后在该功能参数窗的“输出”页独立保存。";
        }

        /// <summary>
        /// Adds a heading, an optional muted description and a rounded card to parent, then returns
        /// the card's inner stack for the caller to fill.
        /// </summary>
        private static StackPanel SettingsCard(Panel parent, string title, string description)
        {
            TextBlock heading = Text(title, 16, true);
            heading.Margin = new Thickness(0, 14, 0, 6);
            parent.Children.Add(heading);
            if (!string.IsNullOrWhiteSpace(description))
            {
                TextBlock detail = Text(description, 13, false);
                detail.TextWrapping = TextWrapping.Wrap;
                detail.Margin = new Thickness(0, 0, 0, 10);
                Muted(detail);
                parent.Children.Add(detail);
            }
            StackPanel stack = new StackPanel();
            Border shell = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 4),
                Child = stack
            };
            shell.SetResourceReference(Border.BackgroundProperty, "Q.Card");
            parent.Children.Add(shell);
            return stack;
        }

        private void SettingsFeedback(string message, bool error)
        {
            // Does nothing until the settings panel has created settingsProgress. A null or blank
            // message collapses the line.
            if (settingsProgress == null) return;
            settingsProgress.Text = message ?? "";
            settingsProgress.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
            settingsProgress.SetResourceReference(TextBlock.ForegroundProperty, error ? "Q.Error" : "Q.Muted");
        }
    }
}
