/*
 * Groups selected input paths into per-folder batches for batch PDF operations, and holds the
 * shell calls used to select result files plus the display names for operations.
 * BuildFolderInputGroups either replays a captured snapshot of groups or expands each selected
 * path, and it puts every file into at most one group. CaptureFolderInputGroups and
 * RetainFolderInputGroupSnapshot write groups as directory/paths records, the shape the replay
 * reads back. A limit of 30000 files applies on both paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Web;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Microsoft.Win32;
using System.Globalization;
using Microsoft.Web.WebView2.Wpf;
namespace PdfWorkbench {
// 结果定位所用的 Shell 调用（COM 初始化、解析路径、选中文件），WindowsResultShell 是它的实现。
internal interface IResultShellNative{
 int Initialize();
 void Uninitialize();
 int Parse(string path,out IntPtr pidl);
 IntPtr LastItem(IntPtr absolutePidl);
 int Open(IntPtr folderPidl,IntPtr[] children);
 void Free(IntPtr pidl);
}
internal static class DependencyCatalog{
 internal const string PdfiumId="pdfium";
}
public sealed partial class QuickSession : IDisposable {
 static readonly CultureInfo Inv=CultureInfo.InvariantCulture;
 static readonly string[] StartupComponents={"qpdf","pdfcpu","pdfium"};
 /// <summary>
 /// Maps operation keys to the Chinese names shown to the user.
 /// </summary>
 internal static readonly Dictionary<string,string> Labels=new Dictionary<string,string>{{"merge","合并"},{"extract","提取"},{"delete","删页"},{"split","拆分"},{"insertBlank","插入空白页"},{"rotate","旋转"},{"imagesToPdf","图片建PDF"},{"scanEnhancePdf","扫描增强PDF"},{"scanEnhanceImage","扫描增强图片"},{"convertToPdf","分别转PDF"},{"render","转图片"},{"renderLong","长图"},{"markdownPdf","Markdown转PDF"},{"markdownImages","Markdown转图片"},{"scanPdf","扫描件PDF"},{"crop","裁剪"},{"resize","调整纸张"},{"watermark","水印"},{"pageNumber","页码"},{"nup","多合一"},{"booklet","小册子"},{"bookmarks","书签"},{"password","密码管理"},{"unlockEditing","解锁编辑"},{"optimize","压缩PDF"},{"attachments","附件"},{"text","提取文字"},{"info","文档信息"},{"officeToPdf","文档转PDF"},{"extractImages","提取原始图片"},{"pageSequence","页面整理"},{"duplexMerge","正背穿插"},{"autoCrop","自动裁白边"},{"imageWatermark","图片水印"},{"blankCheck","空白检查"},{"splitSpread","双页切分"},{"metadata","属性"}};

/// <summary>
/// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
/// captured context.
/// </summary>
private sealed class InlineDependencyProgress:IProgress<QuickProgress>{
 private readonly Action<QuickProgress> report;
 internal InlineDependencyProgress(Action<QuickProgress> report){this.report=report;}
 public void Report(QuickProgress value){report(value);}
}
private sealed class WindowsResultShell:IResultShellNative{
 /// <summary>
 /// 2u is COINIT_APARTMENTTHREADED, so COM is initialised as a single-threaded apartment.
 /// </summary>
 public int Initialize(){return ResultCoInitializeEx(IntPtr.Zero,2u);}
 public void Uninitialize(){ResultCoUninitialize();}
 public int Parse(string path,out IntPtr pidl){uint attributes;return ResultSHParseDisplayName(path,IntPtr.Zero,out pidl,0u,out attributes);}
 /// <summary>
 /// The returned pointer points inside the absolute PIDL's allocation, so only the absolute PIDL is
 /// passed to Free.
 /// </summary>
 public IntPtr LastItem(IntPtr absolutePidl){return ResultILFindLastID(absolutePidl);}
 /// <summary>
 /// A null child array is sent with a count of zero.
 /// </summary>
 public int Open(IntPtr folderPidl,IntPtr[] children){return ResultSHOpenFolderAndSelectItems(folderPidl,(uint)(children==null?0:children.Length),children,0u);}
 public void Free(IntPtr pidl){Marshal.FreeCoTaskMem(pidl);}
}
internal sealed class ExecutionOutputPolicy{
 internal bool SourceFolders;
 internal readonly List<string> SourceScope=new List<string>();
 internal readonly Dictionary<string,string> Directories=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// OutputName stays null and SourceDirectory empty when the group did not come from a folder.
/// </summary>
private sealed class QuickInputGroup{
 internal string OutputName;
 internal readonly List<string> Paths=new List<string>();
 internal string SourceDirectory="";
}
private List<QuickInputGroup> BuildFolderInputGroups(IEnumerable<string> selected,IDictionary<string,object> arguments,string operation,Action<string> warn,CancellationToken cancellation){
// consumed holds every file already placed, so a file reached through two selections lands only in
// the first group.
var normalized=selected.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();var groups=new List<QuickInputGroup>();var consumed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);object value;
// A snapshot is replayed only when no selected path is an existing directory and the arguments
// carry one.
if(!normalized.Any(Directory.Exists)&&arguments.TryGetValue(FolderGroupSnapshotKey,out value)&&value!=null){
 var known=new HashSet<string>(normalized,StringComparer.OrdinalIgnoreCase);var values=Values(value);if(values.Count>30000)throw new InvalidDataException("文件夹分组记录过多，请重新选择输入。");
 var used=0;foreach(var record in values){
  // A record whose paths entry is missing, null or a bare string is rejected.
  cancellation.ThrowIfCancellationRequested();var map=AsMap(record);object raw;if(!map.TryGetValue("paths",out raw)||raw is string||raw==null)throw new InvalidDataException("文件夹分组记录缺少文件数组。");
  var directory=StringValue(map,"directory","");if(directory.Length>0)directory=Path.GetFullPath(directory);
  var group=new QuickInputGroup{SourceDirectory=directory,OutputName=directory.Length==0?null:FolderOutputName(directory)};
  foreach(var item in Values(raw)){
   // used counts entries across all records, so the 30000 limit covers the whole snapshot.
   cancellation.ThrowIfCancellationRequested();if(!(item is string)||++used>30000)throw new InvalidDataException("文件夹分组记录无效或过多。");
   var full=Path.GetFullPath((string)item);if(directory.Length>0&&!Within(directory,full))throw new InvalidDataException("文件夹分组包含来源目录之外的文件。");
   // Files no longer selected, or already claimed by an earlier record, are dropped without a
   // warning.
   if(known.Contains(full)&&consumed.Add(full))group.Paths.Add(full);
  }
  if(group.Paths.Count>0)groups.Add(group);
 }
}
// Handles selections the snapshot did not claim; with A.pdf and B.pdf selected and only A in a
// snapshot record, B gets its own group with no source directory.
foreach(var requested in normalized){
 cancellation.ThrowIfCancellationRequested();if(consumed.Contains(requested))continue;var folder=Directory.Exists(requested);var group=new QuickInputGroup{SourceDirectory=folder?requested:"",OutputName=folder?FolderOutputName(requested):null};
 foreach(var expanded in ExpandInputs(new[]{requested},BooleanValue(arguments,"recursive",false),operation,warn,cancellation)){
  // consumed also contains snapshot files, so the limit applies to the total across both passes.
  if(!consumed.Add(expanded))continue;group.Paths.Add(expanded);if(consumed.Count>30000)throw new InvalidOperationException("单次最多处理 30000 个文件，请缩小所选范围。");
 }
 // Only empty folders produce a warning; a plain file that expands to nothing is skipped silently.
 if(group.Paths.Count>0)groups.Add(group);else if(folder)warn("已跳过没有适用文件的文件夹："+FolderOutputName(requested));
}
return groups;
}
/// <summary>
/// Trailing separators are trimmed so "C:\Docs\" gives "Docs"; for "C:\" the name is empty, so the
/// trimmed "C:" goes to SafeName instead.
/// </summary>
static string FolderOutputName(string directory){var trimmed=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);var name=Path.GetFileName(trimmed);return SafeName(string.IsNullOrWhiteSpace(name)?trimmed:name);}
static object CaptureFolderInputGroups(IEnumerable<QuickInputGroup> groups){
 return groups.Select(group=>(object)new Dictionary<string,object>{{"directory",group.SourceDirectory},{"paths",group.Paths.ToArray()}}).ToArray();
}
/// <summary>
/// Keeps every prior record and appends, for each group, only paths that no earlier record or group
/// has already listed.
/// </summary>
static object RetainFolderInputGroupSnapshot(object prior,IEnumerable<QuickInputGroup> groups){
 var records=Values(prior);var known=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 foreach(var record in records){var map=AsMap(record);object paths;if(map.TryGetValue("paths",out paths))foreach(var path in Values(paths))known.Add(Path.GetFullPath(Convert.ToString(path)));}
 foreach(var group in groups){
  // known.Add both filters out and records each path, so repeats inside later groups are dropped
  // too, and a group with no new paths adds no record.
  var added=group.Paths.Where(path=>known.Add(path)).ToArray();
  if(added.Length>0)records.Add(new Dictionary<string,object>{{"directory",group.SourceDirectory},{"paths",added}});
 }
 return records.ToArray();
}
}
}
