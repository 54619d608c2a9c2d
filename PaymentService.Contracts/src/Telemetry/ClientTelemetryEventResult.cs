/*
 * Returns what was recorded for a telemetry event: event and installation ids, whether the
 * installation is new, three counters and the server receive time.
 */
using System;

namespace PaymentService.Contracts.Telemetry;

public sealed class ClientTelemetryEventResult
{
    /// <summary>
    /// Ids are unsigned 64-bit values, while the counters below are unsigned 32-bit.
    /// </summary>
    public ulong EventId { get; set; }
    public ulong InstallationId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public bool IsNewInstallation { get; set; }
    public uint InstallReportCount { get; set; }
    public uint StartupCount { get; set; }
    public uint EventCount { get; set; }
    public DateTimeOffset ServerReceivedAt { get; set; }
}
