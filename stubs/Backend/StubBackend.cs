// Stand-in for the CalbeLor backend (not rebuilt: the real server is not part of this repository).
// The state and rules behind the routes that Program.cs maps:
//   /stub/registration-keys, /stub/sessions, /stub/devices/{deviceId}/revoke           (stand for the web app's pages)
//   /api/signing-devices/register, rotate-secret, sessions/{id}/lease|signature|failure,
//   configuration, jobs?take=                                                          (the agent's DeviceClient)
//   /updates/{channel}/{assemblyName}.json, /updates/{channel}/files/{fileName}        (update catalogs and packages)
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Contracts;

namespace CalbeLor.Backend.Stub;

/// <summary>Body of <c>POST /stub/registration-keys</c>.</summary>
public sealed record TenantBody(string? Tenant);

/// <summary>Body of <c>POST /stub/sessions</c>.</summary>
public sealed record SessionBody(string? Tenant, string? IssuerTaxId, string? InternalId);

/// <summary>A certificate as the agent reports it at registration.</summary>
public sealed record ReportedCertificateBody(
    string? Thumbprint, string? Subject, string? Issuer, string? SerialNumber, string? TaxpayerId,
    DateTimeOffset? NotBefore, DateTimeOffset? NotAfter, string? TokenLabel, string? TokenSerial);

/// <summary>Body of <c>POST /api/signing-devices/register</c>.</summary>
public sealed record RegisterBody(string? RegistrationKey, string? DeviceName, string? AgentVersion, List<ReportedCertificateBody>? Certificates);

/// <summary>Body of the signature upload.</summary>
public sealed record SignatureBody(string? Signature);

/// <summary>Body of the failure report.</summary>
public sealed record FailureBody(string? Message);

/// <summary>
/// The backend's state in memory: tenants (scopes and assignments from tenants.json), one-time
/// registration keys, devices and signing sessions. One lock guards it all; the stand-in is small.
/// </summary>
public sealed class StubBackend
{
    private static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes(10);
    private const string OrganizationIdentifierOid = "2.5.4.97";

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Tenant> _tenants;
    private readonly Dictionary<string, string> _unusedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _usedKeys = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, Device> _devices = [];
    private readonly Dictionary<Guid, Session> _sessions = [];

    public StubBackend(string tenantsFile)
    {
        var raw = JsonSerializer.Deserialize<Dictionary<string, Tenant>>(File.ReadAllText(tenantsFile), JsonSerializerOptions.Web)!;
        // The data file names each assignment's configuration only; the names repeat that scope's, as the real server sends them.
        _tenants = raw.ToDictionary(t => t.Key, t => t.Value with
        {
            Assignments = [.. t.Value.Assignments.Select(a =>
            {
                var scope = t.Value.Scopes.First(s => s.ConfigurationId == a.ConfigurationId);
                return a with { CompanyName = scope.CompanyName, TaxpayerId = scope.TaxpayerId, BranchName = scope.BranchName, PointOfSaleName = scope.PointOfSaleName };
            })],
        });
    }

    public IResult CreateKey(string? tenant)
    {
        if (tenant is null || !_tenants.ContainsKey(tenant))
        {
            return Refuse(400, $"Unknown tenant '{tenant}'.");
        }

        var key = "EGK1." + NewSecret();
        lock (_gate)
        {
            _unusedKeys[key] = tenant;
        }

        return Results.Json(new { key });
    }

