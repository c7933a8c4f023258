/*
 * Handles how the quick window enters the Markdown workspace. It restores a stored draft from the
 * session once, decides whether to open the workspace, and writes draft snapshots back to storage.
 * Several counters (entry, workspace load, edit and persistence versions) are read before each
 * await and checked again afterwards. A result that arrives after a newer request, a newer save or
 * the window closing is therefore dropped. All draft saves go through markdownDraftPendingRecord:
 * the timer tick saves it, and a file-triggered entry replaces the stored record at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Returns true when the load finished and no newer edit, load or save overtook it, whether
        /// or not a record existed. It returns false on close, cancellation, a read failure or a
        /// superseded result. That true result for an empty store is what lets callers open the
        /// workspace anyway.
        /// </summary>
        private async Task<bool> RestoreMarkdownStoredDraftAsync()
        {
            if (markdownDraftLoaded)
                return true;
            // These snapshots are compared after the await to detect edits, workspace loads or
            // saves that happened while the read was pending.
            int versionAtStart = markdownWorkspaceEditVersion;
            int loadVersionAtStart = markdownWorkspaceLoadVersion;
            int persistenceVersionAtStart = markdownDraftPersistenceVersion;
            try
            {
                // The load task is cached, so callers that overlap await one shared read instead
                // of reading storage twice.
                if (markdownDraftLoadTask == null)
                    markdownDraftLoadTask = session.LoadMarkdownDraftAsync(markdownDraftLifetime.Token);
                QuickMarkdownDraftRecord record = await markdownDraftLoadTask;
                if (closed || closingWindows)
                    return false;
                if (markdownDraftLoaded)
                    return true;
                // The draft is marked loaded before the version checks, so a superseded load is
                // not repeated by the next caller.
                markdownDraftLoaded = true;
                // A save started during the read means storage now holds newer content, so the
                // stale record must not update the record fields.
                if (persistenceVersionAtStart != markdownDraftPersistenceVersion)
                    return false;
                markdownDraftHasRecord = record != null;
                markdownDraftLastRecord = record;
                if (versionAtStart != markdownWorkspaceEditVersion ||
                    loadVersionAtStart != markdownWorkspaceLoadVersion)
                    return false;
                // The record is applied only when the workspace has no editable draft of its own,
                // so content the user already has is never overwritten.
                if (record != null && !HasMarkdownEditableDraft())
                {
                    EnsureMarkdownWorkspace();
                    // The flag stays set for the whole apply, and the finally block clears it even
                    // if applying throws.
                    markdownDraftRestoring = true;
                    try
                    {
                        markdownWorkspaceSourcePath = record.SourcePath ?? "";
                        MarkdownWorkspaceDraft draft = new MarkdownWorkspaceDraft
                        {
                            Text = record.Text ?? "",
                            Title = record.Title ?? "",
                            Resources = record.Resources ?? "",
                            Dirty = record.SourceDirty
                        };
                        // Drafts are keyed by source path, and a record without a path is stored
                        // under the empty-string key.
                        markdownWorkspaceDrafts[markdownWorkspaceSourcePath] = draft;
                        ApplyMarkdownWorkspaceDraft(draft);
                        RefreshMarkdownWorkspaceSources();
                    }
                    finally
                    {
                        markdownDraftRestoring = false;
                    }
                }
                return true;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                // On a read failure the draft still counts as loaded, so it is not retried, and
                // the error text is kept for later display.
                if (closed || closingWindows || persistenceVersionAtStart != markdownDraftPersistenceVersion)
                    return false;
                markdownDraftLoaded = true;
                markdownDraftStorageError =
                    "上次 Markdown 编辑记录未能读取，原记录已保留：" + ex.GetBaseException().Message;
                if (markdownWorkspaceActive)
                    SetMarkdownWorkspaceFeedback(markdownDraftStorageError, true);
                return false;
            }
        }

        private async Task InitializeMarkdownEntryAsync()
        {
            if (!IsMarkdownFeatureEnabled())
                return;
            // Invalidate earlier entry requests and workspace loads before
            // restoring the stored draft.
            int entryVersion = ++markdownEntryVersion;
            // This increment is made before restoring, so a workspace load already in progress
            // fails the load-version check inside RestoreMarkdownStoredDraftAsync.
            markdownWorkspaceLoadVersion++;
            bool hasRestorableDraft = await RestoreMarkdownStoredDraftAsync();
            if (!IsMarkdownFeatureEnabled() || closed || closingWindows || busy ||
                entryVersion != markdownEntryVersion)
                return;
            // The workspace opens after a successful load, including one that found no record, or
            // after a storage error so that error can be shown.
            if (hasRestorableDraft || markdownDraftStorageError.Length > 0)
            {
                await OpenMarkdownEntryAsync();
                if (markdownDraftStorageError.Length > 0)
                    SetMarkdownWorkspaceFeedback(markdownDraftStorageError, true);
            }
        }

        private async Task OpenMarkdownWorkspaceTriggeredByFileAsync(QuickFile file)
        {
            if (!IsMarkdownFeatureEnabled())
                return;
            // A file-location trigger has the same authority as the menu
            // entry.  Restore any parked draft before leaving the PDF
            // workbench.
            int entryVersion = ++markdownEntryVersion;
            markdownWorkspaceLoadVersion++;
            bool hasRestorableDraft = await RestoreMarkdownStoredDraftAsync();
            if (!IsMarkdownFeatureEnabled() || closed || closingWindows || busy ||
                entryVersion != markdownEntryVersion)
                return;
            // Without a loaded draft or an error to report, a file trigger leaves the PDF
            // workbench untouched.
            if (!hasRestorableDraft && markdownDraftStorageError.Length == 0)
                return;
            bool opened = await OpenMarkdownWorkspaceForTriggeredFileAsync(file);
            // Only park the draft after the requested Markdown file actually
            // becomes the active workspace, and save it right away instead of
            // waiting for the idle timer.
            if (!opened || entryVersion != markdownEntryVersion)
                return;
            // The timer is stopped so the debounce cannot later save an older pending snapshot
            // over the record written below.
            if (markdownDraftSaveTimer != null)
                markdownDraftSaveTimer.Stop();
            ClearMarkdownClipboardCandidate();
            QuickMarkdownDraftRecord record = CaptureMarkdownPersistentRecord(true);
            markdownDraftPendingRecord = record;
            // Raising the persistence version makes an in-flight timer save fail its version
            // check, so its result is discarded.
            int persistenceVersion = ++markdownDraftPersistenceVersion;
            try
            {
                await session.ReplaceMarkdownDraftAsync(record,
                    markdownDraftLifetime.Token).ConfigureAwait(true);
                if (closed || closingWindows ||
                    persistenceVersion != markdownDraftPersistenceVersion)
                    return;
                markdownDraftLastRecord = record;
                // The pending record is cleared only if no newer snapshot replaced it during the
                // write.
                if (ReferenceEquals(markdownDraftPendingRecord, record))
                    markdownDraftPendingRecord = null;
                markdownDraftHasRecord = true;
                markdownDraftLoaded = true;
                markdownDraftEdited = true;
                markdownDraftStorageError = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception writeException)
            {
                // A failure is reported only if no newer save has been scheduled since this one
                // began.
                if (persistenceVersion == markdownDraftPersistenceVersion)
                    ReportMarkdownDraftSaveError(writeException);
            }
        }

        /// <summary>
        /// The handler is async void, so every failure after the await is caught here rather than
        /// escaping the dispatcher.
        /// </summary>
        private async void MarkdownDraftSaveTimer_Tick(object sender, EventArgs args)
        {
            markdownDraftSaveTimer.Stop();
            if (closed || closingWindows)
                return;
            QuickMarkdownDraftRecord record = markdownDraftPendingRecord;
            if (record == null)
                return;
            // The version is captured before the await so the completion can tell whether a newer
            // snapshot was scheduled while this one was saved.
            int persistenceVersion = markdownDraftPersistenceVersion;
            try
            {
                await session.SaveMarkdownDraftAsync(record,
                    markdownDraftLifetime.Token).ConfigureAwait(true);
                if (closed || closingWindows ||
                    persistenceVersion != markdownDraftPersistenceVersion)
                    return;
                // The durable session now corresponds exactly to the snapshot
                // that was flushed.  Do not replace it with the user's next
                // unsaved edit while the normal debounce is still waiting.
                markdownDraftLastRecord = record;
                if (ReferenceEquals(markdownDraftPendingRecord, record))
                    markdownDraftPendingRecord = null;
                markdownDraftHasRecord = true;
                markdownDraftStorageError = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // An error from an older snapshot is not reported once a newer
                // snapshot has been scheduled.
                if (persistenceVersion == markdownDraftPersistenceVersion)
                    ReportMarkdownDraftSaveError(ex);
            }
        }

        private async Task OpenListedMarkdownFileAsync(QuickFile file)
        {
            if (!IsMarkdownFeatureEnabled() || file == null || file.Kind != "markdown" ||
                busy || closed || closingWindows)
                return;
            // Only a file present in the session list is opened, matched by path without regard to
            // case.
            QuickFile listed = session.Files.FirstOrDefault(item =>
                string.Equals(item.Path, file.Path, StringComparison.OrdinalIgnoreCase));
            if (listed == null)
                return;
            // Raising the entry version makes a pending InitializeMarkdownEntryAsync or
            // file-triggered entry return without opening. The clipboard counter changes so that
            // clipboard work which captured the old value sees a mismatch.
            markdownEntryVersion++;
            markdownClipboardVersion++;
            ShowMarkdownWorkspace();
            await LoadMarkdownWorkspaceSourceAsync(ResolveMarkdownWorkspaceSource(listed.Path), false);
        }

        private async void MenuMarkdownClipboardRead_Click(object sender, RoutedEventArgs args)
        {
            await LoadMarkdownClipboardAfterEntryAsync(true);
        }

        private async void OnMarkdownWorkspacePreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+V and other combinations are
            // ignored.
            if (e.Handled || e.Key != Key.V ||
                Keyboard.Modifiers != ModifierKeys.Control ||
                busy || !IsMarkdownFeatureEnabled())
                return;
            // Keep ordinary text paste in the text controls.  Only claim the
            // same shortcut when focus is outside them.
            if (Keyboard.FocusedElement is TextBoxBase ||
                Keyboard.FocusedElement is PasswordBox ||
                Keyboard.FocusedElement is ComboBox)
                return;
            // The key is marked handled before the await so the event does not continue routing
            // while the clipboard is read.
            e.Handled = true;
            await LoadMarkdownClipboardAfterEntryAsync(true);
        }

        /// <summary>
        /// A busy window ignores the toggle. Entering the workspace goes through the full
        /// draft-restore path rather than showing the workspace directly.
        /// </summary>
        private async void ToggleMarkdownWorkspace()
        {
            if (busy)
                return;
            if (markdownWorkspaceActive)
                LeaveMarkdownWorkspace();
            else if (IsMarkdownFeatureEnabled())
                await InitializeMarkdownEntryAsync();
        }
    }
}
