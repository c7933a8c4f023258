/*
 * Loads Markdown source files into the window's Markdown workspace, runs Markdown operations on
 * the workspace input and renders previews of the result. Opening and reloading both go through
 * LoadMarkdownWorkspaceSourceAsync, which reuses the cached draft for a path unless a reload is
 * forced, and otherwise reads the file on a worker thread. The read text is applied only if no
 * newer load or edit happened meanwhile. Full previews and page loads share one cancellation
 * source and a preview version counter: each new request bumps the version and cancels the old
 * source, so stale results are dropped. The finally block of a source read runs a deferred
 * expansion render once the last overlapping read ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PdfWorkbench;

public sealed partial class QuickWindow : Window
{
    /// <summary>
    /// Opens the focused file through the cached-draft path when its Kind is "markdown". With no
    /// focused file, or a non-Markdown one, it only shows the workspace and leaves the current
    /// draft in place.
    /// </summary>
    private async Task OpenCurrentAsMarkdownWorkspaceAsync()
    {
        if (busy || closed || closingWindows || !IsMarkdownFeatureEnabled())
        {
            return;
        }

        var file = FocusedFile();
        if (file != null && file.Kind == "markdown")
        {
            await OpenMarkdownWorkspaceForFileAsync(file);
            return;
        }

        ShowMarkdownWorkspace();
    }

    /// <summary>
    /// Returns false without showing the workspace when the file is null or not Markdown, or when
    /// the window cannot act. Otherwise it forces a reread from disk, so a cached draft for that
    /// path is not reused and its text is replaced.
    /// </summary>
    private async Task<bool> ReloadMarkdownWorkspaceFileAsync(QuickFile? file)
    {
        if (file == null || file.Kind != "markdown" || busy || closed || closingWindows || !IsMarkdownFeatureEnabled())
        {
            return false;
        }

        ShowMarkdownWorkspace();
        return await LoadMarkdownWorkspaceSourceAsync(file.Path, true);
    }

    /// <summary>
    /// Uses the same guards as the reload method but passes forceReload false, so an already cached
    /// draft for the same path is restored instead of reread.
    /// </summary>
    private async Task OpenMarkdownWorkspaceForFileAsync(QuickFile? file)
    {
        if (file == null || file.Kind != "markdown" || busy || closed || closingWindows || !IsMarkdownFeatureEnabled())
        {
            return;
        }

        ShowMarkdownWorkspace();
        await LoadMarkdownWorkspaceSourceAsync(file.Path, false);
    }

    /// <summary>
    /// Returns true when the workspace ends up showing the source, whether from a cached draft, an
    /// empty source or a fresh read. Returns false when the guards fail, a newer load supersedes
    /// this one, the user edits during the read, or the read throws.
    /// </summary>
    private async Task<bool> LoadMarkdownWorkspaceSourceAsync(string source, bool forceReload)
    {
        if (busy || closed || closingWindows || !IsMarkdownFeatureEnabled())
        {
            return false;
        }
        if (ParametersOpen && IsMarkdownOperation(activeOperation))
        {
            HideParameters();
        }

        // A null source is treated as empty; the resolved string is used both as the draft
        // dictionary key and as the path that is read.
        source = ResolveMarkdownWorkspaceSource(source ?? "");
        CaptureMarkdownWorkspaceDraft();
        // Each call takes a fresh load version, and later checks compare it with the field so that
        // only the newest load applies its result. Example: load A takes 5 and load B takes 6
        // while A is still reading; A then sees 5 != 6 and returns false.
        var loadVersion = Interlocked.Increment(ref markdownWorkspaceLoadVersion);
        // Snapshot of the edit counter. If it changes while the file is read, the user typed in
        // the meantime, and the read text is dropped rather than overwriting those edits.
        var editVersion = markdownWorkspaceEditVersion;
        if (!forceReload && markdownWorkspaceDrafts.TryGetValue(source, out var existing))
        {
            markdownWorkspaceSuccessfulSourceVersion = loadVersion;
            markdownWorkspaceSourcePath = source;
            ApplyMarkdownWorkspaceDraft(existing);
            RefreshMarkdownWorkspaceSources();
            ShowMarkdownWorkspaceEditor();
            return true;
        }
        // An empty source keeps the current draft's content, clears the source path and needs no
        // disk read.
        if (source.Length == 0)
        {
            markdownWorkspaceSuccessfulSourceVersion = loadVersion;
            markdownWorkspaceSourcePath = "";
            ApplyMarkdownWorkspaceDraft(CurrentMarkdownWorkspaceDraft());
            RefreshMarkdownWorkspaceSources();
            ShowMarkdownWorkspaceEditor();
            return true;
        }

        SetMarkdownWorkspaceFeedback("正在读取 Markdown 文本…", false);
        // The read counter is raised before the try so that the finally block always balances it,
        // even when the read throws.
        markdownWorkspaceSourceReads++;
        try
        {
            var arguments = GetMarkdownWorkspaceArguments(markdownWorkspaceOperation, null);
            // A missing "encoding" argument means UTF-8. Only the exact value "gb18030" selects
            // GB18030; any other value falls back to UTF-8.
            var encodingName = arguments.ContainsKey("encoding") ? Convert.ToString(arguments["encoding"]) : "utf-8";
            var text = await Task.Run(() =>
            {
                var info = new FileInfo(source);
                if (!info.Exists)
                {
                    throw new FileNotFoundException("Markdown 源文件已不存在。", source);
                }
                // Rejects files over 16 * 1024 * 1024 = 16,777,216 bytes before reading anything.
                // Exceptions thrown inside Task.Run surface at the await and reach the catch
                // below, which shows their message.
                if (info.Length > 16 * 1024 * 1024)
                {
                    throw new ArgumentException("MD 文件超过 16 MB，请精简后再编辑。");
                }
                // Both encodings throw on bytes they cannot decode instead of substituting
                // characters, so a file in the wrong encoding becomes an error message, not
                // garbled text.
                var encoding = encodingName == "gb18030"
                    ? Encoding.GetEncoding("GB18030", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)
                    : new UTF8Encoding(false, true);
                var value = File.ReadAllText(source, encoding);
                // A second limit applies to the decoded character count, which can pass the byte
                // check and still exceed the draft store's maximum.
                if (value.Length > QuickMarkdownDraftStore.MaximumTextLength)
                {
                    throw new ArgumentException("MD 文本较大，请直接从文件功能转换。");
                }
                return value;
            });
            // Re-checked after the await because the window may have closed or a newer load may
            // have started while the file was being read.
            if (closed || closingWindows || loadVersion != markdownWorkspaceLoadVersion)
            {
                return false;
            }
            // The user edited during the read: feedback is cleared and the read text is discarded,
            // keeping the typed content.
            if (editVersion != markdownWorkspaceEditVersion)
            {
                RefreshMarkdownWorkspaceSources();
                SetMarkdownWorkspaceFeedback("", false);
                return false;
            }
            // Only Published is carried over from a cached draft for this path; the text, title
            // and resource directory come from the fresh read.
            markdownWorkspaceDrafts.TryGetValue(source, out var current);
            var draft = new MarkdownWorkspaceDraft
            {
                Text = text,
                Title = Path.GetFileNameWithoutExtension(source),
                Resources = session.IsTransientMarkdown(source) ? session.MarkdownResourceDirectory(source) : Path.GetDirectoryName(source),
                Published = current == null ? "" : current.Published
            };
            // Records that this load version succeeded, which the finally block uses to decide
            // whether a deferred render may run.
            markdownWorkspaceSuccessfulSourceVersion = loadVersion;
            markdownWorkspaceDrafts[source] = draft;
            markdownWorkspaceSourcePath = source;
            ApplyMarkdownWorkspaceDraft(draft);
            RefreshMarkdownWorkspaceSources();
            ShowMarkdownWorkspaceEditor();
            SetMarkdownWorkspaceFeedback("", false);
            return true;
        }
        catch (Exception ex)
        {
            // Only the newest load reports its error; failures of superseded loads stay silent.
            if (!closed && loadVersion == markdownWorkspaceLoadVersion)
            {
                RefreshMarkdownWorkspaceSources();
                SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message, true);
            }
            return false;
        }
        finally
        {
            // When the last overlapping read finishes and a render was requested during the reads,
            // the flag is cleared. The expansion handler then runs only if the newest load
            // succeeded. Example: loads 5 and 6 overlap and 6 fails, so the successful version
            // stays below 6 and no render runs.
            markdownWorkspaceSourceReads--;
            if (markdownWorkspaceSourceReads == 0 && markdownWorkspaceRenderAfterSourceLoad)
            {
                markdownWorkspaceRenderAfterSourceLoad = false;
                if (markdownWorkspaceSuccessfulSourceVersion == markdownWorkspaceLoadVersion)
                {
                    OnMarkdownExpandedToWorkbench();
                }
            }
        }
    }

    /// <summary>
    /// Cancels any running preview, then resolves the spec. The explicit spec wins; next comes the
    /// open panel's spec if its key matches; otherwise the spec is looked up by operation key.
    /// </summary>
    private async Task RunMarkdownWorkspaceAsync(string operation, Op? requestedSpec)
    {
        if (busy || closed || closingWindows || !IsMarkdownFeatureEnabled())
        {
            return;
        }

        try
        {
            CancelMarkdownWorkspacePreview();
            SetMarkdownWorkspaceTarget(operation);
            var input = MarkdownWorkspaceInput(true);
            var spec = requestedSpec ?? (ParametersOpen && activeSpec != null && activeSpec.Key == operation
                ? activeSpec
                : Find(operation));
            // Panel values are used only when the open panel shows the same draft key as the
            // chosen spec. Reading them with requireValid can throw, and the catch turns that into
            // workspace feedback.
            var usingParameterPanel = ParametersOpen && activeSpec != null && DraftKey(activeSpec) == DraftKey(spec);
            var args = usingParameterPanel
                ? ReadCurrentParameterArguments(requireValid: true, sanitizeMarkdownEncoding: true)
                : GetMarkdownWorkspaceArguments(operation, spec);
            // These two arguments are overwritten whether they came from the panel or from saved
            // workspace arguments.
            args["encoding"] = "utf-8";
            args["resourceDirectory"] = "";
            if (usingParameterPanel)
            {
                // The edited output setting is saved before the panel is hidden in the next step.
                SaveParameterOutputIfEdited();
            }
            if (ParametersOpen)
            {
                HideParameters();
            }
            await ExecuteOperation(operation, spec.Label, args, null, new[] { input }, null, null, spec);
            // If the window closed during the operation, the method stops without touching any
            // further UI state.
            if (closed)
            {
                return;
            }
            StopAutoClose(true);
            RefreshMarkdownWorkspaceResults();
            RefreshMarkdownWorkspaceState();
        }
        catch (Exception ex)
        {
            if (!closed)
            {
                SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message, true);
            }
        }
    }

    /// <summary>
    /// Waits 180 ms and then renders automatically only if the expansion, entry and edit counters
    /// are all unchanged and nothing blocks a render. The method is async void, so the catch keeps
    /// any exception from reaching the dispatcher.
    /// </summary>
    private async void ShowMarkdownDeferredPreviewAsync(int version, int entry, int edited)
    {
        try
        {
            await Task.Delay(180);
            if (version != markdownWorkspaceExpansionVersion
                || entry != markdownEntryVersion
                || edited != markdownWorkspaceEditVersion
                || markdownWorkspaceExplicitExpansion
                || closed
                || closingWindows
                || busy
                || !markdownWorkspaceActive
                || IsCompactMode
                || !IsMarkdownFeatureEnabled())
            {
                return;
            }
            await ShowMarkdownWorkspacePreviewAsync(null);
        }
        catch (Exception)
        {
            // The fixed placeholder remains available when automatic post-expansion rendering fails.
        }
    }

    /// <summary>
    /// A page number loads only that page of the existing prepared document, using the page
    /// loader's own guards. A null value starts a full render.
    /// </summary>
    private async Task ShowMarkdownWorkspacePreviewAsync(int? requestedUnit)
    {
        if (!IsMarkdownFeatureEnabled())
        {
            return;
        }
        if (requestedUnit.HasValue)
        {
            await LoadMarkdownWorkspacePreviewPageAsync(requestedUnit.Value);
            return;
        }
        if (busy || closed || closingWindows || !markdownWorkspaceActive)
        {
            return;
        }
        // Bumping the expansion version invalidates a pending deferred preview, and clearing the
        // render-after-load flag stops a source load's finally block from starting a second
        // render.
        markdownWorkspaceExpansionVersion++;
        markdownWorkspaceRenderAfterSourceLoad = false;
        StopAutoClose(true);
        // The explicit flag is set only for the duration of the panel expansion, and the finally
        // block resets it even on early return or exception.
        markdownWorkspaceExplicitExpansion = true;
        try
        {
            if (!EnsureFullPanelForAdvancedAction(false))
            {
                return;
            }
        }
        finally
        {
            markdownWorkspaceExplicitExpansion = false;
        }
        if (!previewOpen)
        {
            SetPreviewOpen(true, true);
        }
        RefreshMarkdownWorkspaceState();
        try
        {
            // An open panel showing a Markdown operation takes precedence over the workspace's
            // stored operation.
            var operation = ParametersOpen && IsMarkdownOperation(activeOperation) ? activeOperation : markdownWorkspaceOperation;
            var args = GetMarkdownWorkspaceArguments(operation, null);
            args["encoding"] = "utf-8";
            args["resourceDirectory"] = "";
            var input = MarkdownWorkspaceInput(false);
            SetMarkdownWorkspaceTarget(operation);
            // Source key and title are captured before the await, so the rendered record describes
            // the input that was actually rendered even if the user switches source meanwhile.
            var sourceKey = markdownWorkspaceSourcePath;
            var draftTitle = CurrentMarkdownWorkspaceDraft().Title;
            if (ParametersOpen && IsMarkdownOperation(activeOperation))
            {
                HideParameters();
            }
            // The previous preview is cancelled before the new version is taken; the version and
            // edit snapshots are compared again after the await.
            CancelMarkdownWorkspacePreview();
            var version = ++markdownWorkspacePreviewVersion;
            var editVersion = markdownWorkspaceEditVersion;
            var cancellation = new CancellationTokenSource();
            markdownWorkspaceCancellation = cancellation;
            markdownWorkspaceRendering = true;
            markdownWorkspaceShowingPreview = true;
            RefreshMarkdownWorkspaceState();
            RefreshMarkdownSharedPreviewControls();
            try
            {
                var preview = await session.PreviewDocumentEffectAsync(operation, args, input, 1, 900, true, cancellation.Token);
                // Drops the result if the workspace or preview was closed, a newer preview
                // started, the text was edited or this render was cancelled.
                if (closed
                    || !markdownWorkspaceActive
                    || !previewOpen
                    || version != markdownWorkspacePreviewVersion
                    || editVersion != markdownWorkspaceEditVersion
                    || cancellation.IsCancellationRequested)
                {
                    return;
                }
                // Records the operation and a copy of the arguments, so later page loads render
                // the same prepared document with the same settings even if the original
                // dictionary changes.
                markdownWorkspaceRenderedSource = preview.PreparedDocumentPath;
                markdownWorkspaceRenderedOperation = operation;
                markdownWorkspaceRenderedArguments = new Dictionary<string, object>(args, StringComparer.Ordinal);
                markdownWorkspaceRenderedSourceKey = sourceKey;
                markdownWorkspaceRenderedTitle = string.IsNullOrWhiteSpace(draftTitle) ? "Markdown" : draftTitle;
                markdownWorkspacePreviewDirty = false;
                ApplyMarkdownWorkspacePreviewResult(preview);
                SetMarkdownWorkspaceFeedback("", false);
            }
            catch (OperationCanceledException)
            {
                // A newer preview intentionally replaced this one.
            }
            catch (Exception ex)
            {
                if (!closed && version == markdownWorkspacePreviewVersion)
                {
                    // When an earlier preview image exists, the error message notes that the
                    // previous preview is still shown.
                    SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message + (markdownWorkspaceRenderedImage == null ? "" : " 右侧仍显示上次预览。"), true);
                }
            }
            finally
            {
                // Only the call that still owns the cancellation field clears it and the rendering
                // flag; a newer preview that replaced it keeps its own. The source is disposed in
                // every case.
                if (ReferenceEquals(markdownWorkspaceCancellation, cancellation))
                {
                    markdownWorkspaceCancellation = null;
                    markdownWorkspaceRendering = false;
                }
                cancellation.Dispose();
                RefreshMarkdownWorkspaceState();
            }
        }
        catch (Exception ex)
        {
            // Catches setup failures that occur before rendering starts, such as argument or input
            // preparation.
            SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message, true);
        }
    }

    /// <summary>
    /// Ignores requests when no prepared document exists, the page is outside 1..Total or already
    /// shown, or the source is empty. Example: with Total 5 and Unit 2, requests for page 2 or 6
    /// are ignored and page 3 proceeds.
    /// </summary>
    private async Task LoadMarkdownWorkspacePreviewPageAsync(int page)
    {
        var document = markdownWorkspaceDocument;
        if (document == null || previewDocumentPath.Length == 0
            || busy || closed || closingWindows || page < 1 || page > document.Total
            || page == document.Unit || IsEmptyMarkdownSource(markdownWorkspaceSourcePath))
        {
            return;
        }
        // A new version plus cancelling the previous source means that rapid paging keeps only the
        // last request.
        var version = ++markdownWorkspacePreviewVersion;
        markdownWorkspaceCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        markdownWorkspaceCancellation = cancellation;
        markdownWorkspaceRendering = true;
        RefreshMarkdownSharedPreviewControls();
        SetMarkdownWorkspaceFeedback("正在读取 Markdown 预览对应页…", false);
        try
        {
            // The cancellable 120 ms delay debounces paging: a newer request during the wait
            // cancels this one, and the silent OperationCanceledException catch absorbs it.
            await Task.Delay(120, cancellation.Token);
            // Reuses the operation and arguments recorded by the last full preview, together with
            // its prepared document path.
            var preview = await session.PreviewPreparedMarkdownDocumentAsync(markdownWorkspaceRenderedOperation, markdownWorkspaceRenderedArguments, previewDocumentPath, page, 900, cancellation.Token);
            if (closed || !markdownWorkspaceActive || !previewOpen || version != markdownWorkspacePreviewVersion || cancellation.IsCancellationRequested)
            {
                return;
            }
            ApplyMarkdownWorkspacePreviewResult(preview);
            SetMarkdownWorkspaceFeedback("", false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!closed && version == markdownWorkspacePreviewVersion)
            {
                SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message, true);
            }
        }
        finally
        {
            if (ReferenceEquals(markdownWorkspaceCancellation, cancellation))
            {
                markdownWorkspaceCancellation = null;
                markdownWorkspaceRendering = false;
            }
            cancellation.Dispose();
            RefreshMarkdownWorkspaceState();
        }
    }
}