    public IResult CreateSession(SessionBody body)
    {
        var taxId = Digits(body.IssuerTaxId);
        // Invoices are signed, so the invoice configuration of that taxpayer is preferred over a receipt one.
        var scope = body.Tenant is not null && _tenants.TryGetValue(body.Tenant, out var tenant)
            ? tenant.Scopes.Where(s => s.TaxpayerId == taxId).OrderByDescending(s => s.IsInvoiceConfiguration).FirstOrDefault()
            : null;
        if (scope is null || taxId is null)
        {
            return Refuse(400, $"Tenant '{body.Tenant}' has no signing scope for taxpayer '{body.IssuerTaxId}'.");
        }

        var now = DateTimeOffset.UtcNow;
        var internalId = string.IsNullOrWhiteSpace(body.InternalId) ? $"INV-{Random.Shared.Next(1000, 100000)}" : body.InternalId;
        var session = new Session(Guid.NewGuid(), Guid.NewGuid(), body.Tenant!, scope, taxId, internalId, Canonical(scope, internalId, now), now);
        lock (_gate)
        {
            _sessions[session.Id] = session;
        }

        return Results.Json(new { sessionId = session.Id, canonicalText = session.CanonicalText });
    }

    public IResult Revoke(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_devices.TryGetValue(deviceId, out var device))
            {
                return Refuse(404, "There is no device with this id.");
            }

