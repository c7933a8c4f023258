/*
 * Builds and runs the compact quick panel of a WPF window. The panel is a list of operation
 * buttons filtered by the current file selection, with favorites pinned above the other
 * operations, plus handling for dropped files, keys and dismissal. RefreshCompactPanel rebuilds
 * the whole list each time. It computes each operation's input reason once and hands it to
 * CreateCompactOperationRow, where an empty reason means the button is usable. After an operation,
 * TryFinishCompactOperation reports incomplete results and then uses PrepareAutomaticResultClose
 * either to reveal the first existing output and close, or to call KeepCompactResultsAvailable,
 * which switches to the full panel. Deactivation and a polling timer both lead to
 * CheckCompactForeground, which dismisses the panel once the foreground has been seen in this
 * process and has then moved elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Drops that carry a compact operation drag identity return before Handled is set, so the
        /// operation-reordering drag logic can process them instead of this file drop path.
        /// </summary>
        private void OnCompactFilesDrop(object sender, DragEventArgs args)
        {
            if (!compactMode)
            {
                return;
            }
            if (ReadCompactOperationDragIdentity(args.Data) != null)
            {
                return;
            }
            // The drop is marked handled with effect None before the busy and data checks, so a
            // rejected drop ends here and never reports a copy.
            args.Handled = true;
            args.Effects = DragDropEffects.None;
            if (busy || !args.Data.GetDataPresent(DataFormats.FileDrop, false))
            {
                return;
            }
            string[] dropped = args.Data.GetData(DataFormats.FileDrop, false) as string[];
            if (dropped == null || dropped.Length == 0)
            {
                return;
            }
            // While UtcNow is before this one-second grace time, CheckCompactForeground returns
            // before its outside-foreground dismissal. The two flags are cleared so a dismissal
            // that was pending before the drop does not close the panel that just accepted files.
            compactDropGraceUntil = DateTime.UtcNow.AddSeconds(1);
            compactOutsideDismissed = false;
            compactDismissRequested = false;
            // Paths are added before the refresh so the rebuilt list and its input reasons already
            // count the new files. The Copy effect is reported only after they were accepted.
            AddPaths(dropped);
            RefreshCompactPanel();
            args.Effects = DragDropEffects.Copy;
            RestoreWorkbenchVisibility(false);
        }

        /// <summary>
        /// The mode toggle shows the icon, tooltip and automation name of the mode it switches to,
        /// so in compact mode it offers the full panel. It stays disabled while busy or until
        /// panelModeApplied is true.
        /// </summary>
        private void UpdatePanelModeButton()
        {
            UpdateCompactHeaderActions();
            if (compactPageManagerButton != null)
            {
                compactPageManagerButton.Visibility = compactMode
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                compactPageManagerButton.IsEnabled = !busy && startupReady;
            }
            if (modeToggleButton == null)
            {
                return;
            }
            modeToggleButton.Content = QuickWindowVisuals.ButtonContent(
                "", compactMode ? "expand-panel" : "compact-panel", 17, 0);
            modeToggleButton.ToolTip = compactMode
                ? "切换完整面板：文件管理、预览及结果操作"
                : "切换纯快捷面板：选择功能即运行";
            AutomationProperties.SetName(modeToggleButton, compactMode ? "切换完整面板" : "切换纯快捷面板");
            modeToggleButton.IsEnabled = !busy && panelModeApplied;
        }

        /// <summary>
        /// Always refreshes the header buttons, but rebuilds the list only in applied compact mode
        /// with both containers present. It skips the rebuild during an operation drag, because
        /// clearing the children would remove the row being dragged.
        /// </summary>
        private void RefreshCompactPanel()
        {
            UpdatePanelModeButton();
            if (compactWorkspace == null || compactOperationGroups == null
                || !compactMode || !panelModeApplied || compactOperationDragging)
            {
                return;
            }
            ResetCompactOperationDragArm();
            ClearCompactFavoriteDropFeedback(true);
            compactOperationGroups.Children.Clear();
            EnsureWorkbenchPreferences(false);
            IList<QuickFile> files = session.Files;
            IList<QuickFile> selected = SelectedInputFiles(files);
            List<Op> visibleOperations = VisibleOperations().ToList();
            // Each reason is keyed by DraftKey with ordinal comparison and computed once here,
            // then reused by every row this refresh builds. An empty string marks an operation as
            // available.
            Dictionary<string, string> inputReasons = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Op operation in visibleOperations)
            {
                inputReasons[DraftKey(operation)] = InputReason(operation, selected, files.Count);
            }
            List<Op> available = visibleOperations.Where(op => inputReasons[DraftKey(op)].Length == 0).ToList();
            // When every selected file is an image, an extra imagesToPdf entry with Variant
            // "separate" goes straight into available, unless that operation is recycled or
            // startup is not ready. Its reason is still stored, so the row shows disabled if
            // InputReason rejects it.
            if (selected.Count > 0 && selected.All(file => file.Kind == "image")
                && !IsOperationRecycled("imagesToPdf") && startupReady)
            {
                Op separatePdf = new Op("imagesToPdf", "每图各存 PDF", "转换",
                    "image", false) { Variant = "separate" };
                inputReasons[DraftKey(separatePdf)] = InputReason(separatePdf, selected, files.Count);
                available.Add(separatePdf);
            }
            List<string> favoriteOrder = FavoriteKeys(workbenchPreferences, "global");
            // Only variant-free operations are indexed, and ToDictionary throws if two visible
            // operations share an identity. Pinned favorites come from visibleOperations rather
            // than available, so an unusable favorite still appears, greyed out with its reason.
            Dictionary<string, Op> visibleByIdentity = visibleOperations
                .Where(op => op.Variant == null)
                .ToDictionary(OperationIdentity, StringComparer.Ordinal);
            // Pinned keeps the stored favorite order and drops keys that have no visible
            // operation. Example: the favorites "b","x","a" with visible identities a and b give
            // pinned [b, a], and "x" is skipped.
            List<Op> pinned = favoriteOrder
                .Where(visibleByIdentity.ContainsKey)
                .Select(key => visibleByIdentity[key])
                .ToList();
            // Variant entries are never favorites, so the filters below always keep them in the
            // non-favorite section even when their base identity is pinned.
            HashSet<string> favoriteIdentities = new HashSet<string>(
                pinned.Select(OperationIdentity), StringComparer.Ordinal);
            // Fixed sort mode makes each row stretch to full width. The pinned wrap built by
            // AddCompactOperations always passes false and keeps compact left-aligned rows.
            bool grouped = GetOperationSortMode(true) == "fixed";
            string favoriteLayout = session.Settings.CompactFavoritesLayout;
            // In the mixed layout the drop area gets no zone, and favorites are rendered first in
            // the same ordered list as the other operations. In any other layout the favorites go
            // into their own zone inside the drop area, above the heading.
            if (favoriteLayout == "mixed")
            {
                compactOperationGroups.Children.Add(BuildCompactFavoriteDropArea(pinned.Count == 0, null));
                List<Op> mixedOrder = pinned.Concat(
                    available.Where(op => op.Variant != null
                                          || !favoriteIdentities.Contains(OperationIdentity(op)))).ToList();
                AddCompactHeading("其他操作");
                RenderOrderedOperations(compactOperationGroups, mixedOrder, true, "",
                    op => CreateCompactOperationRow(op, favoriteOrder, inputReasons, grouped));
            }
            else
            {
                List<Op> nonFavorites = available.Where(
                    op => op.Variant != null || !favoriteIdentities.Contains(OperationIdentity(op))).ToList();
                StackPanel favoriteZone = new StackPanel();
                compactOperationGroups.Children.Add(BuildCompactFavoriteDropArea(pinned.Count == 0, favoriteZone));
                AddCompactOperations(pinned, favoriteOrder, favoriteZone, inputReasons);
                AddCompactHeading("其他操作");
                RenderOrderedOperations(compactOperationGroups, nonFavorites, true, "",
                    op => CreateCompactOperationRow(op, favoriteOrder, inputReasons, grouped));
            }
            // Only one note is shown. No selection takes precedence over startup still preparing,
            // which takes precedence over there being no available operation.
            if (selected.Count == 0)
            {
                AddCompactNote(files.Count == 0
                    ? "选中文件后触发动作，或把文件拖到面板中。"
                    : "当前没有选中文件。可拖入新文件，或切换完整面板调整选择。");
                // 首启条件不仅代表“首次启动没有文件”：用户清空文件后也可以快速
                // 恢复入口。添加文件默认全选，快捷面板回到功能入口状态。
                Button addFiles = SmallButton("添加文件", "添加 PDF、图片或 Office 文档；新文件默认全选", PickFiles);
                addFiles.HorizontalAlignment = HorizontalAlignment.Left;
                addFiles.IsEnabled = !busy;
                compactOperationGroups.Children.Add(addFiles);
            }
            else if (!startupReady)
            {
                AddCompactNote("基础组件正在准备，可在设置中查看进度或导入离线包。");
            }
            else if (available.Count == 0)
            {
                AddCompactNote("当前选择没有可用功能。可切换完整面板调整文件，或在回收站恢复功能。");
            }
            // Cancel is visible only while busy and a cancellation source exists. With busy alone
            // there is nothing to cancel.
            compactCancel.Visibility = busy && operationCancellation != null
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshMarkdownWorkspaceState();
        }

        /// <summary>
        /// The top margin is 0 only when the heading is the first child of the list. The
        /// compactLibraryButton field is reassigned on every call, so it always refers to the most
        /// recently built library button.
        /// </summary>
        private void AddCompactHeading(string label)
        {
            Grid header = new Grid
            {
                Margin = new Thickness(2, compactOperationGroups.Children.Count == 0 ? 0 : 7, 0, 6)
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock heading = Text(label, 12, true);
            Muted(heading);
            heading.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(heading);
            ComboBox sortMode = CreateOperationSortSelector(true);
            sortMode.Margin = new Thickness(5, 0, 0, 0);
            Grid.SetColumn(sortMode, 1);
            header.Children.Add(sortMode);
            compactLibraryButton = ToolButton("全部功能", "切换完整面板并打开全部功能",
                OpenCompactOperationLibrary);
            compactLibraryButton.Content = QuickWindowVisuals.ButtonContent("全部功能", "library", 13, 0);
            compactLibraryButton.FontSize = 13;
            compactLibraryButton.MinWidth = 0;
            compactLibraryButton.MinHeight = 28;
            compactLibraryButton.Padding = new Thickness(8, 4, 8, 4);
            compactLibraryButton.Margin = new Thickness(8, 0, 0, 0);
            compactLibraryButton.VerticalAlignment = VerticalAlignment.Center;
            compactLibraryButton.IsEnabled = !busy;
            AutomationProperties.SetName(compactLibraryButton, "全部功能");
            Grid.SetColumn(compactLibraryButton, 2);
            header.Children.Add(compactLibraryButton);
            compactOperationGroups.Children.Add(header);
        }

        /// <summary>
        /// Notes wrap and use the muted style so long hints stay inside the narrow panel width.
        /// </summary>
        private void AddCompactNote(string text)
        {
            TextBlock note = Text(text, 12, false);
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(2, 8, 2, 9);
            Muted(note);
            compactOperationGroups.Children.Add(note);
        }

        /// <summary>
        /// An empty list adds nothing, not even an empty wrap. The -6 right margin cancels the
        /// 6-unit right margin that each non-grouped row carries. A null destination falls back to
        /// compactOperationGroups.
        /// </summary>
        private void AddCompactOperations(IList<Op> operations, IList<string> favoriteKeys,
            Panel destination = null, IDictionary<string, string> inputReasons = null)
        {
            if (operations.Count == 0)
            {
                return;
            }
            WrapPanel wrap = new WrapPanel
            {
                Margin = new Thickness(0, 0, -6, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            foreach (Op operation in operations)
            {
                wrap.Children.Add(CreateCompactOperationRow(operation, favoriteKeys, inputReasons, false));
            }
            (destination ?? compactOperationGroups).Children.Add(wrap);
        }

        /// <summary>
        /// Only variant-free operations can be favorites. When no reason map is given, or the map
        /// lacks this DraftKey, InputReason is called directly.
        /// </summary>
        private FrameworkElement CreateCompactOperationRow(Op op,
            IList<string> favoriteKeys, IDictionary<string, string> inputReasons, bool grouped)
        {
            bool favorite = op.Variant == null && favoriteKeys.Contains(OperationIdentity(op));
            string reason;
            if (inputReasons == null || !inputReasons.TryGetValue(DraftKey(op), out reason))
            {
                reason = InputReason(op);
            }
            bool available = reason.Length == 0;
            // The tooltip carries the label and description, and the blocking reason is appended
            // only when the operation is unavailable.
            string tip = op.Label + "\n" + OperationDescription(op)
                         + (available ? "" : "\n" + reason);
            Grid shell = new Grid
            {
                Margin = new Thickness(0, 0, grouped ? 0 : 6, grouped ? 0 : 3),
                HorizontalAlignment = grouped ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                ToolTip = tip
            };
            // Grouped rows use a star column so the button fills the width. Otherwise the column
            // is sized to its content.
            shell.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = grouped ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
            bool showSettings = !session.Settings.HideParameterIcons;
            if (showSettings)
            {
                shell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
            // CanInvokeCompactOperation is checked when the button is clicked, not when the row is
            // built, so later state changes are taken into account.
            Button button = ToolButton("", tip, () =>
            {
                if (CanInvokeCompactOperation(op))
                {
                    InvokeOperation(op, false);
                }
            });
            Grid content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement icon = QuickWindowVisuals.Icon(
                OperationIconKey(op), 15, available ? "Q.AccentText" : "Q.Muted");
            icon.Margin = new Thickness(0, 0, 6, 0);
            content.Children.Add(icon);
            TextBlock label = Text(op.Label, 12, false);
            label.MaxWidth = 168;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;
            if (!available)
            {
                Muted(label);
            }
            Grid.SetColumn(label, 1);
            content.Children.Add(label);
            button.Content = content;
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.MinWidth = 0;
            button.MinHeight = 30;
            button.Padding = new Thickness(7, 4, 5, 4);
            button.HorizontalAlignment = grouped
                ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            button.Margin = new Thickness(0);
            // The main button needs both not busy and an empty reason. The gear button below needs
            // only not busy, so parameters can still be opened for an unavailable operation, as
            // its tooltip explains.
            button.IsEnabled = busy ? false : available;
            button.Style = (Style)FindResource("Q.OperationButton");
            if (!available)
            {
                button.SetResourceReference(Control.ForegroundProperty, "Q.Muted");
            }
            // Without this, disabled buttons would show no tooltip, and the reason would be
            // visible only through the automation help text.
            ToolTipService.SetShowOnDisabled(button, true);
            AutomationProperties.SetName(button,
                op.Label + (favorite ? "，收藏" : ""));
            AutomationProperties.SetHelpText(button, reason);
            // Right-click on the whole row runs the same guarded parameter open as the gear
            // button, and it still works when the gear icons are hidden by settings.
            AttachParameterRightClick(shell, op, () =>
            {
                if (CanOpenCompactParameters(op))
                {
                    InvokeOperation(op, true);
                }
            });
            shell.Children.Add(button);
            if (showSettings)
            {
                Button settings = ToolButton("",
                    "调整“" + op.Label + "”的参数" + (available ? "" : "\n" + reason + " 可先保存参数、预设或默认设置。"),
                    () =>
                    {
                        if (CanOpenCompactParameters(op))
                        {
                            InvokeOperation(op, true);
                        }
                    });
                settings.Content = QuickWindowVisuals.Icon("settings", 13, "Q.Muted");
                settings.Width = 24;
                settings.MinWidth = 24;
                settings.MinHeight = 30;
                settings.Padding = new Thickness(3);
                settings.Margin = new Thickness(1, 0, 0, 0);
                settings.IsEnabled = !busy;
                ToolTipService.SetShowOnDisabled(settings, true);
                Grid.SetColumn(settings, 1);
                AutomationProperties.SetName(settings, op.Label + "参数");
                shell.Children.Add(settings);
            }
            if (favorite)
            {
                ApplyFavoriteAvailability(shell, button, op, true, available);
            }
            // Every row, favorite or not, gets the drag handlers. The favorite flag tells them
            // which section the row came from.
            AttachCompactOperationDrag(shell, button, op, favorite);
            return shell;
        }

        /// <summary>
        /// Error messages are always shown. Non-error messages are ignored unless busy, so a
        /// finished operation cannot overwrite the panel with a plain status. Null becomes empty,
        /// and whitespace collapses the line.
        /// </summary>
        private void SetCompactFeedback(string text, bool error)
        {
            if (compactFeedback == null)
            {
                return;
            }
            if (!error && !busy)
            {
                return;
            }
            compactFeedbackValue = text ?? "";
            compactFeedback.Text = compactFeedbackValue;
            compactFeedback.ToolTip = compactFeedbackValue;
            compactFeedback.SetResourceReference(TextBlock.ForegroundProperty,
                error ? "Q.Error" : "Q.Muted");
            compactFeedback.Visibility = string.IsNullOrWhiteSpace(compactFeedbackValue)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns false outside compact mode so the caller handles the result itself. Otherwise it
        /// always returns true, whether the window closed or stayed open. compactOperationFinishing
        /// is held true throughout, so foreground checks ignore the message box taking focus, and
        /// the finally block resets it even if Close throws.
        /// </summary>
        private bool TryFinishCompactOperation(QuickResult result)
        {
            if (!compactMode)
            {
                return false;
            }
            StopAutoClose(true);
            // The message box appears only for non-cancelled results with an error, failed inputs
            // or unfinished inputs. Warnings or outputs alone never trigger it.
            bool needsResultFocus = result != null && !result.Cancelled
                && (!string.IsNullOrWhiteSpace(result.Error)
                    || (result.FailedInputs != null && result.FailedInputs.Count > 0)
                    || (result.UnfinishedInputs != null && result.UnfinishedInputs.Count > 0));
            compactOperationFinishing = true;
            try
            {
            if (needsResultFocus)
            {
                    List<string> incompleteReasons = new List<string>();
                    if (!string.IsNullOrWhiteSpace(result.Error))
                    {
                        incompleteReasons.Add(result.Error);
                    }
                    if (result.FailedInputs != null && result.FailedInputs.Count > 0)
                    {
                        incompleteReasons.Add(result.FailedInputs.Count + " 项未能完成。");
                    }
                    if (result.UnfinishedInputs != null && result.UnfinishedInputs.Count > 0)
                    {
                        incompleteReasons.Add(result.UnfinishedInputs.Count + " 项尚未处理。");
                    }
                    if (result.Warnings != null)
                    {
                        incompleteReasons.AddRange(result.Warnings.Where(
                            message => !string.IsNullOrWhiteSpace(message)));
                    }
                    if (result.Outputs != null && result.Outputs.Count > 0)
                    {
                        incompleteReasons.Add("已保留 " + result.Outputs.Count + " 项结果。");
                    }
                    // The parameter window becomes the owner when it is visible, so the warning is
                    // parented to it rather than to the panel.
                    Window owner = parameterWindow != null && parameterWindow.IsVisible
                        ? parameterWindow : this;
                    // Distinct drops repeated lines, for example an error that is also listed
                    // among the warnings.
                    MessageBox.Show(owner,
                        string.Join("\n", incompleteReasons.Distinct().ToArray()),
                        "PDF 工作台 · 处理未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            if (!TryPrepareResultAutomaticClose(result))
            {
                // Keep the panel and generated results available if the newest
                // location could not be revealed or requires an explicit choice.
                return true;
            }
            allowClose = true;
            Close();
            return true;
            }
            finally
            {
                compactOperationFinishing = false;
            }
        }

        private bool TryPrepareResultAutomaticClose(QuickResult result)
        {
            // Connects the static decision to the real file system, to session.OpenResult with the
            // output path, and to KeepCompactResultsAvailable for the fallback message.
            return PrepareAutomaticResultClose(result, System.IO.File.Exists,
                output => session.OpenResult(output.Path, true),
                message => KeepCompactResultsAvailable(result, message));
        }

        /// <summary>
        /// Returns false after calling keepResults when any output is temporary, when reveal
        /// throws, or when non-temporary, non-skipped outputs exist but none can be revealed.
        /// Otherwise it returns true. Example: outputs [skipped, A missing on disk] find nothing to
        /// reveal, and A still counts, so the result is false with the moved message. Outputs
        /// [skipped] alone return true.
        /// </summary>
        internal static bool PrepareAutomaticResultClose(QuickResult result,
            Func<string, bool> exists, Action<QuickOutput> reveal, Action<string> keepResults)
        {
            if (reveal == null)
            {
                throw new ArgumentNullException("reveal");
            }
            if (keepResults == null)
            {
                throw new ArgumentNullException("keepResults");
            }
            // The temporary check runs before any reveal, so nothing is opened while any output
            // has not reached its target. The error is appended on its own line when present.
            if (result != null && result.Outputs != null
                && result.Outputs.Any(item => item != null
                    && (item.Temporary || string.Equals(item.Status, "temporary", StringComparison.OrdinalIgnoreCase))))
            {
                // Quick mode prepares explicit targets; do not imply temporary
                // results will be open at a moved or named future location.
                keepResults("部分结果尚未保存到目标位置。请通过“定位结果”或“复制文件”取回已完成文件。"
                    + (string.IsNullOrWhiteSpace(result.Error) ? "" : Environment.NewLine + result.Error));
                return false;
            }
            QuickOutput output = FirstCompactRevealOutput(result, exists);
            if (output != null)
            {
                try
                {
                    reveal(output);
                }
                catch (Exception ex)
                {
                    // Only the base exception's message is shown, without any wrapper exception's
                    // text.
                    keepResults("结果已生成，但未能自动定位："
                        + ex.GetBaseException().Message);
                    return false;
                }
            }
            else if (result != null && result.Outputs != null
                && result.Outputs.Any(item => item != null && !item.Temporary
                    && !string.Equals(item.Status, "skipped", StringComparison.OrdinalIgnoreCase)))
            {
                keepResults("结果文件已移动、删除或路径暂不可用，未能自动定位。请查看结果明细。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first output, in list order, that is non-null, not temporary by flag or
        /// status, not skipped, has a rooted path, and exists according to the callback. A null
        /// result, null outputs or a null callback give null.
        /// </summary>
        internal static QuickOutput FirstCompactRevealOutput(QuickResult result, Func<string, bool> exists)
        {
            if (result == null || result.Outputs == null || exists == null)
            {
                return null;
            }
            foreach (QuickOutput output in result.Outputs)
            {
                if (output == null || output.Temporary
                    || string.Equals(output.Status, "temporary", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(output.Status, "skipped", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(output.Path))
                {
                    // A skipped file keeps its possibly selection-dependent
                    // original path, so never auto-open that source file.
                    continue;
                }
                try
                {
                    // Relative paths are skipped before GetFullPath, which would otherwise resolve
                    // them against the process's current directory.
                    if (!System.IO.Path.IsPathRooted(output.Path))
                    {
                        continue;
                    }
                    string full = System.IO.Path.GetFullPath(output.Path);
                    if (!exists(full))
                    {
                        // A failed, moved, or deleted item must not disable
                        // revelation for a later output which did complete.
                        continue;
                    }
                    // Exceptions from GetFullPath or the exists callback for one entry are
                    // swallowed in the catches below, so the search continues with the next
                    // output.
                    return output;
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (System.IO.IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return null;
        }

        private void KeepCompactResultsAvailable(QuickResult result, string message)
        {
            // Clears every dismissal and close flag so the foreground checks cannot close the
            // panel while the results are kept. resultInteraction is then set.
            compactDismissRequested = compactOutsideDismissed = closeAfterCancel = allowClose = false;
            resultInteraction = true;
            // If the full panel cannot be shown, only the message is displayed and the result
            // buttons are not set up.
            if (!EnsureFullPanelForAdvancedAction(false))
            {
                ShowMessage(message, true);
                return;
            }
            HideParameters();
            RefreshFiles(SelectedPaths());
            ShowResultButtons(result);
            ShowMessage(message, true);
            // The warnings are shown one per line in the hint, which collapses when there are none
            // or the result is null.
            hint.Text = result != null && result.Warnings != null
                ? string.Join(Environment.NewLine, result.Warnings.ToArray()) : "";
            hint.ToolTip = hint.Text;
            hint.Visibility = hint.Text.Length == 0
                ? Visibility.Collapsed : Visibility.Visible;
            Activate();
        }

        /// <summary>
        /// Keys are handled in this order: ignored outside compact mode or when already handled,
        /// left to text boxes in the markdown workspace, swallowed during a drag, then Escape,
        /// Ctrl+K and a set of blocked shortcuts.
        /// </summary>
        private void OnCompactPanelKeyDown(object sender, KeyEventArgs args)
        {
            if (!compactMode || args.Handled)
            {
                return;
            }
            if (markdownWorkspaceActive && Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase)
            {
                return;
            }
            // Once WPF starts dragging, this panel is no longer the reliable
            // drag/drop target. Swallow every key until the drag completes so
            // selection or focus changes cannot make the completion impossible
            // and leave an invisible modal operation blocking the panel.
            if (compactOperationDragging)
            {
                args.Handled = true;
                return;
            }
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                RequestCompactDismissal();
                return;
            }
            // Modifiers must be exactly Control, so Ctrl+Shift+K does not refresh the panel.
            if (Keyboard.Modifiers == ModifierKeys.Control && args.Key == Key.K)
            {
                args.Handled = true;
                RefreshCompactPanel();
                return;
            }
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
            // so both properties are checked for the arrows.
            if (args.Key == Key.Delete
                || (Keyboard.Modifiers == ModifierKeys.Control
                    && (args.Key == Key.A || args.Key == Key.Z))
                || (Keyboard.Modifiers == ModifierKeys.Alt
                    && (args.SystemKey == Key.Up
                        || args.SystemKey == Key.Down
                        || args.Key == Key.Up
                        || args.Key == Key.Down)))
            {
                // 快捷面板中的全局快捷键不会真的修改列表，但会让下一次
                // 重绘丢失用户刚建立的上下文；一律吞掉，避免误选或误排序。
                args.Handled = true;
            }
        }

        /// <summary>
        /// Deactivation is debounced. Stop followed by Start restarts the 120 ms interval on each
        /// deactivation, and the timer is created and wired only once.
        /// </summary>
        private void OnCompactPanelDeactivated(object sender, EventArgs args)
        {
            if (!compactMode || changingPanelMode || closed || closingWindows)
            {
                return;
            }
            if (compactDismissTimer == null)
            {
                compactDismissTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(120)
                };
                compactDismissTimer.Tick += (timerSender, tickArgs) =>
                {
                    // The tick stops the timer so it acts once. If the window has become active
                    // again in the meantime, no check is made.
                    compactDismissTimer.Stop();
                    if (!compactMode || changingPanelMode || IsActive || closed || closingWindows)
                    {
                        return;
                    }
                    CheckCompactForeground();
                };
            }
            compactDismissTimer.Stop();
            compactDismissTimer.Start();
        }

        /// <summary>
        /// The 180 ms polling runs only while applied compact mode is open. In every other state an
        /// existing timer is stopped, and the handler is attached only when the timer is first
        /// created.
        /// </summary>
        private void UpdateCompactForegroundWatch()
        {
            if (!compactMode || !panelModeApplied || closed || closingWindows)
            {
                if (compactForegroundWatch != null)
                {
                    compactForegroundWatch.Stop();
                }
                return;
            }
            if (compactForegroundWatch == null)
            {
                compactForegroundWatch = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                compactForegroundWatch.Tick += (timerSender, tickArgs) => CheckCompactForeground();
            }
            compactForegroundWatch.Start();
        }

        /// <summary>
        /// Dismiss the compact panel when the real foreground remains outside
        /// this process after it has been seen.
        /// </summary>
        private void CheckCompactForeground()
        {
            // Skips while a finishing operation shows its message box or a drag is in progress,
            // since both legitimately move the foreground away.
            if (!compactMode || !panelModeApplied || changingPanelMode || closed || closingWindows
                || compactOperationFinishing || compactOperationDragging)
            {
                return;
            }
            // Resetting the seen flag means the foreground must return to this process again
            // before an outside click can dismiss the panel.
            if (HasCompactBusinessWindow())
            {
                // 工作台、设置或 PDF 编辑器是用户主动打开的业务上下文；不要
                // 因为快捷面板先失活而中断它们。关闭后再重新开始外部点击观察。
                compactForegroundSeen = false;
                compactOutsideDismissed = false;
                return;
            }
            // A pending dismissal completes only when not busy. While busy it stays set and is
            // retried on a later tick.
            if (compactDismissRequested && !busy)
            {
                compactDismissRequested = false;
                Close();
                return;
            }
            if (IsActive)
            {
                compactForegroundSeen = true;
                compactOutsideDismissed = false;
                return;
            }
            IntPtr foreground = PanelNativeGetForegroundWindow();
            uint foregroundProcessId;
            // A zero foreground handle, or a zero return from the thread and process lookup,
            // leaves every flag unchanged for this tick.
            if (foreground == IntPtr.Zero
                || PanelNativeGetWindowThreadProcessId(foreground, out foregroundProcessId) == 0)
            {
                return;
            }
            if (foregroundProcessId == compactProcessId)
            {
                compactForegroundSeen = true;
                compactOutsideDismissed = false;
                return;
            }
            // The 0x8000 test checks the high bit of the returned state. The drop grace time set
            // by OnCompactFilesDrop also defers dismissal.
            if ((PanelNativeGetAsyncKeyState(0x01) & 0x8000) != 0
                || DateTime.UtcNow < compactDropGraceUntil)
            {
                // Wait for the mouse button to release so a press can still
                // complete an intended drop into the transparent window.
                return;
            }
            // Dismissal needs the foreground to have been seen inside first, so a panel that never
            // became foreground is not closed by outside activity. The latch means only one
            // request is made until the foreground comes back.
            if (compactForegroundSeen && !compactOutsideDismissed)
            {
                compactOutsideDismissed = true;
                RequestCompactDismissal();
            }
        }

        /// <summary>
        /// Returns true when a category manager is open, any owned window is visible, or another
        /// visible window runs on this dispatcher. It is also true when this window is disabled,
        /// the thread is in a modal loop, or the native handle reports disabled. A zero handle
        /// makes that last test false.
        /// </summary>
        private bool HasCompactBusinessWindow()
        {
            if (HasOpenCategoryManager)
            {
                return true;
            }
            if (OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
            {
                return true;
            }
            Application application = Application.Current;
            if (application != null && application.Windows.Cast<Window>().Any(window =>
                    !object.ReferenceEquals(window, this)
                    && window.Dispatcher == Dispatcher
                    && window.IsVisible))
            {
                // Category managers are top-level windows, not necessarily
                // owned by this transparent panel.
                return true;
            }
            if (!IsEnabled || System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                return true;
            }
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            return handle != IntPtr.Zero && !PanelNativeIsWindowEnabled(handle);
        }
    }
}
