/*
 * Runs long user commands for the window: favorite page operations on selected PDF pages, two-way
 * settings sync, and the Markdown workspace entry points. A page favorite either rotates the
 * current draft in place or runs an export through the session. While the export runs it holds the
 * busy flags and a cancellation source, and it always releases them in a finally block. Settings
 * sync first prepares the change, then asks the user to confirm. It closes the settings dialog
 * before applying the change and reopens it afterwards. The small async void handlers only forward
 * UI events to the async workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// Returns silently when another operation, shutdown or startup is in progress, or when the
        /// scope lacks a document, draft or pages. Recycled or unavailable operations report a
        /// reason instead.
        /// </summary>
        async Task ExecuteManagedFavorite(PageFavoriteScope scope, Dictionary<string, object> arguments) {
            if (busy || pageExportBusy || closed || closingWindows || !startupReady || scope == null ||
                scope.Document == null || scope.Draft == null || scope.Pages.Count == 0) return;
            if (IsOperationRecycled(OperationIdentity(scope.Operation))) {
                PageFeedback("此功能已移入回收站。", true); return;
            }
            var presetReason = GetPresetFunctionUnavailableReason(scope.Operation);
            if (presetReason.Length > 0) {
                PageFeedback(presetReason, true); return;
            }
            // Rotation never touches the session. It edits the page draft directly, so the scope
            // must still describe the current document, draft and exact selection. Otherwise the
            // call throws rather than rotating the wrong pages.
            if (scope.Operation.Key == "rotate") {
                if (!ReferenceEquals(pageDocument, scope.Document) ||
                    !ReferenceEquals(pageDocument.Draft, scope.Draft) ||
                    !scope.Draft.Selected.SetEquals(scope.Pages.Select(page => page.Id))) {
                    throw new InvalidOperationException("当前页面选择已变化，请重新选择旋转功能。");
                }
                var angle = Convert.ToInt32(arguments["angle"]);
                ChangePageDraft(state => state.RotateSelected(angle));
                RecordOperationUsage(scope.Operation, "pdf"); return;
            }
            // Validation runs before any busy flag or cancellation source is set, so a throw here
            // leaves the window state untouched.
            ValidateManagedPageSources(scope.Pages);
            // Auto-close, page dragging and thumbnail rendering are stopped first, so none of them
            // run while pages are exported.
            StopAutoClose(true);
            EndPageDrag();
            CancelPageThumbnails();
            // The source is stored in a field, which lets other code cancel this run; it is
            // disposed and cleared in the finally block.
            operationCancellation = new CancellationTokenSource();
            pageExportBusy = true;
            SetBusy(true);
            UpdatePageManagerState();
            try {
                // Pages are grouped by file path, ignoring case, so each file's password is
                // resolved once. The result is then copied to every page from that file.
                foreach (var group in scope.Pages.GroupBy(page => page.Path, StringComparer.OrdinalIgnoreCase)) {
                    var password = await EnsureDocumentPasswordAsync(group.Key, group.First().Password,
                        operationCancellation.Token);
                    foreach (var page in group) page.Password = password;
                }
                // The Progress instance is created on the UI thread, so ReportPageExportProgress
                // callbacks are posted back to that thread.
                var progress = new Progress<QuickProgress>(ReportPageExportProgress);
                var result = await session.ExecutePageOperationAsync(scope.Operation.Key, arguments,
                    scope.Pages, scope.Document.Path, progress, operationCancellation.Token);
                AcceptAdvancedResult(result);
                ShowPageExportResult(result);
                // A cancelled run takes priority over an error, and a success message needs an
                // empty error. For example, 4 pages with 2 outputs report 4 pages handled and 2
                // results produced.
                var message = result.Cancelled ? "已取消，已生成的结果保留。" :
                    string.IsNullOrEmpty(result.Error) ?
                    "已处理选中 " + scope.Pages.Count + " 页，生成 " + result.Outputs.Count + " 项结果；页面草稿保留。" :
                    result.Error;
                if (result.Warnings.Count > 0) message += "\n" + string.Join("\n", result.Warnings.ToArray());
                PageFeedback(message, !string.IsNullOrEmpty(result.Error));
                // Usage is recorded only when the run was neither cancelled nor failed.
                if (!result.Cancelled && string.IsNullOrEmpty(result.Error))
                    RecordOperationUsage(scope.Operation, "pdf");
            } catch (OperationCanceledException) {
                PageFeedback("已取消，页面草稿保留。", false);
            } catch (Exception ex) {
                PageFeedback(ex.GetBaseException().Message, true);
            } finally {
                SetBusy(false);
                operationCancellation.Dispose();
                operationCancellation = null;
                pageExportBusy = false;
                RefreshPageDocuments();
                RenderManagedPages(true);
                UpdatePageManagerState();
            }
            // A close requested while the export was running is carried out only after cleanup has
            // finished.
            if (closeAfterCancel) {
                closeAfterCancel = false;
                allowClose = true;
                Close();
            }
        }
        /// <summary>
        /// Passing "local" uploads the saved local settings after a confirmation prompt.
        /// </summary>
        async void RunSourceSettingsCommand() {
            await RunSettingsSyncFromUi("local");
        }

        /// <summary>
        /// Passing "cloud" downloads cloud settings; they are applied only after a second
        /// confirmation.
        /// </summary>
        async void RunCloudSettingsCommand() {
            await RunSettingsSyncFromUi("cloud");
        }

        /// <summary>
        /// Ignored while a sync is already running, the window is closing, or another operation is
        /// busy.
        /// </summary>
        async Task RunSettingsSyncFromUi(string direction) {
            if (settingsSyncRunning || closed || closingWindows || busy) return;
            // The dialog reference is captured so the code can detect, after each await, that the
            // settings dialog was replaced.
            var dialog = settingsDialog;
            if (direction == "cloud") {
                string unavailable = SettingsSyncApplyBlockReason();
                if (unavailable.Length > 0) { SetSettingsSyncFeedback(unavailable, true); return; }
            }
            if (direction != "cloud" && !ConfirmSettingsSyncChange("上传设置",
                "将已保存的本机便携设置上传到当前 Quicker 账号，替换已有云端设置。\n\n当前设置表单和参数草稿不会保存、关闭或清除。本机专用路径、依赖和文件不会上传。",
                "上传设置")) return;
            settingsSyncRunning = true;
            RefreshSettingsSyncUi();
            SetSettingsSyncFeedback(direction == "local" ? "正在上传已保存的设置…" : "正在读取云端设置…", false);
            bool closeSettingsForApply = false;
            bool applied = false;
            // The attempt is linked to the sync lifetime token, so ending that lifetime also
            // cancels this attempt.
            using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(settingsSyncLifetime.Token)) {
                try {
                    settingsSyncCancellation = attempt;
                    var prepared = await session.SettingsSync.PrepareSyncAsync(direction, attempt.Token);
                    // The window may close or the attempt may be cancelled while the await runs,
                    // so nothing is reported in that case.
                    if (closed || closingWindows || attempt.IsCancellationRequested) return;
                    if (!prepared.Success || prepared.Conflict) {
                        SetSettingsSyncFeedback(prepared.Message, true); return;
                    }
                    // A successful prepare with nothing pending has nothing to apply, so only the
                    // result message is shown.
                    if (!prepared.Pending) {
                        SetSettingsSyncFeedback(SettingsSyncResultMessage(prepared), false); return;
                    }
                    if (!ReferenceEquals(dialog, settingsDialog)) {
                        SetSettingsSyncFeedback("云端设置未应用；本机设置保留，请重新点击“同步设置”。", false);
                        return;
                    }
                    string blockReason = SettingsSyncApplyBlockReason();
                    if (blockReason.Length > 0) {
                        SetSettingsSyncFeedback(blockReason, true); return;
                    }
                    string applyMessage =
                        "将用云端便携设置替换当前已保存配置，覆盖前会保留本机备份。\n\n" +
                        "当前设置窗口将关闭，尚未保存的表单修改会放弃。";
                    if (drafts.Count > 0 || parameterOutputEdited.Count > 0)
                        applyMessage += "本次尚未执行的参数草稿也会清除。";
                    applyMessage += "组件路径、绝对输出目录、窗口位置和 PDF 页面编辑不会替换。继续同步？";
                    if (!ConfirmSettingsSyncChange("同步设置", applyMessage,
                        "同步设置")) {
                        SetSettingsSyncFeedback("未应用云端设置，本机配置及草稿保留。", false);
                        return;
                    }
                    // The block check is repeated because state can change while the modal
                    // confirmation is open.
                    blockReason = SettingsSyncApplyBlockReason();
                    if (blockReason.Length > 0) {
                        SetSettingsSyncFeedback(blockReason, true); return;
                    }
                    settingsSyncApplying = true;
                    // Close the dialog before replacing the configuration it is editing.
                    dialog.Close();
                    // If the dialog is still registered after Close, it did not close, so the
                    // configuration is left unchanged.
                    if (settingsDialog != null) {
                        SetSettingsSyncFeedback("设置窗口未关闭，云端配置未应用。", true);
                        return;
                    }
                    closeSettingsForApply = true;
                    // Previews are applied only when no other work is running, the parameters
                    // panel is closed, and no page draft has unsaved changes.
                    bool applyPreviews = !busy && !closed && !closingWindows && !pageExportBusy &&
                        !ParametersOpen && !pageDocuments.Any(document =>
                            document.Draft != null && document.Draft.Dirty);
                    prepared = session.SettingsSync.ApplyPrepared(prepared, applyPreviews);
                    // This is stored before the UI refresh, so the catch block can say the
                    // settings were written but the refresh failed.
                    applied = prepared.Applied;
                    if (prepared.Applied) {
                        drafts.Clear();
                        appliedPresets.Clear();
                        parameterOutputEdited.Clear();
                        EnsureWorkbenchPreferences(true);
                        ApplyAppearanceToWindows(session.Settings.Theme, session.Settings.Accent);
                        // The flag is raised only while IsChecked is set from the code, and it is
                        // cleared even if that assignment throws.
                        restoringContinuous = true;
                        try {
                            if (keepOpen != null) keepOpen.IsChecked = session.Settings.Continuous;
                        } finally { restoringContinuous = false; }
                        RefreshDeferredLikeEntry();
                        UpdateOutputSummary();
                        ApplyMarkdownFeatureSetting();
                    }
                    SetSettingsSyncFeedback(SettingsSyncResultMessage(prepared),
                        !prepared.Success || prepared.Conflict);
                } catch (OperationCanceledException) {
                    if (!closed) SetSettingsSyncFeedback("同步已取消，本机设置保留。", false);
                } catch (Exception ex) {
                    if (!closed) SetSettingsSyncFeedback(
                        (applied ? "设置已写入，但界面刷新未完成：" : "设置同步未完成，本机配置保留：") +
                        ex.GetBaseException().Message, true);
                } finally {
                    // The field is cleared only if it still holds this attempt, so a newer
                    // attempt's source is not dropped.
                    if (ReferenceEquals(settingsSyncCancellation, attempt))
                        settingsSyncCancellation = null;
                    settingsSyncApplying = false;
                    settingsSyncRunning = false;
                    if (!closed && !closingWindows) {
                        // A dialog closed for applying is queued to reopen; otherwise the sync
                        // controls are just refreshed.
                        if (closeSettingsForApply) {
                            settingsSyncOpenNext = true; QueueSettingsSyncReopen();
                        } else RefreshSettingsSyncUi();
                    }
                }
            }
        }

        async void ShowMarkdownWorkspacePreview(object sender, RoutedEventArgs e) {
            await ShowMarkdownWorkspacePreviewAsync(null);
        }

        /// <summary>
        /// Selection changes are skipped while the workspace is loading or busy, or when the
        /// selected item is not a ComboBoxItem. The item's Tag names the source to load.
        /// </summary>
        async void MarkdownSource_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (markdownWorkspaceLoading || busy) return;
            var item = markdownWorkspaceSource.SelectedItem as ComboBoxItem;
            if (item == null) return;
            await LoadMarkdownWorkspaceSourceAsync(Convert.ToString(item.Tag), false);
        }

        /// <summary>
        /// Dragging over the workspace loads clipboard content, passing true to the loader.
        /// </summary>
        async void MarkdownFilesOver(object sender, System.Windows.DragEventArgs e) {
            await LoadMarkdownClipboardAfterEntryAsync(true);
        }

        /// <summary>
        /// Both run buttons share one worker and differ only in the operation key passed to it.
        /// </summary>
        async void RunMarkdownWorkspacePdf(object sender, RoutedEventArgs e) {
            await RunMarkdownWorkspaceAsync("markdownPdf", null);
        }

        async void RunMarkdownWorkspaceImages(object sender, RoutedEventArgs e) {
            await RunMarkdownWorkspaceAsync("markdownImages", null);
        }
    }
}
