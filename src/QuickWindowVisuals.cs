/*
 * Supplies the shared look of the WPF windows: a window icon, an app mark, stroked line icons and
 * icon-plus-text button content. The window icon is loaded once from an embedded .ico, keeping its
 * widest frame, and is replaced by a drawn vector mark when the resource is missing or unreadable.
 * Apply and CreateMark both reuse that one cached image. Icon turns a named path string into a
 * frozen Geometry cached per key, draws it on a 24-unit canvas and scales it with a Viewbox.
 * ButtonContent builds on Icon and rebinds its stroke to the enclosing button's foreground, while
 * one lock guards both caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace PdfWorkbench
{
    internal static class QuickWindowVisuals
    {
        /// <summary>
        /// Manifest resource name read by WindowIcon; it must match the embedded resource's full
        /// name exactly, otherwise the vector fallback is used.
        /// </summary>
        internal const string WindowIconResource = "PdfWorkbench.WindowIcon.ico";
        /// <summary>
        /// Set once under IconGate and never cleared, so after the first read every window and mark
        /// shares the same frozen image.
        /// </summary>
        private static System.Windows.Media.ImageSource windowIcon;
        /// <summary>
        /// Gives a window the shared icon and pixel-aligned layout; a null window is ignored.
        /// </summary>
        internal static void Apply(System.Windows.Window window)
        {
            if (window == null) return;
            window.Icon = WindowIcon;
            // Layout rounding and device-pixel snapping keep edges on whole pixels so thin lines
            // and borders stay sharp.
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;
            // TextOptions values are inherited, so setting them on the window applies display-mode
            // glyph metrics to all text inside it.
            System.Windows.Media.TextOptions.SetTextFormattingMode(
                window, System.Windows.Media.TextFormattingMode.Display);
            System.Windows.Media.TextOptions.SetTextRenderingMode(
                window, System.Windows.Media.TextRenderingMode.Auto);
        }
        /// <summary>
        /// The first call decodes the resource under IconGate and later calls return the cached
        /// value, so concurrent first callers decode at most once.
        /// </summary>
        private static System.Windows.Media.ImageSource WindowIcon
        {
            get
            {
                lock (IconGate)
                {
                    if (windowIcon != null) return windowIcon;
                    try
                    {
                        // Returns null when no resource has this name; decoding is then skipped
                        // and the vector mark below is used.
                        using (var stream = typeof(QuickWindowVisuals).Assembly
                            .GetManifestResourceStream(WindowIconResource))
                        {
                            if (stream != null)
                            {
                                // OnLoad caching reads all pixels before the using block disposes
                                // the stream, so the chosen frame stays valid afterwards.
                                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                                    stream,
                                    System.Windows.Media.Imaging.BitmapCreateOptions
                                        .PreservePixelFormat,
                                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                                System.Windows.Media.Imaging.BitmapFrame best = null;
                                // Keeps the frame with the largest PixelWidth: for an .ico with
                                // 16, 32 and 256 pixel frames the 256 one wins, and equal widths
                                // keep the earlier frame.
                                foreach (var frame in decoder.Frames)
                                {
                                    if (best == null || frame.PixelWidth > best.PixelWidth)
                                        best = frame;
                                }
                                if (best != null)
                                {
                                    // A frozen frame is read-only and usable from any thread,
                                    // which a static cache shared by all windows needs.
                                    best.Freeze();
                                    windowIcon = best;
                                }
                            }
                        }
                    }
                    catch (IOException) { }
                    catch (NotSupportedException) { }
                    catch (FileFormatException) { }
                    // Reached when the stream was null, had no frames, or decoding threw one of
                    // the three caught exception types; any other exception propagates out of the
                    // getter.
                    if (windowIcon == null) windowIcon = CreateVectorMark();
                    return windowIcon;
                }
            }
        }
        /// <summary>
        /// Shows the shared window icon scaled uniformly into a size-by-size box that takes neither
        /// clicks nor focus.
        /// </summary>
        internal static System.Windows.FrameworkElement CreateMark(double size)
        {
            return new System.Windows.Controls.Image
            {
                Source = WindowIcon,
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false,
                Focusable = false
            };
        }
        /// <summary>
        /// The single lock for both the window icon and the geometry cache; neither cache is read
        /// or written without it.
        /// </summary>
        private static readonly object IconGate = new object();
        /// <summary>
        /// Keyed like IconPaths and ignoring case, so "Gear" and "gear" share one entry and each
        /// key's markup is parsed at most once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            string, System.Windows.Media.Geometry> IconGeometryCache =
            new System.Collections.Generic.Dictionary<
                string, System.Windows.Media.Geometry>(
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path markup for the line icons, laid out in a 24 by 24 coordinate space; lookups ignore
        /// case.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> IconPaths =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "document", "M 6,3 L 14,3 L 19,8 L 19,21 L 6,21 Z M 14,3 L 14,8 L 19,8 M 9,12 L 16,12 M 9,16 L 15,16" },
            { "minimize", "M 4,12 L 20,12" },
            { "maximize", "M 4,4 L 20,4 L 20,20 L 4,20 Z" },
            { "restore", "M 8,3 L 21,3 L 21,16 L 17,16 M 3,8 L 17,8 L 17,21 L 3,21 Z" },
            { "expand-panel", "M 9,9 L 3,3 M 3,8 L 3,3 L 8,3 M 15,9 L 21,3 M 16,3 L 21,3 L 21,8 M 9,15 L 3,21 M 3,16 L 3,21 L 8,21 M 15,15 L 21,21 M 16,21 L 21,21 L 21,16" },
            { "compact-panel", "M 3,3 L 9,9 M 4,9 L 9,9 L 9,4 M 21,3 L 15,9 M 15,4 L 15,9 L 20,9 M 3,21 L 9,15 M 4,15 L 9,15 L 9,20 M 21,21 L 15,15 M 15,20 L 15,15 L 20,15" },
            { "gear", "M 9.6,3 L 14.4,3 L 15,5.4 L 17,6.6 L 19.4,6 L 21.8,10.2 L 20,12 L 21.8,13.8 L 19.4,18 L 17,17.4 L 15,18.6 L 14.4,21 L 9.6,21 L 9,18.6 L 7,17.4 L 4.6,18 L 2.2,13.8 L 4,12 L 2.2,10.2 L 4.6,6 L 7,6.6 L 9,5.4 Z M 15.5,12 A 3.5,3.5 0 1 1 8.5,12 A 3.5,3.5 0 1 1 15.5,12 Z" },
            { "pageManager", "M 3,3 L 10,3 L 10,11 L 3,11 Z M 14,3 L 21,3 L 21,11 L 14,11 Z M 3,15 L 10,15 L 10,21 L 3,21 Z M 14,18 L 22,18 M 19,15 L 22,18 L 19,21" },
            { "imagesToPdf", "M 2,5 L 13,5 L 13,16 L 2,16 Z M 3,13 L 7,9 L 11,13 M 16,3 L 21,8 L 21,21 L 10,21 M 16,3 L 16,8 L 21,8" },
            { "scanEnhancePdf", "M 2,8 L 2,3 L 7,3 M 17,3 L 22,3 L 22,8 M 22,16 L 22,21 L 17,21 M 7,21 L 2,21 L 2,16 M 7,7 L 14,7 L 17,10 L 17,17 L 7,17 Z M 10,11 L 14,11 M 10,14 L 14,14" },
            { "scanEnhanceImage", "M 2,8 L 2,3 L 7,3 M 17,3 L 22,3 L 22,8 M 22,16 L 22,21 L 17,21 M 7,21 L 2,21 L 2,16 M 6,7 L 18,7 L 18,17 L 6,17 Z M 7,15 L 11,11 L 14,14 L 16,12 L 18,14" },
            { "convertToPdf", "M 4,3 L 12,3 L 16,7 L 16,12 M 4,3 L 4,21 L 12,21 M 12,16 L 22,16 M 18,12 L 22,16 L 18,20" },
            { "officeToPdf", "M 3,4 L 14,4 L 14,20 L 3,20 Z M 6,8 L 11,8 M 6,11 L 11,11 M 6,14 L 10,14 M 17,9 L 22,13 L 17,17 M 14,13 L 22,13" },
            { "crop", "M 7,2 L 7,17 L 22,17 M 2,7 L 17,7 L 17,22 M 10,10 L 14,14" },
            { "resize", "M 3,9 L 3,3 L 9,3 M 3,3 L 10,10 M 21,15 L 21,21 L 15,21 M 21,21 L 14,14 M 5,14 L 5,19 L 10,19 M 14,5 L 19,5 L 19,10" },
            { "nup", "M 3,3 L 21,3 L 21,21 L 3,21 Z M 12,3 L 12,21 M 3,12 L 21,12" },
            { "booklet", "M 12,5 C 9,2 4,3 2,5 L 2,20 C 6,18 9,18 12,21 C 15,18 18,18 22,20 L 22,5 C 19,3 15,2 12,5 Z M 12,5 L 12,21" },
            { "watermark", "M 7,15 L 8,11 L 16,11 L 17,15 M 9,11 L 9,6 A 3,3 0 1 1 15,6 L 15,11 M 4,15 L 20,15 L 20,19 L 4,19 Z M 5,22 L 19,22" },
            { "pageNumber", "M 9,3 L 6,21 M 18,3 L 15,21 M 3,9 L 22,9 M 2,16 L 21,16" },
            { "bookmarks", "M 6,3 L 18,3 L 18,22 L 12,17 L 6,22 Z" },
            { "password", "M 5,10 L 19,10 L 19,22 L 5,22 Z M 8,10 L 8,6 A 4,4 0 1 1 16,6 L 16,10 M 12,14 L 12,18" },
            { "unlockEditing", "M 5,10 L 19,10 L 19,22 L 5,22 Z M 8,10 L 8,6 A 4,4 0 0 1 15.5,4 M 12,14 L 12,18" },
            { "attachments", "M 8,16 L 16,8 C 20,4 24,9 20,13 L 10,23 C 3,29 -3,20 3,14 L 13,4 C 17,0 22,5 18,9 L 8,19" },
            { "extractImages", "M 3,3 L 19,3 L 19,15 M 3,3 L 3,19 L 11,19 M 4,15 L 9,10 L 14,15 M 15,7 L 16,7 M 17,14 L 17,22 M 13,18 L 17,22 L 21,18" },
            { "text", "M 3,4 L 21,4 M 12,4 L 12,21 M 7,21 L 17,21 M 3,4 L 3,8 M 21,4 L 21,8" },
            { "pages", "M 8,3 L 20,3 L 20,17 L 8,17 Z M 4,7 L 4,21 L 16,21 M 11,7 L 17,7 M 11,11 L 17,11" },
            { "add", "M 12,5 L 12,19 M 5,12 L 19,12" },
            { "folder", "M 3,7 L 3,19 L 21,19 L 21,7 L 12,7 L 10,4 L 3,4 Z" },
            { "search", "M 15.5,15.5 L 21,21 M 18,10 A 8,8 0 1 1 2,10 A 8,8 0 1 1 18,10 Z" },
            { "settings", "M 4,7 L 20,7 M 4,17 L 20,17 M 8,4 L 8,10 M 16,14 L 16,20" },
            { "preview", "M 2,12 C 7,4 17,4 22,12 C 17,20 7,20 2,12 Z M 15,12 A 3,3 0 1 1 9,12 A 3,3 0 1 1 15,12 Z" },
            { "help", "M 21,12 A 9,9 0 1 1 3,12 A 9,9 0 1 1 21,12 Z M 9.3,8.6 C 9.8,5.8 14.8,5.9 14.8,8.8 C 14.8,11 12,10.8 12,13.2 M 12,16.7 L 12,16.8" },
            { "sun", "M 16,12 A 4,4 0 1 1 8,12 A 4,4 0 1 1 16,12 Z M 12,2 L 12,4 M 12,20 L 12,22 M 2,12 L 4,12 M 20,12 L 22,12 M 4.9,4.9 L 6.3,6.3 M 17.7,17.7 L 19.1,19.1 M 4.9,19.1 L 6.3,17.7 M 17.7,6.3 L 19.1,4.9" },
            { "moon", "M 20.5,13.6 A 8.8,8.8 0 1 1 10.4,3.5 A 7,7 0 0 0 20.5,13.6 Z" },
            { "star", "M 12,3 L 14.8,8.7 L 21,9.6 L 16.5,14 L 17.6,20.2 L 12,17.3 L 6.4,20.2 L 7.5,14 L 3,9.6 L 9.2,8.7 Z" },
            { "compare", "M 12,3 L 12,21 M 8,5 L 4,5 L 4,19 L 8,19 M 16,5 L 20,5 L 20,19 L 16,19 M 7,10 L 4,12 L 7,14 M 17,10 L 20,12 L 17,14" },
            { "close", "M 6,6 L 18,18 M 18,6 L 6,18" },
            { "back", "M 14,5 L 7,12 L 14,19 M 7,12 L 21,12" },
            { "chevron-down", "M 6,9 L 12,15 L 18,9" },
            { "chevron-right", "M 9,6 L 15,12 L 9,18" },
            { "check", "M 4,12 L 9,17 L 20,6" },
            { "save", "M 4,3 L 17,3 L 21,7 L 21,21 L 4,21 Z M 8,3 L 8,9 L 16,9 L 16,3 M 8,21 L 8,14 L 17,14 L 17,21" },
            { "export", "M 14,3 L 21,3 L 21,10 M 21,3 L 11,13 M 10,5 L 4,5 L 4,21 L 19,21 L 19,14" },
            { "copy", "M 8,8 L 20,8 L 20,21 L 8,21 Z M 16,8 L 16,3 L 3,3 L 3,16 L 8,16" },
            { "paste", "M 8,5 L 5,5 L 5,21 L 20,21 L 20,5 L 17,5 M 9,3 L 16,3 L 16,7 L 9,7 Z M 9,12 L 16,12 M 9,16 L 16,16" },
            { "delete", "M 3,6 L 21,6 M 9,6 L 9,3 L 15,3 L 15,6 M 6,6 L 7,21 L 17,21 L 18,6 M 10,10 L 10,17 M 14,10 L 14,17" },
            { "undo", "M 8,4 L 3,9 L 8,14 M 3,9 L 14,9 C 23,9 23,20 14,20 L 10,20" },
            { "redo", "M 16,4 L 21,9 L 16,14 M 21,9 L 10,9 C 1,9 1,20 10,20 L 14,20" },
            { "rotate-left", "M 3,3 L 3,10 L 10,10 M 3,10 C 5,1 20,2 21,12 C 22,21 9,24 5,17" },
            { "rotate-right", "M 21,3 L 21,10 L 14,10 M 21,10 C 19,1 4,2 3,12 C 2,21 15,24 19,17" },
            { "download", "M 12,3 L 12,16 M 7,11 L 12,16 L 17,11 M 4,16 L 4,21 L 20,21 L 20,16" },
            { "merge", "M 5,3 L 5,8 C 5,11 12,10 12,14 M 19,3 L 19,8 C 19,11 12,10 12,14 M 12,14 L 12,21 M 8,17 L 12,21 L 16,17" },
            { "extract", "M 11,3 L 4,3 L 4,21 L 17,21 L 17,16 M 11,11 L 22,11 M 18,7 L 22,11 L 18,15 M 8,7 L 10,7" },
            { "split", "M 12,3 L 12,9 M 12,9 C 12,13 5,11 5,15 L 5,21 M 12,9 C 12,13 19,11 19,15 L 19,21 M 2,18 L 5,21 L 8,18 M 16,18 L 19,21 L 22,18" },
            { "render", "M 3,4 L 21,4 L 21,20 L 3,20 Z M 3,16 L 8,11 L 13,16 L 16,13 L 21,18 M 17,8 A 1.5,1.5 0 1 1 14,8 A 1.5,1.5 0 1 1 17,8 Z" },
            { "scanPdf", "M 6,2 L 15,2 L 19,6 L 19,15 M 15,2 L 15,6 L 19,6 M 6,2 L 6,15 M 3,13 L 3,21 L 21,21 L 21,13 M 7,17 L 17,17 M 4,9 L 20,9 M 9,5 L 12,5" },
            { "insertBlank", "M 5,2 L 14,2 L 19,7 L 19,22 L 5,22 Z M 14,2 L 14,7 L 19,7 M 8,14 L 16,14 M 12,10 L 12,18" },
            { "rotate", "M 21,3 L 21,10 L 14,10 M 21,10 C 19,1 4,2 3,12 C 2,21 15,24 19,17" },
            { "optimize", "M 7,3 L 7,8 L 3,8 M 7,8 L 3,4 M 17,3 L 17,8 L 21,8 M 17,8 L 21,4 M 7,21 L 7,16 L 3,16 M 7,16 L 3,20 M 17,21 L 17,16 L 21,16 M 17,16 L 21,20 M 10,12 L 14,12" },
            { "library", "M 3,3 L 9,3 L 9,9 L 3,9 Z M 15,3 L 21,3 L 21,9 L 15,9 Z M 3,15 L 9,15 L 9,21 L 3,21 Z M 15,15 L 21,15 L 21,21 L 15,21 Z" },
            { "more", "M 5,11 L 5,13 M 12,11 L 12,13 M 19,11 L 19,13" },
            { "sort", "M 6,3 L 6,21 M 2,17 L 6,21 L 10,17 M 13,5 L 21,5 M 13,11 L 19,11 M 13,17 L 17,17" },
            { "refresh", "M 21,4 L 21,10 L 15,10 M 21,10 C 18,1 4,1 3,11 M 3,20 L 3,14 L 9,14 M 3,14 C 6,23 20,23 21,13" },
            { "info", "M 21,12 A 9,9 0 1 1 3,12 A 9,9 0 1 1 21,12 Z M 12,11 L 12,17 M 12,7 L 12,7.5" },
            { "heart", "M 12,21 L 3.5,12.5 C -2,6.5 6,0 12,6 C 18,0 26,6.5 20.5,12.5 Z" }
        };
        /// <summary>
        /// Looks up the path data, gets or parses its geometry, and returns it as a Path inside a
        /// 24-unit Canvas inside a Viewbox sized size by size; ButtonContent depends on that exact
        /// nesting.
        /// </summary>
        internal static System.Windows.FrameworkElement Icon(
            string key, double size, string brushResource)
        {
            System.Windows.Media.Geometry geometry;
            string data;
            lock (IconGate)
            {
                // A null or unknown key draws the document icon instead of failing; key is
                // reassigned so the cache entry used is the "document" one.
                if (key == null || !IconPaths.TryGetValue(key, out data))
                {
                    key = "document";
                    data = IconPaths[key];
                }
                if (!IconGeometryCache.TryGetValue(key, out geometry))
                {
                    // Parse throws on malformed markup before Add runs, so a failed key leaves no
                    // cache entry and the lock is released by the lock statement.
                    geometry = System.Windows.Media.Geometry.Parse(data);
                    // Frozen geometry can be shared by every Path, on any thread, that asks for
                    // the same key.
                    geometry.Freeze();
                    IconGeometryCache.Add(key, geometry);
                }
            }
            // No Fill is set, so closed shapes draw as outlines only; round caps and joins shape
            // the ends of the open strokes.
            var path = new System.Windows.Shapes.Path
            {
                Data = geometry,
                StrokeThickness = 1.65,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                IsHitTestVisible = false
            };
            // A resource reference instead of a fixed brush, so the stroke follows a brush later
            // replaced in the resource dictionaries; a null or empty brushResource falls back to
            // "Q.Muted".
            path.SetResourceReference(
                System.Windows.Shapes.Shape.StrokeProperty,
                string.IsNullOrEmpty(brushResource) ? "Q.Muted" : brushResource);
            // The canvas fixes a 24 by 24 box matching the path coordinates, so the Viewbox scales
            // the whole icon: a size of 15 gives a factor of 0.625.
            var canvas = new System.Windows.Controls.Canvas
            {
                Width = 24, Height = 24, IsHitTestVisible = false
            };
            canvas.Children.Add(path);
            return new System.Windows.Controls.Viewbox
            {
                Width = size,
                Height = size,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Child = canvas,
                IsHitTestVisible = false
            };
        }
        /// <summary>
        /// Shorthand for the muted stroke brush.
        /// </summary>
        internal static System.Windows.FrameworkElement Icon(string key, double size)
        {
            return Icon(key, size, "Q.Muted");
        }
        /// <summary>
        /// Horizontal icon-and-label content for a Button; the icon stroke and label text both bind
        /// to the Foreground of the nearest Button ancestor, so any change to that Foreground
        /// recolors both together.
        /// </summary>
        internal static System.Windows.FrameworkElement ButtonContent(
            string text, string iconKey, double iconSize = 15, double maxTextWidth = 0)
        {
            var panel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // These casts rely on Icon returning Viewbox, then Canvas, then Path as its first
            // child; changing that structure in Icon makes them throw InvalidCastException.
            var icon = (System.Windows.Controls.Viewbox)
                Icon(iconKey, iconSize, "Q.Text");
            var path = (System.Windows.Shapes.Path)
                ((System.Windows.Controls.Canvas)icon.Child).Children[0];
            // SetBinding replaces the "Q.Text" resource reference that Icon set, so that brush no
            // longer drives the stroke once the binding is applied.
            path.SetBinding(
                System.Windows.Shapes.Shape.StrokeProperty,
                new System.Windows.Data.Binding("Foreground")
                {
                    RelativeSource = new System.Windows.Data.RelativeSource(
                        System.Windows.Data.RelativeSourceMode.FindAncestor,
                        typeof(System.Windows.Controls.Button), 1)
                });
            // The 6-unit gap is added only when a label follows, so an icon-only button has no
            // trailing space.
            icon.Margin = new System.Windows.Thickness(0, 0, string.IsNullOrEmpty(text) ? 0 : 6, 0);
            panel.Children.Add(icon);
            if (!string.IsNullOrEmpty(text))
            {
                var label = new System.Windows.Controls.TextBlock
                {
                    Text = text, VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // A positive maxTextWidth caps the label and trims it with an ellipsis; 0 or a
                // negative value leaves it unbounded.
                if (maxTextWidth > 0)
                {
                    label.MaxWidth = maxTextWidth;
                    label.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                }
                label.SetBinding(
                    System.Windows.Controls.TextBlock.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground")
                    {
                        RelativeSource = new System.Windows.Data.RelativeSource(
                            System.Windows.Data.RelativeSourceMode.FindAncestor,
                            typeof(System.Windows.Controls.Button), 1)
                    });
                panel.Children.Add(label);
            }
            return panel;
        }
        /// <summary>
        /// Draws the fallback mark in a space about 256 units wide: a rounded square, a white page
        /// with a folded corner, two lines, and a band with stroked white shapes. The group and
        /// image are frozen so they can be cached like the decoded icon.
        /// </summary>
        private static System.Windows.Media.ImageSource CreateVectorMark()
        {
            var group = new System.Windows.Media.DrawingGroup();
            var teal = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110));
            var paler = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 222, 217));
            var stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 196, 184));
            // Background square inset 8 units on each side, with a 50-unit corner radius.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                teal, null, new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(8, 8, 240, 240), 50, 50)));
            // The page outline cuts its top-right corner diagonally from (149,36) to (196,83).
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                System.Windows.Media.Brushes.White, null,
                System.Windows.Media.Geometry.Parse(
                    "M 72,36 L 149,36 L 196,83 L 196,208 Q 196,220 184,220 L 72,220 Q 60,220 60,208 L 60,48 Q 60,36 72,36 Z")));
            // A paler triangle fills that cut to form the folded flap.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                paler, null, System.Windows.Media.Geometry.Parse(
                    "M 149,36 L 149,71 Q 149,83 161,83 L 196,83 Z")));
            var pen = new System.Windows.Media.Pen(stroke, 8)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round
            };
            // Two horizontal strokes, 84 and 61 units long, drawn with the 8-unit round-capped
            // pen.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, pen, System.Windows.Media.Geometry.Parse(
                    "M 82,105 L 166,105 M 82,122 L 143,122")));
            // The band runs from x 48 to 208 and y 139 to 197, wider than the page's 60 to 196, so
            // it overhangs both sides.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                teal, null, new System.Windows.Media.RectangleGeometry(
                    new System.Windows.Rect(48, 139, 160, 58), 12, 12)));
            var textPen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, 6.8)
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round,
                LineJoin = System.Windows.Media.PenLineJoin.Round
            };
            // Added last so the white strokes are painted on top of the band.
            group.Children.Add(new System.Windows.Media.GeometryDrawing(
                null, textPen, System.Windows.Media.Geometry.Parse(
                    "M 75,181 L 75,154 L 89,154 C 104,154 104,168 89,168 L 75,168 M 117,154 L 117,181 L 128,181 C 151,181 151,154 128,154 Z M 164,181 L 164,154 L 187,154 M 164,168 L 182,168")));
            // Freezing the group before wrapping it lets the image itself be frozen and shared
            // across windows and threads.
            group.Freeze();
            var image = new System.Windows.Media.DrawingImage(group);
            image.Freeze();
            return image;
        }
    }
}
