/*
 * Names each control operation as a case-sensitive string and groups the names into sets. Status
 * and Admin together decide which names are known, and Admin alone marks those needing admin
 * rights. DeviceBound chooses the longer timeout from ControlPipe.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public static class AgentOperations
{
    public const string StatusGet = "status.get";
    public const string TokensList = "tokens.list";
    public const string CertificatesList = "certificates.list";
    public const string ActivityRecent = "activity.recent";
    public const string SecurityEvents = "security.events";
    public const string RegistrationsList = "registrations.list";
    public const string SettingsGet = "settings.get";
    public const string LogsTail = "logs.tail";
    public const string ServerConfiguration = "server.configuration";
    public const string ServerJobs = "server.jobs";

    public const string TokensScan = "tokens.scan";
    public const string TokenTest = "tokens.test";
    public const string TokenSetAlias = "tokens.setAlias";
    public const string SelfTest = "agent.selfTest";
    public const string DeviceRegister = "device.register";
    public const string DeviceRotateSecret = "device.rotateSecret";
    public const string DeviceRemoveLocal = "device.removeLocal";
    public const string PinSet = "pin.set";
    public const string PinClear = "pin.clear";
    public const string SettingsUpdate = "settings.update";
    public const string DiagnosticsCollect = "diagnostics.collect";

    /// <summary>
    /// The ten non-admin names. None of them also appears in Admin, so every known name belongs to
    /// exactly one of the two sets.
    /// </summary>
    public static readonly IReadOnlySet<string> Status = new HashSet<string>(
        [
            StatusGet,
            TokensList,
            CertificatesList,
            ActivityRecent,
            SecurityEvents,
            RegistrationsList,
            SettingsGet,
            LogsTail,
            ServerConfiguration,
            ServerJobs
        ],
        StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> Admin = new HashSet<string>(
        [
            TokensScan,
            TokenTest,
            TokenSetAlias,
            SelfTest,
            DeviceRegister,
            DeviceRotateSecret,
            DeviceRemoveLocal,
            PinSet,
            PinClear,
            SettingsUpdate,
            DiagnosticsCollect
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Mixes six Admin operations with the two server.* Status operations, so those two queries
    /// also get the longer timeout.
    /// </summary>
    public static readonly IReadOnlySet<string> DeviceBound = new HashSet<string>(
        [
            TokensScan,
            TokenTest,
            SelfTest,
            DeviceRegister,
            DeviceRotateSecret,
            DiagnosticsCollect,
            ServerConfiguration,
            ServerJobs
        ],
        StringComparer.Ordinal);

    public static readonly IReadOnlySet<string> CarriesSecret = new HashSet<string>(
        [
            PinSet,
            DeviceRegister
        ],
        StringComparer.Ordinal);

    /// <summary>
    /// Null is rejected before the lookups. Matching is ordinal, so "status.get" is known but
    /// "Status.Get" is not.
    /// </summary>
    public static bool IsKnown(string operation) =>
        operation is not null && (Status.Contains(operation) || Admin.Contains(operation));

    /// <summary>
    /// Any name outside Admin yields false, including unknown names, so false alone does not
    /// separate an unknown name from a Status one.
    /// </summary>
    public static bool RequiresAdmin(string operation) => Admin.Contains(operation);

    /// <summary>
    /// Anything outside DeviceBound gets the 15-second timeout, unknown names included. For
    /// example, server.jobs gets 90 seconds while logs.tail gets 15.
    /// </summary>
    public static TimeSpan TimeoutFor(string operation) =>
        DeviceBound.Contains(operation) ? ControlPipe.DeviceOperationTimeout : ControlPipe.StatusOperationTimeout;
}
