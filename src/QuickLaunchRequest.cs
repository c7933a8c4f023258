/*
 * Holds the fields of one launch file after ReadStartupInvocation has checked its id, file name,
 * executable and host process. Paths is an empty array when the file lists none.
 */
namespace PdfWorkbench {
    /// <summary>One launch file from Quicker, as QuickSingleInstance.ReadStartupInvocation read it.</summary>
    internal sealed class QuickLaunchRequest {
        internal string Id { get; set; }
        internal bool PrepareOnly { get; set; }
        internal int HostPid { get; set; }
        internal long HostStartedUtcTicks { get; set; }
        internal string StartupPath { get; set; }
        internal string ExpectedExecutable { get; set; }
        internal string Fingerprint { get; set; }
        internal string[] Paths { get; set; }
        internal string Command { get; set; }
    }
}
