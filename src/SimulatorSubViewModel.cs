/*
 * Builds a subscriber-side view of simulated messages. On construction, each simulation unit's
 * input type becomes a message group keyed by type, holding one brief per target domain, and
 * filtered, sorted collection views are exposed over the groups and the briefs. Messages from the
 * engine's subscription stream are taken only while the context reports running and are moved to
 * the dispatcher; each one updates the matching brief's time and sample. When the updated brief is
 * the selected one and watching is on, or when the selection changes, a cached read-only data view
 * model for that (type, domain) pair is fetched or created and shown in DataView. Disposal
 * releases every cached data view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElviLor.Enc.Presentation;
using System.ComponentModel;
using System.Windows.Data;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElviLor.Enc.Net;

[Navigatable(nameof(SimulatorSubView))]
public partial class SimulatorSubViewModel : DisposableViewModelBase
{
    private readonly IDispatcherService _dispatcherService;

    [ObservableProperty]
    private SimulatorContext _context;

    private readonly ITypeUtil typeUtil;

    /// <summary>
    /// Filled only in InitializeSetting, so a message whose sample type no unit declared as input
    /// is ignored by UpdateMessageBrief.
    /// </summary>
    private readonly ConcurrentDictionary<Type, SimulatedMessageGroup> messageGroup = new();

    [ObservableProperty] private string _filterText = "";

    [ObservableProperty] private ICollectionView _messageCollectionView;

    [ObservableProperty] private ICollectionView _briefCollectionView;

    [ObservableProperty]
    private SimulatedMessageBrief _selectedMessageItem;

    [ObservableProperty]
    private bool _isDataWatching = true;

    [ObservableProperty]
    private SimulationDataViewModel _dataView;

    public List<string> MessageGroupKeys => messageGroup.Keys.Select(v => v.Name).ToList();
    /// <summary>
    /// Holds one data view model per (type, domain) pair, which is reused across selections and
    /// updates until disposal.
    /// </summary>
    private readonly Dictionary<(Type, int), SimulationDataViewModel> dataViewTable = new();

    public SimulatorSubViewModel(SimulatorContext context)
    {
        Context = context;
        this.typeUtil = ContainerProvider.Resolve<ITypeUtil>();
        this._dispatcherService = ContainerProvider.Resolve<IDispatcherService>();
        InitializeSetting();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cached view models are created and owned here, so each is disposed before the table
            // is cleared.
            foreach (var item in dataViewTable.Values)
            {
                item.Dispose();
            }   dataViewTable.Clear();
        }

        base.Dispose(disposing);
    }

    private void InitializeSetting()
    {
        var list = Context.Engine.SimulationUnits.Where(v => v.InputType != null);
        foreach (var simUnit in list)
        {
            if (simUnit.InputType == null) continue;

            var type = simUnit.InputType;
            // Several units can share an input type: the first one creates the group and later
            // ones only add their domains to it.
            if (!messageGroup.TryGetValue(type, out var group))
            {
                group = new SimulatedMessageGroup
                {
                    Type = type,
                    Name = type.Name
                };

                messageGroup.TryAdd(type, group);
            }

            foreach (var domain in simUnit.TargetDomains)
            {
                // For a duplicate domain the first brief is kept, so each (type, domain) pair maps
                // to one brief object that later updates change in place.
                if (!group.Briefs.ContainsKey(domain.Domain))
                {
                    group.Briefs.TryAdd(domain.Domain, new SimulatedMessageBrief()
                    {
                        Type = type, 
                        Domain = domain.Domain,
                        Name = type.Name,
                        Event = "-",
                        Sample = null
                    });
                }
            }
        }

        // The filter below reads FilterText each time it runs, and OnFilterTextChanged refreshes
        // the view to reapply it.
        MessageCollectionView = CollectionViewSource.GetDefaultView(messageGroup.Values);
        MessageCollectionView.SortDescriptions.Add(new SortDescription(nameof(SimulatedMessageGroup.Name), ListSortDirection.Ascending));
        MessageCollectionView.Filter = p =>
        {
            if (p is SimulatedMessageGroup msgView)
            {
                return  string.IsNullOrWhiteSpace(FilterText) || msgView.Name.Contains(FilterText, StringComparison.CurrentCultureIgnoreCase);
            }

            return false;
        };

        // The briefs are copied into a list once here; later changes still show because updates
        // change these same brief objects.
        var listView = new ListCollectionView(messageGroup.Values.SelectMany(v => v.Briefs.Values).ToList());
        listView.GroupDescriptions?.Add(new PropertyGroupDescription(nameof(SimulatedMessageBrief.Name))); 
        listView.SortDescriptions.Add(new SortDescription(nameof(SimulatedMessageBrief.Name), ListSortDirection.Ascending));
        listView.SortDescriptions.Add(new SortDescription(nameof(SimulatedMessageBrief.Domain), ListSortDirection.Ascending));
        listView.Filter = p =>
        {
            if (p is SimulatedMessageBrief brief)
            {
                // A brief with a null Name matches only when the filter is blank. For example, the
                // filter "pos" matches a name containing "Pos", because case is ignored.
                return  string.IsNullOrWhiteSpace(FilterText) || (brief.Name?.Contains(FilterText, StringComparison.CurrentCultureIgnoreCase) ?? false);
            }

            return false;
        };
        BriefCollectionView = listView;

        // Messages arriving while Context.IsRunning is false are dropped, and the rest are handled
        // on the dispatcher thread until DisposeToken ends the subscription.
        Context.Engine.Subs
            .Where(v => Context.IsRunning)
            .ObserveOn(Schedulers.DispatcherScheduler.Current)
            .SubscribeSafe(UpdateSimulatedMessage, DisposeToken, nameof(SimulatorSubViewModel));
    }

    void UpdateSimulatedMessage (ISimulatedMessage message)
    {
        if (message is null || message.Sample is null) return;

        UpdateMessageBrief(message);
    }

    void UpdateMessageBrief(ISimulatedMessage message)
    {
        if (message is null || message.Sample is null || message.SimulationUnit is null) return;
        
        var type = message.Sample.GetType();
        if (messageGroup.TryGetValue(type, out var group))
        {
            // The domain falls back to 0 when typeUtil is null, and a message whose domain has no
            // brief in its group is dropped.
            var dom = typeUtil?.GetSendSW(message.Sample) ?? 0;
            if (!group.Briefs.TryGetValue(dom, out var msgView)) return;
            
            // Bracketed UTC time with millisecond precision.
            msgView.Event = $"[{message.TimeStamp.UtcDateTime:yyyy-MM-dd HH:mm:ss.fff}]";
            msgView.Sample = message.Sample;

            // Only the selected brief's data view is refreshed live, and only while IsDataWatching
            // is true.
            if (SelectedMessageItem != null && SelectedMessageItem.Type == type && SelectedMessageItem.Domain == dom)
            {
                if (IsDataWatching)
                {
                    InvalidateSampleScript((type, dom), message.Sample);
                }
            }
        }
    }

    void InvalidateSampleScript((Type type, int dom) key, object sample)
    {
        // Creates and caches the view model on first use for the key and pushes the sample into
        // it. If DataView already holds that instance, PropertyChanged is raised by hand, because
        // assigning the same reference would raise nothing; otherwise DataView is switched to it.
        void ExecuteInternal()
        {
            if (!dataViewTable.TryGetValue(key, out var viewModel))
            {
                viewModel = ViewModelFactory.Create<SimulationDataViewModel>();
                viewModel.IsReadOnly = true;
                dataViewTable[key] = viewModel;
            }
            
            viewModel?.UpdateSource(sample);
            
            if (ReferenceEquals(DataView, viewModel))
            {
                OnPropertyChanged(nameof(DataView));
            }
            else
            {
                DataView = viewModel;
            }
        }

        // Runs inline when there is no dispatcher service or the caller is already on its thread;
        // otherwise the work is queued and a fault is only traced.
        if (_dispatcherService == null)
        {
            ExecuteInternal();
            return;
        }

        if (_dispatcherService.CheckAccess())
        {
            ExecuteInternal();
            return;
        }

        _ = _dispatcherService.InvokeAsync(ExecuteInternal).Task.ContinueWith(t =>
        {
            System.Diagnostics.Trace.TraceError(
                $"[SimulatorSubViewModel] 뷰 갱신 실패: {t.Exception?.GetBaseException()}");
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    void InvalidateSampleScript(object sample)
    {
        if (sample is null) return;
        // Builds the key the same way UpdateMessageBrief does, so both paths reach the same cache
        // entry.
        var key = (sample.GetType(), typeUtil?.GetSendSW(sample) ?? 0);
        
        InvalidateSampleScript(key, sample);
    }

    partial void OnFilterTextChanged(string value)
    {
        // Refresh reruns both filter lambdas against the new text.
        MessageCollectionView?.Refresh();
        BriefCollectionView?.Refresh();
    }
    
    partial void OnSelectedMessageItemChanged(SimulatedMessageBrief value)
    {
        if (value?.Type == null)
        {
            return;
        }

        // Clears the selection index of every other group, so only the group of the chosen brief
        // keeps a selection.
        foreach (var (type, group) in messageGroup)
        {
            if (type == value.Type) continue;

            if (group.GroupSelectedIdx >= 0)
            {
                group.GroupSelectedIdx = -1;
            }
        }

        // A brief that has not received a sample yet passes null, which returns early and leaves
        // DataView unchanged.
        InvalidateSampleScript(value.Sample);
    }
}
