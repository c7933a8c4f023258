/*
 * Builds a debounced, cancellable estimate of how the selected pages of a PDF split into long
 * images, and shows it in a status text block. Parameter edits, mode changes and the status
 * block's Loaded event all go through one queue action. That action bumps a generation counter,
 * cancels any estimate in flight and restarts the timer. When the timer ticks, it calls
 * session.EstimateLongImagesAsync and writes the result only if the generation is still the same.
 * The pending token source and the generation counter are captured locals shared by every closure
 * here, and the returned action lets the caller queue a refresh itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PdfWorkbench {
    public sealed partial class QuickWindow : Window {
        Action AttachLongImageEstimate(TextBlock status, DispatcherTimer timer, ComboBox mode, TextBox pagesPerImage, TextBox quality, TextBox gap) {
                // pending is the token source of the estimate now in flight, so a later queue call
                // can cancel it; generation lets a finished tick tell whether its inputs are
                // stale.
                CancellationTokenSource pending = null;
                var generation = 0;
                Action queue = () => {
                    // Stopping before restarting resets the debounce, so a burst of keystrokes
                    // yields one estimate after the last one.
                    generation++; timer.Stop();
                    if (pending != null) { pending.Cancel(); pending = null; }
                    if (!closed && status.IsLoaded && activeOperation == "renderLong") {
                        status.Text = "正在按当前参数估计分组…"; timer.Start();
                    }
                };
                timer.Tick += async (_, __) => {
                    timer.Stop();
                    // State may change during the debounce, so the tick checks again and exits
                    // without touching the status when it no longer applies.
                    if (closed || busy || !ParametersOpen || activeOperation != "renderLong" || !status.IsLoaded) return;
                    int version = generation;
                    CancellationTokenSource cancel = new CancellationTokenSource();
                    pending = cancel;
                    try {
                        QuickFile file = ParameterPreviewFile();
                        if (file == null || file.Kind != "pdf") { status.Text = "请选择具体 PDF 查看分组估计。"; return; }
                        Dictionary<string, object> args = ReadCurrentParameterArguments(false, false);
                        TextBox fileRange;
                        // A per-file page range overrides the shared "pages" argument only when
                        // separate ranges are checked and this file has its own box.
                        if (separateRanges != null && separateRanges.IsChecked == true && fileRanges.TryGetValue(file.Path, out fileRange)) args["pages"] = fileRange.Text.Trim();
                        Dictionary<string, object> result = await session.EstimateLongImagesAsync(file.Path, args, cancel.Token);
                        // Any change since the snapshot, such as a newer generation, cancellation,
                        // unload or a mode switch, discards the result.
                        if (closed || version != generation || cancel.IsCancellationRequested || !status.IsLoaded || activeOperation != "renderLong") return;
                        List<Dictionary<string, object>> groups = ((IEnumerable<object>)result["groups"]).Select(item => (Dictionary<string, object>)item).ToList();
                        // Selected pages is the sum of every group's page list, e.g. groups of 5,
                        // 5 and 2 pages give 12 pages and 3 images.
                        int selected = groups.Sum(group => ((IEnumerable<int>)group["pages"]).Count());
                        status.Text = file.Name + " · 已选 " + selected + " 页，预计 " + groups.Count + " 张长图" + (((bool)result["splitForLimits"]) ? "（按尺寸上限提前拆组）" : "");
                        // The tooltip lists at most the first 20 groups, numbered from 1.
                        status.ToolTip = string.Join(Environment.NewLine, groups.Take(20).Select((group, index) => "第 " + (index + 1) + " 张：" + group["width"] + " × " + group["height"] + " 像素").ToArray());
                    } catch (OperationCanceledException) { }
                    catch (Exception ex) {
                        if (!closed && version == generation && status.IsLoaded) status.Text = "暂无法估计：" + ex.GetBaseException().Message;
                    } finally {
                        // A newer tick may already have replaced pending, so it is cleared only
                        // while it still refers to this tick's source.
                        if (ReferenceEquals(pending, cancel)) pending = null;
                        cancel.Dispose();
                    }
                };
                status.Loaded += delegate { queue(); };
                // Unloading cancels like queue but never restarts the timer.
                mode.Unloaded += delegate { generation++; timer.Stop(); if (pending != null) { pending.Cancel(); pending = null; } };
                Action refresh = () => queue();
                TextChangedEventHandler changed = delegate { queue(); };
                pagesPerImage.TextChanged += changed;
                quality.TextChanged += changed;
                gap.TextChanged += changed;
                mode.SelectionChanged += delegate { queue(); };
                return refresh;
            }
    }
}
