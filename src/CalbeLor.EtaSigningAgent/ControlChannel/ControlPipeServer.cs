using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalbeLor.EtaSigningAgent.ControlChannel;

/// <summary>
/// The agent's control pipe for the admin console: up to <see cref="ControlPipe.MaxConnections"/>
/// clients at once, each sending one framed <see cref="ControlRequest"/> and getting one
/// <see cref="ControlResponse"/>. Admin operations need an administrator (Windows) or root (elsewhere).
/// </summary>
public sealed partial class ControlPipeServer : BackgroundService
{
    /// <summary>How long a client may keep the pipe open after its answer was written.</summary>
    private static readonly TimeSpan HangUpGrace = TimeSpan.FromSeconds(5);

    private static readonly DateTimeOffset StartedAt = new(System.Diagnostics.Process.GetCurrentProcess().StartTime);

    private readonly SecureAgentStore _store;
    private readonly ActivityFeed _activity;
    private readonly DeviceClient _device;
    private readonly DeviceRegistrar _registrar;
    private readonly CadesBesSigner _signer;
    private readonly TokenInventory _inventory;
    private readonly SecurityEventLog _events;
    private readonly AgentOptions _startupOptions;
    private readonly IOptionsMonitor<AgentOptions> _options;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<ControlPipeServer> _logger;
    private readonly Dictionary<string, Func<JsonElement?, CancellationToken, Task<object>>> _operations;

    public ControlPipeServer(
        SecureAgentStore store,
        ActivityFeed activity,
        DeviceClient device,
        DeviceRegistrar registrar,
        CadesBesSigner signer,
        TokenInventory inventory,
        SecurityEventLog events,
        IOptions<AgentOptions> startupOptions,
        IOptionsMonitor<AgentOptions> options,
        IHostEnvironment environment,
        ILogger<ControlPipeServer> logger)
    {
        _store = store;
        _activity = activity;
        _device = device;
        _registrar = registrar;
        _signer = signer;
        _inventory = inventory;
        _events = events;
        _startupOptions = startupOptions.Value;
        _options = options;
        _environment = environment;
        _logger = logger;
        _operations = Operations();
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The dashboard's token counters come from the last scan, so one runs as soon as the agent starts.
        _ = Task.Run(async () =>
        {
            try
            {
                await _inventory.ScanAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("The initial token scan failed ({Error}).", ex.Message);
            }
        });

        _logger.LogInformation("Control pipe {Name} accepting up to {Count} clients.", ControlPipe.Name, ControlPipe.MaxConnections);
        return Task.WhenAll(Enumerable.Range(0, ControlPipe.MaxConnections).Select(_ => Task.Run(() => ListenAsync(stoppingToken))));
    }

