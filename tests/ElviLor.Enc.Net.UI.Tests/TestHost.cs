/*
 * Each TestHost owns a new temporary folder, one Ping unit on a UDP transport and a service
 * provider that it installs as the static ContainerProvider.Provider. Disposing it clears that
 * provider, disposes the engine and deletes the folder. Tests must therefore dispose the host
 * before the next test builds its own.
 */
using System.IO;

using ElviLor.Enc.Presentation;

using Microsoft.Extensions.DependencyInjection;

namespace ElviLor.Enc.Net.UI.Tests;

public class Ping
{
    public int Sequence;
}

/// <summary>
/// Joins the module as the example host does: the engine stand-in, JsonUiSettingStore, the recorder setting
/// provider and SimulatorBoundaryRegistration, with ContainerProvider set to the result.
/// </summary>
internal sealed class TestHost : IDisposable
{
    public TestHost()
    {
        Folder = Directory.CreateTempSubdirectory("elvilor-").FullName;
        Unit = new SimulationUnit("Ping", typeof(Ping), typeof(Ping), [ChannelType.Udp], [new TargetDomain(0)], TimeSpan.FromHours(1));
        // Transport is already set here because property initializers run before the constructor
        // body.
        Engine = new SimulationEngine([Unit], [Transport]);

        var services = new ServiceCollection();
        services.AddSingleton<ISimulationEngine>(Engine);
        services.AddSingleton<IUiSettingStore>(new JsonUiSettingStore(SettingFile));
        services.AddSingleton<IRecorderSettingProvider, RecorderSettingProvider>();
        SimulatorBoundaryRegistration.RegisterTypes(services);
        // From here on, view models resolved anywhere in the process get this host's services,
        // until Dispose.
        ContainerProvider.Provider = services.BuildServiceProvider();
    }

    public string Folder { get; }

    public string SettingFile => Path.Combine(Folder, "ui-settings.json");

    public SimulationUnit Unit { get; }

    public Transport Transport { get; } = new(ChannelType.Udp);

    public SimulationEngine Engine { get; }

    public void Dispose()
    {
        // Clearing the provider first means no later resolve can reach this host's engine or
        // settings after they are disposed.
        ContainerProvider.Provider = null;
        Engine.Dispose();
        Directory.Delete(Folder, true);
    }
}
