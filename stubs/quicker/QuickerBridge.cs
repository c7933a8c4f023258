// STAND-IN for Quicker (the automation tool that hosts PdfWorkbench), which can't be had here: Quicker's
// side of the file bridges on a session's eventPrefix. Each request is a file that PdfWorkbench writes and
// renames into place; the stand-in renames it to <kind>.consumed while it works, writes the answer and
// removes the .consumed file. OCR runs Debian's tesseract (chi_sim+eng) for both engines; settings sync
// reads and writes one file per key in a folder of its own (in place of Quicker's cloud); a like request is
// recorded and answered.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace QuickerStandIn {
    public sealed class QuickerBridge {
        private readonly string prefix, cloud;

        public QuickerBridge(string eventPrefix, string cloudDirectory) {
            prefix = eventPrefix;
            cloud = cloudDirectory;
        }

        public void Run(CancellationToken token) {
            while (!token.IsCancellationRequested) {
                Poll(token);
                Thread.Sleep(100);
            }
        }

        public void Poll(CancellationToken token) {
            AnswerOcr(token);
            AnswerSync();
            AnswerLike();
        }

        // .ocr.request {id, image, engine} -> .ocr.<id>.result {id, engine, recognized, content, error, fallbackEligible, cancelled}
        private void AnswerOcr(CancellationToken token) {
            var request = Take("ocr");
            if (request == null) return;
            string id = Text(request, "id"), engine = Text(request, "engine"), cancel = prefix + ".ocr." + id + ".cancel";
            object answer;
            try {
                string content;
                bool cancelled = !Tesseract(Text(request, "image"), cancel, token, out content);
                answer = new { id, engine, recognized = !cancelled, content, error = "", fallbackEligible = false, cancelled };
            } catch (Exception ex) {
                answer = new { id, engine, recognized = false, content = "", error = "OCR 未完成：" + ex.Message, fallbackEligible = false, cancelled = false };
            }
            Finish("ocr", prefix + ".ocr." + id + ".result", answer);
        }

        private static bool Tesseract(string image, string cancel, CancellationToken token, out string content) {
            var start = new ProcessStartInfo("tesseract", "\"" + image + "\" stdout -l chi_sim+eng") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1"; // tesseract's OpenMP threads slow it down many times on a busy machine
            using (var process = Process.Start(start)) {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                while (!process.WaitForExit(100)) {
                    if (File.Exists(cancel) || token.IsCancellationRequested) {
                        process.Kill();
                        content = "";
                        return false;
                    }
                }
                if (process.ExitCode != 0) throw new InvalidOperationException(error.Result.Trim());
                content = output.Result.Trim();
                return true;
            }
        }

        // .sync.request {id, operation: read|write, key, value} -> .sync.<id>.result {id, isSuccess, value | message}
        private void AnswerSync() {
            var request = Take("sync");
            if (request == null) return;
            string id = Text(request, "id"), operation = Text(request, "operation"), key = Text(request, "key");
            string file = Path.Combine(cloud, key);
            object answer;
            if (File.Exists(prefix + ".sync." + id + ".cancel")) answer = new { id, isSuccess = false, cancelled = true };
            else if (key.Length == 0 || Path.GetFileName(key) != key) answer = new { id, isSuccess = false, message = "同步键无效。" };
            else if (operation == "write") {
                Directory.CreateDirectory(cloud);
                File.WriteAllText(file, Text(request, "value"), new UTF8Encoding(false));
                answer = new { id, isSuccess = true };
            } else if (operation == "read") answer = new { id, isSuccess = true, value = File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : "" };
            else answer = new { id, isSuccess = false, message = "不支持的同步操作：" + operation };
            Finish("sync", prefix + ".sync." + id + ".result", answer);
        }

        // .like.request {action: like|hide, hideLike} -> .like.result {rtn, message}; .like.consumed stays: one like a session.
        private void AnswerLike() {
            var request = Take("like");
            if (request == null) return;
            bool like = Text(request, "action") == "like";
            Write(prefix + ".like.result", new { rtn = like ? "OK" : "HIDDEN", message = like ? "Quicker 替身已记录本次点赞。" : "" });
        }

        private Dictionary<string, object> Take(string kind) {
            string request = prefix + "." + kind + ".request", consumed = prefix + "." + kind + ".consumed";
            if (!File.Exists(request) || File.Exists(consumed)) return null;
            File.Move(request, consumed);
            return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(consumed, Encoding.UTF8));
        }

        private void Finish(string kind, string result, object answer) {
            Write(result, answer);
            File.Delete(prefix + "." + kind + ".consumed");
        }

        internal static void Write(string path, object value) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
            File.Move(temporary, path);
        }

        private static string Text(Dictionary<string, object> source, string key) {
            object value;
            return source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }
    }
}
