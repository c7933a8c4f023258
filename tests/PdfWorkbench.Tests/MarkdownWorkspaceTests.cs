/*
 * Checks the Markdown side of QuickSession across sessions sharing one root. A draft saved by one
 * session comes back in the next. A save is refused when another session changed the stored draft
 * after this one loaded it, and a corrupt store raises an error and is left as it was. It also
 * checks how edited or typed text becomes a temporary input file and where that file's results go.
 * Finally it checks the Markdown preference defaults and their validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The Markdown workspace's session side: the editor's draft kept in the data root, and the text handed to a run.
    public class MarkdownWorkspaceTests : TestSession
    {
        [Fact]
        public async Task DraftIsRestoredByTheNextSession()
        {
            // SourceDirty true has to survive the round trip along with every text field.
            var draft = new QuickMarkdownDraftRecord { Text = "# 标题\n\n正文", Title = "笔记", Resources = root, SourcePath = Path.Combine(root, "笔记.md"), SourceDirty = true };
            using (var session = new QuickSession(root, null))
            {
                // A root with no stored draft loads as null.
                Assert.Null(await session.LoadMarkdownDraftAsync(CancellationToken.None));
                await session.SaveMarkdownDraftAsync(draft, CancellationToken.None);
            }
            // A new session reads the draft after the first is disposed, so it must come from the
            // store.
            using (var session = new QuickSession(root, null))
            {
                var restored = await session.LoadMarkdownDraftAsync(CancellationToken.None);
                Assert.Equal(new object[] { draft.Text, draft.Title, draft.Resources, draft.SourcePath, true },
                    new object[] { restored.Text, restored.Title, restored.Resources, restored.SourcePath, restored.SourceDirty });
            }
        }

        [Fact]
        public async Task DraftChangedByAnotherWindowOrCorruptIsNotOverwritten()
        {
            using (var first = new QuickSession(root, null))
            using (var second = new QuickSession(root, null))
            {
                // first loads (and finds nothing), then second saves; first's own save afterwards
                // throws IOException with the other window's text in its message.
                await first.LoadMarkdownDraftAsync(CancellationToken.None);
                await second.SaveMarkdownDraftAsync(new QuickMarkdownDraftRecord { Text = "另一窗口" }, CancellationToken.None);
                var refused = await Assert.ThrowsAsync<IOException>(() => first.SaveMarkdownDraftAsync(new QuickMarkdownDraftRecord { Text = "本窗口" }, CancellationToken.None));
                Assert.Contains("另一窗口", refused.Message);
                // Invalid JSON in the store makes the next load throw InvalidDataException, and
                // the broken file is left unchanged.
                File.WriteAllText(first.MarkdownDraftStorePath, "{ not json");
                await Assert.ThrowsAsync<InvalidDataException>(() => second.LoadMarkdownDraftAsync(CancellationToken.None));
                Assert.Equal("{ not json", File.ReadAllText(first.MarkdownDraftStorePath));
            }
        }

        [Fact]
        public void EditedTextBecomesARunInputWhoseResultsGoBesideItsSource()
        {
            string folder = Path.Combine(root, "notes"), source = Path.Combine(folder, "notes.md");
            Directory.CreateDirectory(folder);
            File.WriteAllText(source, "# 原文");
            using (var session = new QuickSession(root, null))
            {
                // The input is named notes.md after the title and holds the edited text. Once its
                // origin is set, its resources and outputs both resolve to the source folder, and
                // it counts as transient without being added to Files.
                string input = session.CreateMarkdownInput("# 编辑后", "notes", folder, false);
                session.SetMarkdownInputOrigin(input, source);
                Assert.Equal(new object[] { "notes.md", "# 编辑后", true, folder, folder, 0 },
                    new object[] { Path.GetFileName(input), File.ReadAllText(input), session.IsTransientMarkdown(input), session.MarkdownResourceDirectory(input), session.MarkdownInputOutputDirectory(input), session.Files.Count });
                // Typed text has no source: its results go to the clipboard output folder; a run refuses empty text, a preview takes it.
                string typed = session.CreateMarkdownInput("", "", "", false, true);
                // With the fifth argument true, empty text is accepted and the file is named
                // 剪贴板Markdown.md.
                session.SetMarkdownInputOrigin(typed, "");
                Assert.Equal(QuickSession.MarkdownClipboardOutputDirectory(), session.MarkdownInputOutputDirectory(typed));
                Assert.Equal("剪贴板Markdown.md", Path.GetFileName(typed));
                // Whitespace-only text without that flag throws ArgumentException.
                Assert.Throws<ArgumentException>(() => session.CreateMarkdownInput(" \n", "", "", false));
            }
        }

        [Fact]
        public void MarkdownIsOnAndClipboardAutoReadOffUntilTheUserChangesThem()
        {
            var preferences = new Dictionary<string, object>();
            // An empty preferences dictionary means the feature is on and clipboard auto-read is
            // off.
            Assert.True(QuickMarkdownPreferences.FeatureEnabled(preferences));
            Assert.False(QuickMarkdownPreferences.ClipboardAutoReadEnabled(preferences));
            // Writing the feature key directly and setting auto-read through its setter both take
            // effect.
            preferences[QuickMarkdownPreferences.FeatureEnabledKey] = false;
            QuickMarkdownPreferences.SetClipboardAutoReadEnabled(preferences, true);
            Assert.False(QuickMarkdownPreferences.FeatureEnabled(preferences));
            Assert.True(QuickMarkdownPreferences.ClipboardAutoReadEnabled(preferences));
            // The string "true" where a boolean belongs fails validation.
            preferences[QuickMarkdownPreferences.ClipboardAutoReadKey] = "true";
            Assert.Throws<InvalidDataException>(() => QuickMarkdownPreferences.Validate(preferences));
        }
    }
}
