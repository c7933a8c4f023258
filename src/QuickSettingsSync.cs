/*
 * Syncs portable settings through the Quicker bridge in two steps. PrepareSyncAsync reads the head
 * record and then either uploads or downloads; for a download, ApplyPrepared later hands the cloud
 * dictionary to the session. An upload writes every segment under a fresh revision and re-reads
 * the head before replacing it, so the head only names segments that were already written. A
 * download fetches the segments the head names, checks the SHA-256 of the joined Base64, decodes
 * the JSON and merges it into settings.json under an in-process lock and a cross-process mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PdfWorkbench
{
    /// <summary>
    /// Carries the outcome of both steps: Conflict marks an upload stopped because the head
    /// changed, and Pending marks a downloaded dictionary in Cloud that still awaits ApplyPrepared.
    /// </summary>
    public sealed class QuickSettingsSyncResult
    {
        public bool Success { get; set; }
        public bool Conflict { get; set; }
        public bool Pending { get; set; }
        public bool Applied { get; set; }
        public string Message { get; set; }
        internal Dictionary<string, object> Cloud { get; set; }
    }

    // 通过 Quicker 的设置同步桥接（RequestSettingsCloud）上传或取回便携设置。
    // 云端保存一个头记录（修订号、分段数、SHA-256）和按修订号分段的 Base64 内容；本机专用的路径与窗口位置不上传、不替换。
    public sealed class QuickSettingsSync : IDisposable
    {
        private const string HeadKey = "sample.pdfworkbench.settings.v1.head";
        private const string RecordPrefix = "sample.pdfworkbench.settings.v1.r.";
        /// <summary>
        /// Payload characters per segment. A 100000-character payload needs (100000 + 47999) /
        /// 48000 = 3 segments, holding 48000, 48000 and 4000 characters.
        /// </summary>
        private const int SegmentLength = 48000;
        /// <summary>
        /// Shared by upload and apply, so these keys neither leave this machine nor get overwritten
        /// from the cloud.
        /// </summary>
        internal static readonly string[] LocalOnly = { "outputDirectory", "libreOfficePath", "panelPosition", "compactPanelPosition", "deferStartupDependencies" };
        private readonly QuickSession session;
        /// <summary>
        /// Cancelled by Dispose and linked into each prepare call, which cancels the token passed
        /// to every bridge request.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        internal QuickSettingsSync(QuickSession session) { this.session = session; }

        // direction：local 上传本机已保存的设置；cloud 读取云端设置，待 ApplyPrepared 应用。
        public async Task<QuickSettingsSyncResult> PrepareSyncAsync(string direction, CancellationToken cancellation)
        {
            if (direction != "local" && direction != "cloud") throw new ArgumentException("同步方向应为 local 或 cloud。");
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token))
            {
                try
                {
                    string head = await ReadAsync(HeadKey, linked.Token).ConfigureAwait(false);
                    return direction == "local" ? await UploadAsync(head, linked.Token).ConfigureAwait(false) : await DownloadAsync(head, linked.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is InvalidOperationException || error is InvalidDataException || error is FormatException)
                {
                    return new QuickSettingsSyncResult { Message = "设置同步未完成，本机设置保留：" + error.Message };
                }
            }
        }

        public QuickSettingsSyncResult ApplyPrepared(QuickSettingsSyncResult prepared, bool applyPreviews)
        {
            // Upload results, failed results and null come back unchanged, so only a pending
            // download is applied.
            if (prepared == null || !prepared.Pending || prepared.Cloud == null) return prepared;
            session.ApplySyncedSettings(prepared.Cloud);
            return new QuickSettingsSyncResult { Success = true, Applied = true, Message = "已应用云端设置，原配置已备份为 settings.json.bak。" };
        }

        public void Dispose() { lifetime.Cancel(); }

        private async Task<QuickSettingsSyncResult> UploadAsync(string head, CancellationToken cancellation)
        {
            Dictionary<string, object> portable = session.StoredSettingsForSync();
            foreach (string key in LocalOnly) portable.Remove(key);
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(portable)));
            int count = (payload.Length + SegmentLength - 1) / SegmentLength;
            if (count > 1000) throw new InvalidDataException("设置内容过大，无法同步。");
            // A new revision for each upload keeps its segment keys apart from those the current
            // head points to.
            string revision = Guid.NewGuid().ToString("N");
            for (int index = 0; index < count; index++)
                await WriteAsync(RecordPrefix + revision + "." + index, payload.Substring(index * SegmentLength, Math.Min(SegmentLength, payload.Length - index * SegmentLength)), cancellation).ConfigureAwait(false);
            // The head was read once at the start. If another device replaced it meanwhile, this
            // upload leaves the head alone and its own segments stay unreferenced.
            if (await ReadAsync(HeadKey, cancellation).ConfigureAwait(false) != head)
                return new QuickSettingsSyncResult { Success = true, Conflict = true, Message = "云端设置在上传期间已被其他设备更新，本次未覆盖；请先同步云端设置。" };
            await WriteAsync(HeadKey, new JavaScriptSerializer().Serialize(new { revision, count, sha256 = Hash(payload) }), cancellation).ConfigureAwait(false);
            return new QuickSettingsSyncResult { Success = true, Message = "已上传本机设置。" };
        }

        private async Task<QuickSettingsSyncResult> DownloadAsync(string headText, CancellationToken cancellation)
        {
            // ReadAsync yields an empty string for a missing or null value, so an empty head means
            // nothing has been uploaded.
            if (string.IsNullOrWhiteSpace(headText)) return new QuickSettingsSyncResult { Success = true, Message = "云端还没有设置，可先上传本机设置。" };
            var head = new JavaScriptSerializer().DeserializeObject(headText) as Dictionary<string, object>;
            if (head == null || !head.ContainsKey("revision") || !head.ContainsKey("count") || !head.ContainsKey("sha256")) throw new InvalidDataException("云端设置头记录无效。");
            string revision = Convert.ToString(head["revision"]);
            int count = Convert.ToInt32(head["count"]);
            // The revision must be the 32 lowercase hex digits of a Guid "N" string. The count
            // must fall in the same 1 to 1000 range that upload enforces, which also bounds the
            // keys read below.
            if (!Regex.IsMatch(revision, "^[0-9a-f]{32}$") || count < 1 || count > 1000) throw new InvalidDataException("云端设置头记录无效。");
            var payload = new StringBuilder();
            for (int index = 0; index < count; index++) payload.Append(await ReadAsync(RecordPrefix + revision + "." + index, cancellation).ConfigureAwait(false));
            // The hash covers the joined Base64 text, the same string that upload hashed, so a
            // missing or stale segment fails here before decoding.
            if (Hash(payload.ToString()) != Convert.ToString(head["sha256"])) throw new InvalidDataException("云端设置内容不完整，请重新上传。");
            var cloud = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(Convert.FromBase64String(payload.ToString()))) as Dictionary<string, object>;
            if (cloud == null) throw new InvalidDataException("云端设置内容无效。");
            return new QuickSettingsSyncResult { Success = true, Pending = true, Cloud = cloud, Message = "已读取云端设置。" };
        }

        private async Task<string> ReadAsync(string key, CancellationToken cancellation)
        {
            Dictionary<string, object> answer = await Request("read", key, "", cancellation).ConfigureAwait(false);
            object value;
            return answer.TryGetValue("value", out value) && value != null ? Convert.ToString(value) : "";
        }

        private Task WriteAsync(string key, string value, CancellationToken cancellation)
        {
            return Request("write", key, value, cancellation);
        }

        private async Task<Dictionary<string, object>> Request(string operation, string key, string value, CancellationToken cancellation)
        {
            Dictionary<string, object> answer = await session.RequestSettingsCloud(operation, key, value, cancellation).ConfigureAwait(false);
            // Every bridge reply must carry a boolean isSuccess. A false one becomes an
            // InvalidOperationException carrying the bridge's message or a default text.
            if (!(bool)answer["isSuccess"])
            {
                object message;
                throw new InvalidOperationException(answer.TryGetValue("message", out message) && message != null ? Convert.ToString(message) : "Quicker 未能完成设置同步。");
            }
            return answer;
        }

        private static string Hash(string value)
        {
            // Base64 is pure ASCII, so ASCII encoding loses nothing; the digest is written as 64
            // lowercase hex characters.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.ASCII.GetBytes(value))).Replace("-", "").ToLowerInvariant();
        }
    }

    public sealed partial class QuickSession
    {
        // 用云端便携设置替换已保存配置：本机专用项与已隐藏的点赞入口保留，原文件留作 .bak，随后重新载入。
        internal void ApplySyncedSettings(Dictionary<string, object> cloud)
        {
            ThrowIfDisposed();
            // The lock serializes callers in this process, and the named mutex serializes other
            // windows writing the same file.
            lock (settingsGate) using (var mutex = new Mutex(false, SettingsMutexName()))
            {
                bool owned = false;
                try
                {
                    try { owned = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("另一窗口正在保存设置，请稍后重试。");
                    var path = Path.Combine(root, "settings.json");
                    var document = File.Exists(path) ? ReadObject(path, 1 << 20) : new Dictionary<string, object>();
                    // Checked before merging, so cloud data cannot un-hide a like entry that was
                    // hidden on this machine.
                    bool hidden = HasHiddenMarker(document);
                    // Cloud keys overwrite existing ones, local-only keys keep this machine's
                    // values, and keys absent from the cloud stay as they were.
                    foreach (var entry in cloud.Where(entry => !QuickSettingsSync.LocalOnly.Contains(entry.Key))) document[entry.Key] = entry.Value;
                    if (hidden) document["likeHidden"] = true;
                    SettingsFrom(document);
                    WriteAtomic(path, document, true);
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
            ReloadSettingsAfterSync();
        }
    }
}