            device.RevokedAt ??= DateTimeOffset.UtcNow;
            return Results.Json(new { });
        }
    }

    public IResult Register(RegisterBody body)
    {
        lock (_gate)
        {
            var key = body.RegistrationKey ?? "";
            if (!_unusedKeys.Remove(key, out var tenant))
            {
                return Refuse(400, _usedKeys.Contains(key) ? "This registration key was already used." : "This registration key is not valid.");
            }

            _usedKeys.Add(key);
            var name = string.IsNullOrWhiteSpace(body.DeviceName) ? "Unnamed computer" : body.DeviceName;
            var device = new Device(Guid.NewGuid(), tenant, name, body.Certificates ?? []) { Secret = NewSecret() };
            _devices[device.Id] = device;
            return Results.Json(new
            {
                tenant,
                deviceId = device.Id,
                deviceSecret = device.Secret,
                message = $"This computer is now a signing device for {tenant}.",
            });
        }
    }

    /// <summary>
    /// Checks <c>Authorization: Device base64(id:secret)</c> and runs the call under the lock:
    /// 401 for an unknown device or wrong secret, 403 DeviceRevoked for a revoked one.
    /// </summary>
    public IResult AsDevice(HttpRequest request, Func<Device, IResult> call)
    {
        var header = request.Headers.Authorization.ToString();
        lock (_gate)
        {
            if (!TryReadCredentials(header, out var id, out var secret) || !_devices.TryGetValue(id, out var device)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(device.Secret)))
            {
                return Refuse(401, "This device is not known or its secret is wrong.");
            }

            if (device.RevokedAt is not null)
            {
                return Refuse(403, "This computer's signing registration was revoked on the server. Register it again with a new key.", "DeviceRevoked");
            }

            return call(device);
        }
    }

    public IResult RotateSecret(Device device)
    {
        device.Secret = NewSecret();
        return Results.Json(new { deviceSecret = device.Secret, message = "The device secret was replaced; the old one no longer works." });
    }

    public IResult Lease(Device device, Guid id)
    {
        if (!_sessions.TryGetValue(id, out var session))
        {
            return Refuse(409, "There is no signing session with this id.", "NotLeasable");
        }

        if (session.Tenant != device.Tenant)
        {
            return Refuse(403, "This signing session belongs to another tenant.", "NotAssigned");
        }

        var scope = session.Scope;
        if (scope.AssignmentsEnforced && !_tenants[session.Tenant].Assignments.Any(a => a.ConfigurationId == scope.ConfigurationId
                && device.Certificates.Any(c => string.Equals(c.Thumbprint, a.Thumbprint, StringComparison.OrdinalIgnoreCase))))
        {
            return Refuse(403, $"No certificate on this computer is assigned to sign for {scope.CompanyName} ({scope.BranchName}).", "NotAssigned");
        }

        var now = DateTimeOffset.UtcNow;
        // A lease that ran out frees the session for any device; the same device may lease again.
        var leasable = session.Status == "Pending"
            || (session.Status == "Leased" && (session.LeasedBy == device.Id || session.ExpiresAt <= now));
        if (!leasable)
        {
            return Refuse(409, session.Status == "Leased"
                ? "This signing session is leased to another device."
                : $"This signing session is {session.Status}, expected Pending.", "NotLeasable");
        }

        session.Status = "Leased";
        session.LeasedBy = device.Id;
        session.ExpiresAt = now + LeaseTime;
        return Results.Json(new
        {
            id = session.Id,
            invoiceId = session.InvoiceId,
            invoiceInternalId = session.InternalId,
            status = session.Status,
            canonicalText = session.CanonicalText,
            expiresAt = session.ExpiresAt,
            created = session.Created,
            errorMessage = session.ErrorMessage,
        });
    }

    public IResult Upload(Device device, Guid id, string? signature)
    {
        if (!TryLeasedTo(device, id, out var session))
        {
            return Refuse(409, "This signing session is not leased to this computer.", "NotLeasable");
        }

        session.AttemptCount++;
        var problem = Verify(session, signature, out var signer);
        if (problem is not null)
        {
            session.Status = "Pending";
            session.FailureKind = "SignatureRejected";
            session.ErrorMessage = problem;
            return Results.Json(new { status = "SignatureRejected", uuid = (string?)null, message = problem });
        }

        session.SignedAt = session.VerifiedAt = DateTimeOffset.UtcNow;
        session.SignerThumbprint = signer!.Thumbprint;
        session.FailureKind = session.ErrorMessage = null;
        if (!session.Scope.AutoSubmitSignedInvoices)
        {
            session.Status = "SignedAwaitingSubmission";
            return Results.Json(new
            {
                status = "SignedAwaitingSubmission",
                uuid = (string?)null,
                message = $"Invoice {session.InternalId} was signed; submit it to ETA from the web app.",
            });
        }

        session.Status = "Submitted";
        var uuid = Guid.NewGuid().ToString();
        return Results.Json(new { status = "Success", uuid, message = $"Invoice {session.InternalId} was signed and submitted to ETA." });
    }

    public IResult Fail(Device device, Guid id, string? message)
    {
        if (!TryLeasedTo(device, id, out var session))
        {
            return Refuse(409, "This signing session is not leased to this computer.", "NotLeasable");
        }

        session.AttemptCount++;
        session.Status = "Failed";
        session.FailureKind = "DeviceFailure";
        session.ErrorMessage = string.IsNullOrWhiteSpace(message) ? "The signing device reported a failure." : message;
        return Results.NoContent();
    }

    public IResult Configuration(Device device)
    {
        var tenant = _tenants[device.Tenant];
        var held = device.Certificates.Select(c => Digits(c.TaxpayerId)).OfType<string>().ToHashSet();
        var scopes = tenant.Scopes.Select(s => s with { DeviceHoldsCertificate = held.Contains(s.TaxpayerId) }).ToList();
        return Results.Json(new TenantConfigurationDto(device.Tenant, device.Name, scopes, tenant.Assignments, DateTimeOffset.UtcNow, null));
    }

    public IResult Jobs(Device device, int take) =>
        Results.Json(_sessions.Values
            .Where(s => s.LeasedBy == device.Id)
            .OrderByDescending(s => s.Created)
            .Take(take)
            .Select(s => new SigningJobDto(s.Id, s.InvoiceId, s.InternalId, s.IssuerTaxId, s.Status, s.FailureKind, s.ErrorMessage,
                s.AttemptCount, s.Created, s.SignedAt, s.VerifiedAt, s.SignerThumbprint, s.Status switch
                {
                    "Leased" => "InProgress",
                    "SignedAwaitingSubmission" => "SubmitSigned",
                    "Submitted" => "None",
                    // Failed, or Pending again after a rejected signature: it has to be signed anew.
                    _ => "Resubmit",
                }))
            .ToList());

    private bool TryLeasedTo(Device device, Guid id, out Session session) =>
        _sessions.TryGetValue(id, out session!) && session.Status == "Leased" && session.LeasedBy == device.Id;

    /// <summary>Null when the detached CMS verifies over the canonical text and its signer belongs to the issuer; else why not.</summary>
    private static string? Verify(Session session, string? signature, out X509Certificate2? signer)
    {
        signer = null;
        var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(session.CanonicalText)), detached: true);
        try
        {
            cms.Decode(Convert.FromBase64String(signature ?? ""));
            if (cms.SignerInfos.Count == 0)
            {
                return "The signature has no signer.";
            }

            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (FormatException)
        {
            return "The signature is not base64.";
        }
        catch (CryptographicException ex)
        {
            return $"The signature does not verify over this invoice's canonical text: {ex.Message}";
        }

        signer = cms.SignerInfos[0].Certificate;
        if (signer is null)
        {
            return "The signature carries no signer certificate.";
        }

        var taxpayer = signer.SubjectName.EnumerateRelativeDistinguishedNames()
            .Where(r => !r.HasMultipleElements && r.GetSingleElementType().Value == OrganizationIdentifierOid)
            .Select(r => Digits(r.GetSingleElementValue()))
            .FirstOrDefault();
        return taxpayer == session.IssuerTaxId
            ? null
            : $"The signing certificate belongs to taxpayer {taxpayer ?? "(none)"}, not to the invoice's issuer {session.IssuerTaxId}.";
    }

    /// <summary>ETA-like canonical text: quoted upper-case field names, each followed by its quoted value.</summary>
    private static string Canonical(SigningScopeDto scope, string internalId, DateTimeOffset issued)
    {
        string receiver;
        do
        {
            receiver = Random.Shared.Next(100_000_000, 1_000_000_000).ToString();
        }
        while (receiver == scope.TaxpayerId);

        string[] fields =
        [
            "ISSUER", "ADDRESS", "BRANCHID", scope.BranchCode, "COUNTRY", "EG", "GOVERNATE", "Cairo", "REGIONCITY", "Nasr City",
            "STREET", "14 Abbas El Akkad", "BUILDINGNUMBER", "14", "TYPE", "B", "ID", scope.TaxpayerId, "NAME", scope.CompanyName,
            "RECEIVER", "ID", receiver, "NAME", "Customer", "TYPE", "B",
            "DOCUMENTTYPE", "I", "DOCUMENTTYPEVERSION", scope.DocumentTypeVersion,
            "DATETIMEISSUED", issued.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"), "INTERNALID", internalId, "TOTALAMOUNT", "114.00",
        ];
        return string.Concat(fields.Select(f => $"\"{f}\""));
    }

    private static bool TryReadCredentials(string header, out Guid id, out string secret)
    {
        id = Guid.Empty;
        secret = "";
        const string scheme = "Device ";
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[scheme.Length..].Trim()));
            var colon = pair.IndexOf(':');
            secret = colon < 0 ? "" : pair[(colon + 1)..];
            return colon > 0 && Guid.TryParse(pair[..colon], out id);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    private static string? Digits(string? value) =>
        value?.Where(char.IsAsciiDigit).ToArray() is { Length: > 0 } digits ? new string(digits) : null;

    private static IResult Refuse(int status, string message, string? code = null) =>
        Results.Json(code is null ? new { message } : new { code, message } as object, statusCode: status);

    /// <summary>One tenant of tenants.json.</summary>
    private sealed record Tenant(List<SigningScopeDto> Scopes, List<SigningAssignmentDto> Assignments);
}

