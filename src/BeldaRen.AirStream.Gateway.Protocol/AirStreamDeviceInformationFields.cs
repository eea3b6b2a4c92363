using BeldaRen.AirStream.Protocol;

namespace BeldaRen.AirStream.Gateway.Protocol
{
    /// <summary>
    /// Field names for device information properties
    /// </summary>
    [ClientDependency(ClientDependency.Optional)]
    public static class AirStreamDeviceInformationFields
    {
        /// <summary>
        /// Each value is the key string itself, so editing a value changes the key, while renaming
        /// a constant leaves it unchanged. This first group covers device-wide memory and
        /// virtual-memory totals.
        /// </summary>
        public const string TotalMemoryWired = "Wired";
        public const string TotalMemoryUsed = "Used";
        public const string TotalMemoryFree = "Free";
        public const string TotalMemoryActive = "Active Total";
        public const string TotalMemoryInactive = "Inactive Total";
        public const string TotalVMSize = "VM Size";
        public const string VMSwapUsed = "VM Swap Used";
        public const string VMPageOutBytes = "VM Page Out Bytes";
        public const string VMPageInBytes = "VM Page In Bytes";

        /// <summary>
        /// Disk keys come in pairs: a running count and its per-second rate, for both bytes and
        /// operations.
        /// </summary>
        public const string DiskBytesWritten = "Bytes Written";
        public const string DiskBytesRead = "Bytes Read";
        public const string DiskBytesWrittenPerSecond = "Bytes Written Per Second";
        public const string DiskBytesReadPerSecond = "Bytes Read Per Second";
        public const string DiskWriteOpsPerSecond = "Write Ops Per Second";
        public const string DiskReadOpsPerSecond = "Read Ops Per Second";
        public const string DiskWriteOps = "Write Ops";
        public const string DiskReadOps = "Read Ops";

        /// <summary>
        /// Network keys likewise pair running totals with per-second rates for bytes and packets.
        /// Errors and drops have only totals.
        /// </summary>
        public const string TotalNetPacketsOut = "Packets Out";
        public const string TotalNetPacketsIn = "Packets In";
        public const string TotalNetBytesOut = "Bytes Out";
        public const string TotalNetBytesIn = "Bytes In";
        public const string TotalNetErrorsOut = "Errors Out";
        public const string TotalNetDroppedOut = "Dropped Out";
        public const string TotalNetErrorsIn = "Errors In";
        public const string TotalNetDroppedIn = "Dropped In";
        public const string TotalNetBytesInPerSecond = "Bytes In Per Second";
        public const string TotalNetBytesOutPerSecond = "Bytes Out Per Second";
        public const string TotalNetPacketsInPerSecond = "Packets In Per Second";
        public const string TotalNetPacketsOutPerSecond = "Packets Out Per Second";

        /// <summary>
        /// CPU load keys: the overall load and each kind of load (user, system, nice, IO wait, IRQ)
        /// are separate keys.
        /// </summary>
        public const string TotalCpuLoad = "Load";
        public const string TotalCpuUserLoad = "User Load";
        public const string TotalCpuSystemLoad = "System Load";
        public const string TotalCpuNiceLoad = "Nice Load";
        public const string TotalCpuIoWaitLoad = "IO Wait Load";
        public const string TotalCpuIrqLoad = "IRQ Load";
        /// <summary>
        /// Holds the same string as Threads below, so both constants name one entry and cannot be
        /// told apart by key.
        /// </summary>
        public const string TotalThreads = "Threads";


        /// <summary>
        /// Finer memory breakdown. The parenthesised qualifiers are part of the key, so "Active
        /// (anon)" and "Active Total" are different entries.
        /// </summary>
        public const string TotalMemoryBuffers = "Buffers";
        public const string TotalMemoryCached = "Cached";
        public const string TotalMemoryActiveAnon = "Active (anon)";
        public const string TotalMemoryInactiveAnon = "Inactive (anon)";
        public const string TotalMemoryActiveFile = "Active (file)";
        public const string TotalMemoryInactiveFile = "Inactive (file)";

        /// <summary>
        /// Each label carries its source field name in parentheses, for example HighTotal, and that
        /// text is part of the key.
        /// </summary>
        public const string TotalMemoryHighTotal = "User Total (HighTotal)";
        public const string TotalMemoryHighFree = "User Free (HighFree)";
        public const string TotalMemoryLowTotal = "Kernel Total (LowTotal)";
        public const string TotalMemoryLowFree = "Kernel Free (LowFree)";
        public const string TotalMemoryAnonPages = "AnonPages";
        public const string TotalMemoryMapped = "Mapped";
        public const string TotalMemoryKernelStack = "Kernel Stack";
        public const string TotalMemoryPageTables = "Page Tables";
        public const string TotalMemoryCommitLimit = "Commit Limit";
        /// <summary>
        /// This key keeps its underscore, unlike the spaced names around it, and must be written
        /// exactly so.
        /// </summary>
        public const string TotalMemoryCommittedAs = "Committed_AS";
        public const string TotalMemoryVmallocTotal = "Vmalloc Total";
        public const string TotalMemoryVmallocUsed = "Vmalloc Used";
        public const string TotalMemoryVmallocChunk = "Vmalloc Chunk";

        /// <summary>
        /// Number of threads used by the process.
        /// </summary>
        public const string Threads = "Threads";

        /// <summary>
        /// iOS - Number of iOS system calls made by this process.
        /// </summary>
        public const string UnixSyscalls = "Unix Syscalls";

        /// <summary>
        /// iOS - Number of iOS Mach system calls made by this process.
        /// </summary>
        public const string MachSyscalls = "Mach Syscalls";

        /// <summary>
        /// Number of kernel-level thread switches made by this process.
        /// </summary>
        public const string ContextSwitches = "Context Switches";

        /// <summary>
        /// Number of ports available in this process.
        /// </summary>
        public const string Ports = "Ports";

        /// <summary>
        /// Number of messages sent by this process using iOS port.
        /// </summary>
        public const string MessagesSent = "Messages Sent";

        /// <summary>
        /// Number of messages sent by iOS to this process.
        /// </summary>
        public const string MessagesReceived = "Messages Received";

        /// <summary>
        /// Number of page-fault interrupts (hard page faults) which occurred when a process tried to access a page that wasn't in memory.
        /// This number started at zero upon app launch.
        /// </summary>
        public const string Faults = "Faults";

        /// <summary>
        /// Number of times a process has requested pages that were not in memory and had to be retrieved.
        /// including pages that were still cached in memory but not yet released for use by other processes
        /// and pages that had to be retrieved from disk permanent storage.
        /// </summary>
        public const string PageIns = "Page-Ins";

        /// <summary>
        /// Bytes in shared memory associated with this process.
        /// </summary>
        public const string Shared = "Shared";

        /// <summary>
        /// Number of bytes that this process allocated to itself.
        /// </summary>
        public const string VPrivate = "VPrivate";

        /// <summary>
        /// Number of bytes that this process allocated for itself + bytes it shares with other processes.
        /// </summary>
        public const string Private = "Private";

        /// <summary>
        /// Number of bytes in memory allocated to this process.
        /// </summary>
        public const string ResidentSize = "Resident Size";

        /// <summary>
        /// [mac]: Reserved (not yet implemented by instruments).
        /// </summary>
        public const string CpuUsage = "CPU Usage";

        /// <summary>
        /// [mac]: Reserved (not yet implemented by instruments).
        /// </summary>
        public const string CpuFrequency = "CPU Frequency";
    }
}
