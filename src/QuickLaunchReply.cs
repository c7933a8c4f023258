using System;

namespace PdfWorkbench {
    /// <summary>The resident worker's answer to one launch request; ToPacket is what the forwarding process and Quicker read.</summary>
    internal sealed class QuickLaunchReply {
        public string Id { get; set; }
        public bool Ok { get; set; }
        public bool Attached { get; set; }
        public string Error { get; set; }
        public int WorkerPid { get; set; }
        public long WorkerStartedUtcTicks { get; set; }
        public bool LeaseCloseRetryable { get; set; }
        public bool RestartRequired { get; set; }
        public bool StateUnknown { get; set; }
        /// <summary>Runs after the reply has reached the forwarding process.</summary>
        public Action AfterReply { get; set; }

        /// <summary>
        /// The anonymous member names are the keys that the forwarding process and Quicker read, so
        /// renaming a property keeps the wire format only if the camelCase name here stays the
        /// same. AfterReply is never sent.
        /// </summary>
        internal object ToPacket() {
            return new { id = Id, ok = Ok, attached = Attached, error = Error, workerPid = WorkerPid, workerStartedUtcTicks = WorkerStartedUtcTicks,
                leaseCloseRetryable = LeaseCloseRetryable, restartRequired = RestartRequired, stateUnknown = StateUnknown };
        }
    }
}
