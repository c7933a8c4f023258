/*
 * Restores, clamps and saves the remembered positions and sizes of the main workbench window and
 * its child windows, and queues file paths and a command from repeated launches. Saved geometry is
 * a dictionary of left, top, width, height and maximized, plus relativeTo, offsetLeft and
 * offsetTop for child windows. RestoreRememberedGeometry places a child relative to the main
 * window's anchor, then fits every window into the monitor work area picked by
 * ChooseMemoryWorkArea. Pending changes are copied into a revision-stamped snapshot, merged into
 * the JSON file under a named mutex through a temporary file, and cleared only if no newer change
 * arrived meanwhile. Repeated-launch input is applied at once when the workbench is idle,
 * otherwise by a 300 ms timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace PdfWorkbench
{
  public sealed partial class QuickWindow : Window
  {
    /// <summary>
    /// Reads the keys with the indexer, so a missing key throws KeyNotFoundException;
    /// ValidateWindowGeometry checks them first. Size is fitted to the work area and the window's
    /// Min/Max limits before position, because the position clamps use the final width and height.
    /// </summary>
    void RestoreRememberedGeometry(Window window, IDictionary<string, object> saved)
    {
      // MemoryNumber and MemoryBoolean throw InvalidDataException on a bad value, so nothing on
      // the window is changed when the saved data is wrong.
      Rect restored = new Rect(
        MemoryNumber(saved["left"], "left"),
        MemoryNumber(saved["top"], "top"),
        MemoryNumber(saved["width"], "width"),
        MemoryNumber(saved["height"], "height"));
      bool maximized = MemoryBoolean(saved["maximized"], "maximized");
      // Any window other than this QuickWindow counts as a child and is placed relative to the
      // main window, not at its saved absolute position.
      bool child = !ReferenceEquals(window, this);
      Rect anchor = child ? MainWindowAnchor() : Rect.Empty;
      if (child)
      {
        double offsetLeft;
        double offsetTop;
        if (saved.ContainsKey("relativeTo"))
        {
          offsetLeft = MemoryNumber(saved["offsetLeft"], "offsetLeft");
          offsetTop = MemoryNumber(saved["offsetTop"], "offsetTop");
        }
        else if (legacyMainMemoryAnchor.IsEmpty)
        {
          // With no relative data and no legacy anchor, the child is centred on the main window;
          // an 800-wide anchor and a 400-wide child give offsetLeft 200.
          offsetLeft = (anchor.Width - restored.Width) / 2.0;
          offsetTop = (anchor.Height - restored.Height) / 2.0;
        }
        else
        {
          // 兼容只包含 left/top 的旧记忆：相对旧主窗口位置保留偏移，忽略其大小。
          offsetLeft = restored.Left - legacyMainMemoryAnchor.Left;
          offsetTop = restored.Top - legacyMainMemoryAnchor.Top;
        }
        // Offsets are applied to the current anchor, so a child follows the main window when it
        // moves: anchor.Left 1000 plus offsetLeft 200 gives left 1200.
        restored = new Rect(anchor.Left + offsetLeft, anchor.Top + offsetTop, restored.Width, restored.Height);
      }
      // A child chooses its monitor from the main window's DPI source and the anchor, so it opens
      // on the main window's monitor. The main window chooses its monitor from its own restored
      // rectangle.
      Rect workArea = ChooseMemoryWorkArea(child ? this : window, child ? anchor : restored);
      // The minimum size is at least 100 by 80 but never larger than the work area, and the
      // maximum is never below the minimum. With a 1280-wide work area, MinWidth 0 and an
      // unlimited MaxWidth, a saved width of 1500 becomes 1280.
      double minWidth = Math.Min(workArea.Width, Math.Max(100.0, window.MinWidth));
      double minHeight = Math.Min(workArea.Height, Math.Max(80.0, window.MinHeight));
      double maxWidth = Math.Max(minWidth, Math.Min(workArea.Width, window.MaxWidth));
      double maxHeight = Math.Max(minHeight, Math.Min(workArea.Height, window.MaxHeight));
      double width = Math.Max(minWidth, Math.Min(maxWidth, restored.Width));
      double height = Math.Max(minHeight, Math.Min(maxHeight, restored.Height));
      double left = restored.Left;
      double top = restored.Top;
      if (child)
      {
        // If the child is wider or taller than the anchor, it cannot fit inside it, so it is
        // centred instead. The work-area clamp below still applies afterwards.
        if (width > anchor.Width || height > anchor.Height)
        {
          // 子窗口比主窗口大时改为居中于主窗口。
          left = anchor.Left + (anchor.Width - width) / 2.0;
          top = anchor.Top + (anchor.Height - height) / 2.0;
        }
        else
        {
          // Keeps the child inside the anchor: with anchor Left 100, Right 900 and width 300, a
          // saved left of 700 becomes min(600, 700) = 600.
          left = Math.Max(anchor.Left, Math.Min(anchor.Right - width, left));
          top = Math.Max(anchor.Top, Math.Min(anchor.Bottom - height, top));
        }
      }
      // width is never larger than the work area width, so Right minus width is at least Left and
      // the clamp has a valid range. The whole window ends up on the chosen monitor.
      left = Math.Max(workArea.Left, Math.Min(workArea.Right - width, left));
      top = Math.Max(workArea.Top, Math.Min(workArea.Bottom - height, top));
      // 工作区变小时放宽 MinWidth/MinHeight，使窗口能放进工作区。
      if (window.MinWidth > maxWidth) window.MinWidth = maxWidth;
      if (window.MinHeight > maxHeight) window.MinHeight = maxHeight;
      // Manual placement makes WPF use Left and Top as set, instead of a startup position of its
      // own.
      window.WindowStartupLocation = WindowStartupLocation.Manual;
      // RestoreBounds keeps the normal-state rectangle even while the window is maximized, so it
      // is compared in both states.
      Rect normalBounds = window.RestoreBounds;
      // All values are compared within half a unit. A maximized window is checked only on its
      // restore bounds and state; a normal window must also match its live Left, Top, Width and
      // Height.
      if (!normalBounds.IsEmpty &&
          Math.Abs(normalBounds.Left - left) < 0.5 &&
          Math.Abs(normalBounds.Top - top) < 0.5 &&
          Math.Abs(normalBounds.Width - width) < 0.5 &&
          Math.Abs(normalBounds.Height - height) < 0.5 &&
          window.WindowState == (maximized ? WindowState.Maximized : WindowState.Normal) &&
          (maximized ||
           (Math.Abs(window.Width - width) < 0.5 &&
            Math.Abs(window.Height - height) < 0.5 &&
            Math.Abs(window.Left - left) < 0.5 &&
            Math.Abs(window.Top - top) < 0.5)))
      {
        // 位置、尺寸和状态已一致时不再重设。
        return;
      }
      // Bounds are written in the Normal state so they become the restore bounds. Maximizing
      // afterwards means un-maximizing returns to the computed rectangle.
      if (window.WindowState != WindowState.Normal) window.WindowState = WindowState.Normal;
      window.Width = width;
      window.Height = height;
      window.Left = left;
      window.Top = top;
      if (maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// When neither the live bounds nor RestoreBounds are usable, for example before the first
    /// layout, the anchor is centred on the primary work area. A NaN Width on a 1920-wide work area
    /// gives an 820-wide anchor at left 550 plus workArea.Left.
    /// </summary>
    Rect MainWindowAnchor()
    {
      // 正常状态取当前位置和尺寸，否则取 RestoreBounds；最大化时取所在工作区。
      Rect anchor = RestoreBounds;
      if (WindowState == WindowState.Normal && Finite(Left) && Finite(Top) &&
          Finite(Width) && Finite(Height) && Width > 0 && Height > 0)
      {
        anchor = new Rect(Left, Top, Width, Height);
      }
      if (anchor.IsEmpty || !Finite(anchor.Left) || !Finite(anchor.Top) ||
          anchor.Width <= 0 || anchor.Height <= 0)
      {
        Rect workArea = SystemParameters.WorkArea;
        double width = Finite(Width) && Width > 0 ? Math.Min(Width, workArea.Width) : Math.Min(820.0, workArea.Width);
        double height = Finite(Height) && Height > 0 ? Math.Min(Height, workArea.Height) : Math.Min(620.0, workArea.Height);
        anchor = new Rect(
          workArea.Left + (workArea.Width - width) / 2.0,
          workArea.Top + (workArea.Height - height) / 2.0,
          width,
          height);
      }
      // A maximized main window fills its monitor's work area, so that work area becomes the
      // anchor for placing children.
      if (WindowState != WindowState.Maximized) return anchor;
      return ChooseMemoryWorkArea(this, anchor);
    }

    /// <summary>
    /// Builds a memory entry that centres the window on the main window's anchor. Size is the
    /// window's current size, or else 300 by 220 raised to MinWidth/MinHeight. relativeTo is set to
    /// main so a restore uses the offsets; the absolute left and top equal the anchor corner plus
    /// those offsets.
    /// </summary>
    Dictionary<string, object> DefaultChildGeometry(Window window)
    {
      Rect anchor = MainWindowAnchor();
      double width = Finite(window.Width) && window.Width > 0 ? window.Width : Math.Max(300, window.MinWidth);
      double height = Finite(window.Height) && window.Height > 0 ? window.Height : Math.Max(220, window.MinHeight);
      double offsetLeft = (anchor.Width - width) / 2.0;
      double offsetTop = (anchor.Height - height) / 2.0;
      return new Dictionary<string, object>
      {
        { "left", anchor.Left + offsetLeft },
        { "top", anchor.Top + offsetTop },
        { "width", width },
        { "height", height },
        { "maximized", false },
        { "relativeTo", "main" },
        { "offsetLeft", offsetLeft },
        { "offsetTop", offsetTop }
      };
    }

    /// <summary>
    /// Converts each screen's WorkingArea from device pixels to layout units and returns the screen
    /// that overlaps bounds the most. On a tie, the screen nearest to the centre of bounds wins.
    /// Falls back to SystemParameters.WorkArea when no screen has a positive size.
    /// </summary>
    static Rect ChooseMemoryWorkArea(Window window, Rect bounds)
    {
      // 窗口尚无 PresentationSource 时按系统 DPI 换算屏幕坐标。
      Matrix deviceTransform = Matrix.Identity;
      PresentationSource source = PresentationSource.FromVisual(window);
      if (source != null && source.CompositionTarget != null)
      {
        deviceTransform = source.CompositionTarget.TransformFromDevice;
      }
      else
      {
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
        {
          // At 144 DPI the scale is 96/144, so a 1920-pixel-wide work area becomes 1280 units.
          // Math.Max(1, …) prevents division by zero.
          deviceTransform = new Matrix(96.0 / Math.Max(1, graphics.DpiX), 0, 0,
            96.0 / Math.Max(1, graphics.DpiY), 0, 0);
        }
      }
      List<Rect> screens = new List<Rect>();
      foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
      {
        System.Drawing.Rectangle area = screen.WorkingArea;
        Point position = deviceTransform.Transform(new Point(area.Left, area.Top));
        Vector size = deviceTransform.Transform(new Vector(area.Width, area.Height));
        if (size.X > 0 && size.Y > 0) screens.Add(new Rect(position.X, position.Y, size.X, size.Y));
      }
      if (screens.Count == 0) return SystemParameters.WorkArea;

      Rect best = screens[0];
      // bestArea starts at -1, so the first screen is always taken even when nothing overlaps.
      double bestArea = -1;
      double bestDistance = double.MaxValue;
      Point center = new Point(bounds.Left + bounds.Width / 2.0, bounds.Top + bounds.Height / 2.0);
      foreach (Rect screen in screens)
      {
        Rect intersection = Rect.Intersect(screen, bounds);
        double area = intersection.IsEmpty ? 0 : intersection.Width * intersection.Height;
        // Clamps the centre point onto the screen rectangle. The squared distance is 0 when the
        // centre lies on the screen, and grows the farther the centre is outside it.
        double centerX = Math.Max(screen.Left, Math.Min(screen.Right, center.X));
        double centerY = Math.Max(screen.Top, Math.Min(screen.Bottom, center.Y));
        double distance = (center.X - centerX) * (center.X - centerX) +
                          (center.Y - centerY) * (center.Y - centerY);
        if (area > bestArea || (area == bestArea && distance < bestDistance))
        {
          best = screen;
          bestArea = area;
          bestDistance = distance;
        }
      }
      return best;
    }

    /// <summary>
    /// Re-fits one window to the visible area. If the window is not remembered, a throwaway entry
    /// is used. For a normal window, its live bounds replace the stored ones, so it is clamped
    /// where it is now rather than moved back to the saved position.
    /// </summary>
    private void ClampWindowToVisibleArea(Window window)
    {
      if (ReferenceEquals(window, null)) return;
      // Windows are matched by reference, because rememberedWindows is keyed by something other
      // than the window.
      WindowMemoryEntry entry = rememberedWindows.Values.FirstOrDefault(item => ReferenceEquals(item.Window, window));
      WindowMemoryEntry active = entry ?? new WindowMemoryEntry
      {
        Window = window,
        LastNormalState = window.WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal
      };
      bool previousSuppress = active.Suppress;
      try
      {
        Dictionary<string, object> geometry = CurrentWindowGeometry(active);
        // If there is no current geometry, the method leaves without a change; the finally block
        // still restores Suppress.
        if (geometry == null) return;
        if (window.WindowState == WindowState.Normal)
        {
          if (Finite(window.Left)) geometry["left"] = window.Left;
          if (Finite(window.Top)) geometry["top"] = window.Top;
          if (Finite(window.Width) && window.Width > 0) geometry["width"] = window.Width;
          if (Finite(window.Height) && window.Height > 0) geometry["height"] = window.Height;
        }
        // Suppress is held only while the restore runs, and is reset to its earlier value
        // afterwards, not to false.
        active.Suppress = true;
        RestoreRememberedGeometry(window, geometry);
      }
      catch (Exception fault)
      {
        ReportWindowMemoryIssue("窗口位置暂未能调整，当前窗口仍可使用。\n" + fault.GetBaseException().Message);
      }
      finally
      {
        active.Suppress = previousSuppress;
      }
      // Only a remembered window's adjusted geometry is captured; the throwaway entry is
      // discarded.
      if (entry != null) CaptureRememberedWindow(entry, false);
    }

    static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

    /// <summary>
    /// Throws InvalidDataException for a missing key, a non-numeric or non-finite number, a width
    /// or height outside (0, 100000], or a non-boolean maximized. If relativeTo is present, it must
    /// be "main" and both offsets must lie within ±100000.
    /// </summary>
    static void ValidateWindowGeometry(IDictionary<string, object> saved)
    {
      foreach (string key in new[] { "left", "top", "width", "height", "maximized" })
        if (!saved.ContainsKey(key)) throw new InvalidDataException("窗口记忆缺少 " + key + "。");
      // left and top only have to be finite numbers; their range is checked later by the work-area
      // clamp.
      MemoryNumber(saved["left"], "left");
      MemoryNumber(saved["top"], "top");
      double width = MemoryNumber(saved["width"], "width");
      double height = MemoryNumber(saved["height"], "height");
      if (width <= 0 || height <= 0 || width > 100000 || height > 100000) throw new InvalidDataException("窗口记忆尺寸无效。");
      MemoryBoolean(saved["maximized"], "maximized");
      object relativeTo;
      if (saved.TryGetValue("relativeTo", out relativeTo))
      {
        if (!(relativeTo is string) || (string)relativeTo != "main" ||
            !saved.ContainsKey("offsetLeft") || !saved.ContainsKey("offsetTop"))
          throw new InvalidDataException("子窗口相对位置数据无效。");
        double offsetLeft = MemoryNumber(saved["offsetLeft"], "offsetLeft");
        double offsetTop = MemoryNumber(saved["offsetTop"], "offsetTop");
        if (Math.Abs(offsetLeft) > 100000 || Math.Abs(offsetTop) > 100000)
          throw new InvalidDataException("子窗口相对偏移无效。");
      }
    }

    void WindowMemoryDisplayChanged(object sender, EventArgs args) { RecheckRememberedScreens(); }

    void WindowMemoryPreferenceChanged(object sender, Microsoft.Win32.UserPreferenceChangedEventArgs args)
    {
      // Only these three preference categories trigger a recheck; other preference changes are
      // ignored.
      if (args.Category == Microsoft.Win32.UserPreferenceCategory.Desktop ||
          args.Category == Microsoft.Win32.UserPreferenceCategory.Window ||
          args.Category == Microsoft.Win32.UserPreferenceCategory.General)
        RecheckRememberedScreens();
    }

    void RecheckRememberedScreens()
    {
      if (windowMemoryEnded || Dispatcher.HasShutdownStarted) return;
      // Runs at Background priority, after pending work on the dispatcher, and is skipped once
      // window memory has ended.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        if (windowMemoryEnded) return;
        // 最小化窗口的坐标不可用，跳过。
        foreach (WindowMemoryEntry entry in rememberedWindows.Values.ToList())
        {
          // Entries that are not ready, are hidden, or are minimized are skipped.
          if (!entry.Ready || !entry.Window.IsVisible || entry.Window.WindowState == WindowState.Minimized) continue;
          bool previousSuppress = entry.Suppress;
          try
          {
            Dictionary<string, object> geometry = CurrentWindowGeometry(entry);
            if (geometry == null) continue;
            entry.Suppress = true;
            RestoreRememberedGeometry(entry.Window, geometry);
          }
          catch (Exception fault)
          {
            ReportWindowMemoryIssue("显示器变化后的窗口位置暂未能调整。\n" + fault.GetBaseException().Message);
          }
          finally
          {
            entry.Suppress = previousSuppress;
          }
          // Captures only if the entry was not already suppressed, so an outer operation that set
          // Suppress keeps control of capturing.
          if (!previousSuppress) CaptureRememberedWindow(entry, false);
        }
      }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Restarting the timer delays the write until one interval after the last change, so a burst
    /// of changes leads to one write.
    /// </summary>
    void ScheduleWindowMemoryWrite()
    {
      if (windowMemoryBlocked || windowMemoryEnded || windowMemoryFlushing || windowMemoryTimer == null) return;
      windowMemoryTimer.Stop();
      windowMemoryTimer.Start();
    }

    /// <summary>
    /// Returns null when nothing is pending. Each dictionary is copied one level deep, so later
    /// edits to pending state do not change a snapshot being written.
    /// </summary>
    WindowMemorySnapshot PendingWindowMemory()
    {
      if (pendingWindowStates.Count == 0 && pendingPreviewState == null && pendingWindowUiState == null) return null;
      return new WindowMemorySnapshot
      {
        Revision = windowMemoryRevision,
        Windows = pendingWindowStates.ToDictionary(pair => pair.Key, pair => new Dictionary<string, object>(pair.Value), StringComparer.Ordinal),
        Preview = pendingPreviewState == null ? null : new Dictionary<string, object>(pendingPreviewState),
        Ui = pendingWindowUiState == null ? null : new Dictionary<string, object>(pendingWindowUiState)
      };
    }

    /// <summary>
    /// The Applied flag makes completion run only once per write. An InvalidDataException, such as
    /// a corrupt file, blocks further writes for the session; other errors are reported and the
    /// pending changes are kept.
    /// </summary>
    void CompleteWindowMemoryWrite(WindowMemoryWrite write, Exception error)
    {
      if (write.Applied) return;
      write.Applied = true;
      if (error != null)
      {
        if (error is InvalidDataException) windowMemoryBlocked = true;
        ReportWindowMemoryIssue("窗口记忆未能保存，原文件已保留；当前窗口仍可正常使用。\n" + error.GetBaseException().Message);
        return;
      }
      // A revision mismatch means changes arrived during the write, so pending state is kept and
      // another write is scheduled.
      if (write.Snapshot.Revision == windowMemoryRevision)
      {
        pendingWindowStates.Clear();
        pendingPreviewState = null;
        pendingWindowUiState = null;
      }
      else
      {
        ScheduleWindowMemoryWrite();
      }
    }

    /// <summary>
    /// Returns the exception instead of throwing it. Waits up to 3 s for the named mutex and treats
    /// an abandoned mutex as acquired.
    /// </summary>
    Exception PersistWindowMemory(WindowMemorySnapshot snapshot)
    {
      bool locked = false;
      string temporary = null;
      try
      {
        using (Mutex mutex = new Mutex(false, windowMemoryMutex))
        {
          try { locked = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
          catch (AbandonedMutexException) { locked = true; }
          if (!locked) throw new IOException("同一动作的窗口配置正在写入，请稍后再试。");
          try
          {
            // The existing file is re-read inside the lock so changes written by other processes
            // are merged, not overwritten.
            Dictionary<string, object> root = File.Exists(windowMemoryPath)
              ? ReadWindowMemoryFile(windowMemoryPath)
              : new Dictionary<string, object>();
            // 保留文件中已有的字段，只合并本次改动。
            if (!root.ContainsKey("version")) root["version"] = 1;
            if (snapshot.Windows.Count > 0)
            {
              // Merging overwrites only the keys present in the snapshot; other keys already in
              // the file are kept.
              Dictionary<string, object> windows = EnsureMemoryObject(root, "windows");
              foreach (KeyValuePair<string, Dictionary<string, object>> item in snapshot.Windows)
                MergeMemoryObject(windows, item.Key, item.Value);
            }
            if (snapshot.Preview != null) MergeMemoryObject(root, "preview", snapshot.Preview);
            if (snapshot.Ui != null) MergeMemoryObject(root, "ui", snapshot.Ui);
            Directory.CreateDirectory(session.DataRoot);
            // The unique temporary name sits beside the target, so Replace or Move works within
            // one directory and concurrent writers never share a temporary file.
            temporary = windowMemoryPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
              writer.Write(WindowMemorySerializer().Serialize(root));
              writer.Flush();
              // Flush(true) pushes the data to disk before the temporary file replaces the real
              // one.
              stream.Flush(true);
            }
            if (File.Exists(windowMemoryPath)) File.Replace(temporary, windowMemoryPath, null);
            else File.Move(temporary, windowMemoryPath);
          }
          finally
          {
            if (locked) mutex.ReleaseMutex();
          }
        }
        return null;
      }
      catch (Exception fault)
      {
        return fault;
      }
      finally
      {
        // After a successful Replace or Move the temporary file is gone. On failure it is deleted,
        // and IO and access errors are ignored.
        if (temporary != null)
        {
          try { if (File.Exists(temporary)) File.Delete(temporary); }
          catch (IOException) { }
          catch (UnauthorizedAccessException) { }
        }
      }
    }

    /// <summary>
    /// Runs synchronously, for example when the window closes. windowMemoryFlushing stops
    /// ScheduleWindowMemoryWrite from restarting the timer while every window is captured.
    /// </summary>
    void FlushWindowMemory()
    {
      if (!windowMemoryInitialized || windowMemoryEnded) return;
      windowMemoryFlushing = true;
      try
      {
        if (windowMemoryTimer != null) windowMemoryTimer.Stop();
        foreach (WindowMemoryEntry entry in rememberedWindows.Values.ToList())
          CaptureRememberedWindow(entry, true);
        if (windowMemoryWrite != null)
          CompleteWindowMemoryWrite(windowMemoryWrite, windowMemoryWrite.Task.GetAwaiter().GetResult());
        WindowMemorySnapshot snapshot = PendingWindowMemory();
        // Whatever is still pending after that write is saved directly, unless writes are blocked.
        if (snapshot != null && !windowMemoryBlocked)
        {
          WindowMemoryWrite final = new WindowMemoryWrite { Snapshot = snapshot };
          CompleteWindowMemoryWrite(final, PersistWindowMemory(snapshot));
        }
      }
      catch (Exception fault)
      {
        ReportWindowMemoryIssue("窗口记忆未能保存，当前窗口仍可正常关闭。\n" + fault.GetBaseException().Message);
      }
      finally
      {
        windowMemoryFlushing = false;
      }
    }

    static JavaScriptSerializer WindowMemorySerializer()
    {
      // 2097152 characters is the JSON length limit; ReadWindowMemoryFile rejects files larger
      // than the same number of bytes.
      return new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 64 };
    }

    static Dictionary<string, object> ReadWindowMemoryFile(string path)
    {
      FileInfo info = new FileInfo(path);
      if (info.Length > 2097152) throw new InvalidDataException("窗口记忆文件过大。");
      // A JSON parse error arrives as ArgumentException and becomes InvalidDataException, which
      // blocks further writes.
      try { return MemoryObject(WindowMemorySerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)), "根节点"); }
      catch (ArgumentException fault) { throw new InvalidDataException("窗口记忆 JSON 无法解析。", fault); }
    }

    static Dictionary<string, object> MemoryObject(object value, string field)
    {
      Dictionary<string, object> result = value as Dictionary<string, object>;
      if (result == null) throw new InvalidDataException(field + " 应为对象。");
      return result;
    }

    static Dictionary<string, object> OptionalMemoryObject(IDictionary<string, object> parent, string key)
    {
      object value;
      if (!parent.TryGetValue(key, out value)) return null;
      return MemoryObject(value, key);
    }

    /// <summary>
    /// Returns the object stored under key, or creates and stores an empty one. If the key exists
    /// but holds a non-object, including null, it throws.
    /// </summary>
    static Dictionary<string, object> EnsureMemoryObject(IDictionary<string, object> parent, string key)
    {
      Dictionary<string, object> existing = OptionalMemoryObject(parent, key);
      if (existing != null) return existing;
      existing = new Dictionary<string, object>();
      parent[key] = existing;
      return existing;
    }

    static void MergeMemoryObject(IDictionary<string, object> parent, string key, IDictionary<string, object> changes)
    {
      Dictionary<string, object> target = EnsureMemoryObject(parent, key);
      // Shallow merge: each changed key replaces the stored value whole.
      foreach (KeyValuePair<string, object> item in changes) target[item.Key] = item.Value;
    }

    static double MemoryNumber(object value, string field)
    {
      if (value == null || value is bool || value is string) throw new InvalidDataException(field + " 应为数值。");
      double result;
      try { result = Convert.ToDouble(value, CultureInfo.InvariantCulture); }
      catch (Exception fault) { throw new InvalidDataException(field + " 不是有效数值。", fault); }
      if (!Finite(result)) throw new InvalidDataException(field + " 不是有限数值。");
      return result;
    }

    static bool MemoryBoolean(object value, string field)
    {
      if (!(value is bool)) throw new InvalidDataException(field + " 应为布尔值。");
      return (bool)value;
    }

    void ReportWindowMemoryIssue(string message)
    {
      // Reports at most once per session. A message from another thread is sent to the dispatcher
      // and dropped if the window has closed by then.
      if (windowMemoryIssueReported || windowMemoryEnded) return;
      windowMemoryIssueReported = true;
      if (Dispatcher.CheckAccess()) ShowMessage(message, true);
      else if (!Dispatcher.HasShutdownStarted)
      {
        Dispatcher.BeginInvoke(new Action(() => { if (!closed) ShowMessage(message, true); }), DispatcherPriority.Background);
      }
    }

    internal void ApplyRepeatedLaunch(string[] paths)
    {
      ApplyRepeatedLaunch(paths, "");
    }

    internal void ApplyRepeatedLaunch(string[] paths, string command)
    {
      // Every check that can fail runs before any path is queued, so a throw leaves nothing
      // half-added.
      if (!Dispatcher.CheckAccess()) throw new InvalidOperationException("重复启动请求必须在主窗口线程中应用。");
      if (closed || closingWindows || windowMemoryEnded || closeAfterCancel ||
          Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        throw new InvalidOperationException("已有工作台正在关闭，本次未追加文件，请稍后重新触发。");
      if (!RestoreWorkbenchVisibility(true))
        throw new InvalidOperationException("Windows 暂未允许 PDF 工作台切到前台；本次未追加文件，请重新触发动作。");
      // Blank paths are skipped, and duplicates are skipped regardless of letter case.
      foreach (string item in paths ?? new string[0])
      {
        if (!string.IsNullOrWhiteSpace(item) &&
            !repeatedLaunchPaths.Contains(item, StringComparer.OrdinalIgnoreCase))
          repeatedLaunchPaths.Add(item);
      }
      command = QuickSession.ParseStartupCommand(command);
      // A non-empty command replaces any command still waiting.
      if (command.Length > 0) repeatedLaunchCommand = command;
      if (repeatedLaunchPaths.Count == 0 && repeatedLaunchCommand.Length == 0) return;
      // 空闲时立即追加，否则等到空闲后再处理。
      if (!busy && IsEnabled)
      {
        DrainRepeatedLaunchPaths();
        return;
      }
      // The timer is created once and reused; each tick retries until the workbench is idle.
      if (repeatedLaunchTimer == null)
      {
        repeatedLaunchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        repeatedLaunchTimer.Tick += delegate
        {
          // Once closing starts, the timer stops and all queued input is discarded.
          if (closed || closingWindows || windowMemoryEnded)
          {
            repeatedLaunchTimer.Stop();
            repeatedLaunchPaths.Clear();
            repeatedLaunchCommand = "";
            return;
          }
          if (!busy && IsEnabled) DrainRepeatedLaunchPaths();
        };
      }
      repeatedLaunchTimer.Start();
    }

    void DrainRepeatedLaunchPaths()
    {
      if (busy || !IsEnabled || closed || closingWindows) return;
      if (repeatedLaunchTimer != null) repeatedLaunchTimer.Stop();
      // The queue is copied and cleared before AddPaths, so paths queued during AddPaths wait for
      // the next drain.
      string[] paths = repeatedLaunchPaths.ToArray();
      repeatedLaunchPaths.Clear();
      if (paths.Length > 0) AddPaths(paths);
      string command = repeatedLaunchCommand;
      repeatedLaunchCommand = "";
      if (command.Length > 0)
      {
        // The command runs later at Background priority, after this call returns.
        Dispatcher.BeginInvoke(new Action(() => ApplyLaunchCommand(command)), DispatcherPriority.Background);
      }
    }
  }
}
