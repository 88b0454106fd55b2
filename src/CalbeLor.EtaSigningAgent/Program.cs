using System.Windows.Forms;
using CalbeLor.EtaSigningAgent.ControlChannel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalbeLor.EtaSigningAgent;

/// <summary>Starts the agent: the generic host with its services, then the tray on this thread.</summary>
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The tray context stops and disposes the host on Exit or Restart.
        var host = BuildHost(args);
        var options = host.Services.GetRequiredService<IOptions<AgentOptions>>().Value;
        Application.EnableVisualStyles();
        host.Start();
        Application.Run(new AgentTrayContext(host, AgentPaths.LogDirectory, options.LocalBridgePort));
    }

    /// <summary>
    /// The host without the tray: settings from appsettings.json beside the executable and the
    /// environment (Agent__BackendBaseUrl …), every agent service, the bridge and the control pipe.
    /// </summary>
    internal static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            // The working directory of a tray program is arbitrary; its settings live beside it.
            ContentRootPath = AppContext.BaseDirectory,
        });

        var section = builder.Configuration.GetSection(AgentOptions.SectionName);
        var fileLevel = Enum.TryParse<LogLevel>(section[nameof(AgentOptions.FileLogLevel)], ignoreCase: true, out var level)
            ? level
            : LogLevel.Information;
        builder.Logging.AddProvider(new FileLoggerProvider(AgentPaths.LogDirectory, fileLevel));
        // The host's default minimum (Information) would otherwise filter Debug and Trace before the file logger sees them.
        builder.Logging.AddFilter<FileLoggerProvider>(null, fileLevel);

        var services = builder.Services;
        services.AddOptions<AgentOptions>()
            .Bind(section)
            // The installer's allow-list applies only when the configuration names no origin.
            .PostConfigure(options =>
            {
                if (options.AllowedOrigins.Length == 0)
                {
                    options.AllowedOrigins = AgentOptions.ReadInstallerAllowedOrigins() ?? [];
                }
            });

        services.AddSingleton<SecureAgentStore>();
        services.AddSingleton<ActivityFeed>();
        services.AddSingleton<DeviceClient>();
        services.AddSingleton<DeviceRegistrar>();
        services.AddSingleton<DeviceSigning>();
        services.AddSingleton<CadesBesSigner>();
        services.AddSingleton<CertificateInspector>();
        services.AddSingleton<ITokenProvider, Pkcs11TokenProvider>();
        services.AddSingleton<ITokenProvider, CertificateStoreTokenProvider>();
        services.AddSingleton<TokenInventory>();
        services.AddSingleton<SecurityEventLog>();
        services.AddHostedService<LocalSignerBridge>();
        services.AddHostedService<ControlPipeServer>();

        return builder.Build();
    }
}
