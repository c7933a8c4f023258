/*
 * Handles three things for the quick window: retrying failed items of a workflow run, the
 * effect-preview controls, and the preset bar for the active operation. A retry loads the failed
 * paths into the session and reopens the parameters with the run's arguments, recording the run,
 * the previous result and the retried paths in the editedRetry fields; MergeWorkflowRetry folds a
 * retry result back into the earlier one. Any change to a parameter or range control calls
 * MarkEffectDirty, which invalidates a shown effect preview and resyncs the buttons.
 * RefreshPresetBar rebuilds the bar on each call and uses presetUiVersion and the cleanup list so
 * handlers from an older bar do nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Web.Script.Serialization;
using System.Windows.Threading;

namespace PdfWorkbench {
  public sealed partial class QuickWindow : Window {
    /// <summary>
    /// Does nothing while busy or when there is nothing to retry; errors, including a missing
    /// operation, are shown as a message rather than thrown.
    /// </summary>
    void EditFailedWorkflow(WorkflowRun run, QuickResult previous, List<string> retry) {
      if (busy || retry.Count == 0) return;
      StopAutoClose(true);
      try {
        // An aggregate result came from the whole group, so the whole previous input set is
        // retried, not just the failed paths.
        if (previous.IsAggregate) retry = previous.InputPaths.ToList();
        // The stored function identity takes precedence; the plain operation key is used only when
        // no identity was recorded.
        var operation = string.IsNullOrEmpty(run.FunctionIdentity) ? Find(run.Operation) : FindOperationByIdentity(run.FunctionIdentity);
        if (operation == null) throw new InvalidOperationException("原独立功能已被删除，无法从此结果调整重试。");
        // The current session paths are pushed onto workflowInputs before the session is switched
        // to the retry paths.
        var previousInputs = session.Paths.ToList();
        session.SetInputFiles(retry);
        workflowInputs.Push(previousInputs);
        RefreshFiles(retry);
        ShowParameters(operation, CloneWorkflowArguments(run.Arguments), true, false);
        string value;
        // With per-file ranges, each file's range box gets the range recorded for that path.
        // Otherwise a single recorded range goes into the shared range box, but only when exactly
        // one file is retried.
        if (run.Ranges != null && separateRanges != null) {
          foreach (var pair in fileRanges)
            if (run.Ranges.TryGetValue(pair.Key, out value)) pair.Value.Text = value;
          separateRanges.IsChecked = true;
        } else if (run.Ranges != null && rangeBox != null && retry.Count == 1 && run.Ranges.TryGetValue(retry[0], out value)) rangeBox.Text = value;
        editedRetryPrevious = previous;
        editedRetryRun = run;
        editedRetryPaths = retry.ToList();
        // The title shows the run label, whether this is a whole-group redo or a retry of only
        // some items, and the item count.
        parameterTitle.Text = run.Label + (previous.IsAggregate ? " · 整组重新处理 " : " · 仅重试 ") + retry.Count + " 项";
      } catch (Exception ex) {
        ShowMessage(ex.GetBaseException().Message, true);
      }
    }

    /// <summary>
    /// Paths are compared case-insensitively throughout. Outputs, skipped outputs and deletable
    /// sources from both results are kept, while warnings come only from the retry.
    /// </summary>
    static QuickResult MergeWorkflowRetry(QuickResult previous, QuickResult next, IEnumerable<string> attempted) {
      var retried = new HashSet<string>(attempted, StringComparer.OrdinalIgnoreCase);
      var merged = new QuickResult { Operation = next.Operation, Arguments = next.Arguments, IsAggregate = next.IsAggregate, InputPaths = previous.InputPaths, Error = next.Error };
      merged.Outputs.AddRange(previous.Outputs);
      merged.Outputs.AddRange(next.Outputs);
      merged.SkippedOutputs.AddRange(previous.SkippedOutputs);
      merged.SkippedOutputs.AddRange(next.SkippedOutputs);
      // A previous failure is dropped only if it was retried. Example: previous failed {a.pdf,
      // b.pdf}, attempted {A.PDF}, retry failed {} gives merged failed {b.pdf}.
      merged.FailedInputs = previous.FailedInputs.Where(path=>!retried.Contains(path)).Concat(next.FailedInputs).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      merged.UnfinishedInputs = previous.UnfinishedInputs.Where(path=>!retried.Contains(path)).Concat(next.UnfinishedInputs).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      // Deletable sources that were not retried are carried over unchanged.
      merged.DeletableSources.AddRange(previous.DeletableSources.Where(source => !retried.Contains(source.Path)));
      // Each retry source replaces any earlier entry for the same path. If the earlier entry was
      // already marked deleted, the flag carries over.
      foreach (var source in next.DeletableSources) {
        var old = previous.DeletableSources.FirstOrDefault(item=>string.Equals(item.Path, source.Path, StringComparison.OrdinalIgnoreCase));
        if (old != null && old.Deleted) source.Deleted = true;
        merged.DeletableSources.RemoveAll(item=>string.Equals(item.Path, source.Path, StringComparison.OrdinalIgnoreCase));
        merged.DeletableSources.Add(source);
      }
      // A source that still failed or is unfinished is never offered for deletion.
      merged.DeletableSources.RemoveAll(source=>merged.FailedInputs.Contains(source.Path, StringComparer.OrdinalIgnoreCase) || merged.UnfinishedInputs.Contains(source.Path, StringComparer.OrdinalIgnoreCase));
      // The merged result counts as cancelled if the retry was cancelled or any input remains
      // unfinished, even when the retry itself was not cancelled.
      merged.Cancelled = next.Cancelled || merged.UnfinishedInputs.Count > 0;
      merged.Warnings.AddRange(next.Warnings);
      // Both detail objects are kept as a two-element array, previous first.
      merged.Details = new object[]{previous.Details,next.Details};
      // A generic error naming the count of failed items is set only when failures remain and no
      // error text exists.
      if (merged.FailedInputs.Count > 0 && string.IsNullOrWhiteSpace(merged.Error)) merged.Error = "仍有 " + merged.FailedInputs.Count + " 项未完成，请查看失败项。";
      return merged;
    }

    /// <summary>
    /// Ignored for null or after the window has closed. lastWorkflowRun is cleared so this result
    /// is not treated as coming from a workflow run.
    /// </summary>
    void AcceptAdvancedResult(QuickResult result) {
      if (result == null || closed) return;
      StopAutoClose(true);
      lastResult = result;
      lastWorkflowRun = null;
      RefreshFiles(SelectedPaths());
      ShowResultButtons(result);
      // The message is the error if there is one, else a cancelled notice, else the output count;
      // only the error case is flagged as an error.
      ShowMessage(!string.IsNullOrWhiteSpace(result.Error) ? result.Error : result.Cancelled ? "已取消，已生成的文件会保留。" : "已生成 " + result.Outputs.Count + " 项结果。", !string.IsNullOrWhiteSpace(result.Error));
      // Warnings are joined one per line, and the hint is collapsed when there are none.
      hint.Text = string.Join(Environment.NewLine, result.Warnings.ToArray());
      hint.ToolTip = hint.Text;
      hint.Visibility = hint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Matches against a fixed list of operation keys with exact, case-sensitive comparison.
    /// </summary>
    static bool SupportsEffectPreview(string operation) {
      return new[] { "watermark", "imageWatermark", "pageNumber", "crop", "autoCrop", "resize", "nup", "booklet", "rotate", "renderLong", "markdownPdf", "markdownImages" }.Contains(operation);
    }

    /// <summary>
    /// Both buttons go to the markdown workspace editor or preview when that workspace is active
    /// and scan correction is not; otherwise they use the normal original and effect previews.
    /// </summary>
    FrameworkElement BuildEffectPreviewControls() {
      var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
      var buttons = new WrapPanel();
      effectOriginalButton = ToolButton("原件", "查看未经处理的当前页面", delegate{ if (markdownWorkspaceActive && !scanCorrectionActive) ShowMarkdownWorkspaceEditor(); else ShowOriginalPreview(); });
      effectResultButton = ToolButton("效果", "用当前参数生成本页或当前拼版组的实际效果", async delegate{ if (markdownWorkspaceActive && !scanCorrectionActive) await ShowMarkdownWorkspacePreviewAsync(null); else ShowEffectPreview(); });
      buttons.Children.Add(effectOriginalButton);
      buttons.Children.Add(effectResultButton);
      panel.Children.Add(buttons);
      effectState = Text("", 11); effectState.TextWrapping = TextWrapping.Wrap; effectState.Visibility = Visibility.Collapsed; Muted(effectState);
      panel.Children.Add(effectState);
      return panel;
    }

    /// <summary>
    /// Scan correction takes precedence over the markdown workspace; each has its own refresh and
    /// skips the logic below.
    /// </summary>
    void RefreshEffectControls() {
      if (scanCorrectionActive) { RefreshScanPreviewControls(); return; }
      if (markdownWorkspaceActive) { RefreshMarkdownSharedPreviewControls(); return; }
      // Rendering an effect needs idle state, finished startup, open parameters, a supported
      // operation and a usable preview file.
      bool available = !busy && startupReady && ParametersOpen && SupportsEffectPreview(activeOperation) && EffectPreviewFileAvailable();
      if (parameterEffectButton != null) {
        parameterEffectButton.IsEnabled = available;
        // The parameter panel's effect button is shown only when no page-scope control exists and
        // the operation supports previews.
        parameterEffectButton.Visibility = parameterPageScope == null && SupportsEffectPreview(activeOperation) ? Visibility.Visible : Visibility.Collapsed;
      }
      if (effectResultButton != null) {
        effectResultButton.IsEnabled = available;
        effectResultButton.Visibility = Visibility.Visible;
      }
      if (effectOriginalButton != null) {
        effectOriginalButton.IsEnabled = !busy && startupReady;
        effectOriginalButton.Visibility = IsMarkdownOperation(activeOperation) && ParametersOpen ? Visibility.Collapsed : Visibility.Visible;
      }
      // The two styles are swapped so the button for the current mode, original or effect, looks
      // selected.
      if (effectOriginalButton != null) effectOriginalButton.Style = (Style)FindResource(previewEffectMode ? "Q.ToolButton" : "Q.OperationSelected");
      if (effectResultButton != null) effectResultButton.Style = (Style)FindResource(previewEffectMode ? "Q.OperationSelected" : "Q.ToolButton");
      if (effectState != null) {
        // The state line appears only in effect mode and says whether the shown effect is stale.
        effectState.Text = previewEffectMode ? (effectDirty ? "参数已修改 · 点击“效果”更新" : "处理效果 · 尚未导出") : "";
        effectState.Visibility = previewEffectMode ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    /// <summary>
    /// Subscribes every text, combo, password and check box parameter control, plus each per-file
    /// range box, to MarkEffectDirty. The final call syncs the buttons straight away.
    /// </summary>
    void InstallEffectPreviewTracking() {
      foreach (var pair in parameterControls) {
        var text = pair.Value as TextBox;
        var combo = pair.Value as ComboBox;
        var password = pair.Value as PasswordBox;
        var checkbox = pair.Value as CheckBox;
        if (text != null) text.TextChanged += delegate { MarkEffectDirty(); };
        if (combo != null) combo.SelectionChanged += delegate { MarkEffectDirty(); };
        if (password != null) password.PasswordChanged += delegate { MarkEffectDirty(); };
        if (checkbox != null) { checkbox.Checked += delegate { MarkEffectDirty(); }; checkbox.Unchecked += delegate { MarkEffectDirty(); }; }
      }
      foreach (var pair in fileRanges) {
        pair.Value.TextChanged += delegate { MarkEffectDirty(); };
      }
      MarkEffectDirty();
    }

    /// <summary>
    /// Outside effect mode only the buttons are refreshed. In effect mode the preview is marked
    /// stale, previewVersion is bumped and the pending preview is cancelled.
    /// </summary>
    void MarkEffectDirty() {
      if (previewEffectMode) {
        effectDirty = true;
        previewVersion++;
        CancelPreview();
        // The hint text is shown only when no image is on screen, so an existing image stays
        // visible.
        if (previewImage.Source == null) {
          previewMessage.Text = "参数已修改，点击“效果”重新生成。";
          previewMessage.Visibility = Visibility.Visible;
        }
      }
      RefreshEffectControls();
    }

    /// <summary>
    /// Leaves effect mode. The page is reloaded only if effect mode was active, a reload was asked
    /// for, and the preview is open on a window that has not closed.
    /// </summary>
    void ResetEffectPreview(bool reload) {
      bool active = previewEffectMode;
      previewEffectMode = false;
      effectDirty = false;
      RefreshEffectControls();
      if (active && reload && previewOpen && !closed) BeginPreview(previewPage);
    }

    /// <summary>
    /// Stores the operation and host so later RefreshPresetBar calls can rebuild the bar in place.
    /// Preferences are loaded first, without forcing.
    /// </summary>
    FrameworkElement BuildPresetBar(Op op) {
      EnsureWorkbenchPreferences(false);
      presetBarOperation = op;
      presetBarHost = new Border { CornerRadius = new CornerRadius(7), Padding = new Thickness(9), Margin = new Thickness(0,0,0,12) };
      presetBarHost.SetResourceReference(Border.BackgroundProperty, "Q.Card");
      RefreshPresetBar();
      return presetBarHost;
    }

    void RefreshPresetBar() {
      if (presetBarHost == null || presetBarOperation == null) return;
      // Cleanup actions from the previous tracking install run before anything is rebuilt.
      foreach (var cleanup in presetTrackingCleanup) cleanup();
      presetTrackingCleanup.Clear();
      var op = presetBarOperation;
      var host = presetBarHost;
      // Closures below capture this version and host; once a newer rebuild bumps the counter, they
      // do nothing.
      int version = ++presetUiVersion;
      var panel = new StackPanel();
      if (IsPresetFunction(op)) {
        var notice = Text("此功能跟随关联原预设。这里调整参数仅用于本次；要更新原预设，请在管理中明确保存。", 11);
        notice.TextWrapping = TextWrapping.Wrap; notice.Margin = new Thickness(0,0,0,7); Muted(notice); panel.Children.Add(notice);
      }
      var row = new Grid();
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var label = Text("预设", 12, true); label.Margin = new Thickness(0,0,7,0); label.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(label);
      var choice = new ComboBox { FontSize = 12, MinHeight = 30, IsEditable = false };
      choice.Items.Add(new ComboBoxItem { Content = "选择预设以填入参数…" });
      // If a preset was applied for this draft key, its item is selected and its stored name is
      // refreshed from the current preset list.
      AppliedPresetState applied; appliedPresets.TryGetValue(DraftKey(op), out applied);
      ComboBoxItem selectedPresetItem = null;
      foreach (var preset in OperationPresets(op.Key)) {
        var item = new ComboBoxItem { Content = PreferenceString(preset, "name"), Tag = preset, ToolTip = PreferenceString(preset, "name") };
        choice.Items.Add(item);
        if (applied != null && PreferenceString(preset, "id") == applied.Id) { applied.Name = PreferenceString(preset, "name"); selectedPresetItem = item; }
      }
      // Index 0 is the placeholder item, which has no Tag, so applying it does nothing.
      if (selectedPresetItem == null) choice.SelectedIndex = 0; else choice.SelectedItem = selectedPresetItem;
      choice.ToolTip = "选择预设后应用；键盘可展开下拉选择，或选中后按 Enter。保留本次文件、密码和页码草稿。";
      // Set when Escape is pressed with the list open, so closing it does not apply the
      // highlighted item; cleared when the list opens again.
      bool cancelSelection = false;
      Action applySelection = delegate {
        var item = choice.SelectedItem as ComboBoxItem;
        var preset = item == null ? null : item.Tag as Dictionary<string, object>;
        if (preset == null || busy || closed || version != presetUiVersion || !object.ReferenceEquals(host, presetBarHost)) return;
        try {
          CaptureDraft();
          // Builds arguments from the captured draft, or the operation defaults if there is no
          // draft, then layers current output settings, the preset's params and its output on top
          // before reopening the parameters.
          ParameterDraft current; var arguments = drafts.TryGetValue(DraftKey(op), out current) ? new Dictionary<string, object>(current.Values) : GetOperationDefaults(op);
          arguments[WorkbenchOutputKey] = ReadParameterOutputSettings(false);
          foreach (var pair in StablePresetArguments(op.Key, PreferenceMap(preset["params"]))) arguments[pair.Key] = pair.Value;
          CopyPresetOutputToArguments(preset, arguments);
          appliedPresets[DraftKey(op)] = new AppliedPresetState { Id = PreferenceString(preset, "id"), Name = PreferenceString(preset, "name") };
          PrepareParameterOutputPresetApply(op, preset.ContainsKey("output"));
          ShowParameters(op, arguments, true, true);
        } catch (Exception exception) { ShowPresetError(exception.GetBaseException().Message); }
      };
      choice.DropDownOpened += delegate { cancelSelection = false; };
      // Applying is queued on the dispatcher at Input priority rather than run inside the close
      // event.
      choice.DropDownClosed += delegate { if (!cancelSelection) Dispatcher.BeginInvoke(applySelection, DispatcherPriority.Input); };
      choice.PreviewKeyDown += delegate(object sender, KeyEventArgs args) {
        if (args.Key == Key.Escape && choice.IsDropDownOpen) cancelSelection = true;
        // Enter with the list closed applies the selected item at once and is marked handled.
        if (args.Key == Key.Return && !choice.IsDropDownOpen) { args.Handled = true; applySelection(); }
      };
      Grid.SetColumn(choice, 1); row.Children.Add(choice);
      var save = PresetCompactButton("保存", "把当前通用参数命名保存为此功能的预设", delegate { OpenPresetManager(op, true, true); });
      Grid.SetColumn(save, 2); row.Children.Add(save);
      var manage = PresetCompactButton("管理", "重命名或删除此功能的预设", delegate { OpenPresetManager(op, false, true); });
      Grid.SetColumn(manage, 3); row.Children.Add(manage);
      panel.Children.Add(row);
      var actions = new Grid { Margin = new Thickness(0,5,0,0) };
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      presetStatus = Text("", 11); presetStatus.VerticalAlignment = VerticalAlignment.Center; presetStatus.TextTrimming = TextTrimming.CharacterEllipsis; Muted(presetStatus); actions.Children.Add(presetStatus);
      var help = PresetCompactButton("如何使用", "创建、调用、处理三步说明，以及 DPI、水印和快捷调用示例", delegate { ShowPresetUsageHelp(); });
      Grid.SetColumn(help, 2); actions.Children.Add(help);
      var copy = PresetCompactButton("复制调用参数", "复制当前参数快照，供轮盘或快捷键传给 PDF 工作台；启动后仍需确认处理", delegate { CopyCurrentInvocation(op); });
      Grid.SetColumn(copy, 3); actions.Children.Add(copy);
      panel.Children.Add(actions);
      // When preferences failed to load, the error is shown with a button that forces a reload and
      // rebuilds the bar and operation library.
      if (!string.IsNullOrEmpty(preferenceLoadError)) {
        var notice = Text(preferenceLoadError, 11); notice.TextWrapping = TextWrapping.Wrap; notice.Margin = new Thickness(0,6,0,0);
        notice.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error"); panel.Children.Add(notice);
        panel.Children.Add(ToolButton("重试读取偏好", "原文件会保留，不以默认设置覆盖", delegate { EnsureWorkbenchPreferences(true); RefreshPresetBar(); RefreshOperationLibrary(); }));
      }
      presetBarHost.Child = panel;
      UpdatePresetStatus(op);
      // State tracking is installed at Loaded priority, after the new panel is in place, with the
      // host and version it belongs to.
      Dispatcher.BeginInvoke((Action)delegate { InstallPresetStateTracking(op, host, version); }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A smaller ToolButton with tighter padding and font, used for the preset bar's row buttons.
    /// </summary>
    static Button PresetCompactButton(string label, string tip, Action action) {
      var button = ToolButton(label, tip, action);
      button.MinHeight = 27; button.MinWidth = 0; button.Padding = new Thickness(7, 4, 7, 4); button.Margin = new Thickness(4,0,0,0); button.FontSize = 11;
      return button;
    }

    /// <summary>
    /// Reads only text, combo and check box controls, then keeps what StablePresetArguments
    /// returns. Values become trimmed invariant strings and null becomes empty; for example a
    /// ticked box yields "True".
    /// </summary>
    Dictionary<string, string> CurrentPresetSnapshot(Op op) {
      var values = new Dictionary<string, object>();
      foreach (var pair in parameterControls) {
        var text = pair.Value as TextBox; var combo = pair.Value as ComboBox;
        if (text != null) values[pair.Key] = text.Text;
        else if (combo != null) values[pair.Key] = ChoiceValue(combo);
        else if (pair.Value is CheckBox) values[pair.Key] = ((CheckBox)pair.Value).IsChecked == true;
      }
      return StablePresetArguments(op.Key, values).ToDictionary(pair => pair.Key, pair => pair.Value == null ? "" : Convert.ToString(pair.Value, CultureInfo.InvariantCulture).Trim());
    }
  }
}
