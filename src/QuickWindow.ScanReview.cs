/*
 * Drives the scan-correction review: switching the preview between the original page, the enhanced
 * effect and the border mask, rendering the effect in the background, resetting or confirming a
 * page's corners, and gating export on review. Per-page drafts live in scanPages keyed by path,
 * while scanPaths gives page order; page numbers passed to LoadScanPreviewAsync are one-based
 * positions in scanPaths. previewEffectMode and scanMaskMode select the view. Background renders
 * and detection passes are each tagged with an incremented version counter and a cancellation
 * token, so only the newest pass may publish results or clear its busy flag. A nested helper
 * restores a clipboard auto-read checkbox from the owner's setting.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// Returns to the unprocessed view and cancels any in-flight render; with no draft for the
        /// current path it reloads the preview page instead.
        /// </summary>
        private async Task ShowScanOriginalAsync() {
            if (!scanCorrectionActive) {
                return;
            }
            StopAutoClose(true);
            previewEffectMode = false;
            scanMaskMode = false;
            CancelScanRender();
            ScanPageDraft page = CurrentScanPage();
            if (page == null) {
                await LoadScanPreviewAsync(previewPage);
                return;
            }
            ShowScanDraft(page);
            RefreshScanPreviewControls();
            // When corners changed after the last effect, a render is queued so the effect is
            // current when the user switches back.
            if (page.EffectRevision != page.Revision) {
                ScheduleScanRender();
            }
        }

        private async Task ShowScanEffectAsync() {
            if (!scanCorrectionActive || busy) {
                return;
            }
            ScanPageDraft unconfirmed = CurrentScanPage();
            // A page flagged RequiresReview cannot show its effect until it is confirmed; the
            // request is ignored without feedback.
            if (unconfirmed != null && unconfirmed.RequiresReview && !unconfirmed.ReviewConfirmed) {
                return;
            }
            StopAutoClose(true);
            previewEffectMode = true;
            scanMaskMode = false;
            // The view switches first so the mode change is visible at once, then the effect is
            // rendered or taken from cache.
            ShowScanDraft(CurrentScanPage());
            RefreshScanPreviewControls();
            if (CurrentScanPage() == null) {
                await LoadScanPreviewAsync(previewPage);
                return;
            }
            await RenderScanEffectAsync();
        }

        private async Task ShowScanMaskAsync() {
            // The mask view exists only when the borderMode argument is present and not "off"; a
            // missing key counts as "off".
            if (!scanCorrectionActive || busy || scanArguments == null || ScanStyles.String(scanArguments, "borderMode", "off") == "off") {
                return;
            }
            StopAutoClose(true);
            previewEffectMode = true;
            scanMaskMode = true;
            ShowScanDraft(CurrentScanPage());
            RefreshScanPreviewControls();
            if (CurrentScanPage() == null) {
                await LoadScanPreviewAsync(previewPage);
                return;
            }
            await RenderScanEffectAsync();
            // The user may have left mask mode while the render was awaited, so the draft is
            // redrawn only if mask mode still holds.
            if (scanCorrectionActive && scanMaskMode) {
                ShowScanDraft(CurrentScanPage());
            }
        }

        private async Task RenderScanEffectAsync() {
            ScanPageDraft page = CurrentScanPage();
            if (!scanCorrectionActive || busy || scanLoading || page == null) {
                return;
            }
            // Because && binds tighter than ||, a mask counts as available when it is in memory,
            // or when MaskPath is non-blank and its file exists.
            bool hasMask = page.Mask != null || !string.IsNullOrWhiteSpace(page.MaskPath) && File.Exists(QuickSession.IoPath(page.MaskPath));
            // Cache hit: the effect matches the current corner revision, and in mask mode a mask
            // is available, so no render is started.
            if (page.Effect != null && page.EffectRevision == page.Revision && (!scanMaskMode || hasMask)) {
                if (previewEffectMode) {
                    ShowScanDraft(page);
                }
                RefreshScanPreviewControls();
                return;
            }
            CancelScanRender();
            // Bumping the version makes any older render that finishes later fail the version
            // check; the captured revision detects corner edits made while this render runs.
            int version = ++scanRenderVersion;
            int revision = page.Revision;
            scanRenderCancellation = new CancellationTokenSource();
            CancellationToken token = scanRenderCancellation.Token;
            // Per-render keys go into a copy, so the shared scanArguments is not changed by
            // maxEdge or the source signature.
            Dictionary<string, object> arguments = new Dictionary<string, object>(scanArguments);
            arguments["maxEdge"] = 1400;
            arguments["scanSourceSignature"] = page.SourceSignature;
            double[][] corners = CopyScanCorners(page.Corners);
            scanRendering = true;
            scanStatus.SetResourceReference(TextBlock.ForegroundProperty, "Q.Muted");
            scanStatus.Text = previewEffectMode ? "正在更新增强效果…" : "正在后台更新增强效果，可继续调整四角。";
            RefreshScanPreviewControls();
            try {
                try {
                    ScanPreviewResult result = await session.ScanRenderAsync(page.Path, corners, arguments, token, null);
                    // The result is dropped if the window closed, correction ended, the preview
                    // closed, the render was cancelled or superseded, the corners changed, or a
                    // different path is now current. Example: render version 3 starts at revision
                    // 5; a corner drag raises the revision to 6, so the result is discarded.
                    if (closed || !scanCorrectionActive || !previewOpen || token.IsCancellationRequested || version != scanRenderVersion || revision != page.Revision || !string.Equals(page.Path, scanCurrentPath, StringComparison.OrdinalIgnoreCase)) {
                        return;
                    }
                    page.EffectPath = result.OutputPath;
                    page.Effect = LoadScanBitmap(result.OutputPath);
                    page.EffectRevision = revision;
                    page.EffectWarnings = result.Warnings ?? new string[0];
                    page.MaskPath = result.MaskPreviewPath;
                    // The in-memory mask is cleared so it cannot pair with the new effect; hasMask
                    // then depends on the new MaskPath file.
                    page.Mask = null;
                    page.ProcessingNotes = result.ProcessingNotes ?? new string[0];
                    if (previewEffectMode) {
                        ShowScanDraft(page);
                    }
                    else {
                        scanStatus.Text = "拖动四角微调边缘，切换“效果”即可查看增强结果。";
                    }
                    RefreshScanWarnings(page);
                }
                catch (OperationCanceledException) {
                }
                catch (Exception ex) {
                    // Failures are shown only while this render is still the newest; cancellations
                    // are swallowed above.
                    if (!closed && scanCorrectionActive && version == scanRenderVersion) {
                        scanStatus.Text = ex.GetBaseException().Message;
                        scanStatus.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
                    }
                }
            }
            finally {
                // Only the newest render clears scanRendering, so an older render ending late
                // cannot clear a flag a newer render set.
                if (version == scanRenderVersion) {
                    scanRendering = false;
                    RefreshScanPreviewControls();
                }
            }
        }

        private async Task ResetScanCornersAsync() {
            if (!scanCorrectionActive || busy || scanLoading || scanCurrentPath == null) {
                return;
            }
            // Dropping the draft discards edited corners, cached effect and confirmation before
            // the page is reloaded.
            scanPages.Remove(scanCurrentPath);
            previewEffectMode = false;
            scanMaskMode = false;
            await LoadScanPreviewAsync(previewPage);
        }

        private async Task ExportScanAsync() {
            if (!scanCorrectionActive || scanOperation == null || busy || scanLoading) {
                return;
            }
            // Rendering is cancelled before export; the review gate may load pages or redirect to
            // one that needs confirming.
            CancelScanRender();
            if (!await EnsureScanReviewReadyAsync()) {
                return;
            }
            Dictionary<string, object> arguments = BuildScanExportArguments(scanArguments);
            // Export covers every path in scanPaths, not only the page on screen.
            await ExecuteOperation(scanOperation.Key, scanOperation.Label, arguments, null, scanPaths.ToArray(), null, null, scanOperation);
            if (!closed && scanCorrectionActive) {
                RefreshScanPreviewControls();
            }
        }

        private async Task ConfirmScanPageAsync() {
            ScanPageDraft page = CurrentScanPage();
            if (page == null || busy || scanLoading || !ValidScanCorners(page.Corners)) {
                return;
            }
            page.ReviewConfirmed = true;
            // The first unconfirmed draft in scanPaths order wins; paths with no draft yet are
            // skipped. Example: with pages a, b, c and b unconfirmed, page 2 is loaded.
            ScanPageDraft next = scanPaths
                .Where(path => scanPages.ContainsKey(path))
                .Select(path => scanPages[path])
                .FirstOrDefault(draft => !draft.ReviewConfirmed);
            if (next != null) {
                previewEffectMode = false;
                scanMaskMode = false;
                await LoadScanPreviewAsync(scanPaths.IndexOf(next.Path) + 1);
                return;
            }
            // Every loaded draft is confirmed, so the current page stays on screen.
            ShowScanDraft(page);
            scanStatus.Text = "本页四角已确认；可继续检查其他图片或导出。";
            RefreshScanPreviewControls();
        }

        private async Task<bool> EnsureScanReviewReadyAsync() {
            if (!scanCorrectionActive) {
                return true;
            }
            // Pages never opened have no draft; their corners are detected one at a time before
            // confirmation can be checked.
            string[] pending = scanPaths.Where(path => !scanPages.ContainsKey(path)).ToArray();
            if (pending.Length > 0) {
                CancelScanLoad();
                scanLoadCancellation = new CancellationTokenSource();
                CancellationToken token = scanLoadCancellation.Token;
                int version = ++scanLoadVersion;
                scanLoading = true;
                RefreshScanPreviewControls();
                Dictionary<string, object> arguments = new Dictionary<string, object>(scanArguments);
                try {
                    try {
                        for (int i = 0; i < pending.Length; i++) {
                            scanStatus.Text = "检查本批图片边缘 " + (i + 1) + " / " + pending.Length + " · " + System.IO.Path.GetFileName(pending[i]);
                            ScanPreviewResult result = await session.ScanDetectAsync(pending[i], arguments, token, null);
                            // If ScanLoadCurrent fails for this version and token, the pass stops
                            // and export does not proceed.
                            if (!ScanLoadCurrent(version, token)) {
                                return false;
                            }
                            scanPages[pending[i]] = CreateScanDraft(pending[i], result, false);
                        }
                    }
                    catch (OperationCanceledException) {
                        return false;
                    }
                    catch (Exception ex) {
                        if (ScanLoadCurrent(version, token)) {
                            scanStatus.Text = ex.GetBaseException().Message;
                            scanStatus.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
                        }
                        return false;
                    }
                }
                finally {
                    // As with rendering, only the newest detection pass clears scanLoading.
                    if (version == scanLoadVersion) {
                        scanLoading = false;
                        RefreshScanPreviewControls();
                    }
                }
            }
            if (closed || !scanCorrectionActive) {
                return false;
            }
            // The loop above has filled drafts for the pending paths, so every path is looked up
            // directly.
            ScanPageDraft unconfirmed = scanPaths
                .Select(path => scanPages[path])
                .FirstOrDefault(draft => !draft.ReviewConfirmed);
            if (unconfirmed == null) {
                return true;
            }
            previewEffectMode = false;
            scanMaskMode = false;
            // Export is blocked and the first unconfirmed page is opened for review; false tells
            // the caller to stop.
            await LoadScanPreviewAsync(scanPaths.IndexOf(unconfirmed.Path) + 1);
            if (!closed && scanCorrectionActive) {
                scanStatus.Text = "请先核对并确认这张图片的四角，再继续导出。";
                RefreshScanWarnings(CurrentScanPage());
            }
            return false;
        }

        private sealed partial class ClipboardAutoReadState {
            public CheckBox automatic;
            public TextBlock feedback;
            public bool restoring;
            public Action changed;
            public QuickWindow owner;
            /// <summary>
            /// restoring is true while IsChecked is set from the owner's setting, letting change
            /// handlers that read it tell this from a user click; finally clears it even if the
            /// read throws.
            /// </summary>
            public void RestoreAutomatic(object sender, RoutedEventArgs e) {
                restoring = true;
                try {
                    automatic.IsChecked = owner.IsMarkdownClipboardAutoReadEnabled();
                }
                finally {
                    restoring = false;
                }
            }
        }
    }
}
