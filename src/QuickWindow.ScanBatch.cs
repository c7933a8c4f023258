/*
 * Runs scan correction over a batch of images: starting a batch expands the chosen inputs into a
 * list of distinct files off the UI thread, then loads one image at a time for edge detection.
 * Both async loaders share a cancellation source and an incrementing load version; after each
 * background step, ScanLoadCurrent drops results that a newer load has superseded. Detected drafts
 * are cached per path in scanPages. The button handlers hand off to other async operations.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench {
    public sealed partial class QuickWindow:Window{
/// <summary>
/// The timer fires only once per scheduling because it stops itself first, and it does no render
/// once correction has ended.
/// </summary>
async void ScanRenderTimerTick(object sender,EventArgs e){scanRenderTimer.Stop();if(!scanCorrectionActive)return;await RenderScanEffectAsync();}
async void RedetectScanPageClick(object sender,RoutedEventArgs e){await ResetScanCornersAsync();}
async void ShowScanMaskClick(object sender,RoutedEventArgs e){await ShowScanMaskAsync();}
async void ConfirmScanCornersClick(object sender,RoutedEventArgs e){await ConfirmScanPageAsync();}
async void ExportScanCorrectionClick(object sender,RoutedEventArgs e){await ExportScanAsync();}
/// <summary>
/// Closing the tool ends correction first, then reloads the ordinary preview from page 1.
/// </summary>
async void CloseScanCorrectionClick(object sender,RoutedEventArgs e){EndScanCorrection();await LoadPreview(1);}
async Task StartScanBatchAsync(Op operation,Dictionary<string,object> arguments,IEnumerable<string> inputs){
            if(busy||closed||operation==null||!IsScanOperation(operation.Key))return;
            if(!EnsureFullPanelForAdvancedAction(false))return;
            StopAutoClose(true);
            // Incrementing previewVersion invalidates any ordinary preview still in flight, and
            // EndScanCorrection clears the previous batch before the new one is marked active.
            HideParameters();CancelPreview();previewVersion++;EndScanCorrection();scanCorrectionActive=true;scanOperation=operation;activeOperation=operation.Key;activeLabel=operation.Label;
            // When arguments is null, the operation's defaults are normalized instead.
            scanArguments=ScanStyles.Normalize(arguments ?? GetOperationDefaults(operation));
            scanArguments.Remove("scanManualConfirmed");          // fresh batches start with no manual borders
            scanArguments.Remove("scanCornersByPath");
            scanArguments.Remove("scanSourceSignaturesByPath");
            scanArguments.Remove("scanSourceSignature");
            BuildScanPreviewTools();SetScanToolsVisible(true);UpdateScanToolsFromArguments();
            // The flag makes LoadScanPreviewAsync return early while the panel opens, since no
            // paths exist yet; finally clears it even if opening throws.
            scanSuspendPreviewLoading=true;
            try{if(!previewOpen)SetPreviewOpen(true,false);}finally{scanSuspendPreviewLoading=false;}
            previewEffectMode=false;scanMaskMode=false;
            // The captured version is compared after each await, so a newer batch or page load
            // makes this one quit silently.
            scanLoadCancellation=new CancellationTokenSource();CancellationToken token=scanLoadCancellation.Token;int version=++scanLoadVersion;scanLoading=true;
            scanStatus.Text="正在读取本批图片…";RefreshScanPreviewControls();
            try{
                // Null inputs fall back to the current selection, and subfolders are searched only
                // when the recursive box is checked.
                var selected=(inputs??SelectedPaths()).ToList();bool includeChildren=recursive!=null&&recursive.IsChecked==true;
                var planningArguments=new Dictionary<string,object>(scanArguments);
                IList<string> files=await Task.Run(()=>session.ExpandScanInputs(selected,includeChildren,token,planningArguments),token);
                if(!ScanLoadCurrent(version,token))return;
                QuickSession.CopyFolderGroupingSnapshot(planningArguments,scanArguments);
                // Duplicates are dropped ignoring case, so "A.jpg" and "a.JPG" give one entry.
                scanPaths=files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // An empty batch throws, and the catch below shows the message as an error status.
                if(scanPaths.Count==0)throw new ArgumentException("请选择需要扫描增强的图片。");
                // LoadScanPreviewAsync increments scanLoadVersion, so the finally below no longer
                // matches; the flag must therefore be cleared here.
                scanLoading=false;await LoadScanPreviewAsync(1);
            }catch(OperationCanceledException){}
            catch(Exception exception){if(ScanLoadCurrent(version,token)){scanStatus.Text=exception.GetBaseException().Message;scanStatus.SetResourceReference(TextBlock.ForegroundProperty,"Q.Error");previewImage.Source=null;}}
            finally{if(version==scanLoadVersion){scanLoading=false;RefreshScanPreviewControls();}}
        }
async Task LoadScanPreviewAsync(int imageNumber){
            if(!scanCorrectionActive||closed||!previewOpen||scanSuspendPreviewLoading||scanPaths.Count==0)return;
            CancelScanLoad();CancelScanRender();scanLoading=false;int version=++scanLoadVersion;
            // The page is clamped to the batch, e.g. 0 becomes 1 and 7 becomes 5 for five paths.
            imageNumber=Math.Min(Math.Max(1,imageNumber),scanPaths.Count);
            string path=scanPaths[imageNumber-1];scanCurrentPath=path;
            // Only the current image keeps its bitmaps, while other drafts keep their corners but
            // release their images.
            foreach(ScanPageDraft other in scanPages.Values){if(!string.Equals(other.Path,path,StringComparison.OrdinalIgnoreCase)){other.Original=null;other.Effect=null;other.Mask=null;}}
            previewPage=imageNumber;previewTotal=scanPaths.Count;previewPageBox.Text=imageNumber.ToString();previewPageLabel.Text=" / "+scanPaths.Count;
            previewPath=path;focusedPath=path;previewTitle.Text="扫描修正 · "+System.IO.Path.GetFileName(path);previewTitle.ToolTip=path;
            scanStatus.SetResourceReference(TextBlock.ForegroundProperty,"Q.Muted");previewMessage.Visibility=Visibility.Collapsed;
            ScanPageDraft draft;
            // A cached draft is shown without detecting again, and its effect is rendered again
            // only when EffectRevision lags Revision.
            if(scanPages.TryGetValue(path,out draft)){
                ShowScanDraft(draft);RefreshScanPreviewControls();
                // In effect mode the render is awaited at once; otherwise it is deferred through
                // the timer.
                if(draft.EffectRevision!=draft.Revision){if(previewEffectMode)await RenderScanEffectAsync();else ScheduleScanRender();}
                return;
            }
            scanLoadCancellation=new CancellationTokenSource();CancellationToken token=scanLoadCancellation.Token;scanLoading=true;
            previewImage.Source=null;RedrawScanOverlay();scanStatus.Text="正在识别图片边缘…";RefreshScanPreviewControls();
            try{
                ScanPreviewResult result=await session.ScanDetectAsync(path,scanArguments,token,ScanProgress(version));
                if(!ScanLoadCurrent(version,token))return;
                // A missing result, zero size or invalid corners are reported as an error asking
                // for detection to be retried.
                if(result==null||result.Width<1||result.Height<1||!ValidScanCorners(result.Corners))throw new InvalidDataException("未取得有效的图片边缘，请重试识别。");
                ScanPageDraft detected=CreateScanDraft(path,result,true);scanPages[path]=detected;scanLoading=false;
                ShowScanDraft(detected);RefreshScanPreviewControls();
                if(previewEffectMode)await RenderScanEffectAsync();else ScheduleScanRender();
            }catch(OperationCanceledException){}
            catch(Exception exception){if(ScanLoadCurrent(version,token)){scanStatus.Text=exception.GetBaseException().Message;scanStatus.SetResourceReference(TextBlock.ForegroundProperty,"Q.Error");previewImage.Source=null;RedrawScanOverlay();}}
            finally{if(version==scanLoadVersion){scanLoading=false;RefreshScanPreviewControls();}}
        }
}
}
