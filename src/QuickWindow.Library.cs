/*
 * Builds the cards of the quick window's operation library and the helpers around them: a search
 * filter, the column count, short disabled-state reasons, and a modal prompt that offers offline
 * OCR after online OCR fails. Each card is a two-row grid. The first row holds a main button that
 * runs the operation with default parameters and a remove button laid over its top-right corner.
 * The second row holds either a status line or a rename button, an optional parameters button, and
 * a favorite toggle. Every activation path goes through ActivateLibraryOperation, which checks the
 * shared busy, closed, closingWindows and recycle state again before it hides the library and
 * invokes the operation. ConfirmOfflineOcr may be called from a worker thread; it moves the prompt
 * onto the dispatcher and blocks until the user answers.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow
    {
        /// <summary>
        /// Returns a StackPanel wrapping the card so the panel's right and bottom margins of 8
        /// space the cards apart. Availability is taken once, when the card is built. An empty
        /// reason means the operation can run, and busy replaces any input reason with a fixed
        /// message, so the cards must be rebuilt to reflect later changes in state.
        /// </summary>
        private FrameworkElement CreateLibraryCard(Op op)
        {
            string reason = busy ? "当前任务正在处理" : InputReason(op);
            bool available = reason.Length == 0;
            var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 8) };
            var card = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1)
            };
            // Resource references, not fixed brushes, so the card repaints when the theme's Q.*
            // resources are swapped.
            card.SetResourceReference(Border.BackgroundProperty, "Q.Card");
            card.SetResourceReference(Border.BorderBrushProperty, "Q.Line");

            // Row 0 overlays the main button and the remove button in the same cell; row 1 is the
            // action strip.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            card.Child = grid;

            var content = new StackPanel();
            var titleLine = new DockPanel();
            var typeIcon = QuickWindowVisuals.Icon(OperationIconKey(op), 15, "Q.Accent");
            typeIcon.Margin = new Thickness(0, 0, 7, 0);
            typeIcon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(typeIcon, Dock.Left);
            titleLine.Children.Add(typeIcon);
            var title = LibraryText(op.Label, 13, true);
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.ToolTip = op.Label;
            titleLine.Children.Add(title);
            content.Children.Add(titleLine);

            var desc = LibraryText(OperationDescription(op), 11, false);
            desc.TextTrimming = TextTrimming.CharacterEllipsis;
            desc.ToolTip = OperationDescription(op);
            desc.Margin = new Thickness(0, 2, 0, 0);
            Muted(desc);
            content.Children.Add(desc);

            // The empty caption is replaced by the icon, title and description content below;
            // false requests the default-parameter path.
            var main = MakeButton("", () => ActivateLibraryOperation(op, false));
            main.Content = content;
            main.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The 32 right padding keeps the title and description clear of the remove button in
            // the top-right corner.
            main.Padding = new Thickness(9, 6, 32, 3);
            main.MinHeight = 0;
            main.SetResourceReference(Control.BackgroundProperty, "Q.Card");
            main.IsEnabled = available;
            main.ToolTip = available
                ? OperationDescription(op) + "\n" + OperationHint(op)
                : reason;
            // Disabled buttons normally show no tooltip; this lets the reason text still appear
            // when the operation can't run.
            ToolTipService.SetShowOnDisabled(main, true);
            // Right-click is attached to the whole grid, so it also covers disabled parts;
            // ActivateLibraryOperation still rejects it while busy, closing or recycled.
            AttachParameterRightClick(
                grid,
                op,
                () => ActivateLibraryOperation(op, true));
            // One label feeds both the accessible name and the status line: the page manager opens
            // its own view, preset functions use their linked preset, and everything else runs
            // with defaults.
            string primaryAction = op.Key == "pageManager"
                ? "打开页面管理"
                : IsPresetFunction(op)
                    ? "使用关联预设"
                    : "使用默认参数";
            AutomationProperties.SetName(main, op.Label + "，" + primaryAction);
            grid.Children.Add(main);

            // The tooltip tells the two outcomes apart: a preset function is deleted outright and
            // its preset is kept, while other operations go to the function recycle bin and are
            // hidden everywhere until restored.
            var remove = ToolButton(
                "×",
                IsPresetFunction(op)
                    ? "直接删除独立功能“"
                      + op.Label
                      + "”；原预设保留"
                    : "将“"
                      + op.Label
                      + "”移入功能回收站；"
                      + "恢复前会从所有操作"
                      + "区域隐藏",
                () => RecycleOperation(op));
            remove.FontSize = 16;
            remove.MinHeight = 22;
            remove.MinWidth = 24;
            remove.Padding = new Thickness(4, 0, 4, 1);
            remove.Margin = new Thickness(0, 3, 4, 0);
            remove.VerticalAlignment = VerticalAlignment.Top;
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            // Zero opacity plus no hit testing keeps the button in the layout but invisible and
            // unclickable. It can still take keyboard focus, and that focus bubbles up to the
            // card's GotKeyboardFocus and reveals it.
            remove.Opacity = 0;
            remove.IsHitTestVisible = false;
            remove.IsEnabled = !busy;
            AutomationProperties.SetName(
                remove,
                IsPresetFunction(op)
                    ? "删除独立功能" + op.Label
                    : "将" + op.Label + "移入功能回收站");
            Action<bool> showRemove = show =>
            {
                remove.Opacity = show ? 1 : 0;
                remove.IsHitTestVisible = show;
            };
            card.MouseEnter += (_, __) => showRemove(true);
            // On mouse leave the button stays visible if focus is still inside the card.
            card.MouseLeave += (_, __) => showRemove(card.IsKeyboardFocusWithin);
            card.GotKeyboardFocus += (_, __) => showRemove(true);
            // The check is deferred to Input priority so it runs after focus has settled. When
            // focus moves between two children of the same card, IsKeyboardFocusWithin is then
            // still true and the button does not flicker off.
            card.LostKeyboardFocus += delegate
            {
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Input,
                    new Action(() => showRemove(
                        card.IsMouseOver || card.IsKeyboardFocusWithin
                    )));
            };
            grid.Children.Add(remove);

            var actions = new Grid
            {
                Margin = new Thickness(9, 0, 5, 5),
                MinHeight = 22
            };
            // The page manager never gets a parameters button; for other operations a setting can
            // hide it.
            bool parameterToolVisible = op.Key != "pageManager"
                                        && !session.Settings.HideParameterIcons;
            // Column 0 stretches for the status or rename control. An Auto column follows only
            // when the parameters button exists, and the final Auto column holds the favorite
            // star.
            actions.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            if (parameterToolVisible)
            {
                actions.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = GridLength.Auto
                });
            }
            actions.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            // Built for every card but added only for non-preset operations. When the operation is
            // unavailable it shows the shortened reason, and its tooltip shows the full one.
            var reasonText = LibraryText(
                available ? primaryAction : LibraryReasonSummary(op, reason),
                11,
                false);
            reasonText.TextTrimming = TextTrimming.CharacterEllipsis;
            reasonText.ToolTip = available ? reasonText.Text : reason;
            reasonText.VerticalAlignment = VerticalAlignment.Center;
            Muted(reasonText);
            // Preset functions replace the status line with a rename button in column 0; renaming
            // does not touch the preset itself.
            if (IsPresetFunction(op))
            {
                var rename = ToolButton(
                    "重命名",
                    "修改独立功能名称"
                    + "，不修改原预设",
                    () => RenamePresetFunction(op));
                rename.FontSize = 11;
                rename.MinHeight = 22;
                rename.Padding = new Thickness(0, 2, 3, 2);
                rename.Margin = new Thickness(0);
                rename.HorizontalAlignment = HorizontalAlignment.Left;
                rename.IsEnabled = !busy;
                actions.Children.Add(rename);
            }
            else
            {
                actions.Children.Add(reasonText);
            }
            if (parameterToolVisible)
            {
                // Opens the same parameters path as right-click; the text caption is replaced by a
                // settings icon below.
                var parameterButton = ToolButton(
                    "参数",
                    "调整“" + op.Label + "”的"
                    + "本次选项",
                    () => ActivateLibraryOperation(op, true));
                parameterButton.Content = QuickWindowVisuals.Icon("settings", 13, "Q.Muted");
                parameterButton.FontSize = 11;
                parameterButton.MinHeight = 22;
                parameterButton.Padding = new Thickness(6, 2, 6, 2);
                parameterButton.Margin = new Thickness(4, 0, 0, 0);
                parameterButton.HorizontalAlignment = HorizontalAlignment.Right;
                parameterButton.IsEnabled = !busy;
                Grid.SetColumn(parameterButton, 1);
                actions.Children.Add(parameterButton);
            }
            // Favorites are keyed by OperationIdentity rather than op.Key, and the toggle receives
            // the same identity.
            bool favorite = IsFavoriteOperation(OperationIdentity(op));
            var favoriteButton = ToolButton(
                favorite ? "★" : "☆",
                (favorite ? "从全局收藏移除“" : "将“")
                + op.Label
                + (favorite ? "”" : "”加入全局收藏"),
                () => ToggleFavoriteOperation(
                    OperationIdentity(op)));
            favoriteButton.FontSize = 15;
            favoriteButton.MinHeight = 24;
            favoriteButton.MinWidth = 28;
            favoriteButton.Padding = new Thickness(5, 1, 5, 1);
            favoriteButton.Margin = new Thickness(4, 0, 0, 0);
            favoriteButton.IsEnabled = !busy;
            // Only the filled star is tinted with the accent; the empty star keeps the default
            // foreground.
            if (favorite)
            {
                favoriteButton.SetResourceReference(
                    Control.ForegroundProperty,
                    "Q.Accent"
                );
            }
            AutomationProperties.SetName(
                favoriteButton,
                (favorite ? "取消收藏" : "收藏")
                + op.Label
            );
            // The favorite goes into the last column, which is 2 when the parameters column exists
            // and 1 otherwise.
            Grid.SetColumn(
                favoriteButton,
                parameterToolVisible ? 2 : 1
            );
            actions.Children.Add(favoriteButton);
            Grid.SetRow(actions, 1);
            grid.Children.Add(actions);
            stack.Children.Add(card);
            return stack;
        }

        /// <summary>
        /// A card can be stale, built before busy was set or before its operation was recycled, so
        /// every click re-checks that state here. With options true the input check is skipped,
        /// which lets the parameters dialog open even when the current files don't suit the
        /// operation. The library is hidden before the operation is invoked.
        /// </summary>
        private void ActivateLibraryOperation(
            Op op,
            bool options)
        {
            if (closed
                || closingWindows
                || busy
                || IsOperationRecycled(OperationIdentity(op)))
            {
                return;
            }
            if (!options && InputReason(op).Length > 0)
            {
                return;
            }
            HideOperationLibrary();
            InvokeOperation(op, options);
        }

        /// <summary>
        /// Sets one column count on every library card grid, based on about 176 units per card and
        /// capped between 1 and 4. For example, a width of 720 gives (720+8)/176 = 4.14, floored to
        /// 4; 500 gives 2.88, so 2; 100 gives 0.61, so 0, which is raised to 1.
        /// </summary>
        private void ResizeLibraryCards()
        {
            if (libraryScroll == null || libraryWorkspace == null)
            {
                return;
            }
            // The viewport width is NaN, infinite or 0 before the ScrollViewer has been measured,
            // so the workspace's ActualWidth is used instead; a negative width still counts as 0.
            double width = libraryScroll.ViewportWidth;
            if (double.IsNaN(width)
                || double.IsInfinity(width)
                || width <= 0)
            {
                width = libraryWorkspace.ActualWidth;
            }
            int columns = Math.Max(
                1,
                Math.Min(4, (int)Math.Floor((Math.Max(0, width) + 8) / 176.0)));
            foreach (UniformGrid grid in libraryCardGrids)
            {
                grid.Columns = columns;
            }
        }

        /// <summary>
        /// Wraps Text and writes the size to FontSize on the result again, so every library text
        /// uses exactly the requested size.
        /// </summary>
        private static TextBlock LibraryText(
            string text,
            double size,
            bool strong)
        {
            TextBlock result = Text(text, size, strong);
            result.FontSize = size;
            return result;
        }

        /// <summary>
        /// Joins the label, group, category title, description, library blurb and aliases with
        /// spaces, then requires every term to appear as a case-insensitive ordinal substring. An
        /// empty terms array matches every operation, because All is true when there is nothing to
        /// check. For example, the terms "pdf" and "合并" both match the merge entry: "合并" comes from
        /// its aliases and "PDF" from its description.
        /// </summary>
        private bool LibraryMatches(Op op, string[] terms)
        {
            string source = op.Label
                            + " "
                            + op.Group
                            + " "
                            + OperationCategoryTitle(
                                OperationCategoryId(op)
                            )
                            + " "
                            + OperationDescription(op)
                            + " "
                            + LibraryDescription(op.Key)
                            + " "
                            + LibraryAliases(op.Key);
            return terms.All(term => source.IndexOf(
                term,
                StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Shortens a full input reason for the card's one-line status by substring tests, checked
        /// in order, with the first hit winning. A reason that matches none of them is returned
        /// unchanged. The branch that names a required file type uses op.Kind, and any kind other
        /// than pdf, image or markdown is reported as Office.
        /// </summary>
        private static string LibraryReasonSummary(
            Op op,
            string reason)
        {
            if (reason.IndexOf(
                    "正在处理",
                    StringComparison.Ordinal) >= 0)
            {
                return "当前任务正在处理";
            }
            if (reason.IndexOf(
                    "基础组件",
                    StringComparison.Ordinal) >= 0)
            {
                return "基础组件尚未就绪";
            }
            if (reason.IndexOf(
                    "请先添加",
                    StringComparison.Ordinal) >= 0)
            {
                return "请先添加文件";
            }
            if (reason.IndexOf(
                    "至少两份",
                    StringComparison.Ordinal) >= 0)
            {
                return "至少需要两份文件";
            }
            if (reason.IndexOf(
                    "不支持",
                    StringComparison.Ordinal) >= 0)
            {
                return "列表包含不支持的文件";
            }
            if (reason.IndexOf(
                    "此操作需要",
                    StringComparison.Ordinal) >= 0)
            {
                return "需要" + (op.Kind == "pdf"
                    ? " PDF"
                    : op.Kind == "image"
                        ? "图片"
                        : op.Kind == "markdown"
                            ? " Markdown"
                            : " Office") + " 文件";
            }
            return reason;
        }

        /// <summary>
        /// Supplies extra description text per operation key for the search source. Unknown keys
        /// fall back to one generic sentence, so every operation still adds some text.
        /// </summary>
        private static string LibraryDescription(string key)
        {
            switch (key)
            {
                case "pageManager": return "缩略图多选、拖动排序、旋转与删页";
                case "merge": return "按文件列表顺序合成一本 PDF";
                case "duplexMerge": return "将正面、背面两份 PDF 自动穿插，支持背面逆序";
                case "extract": return "选定页码，另存所需页面";
                case "delete": return "从输出副本移除指定页面";
                case "split": return "按页数、份数或范围拆分";
                case "splitSpread": return "将书籍跨页按左右或上下切为两页，保留文字矢量";
                case "blankCheck": return "检查疑似空白页，逐页复核后可另存删页副本";
                case "metadata": return "修改选定属性，或清除文档 Info 与可选文档级 XMP";
                case "insertBlank": return "在指定页前后插入同尺寸或预设纸张的空白页";
                case "rotate": return "旋转全部或指定页面";
                case "crop": return "调整页面可见边距，不能用于脱敏";
                case "autoCrop": return "识别近白背景后裁边，可逐页或统一留白";
                case "resize": return "调整纸张尺寸与内容比例";
                case "nup": return "将多页排列到同一张纸上";
                case "booklet": return "生成小册子的打印页序";
                case "imagesToPdf": return "图片按顺序合成一本 PDF";
                case "scanEnhancePdf": return "识别图片四角并矫正增强，按顺序生成 PDF；工作台可手动修正";
                case "scanEnhanceImage": return "图片拉正、净化背景后导出 JPG 或 PNG；工作台可拖动四角";
                case "convertToPdf": return "输入文件分别另存为 PDF";
                case "render": return "导出 PNG、JPG 或 TIFF 图片";
                case "renderLong": return "按选定页序纵向拼接，默认 ALL、每张最多 5 页";
                case "markdownPdf": return "正常渲染 Markdown，按 A4 或自定义纸张导出 PDF";
                case "markdownImages": return "Markdown 排版后导出分页图片，也可拼接长图";
                case "scanPdf": return "按页转为纯图 PDF，保留纸张尺寸与顺序";
                case "officeToPdf": return "将 Word、Excel、PPT 转为 PDF";
                case "watermark": return "设置文字、透明度与角度";
                case "imageWatermark": return "叠加透明图片、印章或签名外观，保留原页面正文";
                case "pageNumber": return "设置页码编号、位置与前后缀";
                case "bookmarks": return "可视化编辑目录树、层级和页码；保留 JSON 导入导出";
                case "unlockEditing": return "移除普通编辑、复制及打印限制，另存不加密副本";
                case "password": return "设置、修改或移除 PDF 打开密码";
                case "optimize": return "分档压缩图片，保留文字与矢量，仅输出更小结果";
                case "attachments": return "导出附件清单或提取嵌入附件";
                case "text": return "优先文字层，扫描页支持在线与离线 OCR";
                case "extractImages": return "提取 PDF 内部的原始图片资源";
                case "info": return "导出文档属性与信息";
                default: return "处理结果另存，保留源文件";
            }
        }

        /// <summary>
        /// Extra search keywords, separated by spaces, for each operation key. Unknown keys add
        /// nothing, so those operations match only on their label, group, category and
        /// descriptions.
        /// </summary>
        private static string LibraryAliases(string key)
        {
            switch (key)
            {
                case "pageManager":
                    return "可视化 页面 管理 缩略图 排序 拖动 多选 旋转 删页";
                case "merge": return "合并 合成 拼接 多文件";
                case "duplexMerge": return "双面 扫描 正面 背面 穿插 交错 逆序 奇数 补齐";
                case "extract": return "提取 页码 页面 另存";
                case "delete": return "删页 删除 移除 页面";
                case "split": return "拆分 分割 分段 等分";
                case "splitSpread": return "双页 对开 左右 上下 切分 跨页 书籍 扫描 A3 A4";
                case "blankCheck": return "空白页 检查 检测 扫描 复核 删除 白纸";
                case "metadata": return "属性 元数据 Info XMP 作者 标题 主题 关键词 清除 修改";
                case "insertBlank": return "空白 插页 补页 分隔页 纸张 A4 A3 前面 后面 双面打印";
                case "rotate": return "旋转 方向 横向 纵向";
                case "crop": return "裁剪 裁切 边距";
                case "autoCrop": return "自动 裁剪 白边 去白边 留白 扫描 内容 边界";
                case "resize": return "纸张 A4 A3 Letter 缩放 比例";
                case "nup": return "多合一 拼版 行列";
                case "booklet": return "骑马订 小册子 拼版 打印";
                case "imagesToPdf": return "图片 照片 JPG JPEG PNG TIFF PDF";
                case "scanEnhancePdf": return "扫描 增强 照片 图片 四角 透视 矫正 拉正 纠偏 去阴影 白底 PDF";
                case "scanEnhanceImage": return "扫描 增强 照片 图片 四角 透视 矫正 拉正 纠偏 去阴影 白底 JPG PNG";
                case "convertToPdf": return "转换 图片 文档 PDF";
                case "render": return "转图片 PNG JPG JPEG TIFF 照片 DPI 分辨率";
                case "renderLong": return "长图 合成 拼接 纵向 多页 ALL PNG JPG JPEG DPI 分辨率";
                case "markdownPdf": return "MD Markdown 标题 表格 代码 公式 Mermaid PDF A4 排版 剪贴板";
                case "markdownImages": return "MD Markdown 图片 PNG JPG JPEG 长图 A4 排版 剪贴板";
                case "scanPdf": return "扫描件 纯图 图片 PDF 扁平化 栅格化 不可编辑 DPI 分辨率";
                case "officeToPdf": return "Office Word Excel PowerPoint PPT 文档 表格 幻灯片";
                case "watermark": return "水印 文字 标注 透明度";
                case "imageWatermark": return "图片 水印 印章 签名 手写 PNG 透明 图章 Logo 位置 旋转";
                case "pageNumber": return "页码 编号 页脚 页眉";
                case "bookmarks": return "书签 目录 JSON 树形 层级 可视化 页码 偏移";
                case "unlockEditing": return "解锁 编辑 权限 复制 打印 限制 只读";
                case "password": return "密码 加密 解密 修改密码 更改密码 移除密码 删除密码";
                case "optimize": return "压缩 文件大小 体积 品质 清晰度 分辨率 JPEG 高品质 标准品质 中等品质 低品质 自定义 结构优化";
                case "attachments": return "附件 嵌入 提取";
                case "text": return "文本 文字 TXT OCR 扫描 识别 在线 离线";
                case "extractImages": return "原始图片 资源 图片 提取 嵌入 照片 JPG PNG";
                case "info": return "文档信息 属性 元数据";
                default: return "";
            }
        }
        /// <summary>
        /// Returns true only when the user picks the offline option and cancellation has not been
        /// requested by the time the dialog closes. It returns false straight away once the window
        /// is closed or closing, the token is cancelled, or the dispatcher is shutting down.
        /// </summary>
        private bool ConfirmOfflineOcr(string reason, CancellationToken cancellation)
        {
            if (closed
                || closingWindows
                || cancellation.IsCancellationRequested
                || Dispatcher.HasShutdownStarted
                || Dispatcher.HasShutdownFinished)
            {
                return false;
            }
            // From a worker thread, the method posts a recursive call to the UI thread and polls
            // every 100 ms. Cancellation on this path throws OperationCanceledException instead of
            // returning false. Window close or dispatcher shutdown returns false without waiting
            // for the posted call.
            if (!Dispatcher.CheckAccess())
            {
                var answer = new System.Threading.Tasks.TaskCompletionSource<bool>();
                Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        try
                        {
                            answer.TrySetResult(ConfirmOfflineOcr(
                                reason,
                                cancellation
                            ));
                        }
                        catch (Exception exception)
                        {
                            answer.TrySetException(exception);
                        }
                    })
                );
                while (!answer.Task.IsCompleted)
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (closed
                        || Dispatcher.HasShutdownStarted
                        || Dispatcher.HasShutdownFinished)
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(100);
                }
                // GetAwaiter().GetResult() rethrows an exception caught on the UI thread as
                // itself, not wrapped in an AggregateException.
                return answer.Task.GetAwaiter().GetResult();
            }
            StopAutoClose(true);
            // The dialog is taller for V1 sessions because V1 adds two more installation notes.
            var dialog = NewDialog(
                "PDF 工作台 · 在线 OCR 未完成",
                550,
                session.IsV1 ? 510 : 450,
                "ocrFallback");
            // Only the continue button sets this; closing the dialog any other way, including Esc,
            // leaves it false.
            bool accepted = false;

            var root = new Grid { Margin = new Thickness(16) };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var body = new StackPanel { Margin = new Thickness(0, 0, 4, 0) };
            var title = Text(
                "是否配置并使用离线识别？",
                18,
                true);
            title.Margin = new Thickness(0, 0, 0, 10);
            body.Children.Add(title);
            AddNote(
                body,
                "Quicker 在线 OCR 未完成。"
                + "可以改用本机识别继续当前页面和本批次后续页面，"
                + "或取消本次处理。已完成的文字会保留。");
            var detailLabel = Text(
                "在线返回的信息",
                12,
                true);
            detailLabel.Margin = new Thickness(0, 8, 0, 6);
            body.Children.Add(detailLabel);
            // An empty or blank reason is replaced by a fixed message. Longer text is cut to 1000
            // characters plus an ellipsis so the read-only box, capped at 130 high, stays usable.
            string detail = String.IsNullOrWhiteSpace(reason)
                ? "在线 OCR "
                  + "没有返回"
                  + "成功状态。"
                : reason;
            if (detail.Length > 1000)
            {
                detail = detail.Substring(0, 1000) + "…";
            }
            var detailBox = new TextBox
            {
                Text = detail,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 60,
                MaxHeight = 130,
                Margin = new Thickness(0, 0, 0, 10)
            };
            detailBox.SetResourceReference(Control.ForegroundProperty, "Q.Error");
            body.Children.Add(detailBox);
            // The notes and the help page opened below both depend on the session version: V1
            // needs a separately installed engine, while other versions prepare a model on demand.
            if (session.IsV1)
            {
                AddNote(
                    body,
                    "V1 需先安装 Quicker 旧版离线 OCR："
                    + "从官方说明下载引擎包，解压后使用"
                    + "“安装到目标位置.bat”，或放入用户"
                    + "“文档\\Quicker\\_ocr”目录。"
                    + "需要 64 位 Windows 与支持 AVX 的 CPU。");
                AddNote(
                    body,
                    "可点击下方“配置说明”查看安装方法；"
                    + "配置完成后回到这里，"
                    + "选择“已配置，改用离线”。");
            }
            else
            {
                AddNote(
                    body,
                    "继续后由 Quicker 按需准备标准（small）模型，"
                    + "需要已登录 Quicker；请按客户端提示完成下载。"
                    + "模型就绪后在本机识别，页面图像不再上传。");
            }
            AddNote(
                body,
                "这个选择只用于本批次，不会修改保存的默认方式。"
                + "下次处理按设置恢复；例如默认“在线优先”时"
                + "仍先尝试在线。");

            root.Children.Add(new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });

            var actions = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            Grid.SetRow(actions, 1);
            root.Children.Add(actions);
            // Stays collapsed unless opening the help page throws; it then shows the base
            // exception's message.
            var linkError = Text("", 12, false);
            linkError.TextWrapping = TextWrapping.Wrap;
            linkError.Visibility = Visibility.Collapsed;
            linkError.SetResourceReference(
                TextBlock.ForegroundProperty,
                "Q.Error");
            actions.Children.Add(linkError);
            var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            actions.Children.Add(panel);
            var instructions = SmallButton(
                "配置说明",
                "打开 Quicker 官方 OCR "
                + "配置说明",
                () =>
                {
                    try
                    {
                        // UseShellExecute must be true for a URL to open in the default browser,
                        // because .NET Core and later default it to false.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = session.IsV1
                                    ? "https://getquicker.net/KC/Help/Doc/basic-ocr"
                                    : "https://docs.getquicker.net/v2/xaction/modules/basic-ocr",
                                UseShellExecute = true
                            });
                    }
                    catch (Exception exception)
                    {
                        linkError.Text =
                            "无法打开配置说明："
                            + exception.GetBaseException()
                            .Message;
                        linkError.Visibility = Visibility.Visible;
                    }
                });
            panel.Children.Add(instructions);

            var cancelButton = SmallButton(
                "取消本次",
                "结束本批次，保留已经完成的结果",
                () => dialog.Close());
            // IsCancel lets Esc close the dialog, which leaves accepted false.
            cancelButton.IsCancel = true;
            panel.Children.Add(cancelButton);

            var continueButton = SmallButton(
                session.IsV1
                    ? "已配置，"
                      + "改用离线"
                    : "配置并使用离线",
                "仅本批次改用离线，重新识别当前页面并继续后续页面",
                () =>
                {
                    // If cancellation arrived while the dialog was open, continuing just closes it
                    // without accepting.
                    if (cancellation.IsCancellationRequested)
                    {
                        dialog.Close();
                        return;
                    }
                    accepted = true;
                    dialog.Close();
                });
            continueButton.Style = (Style)dialog.FindResource("Q.PrimaryButton");
            panel.Children.Add(continueButton);
            dialog.Content = root;
            // The callback may run on whichever thread cancels the token, so the close is posted
            // to the dispatcher. InvalidOperationException from a dispatcher that has already shut
            // down is ignored. The using block removes the registration once ShowDialog returns,
            // so a later cancellation does not touch the closed dialog.
            using (cancellation.Register(() =>
            {
                try
                {
                    if (!Dispatcher.HasShutdownStarted
                        && !Dispatcher.HasShutdownFinished)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (dialog.IsVisible)
                            {
                                dialog.Close();
                            }
                        }));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }))
            {
                // State is checked again after registering: a token cancelled in the meantime runs
                // its callback at once, and returning here avoids showing a dialog that would only
                // be closed.
                if (cancellation.IsCancellationRequested
                    || closed
                    || closingWindows)
                {
                    return false;
                }
                dialog.ShowDialog();
            }
            // Cancellation is checked again, so a user who accepted just as the batch was
            // cancelled still gets false.
            return accepted && !cancellation.IsCancellationRequested;
        }

        /// <summary>
        /// True only when the parameters window exists and is visible and its content border is
        /// shown; a hidden border alone counts as closed.
        /// </summary>
        private bool ParametersOpen
        {
            get
            {
                return parameterWindow != null
                       && parameterWindow.IsVisible
                       && parameterBorder != null
                       && parameterBorder.Visibility == Visibility.Visible;
            }
        }

        /// <summary>
        /// Only the theme preference changes here; the current accent preference is passed through
        /// unchanged to every window.
        /// </summary>
        private void ApplyWorkbenchTheme(string preference)
        {
            ApplyAppearanceToWindows(
                preference,
                CurrentAccentPreference);
        }
    }
}
