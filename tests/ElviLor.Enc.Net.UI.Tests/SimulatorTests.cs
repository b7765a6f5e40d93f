/*
 * Drives the simulator view models against the live engine that TestHost builds. SimulatorContext
 * passes its running and simulation flags to the unit. RecorderContext toggles recording and
 * follows the unit when recording stops after its count. RecorderSettingContext opens with the
 * saved setting, then applies, saves and closes. Every test shares the static
 * ContainerProvider.Provider, so the tests run in one collection without parallelism.
 */
using System.IO;

using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net.UI.Tests;

/// <summary>
/// xUnit runs separate collections in parallel, so without this one host's Dispose could null the
/// shared provider while another test is still resolving from it.
/// </summary>
[CollectionDefinition(nameof(ContainerProvider), DisableParallelization = true)]
public class ContainerProviderCollection;

[Collection(nameof(ContainerProvider))]
public class SimulatorTests
{
    [Fact]
    public void SimulatorContext_StartsStopsAndSwitchesSimulationOfEveryUnit()
    {
        using var host = new TestHost();
        var context = ContainerProvider.Resolve<SimulatorContext>()!;

        context.IsRunning = true;
        Assert.True(host.Unit.IsRunning);
        context.IsSimulation = true;
        Assert.True(host.Unit.SimulationOn);

        context.IsSimulation = false;
        Assert.False(host.Unit.SimulationOn);
        context.IsRunning = false;
        Assert.False(host.Unit.IsRunning);
    }

    [Fact]
    public async Task RecorderContext_SwitchesRecordingAndTurnsOffWhenTheCountIsReached()
    {
        SynchronizationContext.SetSynchronizationContext(null);
        using var host = new TestHost();
        // The test expects the publish-side recorder to store the messages written below.
        var unit = host.Engine.RecordingUnits.Single(recorder => recorder.PubSubType == PubSubType.Publish);
        unit.RecordingPath = Path.Combine(host.Folder, "rec");
        // With a count of 2 and counting on, recording should switch itself off after the second
        // message.
        unit.RecordingCount = 2;
        unit.IsRecordingCount = true;
        var context = ViewModelFactory.Create<RecorderContext>(unit);

        context.IsRecording = true;
        Assert.True(unit.IsRecording);
        context.IsRecording = false;
        Assert.False(unit.IsRecording);

        context.IsRecording = true;
        await host.Engine.WriteAsync(host.Transport, new Ping { Sequence = 1 }, host.Unit);
        // One message is still below the count of 2, so recording stays on.
        Assert.True(context.IsRecording);
        await host.Engine.WriteAsync(host.Transport, new Ping { Sequence = 2 }, host.Unit);

        Assert.False(unit.IsRecording);
        // The context also reads false, so it follows the unit when the unit stops by itself, and
        // each of the two messages left one file.
        Assert.False(context.IsRecording);
        Assert.Equal(2, Directory.GetFiles(unit.RecordingPath).Length);
    }

    [Fact]
    public async Task RecorderSettingContext_OpensWithTheSavedSettingAndAppliesSavesAndCloses()
    {
        using var host = new TestHost();
        var unit = host.Engine.RecordingUnits[0];
        var provider = ContainerProvider.Resolve<IRecorderSettingProvider>()!;
        unit.RecordingCount = 7;
        unit.IsRecordingCount = true;
        await provider.UpdateSettingAsync(unit);
        // Changing the unit after saving shows that the context takes its values from the saved
        // setting, not from the unit.
        unit.RecordingCount = 100;
        unit.IsRecordingCount = false;

        var context = ViewModelFactory.Create<RecorderSettingContext>(unit);
        Assert.Equal(7, context.RecordingCount);
        Assert.True(context.IsRecordingCount);

        var closed = false;
        context.OnClose = () => closed = true;
        context.RecordingCount = 3;
        context.IsRecordingCount = false;
        // The command copies the values to the unit, saves them and then calls OnClose.
        context.UpdateSettingCommand.Execute(null);

        Assert.True(closed);
        Assert.Equal(3, unit.RecordingCount);
        Assert.False(unit.IsRecordingCount);
        // A fresh store reads the file, so this checks what was persisted rather than what is held
        // in memory.
        var saved = new RecorderSettingProvider(new JsonUiSettingStore(host.SettingFile)).GetSetting(unit)!;
        Assert.Equal(3, saved.RecordingCount);
        Assert.False(saved.IsRecordingCount);
    }
}
