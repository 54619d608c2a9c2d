/*
 * Carries one client telemetry event: product and channel codes, an event type, install and device
 * identifiers, license data, client and OS details, a report time and free-form extra data.
 */
using System;
using System.Text.Json;

namespace PaymentService.Contracts.Telemetry;

public sealed class ClientTelemetryEventRequest
{
    /// <summary>
    /// These strings have no initializer, so any that is not set stays null.
    /// </summary>
    public string ProductCode { get; set; }
    public string ChannelCode { get; set; }
    public string SoftwareId { get; set; }
    public string SourceUserId { get; set; }
    public string SkuCode { get; set; }
    public string EventType { get; set; }
    public string InstallId { get; set; }
    public string DeviceId { get; set; }
    public string MachineCode { get; set; }
    public string LicenseNo { get; set; }
    public string LicenseKeyHash { get; set; }
    public string ClientVersion { get; set; }
    public string OsName { get; set; }
    public string OsVersion { get; set; }
    public string Architecture { get; set; }
    public string MachineName { get; set; }
    public string UserNameHash { get; set; }
    /// <summary>
    /// Nullable, so an event may come without a report time.
    /// </summary>
    public DateTimeOffset? ReportedAt { get; set; }
    /// <summary>
    /// Holds arbitrary JSON as a System.Text.Json element; nullable so the event can omit it.
    /// </summary>
    public JsonElement? Extra { get; set; }
}
