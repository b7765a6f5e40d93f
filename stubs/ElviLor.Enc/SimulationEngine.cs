// Plain stand-in for the maker's simulation engine (ElviLor.Enc.Net), which is a whole engine and is not rebuilt here:
// units publish their own output on a timer, and every published message is looped back to the units that take it as input.
using System.Collections.Immutable;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ElviLor.Enc.Net;

public sealed class SimulationUnit(
    string? unitName,
    Type? inputType,
    Type? outputType,
    ImmutableList<ChannelType> channelTypes,
    IReadOnlyList<TargetDomain> targetDomains,
    TimeSpan period) : ISimulationUnit
{
    public string? UnitName { get; } = unitName;

    public Type? InputType { get; } = inputType;

    public Type? OutputType { get; } = outputType;

    public ImmutableList<ChannelType> ChannelTypes { get; } = channelTypes;

    public IReadOnlyList<TargetDomain> TargetDomains { get; } = targetDomains;

    public TimeSpan Period { get; } = period;

    /// <summary>
    /// 메시지를 보내고 받는 도메인(첫 대상 도메인, 없으면 0)입니다.
    /// </summary>
    public int Domain => TargetDomains.Count > 0 ? TargetDomains[0].Domain : 0;

    public object? Output { get; set; }

    public bool IsRunning { get; private set; }

    public bool SimulationOn { get; set; }

    public void SimulationStart() => IsRunning = true;

    public void SimulationStop() => IsRunning = false;

    public bool IsConnectedDomain(int domain) => TargetDomains.Any(target => target.Domain == domain);
}

public sealed class Transport(ChannelType channelType) : ITransport, ITransportChannel
{
    public ChannelType TransportChannelType { get; } = channelType;

    public ChannelType ChannelType => TransportChannelType;

    public ITransportChannel? Channel => this;
}

/// <param name="Publisher">메시지를 발행한 유닛.</param>
/// <param name="Channel">메시지가 지나간 채널.</param>
public sealed record SimulatedMessage(
    object Sample,
    ISimulationUnit SimulationUnit,
    int Domain,
    DateTimeOffset TimeStamp,
    SimulationUnit Publisher,
    ChannelType Channel) : ISimulatedMessage;

public sealed class SimulationEngine : ISimulationEngine, IDisposable
{
    private readonly object gate = new();
    private readonly Subject<ISimulatedMessage> pubs = new();
    private readonly Subject<ISimulatedMessage> subs = new();
    private readonly Subject<bool> runningChanged = new();
    private readonly SerialDisposable timers = new();
    private readonly List<SimulationUnit> units;

    public SimulationEngine(IEnumerable<SimulationUnit> units, IEnumerable<ITransport> transports)
    {
        this.units = [.. units];
        Transports = [.. transports];
        RecordingUnits =
        [
            .. this.units.Where(unit => unit.OutputType is not null)
                .Select(unit => new RecordingUnit(unit, unit.OutputType!, PubSubType.Publish, Pubs)),
            .. this.units.Where(unit => unit.InputType is not null)
                .Select(unit => new RecordingUnit(unit, unit.InputType!, PubSubType.Subscribe, Subs))
        ];
    }

    public IReadOnlyList<ISimulationUnit> SimulationUnits => units;

    public IReadOnlyList<IRecordingUnit> RecordingUnits { get; }

    public IReadOnlyList<ITransport> Transports { get; }

    public IObservable<ISimulatedMessage> Pubs => pubs;

    public IObservable<ISimulatedMessage> Subs => subs;

    /// <summary>
    /// 엔진이 시작(true)하거나 멈출(false) 때 알립니다.
    /// </summary>
    public IObservable<bool> RunningChanged => runningChanged;

    /// <summary>
    /// 모든 유닛을 시작하고, 실행 중이며 시뮬레이션이 켜진 유닛이 주기마다 출력을 발행하게 합니다.
    /// </summary>
    public void SimulationStart()
    {
        var running = new CompositeDisposable();
        foreach (var unit in units)
        {
            unit.SimulationStart();
            if (unit.OutputType is not null)
            {
                running.Add(Observable.Interval(unit.Period).Subscribe(_ =>
                {
                    if (unit.IsRunning && unit.SimulationOn)
                    {
                        Publish(unit, CurrentOutput(unit), unit.ChannelTypes.IsEmpty ? ChannelType.None : unit.ChannelTypes[0]);
                    }
                }));
            }
        }

        timers.Disposable = running;
        runningChanged.OnNext(true);
    }

    public void SimulationStop()
    {
        timers.Disposable = null;
        foreach (var unit in units)
        {
            unit.SimulationStop();
        }

        runningChanged.OnNext(false);
    }

    public Task HandleAsync(ITransport transport, ISimulationUnit unit) =>
        Task.Run(() =>
        {
            var publisher = Find(unit);
            Publish(publisher, CurrentOutput(publisher), transport.TransportChannelType);
        });

    public Task WriteAsync(ITransport transport, object? sample, ISimulationUnit unit) =>
        Task.Run(() =>
        {
            if (sample is not null)
            {
                Publish(Find(unit), sample, transport.TransportChannelType);
            }
        });

    public void Dispose() => timers.Dispose();

    private SimulationUnit Find(ISimulationUnit unit) =>
        units.Find(known => ReferenceEquals(known, unit)) ?? throw new ArgumentException("The unit does not belong to this engine.", nameof(unit));

    private static object CurrentOutput(SimulationUnit unit) => unit.Output ??= Activator.CreateInstance(unit.OutputType!)!;

    private void Publish(SimulationUnit publisher, object sample, ChannelType channel)
    {
        var now = DateTimeOffset.Now;
        lock (gate)
        {
            pubs.OnNext(new SimulatedMessage(sample, publisher, publisher.Domain, now, publisher, channel));
            foreach (var receiver in units.Where(unit => unit.InputType == sample.GetType()))
            {
                subs.OnNext(new SimulatedMessage(sample, receiver, receiver.Domain, now, publisher, channel));
            }
        }
    }
}
