using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    // 书签编辑器：树形编辑标题、目标页、粗体与斜体，整体页码偏移，导入导出 JSON，另存为新 PDF。
    public sealed partial class QuickWindow
    {
        private void OpenBookmarkManager(string path)
        {
            // busy blocks opening while another operation is running.
            if (closed || closingWindows || busy) return;
            if (path == null)
            {
                var pdfs = SelectedInputFiles().Where(file => file.Kind == "pdf").ToList();
                // Called without a path, the editor needs exactly one selected PDF.
                if (pdfs.Count != 1) { ShowMessage("请只选择一份现有 PDF 管理书签。", true); return; }
                path = pdfs[0].Path;
            }
            if (!EnsureFullPanelForAdvancedAction(true)) return;
            StopAutoClose(true);
            var state = new BookmarkEditorState { Path = path };
            state.Window = NewDialog(AppName + " · 书签 · " + Path.GetFileName(path), 980, 680, "bookmarks");
            var root = new DockPanel { Margin = new Thickness(14) };
            state.DocumentTools = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(state.DocumentTools, Dock.Top);
            root.Children.Add(state.DocumentTools);
            Action<string, string, Action> tool = delegate(string label, string tip, Action click)
            {
                var button = ToolButton(label, tip, click);
                button.Padding = new Thickness(9, 3, 9, 3);
                button.Margin = new Thickness(0, 0, 5, 5);
                state.DocumentTools.Children.Add(button);
            };
            tool("新增", "在选中项之后新增同级书签", delegate
            {
                // A new bookmark copies the selected page, at least 1. With nothing selected, it
                // is appended at top level with page 1.
                var node = new QuickBookmarkNode { Title = "新书签", Page = state.Selected == null ? 1 : Math.Max(1, state.Selected.Page) };
                if (state.Selected == null) state.Document.Nodes.Add(node);
                else { var siblings = BookmarkSiblings(state.Document.Nodes, state.Selected); siblings.Insert(siblings.IndexOf(state.Selected) + 1, node); }
                EditBookmarks(state, node);
            });
            tool("新增子项", "在选中项下新增一级子书签", delegate
            {
                if (state.Selected == null) return;
                var node = new QuickBookmarkNode { Title = "新书签", Page = Math.Max(1, state.Selected.Page) };
                state.Selected.Children.Add(node);
                EditBookmarks(state, node);
            });
            tool("删除", "删除选中项及其子项", delegate
            {
                if (state.Selected == null) return;
                var siblings = BookmarkSiblings(state.Document.Nodes, state.Selected);
                int index = siblings.IndexOf(state.Selected);
                siblings.RemoveAt(index);
                // After removal, the node now at the same index is selected, or the new last
                // sibling, or nothing when the list is empty.
                EditBookmarks(state, siblings.Count == 0 ? null : siblings[Math.Min(index, siblings.Count - 1)]);
            });
            tool("上移", "与上一项交换位置", delegate { MoveBookmark(state, -1); });
            tool("下移", "与下一项交换位置", delegate { MoveBookmark(state, 1); });
            tool("降级", "成为上一项的最后一个子项", delegate
            {
                if (state.Selected == null) return;
                var siblings = BookmarkSiblings(state.Document.Nodes, state.Selected);
                int index = siblings.IndexOf(state.Selected);
                // The first sibling has no previous item to nest under.
                if (index < 1) return;
                siblings.RemoveAt(index);
                // The node keeps its own children and becomes the last child of the previous
                // sibling.
                siblings[index - 1].Children.Add(state.Selected);
                EditBookmarks(state, state.Selected);
            });
            tool("升级", "移到所属上级之后，成为上级的同级", delegate
            {
                if (state.Selected == null) return;
                // Top-level nodes have no parent, so promoting them does nothing.
                var parent = QuickBookmarkNode.All(state.Document.Nodes).FirstOrDefault(node => node.Children.Contains(state.Selected));
                if (parent == null) return;
                parent.Children.Remove(state.Selected);
                var siblings = BookmarkSiblings(state.Document.Nodes, parent);
                // Inserted directly after its former parent.
                siblings.Insert(siblings.IndexOf(parent) + 1, state.Selected);
                EditBookmarks(state, state.Selected);
            });
            state.Offset = new TextBox { Width = 54, MinHeight = 30, Margin = new Thickness(10, 0, 5, 5), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "页码偏移量，可为负数" };
            state.DocumentTools.Children.Add(state.Offset);
            tool("整体偏移", "全部书签的目标页加上左侧偏移量", delegate
            {
                int offset;
                if (!int.TryParse(state.Offset.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out offset))
                {
                    BookmarkFeedback(state, "偏移量需要整数，例如 2 或 -3。", true);
                    return;
                }
                // Only pages above 0 shift; 0 means no target. Offset -3 turns page 2 into -1,
                // which the summary then flags and later offsets skip.
                foreach (var node in QuickBookmarkNode.All(state.Document.Nodes).Where(node => node.Page > 0)) node.Page += offset;
                EditBookmarks(state, state.Selected);
            });
            tool("导入 JSON", "用 JSON 文件中的书签替换当前目录", delegate
            {
                var open = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Title = "导入书签 JSON", Filter = "书签 JSON|*.json|所有文件|*.*" };
                if (open.ShowDialog(state.Window) != true) return;
                try
                {
                    // If reading or parsing throws, Nodes is never assigned and the draft stays as
                    // it was.
                    state.Document.Nodes = QuickBookmarkNode.ReadTree(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(open.FileName)));
                    EditBookmarks(state, state.Document.Nodes.FirstOrDefault());
                    BookmarkFeedback(state, "已导入 " + QuickBookmarkNode.All(state.Document.Nodes).Count() + " 项书签；另存后生效。");
                }
                catch (Exception ex) { BookmarkFeedback(state, "导入失败：" + ex.GetBaseException().Message, true); }
            });
            tool("导出 JSON", "把当前书签草稿保存为 JSON 文件", delegate
            {
                var save = new Microsoft.Win32.SaveFileDialog { Title = "导出书签 JSON", Filter = "书签 JSON|*.json", FileName = Path.GetFileNameWithoutExtension(state.Path) + "-书签.json" };
                if (save.ShowDialog(state.Window) != true) return;
                try
                {
                    var tree = QuickBookmarkNode.WriteTree(state.Document.Nodes, state.Document.PageCount, false);
                    // UTF-8 without a byte order mark.
                    File.WriteAllText(save.FileName, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(tree), new UTF8Encoding(false));
                    BookmarkFeedback(state, "已导出到 " + save.FileName);
                }
                catch (Exception ex) { BookmarkFeedback(state, "导出失败：" + ex.GetBaseException().Message, true); }
            });

            var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            root.Children.Add(footer);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);
            state.Save = SmallButton("另存为新 PDF", "按当前书签另存一份 PDF；原文件保持不变", async delegate { await SaveBookmarksAsNewAsync(state); });
            state.Save.SetResourceReference(FrameworkElement.StyleProperty, "Q.PrimaryButton");
            state.Save.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(state.Save);
            state.Cancel = SmallButton("关闭", "关闭书签编辑器；另存中则停止另存", delegate
            {
                // During a save this button only stops the save and leaves the window open.
                if (state.Saving) state.SaveCancellation.Cancel();
                else state.Window.Close();
            });
            state.Cancel.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(state.Cancel);
            var notes = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            state.Summary = Text("", 12, true);
            state.Status = Text("正在读取书签…", 12);
            state.Status.TextWrapping = TextWrapping.Wrap;
            Muted(state.Status);
            notes.Children.Add(state.Summary);
            notes.Children.Add(state.Status);
            footer.Children.Add(notes);

            state.Workspace = new Grid();
            state.Workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            state.Workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(state.Workspace);
            state.Tree = new TreeView { Margin = new Thickness(0, 0, 12, 0) };
            state.Tree.SelectedItemChanged += async delegate
            {
                var item = state.Tree.SelectedItem as TreeViewItem;
                state.Selected = item == null ? null : (QuickBookmarkNode)item.Tag;
                ShowBookmarkFields(state);
                // Only in-range pages are previewed; other pages just fill the fields.
                if (state.Selected != null && state.Selected.Page > 0 && state.Selected.Page <= state.Document.PageCount)
                    await ReloadPreviewAsync(state, state.Selected.Page);
            };
            state.Workspace.Children.Add(state.Tree);
            var side = new DockPanel();
            Grid.SetColumn(side, 1);
            state.Workspace.Children.Add(side);
            state.Fields = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(state.Fields, Dock.Top);
            side.Children.Add(state.Fields);
            state.Fields.Children.Add(Text("标题", 12));
            state.Title = new TextBox { MinHeight = 30, Margin = new Thickness(0, 2, 0, 6), VerticalContentAlignment = VerticalAlignment.Center };
            state.Fields.Children.Add(state.Title);
            state.Fields.Children.Add(Text("目标页", 12));
            var pageRow = new DockPanel { Margin = new Thickness(0, 2, 0, 6) };
            var locate = SmallButton("定位页面", "预览目标页", async delegate
            {
                int page;
                // Unparsable text leaves 0, which ReloadPreviewAsync rejects with its range
                // message.
                int.TryParse(state.Page.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out page);
                await ReloadPreviewAsync(state, page);
            });
            locate.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(locate, Dock.Right);
            pageRow.Children.Add(locate);
            state.Page = new TextBox { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
            pageRow.Children.Add(state.Page);
            state.Fields.Children.Add(pageRow);
            var styles = new StackPanel { Orientation = Orientation.Horizontal };
            state.Bold = new CheckBox { Content = "粗体", Margin = new Thickness(0, 0, 14, 0) };
            state.Italic = new CheckBox { Content = "斜体" };
            styles.Children.Add(state.Bold);
            styles.Children.Add(state.Italic);
            state.Fields.Children.Add(styles);
            // Ignored while ShowBookmarkFields fills the fields, so selecting a node does not mark
            // the draft dirty. Only that node's header is refreshed, not the whole tree.
            Action<Action<QuickBookmarkNode>> edit = delegate(Action<QuickBookmarkNode> change)
            {
                if (state.UpdatingFields || state.Selected == null) return;
                change(state.Selected);
                state.Items[state.Selected].Header = BookmarkHeader(state, state.Selected);
                state.Dirty = true;
                UpdateBookmarkSummary(state);
            };
            state.Title.TextChanged += delegate { edit(node => node.Title = state.Title.Text); };
            state.Page.TextChanged += delegate
            {
                int page;
                // Text that is not an integer is stored as page 0, which means no target.
                edit(node => node.Page = int.TryParse(state.Page.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out page) ? page : 0);
            };
            state.Bold.Click += delegate { edit(node => node.Bold = state.Bold.IsChecked == true); };
            state.Italic.Click += delegate { edit(node => node.Italic = state.Italic.IsChecked == true); };
            state.Preview = AddPagePreview(side, out state.PreviewCaption);

            state.Window.Content = root;
            state.Window.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
            {
                if (state.Saving)
                {
                    args.Cancel = true;
                    state.SaveCancellation.Cancel();
                    BookmarkFeedback(state, "正在停止另存，草稿保留。");
                    return;
                }
                // A discard prompt appears only for a dirty draft outside a full shutdown. Closing
                // marks the state dead, so pending async work stops updating the UI.
                if (!state.Dirty || closingWindows || Dialog("放弃书签修改？", "未另存的书签草稿将丢弃；点“进入”关闭窗口。", delegate { })) state.Closing = true;
                else args.Cancel = true;
            };
            state.Window.Closed += delegate
            {
                // Disposing is set before cancelling, so code resumed by the cancellation already
                // sees the editor as dead.
                state.Disposing = true;
                state.Lifetime.Cancel();
                if (state.PreviewCancellation != null) state.PreviewCancellation.Dispose();
            };
            UpdateBookmarkEnabled(state);
            state.Window.Show();
            // Not awaited; LoadBookmarkTreeAsync handles its own exceptions.
            _ = LoadBookmarkTreeAsync(state);
        }

        private bool BookmarkStateAlive(BookmarkEditorState state)
        {
            return !closed && !state.Closing && !state.Disposing;
        }

        private static void BookmarkFeedback(BookmarkEditorState state, string text, bool error = false)
        {
            state.Status.Text = text ?? "";
            if (error) state.Status.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
            else Muted(state.Status);
        }

        // 重建整棵树并选中 select（没有时清空编辑区）。
        private void RenderBookmarkTree(BookmarkEditorState state, QuickBookmarkNode select)
        {
            // The node-to-item map is rebuilt together with the tree, so header updates in edit
            // always find the current item.
            state.Items.Clear();
            state.Tree.Items.Clear();
            state.Selected = null;
            Action<ItemCollection, IEnumerable<QuickBookmarkNode>> add = null;
            add = delegate(ItemCollection target, IEnumerable<QuickBookmarkNode> nodes)
            {
                foreach (var node in nodes)
                {
                    var item = new TreeViewItem { Header = BookmarkHeader(state, node), Tag = node, IsExpanded = true };
                    state.Items[node] = item;
                    target.Add(item);
                    add(item.Items, node.Children);
                }
            };
            add(state.Tree.Items, state.Document.Nodes);
            TreeViewItem selected;
            // Setting IsSelected raises SelectedItemChanged, which sets Selected and the fields.
            // Without a match, the fields are cleared directly.
            if (select != null && state.Items.TryGetValue(select, out selected)) selected.IsSelected = true;
            else ShowBookmarkFields(state);
            UpdateBookmarkSummary(state);
        }

        private void UpdateBookmarkEnabled(BookmarkEditorState state)
        {
            bool ready = state.Document != null && !state.Loading && !state.Saving;
            state.DocumentTools.IsEnabled = ready;
            state.Tree.IsEnabled = ready;
            state.Fields.IsEnabled = ready && state.Selected != null;
            state.Save.IsEnabled = ready && !busy;
            state.Cancel.Content = state.Saving ? "停止另存" : "关闭";
        }

        private static void UpdateBookmarkSummary(BookmarkEditorState state)
        {
            var nodes = QuickBookmarkNode.All(state.Document.Nodes).ToList();
            // Blank titles and pages outside 1..PageCount, including 0 and negative pages, both
            // count as invalid.
            int invalid = nodes.Count(node => string.IsNullOrWhiteSpace(node.Title) || node.Page < 1 || node.Page > state.Document.PageCount);
            state.Summary.Text = "共 " + nodes.Count + " 项书签 · PDF 共 " + state.Document.PageCount + " 页"
                + (invalid > 0 ? " · " + invalid + " 项无有效目标页或标题" : "") + (state.Dirty ? " · 有未另存的修改" : "");
        }

        private void ShowBookmarkFields(BookmarkEditorState state)
        {
            var node = state.Selected;
            // Suppresses the edit handlers while the boxes are filled programmatically.
            state.UpdatingFields = true;
            state.Title.Text = node == null ? "" : node.Title;
            // Page 0 shows as an empty box rather than "0".
            state.Page.Text = node == null || node.Page == 0 ? "" : node.Page.ToString(CultureInfo.InvariantCulture);
            state.Bold.IsChecked = node != null && node.Bold;
            state.Italic.IsChecked = node != null && node.Italic;
            state.UpdatingFields = false;
            UpdateBookmarkEnabled(state);
        }

        private static object BookmarkHeader(BookmarkEditorState state, QuickBookmarkNode node)
        {
            bool valid = node.Page >= 1 && node.Page <= state.Document.PageCount;
            var header = Text((string.IsNullOrWhiteSpace(node.Title) ? "（无标题）" : node.Title) + (valid ? " · 第 " + node.Page + " 页" : " · 无有效目标页"), 13);
            header.FontWeight = node.Bold ? FontWeights.Bold : FontWeights.Normal;
            header.FontStyle = node.Italic ? FontStyles.Italic : FontStyles.Normal;
            if (!valid) header.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
            return header;
        }

        // 结构改动后标记草稿已改并重画树。
        private void EditBookmarks(BookmarkEditorState state, QuickBookmarkNode select)
        {
            state.Dirty = true;
            RenderBookmarkTree(state, select);
        }

        private void MoveBookmark(BookmarkEditorState state, int step)
        {
            if (state.Selected == null) return;
            var siblings = BookmarkSiblings(state.Document.Nodes, state.Selected);
            int index = siblings.IndexOf(state.Selected), target = index + step;
            if (target < 0 || target >= siblings.Count) return;
            // Swaps the two siblings in place; children move with their node.
            siblings[index] = siblings[target];
            siblings[target] = state.Selected;
            EditBookmarks(state, state.Selected);
        }

        // 书签所在的同级列表：顶层或其上级的 Children。
        private static List<QuickBookmarkNode> BookmarkSiblings(List<QuickBookmarkNode> nodes, QuickBookmarkNode node)
        {
            if (nodes.Contains(node)) return nodes;
            // First throws if the node is not in the tree, so callers pass only nodes taken from
            // it.
            return QuickBookmarkNode.All(nodes).First(parent => parent.Children.Contains(node)).Children;
        }
    }
}
