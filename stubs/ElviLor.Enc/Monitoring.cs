// Plain stand-in for the monitoring unit of the maker's simulation engine (ElviLor.Enc.Net):
// history, statistics and events taken from what the stand-in engine publishes and loops back.
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ElviLor.Enc.Net;

public sealed record MonitoringMessage(DateTimeOffset TimeOffset, ChannelType Channel, int PublisherSWCode, int SubscriberSWCode, Type Type)
    : IMonitoringMessage;

public sealed record MonitoringEvent(DateTimeOffset TimeOffset, string EventName) : IMonitoringEvent;

public sealed class MonitoringStats(Type type, ChannelType channel, int publisherSWCode, int subscriberSWCode, double contractedPeriod)
    : IMonitoringStats
{
    public Type Type { get; } = type;

    public ChannelType Channel { get; } = channel;

    public int PublisherSWCode { get; } = publisherSWCode;

    public int SubscriberSWCode { get; } = subscriberSWCode;

    public double ContractedPeriod { get; } = contractedPeriod;

    public long Count { get; private set; }

    public double CurrentPeriod { get; private set; }

    public double MeanPeriod { get; private set; }

    public double MinPeriod { get; private set; }

    public double MaxPeriod { get; private set; }

    public DateTimeOffset LatestTimeStamp { get; private set; }

    /// <summary>
    /// 메시지 하나를 더하고 직전 메시지와의 간격(초)으로 주기 통계를 갱신합니다.
    /// </summary>
    public void Add(DateTimeOffset timeStamp)
    {
        if (Count > 0)
        {
            CurrentPeriod = (timeStamp - LatestTimeStamp).TotalSeconds;
            MeanPeriod += (CurrentPeriod - MeanPeriod) / Count;
            MinPeriod = Count == 1 ? CurrentPeriod : Math.Min(MinPeriod, CurrentPeriod);
            MaxPeriod = Math.Max(MaxPeriod, CurrentPeriod);
        }

        Count++;
        LatestTimeStamp = timeStamp;
    }
}

public sealed class MonitoringUnit : IMonitoringUnit
{
    /// <summary>
    /// 발행 쪽 메시지에는 수신자가 없으므로 이 수신자 코드를 씁니다.
    /// </summary>
    public const int NoSubscriber = -1;

    private readonly ConcurrentDictionary<(Type, ChannelType, int, int), MonitoringStats> stats = new();
    private readonly Subject<IMonitoringMessage> messages = new();
    private readonly Subject<IMonitoringStats> statsUpdated = new();

    public MonitoringUnit(SimulationEngine engine)
    {
        engine.Pubs.OfType<SimulatedMessage>().Subscribe(message => Receive(message, NoSubscriber));
        engine.Subs.OfType<SimulatedMessage>().Subscribe(message => Receive(message, message.Domain));
        Events = engine.RunningChanged.Select(running =>
            (IMonitoringEvent)new MonitoringEvent(DateTimeOffset.Now, running ? "Simulation started" : "Simulation stopped"));
    }

    public IObservable<IMonitoringMessage> Messages => messages;

    public IObservable<IMonitoringEvent> Events { get; }

    public IObservable<IMonitoringStats> StatsUpdated => statsUpdated;

    public void ClearStats() => stats.Clear();

    private void Receive(SimulatedMessage message, int subscriber)
    {
        var type = message.Sample.GetType();
        var publisher = message.Publisher.Domain;
        messages.OnNext(new MonitoringMessage(message.TimeStamp, message.Channel, publisher, subscriber, type));

        var entry = stats.GetOrAdd((type, message.Channel, publisher, subscriber),
            _ => new MonitoringStats(type, message.Channel, publisher, subscriber, message.Publisher.Period.TotalSeconds));
        entry.Add(message.TimeStamp);
        statsUpdated.OnNext(entry);
    }
}
