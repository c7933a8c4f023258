/*
 * Runs the scan-correction preview inside the quick window. Each page draft in scanPages, keyed by
 * path, holds normalized corners, a Revision counter and cached original, effect and mask bitmaps.
 * A tool change writes into scanArguments, bumps every page's Revision, drops cached renders and
 * restarts scanRenderTimer. Effect output counts as current only while a page's EffectRevision
 * equals its Revision. The scanUpdatingTools flag stops change handlers from reacting while
 * controls are set from code. Export gathers confirmed corners and source signatures, and ending
 * the mode saves stable settings into the operation's draft before clearing all scan state.
 */
using System;using System.Collections.Generic;using System.Text;using System.Linq;using System.Threading.Tasks;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;
namespace PdfWorkbench{
public sealed partial class QuickWindow:Window
{
 void ShowScanDraft(ScanPageDraft page)
 {
  // The original bitmap is loaded on first display. The effect and mask files are read from disk
  // only when they belong to the current Revision.
  if(page==null)return;
  if(page.Original==null)page.Original=LoadScanBitmap(page.OriginalPath);
  if(previewEffectMode&&page.Effect==null&&page.EffectRevision==page.Revision&&!string.IsNullOrWhiteSpace(page.EffectPath))
  {
   // If the recorded effect file has gone, the path is dropped and EffectRevision is set to -1, so
   // the page no longer matches its Revision and is treated as stale.
   if(!string.IsNullOrWhiteSpace(page.EffectPath)&&System.IO.File.Exists(QuickSession.IoPath(page.EffectPath)))page.Effect=LoadScanBitmap(page.EffectPath);
   else{page.EffectPath=null;page.EffectRevision=-1;}
  }
  if(scanMaskMode&&page.Mask==null&&page.EffectRevision==page.Revision&&!string.IsNullOrWhiteSpace(page.MaskPath)&&System.IO.File.Exists(QuickSession.IoPath(page.MaskPath)))page.Mask=LoadScanBitmap(page.MaskPath);
  // Mask mode takes priority over effect mode, and effect mode over the original.
  previewImage.Source=scanMaskMode?page.Mask:(previewEffectMode?page.Effect:page.Original); previewMessage.Visibility=Visibility.Collapsed;
  // In original view the status follows the page: manual corners first, then a method containing
  // "full", then detected corners, and otherwise a full-image fallback.
  if(!previewEffectMode)scanStatus.Text=page.ManuallyAdjusted?"手动四角 · 可继续拖动微调，再点“效果”查看。":(page.CornerMethod??"").IndexOf("full",StringComparison.OrdinalIgnoreCase)>=0?"保留完整图片 · 可拖动四角圈出需要的范围。":page.Detected?ScanDetectionLabel(page.CornerMethod)+" · 拖动四角微调边缘，再点“效果”查看。":"未可靠识别纸张，已保留全图；可拖动四角圈出文档。";
  else scanStatus.Text=page.EffectRevision==page.Revision?"当前增强效果 · 尚未导出":"正在更新增强效果…";
  // Pages that need review override the text chosen above until they are confirmed. Mask mode,
  // handled next, overrides both.
  if(page.RequiresReview&&!page.ReviewConfirmed)scanStatus.Text=previewEffectMode?"待确认的四角效果 · 请核对原件边缘后确认本页":"建议四角 · 待确认；请拖动微调或选择“全图”，再确认本页。";
  else if(page.RequiresReview&&!previewEffectMode)scanStatus.Text="本页边缘已确认；可继续微调四角或切换效果预览。";
  if(scanMaskMode)
  {
   scanStatus.Text=page.EffectRevision==page.Revision?"清理蒙版 · 红色为将清除区域；点“原件”或“效果”返回":"正在更新清理蒙版…";
   // The mask is up to date but nothing was produced, so the message panel explains the empty
   // preview.
   if(page.EffectRevision==page.Revision&&page.Mask==null){previewMessage.Text="本页未生成可显示的清理蒙版，可切换原件或效果继续。";previewMessage.Visibility=Visibility.Visible;}
  }
  scanStatus.ToolTip=page.DetectionReason;RefreshScanWarnings(page);RedrawScanOverlay();
 }
 void ScanToolsChanged()
 {
  // Labels are refreshed even when the rest is skipped, so slider readouts follow values set from
  // code.
  UpdateScanAdjustmentLabels();
  // Returns while scanUpdatingTools is set, so setting controls from code does not write back into
  // scanArguments or invalidate renders.
  if (scanUpdatingTools||!scanCorrectionActive||scanArguments==null||scanColor.SelectedItem==null) return;
  // Any manual change moves the arguments to the "custom" style, whatever preset they came from.
  scanArguments["colorMode"]=ChoiceValue(scanColor);scanArguments["strength"]=(int)scanStrength.Value;scanArguments["denoise"]=ChoiceValue(scanDenoise);scanArguments["shadowMode"]=ChoiceValue(scanShadow);scanArguments["creaseMode"]=ChoiceValue(scanCrease);scanArguments["dewarpMode"]=ChoiceValue(scanDewarp);scanArguments["finishMode"]=ChoiceValue(scanFinish);scanArguments["adaptiveMode"]=ChoiceValue(scanAdaptive);scanArguments["borderMode"]=ChoiceValue(scanBorder);scanArguments["borderWidth"]=scanBorderWidth.Value;scanArguments["brightness"]=(int)scanBrightness.Value;scanArguments["contrast"]=(int)scanContrast.Value;scanArguments["detectMode"]=ChoiceValue(scanDetection);scanArguments["scanStyle"]="custom";
  // The guard stops the style combo's own change handler from running again while it is switched
  // to "custom".
  scanUpdatingTools=true;try{SetScanChoice(scanStyle,"custom");}finally{scanUpdatingTools=false;}scanStyle.ToolTip=ScanStyles.Description("custom");InvalidateScanEffects();
 }
 /// <summary>
 /// Only fixed styles rewrite the arguments. Choosing a non-fixed style just marks the arguments as
 /// custom and keeps the current values.
 /// </summary>
 void ScanPresetChanged(){if(scanUpdatingTools||!scanCorrectionActive||scanArguments==null)return;var style=ChoiceValue(scanStyle); if(ScanStyles.IsFixed(style))ApplyScanPreviewPreset(style);else {scanArguments["scanStyle"]="custom";scanStyle.ToolTip=ScanStyles.Description("custom");}}
 void ApplyScanPreviewPreset(string style)
 {
  // Order matters: the preset fills scanArguments first, the controls are then synced from it, and
  // only then are renders invalidated.
  ScanStyles.Apply(scanArguments,style);UpdateScanToolsFromArguments();InvalidateScanEffects();
 }
 void UpdateScanToolsFromArguments()
 {
  scanUpdatingTools=true;try
  {
   // Each call supplies a fallback used when the key is absent. A saved paper value with no
   // matching item gets an extra item first, so SetScanChoice has something to select. The paper
   // picker is shown only for the scanEnhancePdf operation.
   SetScanChoice(scanStyle,ScanStyles.String(scanArguments,"scanStyle","natural"));SetScanChoice(scanColor,ScanStyles.String(scanArguments,"colorMode","color"));SetScanChoice(scanDenoise,ScanStyles.String(scanArguments,"denoise","light"));SetScanChoice(scanShadow,ScanStyles.String(scanArguments,"shadowMode","model"));SetScanChoice(scanCrease,ScanStyles.String(scanArguments,"creaseMode","off"));SetScanChoice(scanFinish,ScanStyles.String(scanArguments,"finishMode","gentle"));SetScanChoice(scanDewarp,ScanStyles.String(scanArguments,"dewarpMode","auto"));SetScanChoice(scanDetection,ScanStyles.String(scanArguments,"detectMode","auto"));SetScanChoice(scanAdaptive,ScanStyles.String(scanArguments,"adaptiveMode","off"));SetScanChoice(scanBorder,ScanStyles.String(scanArguments,"borderMode","off"));scanBorderWidth.Value=ScanStyles.Decimal(scanArguments,"borderWidth",3,.5,3);var paper=ScanStyles.String(scanArguments,"paper","A4");if(!scanPdfPaper.Items.Cast<ComboBoxItem>().Any(item=>String.Equals(Convert.ToString(item.Tag),paper,StringComparison.OrdinalIgnoreCase)))scanPdfPaper.Items.Add(new ComboBoxItem{Content="PDF："+paper+"（已保存）",Tag=paper});SetScanChoice(scanPdfPaper,paper);scanPdfPaper.Visibility=scanOperation!=null&&scanOperation.Key=="scanEnhancePdf"?Visibility.Visible:Visibility.Collapsed;
   // Passes 90, 0 and 100 for strength and 0, -30 and 30 for brightness and contrast, as the
   // fallback and bounds.
   scanStrength.Value=ScanStyles.Number(scanArguments,"strength",90,0,100);scanBrightness.Value=ScanStyles.Number(scanArguments,"brightness",0,-30,30);scanContrast.Value=ScanStyles.Number(scanArguments,"contrast",0,-30,30);scanStyle.ToolTip=ScanStyles.Description(ScanStyles.String(scanArguments,"scanStyle","natural"));UpdateScanAdjustmentLabels();
  }
  finally{scanUpdatingTools=false;}RefreshScanWarnings(CurrentScanPage());
 }
 /// <summary>
 /// Every control is null-checked, since this can run before all controls exist.
 /// </summary>
 void UpdateScanAdjustmentLabels()
 {
  if (scanStrengthLabel!=null&&scanStrength!=null)scanStrengthLabel.Text="增强基准 "+((int)scanStrength.Value).ToString();
  if (scanBrightnessLabel!=null&&scanBrightness!=null)scanBrightnessLabel.Text="亮度 "+((int)scanBrightness.Value).ToString();
  if (scanContrastLabel!=null&&scanContrast!=null)scanContrastLabel.Text="对比 "+((int)scanContrast.Value).ToString();
  // Invariant "0.#" formatting shows 2.5 as "2.5%" and 3 as "3%".
  if (scanBorderWidthLabel!=null&&scanBorderWidth!=null)scanBorderWidthLabel.Text="外沿 "+scanBorderWidth.Value.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture)+"%";
  // The crease choice is shown only when the shadow mode is "preserve". The border width panel is
  // hidden while the border mode is "off".
  if (scanCrease!=null&&scanShadow!=null)scanCrease.Visibility=ChoiceValue(scanShadow)=="preserve"?Visibility.Visible:Visibility.Collapsed;
  if (scanBorderWidthPanel!=null&&scanBorder!=null)scanBorderWidthPanel.Visibility=ChoiceValue(scanBorder)=="off"?Visibility.Collapsed:Visibility.Visible;
 }
 void InvalidateScanEffects()
 {
  // Bumping Revision on every page makes any render still running for old settings fail the
  // EffectRevision check. Mask mode is left when the border mode is off, because the mask preview
  // needs a border mode. The render is cancelled and then rescheduled, so only the latest settings
  // render.
  foreach(var page in scanPages.Values){page.Revision++;page.Effect=null;page.EffectPath=null;page.Mask=null;page.MaskPath=null;page.EffectWarnings=new string[0];page.ProcessingNotes=new string[0];}if(scanMaskMode&&ScanStyles.String(scanArguments,"borderMode","off")=="off")scanMaskMode=false;CancelScanRender();if(previewEffectMode){previewImage.Source=null;scanStatus.Text="参数已修改，正在更新效果…";} RefreshScanWarnings(CurrentScanPage());RefreshScanPreviewControls();ScheduleScanRender();
 }
 void RefreshScanWarnings(ScanPageDraft page)
 {
  // Builds the warning text in this order: the global style warning, then detection warnings
  // unless a page needing review is confirmed, then a pending-review notice, then effect warnings
  // only when the effect is current. Blank and duplicate lines are removed. Processing notes are
  // likewise shown only for a current effect.
  if(scanWarning==null)return;var warnings=new List<string>();var global=ScanStyles.Warning(scanArguments);if(global.Length>0)warnings.Add(global);if(page!=null){if(!page.ReviewConfirmed||!page.RequiresReview)warnings.AddRange(page.DetectionWarnings??new string[0]);if(page.RequiresReview&&!page.ReviewConfirmed)warnings.Add("这是一组建议四角，尚未确认；导出前会逐张检查，不会直接按不确定边缘裁切。");if(page.EffectRevision==page.Revision)warnings.AddRange(page.EffectWarnings??new string[0]);}scanWarning.Text=String.Join("\n",warnings.Where(value=>!String.IsNullOrWhiteSpace(value)).Distinct().ToArray());scanWarning.Visibility=scanWarning.Text.Length>0?Visibility.Visible:Visibility.Collapsed;if(scanProcessingNote!=null){scanProcessingNote.Text=page!=null&&page.EffectRevision==page.Revision?String.Join("\n",(page.ProcessingNotes??new string[0]).Where(value=>!String.IsNullOrWhiteSpace(value)).Distinct().ToArray()):"";scanProcessingNote.Visibility=scanProcessingNote.Text.Length>0?Visibility.Visible:Visibility.Collapsed;}
 }
 static string ScanDetectionLabel(string method)
 {
  // Matching is case-insensitive, and the checks are ordered, so a method such as "model-full" is
  // labelled as the full image.
  var value=(method??"").ToLowerInvariant();
  if(value.Contains("full"))return"保留完整图片";
  if(value.Contains("classic")||value.Contains("contour")||value.Contains("traditional"))return"传统边缘定位";
  if(value.Contains("model")||value.Contains("lc100")||value.Contains("docaligner"))return"智能边缘定位";
  if(value.Contains("manual"))return"手动四角";
  return"已识别边缘";
 }
 void MoveScanCorner(ScanPageDraft page,int corner,double dx,double dy)
 {
  // Works on a copy, so a rejected move leaves page.Corners untouched. Coordinates are clamped to
  // 0..1; for example 0.98 + 0.05 becomes 1.
  var moved=CopyScanCorners(page.Corners);moved[corner][0]=Math.Max(0,Math.Min(1,moved[corner][0]+dx));moved[corner][1]=Math.Max(0,Math.Min(1,moved[corner][1]+dy));
  // A drag un-confirms a page that requires review (ReviewConfirmed becomes false). Bumping
  // Revision and clearing effect and mask make older renders stale.
  if(!ValidScanCorners(moved)){scanStatus.Text="四角需保持围成凸四边形，不能交叉或重叠。";return;}CancelScanRender();page.Corners=moved;page.ManuallyAdjusted=true;page.ReviewConfirmed=!page.RequiresReview;page.Revision++;page.Effect=null;page.EffectPath=null;page.Mask=null;page.MaskPath=null;page.ProcessingNotes=new string[0];RedrawScanOverlay();scanStatus.Text="四角已调整；点击“效果”查看，源图片保持不变。";RefreshScanPreviewControls();RefreshScanWarnings(page);
 }
 void SetScanCorners(double[][] corners,bool manual=true)
 {
  // Ignored while busy or loading, or when the corners fail validation.
  var page=CurrentScanPage();if(page==null||busy||scanLoading||!ValidScanCorners(corners))return;
  // An explicit manual set counts as confirmation. A non-manual set, such as automatic corners,
  // confirms only pages that need no review. The view returns to the original, and a fresh render
  // is scheduled.
  page.Corners=CopyScanCorners(corners);page.ManuallyAdjusted=manual;page.ReviewConfirmed=manual||!page.RequiresReview;page.Revision++;page.Effect=null;page.EffectPath=null;page.Mask=null;page.MaskPath=null;page.ProcessingNotes=new string[0];previewEffectMode=false;scanMaskMode=false;CancelScanRender();ShowScanDraft(page);RefreshScanPreviewControls();ScheduleScanRender();
 }
 /// <summary>
 /// Stopping before starting restarts the interval, so a burst of changes leads to a single render
 /// after the last one.
 /// </summary>
 void ScheduleScanRender(){if(scanRenderTimer==null||!scanCorrectionActive)return;scanRenderTimer.Stop();scanRenderTimer.Start();}
 Rect ScanImageRect(ScanPageDraft page)
 {
  // Returns Rect.Empty when there is no page, no size or no laid-out area. Callers treat that as
  // nothing to draw.
  if(page==null||scanImageArea==null||page.Width<1||page.Height<1||scanImageArea.ActualWidth<=0||scanImageArea.ActualHeight<=0)return Rect.Empty;
  // Fits the image uniformly and centres it. For an 800×600 area and a 2000×1000 page, scale =
  // min(0.4, 0.6) = 0.4, giving 800×400 at (0, 100).
  double scale=Math.Min(scanImageArea.ActualWidth/page.Width,scanImageArea.ActualHeight/page.Height),width=page.Width*scale,height=page.Height*scale;return new Rect((scanImageArea.ActualWidth-width)/2,(scanImageArea.ActualHeight-height)/2,width,height);
 }
 void RedrawScanOverlay()
 {
  if(scanOverlay==null)return;var page=CurrentScanPage();var rect=ScanImageRect(page);bool show=CanEditScanPage(page)&&!rect.IsEmpty;scanOverlay.Visibility=show?Visibility.Visible:Visibility.Collapsed;if(!show)return;
  // Normalized corners are mapped into the fitted rect, and each handle is centred on its point.
  var points=new PointCollection();for(int i=0;i<4;i++){Point p=new Point(rect.Left+page.Corners[i][0]*rect.Width,rect.Top+page.Corners[i][1]*rect.Height);points.Add(p);Canvas.SetLeft(scanHandles[i],p.X-scanHandles[i].Width/2);Canvas.SetTop(scanHandles[i],p.Y-scanHandles[i].Height/2);}scanPolygon.Points=points;
  // The shaded outside area is the image rect minus the corner polygon. The polygon geometry is
  // frozen before use.
  var geometry=new StreamGeometry();using(var context=geometry.Open()){context.BeginFigure(points[0],true,true);context.PolyLineTo(points.Skip(1).ToList(),true,true);}geometry.Freeze();scanOutside.Data=new CombinedGeometry(GeometryCombineMode.Exclude,new RectangleGeometry(rect),geometry);
 }
 void RefreshScanPreviewControls()
 {
  if(!scanCorrectionActive||scanTools==null)return;SetScanToolsVisible(true);var page=CurrentScanPage();bool ready=page!=null&&!scanLoading&&!busy;
  // The Original button is highlighted when effect mode is off. The Result button is highlighted
  // only in effect mode without the mask.
  if(effectOriginalButton!=null){effectOriginalButton.IsEnabled=!busy;effectOriginalButton.Visibility=Visibility.Visible;effectOriginalButton.Style=(Style)FindResource(previewEffectMode?"Q.ToolButton":"Q.OperationSelected");}
  if(effectResultButton!=null){effectResultButton.IsEnabled=ready;effectResultButton.Visibility=Visibility.Visible;effectResultButton.Style=(Style)FindResource(previewEffectMode&&!scanMaskMode?"Q.OperationSelected":"Q.ToolButton");}
  // The mask preview is available only when a border mode is set.
  scanMaskPreview.IsEnabled=ready&&ScanStyles.String(scanArguments,"borderMode","off")!="off";scanMaskPreview.Style=(Style)FindResource(scanMaskMode?"Q.OperationSelected":"Q.ToolButton");
  // Controls belonging to other preview modes are hidden while scan correction is active.
  if(effectState!=null)effectState.Visibility=Visibility.Collapsed;if(parameterEffectButton!=null)parameterEffectButton.Visibility=Visibility.Collapsed;if(markdownFilePreviewStart!=null)markdownFilePreviewStart.Visibility=Visibility.Collapsed;if(usePreviewPage!=null){usePreviewPage.Visibility=Visibility.Collapsed;usePreviewPage.IsEnabled=false;}
  // While pages still await review, Export drops its primary style and a Confirm button appears.
  // The label changes to a check-first wording when some paths have no draft yet, and adds the
  // page count (when above one) and the pending-review count.
  previousPage.IsEnabled=!busy&&previewPage>1;nextPage.IsEnabled=!busy&&previewPage<scanPaths.Count;previewPageBox.IsEnabled=!busy&&scanPaths.Count>0;scanRedetect.IsEnabled=!busy&&!scanLoading&&scanCurrentPath!=null;scanFullImage.IsEnabled=scanRestore.IsEnabled=ready;bool reviewNeeded=ready&&page.RequiresReview&&!page.ReviewConfirmed;scanConfirmCorners.Visibility=reviewNeeded?Visibility.Visible:Visibility.Collapsed;scanConfirmCorners.IsEnabled=ready;scanExport.Style=(Style)FindResource(reviewNeeded?"Q.ToolButton":"Q.PrimaryButton");foreach(var control in new Control[]{scanStyle,scanColor,scanDenoise,scanShadow,scanCrease,scanDewarp,scanFinish,scanDetection,scanPdfPaper,scanAdaptive,scanBorder,scanBorderWidth,scanStrength,scanBrightness,scanContrast,scanResetStyle})if(control!=null)control.IsEnabled=!busy&&!scanLoading;scanExport.IsEnabled=!busy&&!scanLoading&&scanPaths.Count>0&&page!=null;int unloaded=scanPaths.Count(path=>!scanPages.ContainsKey(path));int pending=scanPages.Values.Count(item=>item.RequiresReview&&!item.ReviewConfirmed);scanExport.Content=(unloaded>0?"检查并导出":scanOperation!=null&&scanOperation.Key=="scanEnhancePdf"?"导出增强 PDF":"导出增强图片")+(scanPaths.Count>1?" · "+scanPaths.Count:"")+(pending>0?" · 待确认 "+pending:"");scanStop.Visibility=scanLoading||scanRendering?Visibility.Visible:Visibility.Collapsed;scanStop.IsEnabled=!busy;scanExit.IsEnabled=!busy;RedrawScanOverlay();
 }
 Dictionary<string,object> BuildScanExportArguments(Dictionary<string,object> baseArgs)
 {
  // Only drafts whose path is still in scanPaths (compared case-insensitively) are exported, and
  // any unconfirmed suggested corners abort the export with an exception. Paths without a loaded
  // draft add no entry.
  var args=new Dictionary<string,object>(baseArgs??new Dictionary<string,object>());var corners=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);var signatures=new Dictionary<string,object>(StringComparer.OrdinalIgnoreCase);foreach(var entry in scanPages.Where(item=>scanPaths.Contains(item.Key,StringComparer.OrdinalIgnoreCase))){if(entry.Value.RequiresReview&&!entry.Value.ReviewConfirmed)throw new InvalidOperationException("请先确认本批图片的建议四角。");corners[entry.Key]=CopyScanCorners(entry.Value.Corners);signatures[entry.Key]=entry.Value.SourceSignature;}
  // maxEdge is removed from the copied arguments before they are returned.
  args["scanCornersByPath"]=corners;args["scanSourceSignaturesByPath"]=signatures;args["scanManualConfirmed"]=true;args.Remove("maxEdge");return args;
 }
 /// <summary>
 /// The status text depends on whether a page was already open: stopping before any page loaded
 /// points back to re-entering the feature.
 /// </summary>
 void StopScanPreviewWork(){CancelScanLoad();CancelScanRender();scanLoading=scanRendering=false;if(scanStatus!=null)scanStatus.Text=scanCurrentPath==null?"已停止读取，可重新进入本功能继续。":"已停止预览，已有四角修正已保留；可点“重识别”或“效果”继续。";RefreshScanPreviewControls();}
 /// <summary>
 /// Incrementing scanLoadVersion lets a load that finishes late see it is outdated. The token is
 /// cancelled, disposed and cleared so it is not used twice.
 /// </summary>
 void CancelScanLoad(){scanLoadVersion++;if(scanLoadCancellation!=null){scanLoadCancellation.Cancel();scanLoadCancellation.Dispose();scanLoadCancellation=null;}}
 /// <summary>
 /// Incrementing scanRenderVersion, together with stopping the debounce timer, keeps both a running
 /// render and a pending one from applying results.
 /// </summary>
 void CancelScanRender(){scanRenderVersion++;if(scanRenderTimer!=null)scanRenderTimer.Stop();if(scanRenderCancellation!=null){scanRenderCancellation.Cancel();scanRenderCancellation.Dispose();scanRenderCancellation=null;}scanRendering=false;}
 void EndScanCorrection()
 {
  // Before teardown, the stable preset arguments and any output choice are merged into the
  // operation's saved draft, so the settings are there next time.
  if(scanCorrectionActive&&scanOperation!=null&&scanArguments!=null){var draft=drafts.ContainsKey(DraftKey(scanOperation))?drafts[DraftKey(scanOperation)]:new ParameterDraft();foreach(var entry in StablePresetArguments(scanOperation.Key,scanArguments))draft.Values[entry.Key]=entry.Value;if(scanArguments.TryGetValue(WorkbenchOutputKey,out var outputChoice))draft.Values[WorkbenchOutputKey]=outputChoice;drafts[DraftKey(scanOperation)]=draft;}
  // Cancellation runs before the collections are cleared, so background work does not find its
  // pages gone.
  scanCorrectionActive=false;CancelScanLoad();CancelScanRender();scanLoading=false;scanPages.Clear();scanPaths.Clear();scanCurrentPath=null;scanArguments=null;scanOperation=null;if(scanOverlay!=null)scanOverlay.Visibility=Visibility.Collapsed;SetScanToolsVisible(false);previewEffectMode=false;scanMaskMode=false;
 }
 bool IsScanPreviewToolElement(DependencyObject source)
 {
  // Walks up the visual tree and returns true inside scanTools. The search stops at previewBorder,
  // so elements outside the preview never match.
  for(var item=source;item!=null;item=System.Windows.Media.VisualTreeHelper.GetParent(item)){if(ReferenceEquals(item,scanTools))return true;if(ReferenceEquals(item,previewBorder))break;}return false;
 }
 static System.Windows.Media.Imaging.BitmapSource LoadScanBitmap(string path)
 {
  // OnLoad caching reads the whole file before the stream closes, which leaves the file free.
  // Freezing makes the bitmap usable from other threads.
  if(String.IsNullOrWhiteSpace(path)||!System.IO.File.Exists(QuickSession.IoPath(path)))throw new System.IO.FileNotFoundException("扫描预览图未生成，请重试。");using(var stream=new System.IO.FileStream(QuickSession.IoPath(path),System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.Read)){var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;}
 }
 static double[][] FullScanCorners()
 {
  // Corners are normalized to 0..1, in the order top-left, top-right, bottom-right, bottom-left.
  return new[] {new [] {0.0,0.0},new [] {1.0,0.0},new [] {1.0,1.0},new [] {0.0,1.0}};
 }
 static double[][] CopyScanCorners(double[][] corners)
 {
  // Clones each point array, so later edits never touch the source. A null list or null point
  // stays null.
  return corners==null?null:corners.Select(point=>point==null?null:(double[])point.Clone()).ToArray();
 }
}
}
