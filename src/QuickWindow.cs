/*
 * Builds the main workbench window, declares small state holders for drafts and editor dialogs,
 * and routes user actions to operations. The constructor sets geometry, builds the layout, hooks
 * session callbacks and window events, and registers a Loaded handler that runs startup once.
 * InvokeOperation picks one path per click: the Markdown workspace, the parameter window, page
 * manager quick keys, the bookmark or metadata editors, or direct execution with default
 * arguments. The preview navigation handlers validate page numbers before calling LoadPreview.
 */
using System;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench;

/// <summary>
/// The WPF window: operation tiles with drawn icons, the file list, drafts,
/// favorites, the status bar, the preview pane, the compact panel and
/// remembered window state; the operations run through QuickSession.
/// </summary>
public sealed partial class QuickWindow : Window
{
    private sealed partial class OperationCategoryEditorState
    {
    }

    /// <summary>
    /// Per-source editor state cached in the Markdown workspace's draft dictionary, keyed by
    /// resolved path. A source read fills Text, Title, Resources and Published.
    /// </summary>
    private sealed class MarkdownWorkspaceDraft
    {
        internal string Text = "";
        internal string Title = "";
        internal string Resources = "";
        internal string Snapshot = "";
        internal string Published = "";
        internal string SnapshotText;
        internal string SnapshotTitle;
        internal string SnapshotResources;
        internal bool Dirty;
    }

    /// <summary>
    /// Per-page scan state. EffectRevision starts at -1 rather than Revision's default of 0, so the
    /// two do not match before any effect is recorded. The warning arrays start empty instead of
    /// null.
    /// </summary>
    private sealed class ScanPageDraft
    {
        internal string Path;
        internal string OriginalPath;
        internal string EffectPath;
        internal string MaskPath;
        internal string SourceSignature;
        internal int Width;
        internal int Height;
        internal int Revision;
        internal bool Detected;
        internal bool ManuallyAdjusted;
        internal bool RequiresReview;
        internal bool ReviewConfirmed;
        internal string DetectionReason;
        internal double[][] Corners;
        internal double[][] DetectedCorners;
        internal string CornerMethod;
        internal string[] DetectionWarnings = new string[0];
        internal string[] EffectWarnings = new string[0];
        internal string[] ProcessingNotes = new string[0];
        internal BitmapSource Original;
        internal BitmapSource Effect;
        internal BitmapSource Mask;
        internal int EffectRevision = -1;
    }

    /// <summary>
    /// One candidate page in the blank-page review list; Choice is the checkbox that shows whether
    /// the row is selected.
    /// </summary>
    private sealed class BlankReviewRow
    {
        internal string Path;
        internal string Reason;
        internal int Page;
        internal int PageCount;
        internal long Length;
        internal long Modified;
        internal bool Candidate;
        internal CheckBox Choice;
    }

    /// <summary>
    /// Controls and state of the blank-page review window. Lifetime is created together with the
    /// state, while PreviewVersion and PreviewCancellation are kept for preview rendering inside
    /// it.
    /// </summary>
    private sealed class BlankReviewState
    {
        internal Window Window;
        internal ListBox List;
        internal Image Image;
        internal TextBlock Status;
        internal TextBlock Caption;
        internal Button Delete;
        internal Button Close;
        internal readonly List<BlankReviewRow> Rows = new List<BlankReviewRow>();
        internal readonly CancellationTokenSource Lifetime = new CancellationTokenSource();
        internal bool Saving;
        internal bool Disposed;
        internal int PreviewVersion;
        internal CancellationTokenSource PreviewCancellation;
    }

    /// <summary>
    /// Controls and state of the bookmark editor window. Items maps each bookmark node to its tree
    /// item, Loading starts true, and Password starts empty.
    /// </summary>
    private sealed class BookmarkEditorState
    {
        internal Window Window;
        internal string Path;
        internal readonly CancellationTokenSource Lifetime = new CancellationTokenSource();
        internal QuickBookmarkDocument Document;
        internal TreeView Tree;
        internal StackPanel Fields;
        internal TextBox Title;
        internal TextBox Page;
        internal TextBox Offset;
        internal CheckBox Bold;
        internal CheckBox Italic;
        internal TextBlock Status;
        internal TextBlock Summary;
        internal TextBlock PreviewCaption;
        internal Image Preview;
        internal Button Save;
        internal Button Cancel;
        internal Grid Workspace;
        internal WrapPanel DocumentTools;
        internal QuickBookmarkNode Selected;
        internal readonly Dictionary<QuickBookmarkNode, TreeViewItem> Items =
            new Dictionary<QuickBookmarkNode, TreeViewItem>();
        internal string Password = "";
        internal bool Saving;
        internal bool Dirty;
        internal bool Loading = true;
        internal bool UpdatingFields;
        internal bool Closing;
        internal bool Disposing;
        internal int PreviewVersion;
        internal CancellationTokenSource PreviewCancellation;
        internal CancellationTokenSource SaveCancellation;
    }

