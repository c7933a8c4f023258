/*
 * Checks the settings a session keeps and the like entry it drives over the event bridge, where
 * the host answers by writing result files named from the event prefix. LaunchWithPendingLike
 * writes the host's init result before the session starts, so the deferred initialization finds an
 * answer already there. The last test saves through one session and reads the values back through
 * a new one on the same root.
 */
using System.IO;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The session members the settings window and the like entry use.
    public class SettingsTests : TestSession
    {
        QuickSession LaunchWithPendingLike(string name, object initResult)
        {
            string prefix = Path.Combine(root, "events", name);
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            // The result file name is the prefix plus .like.init.result, which the deferred
            // initialization reads.
            File.WriteAllText(prefix + ".like.init.result", new JavaScriptSerializer().Serialize(initResult));
            return Launch(new { eventPrefix = prefix, likePending = true, likeAvailable = true });
        }

        [Fact]
        public async Task DeferredLikeEntryTakesQuickersResultAndKeepsItsHiddenMark()
        {
            using (var session = LaunchWithPendingLike("ready", new { status = "READY", likeAvailable = true }))
            {
                // While initialization is pending, the entry is not available even though the
                // launch said it was. It becomes available only after the READY result is read.
                Assert.True(session.LikeInitializationPending);
                Assert.False(session.LikeAvailable);
                Assert.True((await session.InitializeDeferredLikeEntryAsync()).Ok);
                Assert.True(session.LikeAvailable);
                Assert.False(session.LikeInitializationPending || session.LikeInitializationActive);
            }
            using (var session = LaunchWithPendingLike("hidden", new { status = "HIDDEN", likeHidden = true }))
            {
                // A HIDDEN result marks the like entry hidden and writes that mark to
                // settings.json straight away.
                Assert.True((await session.InitializeDeferredLikeEntryAsync()).Ok);
                Assert.True(session.Settings.LikeHidden);
                Assert.Contains("\"likeHidden\":true", File.ReadAllText(Path.Combine(root, "settings.json")));
            }
            using (var session = LaunchWithPendingLike("failed", new { status = "ERROR", message = "控件未加载" }))
            {
                // An ERROR result returns a failed result that carries the host's message, and it
                // leaves the session in the failed state.
                var result = await session.InitializeDeferredLikeEntryAsync();
                Assert.False(result.Ok);
                Assert.Equal("控件未加载", result.Error);
                Assert.True(session.LikeInitializationFailed);
            }
        }

        [Fact]
        public async Task LikeRequestIsSignalledAndQuickersAnswerIsRead()
        {
            string prefix = Path.Combine(root, "events", "like");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            using (var session = Launch(new { eventPrefix = prefix, likeAvailable = true }))
            {
                // The request is written first and awaited only after the answer file exists, so
                // the task has to wait for the file rather than read it once.
                var request = session.RequestLike();
                Assert.Contains("\"action\":\"like\"", File.ReadAllText(prefix + ".like.request"));
                File.WriteAllText(prefix + ".like.result", new JavaScriptSerializer().Serialize(new { rtn = "UNKNOWN" }));
                // An UNKNOWN answer yields a message and still hides the entry.
                Assert.Contains("不明", await request);
                Assert.True(session.Settings.LikeHidden);
            }
        }

        [Fact]
        public void SavedSettingsAreReadBackByANewSession()
        {
            using (var session = new QuickSession(root, null))
            {
                // A fresh root has no Office DPI set and reports 0.
                Assert.Equal(0, session.ExtractOfficeDpi());
                session.Settings.Theme = "dark";
                session.Settings.Accent = "Purple";
                session.Settings.Conflict = "skip";
                session.Settings.Continuous = true;
                // The DPI text is trimmed before parsing. 50 is refused as out of range, and
                // non-numeric text is refused as well.
                session.SetOfficeDpi(" 300 ");
                session.SaveSettings();
                Assert.Throws<InvalidDataException>(() => session.SetOfficeDpi("50"));
                Assert.Throws<InvalidDataException>(() => session.SetOfficeDpi("高"));
                // An unknown theme makes SaveSettings throw, so the values saved earlier stay on
                // disk.
                session.Settings.Theme = "sepia";
                Assert.Throws<InvalidDataException>(() => session.SaveSettings());
            }
            using (var session = new QuickSession(root, null))
            {
                Assert.Equal("dark", session.Settings.Theme);
                // The accent comes back lower-cased, although it was set as Purple.
                Assert.Equal("purple", session.Settings.Accent);
                Assert.Equal("skip", session.Settings.Conflict);
                Assert.True(session.Settings.Continuous);
                Assert.Equal(300, session.ExtractOfficeDpi());
            }
        }
    }
}
