/*
 * Runs quick file operations from a window, either by opening a dedicated manager, by showing the
 * parameter panel for the clicked file, or by executing at once with stored defaults. Before a
 * direct run, at most one missing required value is asked for in a small modal dialog, and the run
 * is dropped if that dialog is cancelled. A password prompt checks its candidate by probing the
 * file asynchronously and closes itself only when the probe no longer asks for a password. Mouse
 * wheel input over the preview is added up and throttled, so that one flick turns exactly one
 * page. These paths share the window's session, its busy and closing flags, the preview page
 * fields and the parameter override fields.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench
{
    public sealed partial class QuickWindow : Window
    {
        /// <summary>
        /// Holds a password dialog's controls and its state; accepted and acceptedPassword are set
        /// only after a successful probe, so whoever reads them once the dialog has closed can tell
        /// success from dismissal.
        /// </summary>
        private sealed class PasswordPrompt
        {
            public Window dialog;
            public PasswordBox input;
            public Button open;
            public TextBlock error;
            /// <summary>
            /// Set while a probe is awaited, so repeated Enter presses or clicks cannot start a
            /// second probe at the same time.
            /// </summary>
            public bool validating;
            public bool accepted;
            public string acceptedPassword;
        }

        /// <summary>
        /// Async void handler, so every failure is handled here. The button is disabled during the
        /// probe, and the dialog is closed on success or cancellation, or shows an error message
        /// otherwise.
        /// </summary>
        private async void ValidatePassword(PasswordPrompt prompt, string path, CancellationToken validationToken)
        {
            if (prompt.validating || validationToken.IsCancellationRequested)
            {
                return;
            }
            prompt.validating = true;
            prompt.open.IsEnabled = false;
            prompt.error.Visibility = Visibility.Collapsed;
            // The password is read before the await, so any typing during the probe does not
            // change which value gets accepted.
            string candidate = prompt.input.Password;
            try
            {
                Dictionary<string, object> probe = await session.ProbeAsync(path, candidate, validationToken, false);
                // The dialog may have been closed, or the token cancelled, while the probe ran; in
                // that case no control is touched.
                if (validationToken.IsCancellationRequested || !prompt.dialog.IsVisible)
                {
                    return;
                }
                // If the probe still reports that a password is needed, the candidate was wrong;
                // the text is selected so the user can retype it at once.
                if (ProbeNeedsPassword(probe))
                {
                    prompt.error.Text = "密码不正确，请重新输入。";
                    prompt.error.Visibility = Visibility.Visible;
                    prompt.input.Focus();
                    prompt.input.SelectAll();
                }
                else
                {
                    // Both fields are set before Close so that code running once the dialog has
                    // closed sees the accepted password.
                    prompt.acceptedPassword = candidate;
                    prompt.accepted = true;
                    prompt.dialog.Close();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the dialog silently and leaves accepted false.
                if (prompt.dialog.IsVisible)
                {
                    prompt.dialog.Close();
                }
            }
            catch (Exception error)
            {
                // Any other failure is shown as its innermost message, but only while the dialog
                // is still open and not cancelled.
                if (!validationToken.IsCancellationRequested && prompt.dialog.IsVisible)
                {
                    prompt.error.Text = error.GetBaseException().Message;
                    prompt.error.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // The flag is always cleared, but the button is re-enabled only if the dialog can
                // still be used.
                prompt.validating = false;
                if (prompt.dialog.IsVisible && !validationToken.IsCancellationRequested)
                {
                    prompt.open.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Turns wheel input over the preview into single page steps, and only when a preview with
        /// at least two pages and an image is open.
        /// </summary>
        private async void Preview_MouseWheel(object sender, MouseWheelEventArgs args)
        {
            // While scan correction is active, wheel input over its tool elements is left to those
            // tools.
            if (scanCorrectionActive && IsScanPreviewToolElement(args.OriginalSource as DependencyObject))
            {
                return;
            }
            if (!previewOpen || closed || previewTotal < 2 || previewImage.Source == null)
            {
                return;
            }
            // Text boxes keep the wheel for their own scrolling.
            if (args.OriginalSource is TextBox)
            {
                return;
            }
            // The event is marked handled before any throttling, so the preview does not scroll
            // even while deltas are only being collected.
            args.Handled = true;
            DateTime now = DateTime.UtcNow;
            // A pause of more than 350 ms starts a fresh total, so small leftover deltas from an
            // earlier gesture do not add up.
            if ((now - lastPreviewWheel).TotalMilliseconds > 350)
            {
                previewWheelDelta = 0;
            }
            previewWheelDelta += args.Delta;
            // A step needs a total of at least 120 and 140 ms since the last step; otherwise the
            // total keeps growing. For example, touchpad deltas of -40, -40, -40 arriving in quick
            // succession reach -120 and trigger one step.
            if (Math.Abs(previewWheelDelta) < 120 || (now - lastPreviewWheel).TotalMilliseconds < 140)
            {
                return;
            }
            // A negative total means scrolling down, which goes to the next page: page 3 with a
            // total of -120 gives target 4.
            int target = previewPage + (previewWheelDelta < 0 ? 1 : -1);
            previewWheelDelta = 0;
            lastPreviewWheel = now;
            // The total is reset even when the target is out of range, so scrolling past the first
            // or last page does nothing.
            if (target >= 1 && target <= previewTotal)
            {
                await LoadPreview(target);
            }
        }

        /// <summary>
        /// Fills in missing required arguments in place; returns true when the operation may run
        /// and false when the user cancels.
        /// </summary>
        private async Task<bool> CompleteRequiredDefaultArgumentsAsync(Op op, Dictionary<string, object> args)
        {
            // Normalization runs first because the new-password check below reads the normalized
            // arguments.
            QuickPasswordOperationOptions.NormalizeArguments(op.Key, args);
            if (op.Key == "imageWatermark")
            {
                object imagePath;
                // The image path must name an existing file; a missing, blank or stale path opens
                // the picker, and a null pick cancels.
                if (!args.TryGetValue("imagePath", out imagePath)
                    || string.IsNullOrWhiteSpace(Convert.ToString(imagePath))
                    || !File.Exists(Convert.ToString(imagePath)))
                {
                    string selectedImage = SelectWatermarkImage(this);
                    if (selectedImage == null)
                    {
                        return false;
                    }
                    args["imagePath"] = selectedImage;
                }
                // Runs even when the path came from the stored defaults; any exception it raises
                // reaches the caller, which shows its message.
                ValidateImageWatermarkSelection(args);
                return true;
            }

            string key = null;
            string label = null;
            string note = "";
            bool secret = false;
            bool multiline = false;
            // Missing keys read as "", so the checks below treat absent and blank values alike.
            Func<string, string> value = delegate(string name)
            {
                return args.ContainsKey(name) ? Convert.ToString(args[name]) : "";
            };
            // Only the first branch that matches picks a field, so each call asks for at most one
            // value.
            if (op.Key == "delete" && string.IsNullOrWhiteSpace(value("pages")))
            {
                key = "pages";
                label = "要删除的页码";
                note = "例如 1,3-5。仅从输出副本删除，原文件保留。";
            }
            else if (op.Key == "watermark" && string.IsNullOrWhiteSpace(value("text")))
            {
                key = "text";
                label = "水印文字";
            }
            else if (op.Key == "crop" && string.IsNullOrWhiteSpace(value("margins")))
            {
                key = "margins";
                label = "裁剪边距（左、下、右、上）";
                note = "单位 pt，例如 12,12,12,12。裁剪不能用于脱敏。";
            }
            else if (QuickPasswordOperationOptions.NeedsNewPassword(op.Key, args))
            {
                // The new password is taken in a PasswordBox and written only into this run's
                // arguments.
                key = "newPassword";
                label = "新的打开密码";
                secret = true;
                note = "仅用于本次输出，不保存为默认值。原文件需要密码时会另外询问。";
            }
            else if (op.Key == "bookmarks" && value("mode") == "import" && string.IsNullOrWhiteSpace(value("json")))
            {
                key = "json";
                label = "要导入的书签 JSON";
                multiline = true;
                note = "导入会替换输出副本的书签，原文件保留。";
            }
            else if (op.Key == "split" && value("mode") == "ranges" && string.IsNullOrWhiteSpace(value("groups")))
            {
                key = "groups";
                label = "分段页码";
                note = "例如 1-3;4-6;8,10。";
            }
            // Nothing is missing, so no dialog is shown.
            if (key == null)
            {
                return true;
            }

            Window dialog = NewDialog(op.Label, multiline ? 500 : 390, multiline ? 360 : 245, "requiredInput");
            DockPanel root = new DockPanel { Margin = new Thickness(14) };
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            // IsCancel lets Esc close the dialog, which leaves accepted false.
            Button cancel = SmallButton("取消", "取消本次操作", delegate { dialog.Close(); });
            cancel.IsCancel = true;
            buttons.Children.Add(cancel);
            // Created with an empty handler; the real Click handler is attached below, once the
            // text box or password box it reads exists.
            Button process = SmallButton("处理", "使用其余默认参数处理当前选中文件", delegate { });
            process.Style = (Style)dialog.FindResource("Q.PrimaryButton");
            // For multiline JSON, Enter must insert a line break, so the button is not the
            // default.
            process.IsDefault = !multiline;
            buttons.Children.Add(process);

            StackPanel body = new StackPanel();
            body.Children.Add(Text(label, 14, true));
            TextBox text = null;
            PasswordBox password = null;
            if (secret)
            {
                password = new PasswordBox { Margin = new Thickness(0, 9, 0, 8), MinHeight = 34 };
                body.Children.Add(password);
            }
            else
            {
                text = new TextBox
                {
                    Margin = new Thickness(0, 9, 0, 8),
                    MinHeight = multiline ? 150 : 34,
                    AcceptsReturn = multiline,
                    TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
                };
                body.Children.Add(text);
            }
            if (note.Length > 0)
            {
                AddNote(body, note);
            }
            TextBlock error = Text("", 12, false);
            error.Visibility = Visibility.Collapsed;
            error.SetResourceReference(TextBlock.ForegroundProperty, "Q.Error");
            body.Children.Add(error);

            bool accepted = false;
            process.Click += delegate
            {
                // Passwords are taken exactly as typed, while text is trimmed, so "  1,3-5 " is
                // stored as "1,3-5".
                string entered = secret ? password.Password : text.Text.Trim();
                if (string.IsNullOrWhiteSpace(entered))
                {
                    error.Text = "请填写" + label + "。";
                    error.Visibility = Visibility.Visible;
                    return;
                }
                // Arguments are written only on acceptance, so cancelling leaves args unchanged.
                args[key] = entered;
                accepted = true;
                dialog.Close();
            };
            root.Children.Add(new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            dialog.Content = root;
            // Focus is set once the dialog has loaded, on whichever input exists.
            dialog.Loaded += delegate
            {
                if (secret)
                {
                    password.Focus();
                    return;
                }
                text.Focus();
            };
            // ShowDialog blocks until the dialog closes, and the await completes at once, so
            // accepted already holds the final choice.
            dialog.ShowDialog();
            await Task.FromResult(0);
            return accepted;
        }

        /// <summary>
        /// Async void entry point, which routes the clicked file to a manager, to the parameter
        /// panel or to a direct run.
        /// </summary>
        private async void ActivateFileOperation(Op operation, QuickFile file, bool options)
        {
            // Ignored while busy, while closing or for a recycled operation.
            if (busy || closed || closingWindows || IsOperationRecycled(OperationIdentity(operation)))
            {
                return;
            }
            // Scan correction stays active only for a scan operation that is run directly.
            if (scanCorrectionActive)
            {
                if (!IsScanOperation(operation.Key) || options)
                {
                    EndScanCorrection();
                }
            }
            // The clicked file must still be in the session; paths are compared
            // case-insensitively.
            QuickFile selectedFile = session.Files.FirstOrDefault(delegate(QuickFile item)
            {
                return string.Equals(item.Path, file.Path, StringComparison.OrdinalIgnoreCase);
            });
            if (selectedFile == null)
            {
                return;
            }
            // Input requirements are checked for direct runs and for the page manager; a non-empty
            // reason is shown as an error and stops the action.
            if (!options || operation.Key == "pageManager")
            {
                string reason = InputReason(
                    operation,
                    new List<QuickFile> { selectedFile });
                if (reason.Length > 0)
                {
                    ShowMessage(reason, true);
                    return;
                }
            }
            StopAutoClose(true);
            // Retry state from an earlier edited run is cleared before any new action.
            editedRetryPrevious = null;
            editedRetryRun = null;
            editedRetryPaths = null;
            if (LibraryOpen)
            {
                HideOperationLibrary();
            }
            string[] targetPaths = new[] { selectedFile.Path };

            if (operation.Key == "pageManager")
            {
                OpenPageManager(selectedFile.Path);
                RecordOperationUsage(operation, FavoriteFileType(selectedFile));
                return;
            }
            if (!options && operation.Key == "bookmarks" && !IsPresetFunction(operation))
            {
                OpenBookmarkManager(selectedFile.Path);
                RecordOperationUsage(operation, FavoriteFileType(selectedFile));
                return;
            }
            // Metadata without presets goes through the options path.
            if (!options && operation.Key == "metadata" && !IsPresetFunction(operation))
            {
                options = true;
            }
            if (options)
            {
                // The parameter panel must resolve the clicked file even when
                // it is not the selection.
                List<string> savedOverride = parameterFileOverride;
                // The previous override and page scope are restored only if showing the panel
                // throws; on success they stay pointed at the clicked file.
                PageFavoriteScope savedPageScope = parameterPageScope;
                try
                {
                    // The current draft is captured before drafts is read for this operation.
                    CaptureDraft();
                    ParameterDraft ownDraft;
                    Dictionary<string, object> draftValues = drafts.TryGetValue(DraftKey(operation), out ownDraft) && ownDraft != null
                        ? ownDraft.Values
                        : null;
                    // Only preset functions get a seed, rebased from their saved draft values;
                    // other operations pass null.
                    Dictionary<string, object> seed = IsPresetFunction(operation)
                        ? RebasePresetFunctionDraft(operation, draftValues)
                        : null;
                    parameterFileOverride = new List<string> { selectedFile.Path };
                    parameterPageScope = null;
                    ShowParameters(operation, seed, true, IsPresetFunction(operation));
                }
                catch (Exception error)
                {
                    parameterFileOverride = savedOverride;
                    parameterPageScope = savedPageScope;
                    ShowMessage(error.GetBaseException().Message, true);
                }
                return;
            }

            try
            {
                HideParameters();
                activeOperation = operation.Key;
                activeLabel = operation.Label;
                // The stored defaults are completed in place and then passed to the run.
                Dictionary<string, object> defaults = GetOperationDefaults(operation);
                // A false result means the user cancelled the prompt or the image picker, so
                // nothing runs.
                if (!await CompleteRequiredDefaultArgumentsAsync(operation, defaults))
                {
                    return;
                }
                await ExecuteOperation(operation.Key, operation.Label, defaults, null, targetPaths, null, null, operation);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                ShowMessage(error.GetBaseException().Message, true);
            }
        }
    }
}
