/*
 * Fixed limits for both ends of the control pipe: its name, a 64 KiB (65,536-byte) message cap,
 * four connections, and 15- or 90-second timeouts.
 */
namespace CalbeLor.EtaSigningAgent.Contracts;

public static class ControlPipe
{
    public const string Name = "CalbeLor.EtaSigningAgent.Control.v1";
    public const int MaxMessageBytes = 64 * 1024;
    public const int MaxConnections = 4;
    public const string AgentExecutableName = "CalbeLor.EtaSigningAgent.exe";

    public static readonly TimeSpan FrameTimeout = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan StatusOperationTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan DeviceOperationTimeout = TimeSpan.FromSeconds(90);
}
