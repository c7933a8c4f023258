/*
 * Entry point that checks a startup request and then enforces a single resident instance. It
 * checks that the id in the startup file name matches the invocation read from that file, and that
 * the prepare flags agree. A secondary instance forwards the request to the primary, writes the
 * reply to a file beside the startup file, and exits. The primary runs a WPF application with a
 * resident host until something shuts it down explicitly. Errors are written to the status file or
 * shown in a message box, and the exit code is 1.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Shapes;
using System;

namespace PdfWorkbench
{
internal static class QuickProgram
{
    [STAThread]
    static int Main(string[] args)
    {
        // args[0] keys both the single-instance check and the host, args[1] is the startup file,
        // args[2] is the status file, and args[3] equal to "--prepare" selects prepare-only mode.
        var startup = args.Length > 1 ? args[1] : null;
        var statusPath = args.Length > 2 ? args[2] : null;
        var prepareOnly = args.Length > 3 && args[3] == "--prepare";
        // The id is taken before the try block, so the catch block can still report it when a
        // later check fails.
        var startupId = StartupRequestId(startup);
        try
        {
            if (args.Length < 2) throw new ArgumentException("请从 Quicker 的 PDF工作台动作启动。");
            string currentExecutable;
            using (var current = Process.GetCurrentProcess())
                currentExecutable = current.MainModule.FileName;
            using (var single = new QuickSingleInstance(args[0]))
            {
                var invocation = single.ReadStartupInvocation(startup, currentExecutable);
                if (invocation.PrepareOnly != prepareOnly)
                    throw new InvalidOperationException("后台准备类型与启动参数不匹配。");
                if (!string.Equals(startupId, invocation.Id, StringComparison.Ordinal))
                    throw new System.IO.InvalidDataException("启动文件名与请求中的会话标识不匹配。");
                startupId = invocation.Id;
                if (!single.IsPrimary)
                {
                    // A prepare request sent to a secondary instance has nothing to do, because a
                    // primary already exists.
                    if (prepareOnly) return 0;
                    var reply = single.ForwardToPrimary(startup, currentExecutable);
                    try { QuickResidentHost.WriteStatusFile(startup + ".accepted.json", reply.ToPacket()); }
                    catch (Exception) { }
                    // A reply that asks for a restart still counts as success, exit code 0.
                    return reply.Ok || reply.RestartRequired ? 0 : 1;
                }
                // The application keeps running when no window is open, until the host calls
                // Shutdown.
                var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                using (var host = new QuickResidentHost(application, single, args[0], currentExecutable))
                {
                    if (prepareOnly) host.StartPrepared(invocation);
                    else host.StartInitial(invocation);
                    application.Run();
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Prepare-only failures are reported only through the exit code: no status file and no
            // message box.
            if (prepareOnly) return 1;
            try
            {
                if (!string.IsNullOrWhiteSpace(statusPath))
                {
                    using (var me = Process.GetCurrentProcess())
                        QuickResidentHost.WriteStatusFile(statusPath,
                            new { id = startupId, ok = false, restartRequired = false,
                                message = ex.GetBaseException().Message, pid = me.Id,
                                startTimeUtc = me.StartTime.ToUniversalTime().Ticks });
                }
                else MessageBox.Show(ex.GetBaseException().Message, "PDF工作台", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// The file name must be exactly "launch-" (7), then 32 hex digits in Guid "N" format, then
    /// ".json" (5), 44 characters in total. The 32-character value is returned unchanged. Any other
    /// name, or a blank path, gives "".
    /// </summary>
    static string StartupRequestId(string startup)
    {
        if (string.IsNullOrWhiteSpace(startup)) return "";
        var name = System.IO.Path.GetFileName(startup);
        if (name.Length != 44 || !name.StartsWith("launch-", StringComparison.Ordinal) ||
            !name.EndsWith(".json", StringComparison.Ordinal)) return "";
        var value = name.Substring(7, 32);
        Guid parsed;
        return Guid.TryParseExact(value, "N", out parsed) ? value : "";
    }
}

}
