/*
 * Collects recording units into publish and subscribe recorder lists and merges each typed unit's
 * status stream into one capped log list. Status events are batched every 200 ms and added on the
 * dispatcher. Three collection views filter those lists by text, and each filter-text change
 * refreshes its view. The recording path starts from the last unit's stored setting. Later changes
 * to it are pushed to all units and then saved through the setting provider without awaiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviLor.Enc.Presentation;
using ElviLor.Enc.Presentation.Schedulers;

namespace ElviLor.Enc.Net;

/// <summary>
/// 실시간 Pub/Sub 로깅 통합 관제 ViewModel
/// </summary>
[Navigatable(nameof(LoggingView))]
public partial class LoggingViewModel : DisposableViewModelBase
{
    /// <summary>
    /// Status events are buffered over this window so the UI gets one AddRange per unit per
    /// interval instead of one change per event.
    /// </summary>
    private static readonly TimeSpan BatchInterval = TimeSpan.FromMilliseconds(200);
    private static readonly FilePickerOption LogFileOption = new FilePickerOption
    {
        Filter = "Log File|*.log|Text File|*.txt",
        DefaultExtension = ".log"
    };

    /// <summary>
    /// Capacity passed to LimitationObservableCollection for the log list.
    /// </summary>
    private const int MaxLogEntries = 10000;
    private readonly IRecorderSettingProvider _provider;
    /// <summary>
    /// Never null after construction, because a null argument becomes an empty array.
    /// </summary>
    private readonly IRecordingUnit[] _recordingUnits;
    private readonly ObservableCollection<RecorderContext> pubRecorders = new();
    private readonly ObservableCollection<RecorderContext> subRecorders = new();

    /// <summary>
    /// Chains with no units, so no recorders or subscriptions are created and RecordingPath is
    /// never seeded.
    /// </summary>
    public LoggingViewModel() : this(Array.Empty<IRecordingUnit>())
    { }

    [ObservableProperty]
    private string _recordingPath;
    [ObservableProperty]
    private string _subFilterText = string.Empty;
    [ObservableProperty]
    private ICollectionView _subCollectionView;
    [ObservableProperty]
    private string _pubFilterText = string.Empty;
    [ObservableProperty]
    private ICollectionView _pubCollectionView;
    [ObservableProperty]
    private RecorderContext _selectedRecorder;

    [ObservableProperty]
    private LimitationObservableCollection<LogEntry> _logEntries;
    [ObservableProperty]
    private string _logFilterText = string.Empty;
    [ObservableProperty]
    private ICollectionView _logCollectionView;

    public LoggingViewModel(params IRecordingUnit[] recordingUnits)
    {
        // Resolved from the container; later uses guard against a null result.
        _provider = ContainerProvider.Resolve<IRecorderSettingProvider>();
        _recordingUnits = recordingUnits ?? Array.Empty<IRecordingUnit>();

        // The views must exist before InitializeSetting, which assigns their filters.
        LogEntries = new LimitationObservableCollection<LogEntry>(MaxLogEntries);
        LogCollectionView = CollectionViewSource.GetDefaultView(LogEntries);
        PubCollectionView = CollectionViewSource.GetDefaultView(pubRecorders);
        SubCollectionView = CollectionViewSource.GetDefaultView(subRecorders);
        InitializeSetting();

        if (_recordingUnits.Length > 0)
        {
            // Keyed by type and direction, so a unit with both flags appears in both lists. A
            // second unit of the same type in the same direction is skipped: of two Publish units
            // of type A, only the first gets a RecorderContext.
            var registered = new HashSet<(Type, PubSubType)>();

            foreach (var unit in _recordingUnits)
            {
                // Units without a Type get no recorder and no log subscription.
                if (unit.Type is null)
                    continue;

                if (unit.PubSubType.HasFlag(PubSubType.Publish) &&
                    registered.Add((unit.Type, PubSubType.Publish)))
                {
                    pubRecorders.Add(ViewModelFactory.Create<RecorderContext>(unit));
                }

                if (unit.PubSubType.HasFlag(PubSubType.Subscribe) &&
                    registered.Add((unit.Type, PubSubType.Subscribe)))
                {
                    subRecorders.Add(ViewModelFactory.Create<RecorderContext>(unit));
                }

                // Subscribed for every typed unit, including ones whose recorder was skipped as a
                // duplicate, and tied to DisposeToken.
                unit.Status.Buffer(BatchInterval)
                          .Where(batch => batch.Count > 0)
                          .ObserveOn(DispatcherScheduler.Current)
                          .SubscribeSafe(batch =>
                          {
                              var entries = new List<LogEntry>(batch.Count);
                              // Indices continue from the last entry, not the count, so they keep
                              // rising after the capped collection drops old entries. For example,
                              // a last index of 41 and a batch of 3 give 42, 43 and 44. After
                              // Clear they restart at 0.
                              var nextIndex = LogEntries.Count == 0
                                  ? 0
                                  : LogEntries[LogEntries.Count - 1].Index + 1;

                              foreach (var status in batch)
                              {
                                  entries.Add(new LogEntry
                                  {
                                      Index = nextIndex++,
                                      TimeStamp = status.TimeStamp,
                                      Message = GetMessage(status),
                                      IsError = status.State == RecordingState.Fail
                                  });
                              }

                              LogEntries.AddRange(entries);
                          }, DisposeToken, nameof(LoggingViewModel));
            }

            // Only the last unit's stored setting decides the initial path.
            var lastUnit = _recordingUnits[_recordingUnits.Length - 1];
            // Assigns the backing field so OnRecordingPathChanged does not run during
            // construction. The explicit notification then updates bindings without pushing the
            // path to units or saving.
            _recordingPath = _provider?.GetSetting(lastUnit)?.RecordingPath ?? lastUnit.RecordingPath;
            OnPropertyChanged(nameof(RecordingPath));
        }
    }

    /// <summary>
    /// Runs on each later change of RecordingPath, including from SelectDirectory.
    /// </summary>
    partial void OnRecordingPathChanged(string value)
    {
        foreach (var unit in _recordingUnits)
        {
            unit.RecordingPath = value;
            unit.Update();
        }

        // Not awaited; failures are traced inside SaveAllSettingsAsync.
        _ = SaveAllSettingsAsync();
    }
    partial void OnSubFilterTextChanged(string value)
    {
        // Refresh reruns the filter set in InitializeSetting, which reads the current text.
        SubCollectionView?.Refresh();
    }
    partial void OnPubFilterTextChanged(string value)
    {
        PubCollectionView?.Refresh();
    }
    partial void OnLogFilterTextChanged(string value)
    {
        LogCollectionView?.Refresh();
    }

    /// <summary>
    /// The recorders created in the constructor are disposed here before the lists are cleared and
    /// base disposal runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var recorder in pubRecorders.Concat(subRecorders))
            {
                recorder.Dispose();
            }

            pubRecorders.Clear();
            subRecorders.Clear();
        }

        base.Dispose(disposing);
    }

    private void InitializeSetting()
    {
        // Blank text shows everything. Otherwise a case-insensitive, current-culture substring
        // match on Message is used, and entries with a null message are hidden.
        LogCollectionView.Filter = v =>
        {
            if (string.IsNullOrWhiteSpace(LogFilterText))
            {
                return true;
            }

            return v is not LogEntry item || item.Message?.Contains(LogFilterText, StringComparison.CurrentCultureIgnoreCase) == true;
        };

        // The publish and subscribe filters match the unit type's short Name, and a null Type
        // hides the recorder.
        PubCollectionView.Filter = v =>
        {
            if (string.IsNullOrWhiteSpace(PubFilterText))
            {
                return true;
            }

            return v is not RecorderContext item || item.RecordingUnit.Type?.Name?.Contains(PubFilterText, StringComparison.CurrentCultureIgnoreCase) == true;
        };

        SubCollectionView.Filter = v =>
        {
            if (string.IsNullOrWhiteSpace(SubFilterText))
            {
                return true;
            }

            return v is not RecorderContext item || item.RecordingUnit.Type?.Name?.Contains(SubFilterText, StringComparison.CurrentCultureIgnoreCase) == true;
        };
    }

    [RelayCommand]
    private void ClearEntries()
    {
        LogEntries.Clear();
    }

    [RelayCommand]
    private async Task ExportEntries()
    {
        // A null or blank result, from a cancelled dialog or an unresolved service, ends the
        // command without writing.
        var filePath = ContainerProvider.Resolve<IFilePickerService>()?.SaveFile(LogFileOption);

        if (string.IsNullOrWhiteSpace(filePath))
            return;

        // The text is built from a copied array rather than by enumerating the live collection.
        var snapshot = LogEntries.ToArray();
        var builder = new StringBuilder();

        foreach (var entry in snapshot)
        {
            builder.AppendLine($"[{entry.TimeStampString}] {entry.Message}");
        }

        try
        {
            // Write failures are only traced, so the user sees no error.
            await File.WriteAllTextAsync(filePath, builder.ToString()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[LoggingViewModel] 로그 내보내기 실패: {ex}");
        }
    }

    private static string GetMessage(IRecordingStatus status)
    {
        // The count suffix is used only by Write and Fail and is omitted at zero. For example,
        // Write with count 5 gives "[X] Write Logging. Current Count => 5", where X is
        // status.Type.
        var countText = status.CurrentCount == 0 ? "" : $" Current Count => {status.CurrentCount}";

        return status.State switch
        {
            RecordingState.Start => $"[{status.Type}] SimulationStart Logging.",
            RecordingState.End => $"[{status.Type}] SimulationStop Logging.",
            RecordingState.Done => $"[{status.Type}] Completed Logging.",
            RecordingState.Update => $"[{status.Type}] Update Settings.",
            RecordingState.Write => $"[{status.Type}] Write Logging.{countText}",
            RecordingState.Fail => $"[{status.Type}] Write Logging Fail.{countText}",
            _ => $"[{status.Type}] Logging"
        };
    }

    [RelayCommand]
    private void SelectDirectory()
    {
        // The picker starts at the current directory, and a blank result leaves the path
        // unchanged.
        var filePath = ContainerProvider.Resolve<IFilePickerService>()?.PickFolder(new FilePickerOption
        {
            InitialDirectory = "."
        });

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            RecordingPath = filePath;
        }
    }

    private async Task SaveAllSettingsAsync()
    {
        try
        {
            // Units are saved one at a time. The first exception stops the remaining saves and is
            // traced.
            foreach (var unit in _recordingUnits)
            {
                if (_provider is not null)
                {
                    await _provider.UpdateSettingAsync(unit).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[LoggingViewModel] 기록 설정 저장 실패: {ex}");
        }
    }
}
