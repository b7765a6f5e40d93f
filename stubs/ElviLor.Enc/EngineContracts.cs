// Stand-in for the engine-side contracts of the maker's ElviLor.Enc.Net library (not available from any registry):
// only the members that the module calls.
using System.Collections.Immutable;

namespace ElviLor.Enc.Net;

[Flags]
public enum ChannelType
{
    None = 0,
    Udp = 1,
    Tcp = 2
}

[Flags]
public enum PubSubType
{
    Publish = 1,
    Subscribe = 2
}

public enum RecordingState
{
    Start,
    End,
    Done,
    Update,
    Write,
    Fail,
    Stop
}

public sealed record TargetDomain(int Domain);

public interface ISimulationUnitMetadata
{
    string? UnitName { get; }

    Type? InputType { get; }

    Type? OutputType { get; }

    ImmutableList<ChannelType> ChannelTypes { get; }

    IReadOnlyList<TargetDomain> TargetDomains { get; }
}

public interface ISimulationUnit : ISimulationUnitMetadata
{
    object? Output { get; set; }

    bool IsRunning { get; }

    bool SimulationOn { get; set; }

    void SimulationStart();

    void SimulationStop();

    bool IsConnectedDomain(int domain);
}

public interface ISimulatedMessage
{
    object Sample { get; }

    ISimulationUnit SimulationUnit { get; }

    int Domain { get; }

    DateTimeOffset TimeStamp { get; }
}

public interface ITransportChannel
{
    ChannelType ChannelType { get; }
}

public interface ITransport
{
    ChannelType TransportChannelType { get; }

    ITransportChannel? Channel { get; }
}

public interface ISimulationEngine
{
    IReadOnlyList<ISimulationUnit> SimulationUnits { get; }

    IReadOnlyList<IRecordingUnit> RecordingUnits { get; }

    IReadOnlyList<ITransport> Transports { get; }

    IObservable<ISimulatedMessage> Pubs { get; }

    IObservable<ISimulatedMessage> Subs { get; }

    void SimulationStart();

    void SimulationStop();

    Task HandleAsync(ITransport transport, ISimulationUnit unit);

    Task WriteAsync(ITransport transport, object? sample, ISimulationUnit unit);
}

public interface IRecordingStatus
{
    RecordingState State { get; }

    DateTimeOffset TimeStamp { get; }

    int CurrentCount { get; }

    Type? Type { get; }
}

public interface IRecordingUnit
{
    string Name { get; }

    Type? Type { get; }

    PubSubType PubSubType { get; }

    bool IsRecording { get; set; }

    string RecordingPath { get; set; }

    int RecordingCount { get; set; }

    bool IsRecordingCount { get; set; }

    IObservable<IRecordingStatus> Status { get; }

    void Update();
}

public sealed class RecorderSetting
{
    public string? RecordingPath { get; set; }

    public int RecordingCount { get; set; }

    public bool IsRecordingCount { get; set; }
}

public interface IRecorderSettingProvider
{
    RecorderSetting? GetSetting(IRecordingUnit unit);

    Task UpdateSettingAsync(IRecordingUnit unit);
}

public interface IMonitoringMessage
{
    DateTimeOffset TimeOffset { get; }

    ChannelType Channel { get; }

    int PublisherSWCode { get; }

    int SubscriberSWCode { get; }

    Type Type { get; }
}

public interface IMonitoringEvent
{
    DateTimeOffset TimeOffset { get; }

    string EventName { get; }
}

public interface IMonitoringStats
{
    Type Type { get; }

    ChannelType Channel { get; }

    int PublisherSWCode { get; }

    int SubscriberSWCode { get; }

    long Count { get; }

    double ContractedPeriod { get; }

    double CurrentPeriod { get; }

    double MeanPeriod { get; }

    double MinPeriod { get; }

    double MaxPeriod { get; }

    DateTimeOffset LatestTimeStamp { get; }
}

public interface IMonitoringUnit
{
    IObservable<IMonitoringMessage> Messages { get; }

    IObservable<IMonitoringEvent> Events { get; }

    /// <summary>
    /// 통계가 바뀔 때마다 그 통계 객체를 내보냅니다. (같은 키는 같은 객체)
    /// </summary>
    IObservable<IMonitoringStats> StatsUpdated { get; }

    void ClearStats();
}

public interface ITypeUtil
{
    int GetSendSW(object sample);
}
