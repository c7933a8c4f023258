/*
 * Lets a session wait for the reply of an external like bridge, and rewrite the current PDF in
 * place from a chosen page sequence. The like wait polls for a failure file and a result file
 * named from eventPrefix, then turns the reply's rtn code into a message or an exception. The
 * overwrite takes executionGate and then previewGate and hashes every source. It builds and checks
 * a temporary PDF from a scratch snapshot of the target, then swaps it in with File.Replace.
 * Finally it hands the snapshot folder to pageSourceSnapshots and updates the shared file list
 * under gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using System.Windows;

namespace PdfWorkbench {
public sealed partial class QuickSession:IDisposable {
    /// <summary>
    /// Reads the whole stream but keeps at most 1,048,576 chars. Reading continues past the limit
    /// so the stream is drained, and a marker is appended once anything has been dropped.
    /// </summary>
    static async Task<string> ReadLimitedAsync(StreamReader reader){
        var sb=new StringBuilder(); char[] buffer=new char[4096]; bool truncated=false;
        int count;
        while((count=await reader.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false))>0){
            // Example: with 1,046,528 chars kept and a 4,096-char read, keep is 2,048, the rest is
            // dropped and truncated is set. Once the buffer is full, keep is 0.
            int keep=Math.Min(count,Math.Max(0,1048576-sb.Length));
            if(keep>0)sb.Append(buffer,0,keep);
            if(keep<count)truncated=true;
        }
        if(truncated)sb.Append("\r\n[输出过长，已截断]");
        return sb.ToString();
    }
    /// <summary>
    /// Polls every 200 ms for up to 30 seconds and stops early if the session lifetime is
    /// cancelled.
    /// </summary>
    async Task<string> WaitLikeAsync(){
        DateTime deadline=DateTime.UtcNow.AddSeconds(30);
        string path=eventPrefix+".like.result";
        while(DateTime.UtcNow<deadline){
            lifetime.Token.ThrowIfCancellationRequested();
            // The failure file is checked before the result file, so a failure wins when both
            // exist. Blank failure text falls back to a generic message.
            if(File.Exists(eventPrefix+".like.failed")){string failed=File.ReadAllText(eventPrefix+".like.failed",Encoding.UTF8).Trim();throw new InvalidOperationException(string.IsNullOrWhiteSpace(failed)?"Quicker 点赞桥接失败。":failed);}
            if(File.Exists(path)){
                // An IOException or ArgumentException while reading counts as not ready yet and is
                // retried on the next poll. The InvalidOperationException thrown below is not
                // caught and ends the wait.
                try{
                    var reply=ReadObject(path,1048576);
                    string rtn=StringValue(reply,"rtn",""),message=StringValue(reply,"message","");
                    // LikeAvailable is updated from the reply before rtn is judged, so even an
                    // error reply can change it.
                    if(reply.ContainsKey("supported"))LikeAvailable=BooleanValue(reply,"supported",false);
                    if(rtn=="OK")return string.IsNullOrWhiteSpace(message)?"点赞已确认成功。":message;
                    // OK, HIDDEN and rtn values starting with SENT or UNKNOWN return a message.
                    // Any other rtn throws.
                    if(rtn.StartsWith("SENT",StringComparison.Ordinal))return string.IsNullOrWhiteSpace(message)?"点赞请求已提交，尚未确认成功，请以 Quicker 原生提示为准。":message;
                    if(rtn.StartsWith("UNKNOWN",StringComparison.Ordinal))return string.IsNullOrWhiteSpace(message)?"点赞结果不明，入口保持隐藏，不会自动重试。":message;
                    if(rtn=="HIDDEN")return string.IsNullOrWhiteSpace(message)?"点赞入口已关闭，本次未重复发送。":message;
                    // For an unrecognised rtn, the message falls back to the rtn text itself, then
                    // to a generic text.
                    if(string.IsNullOrWhiteSpace(message))message=rtn.Length>0?rtn:"Quicker 没有返回可核对的点赞业务结果，入口保持隐藏，不会重试。";
                    throw new InvalidOperationException(message);
                }catch(IOException){}catch(ArgumentException){}
            }
            await Task.Delay(200,lifetime.Token).ConfigureAwait(false);
        }
        throw new TimeoutException("未收到 Quicker 点赞结果，入口已永久隐藏，不会重复发送。");
    }

    /// <summary>
    /// Errors, cancellation and problems after the commit are reported through the returned result
    /// rather than thrown.
    /// </summary>
    public Task<QuickPageOverwriteResult> OverwritePageSequenceAsync(string target,List<QuickPageRef> copied,List<QuickPageSourceStamp> stamps,string sourcePassword,IProgress<QuickProgress> progress,CancellationToken cancellation){
        return Task.Run(async()=>{
        var result=new QuickPageOverwriteResult();result.Result.Operation="pageOverwrite";result.Result.InputPaths.Add(target);result.Result.UnfinishedInputs.Add(target);result.Result.IsAggregate=true;
        bool locked=false,previewLocked=false,committed=false;
        string tmp=null,scratch=null,source=null,opDir=null;
        // Either the caller's token or session shutdown cancels every wait and step.
        var linked=CancellationTokenSource.CreateLinkedTokenSource(cancellation,lifetime.Token);
        try{
            // executionGate is taken before previewGate and both are released in reverse order in
            // finally. The flags record which gates were acquired.
            await executionGate.WaitAsync(linked.Token).ConfigureAwait(false);locked=true;
            await previewGate.WaitAsync(linked.Token).ConfigureAwait(false);previewLocked=true;
            linked.Token.ThrowIfCancellationRequested();
            if(Kind(target)!="pdf"||!File.Exists(target))throw new IOException("当前 PDF 已缺失，未覆盖文件。");
            // Read-only files and reparse points are refused rather than replaced.
            var attrs=File.GetAttributes(target);if((attrs&(FileAttributes.ReadOnly|FileAttributes.ReparsePoint))!=0)throw new IOException("当前 PDF 为只读文件或链接，未覆盖；请另存为普通可写 PDF。");
            var stamp=stamps.FirstOrDefault(s=>string.Equals(s.Path,target,StringComparison.OrdinalIgnoreCase));if(stamp==null)throw new InvalidDataException("缺少当前 PDF 的来源校验记录，未覆盖。");
            var sourceHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Each stamp is validated before and after hashing, so a change during hashing is
            // caught. These hashes are the baseline for every later check.
            foreach(var s in stamps){linked.Token.ThrowIfCancellationRequested();ValidateOverwriteStamp(s);sourceHashes[s.Path]=PageFileHash(s.Path);ValidateOverwriteStamp(s);}
            scratch=CreateTaskDirectory("page-source");source=Path.Combine(scratch,"source.pdf");
            CopyPageFile(target,source,linked.Token);
            // Hashing the copy again catches a change between the first hash and the copy.
            if(PageFileHash(source)!=sourceHashes[target])throw new IOException("原文件在准备过程中发生变化，未覆盖。");
            // Pages taken from the target are redirected to the snapshot, so the engine never
            // reads the file being replaced. This changes the caller's list.
            foreach(var p in copied)if(string.Equals(p.Path,target,StringComparison.OrdinalIgnoreCase))p.Path=source;
            var order=copied.Select(p=>(object)new Dictionary<string,object>{{"path",p.Path},{"page",p.Page},{"rotation",p.Rotation},{"paper",p.Paper??""},{"password",p.Password??""}}).ToList();
            var args=new Dictionary<string,object>{{"paths",copied.Select(p=>p.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()},{"pageOrder",order}};
            opDir=CreateTaskDirectory("operation");var ctx=Context(opDir,linked.Token,(p,m)=>Report(progress,p,m),null,m=>{if(!result.Result.Warnings.Contains(m))result.Result.Warnings.Add(m);});
            string prepared=Engine(ctx,SnapshotSettings()).PreparePageSequenceOverwrite(args,source,sourcePassword??"",ctx);
            string parent=Path.GetDirectoryName(target);
            // The temp file sits in the target's own folder so File.Replace stays on the same
            // volume.
            tmp=Path.Combine(parent,"."+Path.GetFileNameWithoutExtension(target)+".pdfworkbench-"+Guid.NewGuid().ToString("N")+".tmp.pdf");
            CopyPageFile(prepared,tmp,linked.Token);
            // Validation expects exactly copied.Count pages in the temp file.
            Engine(ctx,null).ValidatePageOverwrite(tmp,source,sourcePassword??"",copied.Count,ctx);
            foreach(var s in stamps){linked.Token.ThrowIfCancellationRequested();ValidateOverwriteStamp(s);if(PageFileHash(s.Path)!=sourceHashes[s.Path])throw new IOException("来源 PDF 在处理过程中发生变化，未覆盖："+Path.GetFileName(s.Path));}
            // Sharing only Read and Delete lets readers and the replace proceed while blocking
            // writers between the final hash and the swap.
            using(var fs=new FileStream(target,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
                string after;using(var sha=SHA256.Create())after=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","");ValidateOverwriteStamp(stamp);if(after!=sourceHashes[target])throw new IOException("当前 PDF 在提交前发生变化，未覆盖。");
                linked.Token.ThrowIfCancellationRequested();
                // Clearing tmp stops finally from deleting the file that has become the target.
                File.Replace(tmp,target,null);committed=true;tmp=null;
            }
            var outInfo=new FileInfo(target);var snapInfo=new FileInfo(source);
            result.SourceLength=outInfo.Length;result.SourceWriteUtc=outInfo.LastWriteTimeUtc;result.SnapshotPath=source;result.SnapshotLength=snapInfo.Length;result.SnapshotWriteUtc=snapInfo.LastWriteTimeUtc;
            // Ownership of the scratch folder, which holds the returned snapshot, passes to
            // pageSourceSnapshots. Nulling scratch keeps finally from deleting it.
            lock(pageSnapshotGate)pageSourceSnapshots.Add(scratch);scratch=null;
            lock(gate){var f=files.FirstOrDefault(x=>string.Equals(x.Path,target,StringComparison.OrdinalIgnoreCase));if(f!=null){f.Size=result.SourceLength;f.Pages=copied.Count;f.Error="";f.PasswordRequired=false;}readableResults.Add(target);}
            result.Result.Outputs.Add(Output(target,false,"overwritten"));result.Result.UnfinishedInputs.Clear();Report(progress,100,"当前 PDF 已覆盖");
        }catch(OperationCanceledException){if(!committed)result.Result.Cancelled=true;}
        catch(Exception ex){result.Result.Error=committed?"PDF 已完成覆盖，但后续状态更新未完成，请重新加载当前文档："+ex.GetBaseException().Message:"未覆盖原文件："+ex.GetBaseException().Message;if(!committed)result.Result.FailedInputs.Add(target);}
        finally{if(tmp!=null)try{File.Delete(tmp);}catch(IOException){}catch(UnauthorizedAccessException){}if(scratch!=null&&!committed)DeleteScratch(scratch,"page-source-");if(opDir!=null)DeleteScratch(opDir,"operation-");if(previewLocked)previewGate.Release();if(locked)executionGate.Release();linked.Dispose();}
        return result;
        });
    }
}

}
