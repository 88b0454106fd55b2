// Stand-in for the CalbeLor backend (not rebuilt: the real server is not part of this repository).
// In-memory state, tenants from tenants.json; listens where --urls says (loopback, default http://127.0.0.1:5080).
// Routes:
//   POST /stub/registration-keys                          {"tenant"} -> {"key":"EGK1.…"} (one-time)
//   POST /stub/sessions                                   {"tenant","issuerTaxId","internalId"} -> {"sessionId","canonicalText"}
//   POST /stub/devices/{deviceId}/revoke                  -> {} (404 unknown device)
//   POST /api/signing-devices/register                    {"registrationKey","deviceName","agentVersion","certificates"}
//   POST /api/signing-devices/rotate-secret               (Authorization: Device base64(id:secret) from here on)
//   POST /api/signing-devices/sessions/{id}/lease
//   POST /api/signing-devices/sessions/{id}/signature     {"signature":"<base64 detached CMS>"}
//   POST /api/signing-devices/sessions/{id}/failure       {"message"}
//   GET  /api/signing-devices/configuration
//   GET  /api/signing-devices/jobs?take=50
//   GET  /updates/{channel}/{assemblyName}.json           channels: current, bad-checksum, old
//   GET  /updates/{channel}/files/{fileName}
using CalbeLor.Backend.Stub;

var builder = WebApplication.CreateBuilder(args);
// Without --urls the stand-in still listens on loopback only, at the port the README uses.
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}

var app = builder.Build();
var backend = new StubBackend(Path.Combine(AppContext.BaseDirectory, "tenants.json"));
// One folder per process, so two stand-ins on different ports never write each other's files.
var feedFolder = Path.Combine(Path.GetTempPath(), $"calbelor-stub-updates-{Environment.ProcessId}");
var updates = new UpdateFeed(feedFolder);

app.MapPost("/stub/registration-keys", (TenantBody body) => backend.CreateKey(body.Tenant));
app.MapPost("/stub/sessions", (SessionBody body) => backend.CreateSession(body));
app.MapPost("/stub/devices/{deviceId:guid}/revoke", (Guid deviceId) => backend.Revoke(deviceId));

app.MapPost("/api/signing-devices/register", (RegisterBody body) => backend.Register(body));
app.MapPost("/api/signing-devices/rotate-secret", (HttpRequest request) => backend.AsDevice(request, backend.RotateSecret));
app.MapPost("/api/signing-devices/sessions/{id:guid}/lease",
    (HttpRequest request, Guid id) => backend.AsDevice(request, device => backend.Lease(device, id)));
app.MapPost("/api/signing-devices/sessions/{id:guid}/signature",
    (HttpRequest request, Guid id, SignatureBody body) => backend.AsDevice(request, device => backend.Upload(device, id, body.Signature)));
app.MapPost("/api/signing-devices/sessions/{id:guid}/failure",
    (HttpRequest request, Guid id, FailureBody body) => backend.AsDevice(request, device => backend.Fail(device, id, body.Message)));
app.MapGet("/api/signing-devices/configuration", (HttpRequest request) => backend.AsDevice(request, backend.Configuration));
app.MapGet("/api/signing-devices/jobs",
    (HttpRequest request, int? take) => backend.AsDevice(request, device => backend.Jobs(device, take ?? 50)));

app.MapGet("/updates/{channel}/{assemblyName}.json",
    (HttpRequest request, string channel, string assemblyName) => updates.Catalog(request, channel, assemblyName));
app.MapGet("/updates/{channel}/files/{fileName}", (string channel, string fileName) => updates.File(channel, fileName));

try
{
    app.Run();
}
finally
{
    // Also when the port is taken and the host never starts.
    Directory.Delete(feedFolder, recursive: true);
}
