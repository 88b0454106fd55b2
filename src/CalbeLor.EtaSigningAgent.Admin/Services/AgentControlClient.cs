using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CalbeLor.EtaSigningAgent.Contracts;
using Microsoft.Win32.SafeHandles;

namespace CalbeLor.EtaSigningAgent.Admin.Services;

/// <summary>How one call to the agent ended.</summary>
public enum AgentCallStatus
{
    Ok,
    AgentNotRunning,
    ServerUnverified,
    Timeout,
    Denied,
    Failed,
}

/// <summary>What the console knows about the process serving the control pipe.</summary>
public enum AgentServerTrust
{
    /// <summary>No connection has established anything yet, or the last one failed.</summary>
    Unknown,
    /// <summary>Only the pipe name matched: the server's program could not be established, or it is an agent elsewhere.</summary>
    NameOnly,
    /// <summary>The server is the agent executable installed beside this console.</summary>
    Verified,
}

/// <summary>The console's one way to talk to the agent: one request, one answer, over the control pipe.</summary>
public interface IAgentControlClient
{
    Task<AgentCallResult<T>> CallAsync<T>(string operation, object? payload = null, CancellationToken ct = default);

    /// <summary>The trust established on the last connection.</summary>
    AgentServerTrust LastServerTrust { get; }
}

/// <summary>
/// Calls the agent over <see cref="ControlPipe.Name"/>. Each call opens its own connection, so a
/// restarted agent is picked up without the console noticing.
/// </summary>
public sealed class AgentControlClient : IAgentControlClient
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);

    public AgentServerTrust LastServerTrust { get; private set; }

    public async Task<AgentCallResult<T>> CallAsync<T>(string operation, object? payload = null, CancellationToken ct = default)
    {
        var result = await CallCoreAsync<T>(operation, payload, ct).ConfigureAwait(false);
        if (!result.Ok)
        {
            ConsoleLog.Write("Warning", $"Agent call {operation} ended {result.Status}: {result.Message}");
        }

        return result;
    }

    private async Task<AgentCallResult<T>> CallCoreAsync<T>(string operation, object? payload, CancellationToken ct)
    {
        using var pipe = new NamedPipeClientStream(".", ControlPipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            LastServerTrust = AgentServerTrust.Unknown;
            return AgentCallResult<T>.Fail(AgentCallStatus.AgentNotRunning,
                "The signing agent is not running on this computer. Start it from the Start menu.");
        }

        // A server known to be some other program never receives a PIN or a registration key.
        var serverPath = ServerExecutablePath(pipe);
        if (serverPath is not null && !string.Equals(Path.GetFileName(serverPath), ControlPipe.AgentExecutableName, StringComparison.OrdinalIgnoreCase))
        {
            return AgentCallResult<T>.Fail(AgentCallStatus.ServerUnverified,
                $"The program answering on the agent's control pipe is not the signing agent ({serverPath}); nothing was sent to it.");
        }

        LastServerTrust = serverPath is not null
            && string.Equals(Path.GetFullPath(Path.GetDirectoryName(serverPath)!).TrimEnd('\\', '/'), AppContext.BaseDirectory.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                ? AgentServerTrust.Verified
                : AgentServerTrust.NameOnly;

        var request = new ControlRequest(operation, payload is null ? null : PipeFraming.ToElement(payload), Guid.NewGuid().ToString("N"));
        try
        {
            await PipeFraming.WriteAsync(pipe, request, ct).ConfigureAwait(false);
            // The answer gets the operation's own time limit, so a 90-second token scan is not cut
            // at the 15 seconds a request frame gets.
            var response = await PipeFraming.ReadAsync<ControlResponse>(pipe, ct, AgentOperations.TimeoutFor(operation)).ConfigureAwait(false);
            if (response is null)
            {
                return AgentCallResult<T>.Fail(AgentCallStatus.Failed, "The agent closed the connection without answering.");
            }

            if (response.Ok)
            {
                return AgentCallResult<T>.Success(PipeFraming.FromElement<T>(response.Payload)!);
            }

            return response.ErrorCode == "Denied"
                ? AgentCallResult<T>.Fail(AgentCallStatus.Denied, response.Error ?? "This action needs the console to run as administrator.", response.ErrorCode)
                : AgentCallResult<T>.Fail(AgentCallStatus.Failed, response.Error ?? "The agent could not complete the request.", response.ErrorCode);
        }
        catch (TimeoutException)
        {
            return AgentCallResult<T>.Fail(AgentCallStatus.Timeout, $"The agent did not answer {operation} in time.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            return AgentCallResult<T>.Fail(AgentCallStatus.Failed, $"The connection to the agent failed: {ex.Message}");
        }
    }

    /// <summary>The executable of the process serving the pipe; null where it cannot be established (always off Windows).</summary>
    private static string? ServerExecutablePath(NamedPipeClientStream pipe)
    {
        if (!OperatingSystem.IsWindows() || !GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var processId))
        {
            return null;
        }

        using var process = OpenProcess(QueryLimitedInformation, false, processId);
        var name = new StringBuilder(1024);
        var size = (uint)name.Capacity;
        return !process.IsInvalid && QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
    }

    private const uint QueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder name, ref uint size);
}