/// <summary>A registered signing device; Secret changes on rotation, RevokedAt is set once.</summary>
public sealed record Device(Guid Id, string Tenant, string Name, List<ReportedCertificateBody> Certificates)
{
    public required string Secret { get; set; }

    public DateTimeOffset? RevokedAt { get; set; }
}

/// <summary>A queued signing session and how far it got.</summary>
internal sealed record Session(
    Guid Id, Guid InvoiceId, string Tenant, SigningScopeDto Scope, string IssuerTaxId, string InternalId, string CanonicalText, DateTimeOffset Created)
{
    public string Status { get; set; } = "Pending";
    public Guid? LeasedBy { get; set; }
    public DateTimeOffset ExpiresAt { get; set; } = Created;
    public int AttemptCount { get; set; }
    public string? FailureKind { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? SignedAt { get; set; }
    public DateTimeOffset? VerifiedAt { get; set; }
    public string? SignerThumbprint { get; set; }
}

/// <summary>
/// The update channels (current, bad-checksum, old): a catalog per application and the package files
/// they name, written once into a temporary folder so each checksum is that of a real file.
/// </summary>
public sealed class UpdateFeed
{
    private static readonly string[] Applications = ["CalbeLor.EtaSigningAgent", "CalbeLor.EtaSigningAgent.Admin"];
    private static readonly string[] Architectures = ["x64", "x86", "arm64"];
    private static readonly Dictionary<string, (string Version, bool TrueChecksum)> Channels = new()
    {
        ["current"] = ("99.0.0", true),
        ["bad-checksum"] = ("99.0.0", false),
        ["old"] = ("0.1.0", true),
    };

    private const string Guide = "INSTALL.txt";
    private readonly string _folder;
    // File name -> (version it belongs to, null for files every channel serves; sha256; size).
    private readonly Dictionary<string, (string? Version, string Sha256, long Size)> _files = new(StringComparer.Ordinal);

    public UpdateFeed(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        Write(Guide, null, "Installing a CalbeLor update: close the console, run the downloaded package as administrator, "
            + "then start the agent again from the Start menu.\n");
        foreach (var version in Channels.Values.Select(c => c.Version).Distinct())
        {
            Write(ReleaseNotes(version), version, $"CalbeLor ETA Signing Agent {version}\n- Stand-in release for trying the update check.\n");
            foreach (var application in Applications)
            {
                foreach (var architecture in Architectures)
                {
                    var text = new StringBuilder($"Stand-in installer package (not a real installer).\nApplication: {application}\n"
                        + $"Version: {version}\nArchitecture: {architecture}\n");
                    // A few KB, like a small download, so progress and size checks have something to count.
                    for (var line = 1; line <= 64; line++)
                    {
                        text.Append($"payload {line:D3} {application} {version} {architecture}\n");
                    }

                    Write(PackageName(application, version, architecture), version, text.ToString());
                }
            }
        }
    }

    public IResult Catalog(HttpRequest request, string channel, string assemblyName)
    {
        var application = Applications.FirstOrDefault(a => string.Equals(a, assemblyName, StringComparison.OrdinalIgnoreCase));
        if (application is null || !Channels.TryGetValue(channel, out var c))
        {
            return Results.NotFound();
        }

        var files = $"{request.Scheme}://{request.Host}/updates/{channel}/files/";
        return Results.Json(new
        {
            version = c.Version,
            installationGuideUrl = files + Guide,
            releaseNotesUrl = files + ReleaseNotes(c.Version),
            packages = Architectures.Select(architecture =>
            {
                var name = PackageName(application, c.Version, architecture);
                var file = _files[name];
                return new
                {
                    architecture,
                    fileName = name,
                    downloadUrl = files + name,
                    sha256 = c.TrueChecksum ? file.Sha256 : new string('0', 64),
                    sizeBytes = file.Size,
                    recommended = architecture == "x64",
                };
            }).ToList(),
        });
    }

    public IResult File(string channel, string fileName) =>
        Channels.TryGetValue(channel, out var c) && _files.TryGetValue(fileName, out var file) && (file.Version ?? c.Version) == c.Version
            ? Results.File(Path.Combine(_folder, fileName), fileName.EndsWith(".txt") ? "text/plain" : "application/octet-stream", fileName)
            : Results.NotFound();

    private void Write(string name, string? version, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        System.IO.File.WriteAllBytes(Path.Combine(_folder, name), bytes);
        _files[name] = (version, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length);
    }

    private static string PackageName(string application, string version, string architecture) => $"{application}-{version}-{architecture}.msi";

    private static string ReleaseNotes(string version) => $"RELEASE-NOTES-{version}.txt";
}
