/*
 * Shows live data from an injected monitoring unit: messages become history log entries, events
 * become event log entries, and stats objects are gathered into a filterable list. Each of the
 * three streams is buffered into 200 ms batches, empty batches are dropped, and the rest are
 * handled on the dispatcher scheduler with subscriptions tied to DisposeToken. While IsPaused is
 * true, message and event batches are discarded rather than queued, but stats still arrive.
 * Commands clear either log, reset stats in both the unit and the list, and export the listed
 * stats to a user-chosen CSV file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Windows.Data;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net;

[Navigatable(nameof(MonitoringView))]
public partial class MonitoringViewModel : DisposableViewModelBase {

    /// <summary>
    /// Supplies the three observed streams and receives ClearStats; it is set once in the
    /// constructor.
    /// </summary>
    private readonly IMonitoringUnit monitoringUnit;

    [ObservableProperty]
    [NotNull]
    private ObservableCollection<IMonitoringStats> _stats;

    [ObservableProperty]
    [NotNull]
    private ICollectionView _statsCollectionView;

    [ObservableProperty]
    [NotNull]
    private LimitationObservableCollection<LogEntry> _eventLogs;

    [ObservableProperty]
    [NotNull]
    private LimitationObservableCollection<LogEntry> _histories;

    /// <summary>
    /// Capacity given to both log collections; what happens past 10,000 entries is decided by
    /// LimitationObservableCollection.
    /// </summary>
    internal const int MaxLogEntries = 10 * 1000;

    /// <summary>
    /// Window used by every Buffer call, so each handler receives the items gathered over 200 ms as
    /// one list.
    /// </summary>
    private static readonly TimeSpan BatchInterval = TimeSpan.FromMilliseconds(200);
    private static readonly FilePickerOption CsvOption = new FilePickerOption {
        Filter           = "CSV File|*.csv",
        DefaultExtension = ".csv"
    };

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string _statsFilterText = "";

    /// <summary>
    /// Filter predicate for StatsCollectionView: blank filter text passes everything, stats pass
    /// when their type name contains the text ignoring case under the current culture, and any
    /// other object passes; e.g. "pos" matches a type named "GpsPosition".
    /// </summary>
    private bool MatchesStatsFilter(object? v) {

        if (string.IsNullOrWhiteSpace(StatsFilterText)) {
            return true;
        }

        if (v is IMonitoringStats stats) {
            return stats.Type.Name.Contains(StatsFilterText, StringComparison.CurrentCultureIgnoreCase);
        }

        return true;
    }

    public MonitoringViewModel(IMonitoringUnit monitoringUnit) {

        this.monitoringUnit = monitoringUnit;

        Stats          = [];
        EventLogs      = new LimitationObservableCollection<LogEntry>(MaxLogEntries);
        Histories      = new LimitationObservableCollection<LogEntry>(MaxLogEntries);
        // The default view wraps Stats, so items added to Stats appear in it; the filter is
        // attached later in InitializeMonitoring.
        StatsCollectionView = CollectionViewSource.GetDefaultView(Stats);

        // Runs after the collections and view exist, since it sets the view's filter and
        // subscribes handlers that write to them.
        InitializeMonitoring();
    }

    /// <summary>
    /// 통계 필터를 걸고, 모니터링 유닛의 메시지·이벤트·통계를 BatchInterval 단위로 모아 UI 스레드에서 반영합니다.
    /// </summary>
    private void InitializeMonitoring() {

        StatsCollectionView.Filter = MatchesStatsFilter;

        // All three subscriptions observe on this one scheduler, so the bound collections are only
        // changed from it.
        IScheduler scheduler = Schedulers.DispatcherScheduler.Current;

        monitoringUnit.Messages.Buffer(BatchInterval)
                      .Where(batch => batch.Count > 0)
                      .ObserveOn(scheduler)
                      .SubscribeSafe(OnHistoryItemReceived, DisposeToken, nameof(MonitoringViewModel));

        monitoringUnit.Events.Buffer(BatchInterval)
                      .Where(batch => batch.Count > 0)
                      .ObserveOn(scheduler)
                      .SubscribeSafe(OnEventReceived, DisposeToken, nameof(MonitoringViewModel));

        monitoringUnit.StatsUpdated.Buffer(BatchInterval)
                      .Where(batch => batch.Count > 0)
                      .ObserveOn(scheduler)
                      .SubscribeSafe(batch => {

                          // Distinct drops duplicates inside one batch and the Contains check
                          // skips objects already listed, so each stats object is added at most
                          // once.
                          foreach (IMonitoringStats stats in batch.Distinct().Where(stats => !Stats.Contains(stats))) {
                              Stats.Add(stats);
                          }

                          // Re-runs the filter over the whole view after every non-empty batch,
                          // including batches that added nothing.
                          StatsCollectionView.Refresh();
                      }, DisposeToken, nameof(MonitoringViewModel));
    }

    /// <summary>
    /// Generated hook for StatsFilterText; refreshing makes the view apply MatchesStatsFilter with
    /// the new text.
    /// </summary>
    partial void OnStatsFilterTextChanged(string value) {
        StatsCollectionView.Refresh();
    }

    private void OnHistoryItemReceived(IList<IMonitoringMessage> batch) {

        // A paused batch is dropped, so messages received while paused never appear, even after
        // resuming.
        if (IsPaused) {
            return;
        }

        List<LogEntry> items = new(batch.Count);

        // Numbering continues from the last entry's Index rather than from Count; e.g. last Index
        // 41 and a batch of 3 gives 42, 43, 44, and an empty collection starts at 0.
        int lastIndex = (Histories.Count != 0) ? Histories[^1].Index + 1 : 0;

        foreach (IMonitoringMessage log in batch) {
            // Message is a leading space, then the upper-cased channel, publisher code, subscriber
            // code and message type, separated by spaces.
            items.Add(new LogEntry {
                Index     = lastIndex++,
                TimeStamp = log.TimeOffset,
                Message = $" {log.Channel.ToString().ToUpperInvariant()} " +
                          $"{log.PublisherSWCode} " +
                          $"{log.SubscriberSWCode} " +
                          $"{log.Type}"
            });

        }

        // The whole batch goes in through one AddRange call instead of one Add per entry.
        Histories.AddRange(items);
    }

    private void OnEventReceived(IList<IMonitoringEvent> batch) {

        if (IsPaused) {
            return;
        }

        List<LogEntry> items = new(batch.Count);

        // Same numbering rule as the history log, counted separately for event entries.
        int lastIndex = (EventLogs.Count != 0) ? EventLogs[^1].Index + 1 : 0;

        foreach (IMonitoringEvent log in batch) {
            items.Add(new LogEntry {
                Index     = lastIndex++,
                TimeStamp = log.TimeOffset,
                Message   = log.EventName,
            });
        }

        EventLogs.AddRange(items);
    }

    [RelayCommand]
    private void Reset() {
        // Clears the unit's stats and the shown list; stats objects reported afterwards are added
        // again by the stats subscription.
        monitoringUnit.ClearStats();
        Stats.Clear();
    }

    [RelayCommand]
    private async Task ExportStats() {

        // With no picker service resolved the null-conditional yields null, and export stops at
        // the blank-path check below.
        string? filePath = ContainerProvider.Resolve<IFilePickerService>()
                                            ?.SaveFile(CsvOption);

        if (string.IsNullOrWhiteSpace(filePath)) {
            return;
        }

        // Copies the list first so the loop works on a fixed set of items.
        IMonitoringStats[] snapshot = Stats.ToArray();

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Type,Channel,PublisherSWCode,SubscriberSWCode,Count,RateHz,ContractedPeriod,CurrentPeriod,MeanPeriod,MinPeriod,MaxPeriod,LatestTimeStamp");

        foreach (IMonitoringStats stats in snapshot) {

            // Rate is the reciprocal of the mean period, or 0 when the mean period is zero or
            // negative; e.g. MeanPeriod 0.05 gives 20.
            double meanRate = stats.MeanPeriod > 0 ? 1.0 / stats.MeanPeriod : 0.0;

            // Numbers use invariant culture with at most three decimals, so no decimal comma
            // collides with the comma separator.
            sb.AppendLine(string.Join(',',
                stats.Type.Name,
                stats.Channel,
                stats.PublisherSWCode,
                stats.SubscriberSWCode,
                stats.Count,
                meanRate.ToString("0.###", CultureInfo.InvariantCulture),
                stats.ContractedPeriod.ToString("0.###", CultureInfo.InvariantCulture),
                stats.CurrentPeriod.ToString("0.###", CultureInfo.InvariantCulture),
                stats.MeanPeriod.ToString("0.###", CultureInfo.InvariantCulture),
                stats.MinPeriod.ToString("0.###", CultureInfo.InvariantCulture),
                stats.MaxPeriod.ToString("0.###", CultureInfo.InvariantCulture),
                stats.LatestTimeStamp.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)));

        }

        try {
            // ConfigureAwait(false) is possible because nothing after the await touches view-model
            // state.
            await File.WriteAllTextAsync(filePath, sb.ToString())
                      .ConfigureAwait(false);
        }
        catch (Exception e) {
            // A failed write is only traced; the command still completes normally.
            Trace.TraceError($"[MonitoringViewModel] 통계 내보내기 실패: {e}");
        }
    }

    [RelayCommand]
    private void ClearHistories() {
        // Once empty, the next history batch restarts Index at 0.
        Histories.Clear();
    }

    [RelayCommand]
    private void ClearEventLog() {
        EventLogs.Clear();
    }

}