    /// <summary>One server instance at a time: wait for a client, serve it, start over.</summary>
    private async Task ListenAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(
                    ControlPipe.Name, PipeDirection.InOut, ControlPipe.MaxConnections, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // A pending accept does not honour its token under Mono; disposing the pipe ends it.
                using (stopping.Register(pipe.Dispose))
                {
                    await pipe.WaitForConnectionAsync(stopping).ConfigureAwait(false);
                }

                await ServeAsync(pipe, stopping).ConfigureAwait(false);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("A control pipe connection failed ({Error}).", ex.Message);
                // Keeps a pipe that cannot be created (name taken, resources) from spinning.
                await Task.Delay(TimeSpan.FromSeconds(1), stopping).ContinueWith(_ => { }).ConfigureAwait(false);
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stopping)
    {
        ControlRequest? request;
        try
        {
            request = await PipeFraming.ReadAsync<ControlRequest>(pipe, stopping).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or TimeoutException or EndOfStreamException)
        {
            _events.Record(SecurityEventKind.MalformedRequest, $"The request could not be read ({ex.GetType().Name}).", Identify(pipe).User);
            await RespondAsync(pipe, ControlResponse.Failure("Malformed", "The request could not be read."), stopping).ConfigureAwait(false);
            return;
        }

        // A client that hangs up without asking (a probe whether the agent runs) gets nothing.
        if (request is null)
        {
            return;
        }

        // Only now: Windows lets the server impersonate its client once a message was read from the pipe.
        var (user, admin) = Identify(pipe);
        var response = await DispatchAsync(request, user, admin, stopping).ConfigureAwait(false);
        await RespondAsync(pipe, response with { CorrelationId = request.CorrelationId }, stopping).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the answer, then waits for the client to close its end: disconnecting first would
    /// discard an unread answer on Windows, and WaitForPipeDrain does not work under Mono.
    /// </summary>
    private async Task RespondAsync(NamedPipeServerStream pipe, ControlResponse response, CancellationToken stopping)
    {
        try
        {
            await PipeFraming.WriteAsync(pipe, response, stopping).ConfigureAwait(false);
        }
        catch (InvalidDataException ex)
        {
            // The size is checked before anything is sent, so a short failure can still follow.
            _logger.LogWarning("A control pipe answer was too large ({Error}).", ex.Message);
            await PipeFraming.WriteAsync(pipe, ControlResponse.Failure("TooLarge", "The answer is larger than the control pipe carries.", response.CorrelationId), stopping).ConfigureAwait(false);
        }

        var hangUp = pipe.ReadAsync(new byte[1], 0, 1, stopping);
        _ = hangUp.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        await Task.WhenAny(hangUp, Task.Delay(HangUpGrace, stopping)).ConfigureAwait(false);
    }

    private async Task<ControlResponse> DispatchAsync(ControlRequest request, string user, bool admin, CancellationToken stopping)
    {
        var operation = request.Operation;
        if (!AgentOperations.IsKnown(operation))
        {
            _events.Record(SecurityEventKind.UnknownOperation, "The agent serves no such operation.", user, null, operation);
            _activity.Record(ActivityKind.ClientRefused, $"Refused the unknown operation '{Printable(operation)}' from {user}.", result: "Refused");
            return ControlResponse.Failure("UnknownOperation", $"The agent does not know the operation '{Printable(operation)}'.");
        }

        var adminOperation = AgentOperations.RequiresAdmin(operation);
        if (adminOperation && !admin)
        {
            _events.Record(SecurityEventKind.AdminDenied, "Administrator rights are required.", user, null, operation);
            _activity.Record(ActivityKind.Denied, $"{operation} refused for {user}: it needs administrator rights.", result: "Denied");
            return ControlResponse.Failure("Denied", "This needs administrator rights: open the console as administrator.");
        }

        // Only the name is logged: payloads of some operations carry a PIN or a registration key.
        _logger.LogDebug("Control operation {Operation} from {User}.", operation, user);
        if (adminOperation)
        {
            _events.Record(SecurityEventKind.AdminAction, "Allowed for an administrator.", user, null, operation);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        timeout.CancelAfter(AgentOperations.TimeoutFor(operation));
        try
        {
            var result = await _operations[operation](request.Payload, timeout.Token).ConfigureAwait(false);
            // Reads are not recorded: the console polls them, and they would crowd out what the agent did.
            if (adminOperation)
            {
                _activity.Record(ActivityKind.ClientCalled, $"{operation} by {user}.");
            }

            return ControlResponse.Success(result);
        }
        catch (RequestException ex)
        {
            if (ex.Code == "Malformed")
            {
                _events.Record(SecurityEventKind.MalformedRequest, ex.Message, user, null, operation);
            }

            return Failed(operation, ex.Code, ex.Message);
        }
        catch (DeviceRevokedException ex)
        {
            return Failed(operation, "DeviceRevoked", ex.Message);
        }
        catch (OperationCanceledException) when (!stopping.IsCancellationRequested)
        {
            return Failed(operation, "Timeout", "The operation did not finish in time.");
        }
        catch (Exception ex) when (!stopping.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Control operation {Operation} failed.", operation);
            return Failed(operation, "Failed", ex.Message);
        }
    }

    private ControlResponse Failed(string operation, string code, string message)
    {
        _activity.Record(ActivityKind.Error, $"{operation} failed: {SecretRedactor.Redact(message)}", result: code);
        return ControlResponse.Failure(code, message);
    }

    /// <summary>The peer's user and whether it may run admin operations; unknown peers may not.</summary>
    private (string User, bool Admin) Identify(NamedPipeServerStream pipe)
    {
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var user = "unknown";
                var admin = false;
                pipe.RunAsClient(() =>
                {
                    using var identity = WindowsIdentity.GetCurrent();
                    user = identity.Name;
                    admin = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                });
                return (user, admin);
            }

            var name = pipe.GetImpersonationUserName();
            return (name, name == "root");
        }
        catch (Exception ex)
        {
            _logger.LogDebug("The control pipe client could not be identified ({Error}).", ex.Message);
            return ("unknown", false);
        }
    }

    /// <summary>A client-supplied name made safe for messages: printable ASCII, at most 64 characters.</summary>
    private static string Printable(string? text) =>
        new((text ?? string.Empty).Take(64).Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());

    /// <summary>A refusal whose message the console shows as it is.</summary>
    private sealed class RequestException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }
}
