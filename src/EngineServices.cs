/*
 * Holds the delegates a host supplies to the processing engine, plus the plain data passed to and
 * returned from them. That data is a process request with its accepted exit codes, the captured
 * result, and a per-task context carrying cancellation, progress, output and warning callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace PdfWorkbench
{
    public sealed class EngineServices
    {
        public Func<string, string> ResolveTool;
        /// <summary>
        /// Runs a ProcessSpec for the given job and returns its exit code with both captured output
        /// streams.
        /// </summary>
        public Func<ProcessSpec, JobContext, ProcessResult> RunProcess;
        public Action<JobContext> EnsureMarkdownResources;
        public Func<string, JobContext, string> RecognizeImage;
    }

    public sealed class ProcessSpec
    {
        public string FileName;
        public List<string> Arguments;
        public string WorkingDirectory;
        /// <summary>
        /// Exit codes this run accepts as success.
        /// </summary>
        public int[] SuccessExitCodes;
    }

    public sealed class ProcessResult
    {
        public int ExitCode;
        public string Stdout;
        public string Stderr;
    }

    public sealed class JobContext
    {
        public string TaskId;
        public string TempDirectory;
        // 组件的输出只能落在任务目录内。
        public string ScratchRoot { get { return TempDirectory; } }
        public CancellationToken CancellationToken;
        public Action<int, string> Progress;
        public Action<string> AddOutput;
        public Action<string> Warn;
        public Func<string, string> PublishedOutputPath;
        public Action<Dictionary<string, object>> ImageGroupCheckpoint;
        public Action ImageGroupSkippedOutput;
        public string ImageGroupOutputSignature;
    }
}
