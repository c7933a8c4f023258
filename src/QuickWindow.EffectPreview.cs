/*
 * Retries a previous run, switches the preview pane between the plain source page and a rendered
 * effect of the current parameters, and forwards page-document commands to shared managers. The
 * effect preview checks the current state, resolves the password, probes the page count, clamps
 * the page and renders one page image. It shares previewVersion and previewCancellation with other
 * preview code: each new render bumps the version and cancels the token, and any older render that
 * finishes later sees the mismatch and discards its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        private async Task RetryRunAsync(WorkflowRun run, QuickResult previous, List<string> retry)
        {
            // An empty retry list, or a call while another job runs, does nothing.
            if (busy || retry.Count == 0) return;
            StopAutoClose(true);
            // For an aggregate result, the retry uses every original input path instead of the
            // supplied subset.
            if (previous.IsAggregate)
                retry = previous.InputPaths.ToList();
            // A stored function identity takes priority; without one, the operation is found by
            // its name.
            Op operation = string.IsNullOrEmpty(run.FunctionIdentity) ? Find(run.Operation) : FindOperationByIdentity(run.FunctionIdentity);
            if (operation == null)
            {
                ShowMessage("原独立功能已被删除，无法从此结果重试。", true);
                return;
            }
            await ExecuteOperation(run.Operation, run.Label, CloneWorkflowArguments(run.Arguments), run.Ranges, retry, previous, run, operation);
        }

        private async void ShowOriginalPreview()
        {
            // When scan correction is active, its own original view is shown; otherwise effect
            // mode and the dirty flag are cleared before the plain page reloads.
            if (!scanCorrectionActive)
            {
                previewEffectMode = false;
                effectDirty = false;
                RefreshEffectControls();
                await LoadPreview(previewPage);
            }
            else
                await ShowScanOriginalAsync();
        }

        private async void ShowEffectPreview()
        {
            if (scanCorrectionActive)
                await ShowScanEffectAsync();
            else
                await ShowEffectPreviewAsync(null);
        }

        private async Task ShowEffectPreviewAsync(int? requestedPage = null)
        {
            // Returns silently when busy, when the parameter panel is closed, or when the active
            // operation has no effect preview.
            if (busy || !ParametersOpen || !SupportsEffectPreview(activeOperation)) return;
            if (IsDocumentConversionPreview(activeOperation))
            {
                // Document conversions use a separate preview path, which can start a preview or
                // cancel one that is running.
                await StartOrCancelPreviewAsync(requestedPage);
                return;
            }
            if (!EnsureFullPanelForAdvancedAction(true)) return;
            StopAutoClose(true);
            // Captured before the try so the catch can compare versions even if the failure comes
            // before the version is bumped.
            int renderVersion = previewVersion;
            try
            {
                QuickFile sourceFile = ParameterPreviewFile();
                if (sourceFile == null || sourceFile.Kind != "pdf")
                    throw new System.ArgumentException("请选择一份 PDF 查看本次效果。");
                Dictionary<string, object> effectArguments = ReadCurrentParameterArguments(true, false);
                // When ranges are set per file, this file's range box overrides the shared "pages"
                // argument.
                if (separateRanges != null
                    && separateRanges.IsChecked == true
                    && fileRanges.TryGetValue(sourceFile.Path, out TextBox rowRange))
                    effectArguments["pages"] = rowRange.Text.Trim();
                string operation = activeOperation;
                // Uses the requested page, else the current preview page if the same file
                // (compared case-insensitively) is already shown, else page 1.
                int targetPage = requestedPage ?? (string.Equals(sourceFile.Path, previewPath, System.StringComparison.OrdinalIgnoreCase) ? previewPage : 1);
                if (!previewOpen)
                {
                    previewEffectMode = false;
                    TogglePreview();
                }
                CancelPreview();
                // Incrementing here makes any in-flight render stale, because it compares its
                // captured version after each await.
                renderVersion = ++previewVersion;
                previewEffectMode = true;
                effectDirty = false;
                RefreshEffectControls();
                previewCancellation = new CancellationTokenSource();
                CancellationToken token = previewCancellation.Token;
                previewImage.Source = null;
                previewPath = sourceFile.Path;
                previewMessage.Text = "正在生成当前页效果…";
                previewMessage.Visibility = Visibility.Visible;
                previousPage.IsEnabled = nextPage.IsEnabled = previewPageBox.IsEnabled = usePreviewPage.IsEnabled = false;
                // Starts from the password argument, or an empty string, and writes the resolved
                // password back so the probe and the render both use it.
                string effectPassword = await this.EnsureDocumentPasswordAsync(sourceFile.Path, effectArguments.ContainsKey("password") ? Convert.ToString(effectArguments["password"]) : "", token);
                effectArguments["password"] = effectPassword;
                Dictionary<string, object> probe = await session.ProbeAsync(sourceFile.Path, effectPassword, token, false);
                // Stops if the window closed, a newer preview started, or this one was cancelled
                // while awaiting.
                if (closed || renderVersion != previewVersion || token.IsCancellationRequested) return;
                int pages = probe.TryGetValue("pages", out object pageValue) && pageValue != null ? Convert.ToInt32(pageValue) : 0;
                if (pages < 1)
                    throw new System.IO.InvalidDataException("未取得有效页数，请检查文件和打开密码。");
                // Clamps into 1..pages: a request for page 12 of an 8-page file renders page 8,
                // and 0 becomes 1.
                targetPage = System.Math.Min(System.Math.Max(targetPage, 1), pages);
                string imagePath = await session.PreviewEffectAsync(operation, effectArguments, sourceFile.Path, targetPage, 720, token);
                if (closed || !previewOpen || renderVersion != previewVersion || token.IsCancellationRequested) return;
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image at EndInit so the file is not held open, and Freeze
                // makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new System.Uri(imagePath, System.UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                previewImage.Source = bitmap;
                previewMessage.Visibility = Visibility.Collapsed;
                previewPage = targetPage;
                previewTotal = pages;
                previewPageBox.Text = targetPage.ToString();
                previewPageLabel.Text = " / " + pages;
                previewTitle.Text = "处理效果 · " + sourceFile.Name;
                previewTitle.ToolTip = "源文件第 " + targetPage + " 页；拼版操作显示该页所在拼版组。";
                // Navigation buttons follow the page's position: page 1 of 1 disables both.
                previousPage.IsEnabled = targetPage > 1;
                nextPage.IsEnabled = targetPage < pages;
                previewPageBox.IsEnabled = true;
                UpdatePreviewPageTarget();
                RefreshEffectControls();
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                // Errors are shown only while the window is open and no newer render has started,
                // both in the preview and, if present, in the parameter error label.
                if (!closed && renderVersion == previewVersion)
                {
                    previewMessage.Text = ex.GetBaseException().Message;
                    previewMessage.Visibility = Visibility.Visible;
                    if (parameterError != null)
                    {
                        parameterError.Text = ex.GetBaseException().Message;
                        parameterError.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private async void InsertBlankPages()
        {
            await InsertManagedBlankPagesAsync(null);
        }

        private async void ExportPageDocument()
        {
            if (pageDocument == null) return;
            await ExportManagedDocument(pageDocument, true);
        }

        private async void OverwritePageDocument()
        {
            if (pageDocument == null) return;
            await OverwriteManagedDocument(pageDocument);
        }

        private async void ExportPageDocumentCopy()
        {
            if (pageDocument == null) return;
            await ExportManagedDocument(pageDocument, false);
        }

        private async void SelectPageDocument(PageDocument document)
        {
            // Switching is refused while an export or another job runs.
            if (pageExportBusy || busy) return;
            // Saves the outgoing document's scroll offset so it can be restored when that document
            // is selected again.
            if (pageDocument != null && pageScroll != null)
                pageDocument.Scroll = pageScroll.VerticalOffset;
            // Ends any drag and stops thumbnail loading before the switch, so neither acts on the
            // newly selected document.
            EndPageDrag();
            CancelPageThumbnails();
            pageDocument = document;
            RefreshPageDocuments();
            await RefreshPageDocumentAsync(document);
        }
    }
}
