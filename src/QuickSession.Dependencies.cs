/*
 * Prepares, imports and checks the external PDF components this session depends on, and runs
 * single-file probes, page previews and merge-source conversions through the native engine.
 * Startup preparation ensures each startup component in turn under a single-entry semaphore. It
 * then writes a marker recording each tool's path, length and write time, plus hashes of the
 * embedded lock manifest and the local path configuration; NeedsStartupDependencySetup later
 * compares against that marker. Ensure and import requests are routed by id to the four scan
 * resource classes, the bundle importer or the general dependency provider. Preview scratch
 * directories are tracked in a list guarded by gate and trimmed to the newest twelve.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWorkbench
{
  public sealed partial class QuickSession : IDisposable
  {
    /// <summary>
    /// Runs on a thread-pool thread and either reports completion at once, when the existing marker
    /// still matches, or ensures every startup component and then writes a fresh marker.
    /// </summary>
    public Task PrepareStartupDependenciesAsync(IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      return Task.Run(delegate ()
      {
        // Cancelling either the caller's token or the session's lifetime source stops the work at
        // its next check.
        using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
        // Only one preparation runs at a time, and a second caller waits here, cancellably.
        // Because readiness is checked again after the wait, a caller that queued behind a
        // successful run usually returns without doing the work again.
        startupDependencyGate.Wait(work.Token);
        try
        {
          work.Token.ThrowIfCancellationRequested();
          if (!NeedsStartupDependencySetup())
          {
            Report(progress, 100, "基础组件已准备好");
            return;
          }
          // Both fingerprints are taken before any component is ensured, so the marker describes
          // the inputs as they were at the start. The local path hash is recomputed afterwards to
          // detect edits made during setup.
          string lockHash = StartupLockFingerprint();
          string localPathsHash = LocalDependencyPathsFingerprint();
          var tools = new List<Dictionary<string, object>>();
          Report(progress, 0, "正在自动准备 PDF 基础组件…");
          for (int index = 0; index < StartupComponents.Length; index++)
          {
            work.Token.ThrowIfCancellationRequested();
            // Per-iteration copy, so each progress closure captures its own index rather than the
            // shared loop variable.
            int done = index;
            string id = StartupComponents[index];
            string toolPath = dependencies.Ensure(id, delegate (string message, int percent)
            {
              // Each component owns an equal slice of the overall bar, and its percent is clamped
              // to 0..100 first so it cannot leave that slice. Example with three components: the
              // second (done = 1) at 50% reports (100 + 50) / 3 = 50.
              Report(progress, (done * 100 + Math.Max(0, Math.Min(100, percent))) / StartupComponents.Length, message);
            }, work.Token);
            // The returned path must name an existing, non-empty file. An empty file counts as a
            // failed setup.
            var installed = new FileInfo(Path.GetFullPath(toolPath));
            if (!installed.Exists || installed.Length <= 0L)
              throw new IOException(id + " 尚未生成可用的组件文件。");
            // Length and last-write ticks identify the installed file. NeedsStartupDependencySetup
            // compares them later, and any difference sends the session back through setup.
            tools.Add(new Dictionary<string, object>
            {
              { "id", id },
              { "path", installed.FullName },
              { "length", installed.Length },
              { "lastWriteUtcTicks", installed.LastWriteTimeUtc.Ticks }
            });
          }
          work.Token.ThrowIfCancellationRequested();
          // If local-paths.json changed while components were being ensured, the recorded hash
          // would not describe the paths actually used. The run therefore fails instead of writing
          // a marker for different settings.
          if (!string.Equals(localPathsHash, LocalDependencyPathsFingerprint(), StringComparison.Ordinal))
            throw new IOException("配置期间的本地组件路径发生变化，请重试自动准备。");
          // Every tool is stat'ed again just before the marker is written. A file that vanished or
          // changed since it was ensured aborts the run, so the marker never vouches for a
          // different file.
          foreach (Dictionary<string, object> expected in tools)
          {
            var current = new FileInfo((string)expected["path"]);
            if (!current.Exists || current.Length != (long)expected["length"] ||
              current.LastWriteTimeUtc.Ticks != (long)expected["lastWriteUtcTicks"])
              throw new IOException((string)expected["id"] + " 在准备结束前发生变化，请重试。");
          }
          Directory.CreateDirectory(Path.Combine(root, "dependencies"));
          // schemaVersion 1 is the only value the readiness check accepts. preparedAtUtc uses the
          // round-trip "o" format and is not read by the readiness check.
          var marker = new Dictionary<string, object>
          {
            { "schemaVersion", 1 },
            { "lockSha256", lockHash },
            { "localPathsSha256", localPathsHash },
            { "preparedAtUtc", DateTime.UtcNow.ToString("o", Inv) },
            { "tools", tools }
          };
          // The marker is written last, after every check has passed. An exception or cancellation
          // earlier leaves no new marker, so the next start runs setup again.
          WriteAtomic(StartupDependencyMarkerPath(), marker, false, work.Token);
          Report(progress, 100, "PDF 基础组件已准备好");
        }
        finally
        {
          // Released in finally so that a failed or cancelled run does not block later callers
          // forever.
          startupDependencyGate.Release();
        }
        }
      });
    }

    private string StartupDependencyMarkerPath()
    {
      return Path.Combine(root, "dependencies", "startup-ready.json");
    }

    /// <summary>
    /// Returns the SHA-256 of the embedded lock manifest bytes as 64 lowercase hex characters with
    /// the dashes stripped. Any change to the embedded manifest changes this value and so
    /// invalidates existing markers.
    /// </summary>
    private static string StartupLockFingerprint()
    {
      using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("dependencies.lock.json"))
      {
        if (input == null) throw new InvalidDataException("缺少嵌入的 dependencies.lock.json，无法准备基础组件。");
        using (SHA256 sha = SHA256.Create())
          return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
      }
    }

    /// <summary>
    /// Returns a SHA-256 hex of local-paths.json, or the sentinel "-" when the file is absent, so
    /// "no local overrides" is recorded as a distinct state. Files over 1 MiB are rejected with
    /// InvalidDataException instead of being hashed.
    /// </summary>
    private string LocalDependencyPathsFingerprint()
    {
      string path = Path.Combine(root, "dependencies", "local-paths.json");
      if (!File.Exists(path)) return "-";
      if (new FileInfo(path).Length > 1024L * 1024L)
        throw new InvalidDataException("本地组件路径配置过大，请检查配置。");
      using (Stream input = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
          return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Ensures the required general components first, then the scan, AI scan and scan-shadow
    /// components, in that order, with fixed milestones of 88, 92, 96 and 100 reported between
    /// stages. Inside a stage, its callback reports that stage's own percent directly, not a slice.
    /// Only the caller's token is passed down here.
    /// </summary>
    public Task EnsureAllDependenciesAsync(IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      return Task.Run(delegate ()
      {
        dependencies.EnsureRequired(delegate (string message, int percent)
        {
          Report(progress, percent, message);
        }, cancellation);
        Report(progress, 88, "正在准备扫描组件…");
        string scan = ScanResources.Ensure(root, scanDependencyShare, cancellation, delegate (string message, int percent)
        {
          Report(progress, percent, message);
        });
        // FileInfo.Length throws if the returned path does not exist, so a missing component file
        // surfaces here as an exception, not just as a log line.
        Debug.WriteLine("扫描组件静态校验完成：" + new FileInfo(Path.GetFullPath(scan)).Length.ToString(Inv) + " 字节");
        Report(progress, 92, "正在准备 AI 扫描组件…");
        string scanAi = ScanAiResources.Ensure(root, scanAiDependencyShare, cancellation, delegate (string message, int percent)
        {
          Report(progress, percent, message);
        });
        Debug.WriteLine("AI 扫描组件校验完成：" + new FileInfo(Path.GetFullPath(scanAi)).Length.ToString(Inv) + " 字节");
        Report(progress, 96, "正在准备扫描阴影增强组件…");
        string scanShadow = ScanShadowResources.Ensure(root, scanShadowDependencyShare, cancellation, delegate (string message, int percent)
        {
          Report(progress, percent, message);
        });
        Debug.WriteLine("扫描阴影增强组件校验完成：" + new FileInfo(Path.GetFullPath(scanShadow)).Length.ToString(Inv) + " 字节");
        Report(progress, 100, "PDF 基础组件与扫描组件已校验");
      });
    }

    /// <summary>
    /// Ensures one component by id and returns its path. The four scan ids are matched exactly and
    /// case-sensitively and go to their resource classes together with the share read from the
    /// startup document; every other id goes to the general dependency provider.
    /// </summary>
    public Task<string> EnsureDependencyAsync(string id, IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      return Task.Run(delegate ()
      {
        using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
        if (id == "scanMask")
          return ScanMaskResources.Ensure(root, scanMaskDependencyShare, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scanShadow")
          return ScanShadowResources.Ensure(root, scanShadowDependencyShare, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scanAi")
          return ScanAiResources.Ensure(root, scanAiDependencyShare, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scan")
          return ScanResources.Ensure(root, scanDependencyShare, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        return dependencies.Ensure(id, delegate (string message, int percent)
        {
          Report(progress, percent, message);
        }, work.Token);
        }
      });
    }

    /// <summary>
    /// Imports an offline archive for one component, using the same routing as
    /// EnsureDependencyAsync. The extra id "all" unpacks a bundle of the startup components through
    /// ImportBundle and returns the dependencies directory instead of a tool path.
    /// </summary>
    public Task<string> ImportDependencyAsync(string id, string archive, IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      return Task.Run(delegate ()
      {
        using (var work = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
        {
        if (id == "scanMask")
          return ScanMaskResources.Import(root, archive, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scanShadow")
          return ScanShadowResources.Import(root, archive, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scanAi")
          return ScanAiResources.Import(root, archive, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "scan")
          return ScanResources.Import(root, archive, work.Token,
            delegate (string message, int percent) { Report(progress, percent, message); });
        if (id == "all")
          return ImportBundle(archive, progress, work.Token);
        return dependencies.ImportOfflinePackage(id, archive, delegate (string message, int percent)
        {
          Report(progress, percent, message);
        }, work.Token);
        }
      });
    }

    /// <summary>
    /// Points a component at a local copy, synchronously. LibreOffice is matched case-insensitively
    /// and stored in settings rather than in the dependency provider. A blank path clears it, while
    /// a non-blank path must name an existing file and is stored as a full path.
    /// </summary>
    public void SetLocalTool(string id, string path)
    {
      ThrowIfDisposed();
      if (id == "scan") ScanResources.SetLocal(root, path, CancellationToken.None);
      else if (id == "scanAi") ScanAiResources.SetLocal(root, path, CancellationToken.None);
      else if (id == "scanShadow") ScanShadowResources.SetLocal(root, path, CancellationToken.None);
      else if (id == "scanMask") ScanMaskResources.SetLocal(root, path, CancellationToken.None);
      else if (string.Equals(id, "libreoffice", StringComparison.OrdinalIgnoreCase))
      {
        if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path))
          throw new FileNotFoundException("找不到 LibreOffice 程序。", path);
        Settings.LibreOfficePath = string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path);
        // Persists at once, so this can throw if another process holds the settings mutex past
        // SaveSettings' timeout.
        SaveSettings();
      }
      else dependencies.SetLocalPath(id, path);
    }

    /// <summary>
    /// Reads the embedded lock manifest and keeps the entries whose id is a startup component. For
    /// each one, it copies archives/&lt;archiveName&gt; out of the bundle zip into a temporary
    /// offline task directory and hands that copy to ImportOfflinePackage. The temporary directory
    /// is removed in finally whether the import succeeds or not.
    /// </summary>
    private string ImportBundle(string archive, IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      Dictionary<string, object> lockManifest;
      using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("dependencies.lock.json"))
      {
        if (input == null) throw new InvalidDataException("缺少依赖锁清单。");
        var reader = new StreamReader(input, Encoding.UTF8, true);
        using (reader)
          lockManifest = AsMap(Serializer().DeserializeObject(reader.ReadToEnd()));
      }
      object components;
      if (!lockManifest.TryGetValue("components", out components)) throw new InvalidDataException("依赖锁清单格式错误。");
      // Components that are not in StartupComponents are ignored, so a bundle only ever installs
      // the startup set.
      Dictionary<string, object>[] locks = Values(components).Select(AsMap)
        .Where(item => StartupComponents.Contains(StringValue(item, "id", ""))).ToArray();
      string temp = CreateTaskDirectory("offline");
      try
      {
        using (ZipArchive zip = ZipFile.OpenRead(Path.GetFullPath(archive)))
        {
          // Caps the entry count because zip.Entries is scanned linearly once per component.
          if (zip.Entries.Count > 20000)
            throw new InvalidDataException("离线整包文件项过多。");
          for (int i = 0; i < locks.Length; i++)
          {
            cancellation.ThrowIfCancellationRequested();
            Dictionary<string, object> dependency = locks[i];
            string name = StringValue(dependency, "archiveName", "");
            // Rejects names that contain directory parts, so the extracted copy always lands
            // directly inside the temporary directory.
            if (Path.GetFileName(name) != name)
              throw new InvalidDataException("锁清单中的原包名称不合法。");
            // Convert.ToInt64 turns a null value into 0. The following line replaces that 0 with
            // the entry's own length when exactly one entry matches.
            long expected = Convert.ToInt64(dependency["archiveBytes"], Inv);
            // Entry names are compared after turning backslashes into slashes, so bundles written
            // with either separator match.
            ZipArchiveEntry[] entries = zip.Entries
              .Where(e => e.FullName.Replace('\\', '/') == "archives/" + name).ToArray();
            // 锁清单未给出体积时按归档本身的长度接收，内容由 ImportOfflinePackage 检查。
            if (dependency["archiveBytes"] == null && entries.Length == 1) expected = entries[0].Length;
            // Exactly one matching entry of the expected size is required. A missing, duplicated
            // or wrongly sized entry aborts the whole import.
            if (entries.Length != 1 || entries[0].Length != expected)
              throw new InvalidDataException("离线整包缺少匹配的原始发行归档：" + name);
            // FileMode.CreateNew below refuses to reuse an existing file of the same name in the
            // temporary directory.
            string path = Path.Combine(temp, name);
            using (Stream source = entries[0].Open())
            using (var destination = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
              // Copies in 64 KiB chunks and counts bytes as they arrive. An entry that
              // decompresses to more than its declared length is stopped as soon as it passes the
              // limit instead of being written out in full.
              var buffer = new byte[65536];
              long total = 0; int count;
              while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
              {
                cancellation.ThrowIfCancellationRequested();
                total += count;
                if (total > expected) throw new InvalidDataException("离线整包中的原始归档体积异常。");
                destination.Write(buffer, 0, count);
              }
              // Short reads are also rejected, so the copied file is always exactly the declared
              // size.
              if (total != expected) throw new EndOfStreamException("离线归档不完整。");
            }
            int done = i;
            dependencies.ImportOfflinePackage(StringValue(dependency, "id", ""), path, delegate (string message, int percent)
            {
              // Uses the same equal-slice scheme as startup preparation, but percent is only
              // clamped from below here.
              Report(progress, (done * 100 + Math.Max(0, percent)) / locks.Length, message);
            }, cancellation);
            // Deleted after each component, so the temporary directory holds at most one extracted
            // archive at a time.
            File.Delete(path);
          }
        }
        return Path.Combine(root, "dependencies");
      }
      finally { DeleteScratch(temp, "offline-"); }
    }

    /// <summary>
    /// Builds one capability entry per label except pageSequence, recording whether its backing
    /// component is installed and, if not, why. The default id comes from two fixed key lists,
    /// giving pdfcpu or pdfium, and every other key falls to qpdf. The later checks override id,
    /// readiness and reason for special keys.
    /// </summary>
    public IList<QuickCapability> GetCapabilities()
    {
      ThrowIfDisposed();
      IList<Dictionary<string, object>> status = dependencies.GetStatus();
      var result = new List<QuickCapability>();
      // Looked up once outside the loop; only the two scan-enhance entries use it.
      bool scanReady = ScanResources.Find(root) != null;
      foreach (KeyValuePair<string, string> pair in Labels)
      {
        if (pair.Key == "pageSequence") continue;
        string id = new[] { "crop", "resize", "booklet", "bookmarks", "extractImages" }.Contains(pair.Key) ? "pdfcpu"
          : new[] { "imagesToPdf", "render", "renderLong", "text", "info", "attachments", "blankCheck" }.Contains(pair.Key) ?
            "pdfium"
          : "qpdf";
        // Ready only if some status entry has this id and installed = true. Any is used, so
        // duplicate status entries do no harm.
        bool ready = status.Any(s => StringValue(s, "id", "") == id && BooleanValue(s, "installed", false));
        string reason = ready ? "" : "首次执行时自动准备组件：优先 WPS，失败自动尝试 GitHub；也可离线导入。";
        if (pair.Key == "scanPdf" || pair.Key == "optimize" || pair.Key == "insertBlank" ||
          pair.Key == "duplexMerge" || pair.Key == "autoCrop" || pair.Key == "imageWatermark")
        {
          id = "PDFium / qpdf";
          string[] nativeIds = { "pdfium", "qpdf" };
          Func<string, bool> installed = component => status.Any(s => StringValue(s, "id", "") == component && BooleanValue(s, "installed", false));
          // These operations need both PDFium and qpdf, so a single missing component marks them
          // not configured.
          ready = nativeIds.All(installed);
          reason = ready ? ""
            : "首次执行时自动准备 PDFium 与 qpdf：优先 WPS，失败自动尝试 GitHub；也可离线导入。";
        }
        // The Office and Markdown entries are always reported as not configured here, with a
        // reason naming what they need, instead of a status lookup.
        if (pair.Key == "officeToPdf") { id = "Microsoft Office / LibreOffice"; ready = false; reason = "需要已安装的 Office，或在设置中指定 LibreOffice。"; }
        if (pair.Key == "markdownPdf" || pair.Key == "markdownImages")
        {
          id = "Markdown / WebView2"; ready = false;
          reason = "首次使用时检查 Markdown 渲染组件和 WebView2 运行时；图片输出另外使用 PDFium。";
        }
        if (pair.Key == "convertToPdf")
        {
          // convertToPdf is always reported as ready, since it picks its backend per input type.
          id = "按输入类型选择"; ready = true;
          reason = "PDF 原样复制；图片用 PDFium；Markdown 正常排版；Office 文档使用已安装的 Office 或 LibreOffice。";
        }
        if (pair.Key == "scanEnhancePdf" || pair.Key == "scanEnhanceImage")
        {
          id = "扫描增强组件"; ready = scanReady;
          reason = ready ? "" : "仅在使用扫描增强或手动修正时准备独立组件；支持离线导入。";
        }
        result.Add(new QuickCapability
        {
          Key = pair.Key, Label = pair.Value, Configured = ready,
          Dependency = id, Reason = reason
        });
      }
      // Returned read-only so callers cannot alter the list.
      return result.AsReadOnly();
    }

    /// <summary>
    /// Runs PDFium's info operation on one file and returns the result map. A null password is sent
    /// as an empty string. Folders are rejected synchronously, before any task is started.
    /// </summary>
    public Task<Dictionary<string, object>> ProbeAsync(string path, string password, CancellationToken cancellation,
      bool pageSizes = false)
    {
      ThrowIfDisposed();
      path = Path.GetFullPath(path);
      if (Directory.Exists(path)) throw new ArgumentException("请选择具体文件查看文档信息。");
      return Task.Run(delegate ()
      {
        // A unique GUID-named probe directory under native-tasks keeps concurrent probes from
        // sharing scratch files.
        JobContext context = Context(Path.Combine(root, "native-tasks", "probe-" + Guid.NewGuid().ToString("N")), cancellation, null);
        return AsMap(Engine(context).Execute(DependencyCatalog.PdfiumId, "info", new Dictionary<string, object>
        {
          { "path", path },
          { "password", password ?? "" },
          { "pageSizes", pageSizes }
        }, context));
      });
    }

    /// <summary>
    /// Renders one page to a bitmap through PDFium and returns the bitmap's full path. The scratch
    /// directory is registered as a preview before rendering, so it counts toward the cache limit
    /// and is cleaned up even if rendering fails.
    /// </summary>
    public Task<string> PreviewAsync(string path, int page, int width, string password, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      path = Path.GetFullPath(path);
      if (Directory.Exists(path)) throw new ArgumentException("请先选择具体文件，文件夹不执行整目录预览。");
      return Task.Run(delegate ()
      {
        JobContext context = Context(Path.Combine(root, "native-tasks", "preview-" + Guid.NewGuid().ToString("N")), cancellation, null);
        RegisterPreview(context.ScratchRoot);
        var arguments = new Dictionary<string, object>
        {
          { "path", path }, { "page", page }, { "width", width }, { "password", password ?? "" }
        };
        var result = AsMap(Engine(context).Execute(DependencyCatalog.PdfiumId, "render", arguments, context));
        object outputs;
        if (!result.TryGetValue("outputs", out outputs))
          throw new IOException("预览组件没有返回位图。");
        var paths = Values(outputs);
        // Exactly one output is required; zero outputs or several are both treated as errors.
        if (paths.Count != 1)
          throw new IOException("预览组件返回了非预期数量的位图。");
        string bitmap = Path.GetFullPath(Convert.ToString(paths[0], Inv));
        string scratch = Path.GetFullPath(context.ScratchRoot);
        string rootPath = Path.GetFullPath(scratch);
        // The trailing separator makes the prefix test directory-exact. For example, a file in
        // preview-abcd does not pass as being inside preview-abc, because "preview-abcd\" does not
        // start with "preview-abc\".
        if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
          rootPath += Path.DirectorySeparatorChar;
        string bitmapPath = Path.GetFullPath(bitmap);
        // The comparison is case-insensitive, as Windows paths are. A bitmap outside the scratch
        // directory is refused rather than returned to the caller.
        if (!bitmapPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
          throw new IOException("预览组件返回了任务目录之外的文件。");
        if (!File.Exists(bitmapPath)) throw new IOException("预览位图不存在。");
        return bitmapPath;
      });
    }

    /// <summary>
    /// Takes a copy of the list under the lock and deletes outside it, so slow disk work never
    /// holds gate. A directory leaves the list only when its delete succeeds, so failed deletes are
    /// retried on the next call.
    /// </summary>
    public void ClearPreviewCache()
    {
      string[] snapshot;
      lock (gate) snapshot = previewDirectories.ToArray();
      foreach (string directory in snapshot)
        if (DeleteScratch(directory, "preview-"))
          lock (gate) previewDirectories.Remove(directory);
    }

    /// <summary>
    /// Adds the new directory, then deletes the oldest entries beyond the twelve most recent.
    /// Example: with 14 entries, 14 - 12 = 2, so the first two are removed. If the session was
    /// disposed in the meantime, the whole cache is cleared so that no preview directory is left
    /// behind.
    /// </summary>
    private void RegisterPreview(string directory)
    {
      lock (gate) previewDirectories.Add(directory);
      string[] overflow;
      lock (gate) overflow = previewDirectories.Take(Math.Max(0, previewDirectories.Count - 12)).ToArray();
      foreach (string stale in overflow)
        if (DeleteScratch(stale, "preview-"))
          lock (gate) previewDirectories.Remove(stale);
      if (Volatile.Read(ref disposed) != 0) ClearPreviewCache();
    }

    /// <summary>
    /// Deletes a scratch directory recursively, but only when it lies under root/native-tasks and
    /// its own name starts with the prefix; otherwise it returns false without touching anything. A
    /// directory that no longer exists counts as deleted, and IO or access errors return false
    /// instead of throwing.
    /// </summary>
    private bool DeleteScratch(string directory, string prefix)
    {
      if (!Within(Path.Combine(root, "native-tasks"), directory) || !Path.GetFileName(directory).StartsWith(prefix, StringComparison.Ordinal))
        return false;
      try { if (Directory.Exists(IoPath(directory))) Directory.Delete(IoPath(directory), true); return true; }
      catch (IOException) { return false; }
      catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Uses the given paths or, when they are null, the current file list. It works on CloneMap of
    /// the arguments, normalises password options, and snapshots settings so that a concurrent
    /// SaveSettings cannot change this run. It then applies the output policy and validates the
    /// inputs before delegating to the private overload. Validation errors are thrown synchronously
    /// rather than faulting a task.
    /// </summary>
    public Task<QuickResult> ExecuteAsync(string operation, IDictionary<string, object> arguments, IEnumerable<string> selectedPaths,
      IProgress<QuickProgress> progress, CancellationToken cancellation)
    {
      ThrowIfDisposed();
      string[] chosen = (selectedPaths ?? Paths).ToArray();
      var args = CloneMap(arguments ?? new Dictionary<string, object>());
      QuickPasswordOperationOptions.NormalizeArguments(operation, args);
      QuickSettings settings = SnapshotSettings();
      settings.OutputPolicy = ApplyExecutionOutputPolicy(operation, args, settings, chosen);
      string validationError = ValidateForOperation(operation, chosen);
      if (validationError != null) throw new QuickValidationException(validationError);
      return ExecuteAsync(operation, args, chosen, settings, delegate (int p, string m) { Report(progress, p, m); }, cancellation);
    }

    // 选中的文件（文件夹展开时自行筛选）须适用于所选操作。
    private static string ValidateForOperation(string operation, IEnumerable<string> sources)
    {
      // Operations without a label are not checked. Paths that are not existing files, such as
      // folders, are skipped here, and only the first unsuitable file is reported.
      if (!Labels.ContainsKey(operation)) return null;
      foreach (string path in sources)
        if (File.Exists(IoPath(path)) && !AcceptsInput(operation, path))
          return "“" + Path.GetFileName(path) + "”不适用于“" + Labels[operation] + "”，请移除后再执行。";
      return null;
    }

    /// <summary>
    /// Turns merge sources into PDFs. PDFs pass through unchanged, images go through imagesToPdf,
    /// Markdown through markdownPdf, and any other kind through officeToPdf, each in its own
    /// converted-&lt;guid&gt; subdirectory of the task. The result keeps source order, and
    /// pageOrder entries are rewritten to point at the converted files. A failed conversion marks
    /// the source with the error and aborts the whole merge, while cancellation propagates
    /// unchanged.
    /// </summary>
    private List<string> PrepareMerge(List<string> sources, Dictionary<string, object> args, string task,
      QuickSettings settings, CancellationToken token, Action<int, string> progress,
      Action<string> warn)
    {
      List<string> mergeable = new List<string>();
      Dictionary<string, string> sourceToPdf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (string source in sources)
      {
        token.ThrowIfCancellationRequested();
        string kind = Kind(source);
        // sourceToPdf is case-insensitive, and PDFs map to themselves so that pageOrder lookups
        // succeed for them as well.
        if (kind == "pdf") { mergeable.Add(source); sourceToPdf[source] = source; continue; }
        string conversion = Path.Combine(task, "converted-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(conversion);
        JobContext context = Context(conversion, token, progress, null, warn);
        var operationArgs = new Dictionary<string, object>{{ "paths", new[] { source } }, { "path", source }};
        string conversionOperation = kind == "image" ? "imagesToPdf" :
          kind == "markdown" ? "markdownPdf" : "officeToPdf";
        // A single image is passed in merge mode at its original paper size.
        if (kind == "image") { operationArgs["mode"] = "merge"; operationArgs["paper"] = "original"; }
        else if (kind != "markdown")
        {
          // Any kind other than image or markdown, including unknown, takes the Office path, and
          // the chosen backend is announced through warn.
          string backend = OfficeBackend(source, args);
          operationArgs["backend"] = backend;
          operationArgs["officeDpi"] = ExtractOfficeDpi();
          warn("混合合并中的“" + Path.GetFileName(source) + "”使用 " +
            (backend == "office" ? "Microsoft Office" : "LibreOffice") + " 转为 PDF。");
        }
        if (kind == "markdown")
        {
          string resources = MarkdownResourceDirectory(source);
          if (!string.IsNullOrWhiteSpace(resources)) operationArgs["resourceDirectory"] = resources;
          if (IsTransientMarkdown(source)) operationArgs["encoding"] = "utf-8";
        }
        try
        {
          var values = AsMap(Engine(context, settings).Execute(conversionOperation, operationArgs, context));
          object outputValue;
          if (!values.TryGetValue("outputs", out outputValue) || Values(outputValue).Count != 1)
            throw new IOException("转换组件没有生成单份 PDF。");
          string produced = Convert.ToString(Values(outputValue)[0], Inv);
          // The produced PDF must exist and lie inside this conversion's own directory.
          if (!Within(conversion, produced) || !File.Exists(produced))
            throw new IOException("转换 PDF 不在当前任务目录内。");
          mergeable.Add(produced); sourceToPdf[source] = produced;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
          // Records the error on the file list entry, then rethrows with the file name prepended.
          SetFileError(source, error.Message);
          throw new InvalidOperationException(Path.GetFileName(source) + "：" + error.Message);
        }
      }
      object value;
      if (args.TryGetValue("pageOrder", out value))
        foreach (object rawItem in Values(value))
        {
          Dictionary<string, object> item = AsMap(rawItem); string itemPath = StringValue(item, "path", ""); string converted;
          if (itemPath.Length > 0 && sourceToPdf.TryGetValue(Path.GetFullPath(itemPath), out converted)) item["path"] = converted;
        }
      return mergeable;
    }

    /// <summary>
    /// Sets the error on the matching file entry. If the path is not itself listed, a non-empty
    /// error is copied, prefixed with the file name, onto every folder entry that contains it. An
    /// empty error for an unlisted path changes nothing.
    /// </summary>
    private void SetFileError(string path, string error)
    {
      lock (gate)
      {
        QuickFile item = files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
        if (item != null) item.Error = error;
        else if (!string.IsNullOrEmpty(error))
          foreach (QuickFile folder in files.Where(f => f.Kind == "folder" && Within(f.Path, path)))
            folder.Error = System.IO.Path.GetFileName(path) + "：" + error;
      }
    }
  }

}
