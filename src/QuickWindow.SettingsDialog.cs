/*
 * Runs the first-run preparation of base components and offers a recovery dialog when it does not
 * finish. It also renders the source-file preview page and builds the settings dialog for the main
 * window. PrepareStartupComponents either marks startup ready at once or drives session
 * preparation under its own CancellationTokenSource, published in operationCancellation;
 * ShowStartupRecovery can call back into it with an offline package. LoadPreview hands off to
 * scan, Markdown workspace or effect previews before rendering a single page, and uses the
 * previewVersion counter so that a slower, older request cannot overwrite a newer one.
 * ShowSettings fills controls from session.Settings, and its save handler writes them back,
 * persists them on a worker thread and reapplies theme and window layout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Web.Script.Serialization;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Lets event-style callers start preparation without awaiting it; the bool result is
        /// discarded.
        /// </summary>
        async void PrepareStartupComponentsSafely()
        {
            await PrepareStartupComponents();
        }

        /// <summary>
        /// Returns true only when components are ready afterwards. Returns false when busy or
        /// closed on entry, after cancellation or failure, or when the window closed or was asked
        /// to close during the run.
        /// </summary>
        async Task<bool> PrepareStartupComponents(string offlinePackage = null)
        {
            if (busy || closed) return false;
            try
            {
                // A non-blank offline package never takes this shortcut, so the import always
                // runs. Without one, compact mode, deferred startup in settings, or a session
                // needing no setup all count as ready without any work.
                if (String.IsNullOrWhiteSpace(offlinePackage) &&
                    (IsCompactMode || session.Settings.DeferStartupDependencies || !session.NeedsStartupDependencySetup()))
                {
                    startupReady = true;
                    SetBusy(false);
                    return true;
                }
            }
            catch (Exception error)
            {
                // The readiness check itself threw, so no preparation is attempted and the
                // recovery dialog is offered instead.
                ShowMessage("基础组件检查失败：" + error.GetBaseException().Message, true);
                ShowStartupRecovery();
                return false;
            }
            // Clears earlier results and the hint so only preparation progress is visible while
            // busy.
            startupReady = false;
            resultPanel.Children.Clear();
            resultPanel.Visibility = Visibility.Collapsed;
            hint.Text = "";
            hint.Visibility = Visibility.Collapsed;
            // The local reference is kept as well as the field so the progress callback below can
            // tell whether this run still owns operationCancellation.
            var preparationCancellation = new CancellationTokenSource();
            operationCancellation = preparationCancellation;
            SetBusy(true);
            // The cancel button is relabelled for the duration of setup and restored in the
            // finally block.
            cancelButton.Content = "取消配置";
            cancelButton.ToolTip = "停止本次配置；已准备好的组件保留，下次启动自动继续。";
            ShowMessage(String.IsNullOrWhiteSpace(offlinePackage) ? "首次运行，正在自动准备基础组件…" : "正在导入并校验离线组件…", false);
            try
            {
                // Reports are dropped once the window is closed, no longer busy, this run is
                // cancelled, or another operation has replaced operationCancellation, so a late
                // report cannot overwrite another task's progress.
                var progress = new Progress<QuickProgress>(p =>
                {
                    if (!closed && busy && !preparationCancellation.IsCancellationRequested &&
                        Object.ReferenceEquals(operationCancellation, preparationCancellation))
                    {
                        UpdateProgress(p);
                    }
                });
                // With a package, everything is imported first; PrepareStartupDependenciesAsync
                // runs in both cases and finishes the setup.
                if (!String.IsNullOrWhiteSpace(offlinePackage))
                    await session.ImportDependencyAsync("all", offlinePackage, progress, preparationCancellation.Token);
                await session.PrepareStartupDependenciesAsync(progress, preparationCancellation.Token);
                // Set only after preparation returned without throwing; cancellation and errors
                // leave startupReady false.
                startupReady = true;
                ShowMessage("基础组件已就绪，选择操作即可处理。", false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported with the non-error flag, unlike the failure below.
                ShowMessage("配置已取消，已完成的组件保留。", false);
            }
            catch (Exception error)
            {
                ShowMessage("自动配置未完成：" + error.GetBaseException().Message, true);
            }
            finally
            {
                // Runs on success, cancellation and failure alike: releases the token source and
                // returns the cancel button to its normal processing text.
                operationCancellation = null;
                preparationCancellation.Dispose();
                SetBusy(false);
                cancelButton.Content = "取消处理";
                cancelButton.ToolTip = "仅取消本次任务，已生成结果仍可取回";
            }
            // The window closed during the await, so no further UI is touched.
            if (closed) return false;
            // Closing was requested while setup ran; allowClose is set before Close(), as the exit
            // button in the recovery dialog also does.
            if (closeAfterCancel)
            {
                allowClose = true;
                Close();
                return false;
            }
            // Both cancellation and failure lead to the recovery dialog.
            if (!startupReady) ShowStartupRecovery();
            return startupReady;
        }

        /// <summary>
        /// Modal dialog with four choices; it does nothing while busy or after close. Each button
        /// closes this dialog before starting its follow-up, so the next step never runs under it.
        /// </summary>
        async void ShowStartupRecovery()
        {
            if (busy || closed) return;
            var dialog = NewDialog("基础组件未就绪", "正在等待配置完成。您也可以不等待，直接选择离线完整包继续。");
            dialog.Width = 480; dialog.SizeToContent = SizeToContent.Height;
            dialog.MinHeight = 0;
            (dialog.Content as Grid).Margin = new Thickness(0, 2, 0, 0);
            var details = dialog.FindName("details") as TextBlock;
            if (details != null) { details.TextWrapping = TextWrapping.Wrap; details.Margin = new Thickness(0, 0, 0, 12); }
            Button retry = null, offline = null, close = null, local = null;
            var actions = dialog.FindName("actions") as StackPanel;
            if (actions != null) actions.Children.Add(DialogButton("退出工作台", "全程本地处理，随时可关闭", Brushes.Transparent, false, "left", out close));
            if (actions != null) actions.Children.Add(DialogButton("本地组件…", "在设置中指定已有程序或组件路径", Brushes.Transparent, false, "left", out local));
            if (actions != null) actions.Children.Add(DialogButton("选择离线包…", "用官方 ZIP 恢复完整离线能力", Brushes.Transparent, false, "left", out offline));
            if (actions != null) actions.Children.Add(DialogButton("重试自动配置", "十分钟内将使用合法来源恢复", new SolidColorBrush(Color.FromRgb(37,99,235)), true, "left", out retry));
            // Exit closes the dialog and then the main window, with allowClose set first.
            close.Click += delegate { allowClose = true; dialog.DialogResult = false; dialog.Close(); Close(); };
            // Only an existing .zip can be picked. On confirm, preparation reruns with the
            // package, and a second failure shows this dialog again from PrepareStartupComponents.
            offline.Click += async delegate
            {
                var open = new OpenFileDialog();
                open.Filter = "完整离线依赖包|*.zip"; open.CheckFileExists = true;
                if (open.ShowDialog(this) == true) { dialog.Close(); await PrepareStartupComponents(open.FileName); }
            };
            // Retry reuses the tools-validation click handler with synthetic event arguments.
            retry.Click += delegate { dialog.Close(); ValidateToolsButton_Click(this, new RoutedEventArgs()); };
            // Opens settings so component paths can be given by hand.
            local.Click += delegate { dialog.Close(); ShowSettings(); };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Checked in order: scan correction, Markdown workspace, effect preview, Markdown file,
        /// then the normal page render. Only the last path clamps the page and probes the page
        /// count.
        /// </summary>
        async Task LoadPreview(int page)
        {
            if (!previewOpen || closed) return;
            if (scanCorrectionActive)
            {
                await LoadScanPreviewAsync(page);
                return;
            }
            if (markdownWorkspaceActive)
            {
                await LoadMarkdownWorkspacePreviewPageAsync(page);
                return;
            }
            // The render button is hidden and reset here; only the unrequested Markdown branch
            // below shows it again.
            if (markdownFilePreviewStart != null)
            {
                markdownFilePreviewStart.Visibility = Visibility.Collapsed;
                markdownFilePreviewStart.IsEnabled = !busy && startupReady;
                markdownFilePreviewStart.Content = "渲染 Markdown";
                markdownFilePreviewStart.ToolTip = "生成 Markdown 的实际排版预览，首次使用时按需准备渲染组件";
            }
			// The effect preview needs all four conditions; otherwise any earlier effect preview
			// is reset and the original file is shown.
			if(previewEffectMode && ParametersOpen && SupportsEffectPreview(activeOperation) && EffectPreviewFileAvailable())
			{
				await ShowEffectPreviewAsync(page);
				return;
			}
			ResetEffectPreview(false);
            var file=ParameterPreviewFile();
            if(markdownFilePreviewStart!=null)
                markdownFilePreviewStart.Visibility=Visibility.Collapsed;
            // Markdown files are rendered only after an explicit request. The disabled and
            // placeholder branches still cancel and bump previewVersion so an older render in
            // flight fails its token check.
            if(file!=null && file.Kind=="markdown"){
                if(!IsMarkdownFeatureEnabled()){
                    CancelPreview();
                    previewVersion++;
                    previewImage.Source=null;
                    previewPath=file.Path;
                    previewPageLabel.Text=" / —";
                    usePreviewPage.IsEnabled=previousPage.IsEnabled=nextPage.IsEnabled=previewPageBox.IsEnabled=false;
                    previewMessage.Text="Markdown 功能已关闭，可在设置的功能管理中开启。";
                    previewMessage.Visibility=Visibility.Visible;
                    return;
                }
                if(markdownFilePreviewRequested)
                {
                    await BeginPreviewAsync(file,page);
                    return;
                }
                CancelPreview();
                previewVersion++;
                previewImage.Source=null;
                previewPath=file.Path;
                previewPageLabel.Text=" / —";
                usePreviewPage.IsEnabled=previousPage.IsEnabled=nextPage.IsEnabled=previewPageBox.IsEnabled=false;
                previewMessage.Text="点击“渲染 Markdown”查看排版效果。";
                previewMessage.Visibility=Visibility.Visible;
                markdownFilePreviewStart.Visibility=Visibility.Visible;
                return;
            }
            // The token captured here is compared with previewVersion after each await; any later
            // LoadPreview call increments the counter and makes this one give up.
            CancelPreview();int token=++previewVersion;previewImage.Source=null;
            usePreviewPage.IsEnabled=previousPage.IsEnabled=nextPage.IsEnabled=previewPageBox.IsEnabled=false;
            if(file==null){previewPath=null;previewTitle.Text="原文件预览";previewTitle.ToolTip=null;previewPageLabel.Text=" / —";previewMessage.Text="请选择一个文件。";previewMessage.Visibility=Visibility.Visible;return;}
            focusedPath=file.Path;previewPath=file.Path;previewTitle.Text="原文件 · "+file.Name;previewTitle.ToolTip=file.Path;
            // Folders, Office documents and unknown kinds get only a message and are never
            // rendered.
            if(file.Kind=="folder"||file.Kind=="office"||file.Kind=="unknown"){previewMessage.Text=file.Kind=="folder"?"文件夹只在执行时读取。\n请选择具体 PDF 或图片预览。":file.Kind=="office"?"Office 文档请转换后打开结果预览。":"此格式暂不支持预览。";previewMessage.Visibility=Visibility.Visible;return;}
            // Stored on the field so this load can be cancelled from outside; the local token is
            // what the awaits below observe.
            previewCancellation=new CancellationTokenSource();var cancellation=previewCancellation.Token;
            previewMessage.Text="正在读取当前文件…";previewMessage.Visibility=Visibility.Visible;
            previousPage.IsEnabled=nextPage.IsEnabled=false;
            try
            {
                // Only PDFs ask for a password, starting from an empty one; other kinds pass an
                // empty string.
                string password=file.Kind=="pdf"?await EnsureDocumentPasswordAsync(file.Path,"",cancellation):"";
                int totalPages;
                // An unknown PDF page count is probed once and cached on file.Pages, so later page
                // turns skip the probe. A missing or non-positive "pages" value throws and is
                // shown as the preview message. Non-PDF files without a count are treated as one
                // page.
                if(file.Kind=="pdf" && (file.Pages==null || file.Pages<1))
                {
                    var probe=await session.ProbeAsync(file.Path,password,cancellation,false);
                    if(closed || !previewOpen || token!=previewVersion || cancellation.IsCancellationRequested)return;
                    object rawPages;int loadedPages=probe.TryGetValue("pages",out rawPages) && rawPages!=null?Convert.ToInt32(rawPages):0;
                    if(loadedPages<1)throw new InvalidDataException("未取得有效页数，请检查文件和打开密码。");
                    totalPages=loadedPages;file.Pages=loadedPages;
                }
                else totalPages=Math.Max(1,file.Pages??1);
                // Keeps the page in range, e.g. with 12 pages a request for 0 becomes 1 and a
                // request for 15 becomes 12.
                page=Math.Min(Math.Max(1,page),totalPages);
                var generatedPath=await session.PreviewAsync(file.Path,page,640,password,cancellation);
                if(closed || !previewOpen || token!=previewVersion || cancellation.IsCancellationRequested)return;
                // OnLoad reads the whole file during EndInit, so the bitmap does not keep the
                // generated file open; Freeze makes it read-only and usable across threads.
                var bitmap=new BitmapImage();bitmap.BeginInit();bitmap.CacheOption=BitmapCacheOption.OnLoad;bitmap.UriSource=new Uri(generatedPath,UriKind.Absolute);bitmap.EndInit();bitmap.Freeze();
                previewImage.Source=bitmap;previewMessage.Visibility=Visibility.Collapsed;
                previewPage=page;
                previewTotal=totalPages;previewPageBox.Text=page.ToString();previewPageLabel.Text=" / "+previewTotal;
                // On a one-page file both navigation buttons stay disabled while the page box is
                // enabled.
                previousPage.IsEnabled=page>1;nextPage.IsEnabled=page<previewTotal;previewPageBox.IsEnabled=true;
                UpdatePreviewPageTarget();
            }
            catch(OperationCanceledException){}
            catch(Exception exception)
            {
                // Errors are shown only if this request is still the current one; cancellation is
                // swallowed above.
                if(!closed&&previewOpen&&token==previewVersion){previewMessage.Text=exception.GetBaseException().Message;previewMessage.Visibility=Visibility.Visible;}
            }
        }

        /// <summary>
        /// Builds the settings dialog from sections whose controls are returned through out
        /// parameters, wires their interactions, loads current values and saves through the handler
        /// below.
        /// </summary>
        void ShowSettings()
        {
            var settings = session.Settings;
            var dialog = NewDialog("设置", "保存后将对之后的工作立即生效。");
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Width = 980; dialog.Height = 710; dialog.MinWidth = 900; dialog.MinHeight = 640;
            (dialog.FindName("moduleTitle") as TextBlock).Text = "功能与环境管理";
            var actions = dialog.FindName("actions") as StackPanel;
            Button save;
            var saveButton = DialogButton("保存设置", "保存全部改动", new SolidColorBrush(Color.FromRgb(37,99,235)), true, "right", out save);
            if (actions != null) actions.Children.Add(saveButton);
            settingsSave = save;
            // The row-1 grid of the dialog is the body; it is emptied so the sections replace the
            // default content. First throws if there is no such grid.
            var centre = (dialog.Content as Grid).Children.OfType<Grid>().First(g => Grid.GetRow(g) == 1);
            centre.Children.Clear();
            AddSettingsSection(centre, "settings", "保存设置与结果位置",
                "设置影响之后新建的处理任务；已经排队或运行的任务不会被改动。默认保存规则与右侧设置一致。",
                out ComboBox modeChoice,
                out TextBox directoryText,
                out FrameworkElement modeContent,
                out TextBox patternText,
                out ComboBox conflictChoice,
                out TextBlock conflictNote);
            AddSettingsSection(centre, "ocr", "光学文字识别",
                "选择默认的高精度或快速识别模式。单个文档也可以在“文字识别”页临时覆盖，下一次打开应用时恢复设置中的默认值。",
                out ComboBox ocrEngine);

            // The picker button is docked right so directoryText fills the rest of the bar, which
            // is handed over through modeContent.Tag.
            var pathButton = new Button
            {
                Content = "选择…",
                Height = 38,
                Padding = new Thickness(14,0,14,0),
                Style = TryFindResource("Q.Button") as Style
            };
            var directoryBar = new DockPanel{LastChildFill = true};
            DockPanel.SetDock(pathButton,Dock.Right);
            directoryBar.Children.Add(pathButton);
            directoryBar.Children.Add(directoryText);
            modeContent.Tag=directoryBar;
            // The path field and its button are visible only in "directory" mode.
            Action updateDirectory = delegate
            {
                bool directory = ChoiceValue(modeChoice) == "directory";
                SetFieldVisible(directoryText,directory);
                pathButton.Visibility = directory ? Visibility.Visible : Visibility.Collapsed;
            };
            modeChoice.SelectionChanged += delegate { updateDirectory(); };
            pathButton.Click += delegate
            {
                using (var folder = new System.Windows.Forms.FolderBrowserDialog{
                    Description="选择生成结果的保存目录",
                    ShowNewFolderButton=true
                })
                {
                    if (folder.ShowDialog()==System.Windows.Forms.DialogResult.OK)
                    {
                        directoryText.Text=folder.SelectedPath;
                        // Picking a folder switches the mode combo to its second item, which fires
                        // SelectionChanged and so updateDirectory.
                        modeChoice.SelectedIndex=1;
                    }
                }
            };
            // The warning note appears only when the conflict choice is "overwrite".
            Action updateConflict = delegate
            {
                conflictNote.Visibility = ChoiceValue(conflictChoice)=="overwrite"?Visibility.Visible:Visibility.Collapsed;
            };
            conflictChoice.SelectionChanged += delegate { updateConflict(); };
            AddSettingsSection(centre, "safety", "安全操作",
                "这里只影响工作流执行。取消和关闭提示随取消/关闭控件提供，不在本窗口重复。",
                out CheckBox confirmOverwrite,
                out CheckBox confirmDelete);


            AddSettingsSection(centre, "appearance", "外观与启动",
                "设置工作台的整体氛围。下一次打开应用时恢复为上方「设置」页的默认值。",
                out ComboBox theme,
                out ComboBox accentChoice,
                out CheckBox hideParameterIcons);
            // Previews a theme live on both the workbench and the dialog; the close button reverts
            // it through CancelSettingsThemePreview.
            theme.SelectionChanged += delegate
            {
                string chosen=ChoiceValue(theme);
                ApplyWorkbenchTheme(chosen);
                QuickTheme.Apply(dialog,chosen);
            };


            AddSettingsSection(centre, "features", "功能管理",
                "这些选项会影响界面里显示的入口和能力；底层组件不会被自动删除。",
                out CheckBox markdownFeature);
            AddSettingsSection(centre, "components", "环境与组件",
                "Microsoft 组件与软件环境加载后，这里会自动把它们统一整合到同一种本地引擎的同一行。通常可直接使用“自动配置”。",
                out TextBlock componentSummary,
                out StackPanel dependencyRows);
            AddSettingsSection(centre, "compact", "极速模式",
                "默认关闭。附加窗口只提供收藏直接执行和主窗口入口，适合确认文件夹与参数已经固定的重复任务。",
                out ComboBox startupMode,
                out CheckBox retainProcess,
                out ComboBox panelPosition,
                out ComboBox compactPosition,
                out ComboBox compactFavorites);
            AddSettingsSection(centre, "conversion", "Office 文档清晰度",
                "没有可信 DPI 的 PDF 报告会自动使用同页 1600px 直渲基准。飞书、WPS、Pages 或混合版式请单独设置；PowerPoint 固定为 1600px。",
                out Expander conversion, out TextBox office);

            // Sections are registered by key; both conversion controls share "conversion", and a
            // control without a section is skipped.
            var sections = new SettingsSections { Dialog=dialog,RadarOwner=this };
            var sectionMarkdown = QuickWindow.SettingsSectionFor(markdownFeature);
            if (sectionMarkdown != null) sections.Register("features",sectionMarkdown);
            var sectionTools = QuickWindow.SettingsSectionFor(componentSummary);
            if (sectionTools != null) sections.Register("components",sectionTools);
            var sectionConversion = QuickWindow.SettingsSectionFor(conversion);
            if (sectionConversion != null) sections.Register("conversion",sectionConversion);
            var sectionOffice = QuickWindow.SettingsSectionFor(office);
            if (sectionOffice != null) sections.Register("conversion",sectionOffice);
            InitializeSettingsSections(dialog, sections);
            // Values are loaded after the handlers are attached; updateDirectory and
            // updateConflict are then called directly so visibility matches the loaded values even
            // if no selection event fired.
            SelectChoice(modeChoice, settings.OutputMode);
            SelectChoice(conflictChoice, settings.Conflict);
            SelectChoice(ocrEngine, settings.OcrEngine);
            SelectChoice(theme, settings.Theme);
            SelectChoice(accentChoice, settings.Accent);
            SelectChoice(panelPosition, settings.PanelPosition);
            SelectChoice(compactPosition, settings.CompactPanelPosition);
            SelectChoice(compactFavorites, settings.CompactFavoritesLayout);
            office.Text = Convert.ToString(session.ExtractOfficeDpi(), CultureInfo.InvariantCulture);
            directoryText.Text = settings.OutputDirectory ?? "";
            patternText.Text = settings.NamePattern ?? "{name}_{operation}";
            updateDirectory(); updateConflict();
            confirmOverwrite.IsChecked = settings.ConfirmOverwrite;
            confirmDelete.IsChecked = settings.ConfirmDeleteSources;
            hideParameterIcons.IsChecked = settings.HideParameterIcons;
            // The first startup item stands for deferred dependency setup; save maps the "auto"
            // choice back to DeferStartupDependencies.
            startupMode.SelectedIndex = settings.DeferStartupDependencies ? 0 : 1;
            retainProcess.IsChecked = settings.RetainProcess;
            // Spacing defaults to on when the workspace or its value is missing; save writes the
            // current value back into the workspace.
            OcrResultText.UseCjkSpacing = settings.Workspace == null || settings.Workspace.UseCjkSpacing == null || settings.Workspace.UseCjkSpacing == true;
            markdownFeature.IsChecked=IsMarkdownFeatureEnabled();
            BuildDependencyRows(dialog);
            var cancel = (Button)dialog.FindName("closeButton");
            // Closing without saving reverts the theme preview and disposes the section helper.
            cancel.Click += delegate
            {
                CancelSettingsThemePreview(dialog);
                sections.Dispose();
            };
            save.Click += async delegate
            {
                // Saving is refused while a component scan runs, so the cached inventory and this
                // dialog stay in step.
                if (IsComponentScanRunning)
                {
                    MessageBox.Show("正在后台扫描组件库存。请稍后再保存设置，以免缓存与配置窗口不同步。",AppName,MessageBoxButton.OK,MessageBoxImage.Information);
                    return;
                }
                try
                {
                    bool reopenSettingsAfter=false;
                    string changedTheme;
                    // A theme that differs from savedTheme is applied to the workbench and
                    // recorded before the other fields are copied.
                    ApplyFinalThemeSelection(dialog,theme,"保存",out reopenSettingsAfter,out changedTheme);
                    if (changedTheme!=null)
                    {
                        ApplyWorkbenchTheme(changedTheme);
                        settings.Theme=changedTheme;
                    }
                    // Disabled during the save so a second click cannot start another one; finally
                    // re-enables it.
                    save.IsEnabled=false; save.Content="正在保存…";
                    CancelSettingsThemePreview(dialog);
                    settings.OutputMode = ChoiceValue(modeChoice);
                    settings.OutputDirectory = directoryText.Text.Trim();
                    // A blank pattern falls back to the same default used when loading.
                    settings.NamePattern = patternText.Text.Trim().Length==0?"{name}_{operation}":patternText.Text.Trim();
                    settings.Conflict = ChoiceValue(conflictChoice);
                    settings.OcrEngine = ChoiceValue(ocrEngine);
                    settings.Theme=ChoiceValue(theme);
                    settings.Accent=ChoiceValue(accentChoice);
                    savedAccent=settings.Accent;
                    settings.PanelPosition=ChoiceValue(panelPosition);
                    settings.CompactPanelPosition=ChoiceValue(compactPosition);
                    settings.CompactFavoritesLayout=ChoiceValue(compactFavorites);
                    // An indeterminate overwrite box counts as confirmed; the other checkboxes
                    // count only when checked.
                    settings.ConfirmOverwrite = confirmOverwrite.IsChecked ?? true;
                    settings.ConfirmDeleteSources = confirmDelete.IsChecked == true;
                    settings.HideParameterIcons = hideParameterIcons.IsChecked == true;
                    if (settings.Workspace==null) settings.Workspace=new WorkspaceState();
                    settings.Workspace.UseCjkSpacing = OcrResultText.UseCjkSpacing;
                    settings.DeferStartupDependencies = ChoiceValue(startupMode)=="auto";
                    settings.RetainProcess = retainProcess.IsChecked == true;
                    // An indeterminate Markdown box counts as enabled.
                    bool markdownEnabled = markdownFeature.IsChecked ?? true;
                    UpdateWorkbenchPreferences(preferences => preferences[QuickMarkdownPreferences.FeatureEnabledKey] = markdownEnabled);
                    string officeDpi=office.Text.Trim();
                    // DPI and settings are written on a worker thread; any exception surfaces at
                    // this await and reaches the message box below.
                    await Task.Run(() =>
                    {
                        session.SetOfficeDpi(officeDpi);
                        session.SaveSettings();
                    });
                    // Clears the cached dependency report so the next use builds it again.
                    repositoryDependencyReport=null;
                    ApplyWorkbenchTheme(settings.Theme);
                    QuickTheme.Apply(this,workspaceTheme);
                    ApplyMarkdownFeatureSetting();
                    UpdateOutputSummary();
                    // The layout is rebuilt from the saved panel mode; compact mode is used only
                    // when it is available.
                    if (settings.LastPanelMode=="compact" && CanUseCompactMode) ApplyCompactWindow();
                    else ApplyFullWindow();
                    ShowMessage("设置已保存。", false);
                    if (reopenSettingsAfter)
                        Dispatcher.BeginInvoke(new Action(ShowSettings));
                    dialog.DialogResult = true;
                    dialog.Close();
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.GetBaseException().Message, AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally { save.IsEnabled = true; save.Content = "保存设置"; }
            };
            dialog.ShowDialog();
        }

        /// <summary>
        /// Sets changedTheme only when the selection differs from savedTheme, e.g. saved "light"
        /// with "dark" chosen gives "dark", and the same value gives null.
        /// </summary>
        void ApplyFinalThemeSelection(Window owner,ComboBox theme,string action,out bool reopenSettingsAfter,out string changedTheme)
        {
            reopenSettingsAfter=false;
            changedTheme=null;
            string chosen=ChoiceValue(theme);
            if (chosen!=savedTheme)
                changedTheme=chosen;
        }
    }
}
