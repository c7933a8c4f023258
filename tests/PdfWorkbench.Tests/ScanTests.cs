/*
 * Runs the document-scan operations end to end through a session whose scan tools point at
 * packages copied beside the test binaries. A synthetic photo with a known light page on a dark
 * background gives each result an exact expected geometry: crop size, corner positions and
 * brightness at chosen pixels. Further tests import offline packages twice over altered copies and
 * check that linked dependency folders show up as status errors. The last test checks that a
 * worker failure comes back as a message in the result and is not thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    // The scan jobs through QuickSession, run by the worker stand-in (stubs/scan-worker); each scan store
    // points at the stand-in package beside the tests, as a user points it at an unpacked archive.
    public class ScanTests : TestSession
    {
        public ScanTests()
        {
            // Replaces the base session with one that has no launch file. It then registers the
            // scan executable and the three model folders under their store ids, which map to
            // differently spelled folder names.
            session = new QuickSession(root, null);
            string packages = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scan-packages");
            session.SetLocalTool("scan", Path.Combine(packages, "scan", "PdfScanWorker.exe"));
            foreach (var store in new[] { "scanAi", "scanShadow", "scanMask" })
                session.SetLocalTool(store, Path.Combine(packages, store == "scanAi" ? "scan-ai" : store == "scanShadow" ? "scan-shadow" : "scan-mask"));
        }

        // A light 280×220 page at (60, 40) on a dark 400×300 photo, with a line of "text".
        string Photo(string name)
        {
            string path = Path.Combine(root, "in", name);
            using (var image = new Bitmap(400, 300))
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb(40, 40, 45));
                // The page spans x 60–340 and y 40–260, so a correct crop is exactly 280×220.
                graphics.FillRectangle(new SolidBrush(Color.FromArgb(235, 235, 230)), 60, 40, 280, 220);
                // The dark bar lies at y 120–132 in the photo, which is y 80–92 inside the cropped
                // page.
                graphics.FillRectangle(Brushes.Black, 100, 120, 200, 12);
                image.Save(path);
            }
            return path;
        }

        [Fact]
        public async Task EnhancedImageIsCroppedToThePage()
        {
            // Pixel (140,30) lies in the page above the bar and must stay bright, while (140,86)
            // lies inside the bar and must stay dark. Together they show the crop is aligned with
            // the page, not just the right size.
            using (var image = new Bitmap(Done(await Run("scanEnhanceImage", new Dictionary<string, object> { { "format", "png" } }, Photo("photo.png"))).Single()))
            {
                Assert.Equal(new Size(280, 220), image.Size);
                Assert.True(image.GetPixel(140, 30).GetBrightness() > 0.8);
                Assert.True(image.GetPixel(140, 86).GetBrightness() < 0.3);
            }
        }

        [Fact]
        public async Task EnhancedPdfHoldsOnePagePerImage()
        {
            // Two input photos make one PDF with one page each.
            string pdf = Done(await Run("scanEnhancePdf", new Dictionary<string, object>(), Photo("a.png"), Photo("b.png"))).Single();
            Assert.EndsWith(".pdf", pdf);
            Assert.Equal(2, Pages(pdf));
        }

        [Fact]
        public async Task DetectionFindsFourCornersInsideTheImage()
        {
            // Corners come back as fractions of the source size, so the top-left corner (60,40) of
            // a 400×300 photo is 0.15 and 40/300.
            var preview = await session.ScanDetectAsync(Photo("photo.png"), new Dictionary<string, object>(), CancellationToken.None);
            Assert.True(preview.Detected);
            Assert.Equal(new[] { 400, 300 }, new[] { preview.Width, preview.Height });
            Assert.Equal(4, preview.Corners.Length);
            // Every corner lies strictly inside the frame, so detection did not settle on the
            // image edges.
            Assert.All(preview.Corners, corner => Assert.True(corner[0] > 0 && corner[0] < 1 && corner[1] > 0 && corner[1] < 1));
            Assert.Equal(new[] { 0.15, 40 / 300.0 }, preview.Corners[0]);
            Assert.True(File.Exists(preview.SourcePreviewPath));
        }

        [Fact]
        public async Task EffectPreviewFollowsTheCornersMarksTheClearedBorderAndKeepsTheEdgeLimit()
        {
            // The corners take the middle half of the width and the full height, so the 400×300
            // photo renders as 200×300.
            var corners = new[] { new[] { 0.25, 0.0 }, new[] { 0.75, 0.0 }, new[] { 0.75, 1.0 }, new[] { 0.25, 1.0 } };
            var arguments = new Dictionary<string, object> { { "borderMode", "light" }, { "borderWidth", 3 } };
            var preview = await session.ScanRenderAsync(Photo("photo.png"), corners, arguments, CancellationToken.None);
            using (var effect = new Bitmap(preview.OutputPath))
            using (var mask = new Bitmap(preview.MaskPreviewPath))
            {
                Assert.Equal(new Size(200, 300), effect.Size);
                // With a 3-pixel light border, the mask pixel at row 2 has a full red channel,
                // while the centre of the mask has zero alpha.
                Assert.Equal(255, mask.GetPixel(100, 2).R);
                Assert.Equal(0, mask.GetPixel(100, 150).A);
            }
            // The window's edge limit holds for the effect preview.
            var whole = new[] { new[] { 0.0, 0.0 }, new[] { 1.0, 0.0 }, new[] { 1.0, 1.0 }, new[] { 0.0, 1.0 } };
            // maxEdge 100 caps the longer side, so the whole 400×300 frame renders as 100×75 and
            // keeps its 4:3 shape.
            var limited = await session.ScanRenderAsync(Photo("photo.png"), whole, new Dictionary<string, object> { { "maxEdge", 100 } }, CancellationToken.None);
            using (var effect = new Bitmap(limited.OutputPath)) Assert.Equal(new Size(100, 75), effect.Size);
        }

        [Fact]
        public async Task OfflinePackagesReinstallOverADamagedCopyAndALinkedFolderIsReportedNotThrown()
        {
            // Finds the package archives built with the worker project, relative to the test
            // output folder.
            string packages = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/scan-worker/bin/Debug/net48/scan-packages"));
            foreach (var store in new[] { new[] { "scan", "scan" }, new[] { "scanAi", "scan-ai" } })
            {
                string folder = Path.Combine(root, "dependencies", store[1]);
                // Importing twice, with the README altered in between, checks that the second
                // import replaces the altered copy. Only the single package folder may remain
                // afterwards.
                for (int round = 0; round < 2; round++)
                {
                    await session.ImportDependencyAsync(store[0], Path.Combine(packages, store[1] + "-stand-in.zip"), null, CancellationToken.None);
                    File.AppendAllText(Path.Combine(folder, "stand-in", "README.txt"), "damaged");
                }
                Assert.Equal(new[] { "stand-in" }, Directory.GetDirectories(folder).Select(Path.GetFileName));
            }

            // Moves the installed dependencies aside, recreates the folder, and fills it with
            // symbolic links made by ln, so each store path is a link.
            Directory.Move(Path.Combine(root, "dependencies"), Path.Combine(root, "linked"));
            Directory.CreateDirectory(Path.Combine(root, "dependencies"));
            foreach (string store in new[] { "scan", "scan-ai", "scan-shadow", "scan-mask" })
                System.Diagnostics.Process.Start("ln", "-s \"" + Path.Combine(root, "linked", store) + "\" \"" + Path.Combine(root, "dependencies", store) + "\"").WaitForExit();
            // All four scan entries must be present, each with an error about the link, and
            // reading the status must not throw.
            var status = session.GetDependencyStatus().Where(item => ((string)item["id"]).StartsWith("scan")).ToList();
            Assert.Equal(4, status.Count);
            Assert.All(status, item => Assert.Contains("链接", (string)item["error"]));
        }

        [Fact]
        public async Task WorkerFailureSurfacesItsMessage()
        {
            string broken = Path.Combine(root, "broken.png");
            // A text file with an image extension makes the worker fail. The result then carries
            // the file name followed by the worker's message, and it has no outputs.
            File.WriteAllText(broken, "not an image");
            var result = await Run("scanEnhanceImage", new Dictionary<string, object>(), broken);
            Assert.Equal("broken.png：无法读取图片：broken.png", result.Error);
            Assert.Empty(result.Outputs);
        }
    }
}
