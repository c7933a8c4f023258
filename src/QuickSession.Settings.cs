/*
 * Holds the settings-window members of the session. The Office DPI is kept in memory until
 * settings are saved and falls back to the saved value. The deferred like entry is handled by a
 * polling wait that merges its result and persists the hidden state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace PdfWorkbench
{
    // 设置窗口记下的工作区选项（OCR 结果文字是否保留中西文间距）。
    public sealed class WorkspaceState
    {
        public bool? UseCjkSpacing { get; set; }
    }

    // 设置窗口用到的会话成员：Office 文档清晰度，以及启动后再完成的点赞入口初始化。
    public sealed partial class QuickSession
    {
        /// <summary>
        /// Stays null until SetOfficeDpi runs; after that, the unsaved value takes precedence over
        /// settings.json.
        /// </summary>
        private int? officeDpi;

        internal bool LikeInitializationActive { get; private set; }

        // Office 文档清晰度（DPI），保存在 settings.json 的 officeDpi；0 表示自动。
        public int ExtractOfficeDpi()
        {
            lock (settingsGate)
            {
                object saved;
                return officeDpi ?? (savedSettings.TryGetValue("officeDpi", out saved) ? Convert.ToInt32(saved, CultureInfo.InvariantCulture) : 0);
            }
        }

        // 校验并记下新的清晰度，随下一次 SaveSettings 写入。
        public void SetOfficeDpi(string text)
        {
            int dpi;
            // NumberStyles.None rejects signs and separators, and && binds before ||, so only 0 or
            // 72 to 1200 pass: "50" and "-1" throw, while "0" and "300" are kept.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out dpi) || dpi != 0 && (dpi < 72 || dpi > 1200))
                throw new InvalidDataException("Office 文档清晰度请填写 72 到 1200 之间的 DPI，或填 0 自动选择。");
            lock (settingsGate) officeDpi = dpi;
        }

        // 启动时 Quicker 尚未装好点赞入口（likePending）：等待它写入 .like.init.result，最多 30 秒，随后合并隐藏状态。
        internal async Task<QuickLaunchReply> InitializeDeferredLikeEntryAsync()
        {
            // Stays true for the whole wait and is cleared in finally on every exit path.
            LikeInitializationActive = true;
            try
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                Dictionary<string, object> result;
                while (!TryReadLikeInitialization(out result))
                {
                    // If the pending flag clears before a result file appears, the reply only
                    // reports whether the entry is available.
                    if (!LikeInitializationPending) return new QuickLaunchReply { Ok = LikeAvailable };
                    if (DateTime.UtcNow >= deadline) throw new TimeoutException("Quicker 未在 30 秒内完成点赞入口初始化。");
                    // Polls every 200 ms. Session shutdown cancels the delay, and that exception,
                    // like the timeout, is caught below and marks initialization as failed.
                    await Task.Delay(200, lifetime.Token);
                }
                if (CompleteLikeInitialization(result)) PersistMergedLikeHidden();
                // On failure, the error text is the result's message, else its status, else an
                // empty string.
                return new QuickLaunchReply { Ok = !LikeInitializationFailed, Error = LikeInitializationFailed ? StringValue(result, "message", StringValue(result, "status", "")) : "" };
            }
            catch (Exception error)
            {
                FailLikeInitialization();
                return new QuickLaunchReply { Error = error.GetBaseException().Message };
            }
            finally { LikeInitializationActive = false; }
        }
    }
}
