/*
 * Builds the actions shown after a run and handles editing of the quick window's file list. After
 * a run, ShowResultButtons fills both result panels from the merged list of new and skipped
 * outputs, and ShowResults and OpenOutput open or reveal those outputs through the session.
 * SetBusy and UpdateProgress switch input controls and progress indicators on and off around a
 * run, and list-editing methods check the shared busy flag and do nothing while it is set.
 * SetPreviewOpen opens or closes the preview column, resizing the window and remembering the
 * width. Each list edit first pushes the current order onto a 30-entry undo stack, and the mouse
 * handlers keep a multi-selection alive while a drag may start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow
    {
        // ── Result buttons ────────────────────────────────────────

        private void ShowResultButtons(QuickResult result)
        {
            // Both panels get the same buttons. A panel that is null is skipped, so the method can
            // run before the parameter panel exists.
            foreach (WrapPanel target in new[] { resultPanel, parameterResultPanel })
            {
                if (target == null) continue;
                // Clearing first means calling this again replaces the buttons instead of adding a
                // second set.
                target.Children.Clear();
                target.Visibility = Visibility.Visible;
                // New outputs come before skipped ones, so outputs[0] is a newly generated file
                // whenever at least one exists.
                var outputs = ResultOutputs(result);
                if (outputs.Count > 0)
                {
                    // The locate button always reveals the folder of the first output, whether it
                    // is new or skipped.
                    target.Children.Add(SmallButton("定位结果", "打开结果所在目录；同名跳过项会保留已有文件", delegate { OpenOutput(outputs[0], true); }));
                    // The label and the click action test the same condition. For example, one new
                    // file plus one skipped file gives Count 2, so the button opens the details
                    // dialog instead of the file.
                    target.Children.Add(SmallButton(outputs.Count == 1 && outputs[0].Status != "skipped" ? "打开结果" : "查看结果明细", "分别显示新生成与同名跳过的文件", delegate
                    {
                        if (outputs.Count == 1 && outputs[0].Status != "skipped") OpenOutput(outputs[0], false);
                        else ShowResults(result);
                    }));
                    AddClipboardButtons(target, result);
                }
                // Workflow buttons are added even when there are no outputs, so a run with no
                // files can still show buttons.
                AddWorkflowResultButtons(target, result);
                if (result.Operation == "blankCheck") target.Children.Add(SmallButton("复核空白页", "查看疑似空白页；勾选确认后才另存删页副本", delegate { OpenBlankCheckResults(result); }));
                // The source-deletion button is added only to the main result panel, never to the
                // parameter result panel.
                if (ReferenceEquals(target, resultPanel)) AddSourceDeletionButton(target, result);
                // A panel that got no buttons is collapsed again, undoing the Visible set above.
                if (target.Children.Count == 0) target.Visibility = Visibility.Collapsed;
                // Margins are set after every button is added, so buttons added by the helper
                // methods get the same spacing.
                foreach (FrameworkElement child in target.Children) child.Margin = new Thickness(0, 0, 5, 5);
            }
            RefreshMarkdownWorkspaceResults();
        }

        /// <summary>
        /// A null Outputs or SkippedOutputs counts as empty. Each call builds a new list with new
        /// outputs first and skipped outputs after.
        /// </summary>
        private static List<QuickOutput> ResultOutputs(QuickResult result)
        {
            return (result.Outputs ?? new List<QuickOutput>()).Concat(result.SkippedOutputs ?? new List<QuickOutput>()).ToList();
        }

        private void ShowResults(QuickResult result)
        {
            // Sets the same resultInteraction flag that OpenOutput sets.
            resultInteraction = true;
            var dialog = NewDialog("本次处理结果", 640, 430, "results"); var panel = new DockPanel { Margin = new Thickness(14) };
            var close = MakeButton("关闭", delegate { dialog.Close(); });
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Margin = new Thickness(0, 9, 0, 0);
            // The close button is docked to the bottom and added before the list, so the list, as
            // the last DockPanel child, fills the space left over.
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            var list = new ListBox { HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // With horizontal scrolling turned off, long names wrap at the list width instead of
            // widening the rows.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            foreach (var output in ResultOutputs(result))
            {
                // The status suffix is checked in order: skipped first, then temporary, then newly
                // generated, followed by the formatted size.
                var label = Text(output.Name + (output.Status == "skipped" ? "  · 已有文件，已跳过" : output.Temporary ? "  · 待另存" : "  · 新生成") + "   " + FormatSize(output.Size), 13);
                label.TextWrapping = TextWrapping.Wrap;
                var row = new Grid { Margin = new Thickness(0, 2, 0, 5) };
                // The star column gives the name button the leftover width, and the auto column
                // sizes to the action buttons.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Clicking the row opens the output itself (reveal is false), and its tooltip
                // shows the full path.
                var open = MakeButton("", delegate { OpenOutput(output, false); });
                open.Content = label; open.HorizontalContentAlignment = HorizontalAlignment.Left; open.ToolTip = output.Path;
                row.Children.Add(open);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
                actions.Children.Add(ToolButton("复制文件", "复制这份结果文件，不剪切", async delegate { await CopyOutputFilesAsync(new List<QuickOutput> { output }); }));
                // The copy-text button appears only for a .txt extension, compared without regard
                // to case, so "notes.TXT" also gets it.
                if (string.Equals(Path.GetExtension(output.Path), ".txt", StringComparison.OrdinalIgnoreCase))
                    actions.Children.Add(ToolButton("复制文本", "复制这份 TXT 的文字内容", async delegate { await CopyOutputTextsAsync(new List<QuickOutput> { output }); }));
                Grid.SetColumn(actions, 1); row.Children.Add(actions);
                list.Items.Add(row);
            }
            panel.Children.Add(list);
            dialog.Content = panel;
            // ShowDialog blocks until the user closes the dialog.
            dialog.ShowDialog();
        }

        /// <summary>
        /// When reveal is true the output's folder is shown; when false the file is opened.
        /// Exceptions become an error message and are not rethrown.
        /// </summary>
        private void OpenOutput(QuickOutput output, bool reveal)
        {
            resultInteraction = true;
            try { session.OpenResult(output.Path, reveal); }
            catch (Exception error) { ShowMessage(error.Message, true); }
        }

        // ── UI state helpers ──────────────────────────────────────

        private void SetBusy(bool value)
        {
            // The busy flag is what PickFiles, RemoveSelection, MoveSelected and the other list
            // methods check before they change anything.
            busy = value;
            // These controls, and progressBar, cancelButton and previewToggle further down, are
            // used without a null check, so they must exist before the first call.
            files.IsEnabled = !value; settingsButton.IsEnabled = !value; recursive.IsEnabled = !value;
            if (addButton != null) addButton.IsEnabled = !value;
            if (folderButton != null) folderButton.IsEnabled = !value;
            if (fileControls != null) fileControls.IsEnabled = !value;
            // Returning to the batch needs both an idle window and at least one workflow input.
            if (returnBatchButton != null) returnBatchButton.IsEnabled = !value && workflowInputs.Count > 0;
            // The submit button's state is recomputed through UpdateSubmitState instead of being
            // set straight from busy.
            if (submitButton != null) UpdateSubmitState();
            if (parameterFields != null) parameterFields.IsEnabled = !value;
            if (parameterReopenButton != null) parameterReopenButton.IsEnabled = !value && activeSpec != null;
            // The parameter result panel is hidden only when a run starts. It is not shown again
            // here; ShowResultButtons makes it visible later.
            if (value && parameterResultPanel != null) parameterResultPanel.Visibility = Visibility.Collapsed;
            progressBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // The bar starts indeterminate at 0 until UpdateProgress reports a percentage.
            progressBar.IsIndeterminate = value; progressBar.Value = 0;
            cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            cancelButton.IsEnabled = value;
            if (settingsFields != null) settingsFields.IsEnabled = !value;
            if (settingsSave != null) settingsSave.IsEnabled = !value;
            if (settingsClose != null) settingsClose.IsEnabled = !value;
            if (settingsCancel != null)
            {
                settingsCancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                settingsCancel.IsEnabled = value;
            }
            if (settingsDependencyProgress != null)
            {
                settingsDependencyProgress.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                settingsDependencyProgress.IsIndeterminate = value;
                settingsDependencyProgress.Value = 0;
            }
            // The preview toggle also needs startupReady, so it stays disabled before startup even
            // when the window is idle.
            previewToggle.IsEnabled = startupReady && !value; UpdatePreviewPageTarget();
            if (likeButton != null) likeButton.IsEnabled = !value && startupReady;
            if (hideLikeButton != null) hideLikeButton.IsEnabled = !value && startupReady;
            // The dependent views are refreshed last, after every enabled flag above has been set.
            RefreshParameterWindowState(); RefreshOperationLibrary(); RefreshEffectControls(); UpdatePageManagerState(); RenderOperations(); RefreshFavoritesBar(); RefreshFileActionButtons(); RefreshMarkdownWorkspaceState();
        }

        private void UpdateProgress(QuickProgress progress)
        {
            // Progress reported after the window has closed is ignored.
            if (closed) return;
            // A negative percentage switches to indeterminate mode. The value is clamped to 0–100,
            // so -1 shows 0 and 150 shows 100.
            progressBar.IsIndeterminate = progress.Percent < 0;
            progressBar.Value = Math.Max(0, Math.Min(100, progress.Percent));
            ShowMessage(progress.Message, false);
            if (settingsProgress != null)
            {
                // A null message becomes an empty text.
                settingsProgress.Text = progress.Message ?? "";
            }
            RefreshMarkdownWorkspaceState();
        }

        private void SaveKeepOpen(object sender, RoutedEventArgs e)
        {
            // This guard stops the reentrant call that setting IsChecked in the catch block would
            // cause.
            if (restoringContinuous) return;
            var previous = session.Settings.Continuous;
            try { session.Settings.Continuous = keepOpen.IsChecked == true; session.SaveSettings(); }
            catch (Exception error)
            {
                // If saving fails, both the setting and the checkbox go back to the old value. The
                // finally block clears the guard even if setting the checkbox throws.
                session.Settings.Continuous = previous;
                restoringContinuous = true;
                try { keepOpen.IsChecked = previous; } finally { restoringContinuous = false; }
                ShowMessage("偏好保存失败：" + error.Message, true);
            }
        }

        // ── Preview ───────────────────────────────────────────────

        private void TogglePreview()
        {
            if (!startupReady) return;
            // Only an opening request sets the markdown file preview flag.
            if (!previewOpen) markdownFilePreviewRequested = true;
            // In compact mode the toggle can only open the preview, and only after switching to
            // the full panel. It never closes the preview here.
            if (IsCompactMode)
            {
                if (!EnsureFullPanelForAdvancedAction(true)) return;
                if (!previewOpen) SetPreviewOpen(true, false);
                return;
            }
            SetPreviewOpen(!previewOpen, false);
        }

        private void RestorePreviewMemoryAtStartup()
        {
            // Reopens the preview only if it was remembered as open. Passing preserveWindowSize
            // true keeps the restored window width and skips saving the memory again.
            if (!startupReady || !RememberedPreviewOpen || previewOpen) return;
            SetPreviewOpen(true, true);
        }

        private double CurrentPreviewWidth()
        {
            // Uses the column's absolute width when it is positive; otherwise uses the rendered
            // ActualWidth.
            return previewColumn.Width.IsAbsolute && previewColumn.Width.Value > 0 ? previewColumn.Width.Value : previewColumn.ActualWidth;
        }

        private void SetPreviewOpen(bool open, bool preserveWindowSize)
        {
            // Returning early when nothing changes keeps the window-width arithmetic from being
            // applied twice.
            if (previewOpen == open) return;
            StopAutoClose(true);
            // Closing uses the current width, which the splitter may have changed; opening uses
            // the remembered width.
            double desiredWidth = previewOpen ? CurrentPreviewWidth() : RememberedPreviewWidth;
            // A NaN, infinite or too-small width falls back to 300, and the result is then kept
            // within 220–720. So 150 becomes 300, 900 becomes 720, and 500 stays 500.
            if (double.IsNaN(desiredWidth) || double.IsInfinity(desiredWidth) || desiredWidth < 220) desiredWidth = 300;
            desiredWidth = Math.Max(220, Math.Min(720, desiredWidth));
            if (!open)
            {
                EndScanCorrection();
                if (markdownWorkspaceActive) CancelMarkdownWorkspacePreview();
                markdownFilePreviewRequested = false;
                // For example, with Width 1100 and desiredWidth 300, the width without preview is
                // 1100 − 300 − 14 = 786. It never goes below 720 or MaxWidth, whichever is
                // smaller.
                if (!preserveWindowSize && WindowState == WindowState.Normal) widthWithoutPreview = Math.Max(Math.Min(720, MaxWidth), Width - desiredWidth - 14);
                // Increments previewVersion together with cancelling the preview load that is
                // running.
                previewOpen = false; previewVersion++; CancelPreview();
                previewImage.Source = null; previewPath = null; ResetEffectPreview(false);
                // The session's preview cache is kept while the markdown workspace is active.
                if (!markdownWorkspaceActive) session.ClearPreviewCache();
                previewBorder.Visibility = Visibility.Collapsed; previewSplitter.Visibility = Visibility.Collapsed;
                // MinWidth is reset before the width is set to 0; otherwise the 220 minimum from
                // opening would keep the column visible.
                previewColumn.MinWidth = 0; previewColumn.Width = new GridLength(0);
                previewToggle.Content = QuickWindowVisuals.ButtonContent("", "preview", 17); previewToggle.ToolTip = "展开预览";
                MinWidth = Math.Min(720, MaxWidth);
                if (!preserveWindowSize && WindowState == WindowState.Normal) Width = Math.Min(widthWithoutPreview, MaxWidth);
            }
            else
            {
                // The width before widening is saved so that closing can restore it.
                if (!preserveWindowSize && WindowState == WindowState.Normal) widthWithoutPreview = Width;
                previewOpen = true;
                previewBorder.Visibility = Visibility.Visible; previewSplitter.Visibility = Visibility.Visible;
                // The column's limits match the 220–720 clamp applied to desiredWidth.
                previewColumn.MaxWidth = 720; previewColumn.MinWidth = 220;
                previewColumn.Width = new GridLength(desiredWidth);
                // During a startup restore in the Normal state the minimum is the larger of 720
                // and the current Width, capped by the smaller of 1000 and MaxWidth. For example,
                // Width 850 with MaxWidth 1600 gives 850. Otherwise the minimum is 1000, capped by
                // MaxWidth.
                MinWidth = Math.Min(preserveWindowSize && WindowState == WindowState.Normal ? Math.Max(720, Width) : 1000, Math.Min(1000, MaxWidth));
                // For example, 760 + 300 + 14 widens the window to 1074, unless MaxWidth is
                // smaller.
                if (!preserveWindowSize && WindowState == WindowState.Normal) Width = Math.Min(MaxWidth, widthWithoutPreview + desiredWidth + 14);
                previewToggle.Content = QuickWindowVisuals.ButtonContent("", "preview", 17); previewToggle.ToolTip = "收起预览";
                BeginPreview(1);
            }
            // Clamping to the visible area and saving the preview memory happen only for changes
            // the user makes, not for the startup restore.
            if (!preserveWindowSize)
            {
                ClampWindowToVisibleArea(this);
                SavePreviewMemory(open, desiredWidth);
            }
            UpdatePreviewPageTarget();
        }

        private void BeginPreview(int page)
        {
            // The load runs without being awaited; its task is discarded.
            if (previewOpen && !closed) _ = LoadPreview(page);
        }

        private void CancelPreview()
        {
            // The token source is cancelled, disposed and cleared, so the next load has to create
            // a new one.
            if (previewCancellation != null) { previewCancellation.Cancel(); previewCancellation.Dispose(); previewCancellation = null; }
        }

        // ── List management ───────────────────────────────────────

        private void PickFiles()
        {
            if (busy) return;
            // The filter lists every supported type first, then Markdown only, then all files.
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, CheckFileExists = true, Filter = "PDF、图片、Office 和 Markdown|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.webp;*.doc;*.docx;*.docm;*.rtf;*.xls;*.xlsx;*.xlsm;*.ppt;*.pptx;*.pptm;*.odt;*.ods;*.odp;*.md;*.markdown|Markdown 文档|*.md;*.markdown|所有文件|*.*" };
            if (dialog.ShowDialog(this) == true) AddPaths(dialog.FileNames);
        }

        private void PickFolder()
        {
            if (busy) return;
            // The folder is added as one path and is not listed here.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择文件夹；只有执行所选操作时才读取其中的文件。", ShowNewFolderButton = false })
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
        }

        private void AddPaths(IEnumerable<string> paths)
        {
            // Scan correction is ended before the list changes.
            if (scanCorrectionActive) EndScanCorrection();
            StopAutoClose(true);
            List<string> pathList;
            // The input is converted to a list once because it is read twice. Undo is pushed
            // before adding. Added paths are trimmed of spaces and quotes and made absolute, so "
            // \"C:\\a.pdf\"" matches C:\a.pdf in session.Paths, and those matching items are
            // selected after the refresh.
            try { pathList = paths.ToList(); PushUndo(); session.AddFiles(pathList); var added = new HashSet<string>(pathList.Select(delegate (string path) { return Path.GetFullPath(path.Trim().Trim('"')); }), StringComparer.OrdinalIgnoreCase); RefreshFiles(session.Paths.Where(delegate (string path) { return added.Contains(path); })); TryActivateMarkdownInputPaths(pathList); }
            catch (Exception error) { RefreshFiles(null); ShowMessage(error.Message, true); }
        }

        private void PushUndo()
        {
            undo.Push(session.Paths.ToList());
            // A Stack enumerates newest first. Take(30) keeps the newest 30, and Reverse lets
            // re-pushing restore their order, so a 31st entry drops the oldest.
            if (undo.Count > 30) { var kept = undo.Take(30).Reverse().ToList(); undo.Clear(); foreach (var item in kept) undo.Push(item); }
        }

        private void ChangeOrder(List<string> paths, bool saveUndo, IEnumerable<string> selection)
        {
            if (busy) return;
            if (saveUndo) PushUndo();
            // Each path is moved to its target index in turn. When paths lists every file in the
            // wanted order, the session ends in exactly that order.
            for (int i = 0; i < paths.Count; i++) session.MoveFile(paths[i], i); RefreshFiles(selection);
        }

        private void SortByName()
        {
            // Files are ordered by Name using QuickNaturalComparer, and their paths become the new
            // order.
            ChangeOrder(session.Files.OrderBy(delegate (QuickFile f) { return f.Name; }, QuickNaturalComparer.Instance).Select(delegate (QuickFile f) { return f.Path; }).ToList(), true, null);
        }

        private void ResetOrder()
        {
            var pathList = session.Paths.ToList();
            // Each path is sorted by its case-insensitive index in originalOrder. Paths not found
            // there get int.MaxValue and go last, keeping their current relative order because
            // OrderBy is stable.
            ChangeOrder(pathList.OrderBy(delegate (string p) { int index = originalOrder.FindIndex(delegate (string x) { return string.Equals(x, p, StringComparison.OrdinalIgnoreCase); }); return index >= 0 ? index : int.MaxValue; }).ToList(), true, null);
        }

        private List<string> SelectedPaths()
        {
            if (files == null) return new List<string>();
            // Items whose Tag is not a QuickFile are ignored. The result follows list order, not
            // the order in which items were selected.
            var selected = new HashSet<string>(files.SelectedItems.Cast<ListBoxItem>().Select(delegate (ListBoxItem i) { return i.Tag as QuickFile; }).Where(delegate (QuickFile f) { return f != null; }).Select(delegate (QuickFile f) { return f.Path; }), StringComparer.OrdinalIgnoreCase);
            return session.Paths.Where(delegate (string path) { return selected.Contains(path); }).ToList();
        }

        private QuickFile FocusedFile()
        {
            if (files == null) return null;
            // A selected file matching focusedPath wins. Otherwise the last entry in SelectedItems
            // is used, or null when nothing is selected.
            foreach (ListBoxItem item in files.SelectedItems)
            {
                var file = item.Tag as QuickFile;
                if (file != null && string.Equals(file.Path, focusedPath, StringComparison.OrdinalIgnoreCase)) return file;
            }
            var selected = files.SelectedItems.Count > 0 ? files.SelectedItems[files.SelectedItems.Count - 1] as ListBoxItem : null;
            return selected == null ? null : selected.Tag as QuickFile;
        }

        private void OnFileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while the list is being refreshed from code are ignored.
            if (refreshing) return;
            ListBoxItem added = e.AddedItems.Count > 0 ? e.AddedItems[e.AddedItems.Count - 1] as ListBoxItem : null;
            var file = added == null ? null : added.Tag as QuickFile;
            if (file != null) focusedPath = file.Path;
            // focusedPath is overwritten with the parameter preview file, which may be null, even
            // right after being set from the clicked item.
            var paramFile = ParameterPreviewFile(); focusedPath = paramFile == null ? null : paramFile.Path;
            // The preview reloads at page 1 only when the focused path differs from the one shown.
            if (previewOpen && !string.Equals(previewPath, focusedPath, StringComparison.OrdinalIgnoreCase)) BeginPreview(1);
            UpdatePreviewPageTarget();
            UpdateFileSelectionSummary();
            RenderOperations();
            RefreshFavoritesBar();
            RefreshOperationLibrary();
            // The parameter view is rebuilt only when its input paths no longer match, compared
            // without regard to case.
            if (ParametersOpen && activeSpec != null && !busy && !parameterPaths.SequenceEqual(ParameterInputPaths(), StringComparer.OrdinalIgnoreCase)) ShowParameters(activeSpec, null, false, false);
        }

        private void RemoveSelection()
        {
            if (busy) return;
            var selected = SelectedPaths(); if (selected.Count == 0) return;
            if (scanCorrectionActive) EndScanCorrection();
            // Files are removed from the session list only; the files on disk are untouched, and
            // the earlier order can be undone.
            PushUndo(); foreach (var path in selected) session.RemoveFile(path); RefreshFiles(null);
            ShowMessage("已移出本次列表，源文件未删除。Ctrl+Z 可撤销。", false);
        }

        private void UndoFiles()
        {
            if (busy || undo.Count == 0) return;
            if (scanCorrectionActive) EndScanCorrection();
            // The popped list is restored by clearing, re-adding and reordering. saveUndo is false
            // so that the undo does not push itself back onto the stack.
            try { var previous = undo.Pop(); session.ClearFiles(); session.AddFiles(previous); ChangeOrder(previous, false, null); ShowMessage("已撤销上一次列表操作。", false); }
            catch (Exception error) { ShowMessage(error.Message, true); }
        }

        private void MoveSelected(int direction)
        {
            if (busy) return;
            var ordered = session.Paths.ToList(); var selected = new HashSet<string>(SelectedPaths(), StringComparer.OrdinalIgnoreCase);
            if (selected.Count == 0) return;
            if (direction < 0)
            {
                // Scanning forward swaps each selected item with an unselected item just before
                // it, so a block moves up as a unit. For example, [A,B,C,D] with {C,D} selected
                // becomes [A,C,D,B]. A selected item already at the top stays there.
                for (int i = 1; i < ordered.Count; i++) if (selected.Contains(ordered[i]) && !selected.Contains(ordered[i - 1])) { var tmp = ordered[i]; ordered[i] = ordered[i - 1]; ordered[i - 1] = tmp; }
            }
            else
            {
                // Moving down mirrors this, scanning backward and swapping with an unselected item
                // just after.
                for (int i = ordered.Count - 2; i >= 0; i--) if (selected.Contains(ordered[i]) && !selected.Contains(ordered[i + 1])) { var tmp = ordered[i]; ordered[i] = ordered[i + 1]; ordered[i + 1] = tmp; }
            }
            ChangeOrder(ordered, true, selected);
        }

        // ── Drag-to-reorder (ListBox internal only) ───────────────

        private ListBoxItem ItemAt(DependencyObject element)
        {
            while (element != null && !(element is ListBoxItem)) element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            // Walks up the visual parents from the clicked element and returns null if no
            // ListBoxItem is found before the root.
            return element as ListBoxItem;
        }

        private void OnFileMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a file's action element stops drag tracking and any deferred selection.
            if (IsFileActionElement(e.OriginalSource as DependencyObject))
            {
                dragOriginPath = null;
                deferredSelection = false;
                return;
            }
            // The press position is recorded relative to the file list.
            dragPoint = e.GetPosition(files);
            dragStarted = false;
            deferredSelection = false;
            var item = ItemAt(e.OriginalSource as DependencyObject);
            var file = item == null ? null : item.Tag as QuickFile;
            dragOriginPath = file == null ? null : file.Path;
            // 选择后拖动多件时暂时保留多选；左键释放时没有开始排序才缩小为单选。
            if (item != null && item.IsSelected && files.SelectedItems.Count > 1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                // The deferred flag and the handled event together keep the current
                // multi-selection until the mouse-up decides.
                deferredSelection = true;
                e.Handled = true;
            }
        }

        private void OnFileMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (IsFileActionElement(e.OriginalSource as DependencyObject))
            {
                deferredSelection = false;
                return;
            }
            // If no drag started, the selection is reduced to the item where the press happened.
            if (deferredSelection && !dragStarted)
            {
                files.SelectedItems.Clear();
                foreach (ListBoxItem item in files.Items)
                {
                    var file = item.Tag as QuickFile;
                    if (file != null && file.Path == dragOriginPath) item.IsSelected = true;
                }
            }
            // The flag is always cleared, so the next press starts fresh.
            deferredSelection = false;
        }
    }
}
