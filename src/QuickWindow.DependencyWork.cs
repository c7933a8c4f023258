/*
 * Funnels the window's dependency actions (archive import, offline-package import, configure-all,
 * remove) into one runner, RunDependencyWork. The runner drops overlapping calls via busy and owns
 * a per-run CancellationTokenSource, which it publishes in operationCancellation. It sends
 * progress to the settings feedback and progress bar, then recomputes startupReady and refreshes
 * the dependency status. The like and hide-like buttons are handled separately: LikeHider persists
 * the hidden choice and collapses the buttons, while RequestLikeAsync disables both during a
 * request. ResultCopyButtons forwards copy clicks to the owner.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : System.Windows.Window
    {
        private sealed partial class DependencyActions
        {
            internal sealed partial class DependencyRow
            {
                public async void ImportArchive()
                {
                    // The import object carries the row, its actions and the picker, so its Run
                    // method has them when the runner later invokes it as the work delegate.
                    var import = new ArchiveImport();
                    import.row = this;
                    import.actions = actions;
                    var pick = new Microsoft.Win32.OpenFileDialog();
                    pick.Filter = "组件原始归档|*.zip;*.tgz;*.gz|所有文件|*.*";
                    pick.CheckFileExists = true;
                    import.pick = pick;
                    // Closing or cancelling the dialog yields false or null, and only an explicit
                    // true starts work.
                    bool? picked = import.pick.ShowDialog(actions.dialog);
                    if (picked == true)
                    {
                        // The title falls back to id when name is empty; for example, name "" and
                        // id "abc" puts "abc" in the title. If another dependency job is running,
                        // this request is dropped without feedback.
                        await actions.owner.RunDependencyWork(
                            import.Run,
                            "导入 " + (name.Length > 0 ? name : id));
                    }
                }

                public async void RemoveDependency()
                {
                    // The label uses the same empty-name fallback, while id alone selects what is
                    // removed.
                    await actions.owner.RemoveDependencyFromSettings(id, name.Length > 0 ? name : id);
                }
            }

            public async void ImportOfflinePackage()
            {
                // Same pattern as the archive import, except that actions is the enclosing
                // instance itself and no row is involved.
                var import = new OfflinePackageImport();
                import.actions = this;
                var pick = new Microsoft.Win32.OpenFileDialog();
                pick.Filter = "基础 PDF 离线依赖包|*.zip";
                pick.CheckFileExists = true;
                import.pick = pick;
                bool? picked = import.pick.ShowDialog(dialog);
                if (picked == true)
                {
                    await owner.RunDependencyWork(
                        import.Run,
                        "导入离线包");
                }
            }
        }

        /// <summary>
        /// The handler collapses both the window's like buttons and the specific hide button it was
        /// built with.
        /// </summary>
        private sealed class LikeHider
        {
            public DependencyActions actions;
            public Button hide;
            public void OnHideClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    // HideLike runs first, so if persisting the hidden state throws, no button is
                    // collapsed and the error goes to the settings feedback instead.
                    actions.owner.session.HideLike();
                    if (actions.owner.likeButton != null) actions.owner.likeButton.Visibility = Visibility.Collapsed;
                    if (actions.owner.hideLikeButton != null) actions.owner.hideLikeButton.Visibility = Visibility.Collapsed;
                    hide.Visibility = Visibility.Collapsed;
                    actions.owner.SettingsFeedback("", false);
                }
                catch (Exception error)
                {
                    actions.owner.SettingsFeedback("隐藏状态未保存：" + error.Message, true);
                }
            }
        }

        /// <summary>
        /// Adapts configure-all to the runner's delegate shape so it gets the same busy guard,
        /// cancellation and progress reporting.
        /// </summary>
        private async Task ConfigureAllDependenciesWork(IProgress<QuickProgress> progress, CancellationToken token)
        {
            await session.EnsureAllDependenciesAsync(
                progress,
                token);
        }

        private async void ConfigureAllDependencies()
        {
            await RunDependencyWork(
                ConfigureAllDependenciesWork, "配置全部依赖");
        }

        private async void RemoveAllDependencies()
        {
            // The id "all" is passed where a single dependency id would otherwise go.
            await RemoveDependencyFromSettings("all", "本动作管理的全部依赖");
        }

        private async Task RunDependencyWork(Func<IProgress<QuickProgress>, CancellationToken, Task> work, string title)
        {
            // Re-entrant calls are dropped rather than queued, and the caller receives an
            // already-completed task.
            if (busy)
            {
                return;
            }
            StopAutoClose(true);
            // Captured before the work runs so the finally block can detect a not-ready to ready
            // transition.
            bool wasReady = startupReady;
            var cancellation = new CancellationTokenSource();
            // The progress filter compares against this field by reference, so reports from an
            // older, replaced run are ignored.
            operationCancellation = cancellation;
            SetBusy(true);
            SettingsFeedback(title + "…", false);
            try
            {
                try
                {
                    CancellationToken token = cancellation.Token;
                    // Reports that arrive after the window closed, after cancellation, or after
                    // another run replaced operationCancellation are discarded.
                    IProgress<QuickProgress> progress = new Progress<QuickProgress>(delegate(QuickProgress item)
                    {
                        if (
                            closed ||
                            token.IsCancellationRequested ||
                            !object.ReferenceEquals(operationCancellation, cancellation)
                        )
                        {
                            return;
                        }
                        SettingsFeedback(item.Message, false);
                        if (settingsDependencyProgress != null)
                        {
                            // A negative percent means unknown. For example, -1 turns on
                            // indeterminate mode and clamps the value to 0, while 150 clamps to
                            // 100.
                            settingsDependencyProgress.IsIndeterminate = item.Percent < 0;
                            settingsDependencyProgress.Value = Math.Max(
                                0,
                                Math.Min(100, item.Percent)
                            );
                        }
                    });
                    await work(progress, token);
                    SettingsFeedback("", false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is not treated as a failure; the feedback is simply cleared.
                    SettingsFeedback("", false);
                }
                catch (Exception exception)
                {
                    // GetBaseException unwraps wrapper exceptions so the innermost message is
                    // shown.
                    SettingsFeedback(title + "未完成：" + exception.GetBaseException().Message, true);
                }
            }
            finally
            {
                // Clearing the field makes any late progress from this run fail the reference
                // check.
                operationCancellation = null;
                cancellation.Dispose();
                // Readiness and status refresh are skipped when the window is closed or is closing
                // after a cancellation.
                if (!closed && !closeAfterCancel)
                {
                    try
                    {
                        // The window is ready in compact mode, when startup dependencies are
                        // deferred, or when no setup is needed. Any exception from the check
                        // counts as not ready.
                        startupReady = IsCompactMode || session.Settings.DeferStartupDependencies || !session.NeedsStartupDependencySetup();
                    }
                    catch
                    {
                        startupReady = false;
                    }
                    // Only on the false-to-true transition are the result panel and hint cleared
                    // and replaced with the ready prompt.
                    if (startupReady && !wasReady)
                    {
                        resultPanel.Children.Clear();
                        resultPanel.Visibility = Visibility.Collapsed;
                        hint.Text = "";
                        hint.Visibility = Visibility.Collapsed;
                        ShowMessage(
                            "选择操作即可处理当前文件。",
                            false
                        );
                    }
                    // A refresh failure is reported, but it does not prevent SetBusy(false) below.
                    try
                    {
                        if (refreshDependencyStatus != null)
                        {
                            refreshDependencyStatus();
                        }
                    }
                    catch (Exception exception)
                    {
                        SettingsFeedback(
                            "组件状态未能刷新：" + exception.Message,
                            true
                        );
                    }
                }
                // This runs on every path, so busy is always released.
                SetBusy(false);
                // allowClose is raised before Close so the pending close goes through once the
                // work has unwound.
                if (closeAfterCancel && !closed)
                {
                    allowClose = true;
                    Close();
                }
            }
        }

        private async Task RequestLikeAsync()
        {
            // Ignored while a request is in flight or once the like entry is hidden.
            if (likeBusy || session.Settings.LikeHidden)
            {
                return;
            }
            // When likes are unavailable, the explanation is shown and the buttons are left
            // untouched.
            if (!session.LikeAvailable)
            {
                likeFeedback.Text = "当前客户端的内置点赞入口尚未适配，暂不能发起点赞。可在帮助中查看支持范围。";
                likeFeedback.Visibility = Visibility.Visible;
                return;
            }
            likeBusy = true;
            if (likeButton != null)
            {
                likeButton.IsEnabled = false;
            }
            if (hideLikeButton != null)
            {
                hideLikeButton.IsEnabled = false;
            }
            try
            {
                try
                {
                    // The buttons are collapsed right after the request starts, so the like cannot
                    // be offered again while it is awaited.
                    Task<string> request = session.RequestLike();
                    if (likeButton != null)
                    {
                        likeButton.Visibility = Visibility.Collapsed;
                    }
                    if (hideLikeButton != null)
                    {
                        hideLikeButton.Visibility = Visibility.Collapsed;
                    }
                    string message = await request;
                    if (
                        !closed &&
                        !string.IsNullOrWhiteSpace(message)
                    )
                    {
                        // Only messages containing one of the three markers are shown; any other
                        // non-blank message is dropped.
                        if (
                            message.IndexOf("不明", StringComparison.Ordinal) >= 0 ||
                            message.IndexOf("未确认", StringComparison.Ordinal) >= 0 ||
                            message.IndexOf("未完成", StringComparison.Ordinal) >= 0
                        )
                        {
                            likeFeedback.Text = message;
                            likeFeedback.Visibility = Visibility.Visible;
                        }
                    }
                }
                catch (Exception exception)
                {
                    // When LikeHidden is set after a failure, both buttons are collapsed
                    // explicitly. That flag also selects the message prefix below.
                    if (session.Settings.LikeHidden)
                    {
                        if (likeButton != null)
                        {
                            likeButton.Visibility = Visibility.Collapsed;
                        }
                        if (hideLikeButton != null)
                        {
                            hideLikeButton.Visibility = Visibility.Collapsed;
                        }
                    }
                    if (!closed)
                    {
                        likeFeedback.Text =
                            (
                                session.Settings.LikeHidden
                                ? "点赞请求未完成："
                                : "隐藏状态保存失败："
                            ) + exception.GetBaseException().Message;
                        likeFeedback.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                // The buttons are re-enabled only while the like entry is not hidden, so a hidden
                // entry stays disabled.
                likeBusy = false;
                if (!session.Settings.LikeHidden)
                {
                    if (likeButton != null)
                    {
                        likeButton.IsEnabled = true;
                    }
                    if (hideLikeButton != null)
                    {
                        hideLikeButton.IsEnabled = true;
                    }
                }
            }
        }

        private async void SubmitParametersClick()
        {
            await SubmitParameters();
        }

        private sealed partial class ResultCopyButtons
        {
            /// <summary>
            /// outputs feeds file copying and textOutputs feeds text copying, and both are carried
            /// out by owner.
            /// </summary>
            public List<QuickOutput> outputs;
            public List<QuickOutput> textOutputs;
            public QuickWindow owner;
            public async void CopyFiles()
            {
                await owner.CopyOutputFilesAsync(outputs);
            }
            public async void CopyTexts()
            {
                await owner.CopyOutputTextsAsync(textOutputs);
            }
        }
    }
}
