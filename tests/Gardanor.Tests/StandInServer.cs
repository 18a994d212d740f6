// Starts the backend and sign-in stand-in (stubs/GardanorStandIn) on a free loopback port when the
// test assembly loads, and points the app's settings at it before any Gardanor code reads them.
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

// Graph.Auth is one process-wide session, so tests that sign in must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Gardanor.Tests;

public static class StandInServer
{
    /// <summary>The stand-in's base address, e.g. http://127.0.0.1:40123.</summary>
    public static Uri Url { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Start()
    {
        // WinRT activation (a DispatcherQueue, a launcher) needs Windows: off it, it fails at once
        // instead of leaving a half-made WinRT module whose finalizer would end the test run.
        if (!OperatingSystem.IsWindows())
            WinRT.ActivationFactory.ActivationHandler = (name, _) => throw new PlatformNotSupportedException($"{name} needs Windows");
        var app = GardanorStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        Url = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());
        Environment.SetEnvironmentVariable("GARDANOR_API_URL", Url.ToString());
        Environment.SetEnvironmentVariable("GARDANOR_SUPABASE_URL", Url.ToString());
        Environment.SetEnvironmentVariable("GARDANOR_SUPABASE_PUBLISHABLE_KEY", "stand-in-key");
        Environment.SetEnvironmentVariable("GARDANOR_DATA_DIR", Directory.CreateTempSubdirectory("gardanor-tests-").FullName);
    }
}