    /// <summary>
    /// The window opens at 820x620 with a minimum of 720x480. Manual start location means the
    /// position must be set elsewhere, because WPF will not place the window itself.
    /// </summary>
    public QuickWindow(QuickSession session)
    {
        this.session = session;
        Title = AppName;
        AutomationProperties.SetName(this, Title);
        AutomationProperties.SetHelpText(this, "添加文件后选择功能处理；结果另存，源文件不变。");
        Width = 820;
        Height = 620;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The desired geometry is already final before ShowActivated, but a runtime DPI transition is
        // not expected to apply position and size together. Reassert the settled, screen-clamped frame on
        // Loaded so Per-Monitor-V2 cannot restore an oversized workspace after setup chooses compact.
        RenderSize = new Size(Width, Height);
        BuildMainLayout();
        // Password prompts and offline OCR confirmation raised by the session are routed back to
        // dialogs owned by this window.
        session.ResolveDocumentPassword = ResolveDocumentPassword;
        ApplyWorkbenchTheme(session.Settings.Theme);
        RefreshFiles(session.Paths);
        UpdateOutputSummary();
        InitializeDeferredLikeEntry();
        RefreshMarkdownModeToggleButton();
        session.ConfirmOfflineOcr = ConfirmOfflineOcr;
        // Closing the window cancels settingsSyncLifetime, which ends any work tied to that token.
        Closed += delegate { settingsSyncLifetime.Cancel(); };
        Loaded += delegate { ClampWindowToVisibleArea(this); };
        // Deactivation stops auto-close with false, and every activation reapplies the current
        // theme.
        Deactivated += delegate { StopAutoClose(false); };
        Activated += delegate { ApplyWorkbenchTheme(session.Settings.Theme); };
        // The search field may be created after Loaded and must win a stolen focus.
        Activated += delegate {
            if (session.Settings.Theme == "system") ApplyWorkbenchTheme("system");
            // A startup-started workbench claims focus when the reveal
            // completes, so the very first search keystroke reaches the field.
            QueueWorkbenchSearchFocus();
        };
        PreviewKeyDown += OnWindowKeyDown;
        Closing += OnClosing;
        // Loaded can fire more than once in WPF, so startupStarted limits startup to the first
        // time. The settings command only marks startup as ready.
        Loaded += async (s, e) =>
        {
            if (startupStarted) return;
            startupStarted = true;
            if (session.StartupCommand == "settings")
            {
                startupReady = true;
                return;
            }
            // Confirmed Markdown already owns this window as its complete workbench; keep
            // the UI snapshot and do not initialize the native editor/General pane.
            if (markdownWorkspaceActive)
            {
                startupReady = true;
                RefreshMarkdownWorkspaceState();
            }
            else if (!await PrepareStartupComponents())
            {
                return;
            }
            // Preview memory is restored only in the full window, not in compact mode.
            if (!IsCompactMode)
                RestorePreviewMemoryAtStartup();
            if (!string.IsNullOrWhiteSpace(session.StartupMessage))
                ShowMessage(session.StartupMessage, false);
            // Match the internal key only; never search localized labels/summaries so
            // ordinary language switches or translations cannot invalidate the request.
            if (!string.IsNullOrWhiteSpace(session.InitialOperation))
            {
                // The requested operation is matched by key and opens its parameters with the
                // supplied arguments; an unknown key opens nothing. With no requested operation,
                // clipboard Markdown is loaded instead.
                string requested = session.InitialOperation;
                if (AllOperations().FirstOrDefault(x => x.Key == requested) is Op op)
                {
                    suppliedArguments = session.InitialArguments;
                    ShowParameters(op, suppliedArguments, true, false);
                }
            }
            else await LoadMarkdownClipboardAfterEntryAsync();
        };
    }

    /// <summary>
    /// Async void adapter so an event can start the asynchronous like request.
    /// </summary>
    private async void OnLikeRequested()
    {
        await RequestLikeAsync();
    }

    /// <summary>
    /// In the Markdown workspace this renders the workspace preview; otherwise it marks that a file
    /// preview was requested and loads page 1.
    /// </summary>
    private async void OpenPreview()
    {
        if (markdownWorkspaceActive)
        {
            await ShowMarkdownWorkspacePreviewAsync(null);
            return;
        }
        markdownFilePreviewRequested = true;
        await LoadPreview(1);
    }

    /// <summary>
    /// Does nothing on the first page.
    /// </summary>
    private async void ShowPreviousPreviewPage()
    {
        if (previewPage > 1)
            await LoadPreview(previewPage - 1);
    }

    /// <summary>
    /// Does nothing on the last page.
    /// </summary>
    private async void ShowNextPreviewPage()
    {
        if (previewPage < previewTotal)
            await LoadPreview(previewPage + 1);
    }

