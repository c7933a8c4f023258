/*
 * Turns launch commands into a settings view or a compact or full panel, runs drag-and-drop of
 * compact-panel operations to add, reorder or remove global favorites, polls the deferred like
 * entry, and checks page sizes and paper labels for page drafts. A drag starts in
 * AttachCompactOperationDrag: mouse down on the action button arms the row, and moving past the
 * system drag distance calls BeginCompactOperationDrag. That method sets the shared drag fields
 * and runs the blocking DoDragDrop, then resets everything in its finally block. Each drop target
 * accepts data only after ReadCompactOperationDragIdentity matches it to the current drag.
 * Favorite changes set compactFavoritesChangedByDrop, so the presentation is refreshed once, after
 * the drag ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace PdfWorkbench
{
	public sealed partial class QuickWindow : Window
	{
		/// <summary>
		/// Schedules the startup command for after the first render, at Background priority, so it
		/// runs once layout is done; initialLaunchCommandScheduled keeps it to one run. An empty
		/// parsed command schedules nothing.
		/// </summary>
		void InitializeLaunchCommands()
		{
			string command = QuickSession.ParseStartupCommand(session.StartupCommand);
			if (command.Length == 0) return;
			bool initialCompact = command == "compact";
			// True when the window already opened in the requested mode: for "compact", with
			// panelModeApplied set and IsCompactMode true, the command only has to be remembered,
			// not applied again.
			bool initialModeApplied = (initialCompact || command == "full") && panelModeApplied && IsCompactMode == initialCompact;
			ContentRendered += delegate {
				if (initialLaunchCommandScheduled) return;
				initialLaunchCommandScheduled = true;
				Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate {
					if (closed || closingWindows) return;
					if (initialModeApplied) {
						// The mode is checked again because it may have changed before this
						// callback ran; it is stored only if it still matches.
						if (IsCompactMode == initialCompact) RememberLaunchPanelMode(initialCompact);
						return;
					}
					ApplyLaunchCommand(command);
				}));
			};
		}

		/// <summary>
		/// Every failure of the core step becomes a message, unless the window is closing or
		/// already closed.
		/// </summary>
		void ApplyLaunchCommand(string command)
		{
			try { ApplyLaunchCommandCore(command); }
		catch (Exception error) { if (!closed && !closingWindows) ShowMessage("未能打开所选界面：" + error.GetBaseException().Message, true); }
		}

		/// <summary>
		/// The command is parsed again because callers can pass raw text. While busy or disabled it
		/// goes to ApplyRepeatedLaunch with no arguments. "settings" clears busy and opens
		/// settings; "compact" selects compact mode, and any other non-empty command selects full
		/// mode.
		/// </summary>
		void ApplyLaunchCommandCore(string command)
		{
			command = QuickSession.ParseStartupCommand(command);
			if (command.Length == 0 || closed || closingWindows) return;
			if (busy || !IsEnabled) { ApplyRepeatedLaunch(new string[0], command); return; }
			StopAutoClose(true);
			if (command == "settings") { SetBusy(false); ShowSettings(); return; }
			bool compact = command == "compact";
			// The mode is saved before the panel switches, so a failed save leaves the panel as it
			// was.
			if (!RememberLaunchPanelMode(compact)) return;
			if (IsCompactMode != compact) ApplyPanelMode(compact, true);
			// Layout is updated before positioning, so the position uses the size of the new mode.
			UpdateLayout();
			PositionForInvocation();
			RestoreWorkbenchVisibility(false);
		}

		/// <summary>
		/// Returns true when the mode is already stored (nothing is saved) or when the save
		/// succeeds. On a failed save the previous value is put back in memory, so the settings
		/// still match what is on disk, and false is returned.
		/// </summary>
		bool RememberLaunchPanelMode(bool compact)
		{
			string mode = compact ? "compact" : "full";
			string previous = session.Settings.LastPanelMode;
			if (string.Equals(previous, mode, StringComparison.Ordinal)) return true;
			try {
				session.Settings.LastPanelMode = mode;
				session.SaveSettings();
			} catch (Exception error) {
				session.Settings.LastPanelMode = previous;
				ShowMessage("面板模式未保存：" + error.GetBaseException().Message, true);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compact mode hides the caption tools and shows the library button instead. The button is
		/// enabled only when not busy and startup is ready. The null checks cover controls that
		/// have not been built.
		/// </summary>
		void UpdateCompactHeaderActions()
		{
			bool compact = IsCompactMode;
			if (workbenchCaptionTools != null) workbenchCaptionTools.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
			if (compactLibraryButton != null) {
				compactLibraryButton.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
				compactLibraryButton.IsEnabled = !busy && startupReady;
			}
		}

		/// <summary>
		/// Switches to the full panel first and gives up if that fails. It then resets the category
		/// to all, the scroll position and the search text before it shows the library.
		/// </summary>
		void OpenCompactOperationLibrary()
		{
			if (busy || closed) return;
			if (!EnsureFullPanelForAdvancedAction(true)) return;
			libraryCategory = "全部";
			libraryResetScroll = true;
			if (librarySearch != null) librarySearch.Clear();
			ShowOperationLibrary();
		}

		/// <summary>
		/// Clicks are refused during a drag and until compactSuppressInvokeUntil has passed. That
		/// time is one second ahead while dragging and 200 ms ahead after a drag, so the mouse-up
		/// of a drop does not also run the operation. InputReason must return an empty string.
		/// </summary>
		bool CanInvokeCompactOperation(Op op)
		{
			return !compactOperationDragging && DateTime.UtcNow >= compactSuppressInvokeUntil && !closed && !closingWindows && !busy && InputReason(op).Length == 0;
		}

		bool CanOpenCompactParameters(Op op)
		{
			// Unlike invoking, this does not look at InputReason, but it excludes pageManager and
			// recycled operations.
			return op != null && op.Key != "pageManager" && !compactOperationDragging && DateTime.UtcNow >= compactSuppressInvokeUntil && !closed && !closingWindows && !busy && !IsOperationRecycled(OperationIdentity(op));
		}

		/// <summary>
		/// Each area is added to compactFavoriteDropAreas, so feedback clearing resets its border
		/// and the blank-area hit test counts it as not blank. The bottom padding shrinks when
		/// favorite rows follow.
		/// </summary>
		FrameworkElement BuildCompactFavoriteDropArea(bool empty, Panel content)
		{
			Border area = new Border {
				Padding = new Thickness(6, 4, 6, content == null ? 4 : 2),
				Margin = new Thickness(0, 0, 0, 4),
				CornerRadius = new CornerRadius(6),
				BorderThickness = new Thickness(1),
				AllowDrop = true,
				ToolTip = "把其他功能拖到这里加入全局收藏；拖到收藏项两侧可调整顺序。"
			};
			area.SetResourceReference(Border.BorderBrushProperty, "Q.LineSoft");
			area.SetResourceReference(Border.BackgroundProperty, "Q.Card");
			compactFavoriteDropAreas.Add(area);
			StackPanel layout = new StackPanel();
			area.Child = layout;
			DockPanel header = new DockPanel { LastChildFill = true, Margin = new Thickness(1, 0, 0, content == null ? 0 : 3) };
			TextBlock copy = Text(empty ? "拖入功能添加" : "拖入添加 · 拖动排序", 11, false);
			Muted(copy); copy.VerticalAlignment = VerticalAlignment.Center; copy.Margin = new Thickness(10, 0, 0, 0);
			// The hint text is docked right and added before the label, so the label, as the last
			// child, fills the remaining width.
			DockPanel.SetDock(copy, Dock.Right); header.Children.Add(copy);
			TextBlock label = Text("收藏", 12, true); Muted(label); label.VerticalAlignment = VerticalAlignment.Center;
			header.Children.Add(label);
			layout.Children.Add(header);
			if (content != null) layout.Children.Add(content);
			// Drags this window did not start give a null identity and are left unhandled.
			// Otherwise all feedback is cleared and only this area is highlighted.
			area.DragOver += delegate (object sender, DragEventArgs args) {
				string identity = ReadCompactOperationDragIdentity(args.Data);
				if (identity == null) return;
				args.Handled = true;
				bool active = !busy && !closed && !closingWindows;
				args.Effects = active ? CompactFavoriteDropEffect(identity) : DragDropEffects.None;
				ClearCompactFavoriteDropFeedback();
				if (active) area.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
			};
			area.DragLeave += delegate { area.SetResourceReference(Border.BorderBrushProperty, "Q.LineSoft"); };
			area.Drop += delegate (object sender, DragEventArgs args) {
				string identity = ReadCompactOperationDragIdentity(args.Data);
				if (identity == null) return;
				args.Handled = true;
				ClearCompactFavoriteDropFeedback();
				// A drop on the area itself has no anchor, so StoreCompactFavoriteDrop passes
				// false for reordering. If the store fails the effect is None, so the drag source
				// sees no change.
				args.Effects = StoreCompactFavoriteDrop(identity, null, true) ? CompactFavoriteDropEffect(identity) : DragDropEffects.None;
			};
			return area;
		}

		/// <summary>
		/// Registers the row as a drag source. A favorite row also becomes a reorder target with an
		/// insertion marker.
		/// </summary>
		void AttachCompactOperationDrag(Grid line, Button action, Op op, bool favorite)
		{
			if (op == null) return;
			// A variant entry drags its base operation: for a variant with Key "x", the first item
			// of AllOperations with Key "x" is used. If no such item exists, nothing is attached.
			Op dragOperation = op.Variant == null ? op : AllOperations().FirstOrDefault(item => item.Key == op.Key);
			if (dragOperation == null) return;
			string identity = OperationIdentity(dragOperation);
			string dragDescription = op.Variant != null ? "拖入收藏将收藏原功能“" + dragOperation.Label + "”，使用其默认参数。" : favorite ? "拖动可调整全局收藏顺序；拖到面板空白处放开可取消收藏。" : "拖动到收藏栏可加入全局收藏。";
			action.ToolTip = Convert.ToString(action.ToolTip) + "\n" + dragDescription;
			compactOperationDropRows.Add(line);
			line.Background = Brushes.Transparent;
			// The row is armed only when the press falls inside the action button and not on
			// another button in the row. The press point is recorded. A disabled action button
			// gets mouse capture on the row, so move events keep arriving.
			line.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs args) {
				if (!compactMode || busy || closed || closingWindows || compactOperationDragging) return;
				// Presses on other buttons in the row are left to their own clicks.
				foreach (Button control in line.Children.OfType<Button>().Where(button => !ReferenceEquals(button, action))) {
					Point point = args.GetPosition(control);
					if (point.X >= 0 && point.Y >= 0 && point.X <= control.ActualWidth && point.Y <= control.ActualHeight) return;
				}
				Point actionPoint = args.GetPosition(action);
				if (actionPoint.X < 0 || actionPoint.Y < 0 || actionPoint.X > action.ActualWidth || actionPoint.Y > action.ActualHeight) return;
				StopAutoClose(true);
				compactArmedDragSource = line;
				compactArmedDragOperation = dragOperation;
				compactArmedDragPoint = args.GetPosition(line);
				if (!action.IsEnabled) line.CaptureMouse();
			};
			line.PreviewMouseLeftButtonUp += delegate { if (!compactOperationDragging) ResetCompactOperationDragArm(); };
			line.PreviewMouseMove += delegate (object sender, MouseEventArgs args) {
				// Only the armed row and operation go on. A released button disarms. A drag starts
				// once the pointer moves past the system minimum on either axis: with thresholds
				// of 4, a move of (3,3) stays armed and (5,0) starts the drag.
				if (!ReferenceEquals(compactArmedDragSource, line) || !ReferenceEquals(compactArmedDragOperation, dragOperation) || compactOperationDragging) return;
				if (args.LeftButton != MouseButtonState.Pressed) {
					ResetCompactOperationDragArm();
					return;
				}
				Point point = args.GetPosition(line);
				if (Math.Abs(point.X - compactArmedDragPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
					Math.Abs(point.Y - compactArmedDragPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
				// The move is marked handled before the blocking drag call, so the row does not
				// process it further.
				args.Handled = true;
				BeginCompactOperationDrag(line, dragOperation, favorite);
			};
			if (!favorite) return;
			// 可见插入线覆盖整行高度，避免目标位置只集中在功能名区域。
			Border marker = new Border { IsHitTestVisible = false, Visibility = Visibility.Collapsed, Margin = new Thickness(-2, 0, -2, 0) };
			marker.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
			// The marker spans every column, with at least one, so the insertion line covers the
			// whole row height.
			Grid.SetColumnSpan(marker, Math.Max(1, line.ColumnDefinitions.Count));
			line.Children.Add(marker);
			compactFavoriteDropMarkers.Add(marker);
			line.AllowDrop = true;
			line.DragOver += delegate (object sender, DragEventArgs args) {
				string draggingIdentity = ReadCompactOperationDragIdentity(args.Data);
				if (draggingIdentity == null) return;
				args.Handled = true;
				ClearCompactFavoriteDropFeedback();
				bool active = !busy && !closed && !closingWindows;
				args.Effects = active ? CompactFavoriteDropEffect(draggingIdentity) : DragDropEffects.None;
				if (!active) return;
				// A non-favorite item that is already a global favorite gets no marker, and
				// neither does a drag over its own row. The pointer's half of the row picks the
				// marker side: the right half means insert after.
				bool blocksReorder = !compactDraggingWasFavorite && FavoriteKeys(workbenchPreferences, "global").Contains(draggingIdentity, StringComparer.Ordinal);
				if (blocksReorder || draggingIdentity == identity) return;
				bool after = args.GetPosition(line).X >= line.ActualWidth / 2;
				marker.BorderThickness = after ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);
				marker.Visibility = Visibility.Visible;
			};
			line.DragLeave += delegate { marker.Visibility = Visibility.Collapsed; };
			line.Drop += delegate (object sender, DragEventArgs args) {
				string draggingIdentity = ReadCompactOperationDragIdentity(args.Data);
				if (draggingIdentity == null) return;
				args.Handled = true;
				ClearCompactFavoriteDropFeedback();
				// This row's identity is the anchor, and the same half-width test decides before
				// or after.
				args.Effects = StoreCompactFavoriteDrop(draggingIdentity, identity, args.GetPosition(line).X >= line.ActualWidth / 2) ? CompactFavoriteDropEffect(draggingIdentity) : DragDropEffects.None;
			};
		}

		/// <summary>
		/// Variant operations are refused and disarmed. DoDragDrop blocks until the drop or cancel,
		/// so the finally block runs after the drag has fully ended. It resets the shared fields,
		/// shortens the suppression windows to 200 ms for invoking and 500 ms for drop grace,
		/// clears both dismiss flags, and refreshes once if a drop changed favorites.
		/// </summary>
		void BeginCompactOperationDrag(FrameworkElement source, Op op, bool favorite)
		{
			if (busy || closed || closingWindows || op == null || op.Variant != null) { ResetCompactOperationDragArm(); return; }
			compactOperationDragging = true;
			compactFavoritesChangedByDrop = false;
			compactDraggingWasFavorite = favorite;
			compactDraggingOperationIdentity = OperationIdentity(op);
			compactSuppressInvokeUntil = DateTime.UtcNow.AddSeconds(1);
			compactDropGraceUntil = DateTime.UtcNow.AddSeconds(1);
			// Leaving the root hides the removal hint. The handler is removed in finally, so it
			// never builds up across drags.
			DragEventHandler dragLeft = delegate { HideCompactFavoriteRemovalHint(); };
			mainRoot.DragLeave += dragLeft;
			try {
				// Releases any capture the row took while armed, before the drag loop starts.
				Mouse.Capture(null);
				// The payload pairs this window's token with the identity. Readers compare both
				// with the current fields, so stale or foreign data is rejected.
				DataObject data = new DataObject(CompactOperationDragFormat, new[] { compactOperationDragToken, compactDraggingOperationIdentity });
				string order = source.GetValue(OperationOrderKeyProperty) as string;
				// The order key is added only when the source element carries one.
				if (!String.IsNullOrEmpty(order)) data.SetData(OperationOrderDragFormat, order);
				DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);
			} catch (Exception error) {
				ShowMessage("功能拖动未完成：" + error.GetBaseException().Message, true);
			} finally {
				mainRoot.DragLeave -= dragLeft;
				compactOperationDragging = false;
				compactDraggingOperationIdentity = null;
				compactDraggingWasFavorite = false;
				compactSuppressInvokeUntil = DateTime.UtcNow.AddMilliseconds(200);
				compactDropGraceUntil = DateTime.UtcNow.AddMilliseconds(500);
				compactOutsideDismissed = compactDismissRequested = false;
				ResetCompactOperationDragArm();
				ClearCompactFavoriteDropFeedback();
				if (compactFavoritesChangedByDrop && !closed && !closingWindows) RefreshActionPresentation();
				compactFavoritesChangedByDrop = false;
			}
		}

		/// <summary>
		/// Returns the identity only while a drag is running and the payload is exactly two strings
		/// that match the current token and identity; otherwise it returns null. Automatic format
		/// conversion is turned off.
		/// </summary>
		string ReadCompactOperationDragIdentity(IDataObject data)
		{
			if (!compactOperationDragging || data == null || !data.GetDataPresent(CompactOperationDragFormat, false)) return null;
			string[] payload = data.GetData(CompactOperationDragFormat, false) as string[];
			if (payload == null || payload.Length != 2 || payload[0] != compactOperationDragToken || payload[1] != compactDraggingOperationIdentity) return null;
			return payload[1];
		}

		/// <summary>
		/// A drag that starts from a favorite shows Move; any other drag shows Copy.
		/// </summary>
		DragDropEffects CompactFavoriteDropEffect(string identity)
		{
			return compactDraggingWasFavorite ? DragDropEffects.Move : DragDropEffects.Copy;
		}

		/// <summary>
		/// Reordering is requested only when the drag came from a favorite and an anchor row
		/// exists. An allowed store marks favorites as changed for the refresh at drag end,
		/// whatever success returns.
		/// </summary>
		bool StoreCompactFavoriteDrop(string identity, string anchor, bool after)
		{
			bool allowed;
			bool success = StoreWorkbenchFavoriteDrop(identity, anchor, after, compactDraggingWasFavorite && !String.IsNullOrEmpty(anchor), out allowed);
			if (allowed) compactFavoritesChangedByDrop = true;
			return success;
		}

		/// <summary>
		/// Over blank space the default effect is None. Move and the floating hint appear only
		/// where a favorite may be removed.
		/// </summary>
		void OnCompactFavoriteBlankDragOver(object sender, DragEventArgs args)
		{
			string identity = ReadCompactOperationDragIdentity(args.Data);
			if (identity == null) return;
			args.Effects = DragDropEffects.None;
			args.Handled = true;
			ClearCompactFavoriteDropFeedback();
			if (!CanRemoveCompactFavoriteAt(identity, args.GetPosition(mainRoot))) return;
			args.Effects = DragDropEffects.Move;
			ShowCompactFavoriteRemovalHint(args.GetPosition(mainRoot));
		}

		/// <summary>
		/// Removal runs inside UpdateWorkbenchPreferences. If the identity is no longer in the
		/// global list, the throw stops the change from being stored and a message is shown, and
		/// the effect stays None.
		/// </summary>
		void OnCompactFavoriteBlankDrop(object sender, DragEventArgs args)
		{
			string identity = ReadCompactOperationDragIdentity(args.Data);
			if (identity == null) return;
			args.Effects = DragDropEffects.None;
			args.Handled = true;
			ClearCompactFavoriteDropFeedback();
			if (!CanRemoveCompactFavoriteAt(identity, args.GetPosition(mainRoot))) return;
			try {
				UpdateWorkbenchPreferences(preferences => {
					List<string> keys = FavoriteKeys(preferences, "global");
					if (!keys.Remove(identity)) throw new InvalidOperationException("收藏已由另一窗口修改，请刷新后重试。");
					StoreFavoriteKeys(preferences, "global", keys);
				});
				compactFavoritesChangedByDrop = true;
				args.Effects = DragDropEffects.Move;
			} catch (Exception error) {
				ShowMessage("取消收藏未保存：" + error.GetBaseException().Message, true);
			}
		}

		/// <summary>
		/// Requires a drag that started from a favorite, compact mode, the identity in the current
		/// global favorites, and a point inside the root (right and bottom edges excluded). It
		/// walks up from the topmost hit. Rows, drop areas, controls other than ScrollViewer,
		/// images, viewboxes and shapes count as not blank; a TextBlock counts only over its text.
		/// Reaching mainRoot means blank.
		/// </summary>
		bool CanRemoveCompactFavoriteAt(string identity, Point point)
		{
			if (!compactDraggingWasFavorite || busy || closed || closingWindows || !compactMode || !FavoriteKeys(workbenchPreferences, "global").Contains(identity, StringComparer.Ordinal) || point.X < 0 || point.Y < 0 || point.X >= mainRoot.ActualWidth || point.Y >= mainRoot.ActualHeight) return false;
			DependencyObject hit = null;
			// The filter skips the hint so it cannot cover what lies beneath; the first hit ends
			// the test.
			VisualTreeHelper.HitTest(mainRoot, visual => ReferenceEquals(visual, compactFavoriteRemovalHint) ? HitTestFilterBehavior.ContinueSkipSelfAndChildren : HitTestFilterBehavior.Continue,
				result => { hit = result.VisualHit; return HitTestResultBehavior.Stop; }, new PointHitTestParameters(point));
			if (hit == null) return false;
			for (DependencyObject current = hit; current != null; current = VisualTreeHelper.GetParent(current)) {
				// 收藏行和行内按钮不是空白；文本只有命中文字本身时才不是空白。
				if (compactOperationDropRows.Contains(current) || compactFavoriteDropAreas.Any(area => ReferenceEquals(area, current))) return false;
				if (current is Control && !(current is ScrollViewer)) return false;
				if (current is Image || current is Viewbox || current is Shape) return false;
				TextBlock text = current as TextBlock;
				if (text != null && CompactPointIsOnText(text, point)) return false;
				if (ReferenceEquals(current, mainRoot)) return true;
			}
			return false;
		}

		/// <summary>
		/// Estimates the text extent from DesiredSize minus margins, capped at ActualWidth and
		/// ActualHeight, and placed by TextAlignment. With ActualWidth 200, desired width 80, no
		/// margins and centre alignment, the text spans x 60 to 140.
		/// </summary>
		bool CompactPointIsOnText(TextBlock text, Point rootPoint)
		{
			Point point = mainRoot.TranslatePoint(rootPoint, text);
			double width = Math.Min(text.ActualWidth, Math.Max(0, text.DesiredSize.Width - text.Margin.Left - text.Margin.Right));
			double height = Math.Min(text.ActualHeight, Math.Max(0, text.DesiredSize.Height - text.Margin.Top - text.Margin.Bottom));
			double left = text.TextAlignment == TextAlignment.Right ? text.ActualWidth - width : text.TextAlignment == TextAlignment.Center ? (text.ActualWidth - width) / 2 : 0;
			return point.X >= left && point.X <= left + width && point.Y >= 0 && point.Y <= height;
		}

		/// <summary>
		/// The hint is built once and added to mainRoot across all rows and columns, on top and not
		/// hit-testable. It sits 14 and 16 units from the pointer, clamped to 4 from the edges:
		/// with a root 300 wide, a hint 100 wide and point.X 250, left = max(4, min(264, 196)) =
		/// 196.
		/// </summary>
		void ShowCompactFavoriteRemovalHint(Point point)
		{
			if (compactFavoriteRemovalHint == null) {
				TextBlock label = Text("放开取消收藏", 12, false);
				compactFavoriteRemovalHint = new Border {
					Child = label, Padding = new Thickness(9, 5, 9, 5), BorderThickness = new Thickness(1),
					CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Left,
					VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed
				};
				compactFavoriteRemovalHint.SetResourceReference(Border.BackgroundProperty, "Q.Card");
				compactFavoriteRemovalHint.SetResourceReference(Border.BorderBrushProperty, "Q.Accent");
				Panel.SetZIndex(compactFavoriteRemovalHint, Int32.MaxValue);
				Grid.SetRowSpan(compactFavoriteRemovalHint, Math.Max(1, mainRoot.RowDefinitions.Count));
				Grid.SetColumnSpan(compactFavoriteRemovalHint, Math.Max(1, mainRoot.ColumnDefinitions.Count));
				mainRoot.Children.Add(compactFavoriteRemovalHint);
			}
			compactFavoriteRemovalHint.Visibility = Visibility.Visible;
			// It is measured here because DesiredSize has no value until the first layout pass
			// after it is shown.
			compactFavoriteRemovalHint.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
			Size size = compactFavoriteRemovalHint.DesiredSize;
			double left = Math.Max(4, Math.Min(point.X + 14, mainRoot.ActualWidth - size.Width - 4));
			double top = Math.Max(4, Math.Min(point.Y + 16, mainRoot.ActualHeight - size.Height - 4));
			compactFavoriteRemovalHint.RenderTransform = new TranslateTransform(left, top);
		}

		void HideCompactFavoriteRemovalHint()
		{
			if (compactFavoriteRemovalHint != null) compactFavoriteRemovalHint.Visibility = Visibility.Collapsed;
		}

		void ResetCompactOperationDragArm()
		{
			// Releases mouse capture only when the armed row holds it.
			if (compactArmedDragSource != null && Mouse.Captured == compactArmedDragSource) Mouse.Capture(null);
			compactArmedDragSource = null;
			compactArmedDragOperation = null;
		}

		/// <summary>
		/// With forgetTargets, the three registries are also emptied, so later feedback and hit
		/// tests no longer touch those elements.
		/// </summary>
		void ClearCompactFavoriteDropFeedback(bool forgetTargets = false)
		{
			HideCompactFavoriteRemovalHint();
			foreach (Border marker in compactFavoriteDropMarkers) marker.Visibility = Visibility.Collapsed;
			foreach (Border area in compactFavoriteDropAreas) area.SetResourceReference(Border.BorderBrushProperty, "Q.LineSoft");
			if (forgetTargets) { compactFavoriteDropMarkers.Clear(); compactFavoriteDropAreas.Clear(); compactOperationDropRows.Clear(); }
		}

		/// <summary>
		/// After the first render, a 120 ms timer tries to start the like entry and skips ticks
		/// while the session reports a start in progress. Success stops the timer and refreshes the
		/// entry. A failure while the like entry is unavailable stops it and marks the entry,
		/// passing whether the 30 s deadline has passed. A failure while it is available leaves the
		/// timer running. The timer stops when the window closes.
		/// </summary>
		void InitializeDeferredLikeEntry()
		{
			if (!session.LikeInitializationPending) return;
			ContentRendered += delegate {
				if (likeInitializationStarted || closed) return;
				likeInitializationStarted = true;
				likeInitializationDeadline = DateTime.UtcNow.AddSeconds(30);
				likeInitializationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
				likeInitializationTimer.Tick += async delegate {
					if (closed || session.LikeInitializationActive) return;
					if (!session.LikeAvailable && DateTime.UtcNow >= likeInitializationDeadline) {
						likeInitializationTimer.Stop();
						MarkLikeEntryUnavailable(true);
						return;
					}
					QuickLaunchReply result = await session.InitializeDeferredLikeEntryAsync();
					// The window may have closed during the await, so it is checked again.
					if (closed) return;
					if (result.Ok) {
						likeInitializationTimer.Stop();
						RefreshDeferredLikeEntry();
					} else if (!session.LikeAvailable) {
						likeInitializationTimer.Stop();
						MarkLikeEntryUnavailable(DateTime.UtcNow >= likeInitializationDeadline);
						if (!String.IsNullOrEmpty(result.Error)) System.Diagnostics.Debug.WriteLine("内置点赞入口暂不可用，其他功能不受影响：" + result.Error);
					}
				};
				likeInitializationTimer.Start();
			};
			Closed += delegate { if (likeInitializationTimer != null) likeInitializationTimer.Stop(); };
		}

		void RefreshDeferredLikeEntry()
		{
			if (likeEntryArea == null) return;
			// The area is collapsed when the user hid it or initialization failed, and hidden but
			// still taking space while pending.
			likeEntryArea.Visibility = session.Settings.LikeHidden || session.LikeInitializationFailed ? Visibility.Collapsed : session.LikeInitializationPending ? Visibility.Hidden : Visibility.Visible;
			if (likeButton != null) {
				likeButton.IsEnabled = !busy && startupReady;
				likeButton.ToolTip = session.LikeAvailable ? "点赞支持：点击一次后收起；悬浮时可用旁边的小 × 关闭入口。" : "当前客户端的内置点赞入口尚未适配。点击查看说明；PDF 功能不受影响。";
			}
			// The close button shows only while the pointer is over the entry and the entry is not
			// hidden by the setting.
			if (hideLikeButton != null) { hideLikeButton.IsEnabled = !busy && startupReady; hideLikeButton.Visibility = !session.Settings.LikeHidden && likeEntryArea.IsMouseOver ? Visibility.Visible : Visibility.Hidden; }
		}

		/// <summary>
		/// Closing can be retried only when no close, busy state, page export, final page save or
		/// close-after-cancel is in progress.
		/// </summary>
		internal bool CanRetryResidentClose { get {
			return !closed && !closingWindows && !busy && !pageExportBusy && !pageFinalSave && !closeAfterCancel;
		} }

		/// <summary>
		/// pageSizes must hold exactly one entry per page. Each width and height must be finite and
		/// positive, or the error names the page number counting from 1. A bad later page leaves
		/// earlier pages already updated.
		/// </summary>
		static void InitializeManagedPageSizes(QuickPageDraft draft, IDictionary<string, object> result)
		{
			object raw;
			if (!result.TryGetValue("pageSizes", out raw)) throw new InvalidOperationException("未能读取页面尺寸，请重新加载文档。");
			List<object> sizes = PreferenceArray(raw);
			if (sizes.Count != draft.Pages.Count) throw new InvalidOperationException("页面尺寸与页数不一致，请重新加载文档。");
			for (int index = 0; index < sizes.Count; index++) {
				Dictionary<string, object> size = PreferenceMap(sizes[index]);
				double width = Convert.ToDouble(size["width"], CultureInfo.InvariantCulture), height = Convert.ToDouble(size["height"], CultureInfo.InvariantCulture);
				if (Double.IsNaN(width) || Double.IsNaN(height) || Double.IsInfinity(width) || Double.IsInfinity(height) || width <= 0 || height <= 0) throw new InvalidOperationException("第 " + (index + 1) + " 页的尺寸无效，未载入页面草稿。");
				draft.Pages[index].SourceWidth = width;
				draft.Pages[index].SourceHeight = height;
			}
		}

		void UpdateManagedPaperScale(QuickPageDraft draft)
		{
			double portrait, landscape;
			PdfEngine.Paper("A4", out portrait, out landscape);
			// Picks the scale at which A4 fits 118 units on its short side and 161 on its long
			// side. If Paper gave 595 and 842, this would be min(0.198, 0.191) = 0.191.
			pagePaperScale = Math.Min(118 / portrait, 161 / landscape);
		}

		/// <summary>
		/// Matches the short and long sides to each preset within 2 units, so either orientation
		/// matches. LETTER and LEGAL are shown in title case. Any other size is converted by
		/// 25.4/72, from points to millimetres, and rounded: 612×792 gives "216×279".
		/// </summary>
		static string ManagedPaperLabel(QuickPageRef page)
		{
			double width, height; page.DisplaySize(out width, out height);
			foreach (string preset in ManagedPaperPresets) {
				double portrait, landscape; PdfEngine.Paper(preset, out portrait, out landscape);
				if (Math.Abs(Math.Min(width, height) - portrait) < 2 && Math.Abs(Math.Max(width, height) - landscape) < 2) return preset == "LETTER" ? "Letter" : preset == "LEGAL" ? "Legal" : preset;
			}
			return (width * 25.4 / 72).ToString("0", CultureInfo.InvariantCulture) + "×" + (height * 25.4 / 72).ToString("0", CultureInfo.InvariantCulture);
		}
	}
}
