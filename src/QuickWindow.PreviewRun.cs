/*
 * Renders previews into the shared preview pane. StartOrCancelPreviewAsync shows the active
 * conversion's effect using the panel's current arguments, while BeginPreviewAsync renders a
 * Markdown file with the saved Markdown-to-PDF defaults. Both bump previewVersion and replace
 * previewCancellation before awaiting the session, and after the await both drop the result unless
 * the window is open, the pane still shown and their version still current. A finished render is
 * loaded from its image path into a frozen bitmap, and the page box, labels and step buttons are
 * set from the returned unit and total.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        private async Task StartOrCancelPreviewAsync(int? requestedUnit) {
            // Runs only for document-conversion previews with the parameter panel open; Markdown
            // operations inside the Markdown workspace go to that workspace's own preview instead.
            if (busy || !ParametersOpen || !IsDocumentConversionPreview(activeOperation)) return;
            if (markdownWorkspaceActive && IsMarkdownOperation(activeOperation)) {
                await ShowMarkdownWorkspacePreviewAsync(requestedUnit);
                return;
            }
            if (!EnsureFullPanelForAdvancedAction(true)) return;
            StopAutoClose(true);
            // Starts as the current version so a failure before the bump below, such as having no
            // previewable file, is still reported; it is then moved to this run's own version.
            int thisVersion = previewVersion;
            QuickFile source;
            try {
                source = ParameterPreviewFile();
                if (!EffectPreviewFileAvailable()) throw new ArgumentException(IsMarkdownOperation(activeOperation) ? "请先添加或粘贴 Markdown 文本。" : "请选择一份 PDF 预览长图。");
                var operationArguments = ReadCurrentParameterArguments(true, false);
                // With separate ranges on, a range typed for this file replaces the shared pages
                // argument.
                if (separateRanges != null && separateRanges.IsChecked == true && fileRanges.TryGetValue(source.Path, out TextBox fileRange)) operationArguments["pages"] = fileRange.Text.Trim();
                var effectOperation = activeOperation;
                // An explicit unit wins; otherwise a refresh of the same file already showing
                // effects keeps its page (previewPage 3 gives 3), and any other file starts at 1.
                int entryPage = requestedUnit ?? (string.Equals(source.Path, previewPath, StringComparison.OrdinalIgnoreCase) && previewEffectMode ? previewPage : 1);
                if (!previewOpen) {
                    previewEffectMode = false;
                    TogglePreview();
                }
                CancelPreview();
                int effectVersion = ++previewVersion;
                thisVersion = effectVersion;
                previewEffectMode = true;
                effectDirty = false;
                RefreshEffectControls();
                previewCancellation = new CancellationTokenSource();
                var cancellation = previewCancellation.Token;
                previewImage.Source = null;
                previewPath = source.Path;
                previewMessage.Text = IsMarkdownOperation(effectOperation) ? "正在排版 Markdown 并生成预览…" : "正在生成当前长图分组预览…";
                previewMessage.Visibility = Visibility.Visible;
                previousPage.IsEnabled = nextPage.IsEnabled = previewPageBox.IsEnabled = usePreviewPage.IsEnabled = false;
                // PDF passwords are resolved before rendering, starting from any password already
                // in the arguments or an empty string.
                if (source.Kind == "pdf") operationArguments["password"] = await EnsureDocumentPasswordAsync(source.Path, operationArguments.ContainsKey("password") ? Convert.ToString(operationArguments["password"]) : "", cancellation);
                var result = await session.PreviewDocumentEffectAsync(effectOperation, operationArguments, source.Path, entryPage, 720, !requestedUnit.HasValue, cancellation);
                // Also discards the image if the active operation changed during the render.
                if (closed || !previewOpen || effectVersion != previewVersion || cancellation.IsCancellationRequested || activeOperation != effectOperation) return;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit so the image file is not held open,
                // and Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(result.ImagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                previewImage.Source = bitmap;
                previewMessage.Visibility = Visibility.Collapsed;
                previewPage = result.Unit;
                previewTotal = result.Total;
                previewPageBox.Text = result.Unit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                previewPageLabel.Text = " / " + result.Total + " " + result.UnitLabel;
                previewTitle.Text = "处理效果 · " + source.Name;
                string effectInfo = "第 " + result.Unit + " / " + result.Total + " " + result.UnitLabel + " · 源页码 " + result.SourcePages;
                if (result.Width > 0) effectInfo += " · 导出尺寸 " + result.Width + " × " + result.Height;
                if (result.SplitForLimits) effectInfo += " · 已按尺寸上限提前拆组";
                previewTitle.ToolTip = effectInfo;
                if (effectState != null) {
                    effectState.Text = effectInfo + " · 缩小预览，尚未导出";
                    effectState.Visibility = Visibility.Visible;
                }
                // With unit 1 of 1, both step buttons stay disabled.
                previousPage.IsEnabled = result.Unit > 1;
                nextPage.IsEnabled = result.Unit < result.Total;
                previewPageBox.IsEnabled = true;
                UpdatePreviewPageTarget();
            } catch (OperationCanceledException) { }
            catch (Exception ex) {
                // Cancellation is silent. Other errors show only while the window is open and no
                // newer preview has started, and they are mirrored to the parameter error line
                // when it exists.
                if (!closed && thisVersion == previewVersion) {
                    previewMessage.Text = ex.GetBaseException().Message;
                    previewMessage.Visibility = Visibility.Visible;
                    if (parameterError != null) {
                        parameterError.Text = ex.GetBaseException().Message;
                        parameterError.Visibility = Visibility.Visible;
                    }
                }
            }
        }
        private async Task BeginPreviewAsync(QuickFile file, int requestedPage) {
            // Only Markdown files get this preview, and only while the pane is open and no job
            // runs.
            if (file == null || file.Kind != "markdown" || !previewOpen || closed || busy) return;
            CancelPreview();
            int version = ++previewVersion;
            previewCancellation = new CancellationTokenSource();
            var cancellation = previewCancellation.Token;
            previewEffectMode = false;
            previewPath = file.Path;
            focusedPath = file.Path;
            previewImage.Source = null;
            previewTitle.Text = "Markdown 排版 · " + file.Name;
            previewTitle.ToolTip = file.Path;
            usePreviewPage.IsEnabled = previousPage.IsEnabled = nextPage.IsEnabled = previewPageBox.IsEnabled = false;
            usePreviewPage.Visibility = Visibility.Collapsed;
            previewMessage.Text = "正在排版 Markdown 并生成渲染预览…";
            previewMessage.Visibility = Visibility.Visible;
            try {
                var defaults = GetOperationDefaults(Find("markdownPdf"));
                // Transient Markdown text gets its encoding argument forced to utf-8, whatever the
                // saved default says.
                if (session.IsTransientMarkdown(file.Path)) defaults["encoding"] = "utf-8";
                var result = await session.PreviewDocumentEffectAsync("markdownPdf", defaults, file.Path, requestedPage, 900, false, cancellation);
                // Besides the version check, the preview path must still be this file, compared
                // ignoring case, so switching files drops a late result.
                if (closed || !previewOpen || version != previewVersion || cancellation.IsCancellationRequested || !string.Equals(previewPath, file.Path, StringComparison.OrdinalIgnoreCase)) return;
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(result.ImagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                previewImage.Source = bitmap;
                previewMessage.Visibility = Visibility.Collapsed;
                previewPage = result.Unit;
                previewTotal = result.Total;
                previewPageBox.Text = result.Unit.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The unit label is fixed to pages here, unlike the effect preview, which uses the
                // result's own label.
                previewPageLabel.Text = " / " + result.Total + " 页";
                previousPage.IsEnabled = result.Unit > 1;
                nextPage.IsEnabled = result.Unit < result.Total;
                previewPageBox.IsEnabled = true;
                previewTitle.ToolTip = file.Path + "\n按“Markdown 转 PDF”的已保存参数预览；本次编辑可从 Markdown 工作区打开。";
            } catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed && previewOpen && version == previewVersion) { previewMessage.Text = ex.GetBaseException().Message; previewMessage.Visibility = Visibility.Visible; } }
        }
    }
}
