/*
 * Renders single-page paper previews, builds PDFs of blank pages, and relays settings-sync
 * requests to an external bridge through files. Each operation links the caller's token with the
 * session lifetime token, so ending the session cancels work in progress. Preview and page-source
 * work run the engine inside a fresh scratch task directory, then either hand that directory to
 * session state or delete it in the finally block. previewGate serializes previews; page-source
 * work holds executionGate and then previewGate; settingsCloudGate allows one sync exchange at a
 * time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PdfWorkbench {
public sealed partial class QuickSession : IDisposable {
  /// <summary>
  /// Two engine passes: pageSequence writes the one referenced page, with its rotation and paper,
  /// into a new PDF, and thumbnail renders page 1 of that PDF at the given width. The returned
  /// image path stays valid because its directory is registered rather than deleted.
  /// </summary>
  private async Task<string> PreviewPaperAsync(QuickPageRef reference, int width, CancellationToken operationCancellation) {
    using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(operationCancellation, lifetime.Token);
    await previewGate.WaitAsync(cancellation.Token).ConfigureAwait(false);
    string directory = null;
    // Marks the point where the directory is handed over; until then the finally block deletes it.
    bool published = false;
    try {
      directory = CreateTaskDirectory("preview");
      JobContext context = Context(directory, cancellation.Token);
      Dictionary<string,object> rendered = AsMap(Engine(context).Execute("pageSequence", new Dictionary<string,object> {
        { "paths", new string[] { reference.Path } }, { "pageOrder", new Dictionary<string,object>[] { new Dictionary<string,object> { { "path", reference.Path }, { "page", reference.Page }, { "rotation", reference.Rotation }, { "paper", reference.Paper ?? "" }, { "password", reference.Password ?? "" } } } }}, context));
      string output = Convert.ToString(Values(rendered["outputs"])[0] ?? "", Inv);
      // Engine output is used only if it lies inside this task's directory.
      if (!Within(directory, output)) throw new FileNotFoundException("预览输出不在任务目录。");
      Dictionary<string,object> thumbnail = AsMap(Engine(context).Execute("thumbnail", new Dictionary<string,object> { { "path", output }, { "page", 1 }, { "width", width }, { "password", "" } }, context));
      string preview = Convert.ToString(thumbnail["path"] ?? "", Inv);
      if (!Within(directory, preview) || !File.Exists(preview)) throw new IOException("纸张预览未生成。");
      // A last cancellation check before publishing, so a cancelled preview is deleted instead of
      // registered.
      cancellation.Token.ThrowIfCancellationRequested();
      RegisterPreview(directory);
      published = true;
      return preview;
    } finally { if (!published && directory != null) DeleteScratch(directory, "preview-"); previewGate.Release(); }
  }

  /// <summary>
  /// Each copied reference contributes its display size, and the result is one new blank reference
  /// per size. For example, three references give a source.pdf with pages 1 to 3, each with a fresh
  /// id, rotation 0 and an empty paper.
  /// </summary>
  internal async Task<List<QuickPageRef>> CreatePageSourceAsync(List<QuickPageRef> copied, CancellationToken cancellation) {
    bool executionEntered = false;
    bool previewEntered = false;
    string directory = null;
    using CancellationTokenSource workCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
    try {
      // Both gates are taken in this order, and the flags record which were entered so the finally
      // block releases only those.
      await executionGate.WaitAsync(workCancellation.Token).ConfigureAwait(false);
      executionEntered = true;
      await previewGate.WaitAsync(workCancellation.Token).ConfigureAwait(false);
      previewEntered = true;
      workCancellation.Token.ThrowIfCancellationRequested();
      List<PdfPageSize> sizes = new List<PdfPageSize>(copied.Count);
      foreach (QuickPageRef reference in copied) { double width, height; reference.DisplaySize(out width, out height); sizes.Add(new PdfPageSize { Width = width, Height = height }); }
      directory = CreateTaskDirectory("page-source");
      string output = Path.Combine(directory, "source.pdf");
      JobContext context = Context(directory, workCancellation.Token);
      Engine(context).WriteBlankPageSource(sizes, output, context);
      List<QuickPageRef> blanks = new List<QuickPageRef>(sizes.Count);
      for (int index = 0; index < sizes.Count; index++) { workCancellation.Token.ThrowIfCancellationRequested(); blanks.Add(new QuickPageRef { Id = Guid.NewGuid().ToString("N"), Path = output, Page = index + 1, Password = "", Rotation = 0, Paper = "", SourceWidth = sizes[index].Width, SourceHeight = sizes[index].Height, IsBlank = true }); }
      // Checks cancellation and disposal under the lock, then transfers the directory to
      // pageSourceSnapshots; nulling the local stops the finally block from deleting it.
      lock (pageSnapshotGate) { workCancellation.Token.ThrowIfCancellationRequested(); ThrowIfDisposed(); pageSourceSnapshots.Add(directory); directory = null; }
      return blanks;
    } finally {
      // If deleting the scratch directory fails, it is recorded in the snapshots once, with no
      // duplicate, so it stays tracked.
      if (directory != null && !DeleteScratch(directory, "page-source-")) lock (pageSnapshotGate) { if (!pageSourceSnapshots.Contains(directory)) pageSourceSnapshots.Add(directory); }
      if (previewEntered) previewGate.Release();
      if (executionEntered) executionGate.Release();
    }
  }

  private async Task<Dictionary<string,object>> SyncSettingsAsync(string operation, string key, string value, CancellationToken cancellation) {
    ThrowIfDisposed();
    if (string.IsNullOrWhiteSpace(eventPrefix)) throw new InvalidOperationException("当前启动没有可用的 Quicker 设置同步桥接。");
    // Allows only read or write. The key is either the head key or a record key ending in 32
    // lowercase hex digits and a 1 to 3 digit number, for example an ending of .r. plus 32 hex
    // digits plus .7.
    if (operation != "read" && operation != "write" || key.Length > 150 || key != "sample.pdfworkbench.settings.v1.head" && !Regex.IsMatch(key, "^sample\\.pdfworkbench\\.settings\\.v1\\.r\\.[0-9a-f]{32}\\.[0-9]{1,3}$")) throw new InvalidDataException("设置同步请求无效。");
    // Values must be non-null, at most 48000 characters and pure ASCII.
    if (value == null || value.Length > 48000 || value.Any(ch => ch > 127)) throw new InvalidDataException("设置同步记录超出大小限制。");
    using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
    await settingsCloudGate.WaitAsync(linked.Token).ConfigureAwait(false);
    string id = Guid.NewGuid().ToString("N");
    string requestPath = eventPrefix + ".sync.request";
    string resultPath = eventPrefix + ".sync." + id + ".result";
    string cancelPath = eventPrefix + ".sync." + id + ".cancel";
    bool sent = false;
    bool answered = false;
    try {
      DateTime idleDeadline = DateTime.UtcNow.AddSeconds(5);
      // Polls every 80 ms for up to 5 seconds until the previous request file and its consumed
      // marker are both gone.
      while (File.Exists(requestPath) || File.Exists(eventPrefix + ".sync.consumed")) {
        linked.Token.ThrowIfCancellationRequested();
        if (DateTime.UtcNow >= idleDeadline) throw new IOException("上一项同步请求尚在收尾，请稍后重试。");
        await Task.Delay(80, linked.Token).ConfigureAwait(false);
      }
      if (!Within(root, requestPath) || !Within(root, resultPath)) throw new InvalidDataException("设置同步信号路径无效。");
      // The request is written to a unique temporary file and then moved into place, so the
      // request path appears only with complete content. The temporary file is removed if the move
      // never happened.
      string temporary = requestPath + "." + id + ".tmp";
      try {
        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) {
          writer.Write(Serializer().Serialize(new { id, operation, key, value }));
          writer.Flush();
          stream.Flush(true);
        }
        File.Move(temporary, requestPath);
        sent = true;
      } finally { if (File.Exists(temporary)) File.Delete(temporary); }
      // Polls for this request's id-specific result every 100 ms for up to 60 seconds.
      DateTime deadline = DateTime.UtcNow.AddSeconds(60);
      while (DateTime.UtcNow < deadline) {
        linked.Token.ThrowIfCancellationRequested();
        if (File.Exists(resultPath)) {
          // A reparse-point result is rejected, and reading is bounded at 131072.
          if ((new FileInfo(resultPath).Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("设置同步回执不是普通文件。");
          Dictionary<string,object> result = ReadObject(resultPath, 131072);
          // The receipt must echo this id and carry a boolean isSuccess; a cancelled flag becomes
          // an OperationCanceledException.
          if (StringValue(result, "id", "") != id || !result.ContainsKey("isSuccess") || !(result["isSuccess"] is bool)) throw new InvalidDataException("设置同步回执身份或格式无效。");
          if (BooleanValue(result, "cancelled", false)) throw new OperationCanceledException("设置同步已取消。", linked.Token);
          answered = true;
          return result;
        }
        await Task.Delay(100, linked.Token).ConfigureAwait(false);
      }
      throw new TimeoutException("等待 Quicker 设置同步结果超时，本机设置仍可使用。");
    } finally {
      // If a request was sent but no valid answer arrived while the session is still alive, the
      // code creates the cancel signal file and ignores IO and access errors.
      if (sent && !answered && !lifetime.IsCancellationRequested && File.Exists(eventPrefix)) {
        try { using (FileStream signal = new FileStream(cancelPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)) signal.Flush(true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      }
      // The result file is removed in every case, before the gate is released for the next
      // exchange.
      try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
      settingsCloudGate.Release();
    }
  }
}
}
