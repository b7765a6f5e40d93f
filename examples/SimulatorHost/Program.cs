// The host's part: registers its services and the engine stand-in, loads the module and shows the simulator page.
using System.Collections.Immutable;
using System.Windows;

using ElviLor.Enc.Net;
using ElviLor.Enc.Presentation;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SimulatorHost;

/// <summary>
/// Plain value type of public fields; TrackMessage embeds it by value, so copying a track struct
/// field copies its coordinates too.
/// </summary>
public struct Position
{
    public double Latitude;
    public double Longitude;
    public float Altitude;
}

/// <summary>
/// Each new instance allocates fixed-length arrays of 8 chars and 16 bytes through its field
/// initializers.
/// </summary>
public class StatusMessage
{
    public int Id;
    public bool Active;
    public char[] Callsign = new char[8];
    public byte[] Payload = new byte[16];
}

public class TrackMessage
{
    public int TrackId;
    public Position Position;
    /// <summary>
    /// Every TrackMessage allocates 1500 doubles up front, 1500 × 8 = 12000 bytes per instance.
    /// </summary>
    public double[] Samples = new double[1500];
}

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // The engine is built before the container because the registrations below and the
        // disposal after the run all use this one instance.
        var engine = new SimulationEngine(
            [
                new SimulationUnit("Status", null, typeof(StatusMessage), [ChannelType.Udp], [new TargetDomain(1)], TimeSpan.FromMilliseconds(500)),
                new SimulationUnit(null, typeof(StatusMessage), typeof(TrackMessage), [ChannelType.Tcp], [new TargetDomain(0)], TimeSpan.FromSeconds(1))
            ],
            [new Transport(ChannelType.Udp), new Transport(ChannelType.Tcp)]);

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton<ISimulationEngine>(engine);
        // The monitoring unit is handed the same engine object registered above, so both services
        // share one engine.
        services.AddSingleton<IMonitoringUnit>(new MonitoringUnit(engine));
        services.AddSingleton<IUiSettingStore, JsonUiSettingStore>();
        services.AddSingleton<IRecorderSettingProvider, RecorderSettingProvider>();
        services.AddSingleton<ITypeUtil, TypeUtil>();
        services.AddSingleton<IDispatcherService, DispatcherService>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IFilePickerService, FilePickerService>();
        SimulatorBoundaryRegistration.RegisterTypes(services);
        // This must be assigned before the application starts, since the Startup handler resolves
        // the view model through this provider.
        ContainerProvider.Provider = services.BuildServiceProvider();

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Startup += (_, _) => new Window
        {
            Title = "ElviLor Simulator",
            Width = 1280,
            Height = 800,
            Content = new SimulatorView { DataContext = ContainerProvider.Resolve<SimulatorViewModel>() }
        }.Show();
        app.Run();
        // Run blocks until the main window closes, so the engine is disposed only after the UI has
        // shut down.
        engine.Dispose();
    }
}
