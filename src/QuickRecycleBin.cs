/*
 * Moves already-processed source files to the Recycle Bin one at a time, on a dedicated STA
 * background thread, and returns a task that completes with the files moved and the reasons others
 * were kept. Each file is checked by Validate, then handed to Recycle, which queues a single shell
 * delete through COM and runs it. A RecycleProgressSink is attached to that delete, so Validate
 * runs a second time from PreDeleteItem, just before the move itself. The sink's Completed and
 * Error fields are set by the shell callbacks and read by Recycle only after PerformOperations
 * returns. A failure on one file is recorded and the loop moves on to the next file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWorkbench {
  // Uses the FileOperation's own pre-operation sink, so source
  // validation is performed immediately before Windows performs the move.
  // This avoids a check that can only catch changes after deletion has finished.
  public static partial class QuickRecycleBin {
    /// <summary>
    /// Returns the HRESULT as an int, which callers pass to Marshal.ThrowExceptionForHR; on success
    /// the out item is the interface named by the iid argument.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
      string path, IntPtr bindContext,
      ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IRecycleShellItem item);

    /// <summary>
    /// The returned task only faults on an exception outside the per-file handler; ordinary
    /// per-file failures end up as text in the outcome's Issues list.
    /// </summary>
    internal static Task<SourceDeletionOutcome> DeleteAsync(
      List<QuickSourceFile> sources, CancellationToken cancellation,
      IProgress<QuickProgress> progress) {
      // The completion source bridges the worker thread to the caller, because the loop runs on a
      // plain Thread rather than on the thread pool.
      var completion = new TaskCompletionSource<SourceDeletionOutcome>();
      var thread = new Thread(() => {
        var outcome = new SourceDeletionOutcome();
        try {
          // Cancellation is checked between files, so a file already handed to Recycle is not
          // interrupted here; the sink sees the token during the operation.
          for (var index = 0; index < sources.Count; index++) {
            if (cancellation.IsCancellationRequested) {
              // Reports how many files are left untouched, e.g. with 5 sources and cancellation
              // seen at index 2, the message counts 3 retained.
              outcome.Issues.Add("操作已取消，其余 " + (sources.Count - index) + " 个源文件保留。");
              break;
            }
            var source = sources[index];
            try {
              // This first check is only a pre-check, so a file that is already invalid never
              // reaches the shell; the sink repeats it at the point of deletion.
              Validate(source, cancellation);
              // Integer division, so the first file reports 0 and with 4 sources the second
              // reports 25; progress is reported before the move, so 100 is never sent.
              if (progress != null) progress.Report(new QuickProgress {
                Percent = index * 100 / sources.Count,
                Message = "移入回收站 " + (index + 1) + "/" + sources.Count
              });
              Recycle(source, cancellation);
              outcome.Deleted.Add(source);
            } catch (Exception error) {
              // GetBaseException unwraps nested exceptions so the recorded reason is the innermost
              // message, prefixed with the file name only.
              outcome.Issues.Add(Path.GetFileName(source.Path) + "：" + error.GetBaseException().Message);
            }
          }
          completion.TrySetResult(outcome);
        } catch (Exception error) { completion.TrySetException(error); }
      });
      // A background thread does not keep the process alive if the application exits mid-batch.
      thread.IsBackground = true;
      thread.Name = "PDF Workbench source recycling";
      // The apartment state can only be set before Start, and the COM objects in Recycle are
      // created on this thread.
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return completion.Task;
    }

    /// <summary>
    /// Throws on the first failed rule with a user-facing message; returning normally means the
    /// file may be deleted.
    /// </summary>
    private static void Validate(QuickSourceFile source, CancellationToken cancellation) {
      if (Environment.OSVersion.Version < new Version(6, 2))
        throw new NotSupportedException("当前系统无法保证仅移入回收站。");
      var canonical = Path.GetFullPath(source.Path);
      // Rejects UNC paths and any colon found from index 2 on, e.g. "C:\a.pdf" passes, but
      // "C:\a.pdf:x" has a colon at index 8 and fails.
      if (canonical.StartsWith(@"\\", StringComparison.Ordinal) || canonical.IndexOf(':', 2) >= 0)
        throw new IOException("网络或特殊路径不支持安全回收。");
      var drive = new DriveInfo(Path.GetPathRoot(canonical));
      if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
        throw new IOException("仅支持本地固定磁盘中的源文件。");
      var file = new FileInfo(canonical);
      // Refresh forces fresh attributes, length and timestamp, since this runs again just before
      // deletion and must not reuse stale data.
      file.Refresh();
      if (!file.Exists) throw new FileNotFoundException("文件已不存在。");
      if ((file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        throw new IOException("目录或链接不会删除。");
      // The file must still match the size and write time recorded for it, so a file changed after
      // processing is kept.
      if (file.Length != source.Size || file.LastWriteTimeUtc.Ticks != source.LastWriteTimeUtcTicks)
        throw new IOException("处理后文件已修改。");
      // Walks every ancestor up to the root, so a link anywhere on the path blocks deletion, not
      // only in the immediate folder.
      for (var parent = file.Directory; parent != null; parent = parent.Parent)
        if ((parent.Attributes & FileAttributes.ReparsePoint) != 0)
          throw new IOException("位于链接目录中的文件不会删除。");
      // Requires at least one result, none of which may be the source itself (full paths compared
      // case-insensitively), and all of which must still exist.
      if (source.ResultPaths == null || source.ResultPaths.Count == 0
        || source.ResultPaths.Any(path => string.Equals(
          Path.GetFullPath(path), canonical, StringComparison.OrdinalIgnoreCase)
          || !File.Exists(path)))
        throw new IOException("对应的新结果已不存在，请先确认结果文件。");
      string resultHash;
      foreach (var path in source.ResultPaths) {
        // Hashes are looked up by full path, so ResultHashes must be keyed the same way; a missing
        // or blank entry keeps the source.
        if (source.ResultHashes == null || !source.ResultHashes.TryGetValue(
          Path.GetFullPath(path), out resultHash) || string.IsNullOrWhiteSpace(resultHash))
          throw new IOException("缺少对应结果的内容记录，源文件已保留。");
        // Recomputes each result's hash now and compares it case-insensitively with the recorded
        // one, so an overwritten result keeps the source.
        if (!string.Equals(QuickSourceFile.HashResult(path, cancellation), resultHash, StringComparison.OrdinalIgnoreCase))
          throw new IOException("对应结果已被覆盖或修改，源文件已保留。");
      }
    }

    /// <summary>
    /// Same GUID as IRecycleShellItem, passed as the requested interface to
    /// SHCreateItemFromParsingName.
    /// </summary>
    private static readonly Guid ShellItemId = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    /// <summary>
    /// Runs exactly one delete per call, with the sink deciding at the last moment whether the
    /// shell may proceed.
    /// </summary>
    private static void Recycle(QuickSourceFile source, CancellationToken cancellation) {
      object operation = null;
      IRecycleShellItem item = null;
      try {
        operation = Activator.CreateInstance(Type.GetTypeFromCLSID(
          new Guid("3ad05575-8857-4850-9277-11b85bdb8e09"), true));
        var recycle = (IRecycleFileOperation)operation;
        // Flag values are passed through as given; any failing HRESULT aborts before an item is
        // queued.
        Marshal.ThrowExceptionForHR(recycle.SetOperationFlags(0x183414u));
        var id = ShellItemId;
        Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(source.Path, IntPtr.Zero, ref id, out item));
        var sink = new RecycleProgressSink(source, cancellation);
        // Attaching the sink per item is what makes PreDeleteItem and PostDeleteItem fire for this
        // file.
        Marshal.ThrowExceptionForHR(recycle.DeleteItem(item, sink));
        // Both results are captured instead of thrown at once, so the sink's own outcome can be
        // checked first.
        var operationResult = recycle.PerformOperations();
        bool aborted;
        var abortedResult = recycle.GetAnyOperationsAborted(out aborted);
        // Success is decided by the sink: once PostDeleteItem saw a created item with a
        // non-negative status, other results are not consulted.
        if (sink.Completed) return;
        // A sink message is preferred over the raw HRESULT because it explains why the sink
        // aborted.
        if (!string.IsNullOrEmpty(sink.Error)) throw new IOException(sink.Error);
        Marshal.ThrowExceptionForHR(operationResult);
        Marshal.ThrowExceptionForHR(abortedResult);
        if (aborted || !sink.Completed) throw new IOException("未完成移入回收站。");
      } finally {
        // Releasing both objects in finally frees the COM references whether the delete succeeded
        // or threw.
        if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
        if (operation != null && Marshal.IsComObject(operation)) Marshal.ReleaseComObject(operation);
      }
    }

    /// <summary>
    /// Exposed to COM so the shell can call back into it through IRecycleProgressSink.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class RecycleProgressSink : IRecycleProgressSink {
      private readonly QuickSourceFile source;
      private readonly CancellationToken cancellation;
      /// <summary>
      /// Set only by PostDeleteItem and read by Recycle after PerformOperations returns.
      /// </summary>
      internal bool Completed;
      internal string Error;
      internal RecycleProgressSink(QuickSourceFile source, CancellationToken cancellation) {
        this.source = source;
        this.cancellation = cancellation;
      }
      /// <summary>
      /// Any exception is turned into the Abort HRESULT, because an exception must not cross back
      /// into the shell.
      /// </summary>
      public int PreDeleteItem(uint flags, IRecycleShellItem item) {
        try {
          // This callback runs after Windows obtains the source item but
          // before it is asked to move the original into the Recycle Bin,
          // so the checks are repeated at the point of deletion.
          cancellation.ThrowIfCancellationRequested();
          // Without the RecycleTransfer bit the delete would not be a move into the Recycle Bin,
          // so it is refused.
          if ((flags & RecycleTransfer) == 0)
            throw new IOException("系统未提供回收操作，源文件已保留。");
          QuickRecycleBin.Validate(source, cancellation);
          return 0;
        } catch (Exception error) {
          Error = error is OperationCanceledException ? "已取消。" : error.Message;
          return Abort;
        }
      }
      public int PostDeleteItem(uint flags, IRecycleShellItem item, int status, IRecycleShellItem created) {
        // Both a success status and a created item are required; either alone leaves Completed
        // false.
        Completed = status >= 0 && created != null;
        if (status < 0) Error = Marshal.GetExceptionForHR(status).Message;
        return 0;
      }
      public int StartOperations() { return 0; }
      public int FinishOperations(int status) { return 0; }
      /// <summary>
      /// Returning Abort from the rename, move, copy and new-item callbacks vetoes every operation
      /// except the delete.
      /// </summary>
      public int PreRenameItem(uint flags, IRecycleShellItem item, string name) { return Abort; }
      public int PostRenameItem(uint flags, IRecycleShellItem item, string name, int status, IRecycleShellItem created) { return 0; }
      public int PreMoveItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, string name) { return Abort; }
      public int PostMoveItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, string name, int status, IRecycleShellItem created) { return 0; }
      public int PreCopyItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, string name) { return Abort; }
      public int PostCopyItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, string name, int status, IRecycleShellItem created) { return 0; }
      public int PreNewItem(uint flags, IRecycleShellItem destination, string name) { return Abort; }
      public int PostNewItem(uint flags, IRecycleShellItem destination, string name, string template, uint attributes, int status, IRecycleShellItem created) { return 0; }
      /// <summary>
      /// Lets cancellation stop an operation already in progress, not only between files.
      /// </summary>
      public int UpdateProgress(uint total, uint completed) { return cancellation.IsCancellationRequested ? Abort : 0; }
      public int ResetTimer() { return 0; }
      public int PauseTimer() { return 0; }
      public int ResumeTimer() { return 0; }
    }

    /// <summary>
    /// The standard abort HRESULT, returned from callbacks to stop the shell operation.
    /// </summary>
    private const int Abort = unchecked((int)0x80004004);
    private const uint RecycleOnDelete = 0x80000u;
    private const uint RecycleTransfer = 0x80u;

    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRecycleFileOperation {
      [MethodImpl(MethodImplOptions.PreserveSig)] int Advise(IRecycleProgressSink sink, out uint cookie);
      [MethodImpl(MethodImplOptions.PreserveSig)] int Unadvise(uint cookie);
      [MethodImpl(MethodImplOptions.PreserveSig)] int SetOperationFlags(uint flags);
      [MethodImpl(MethodImplOptions.PreserveSig)] int SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
      [MethodImpl(MethodImplOptions.PreserveSig)] int SetProgressDialog(IntPtr dialog);
      [MethodImpl(MethodImplOptions.PreserveSig)] int SetProperties(IntPtr properties);
      [MethodImpl(MethodImplOptions.PreserveSig)] int SetOwnerWindow(IntPtr owner);
      [MethodImpl(MethodImplOptions.PreserveSig)] int ApplyPropertiesToItem(IRecycleShellItem item);
      [MethodImpl(MethodImplOptions.PreserveSig)] int ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object items);
      [MethodImpl(MethodImplOptions.PreserveSig)] int RenameItem(IRecycleShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, IRecycleProgressSink sink);
      [MethodImpl(MethodImplOptions.PreserveSig)] int RenameItems([MarshalAs(UnmanagedType.IUnknown)] object items, [MarshalAs(UnmanagedType.LPWStr)] string name);
      [MethodImpl(MethodImplOptions.PreserveSig)] int MoveItem(IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, IRecycleProgressSink sink);
      [MethodImpl(MethodImplOptions.PreserveSig)] int MoveItems([MarshalAs(UnmanagedType.IUnknown)] object items, IRecycleShellItem destination);
      [MethodImpl(MethodImplOptions.PreserveSig)] int CopyItem(IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, IRecycleProgressSink sink);
      [MethodImpl(MethodImplOptions.PreserveSig)] int CopyItems([MarshalAs(UnmanagedType.IUnknown)] object items, IRecycleShellItem destination);
      [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteItem(IRecycleShellItem item, IRecycleProgressSink sink);
      [MethodImpl(MethodImplOptions.PreserveSig)] int DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object items);
      [MethodImpl(MethodImplOptions.PreserveSig)] int NewItem(IRecycleShellItem destination, uint attributes, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string template, IRecycleProgressSink sink);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PerformOperations();
      [MethodImpl(MethodImplOptions.PreserveSig)] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IRecycleProgressSink {
      [MethodImpl(MethodImplOptions.PreserveSig)] int StartOperations();
      [MethodImpl(MethodImplOptions.PreserveSig)] int FinishOperations(int status);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PreRenameItem(uint flags, IRecycleShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PostRenameItem(uint flags, IRecycleShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string name, int status, IRecycleShellItem created);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PreMoveItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PostMoveItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, int status, IRecycleShellItem created);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PreCopyItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PostCopyItem(uint flags, IRecycleShellItem item, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, int status, IRecycleShellItem created);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PreDeleteItem(uint flags, IRecycleShellItem item);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PostDeleteItem(uint flags, IRecycleShellItem item, int status, IRecycleShellItem created);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PreNewItem(uint flags, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name);
      [MethodImpl(MethodImplOptions.PreserveSig)] int PostNewItem(uint flags, IRecycleShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string template, uint attributes, int status, IRecycleShellItem created);
      [MethodImpl(MethodImplOptions.PreserveSig)] int UpdateProgress(uint total, uint completed);
      [MethodImpl(MethodImplOptions.PreserveSig)] int ResetTimer();
      [MethodImpl(MethodImplOptions.PreserveSig)] int PauseTimer();
      [MethodImpl(MethodImplOptions.PreserveSig)] int ResumeTimer();
    }

    // IShellItem：只作为回收操作与进度回调之间传递的条目，这里不调用它的方法。
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRecycleShellItem {
    }
  }

  // 一次移入回收站的结果：已移入的源文件，以及保留的源文件及原因。
  internal sealed class SourceDeletionOutcome {
    /// <summary>
    /// Sources whose PostDeleteItem reported a created item, in processing order.
    /// </summary>
    internal readonly List<QuickSourceFile> Deleted = new List<QuickSourceFile>();
    /// <summary>
    /// One message per kept file, plus one for cancellation if the loop stopped early.
    /// </summary>
    internal readonly List<string> Issues = new List<string>();
  }
}
