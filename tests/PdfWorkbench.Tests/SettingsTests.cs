using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The session members the settings window and the like entry use.
    public class SettingsTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "pdfworkbench-settings-" + Guid.NewGuid().ToString("N"));

        public SettingsTests() { Directory.CreateDirectory(root); }
        public void Dispose() { Directory.Delete(root, true); }

        QuickSession LaunchWithPendingLike(string name, object initResult)
        {
            string prefix = Path.Combine(root, "events", name), file = Path.Combine(root, name + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { eventPrefix = prefix, likePending = true, likeAvailable = true }));
            File.WriteAllText(prefix + ".like.init.result", new JavaScriptSerializer().Serialize(initResult));
            return new QuickSession(root, file);
        }

        [Fact]
        public async Task DeferredLikeEntryTakesQuickersResultAndKeepsItsHiddenMark()
        {
            using (var session = LaunchWithPendingLike("ready", new { status = "READY", likeAvailable = true }))
            {
                Assert.True(session.LikeInitializationPending);
                Assert.False(session.LikeAvailable);
                Assert.True((await session.InitializeDeferredLikeEntryAsync()).Ok);
                Assert.True(session.LikeAvailable);
                Assert.False(session.LikeInitializationPending || session.LikeInitializationActive);
            }
            using (var session = LaunchWithPendingLike("hidden", new { status = "HIDDEN", likeHidden = true }))
            {
                Assert.True((await session.InitializeDeferredLikeEntryAsync()).Ok);
                Assert.True(session.Settings.LikeHidden);
                Assert.Contains("\"likeHidden\":true", File.ReadAllText(Path.Combine(root, "settings.json")));
            }
            using (var session = LaunchWithPendingLike("failed", new { status = "ERROR", message = "控件未加载" }))
            {
                var result = await session.InitializeDeferredLikeEntryAsync();
                Assert.False(result.Ok);
                Assert.Equal("控件未加载", result.Error);
                Assert.True(session.LikeInitializationFailed);
            }
        }

        [Fact]
        public async Task LikeRequestIsSignalledAndQuickersAnswerIsRead()
        {
            string prefix = Path.Combine(root, "events", "like"), file = Path.Combine(root, "like.json");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(new { eventPrefix = prefix, likeAvailable = true }));
            using (var session = new QuickSession(root, file))
            {
                var request = session.RequestLike();
                Assert.Contains("\"action\":\"like\"", File.ReadAllText(prefix + ".like.request"));
                File.WriteAllText(prefix + ".like.result", new JavaScriptSerializer().Serialize(new { rtn = "UNKNOWN" }));
                Assert.Contains("不明", await request);
                Assert.True(session.Settings.LikeHidden);
            }
        }

        [Fact]
        public void OfficeDpiIsSavedWithTheSettingsAndChecked()
        {
            using (var session = new QuickSession(root, null))
            {
                Assert.Equal(0, session.ExtractOfficeDpi());
                session.SetOfficeDpi(" 300 ");
                session.SaveSettings();
                Assert.Throws<InvalidDataException>(() => session.SetOfficeDpi("50"));
                Assert.Throws<InvalidDataException>(() => session.SetOfficeDpi("高"));
            }
            using (var session = new QuickSession(root, null)) Assert.Equal(300, session.ExtractOfficeDpi());
        }
    }
}
