// STAND-IN for Quicker, the automation tool that starts PdfWorkbench from its "PDF工作台" action and can't
// be had here. `QuickerStandIn start <dataRoot> <file>...` does what the action does: writes a launch file
// (launch-<id>.json in the data root: this process's pid and start time, the files as paths, an eventPrefix
// inside the data root), runs PdfWorkbench.exe <dataRoot> <launch> <status>, prints what comes back
// (<launch>.ready.json, <launch>.accepted.json from a second instance, the status file on failure,
// <launch>.session.done), answers the bridges on eventPrefix (QuickerBridge) until the window closes, and
// ends the session as Quicker does, by deleting the launch file.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace QuickerStandIn {
    internal static class Program {
        private static int Main(string[] args) {
            if (args.Length < 2 || args[0] != "start") {
                Console.Error.WriteLine("用法：QuickerStandIn start <数据目录> <文件>...");
                return 2;
            }
            string root = Path.GetFullPath(args[1]), id = Guid.NewGuid().ToString("N");
            string launch = Path.Combine(root, "launch-" + id + ".json"), status = launch + ".status.json";
            string prefix = Path.Combine(root, "events", id);
            string home = AppDomain.CurrentDomain.BaseDirectory, executable = Path.Combine(home, "PdfWorkbench.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(prefix));
            File.WriteAllText(prefix, "");
            using (var me = Process.GetCurrentProcess())
                QuickerBridge.Write(launch, new {
                    id, prepare = false, hostPid = me.Id, hostStartedUtcTicks = me.StartTime.ToUniversalTime().Ticks,
                    expectedExecutable = executable, paths = args.Skip(2).Select(Path.GetFullPath).ToArray(), input = "",
                    eventPrefix = prefix, likeAvailable = true
                });
            var bridge = new QuickerBridge(prefix, Path.Combine(home, "cloud"));
            var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
            int code = 1;
            try {
                using (var worker = Process.Start(new ProcessStartInfo(executable, Quote(root) + " " + Quote(launch) + " " + Quote(status)) { UseShellExecute = false })) {
                    bool ready = false, accepted = false;
                    while (!stop.IsCancellationRequested) {
                        bridge.Poll(stop.Token);
                        bool ok, attached;
                        if (!ready && Show(launch + ".ready.json", out ok, out attached)) {
                            ready = true;
                            code = ok ? 0 : 1;
                            if (!ok || attached) break;
                        }
                        if (!accepted && Show(launch + ".accepted.json", out ok, out attached)) {
                            accepted = true;
                            code = ok ? 0 : 1;
                            if (!ok) break;
                        }
                        if (Show(status, out ok, out attached) || Show(launch + ".session.done", out ok, out attached)) break;
                        if (worker.HasExited && !File.Exists(launch + ".accepted.json")) {
                            if (!ready) Console.WriteLine("PdfWorkbench 已退出（代码 " + worker.ExitCode + "），没有返回启动状态。");
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
            } finally {
                File.Delete(launch);
                File.Delete(prefix);
            }
            return code;
        }

        private static bool Show(string path, out bool ok, out bool attached) {
            ok = attached = false;
            if (!File.Exists(path)) return false;
            string text = File.ReadAllText(path);
            Console.WriteLine(Path.GetFileName(path) + ": " + text);
            var packet = (System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text);
            ok = packet.ContainsKey("ok") && true.Equals(packet["ok"]);
            attached = packet.ContainsKey("attached") && true.Equals(packet["attached"]);
            return true;
        }

        private static string Quote(string value) { return "\"" + value + "\""; }
    }
}
