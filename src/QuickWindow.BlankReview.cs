using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 空白检查的复核窗口：逐页预览疑似空白页，勾选确认后才另存删页副本。
    public sealed partial class QuickWindow
    {
        // 报告（result.Details 中任意层级）：{path, pageCount, length, modified 最后写入时间的 UTC ticks,
        // candidatePages 候选页码, pages 逐页结果 [{page, reason, …}]}。
        private void OpenBlankCheckResults(QuickResult result)
        {
            // Nothing opens once the main window is closed or all windows are closing.
            if (closed || closingWindows) return;
            var state = new BlankReviewState();
            int reports = 0;
            foreach (IDictionary<string, object> report in BlankReports(result.Details))
            {
                reports++;
                // The pages list is materialised once so each candidate can look up its reason.
                // First throws if a candidate page has no entry in pages.
                var checks = ((IEnumerable)report["pages"]).Cast<IDictionary<string, object>>().ToList();
                foreach (object candidate in (IEnumerable)report["candidatePages"])
                {
                    // Each candidate page becomes its own row, and the report-level path, size and
                    // timestamp are repeated on every row.
                    int page = Convert.ToInt32(candidate, CultureInfo.InvariantCulture);
                    state.Rows.Add(new BlankReviewRow
                    {
                        Path = Convert.ToString(report["path"], CultureInfo.InvariantCulture),
                        PageCount = Convert.ToInt32(report["pageCount"], CultureInfo.InvariantCulture),
                        Length = Convert.ToInt64(report["length"], CultureInfo.InvariantCulture),
                        Modified = Convert.ToInt64(report["modified"], CultureInfo.InvariantCulture),
                        Page = page,
                        Reason = Convert.ToString(checks.First(check => Convert.ToInt32(check["page"], CultureInfo.InvariantCulture) == page)["reason"], CultureInfo.InvariantCulture),
                        Candidate = true,
                        Choice = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }
                    });
                }
            }
            // A reported error replaces the summary line, even when some candidate rows were
            // found.
            if (!string.IsNullOrWhiteSpace(result.Error)) ShowMessage(result.Error.Trim(), true);
            else ShowMessage("空白检查完成：" + reports + " 份 PDF，" + state.Rows.Count + " 个疑似空白页。");
            // With no candidates, or without the full panel, only the message above is shown and
            // no review window opens.
            if (state.Rows.Count == 0 || !EnsureFullPanelForAdvancedAction(true)) return;
            StopAutoClose(true);
            state.Window = NewDialog(AppName + " · 复核空白页", 900, 620, "blank-review");
            var root = new DockPanel { Margin = new Thickness(14) };
            var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);
            actions.Children.Add(SmallButton("全选", "勾选全部候选页", delegate { SelectAll(state); }));
            actions.Children.Add(SmallButton("全不选", "取消全部勾选", delegate { SelectNone(state); }));
            state.Delete = SmallButton("另存删页副本", "删除勾选的页面后另存副本；原文件保留", async delegate { await DeleteReviewedBlankPagesAsync(state); });
            state.Delete.SetResourceReference(FrameworkElement.StyleProperty, "Q.PrimaryButton");
            actions.Children.Add(state.Delete);
            state.Close = SmallButton("关闭", "关闭复核窗口；处理中会先安全停止", delegate { CancelReview(state); });
            actions.Children.Add(state.Close);
            foreach (FrameworkElement button in actions.Children) button.Margin = new Thickness(6, 0, 0, 0);
            state.Status = Text("勾选确认是空白的页面；点选一行可预览该页。", 12);
            state.Status.TextWrapping = TextWrapping.Wrap;
            state.Status.VerticalAlignment = VerticalAlignment.Center;
            footer.Children.Add(state.Status);
            var workspace = new Grid();
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(workspace);
            state.List = new ListBox { Margin = new Thickness(0, 0, 12, 0) };
            foreach (BlankReviewRow row in state.Rows)
            {
                var line = new StackPanel { Orientation = Orientation.Horizontal };
                line.Children.Add(row.Choice);
                var label = new StackPanel();
                label.Children.Add(Text(Path.GetFileName(row.Path) + " · 第 " + row.Page + " / " + row.PageCount + " 页", 13, true));
                var reason = Text(row.Reason, 12);
                Muted(reason);
                label.Children.Add(reason);
                line.Children.Add(label);
                state.List.Items.Add(new ListBoxItem { Content = line, Tag = row, ToolTip = row.Path });
            }
            state.List.SelectionChanged += delegate { PreviewSelection(state); };
            workspace.Children.Add(state.List);
            var preview = new DockPanel();
            Grid.SetColumn(preview, 1);
            workspace.Children.Add(preview);
            state.Image = AddPagePreview(preview, out state.Caption);
            state.Window.Content = root;
            // While a delete is saving, closing is refused and the operation is cancelled instead.
            state.Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args) { CancelReviewOnClose(state, args); };
            state.Window.Closed += delegate { DisposeReviewOnClosed(state); };
            state.Window.Show();
            // This is set after Show and after the SelectionChanged handler is attached, so the
            // first row's preview loads at once.
            state.List.SelectedIndex = 0;
        }

        // 删页前确认 PDF 仍是检查时的那一份：长度与修改时间都未变。
        private static void ValidateBlankReviewRow(BlankReviewRow row)
        {
            var info = new FileInfo(row.Path);
            // A missing file, a different length, or the same length with different last-write UTC
            // ticks all mean the file is no longer the checked copy.
            if (!info.Exists || info.Length != row.Length || info.LastWriteTimeUtc.Ticks != row.Modified)
                throw new IOException("“" + Path.GetFileName(row.Path) + "”已在空白检查后修改或移走；请重新检查后再删页。");
        }

        private void DisposeBlankReview(BlankReviewState state)
        {
            // The flag is set before cancelling, so code resumed by the cancellation already sees
            // the review as disposed.
            state.Disposed = true;
            state.Lifetime.Cancel();
            // PreviewCancellation stays null until a preview has started.
            if (state.PreviewCancellation != null) state.PreviewCancellation.Dispose();
        }
    }
}
