/*
 * Drives the session the way the window does: from a launch file or a bare data root, through the
 * file list, startup input parsing, operation runs and settings sync. Launch writes the given
 * anonymous object as JSON and opens a session on it, so each test states exactly which launch
 * fields are present. The sync test also starts the host-side bridge, which keeps its cloud
 * records under root/cloud, and reads those records back here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace PdfWorkbench.Tests
{
    // QuickSession as the window drives it: a data root and the launch file Quicker writes.
    public class SessionTests : TestSession
    {
        /// <summary>
        /// Writes the file's own name as its content, so the path exists and can be added.
        /// </summary>
        string Touch(string name)
        {
            string path = Path.Combine(root, "in", name);
            File.WriteAllText(path, name);
            return path;
        }

        [Fact]
        public void LaunchFileGivesTheSessionItsFiles()
        {
            string pdf = Touch("a.pdf"), image = Touch("b.png"), folder = Path.GetDirectoryName(pdf);
            // Paths keep their launch order and are classified by kind, folder included. A launch
            // that carries files marks the session as having initial input.
            using (var session = Launch(new { paths = new[] { pdf, image, folder }, input = "", eventPrefix = Path.Combine(root, "events", "s1") }))
            {
                Assert.Equal(new[] { pdf, image, folder }, session.Paths);
                Assert.Equal(new[] { "pdf", "image", "folder" }, session.Files.Select(file => file.Kind));
                Assert.True(session.HasInitialFileInput);
            }
            // An event prefix outside the data root is refused when the launch file is read.
            Assert.Throws<InvalidDataException>(() => Launch(new { paths = new[] { pdf }, eventPrefix = Path.Combine(Path.GetTempPath(), "elsewhere") }));
        }

        [Fact]
        public void FilesAreAddedMovedAndRemoved()
        {
            string a = Touch("a.pdf"), b = Touch("b.pdf"), c = Touch("c.txt");
            using (var session = new QuickSession(root, null))
            {
                // The duplicate a is dropped and the quotes around c are stripped. The unsupported
                // type is kept in the list with an error, not refused.
                session.AddFiles(new[] { a, b, a, "\"" + c + "\"" });
                Assert.Equal(new[] { a, b, c }, session.Paths);
                Assert.Equal("暂不支持此文件类型", session.Files[2].Error);
                // Moving b to index 0 puts it first. Index 99 is past the end and puts a last,
                // giving b, c, a.
                session.MoveFile(b, 0);
                session.MoveFile(a, 99);
                Assert.Equal(new[] { b, c, a }, session.Paths);
                session.RemoveFile(c);
                Assert.Equal(new[] { b, a }, session.Paths);
                // A path that does not exist throws, where an unsupported file was listed with an
                // error.
                Assert.Throws<FileNotFoundException>(() => session.AddFiles(new[] { Path.Combine(root, "missing.pdf") }));
                session.ClearFiles();
                Assert.Empty(session.Files);
            }
        }

        [Fact]
        public void StartupInputBecomesACommandOrAnOperationWithItsParameters()
        {
            // Plain input is trimmed and lower-cased into a startup command and sets no operation.
            using (var session = Launch(new { input = " Compact " }))
            {
                Assert.Equal("compact", session.StartupCommand);
                Assert.Equal("", session.InitialOperation);
            }
            string pdf = Touch("a.pdf");
            // JSON input with operation, params and paths selects the operation, passes its
            // parameters through as InitialArguments and adds its paths.
            string input = new JavaScriptSerializer().Serialize(new { operation = "rotate", @params = new { angle = 90 }, paths = new[] { pdf } });
            using (var session = Launch(new { input }))
            {
                Assert.Equal("", session.StartupCommand);
                Assert.Equal("rotate", session.InitialOperation);
                Assert.Equal(90, session.InitialArguments["angle"]);
                Assert.Equal(new[] { pdf }, session.Paths);
            }
            // An unknown operation leaves InitialOperation empty and sets a startup message
            // instead of throwing.
            using (var session = Launch(new { input = "{\"operation\":\"explode\"}" }))
            {
                Assert.Equal("", session.InitialOperation);
                Assert.Equal("启动参数中的操作不受支持。", session.StartupMessage);
            }
        }

        [Fact]
        public async Task RunIsRefusedForAFileOfTheWrongKind()
        {
            string image = Touch("b.png");
            using (var session = new QuickSession(root, null))
            {
                session.AddFiles(new[] { image });
                // rotate needs a PDF, so validation fails before anything runs, and the message
                // names the offending file.
                var error = await Assert.ThrowsAsync<QuickValidationException>(() => session.ExecuteAsync("rotate", new Dictionary<string, object> { { "angle", 90 } }, null, null, CancellationToken.None));
                Assert.Contains("b.png", error.Message);
            }
        }

        [Fact]
        public async Task SettingsSyncUploadsAndAppliesPortableSettingsOnly()
        {
            string cloud = Path.Combine(root, "cloud");
            using (var session = Launch(new { eventPrefix = Quicker() }))
            {
                // With no cloud record yet, a sync in the cloud direction has nothing pending.
                Assert.False((await session.SettingsSync.PrepareSyncAsync("cloud", CancellationToken.None)).Pending);
                session.Settings.Theme = "dark";
                session.Settings.OutputDirectory = Path.Combine(root, "out");
                session.SaveSettings();
                // A sync in the local direction uploads at once. The record is Base64-encoded JSON
                // that holds the theme and leaves out the output directory.
                var upload = await session.SettingsSync.PrepareSyncAsync("local", CancellationToken.None);
                Assert.True(upload.Success && !upload.Pending);
                string uploaded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Directory.GetFiles(cloud, "*.r.*").Single())));
                Assert.Contains("\"theme\":\"dark\"", uploaded);
                Assert.DoesNotContain("outputDirectory", uploaded);
                session.Settings.Theme = "light";
                session.Settings.OutputDirectory = Path.Combine(root, "local");
                session.SaveSettings();
                // After the local edits the cloud record differs, so the download stays pending
                // until ApplyPrepared. Applying it restores the theme but keeps the local output
                // directory.
                var download = await session.SettingsSync.PrepareSyncAsync("cloud", CancellationToken.None);
                Assert.True(download.Pending);
                Assert.True(session.SettingsSync.ApplyPrepared(download, true).Applied);
                Assert.Equal("dark", session.Settings.Theme);
                Assert.Equal(Path.Combine(root, "local"), session.Settings.OutputDirectory);
            }
        }
    }
}
