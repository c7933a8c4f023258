/*
 * Plain data types carry file details, settings, progress, outputs and results between operations.
 * QuickSourceFile records a source file's path, length and last write time, and hashes result
 * files with SHA-256. QuickResult and QuickSourceFile fill their collections in their
 * constructors, so callers can add items without null checks. QuickResult.AddImageGroup stores a
 * long-image grouping checkpoint in Arguments under a lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace PdfWorkbench
{

public sealed class QuickFile
{
    public string Path { get; set; }
    public string Name { get; set; }
    public string Kind { get; set; }
    public long Size { get; set; }
    public int? Pages { get; set; }
    public bool PasswordRequired { get; set; }
    public string Error { get; set; }
}

public sealed class QuickSettings
{
    /// <summary>
    /// Confirmations and process retention start on, and the panel fields get starting values.
    /// Every other string stays null and every other bool false until a caller sets it.
    /// </summary>
    public QuickSettings()
    {
        ConfirmDeleteSources = true;
        ConfirmOverwrite = true;
        StartupPanelMode = "memory";
        LastPanelMode = "full";
        // The chained assignment gives both positions the same starting value; after that they
        // change on their own.
        PanelPosition = CompactPanelPosition = "pointerBottomRight";
        CompactFavoritesLayout = "top";
        RetainProcess = true;
    }
    public string Theme { get; set; }
    public string Accent { get; set; }
    public string OutputMode { get; set; }
    public string OutputDirectory { get; set; }
    public string NamePattern { get; set; }
    public string Conflict { get; set; }
    public bool Continuous { get; set; }
    public string LibreOfficePath { get; set; }
    public string OcrEngine { get; set; }
    public bool HideParameterIcons { get; set; }
    public bool ConfirmDeleteSources { get; set; }
    public bool ConfirmOverwrite { get; set; }
    public string StartupPanelMode { get; set; }
    public string LastPanelMode { get; set; }
    public string PanelPosition { get; set; }
    public string CompactPanelPosition { get; set; }
    public string CompactFavoritesLayout { get; set; }
    public bool DeferStartupDependencies { get; set; }
    public bool RetainProcess { get; set; }
    public bool LikeHidden { get; set; }
    public WorkspaceState Workspace { get; set; }
    // 本次执行的输出策略（ApplyExecutionOutputPolicy 的结果）与批次内结果编号的起点。
    internal QuickSession.ExecutionOutputPolicy OutputPolicy { get; set; }
    internal int GlobalIndex { get; set; }
}

public sealed class QuickProgress
{
    public int Percent { get; set; }
    public string Message { get; set; }
}

public sealed class QuickOutput
{
    public string Path { get; set; }
    public string Name { get; set; }
    public long Size { get; set; }
    public bool Temporary { get; set; }
    public string Status { get; set; }
}

public sealed class QuickSourceFile
{
    public QuickSourceFile()
    {
        ResultPaths = new System.Collections.Generic.List<string>();
        // Keys are compared ordinally but ignoring case, so two paths that differ only in letter
        // case share one hash entry.
        ResultHashes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public string Path { get; set; }
    public long Size { get; set; }
    public long LastWriteTimeUtcTicks { get; set; }
    public bool Deleted { get; set; }
    public string OutputPath { get; set; }
    public List<string> ResultPaths { get; set; }
    public Dictionary<string, string> ResultHashes { get; set; }

    /// <summary>
    /// Reads the file in 1 MiB blocks and feeds each block to SHA-256. It returns the digest as
    /// lowercase hex with the dashes removed: BitConverter's "AB-01-…" becomes "ab01…", 64
    /// characters in all. FileShare.Read lets other readers open the file, but not writers, while
    /// it is hashed.
    /// </summary>
    internal static string HashResult(string path, CancellationToken cancellation)
    {
        using (var stream = new FileStream(
            QuickSession.IoPath(path), FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var hash = SHA256.Create())
        {
            var buffer = new byte[1048576];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked after each read, so at most one more 1 MiB block is read
                // once cancellation is requested.
                cancellation.ThrowIfCancellationRequested();
                hash.TransformBlock(buffer, 0, read, buffer, 0);
            }
            cancellation.ThrowIfCancellationRequested();
            // The empty final block completes the digest; hash.Hash is only filled in after this
            // call.
            hash.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Takes a snapshot of size and last write time. The stored Path is the PlainPath form, while
    /// file access goes through the IoPath form. It returns null, instead of throwing, for a
    /// missing file, a directory, a reparse point, or an I/O, access, argument or unsupported-path
    /// error.
    /// </summary>
    public static QuickSourceFile Capture(string path)
    {
        try
        {
            var plain = QuickSession.PlainPath(path);
            var file = new FileInfo(QuickSession.IoPath(plain));
            // Forces the attributes to load now, so Exists, Length and the write time all come
            // from one read.
            file.Refresh();
            // Reparse points such as symbolic links are rejected along with directories, so only
            // regular files are captured.
            if (!file.Exists || (file.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                return null;
            return new QuickSourceFile {
                Path = plain,
                Size = file.Length,
                LastWriteTimeUtcTicks = file.LastWriteTimeUtc.Ticks
            };
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}

public sealed class QuickResult
{
    /// <summary>
    /// Error and Operation start as empty strings, not null. Details stays null until something is
    /// set.
    /// </summary>
    public QuickResult()
    {
        Outputs = new List<QuickOutput>();
        SkippedOutputs = new List<QuickOutput>();
        Warnings = new List<string>();
        Error = "";
        InputPaths = new List<string>();
        FailedInputs = new List<string>();
        UnfinishedInputs = new List<string>();
        Arguments = new Dictionary<string, object>();
        Operation = "";
        DeletableSources = new List<QuickSourceFile>();
        ImageGroupSkipped = new List<string>();
    }
    public List<QuickOutput> Outputs { get; set; }
    public List<QuickOutput> SkippedOutputs { get; set; }
    public List<string> Warnings { get; set; }
    public object Details { get; set; }
    public bool Cancelled { get; set; }
    public string Error { get; set; }
    public List<string> InputPaths { get; set; }
    public List<string> FailedInputs { get; set; }
    public List<string> UnfinishedInputs { get; set; }
    public string Operation { get; set; }
    public Dictionary<string, object> Arguments { get; set; }
    public bool IsAggregate { get; set; }
    public List<QuickSourceFile> DeletableSources { get; set; }
    // 长图分组续做：沿用已完成分组的输入，及随结果交还的分组检查点。
    public List<string> ImageGroupSkipped { get; set; }
    internal void AddImageGroup(Dictionary<string, object> checkpoint)
    {
        // Writes made under the same lock are serialized. Each call replaces the previous
        // checkpoint at this key, so only the latest one is returned with the result.
        lock (Arguments) Arguments[ImageGroupResume.ArgumentKey] = checkpoint;
    }
}

public sealed class QuickPageSourceStamp
{
    public string Path { get; set; }
    public long Length { get; set; }
    public DateTime WriteUtc { get; set; }
}

/// <summary>
/// Groups the result of a page overwrite with the length and write time of both the source and its
/// snapshot copy.
/// </summary>
public sealed class QuickPageOverwriteResult
{
    public QuickPageOverwriteResult() { Result = new QuickResult(); }
    public QuickResult Result { get; set; }
    public long SourceLength { get; set; }
    public DateTime SourceWriteUtc { get; set; }
    public string SnapshotPath { get; set; }
    public long SnapshotLength { get; set; }
    public DateTime SnapshotWriteUtc { get; set; }
}

// 执行前的输入检查未通过（例如文件类型不适用于所选操作）。
public sealed class QuickValidationException : InvalidOperationException
{
    public QuickValidationException(string message) : base(message) { }
}

public sealed class QuickCapability
{
    public string Key { get; set; }
    public string Label { get; set; }
    public bool Configured { get; set; }
    public string Dependency { get; set; }
    public string Reason { get; set; }
}

}
