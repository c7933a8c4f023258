/*
 * Ties a started process to a Windows job object created with the kill-on-close limit. Kill ends
 * the whole job, and closing the handle in Dispose ends whatever processes are still in it.
 * Children the process starts after it is assigned are placed in the same job. On other platforms
 * no job is created and the handle stays zero, so Kill and Dispose do nothing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PdfWorkbench
{
    // 把一个处理组件进程及其子进程放进 Windows 作业对象：取消时一并结束，释放时也不留下子进程。
    // 没有作业对象的系统上只作普通包装，结束进程由调用方完成。
    internal sealed class QuickProcessGroup : IDisposable
    {
        private IntPtr job;

        internal QuickProcessGroup(Process process)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw new InvalidOperationException("无法创建处理组件的进程组。");
            // Kill-on-close ties the processes' lifetime to the job handle, so disposing the group
            // is enough to end them.
            var limits = new JobObjectExtendedLimitInformation { LimitFlags = 0x2000 }; // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
            // The byte size is taken from the struct, so its field order and types must match the
            // native extended limit layout.
            if (!SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(typeof(JobObjectExtendedLimitInformation)))
                || !AssignProcessToJobObject(job, process.Handle))
            {
                // Releases the job handle before throwing, so a failed constructor leaves no
                // handle behind.
                Dispose();
                throw new InvalidOperationException("无法把处理组件加入进程组。");
            }
        }

        internal void Kill()
        {
            if (job != IntPtr.Zero) TerminateJobObject(job, 1);
        }

        public void Dispose()
        {
            if (job != IntPtr.Zero) CloseHandle(job);
            // Zeroing the handle makes a second Dispose or a later Kill a no-op.
            job = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JobObjectExtendedLimitInformation
        {
            public long PerProcessUserTimeLimit, PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass, SchedulingClass;
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount;
            public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")]
        private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref JobObjectExtendedLimitInformation info, int length);
        [DllImport("kernel32.dll")]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")]
        private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
