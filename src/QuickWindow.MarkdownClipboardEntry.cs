/*
 * Loads clipboard text into the Markdown workspace, either automatically on entry or on an
 * explicit paste request. Before the first await, the method snapshots several version counters.
 * After each await it compares them again and abandons the load if anything moved on. The
 * clipboard read is raced against a 2.5-second delay, and a stored draft is restored before any
 * text is shown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        /// <summary>
        /// With edit true the request is explicit. Otherwise it is an automatic read, skipped for
        /// the settings startup command, when files are present or when auto-read is off.
        /// </summary>
        async Task LoadMarkdownClipboardAfterEntryAsync(bool edit = false) {
            if (closed || closingWindows || (edit && busy) || !IsMarkdownFeatureEnabled() || (!edit && session.StartupCommand == "settings") ||
                (!edit && (session.HasInitialFileInput || session.Files.Count > 0)) || (!edit && !IsMarkdownClipboardAutoReadEnabled())) return;
            // An explicit request bumps the entry version, so any older read still in flight fails
            // its later checks; an automatic read only records the current value.
            int entryVersion = edit ? ++markdownEntryVersion : markdownEntryVersion;
            if (edit) markdownWorkspaceLoadVersion++;
            int clipboardVersion = Interlocked.Increment(ref markdownClipboardVersion);
            int autoReadVersion = markdownClipboardAutoReadVersion;
            int editVersion = markdownWorkspaceEditVersion;
            try {
                Task<string> readTask = ReadMarkdownClipboardAsync();
                Task completed = await Task.WhenAny(readTask, Task.Delay(2500));
                if (completed != readTask) {
                    // The abandoned read's fault is observed here so it does not surface later as
                    // an unobserved task exception.
                    _ = readTask.ContinueWith(task => { _ = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    // Timeout feedback is shown only for an explicit request that no later read or
                    // edit has superseded.
                    if (edit && !closed && IsMarkdownFeatureEnabled() && clipboardVersion == markdownClipboardVersion && editVersion == markdownWorkspaceEditVersion) {
                        ShowMarkdownWorkspace(); SetMarkdownWorkspaceFeedback("剪贴板仍被占用，请稍后重试粘贴。", true);
                    }
                    return;
                }
                string incoming = await readTask;
                // The automatic path also gives up if files arrived or auto-read was toggled while
                // the clipboard was being read.
                if (closed || closingWindows || !IsMarkdownFeatureEnabled() || clipboardVersion != markdownClipboardVersion || entryVersion != markdownEntryVersion ||
                    editVersion != markdownWorkspaceEditVersion ||
                    (!edit && (autoReadVersion != markdownClipboardAutoReadVersion || !IsMarkdownClipboardAutoReadEnabled() ||
                      session.HasInitialFileInput || session.Files.Count > 0))) return;
                // Text over the draft store's limit is never loaded. An explicit request gets a
                // hint, and an automatic read drops it silently.
                if (incoming.Length > QuickMarkdownDraftStore.MaximumTextLength) {
                    if (edit) { ShowMarkdownWorkspace(); SetMarkdownWorkspaceFeedback("剪贴板文本较大，请保存为 MD 文件后加入。", true); }
                    return;
                }
                if (!edit) {
                    // The whitespace test runs on the thread pool. Because it is awaited, every
                    // snapshot is checked again afterwards.
                    bool nonEmpty = await Task.Run(() => !string.IsNullOrWhiteSpace(incoming));
                    if (!nonEmpty) return;
                    if (closed || closingWindows || !IsMarkdownFeatureEnabled() || clipboardVersion != markdownClipboardVersion || entryVersion != markdownEntryVersion ||
                        editVersion != markdownWorkspaceEditVersion || autoReadVersion != markdownClipboardAutoReadVersion || !IsMarkdownClipboardAutoReadEnabled() ||
                        session.HasInitialFileInput || session.Files.Count > 0) return;
                }
                // The stored draft must restore first; a false result stops the load before the
                // clipboard text can be applied.
                if (!await RestoreMarkdownStoredDraftAsync()) return;
                if (closed || closingWindows || !IsMarkdownFeatureEnabled() || clipboardVersion != markdownClipboardVersion || entryVersion != markdownEntryVersion ||
                    (!edit && (autoReadVersion != markdownClipboardAutoReadVersion || !IsMarkdownClipboardAutoReadEnabled() ||
                      session.HasInitialFileInput || session.Files.Count > 0))) return;
                bool hasText = !string.IsNullOrWhiteSpace(incoming);
                if (hasText) {
                    // On the automatic path, an existing or edited draft is kept, and the
                    // clipboard text is only offered as a candidate.
                    bool hadCurrentOrEditing = !edit && (markdownDraftHasRecord || markdownDraftEdited || HasMarkdownEditableDraft());
                    ShowMarkdownWorkspace();
                    if (hadCurrentOrEditing) SetMarkdownClipboardCandidate(incoming);
                    else {
                        SetMarkdownWorkspaceClipboard(incoming, edit);
                        // When the editor already holds exactly this text, no separate candidate
                        // remains to offer.
                        if (string.Equals(markdownWorkspaceEditor.Text, incoming, StringComparison.Ordinal)) ClearMarkdownClipboardCandidate();
                    }
                } else if (edit && IsMarkdownFeatureEnabled()) { ShowMarkdownWorkspace(); SetMarkdownWorkspaceFeedback("可在文本框中输入或粘贴 Markdown。", false); }
            } catch (Exception ex) {
                // Errors reach the user only for a current explicit request; failures of automatic
                // reads are swallowed.
                if (edit && !closed && IsMarkdownFeatureEnabled() && clipboardVersion == markdownClipboardVersion && editVersion == markdownWorkspaceEditVersion) {
                    ShowMarkdownWorkspace(); SetMarkdownWorkspaceFeedback(ex.GetBaseException().Message, true);
                }
            }
        }
    }
}