    /// <summary>
    /// Only Enter is handled, and it is marked handled before the await. Non-numeric input or a
    /// page outside 1..previewTotal shows a message instead of loading.
    /// </summary>
    private async void OnPreviewPageBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        if (int.TryParse(previewPageBox.Text, out int page) && page >= 1 && page <= previewTotal)
            await LoadPreview(page);
        else
            ShowMessage("预览页码超出范围。", true);
    }

    /// <summary>
    /// Ignores clicks while busy, while a compact tile is being dragged, or until the compact
    /// suppression time passes.
    /// </summary>
    private async void InvokeOperation(Op op, bool options)
    {
        if (busy || compactOperationDragging || DateTime.UtcNow < compactSuppressInvokeUntil) return;
        // Scan correction ends when the invoked operation is not a scan operation, or when its
        // options are requested.
        if (scanCorrectionActive && (!IsScanOperation(op.Key) || options))
            EndScanCorrection();
        // Inside the Markdown workspace only Markdown operations are allowed. An options click
        // opens their parameters; a plain click runs them on the workspace input.
        if (markdownWorkspaceActive)
        {
            if (!IsMarkdownOperation(op.Key) || !IsMarkdownFeatureEnabled())
            {
                ShowMessage(InputReason(op), true);
                return;
            }
            if (options)
                OpenMarkdownWorkspaceParametersForOperation(op);
            else
                await RunMarkdownWorkspaceAsync(op.Key, op);
            return;
        }
        // Markdown and password ask for their input in the parameter window when no file is selected.
        if (!options && (IsMarkdownOperation(op.Key) || op.Key == "password") && InputReason(op) == "请先选中要处理的文件。")
            options = true;
        if (TryOpenMarkdownWorkspaceOperation(op, options)) return;
        // Retry state and parameter overrides from a previous invocation are cleared so they
        // cannot carry into this one.
        CaptureDraft();
        parameterFileOverride = null;
        parameterPageScope = null;
        editedRetryPrevious = null;
        editedRetryRun = null;
        editedRetryPaths = null;
        StopAutoClose(true);
        // Options path, which the plain page manager bypasses. Recycled operations are ignored;
        // preset functions open with their saved draft rebased, and rebase errors are shown as
        // messages. Operations without parameter definitions only show a message.
        if (options && op.Key != "pageManager")
        {
            if (closed || closingWindows || IsOperationRecycled(OperationIdentity(op))) return;
            if (LibraryOpen) HideOperationLibrary();
            if (IsPresetFunction(op))
            {
                drafts.TryGetValue(DraftKey(op), out ParameterDraft draft);
                try
                {
                    ShowParameters(op, RebasePresetFunctionDraft(op, draft == null ? null : draft.Values), true, true);
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.GetBaseException().Message, true);
                }
            }
            else if (ParameterDefinitions(op.Key).Count == 0)
            {
                ShowMessage("该操作没有可配置参数。", false);
            }
            else
            {
                ShowParameters(op, null, true, false);
            }
            return;
        }
        string reason = InputReason(op);
        if (reason.Length > 0)
        {
            ShowMessage(reason, true);
            return;
        }
        if (LibraryOpen) HideOperationLibrary();
        // A quick key splits into at most four parts and runs only when its second part matches
        // the first input file's path, ignoring case. Otherwise it falls through to the
        // default-argument execution below.
        if (op.Key.StartsWith("pageManager:", StringComparison.Ordinal))
        {
            string[] parts = op.Key.Split(new[] { ':' }, 4);
            var source = ParameterInputFiles().FirstOrDefault();
            if (parts.Length == 4 && source != null && string.Equals(source.Path, parts[1], StringComparison.OrdinalIgnoreCase))
            {
                try { await ExecutePageManagerQuickKey(source, parts[2], parts[3]); }
                catch (Exception ex) { if (!closed) ShowMessage(ex.GetBaseException().Message, true); }
                return;
            }
        }
        if (op.Key == "pageManager")
        {
            OpenPageManager(null);
            RecordOperationUsage(op, null);
            RenderOperations();
            return;
        }
        if (op.Key == "bookmarks" && !IsPresetFunction(op))
        {
            OpenBookmarkManager(null);
            RecordOperationUsage(op, null);
            return;
        }
        if (op.Key == "metadata" && !IsPresetFunction(op))
        {
            ShowParameters(op, null, true, false);
            return;
        }
        // Direct execution: the panel is hidden, the operation is recorded as active, and required
        // defaults are completed. If that completion returns false, nothing runs.
        HideParameters();
        activeOperation = op.Key;
        activeLabel = op.Label;
        try
        {
            Dictionary<string, object> arguments = GetOperationDefaults(op);
            if (!await CompleteRequiredDefaultArgumentsAsync(op, arguments)) return;
            await ExecuteOperation(op.Key, op.Label, arguments, null, null, null, null, op);
        }
        catch (Exception ex)
        {
            if (!closed) ShowMessage(ex.GetBaseException().Message, true);
        }
    }
}
