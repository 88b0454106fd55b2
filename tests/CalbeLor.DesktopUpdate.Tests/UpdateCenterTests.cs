using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using CalbeLor.DesktopUpdate;
using Xunit;

namespace CalbeLor.DesktopUpdate.Tests;

/// <summary>
/// Runs the backend stand-in, which serves the update channels, for the tests of one collection: the
/// feed and the per-user folder are environment variables, so these tests must not run in parallel.
/// </summary>
public sealed class BackendStubFixture : IDisposable
{
    private readonly Process _stub;
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "calbelor-update-tests-" + Guid.NewGuid().ToString("N"));

    public BackendStubFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        var dll = typeof(BackendStubFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackendStub").Value!;
        _stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {BaseUrl}") { UseShellExecute = false })!;
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (http.GetAsync(BaseUrl + "/updates/old/CalbeLor.EtaSigningAgent.json").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) when (attempt < 100 && !_stub.HasExited)
            {
                Thread.Sleep(200);
            }
        }

        // The remembered "notify" choice and last announcement go to a throw-away profile, not the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        // A polite stop lets the stand-in delete its package folder; a kill is the fallback.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) kill(_stub.Id, 15);
        if (!_stub.WaitForExit(10_000)) _stub.Kill(entireProcessTree: true);
        _stub.Dispose();
        if (Directory.Exists(_dataHome)) Directory.Delete(_dataHome, recursive: true);
    }

    [DllImport("libc")]
    private static extern int kill(int pid, int signal);
}

public sealed class UpdateCenterTests(BackendStubFixture stub) : IClassFixture<BackendStubFixture>
{
    private const string Note = "Signing pauses while the installer runs.";
    private static readonly string Download = Path.Combine(Path.GetTempPath(), "CalbeLor", "Updates",
        $"CalbeLor.EtaSigningAgent-99.0.0-{RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant()}.msi");

    // The stand-in serves catalogs for the agent's name only, so the "application" is an assembly of that name.
    private static readonly AssemblyBuilder Agent = BuildAgentAssembly();

    [Fact]
    public async Task CheckFindsNewerVersionWithDirectPackage()
    {
        using var center = Center("current", _ => true);
        var changed = new List<string?>();
        center.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await center.CheckAsync();

        Assert.Equal($"{stub.BaseUrl}/updates/current/CalbeLor.EtaSigningAgent.json", center.CatalogUrl);
        Assert.True(center.IsUpdateAvailable);
        Assert.True(center.CanDownloadDirectly);
        Assert.Equal("99.0.0", center.LatestVersion);
        Assert.Equal("Version 99.0.0 is available.", center.StatusText);
        Assert.Null(center.LastError);
        Assert.False(center.IsBusy);
        Assert.Contains(nameof(UpdateCenter.IsUpdateAvailable), changed);
        Assert.Contains(nameof(UpdateCenter.IsBusy), changed);
    }

    [Fact]
    public async Task CheckFindsNothingNewerThanRunningVersion()
    {
        using var center = Center("old", _ => true);

        await center.CheckAsync();

        Assert.False(center.IsUpdateAvailable);
        Assert.Equal("You have the latest version (1.4.0).", center.StatusText);
        Assert.Null(center.LastError);
    }

    [Fact]
    public async Task CheckOfMissingCatalogLeavesError()
    {
        using var center = Center("no-such-channel", _ => true);

        await center.CheckAsync();

        Assert.False(center.IsUpdateAvailable);
        Assert.StartsWith("The update check failed:", center.LastError);
    }

    [Fact]
    public async Task InstallWithWrongChecksumDeletesDownloadAndStartsNothing()
    {
        using var center = Center("bad-checksum", _ => true);
        await center.CheckAsync();

        await center.InstallAsync();

        Assert.Contains("SHA-256", center.LastError);
        Assert.False(File.Exists(Download));
        Assert.False(center.IsDownloading);
        Assert.False(center.IsBusy);
    }

    [Fact]
    public async Task ConfirmedInstallDownloadsAndAcceptsTheVerifiedPackage()
    {
        using var center = Center("current", _ => true);
        await center.CheckAsync();

        await center.InstallAsync();

        try
        {
            // Off Windows only the start of the .msi can fail; a rejected checksum would name SHA-256 and delete the file.
            Assert.DoesNotContain("SHA-256", center.LastError ?? "");
            Assert.True(File.Exists(Download), center.LastError);
            Assert.False(center.IsDownloading || center.IsBusy);
        }
        finally
        {
            File.Delete(Download);
        }
    }

    [Fact]
    public async Task RefusedConfirmationDownloadsNothing()
    {
        File.Delete(Download);
        string? question = null;
        using var center = Center("current", q => { question = q; return false; });
        await center.CheckAsync();

        await center.InstallAsync();

        Assert.Contains("99.0.0", question);
        Assert.Contains(Note, question);
        Assert.Equal("The update was cancelled.", center.LastError);
        Assert.False(File.Exists(Download));
    }

    [Fact]
    public async Task StartAnnouncesNewerVersionOnlyOnce()
    {
        using (var first = Center("current", _ => true))
        {
            var announced = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            first.UpdateAnnounced += (_, e) => announced.TrySetResult(e.Message);
            first.Start();
            Assert.Equal("CalbeLor ETA Signing Agent 99.0.0 is available.", await announced.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        }

        // A later start (a new process, as far as the file is concerned) stays quiet about the same version.
        using var second = Center("current", _ => true);
        var again = false;
        var found = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        second.UpdateAnnounced += (_, _) => again = true;
        second.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateCenter.LatestVersion)) found.TrySetResult(); };
        second.Start();
        await found.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Queues behind the background round, so its announce decision has been made by now.
        await second.CheckAsync();
        Assert.False(again);
    }

    private UpdateCenter Center(string channel, Func<string, bool> confirm)
    {
        Environment.SetEnvironmentVariable("CALBELOR_UPDATE_FEED", $"{stub.BaseUrl}/updates/{channel}/");
        return UpdateCenter.ForApplication(Agent, new UpdateHost { Confirm = confirm, InstallNote = Note });
    }

    private static AssemblyBuilder BuildAgentAssembly()
    {
        var assembly = AssemblyBuilder.DefineDynamicAssembly(
            new AssemblyName("CalbeLor.EtaSigningAgent") { Version = new Version(1, 4, 0, 0) }, AssemblyBuilderAccess.Run);
        // As the SDK stamps it: the build suffix after '+' is not part of the version.
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, ["1.4.0+0123abc"]));
        assembly.SetCustomAttribute(new CustomAttributeBuilder(
            typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, ["CalbeLor ETA Signing Agent"]));
        return assembly;
    }
}
