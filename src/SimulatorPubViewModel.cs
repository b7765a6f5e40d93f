/*
 * A view model for a simulation publish page. It builds a sorted, filterable list of briefs, one
 * for each engine simulation unit that has an output type. It records publish messages from the
 * engine on those briefs and lets the user reset, restore, edit and publish the selected unit's
 * output through a chosen transport. Selecting a brief runs UpdateController, which syncs the
 * toggles and the transport list with the unit. InvalidateSampleScript is the shared path that
 * shows a unit's output in a data view, cached per output type. Disposal releases those cached
 * views.
 */
#region Using Directives

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Data;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ElviLor.Enc.Presentation;

#endregion

namespace ElviLor.Enc.Net;

/// <summary>
/// 시뮬레이션 발행 페이지 ViewModel.
/// </summary>
[Navigatable(nameof(SimulatorPubView))]
public partial class SimulatorPubViewModel : DisposableViewModelBase
{
    /// <summary>
    /// May be null; in that case InvalidateSampleScript updates the data view on the calling
    /// thread.
    /// </summary>
    private readonly IDispatcherService? _dispatcherService;

    /// <summary>
    /// 출력 타입별 데이터 뷰 캐시.
    /// </summary>
    private readonly Dictionary<Type, SimulationDataViewModel> dataViewTable = [];

    /// <summary>
    /// 시뮬레이션 발행 페이지를 초기화 합니다.
    /// </summary>
    /// <param name="context">시뮬레이터 컨텍스트.</param>
    public SimulatorPubViewModel(SimulatorContext context)
    {
        this.Context = context;
        _dispatcherService = ContainerProvider.Resolve<IDispatcherService>();

        // Context must be assigned first, because InitializeSetting reads Context.Engine.
        this.InitializeSetting();
    }

    [ObservableProperty]
    private SimulatorContext _context;

    [ObservableProperty]
    private ConcurrentDictionary<ISimulationUnitMetadata, SimulationUnitBrief> _simulationUnitBrief = [];

    [ObservableProperty]
    private string _filterText = "";

    [ObservableProperty]
    private ICollectionView _briefCollectionView;

    [ObservableProperty]
    private SimulationUnitBrief? _selectedBriefItem;

    [ObservableProperty]
    private bool _isDataWatching = true;

    /// <summary>
    /// Mirrors whether the selected unit is running; a change starts or stops that unit through
    /// OnOperationOnChanged.
    /// </summary>
    [ObservableProperty]
    private bool _operationOn = true;

    [ObservableProperty]
    private bool _simulationOn = true;

    [ObservableProperty]
    private ImmutableList<TransportOption> _transports = [];

    [ObservableProperty]
    private TransportOption? _selectedTransport;

    [ObservableProperty]
    private SimulationDataViewModel? _dataView;

    /// <summary>
    /// Replaces the selected unit's output with a new instance made by OutputType's parameterless
    /// constructor. Activator throws if no such constructor exists.
    /// </summary>
    [RelayCommand]
    private void SetOutput()
    {
        var unit = this.SelectedBriefItem?.SimulationUnit;

        if (unit?.OutputType == null)
        {
            return;
        }

        object sample = Activator.CreateInstance(unit.OutputType)!;

        unit.Output = sample;

        this.InvalidateSampleScript(unit);
    }

    /// <summary>
    /// Puts back the last sample the engine published for this unit, as stored by
    /// UpdateMessageBrief; does nothing until one has arrived.
    /// </summary>
    [RelayCommand]
    private void RestoreOutput()
    {
        var unit = this.SelectedBriefItem?.SimulationUnit;
        var lastSample = this.SelectedBriefItem?.LastSample;

        if (unit == null || lastSample == null)
        {
            return;
        }

        unit.Output = lastSample;

        this.InvalidateSampleScript(unit);
    }

    [RelayCommand]
    private void WriteOutput()
    {
        var unit = this.SelectedBriefItem?.SimulationUnit;
        var transport = this.SelectedTransport?.Transport;

        if (unit == null || transport == null)
        {
            return;
        }

        // 데이터 뷰에 보이는 샘플(로드한 파일 포함)을 발행한다.
        unit.Output = this.DataView?.Tree?.Source ?? unit.Output;

        // In simulation mode the engine is handed only the unit; otherwise the output just taken
        // from the data view is written as it stands. Both calls are not awaited, so failures go
        // to ObserveWriteFailure.
        if (unit.SimulationOn)
        {
            ObserveWriteFailure(this.Context.Engine!.HandleAsync(transport, unit: unit));
        }
        else
        {
            ObserveWriteFailure(this.Context.Engine!.WriteAsync(transport, unit.Output, unit: unit));
        }
    }

    /// <summary>
    /// 발행 태스크의 실패를 로그로 남기고 관찰되지 않은 예외로 남지 않도록 합니다.
    /// </summary>
    /// <param name="task">관찰할 태스크.</param>
    private static void ObserveWriteFailure(Task task)
    {
        // OnlyOnFaulted runs the continuation just for failures. Reading t.Exception marks the
        // exception as observed, so it is not raised as unobserved later. The default scheduler
        // keeps the logging off the UI thread.
        _ = task.ContinueWith(
            t => Trace.TraceError($"[{nameof(SimulatorPubViewModel)}] 발행 실패: {t.Exception}"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    /// <summary>
    /// 발행 가능한 시뮬레이션 유닛의 출력 타입 이름 목록.
    /// </summary>
    public List<string> SimulationUnitBriefKeys =>
        [.. this.SimulationUnitBrief.Select(v => v.Key.OutputType?.Name).Where(v => !string.IsNullOrWhiteSpace(v))!.Cast<string>()];

    /// <summary>
    /// 시뮬레이션 유닛 요약 정보를 초기화 합니다.
    /// </summary>
    private void InitializeSetting()
    {
        // Units without an output type get no brief. The fallback name for a unit without UnitName
        // and with input Foo and output Bar is "Foo  =>  Bar"; with no input type it is "＊ Bar".
        foreach (var unit in this.Context.Engine.SimulationUnits)
        {
            if (unit.OutputType != null)
            {
                this.SimulationUnitBrief[unit] = new SimulationUnitBrief
                {
                    Type = unit.OutputType,
                    Name = unit.UnitName
                    ?? $"{(unit.InputType != null ? $"{unit.InputType?.Name ?? "-"}  =>  " : "＊ ")}{unit.OutputType?.Name ?? " - "}",
                    SimulationUnit = unit,
                };
            }
        }

        // The view wraps the brief values collected above, sorted by Name.
        this.BriefCollectionView = CollectionViewSource.GetDefaultView(this.SimulationUnitBrief.Values);

        this.BriefCollectionView.SortDescriptions.Add(new SortDescription(nameof(Net.SimulationUnitBrief.Name), ListSortDirection.Ascending));

        // Blank filter text shows every brief; otherwise Name must contain the text, compared
        // case-insensitively in the current culture. OnFilterTextChanged re-applies this.
        this.BriefCollectionView.Filter = (obj) => obj is SimulationUnitBrief brief
            && (string.IsNullOrWhiteSpace(this.FilterText) || brief.Name.Contains(this.FilterText, StringComparison.CurrentCultureIgnoreCase));

        var engine = this.Context.Engine;

        if (engine == null)
        {
            return;
        }

        // Messages are dropped while the context is not running and are handled on the dispatcher.
        // The subscription ends with DisposeToken.
        engine.Pubs
            .Where(v => this.Context.IsRunning)
            .ObserveOn(Schedulers.DispatcherScheduler.Current)
            .SubscribeSafe(this.UpdateSimulateMessage, this.DisposeToken, nameof(SimulatorPubViewModel));
    }

    /// <summary>
    /// Records the message on its brief. It then refreshes the data view only when that brief is
    /// the selected one, matched by both Type and Name, and its unit is in simulation mode, so
    /// manual edits are not overwritten.
    /// </summary>
    private void UpdateSimulateMessage(ISimulatedMessage message)
    {
        var brief = this.UpdateMessageBrief(message);

        if (brief == null)
        {
            return;
        }

        if (this.SelectedBriefItem?.Type != brief.Type)
        {
            return;
        }

        if (this.SelectedBriefItem?.Name != brief.Name)
        {
            return;
        }

        var unit = brief.SimulationUnit;

        if (unit == null)
        {
            return;
        }

        if (unit.SimulationOn)
        {
            this.InvalidateSampleScript(unit);
        }
    }

    private SimulationUnitBrief? UpdateMessageBrief(ISimulatedMessage message)
    {
        if (message == null || message.Sample == null || message.SimulationUnit == null)
        {
            return null;
        }

        if (this.SimulationUnitBrief.TryGetValue(message.SimulationUnit, out var value))
        {
            // Event shows the message time in UTC as "[yyyy-MM-dd HH:mm:ss.fff]" when the unit is
            // connected to the message's domain, otherwise "-".
            value.Event = $"{(message.SimulationUnit.IsConnectedDomain(message.Domain) ? $"[{message.TimeStamp.UtcDateTime:yyyy-MM-dd HH:mm:ss.fff}]" : "-")}";
            value.LastSample = message.Sample;
        }

        // Null when the unit has no brief, because TryGetValue leaves value as default.
        return value;
    }

    /// <summary>
    /// Setting OperationOn and SimulationOn here also runs their change handlers, which write the
    /// same state back to the unit.
    /// </summary>
    private void UpdateController()
    {
        var simulationUnit = this.SelectedBriefItem?.SimulationUnit;

        if (simulationUnit == null)
        {
            return;
        }

        this.OperationOn = simulationUnit.IsRunning;

        this.SimulationOn = simulationUnit.SimulationOn;

        var unitChannels = simulationUnit.ChannelTypes;

        // A unit with no channel types accepts every transport. Otherwise a transport is kept when
        // its channel type and some unit channel contain one another as flags. For example, a unit
        // channel A|B keeps a transport of type A.
        this.Transports =
            [.. this.Context.Engine.Transports
                .Select(transport => new TransportOption(transport, ResolveChannelType(transport)))
                .Where(option => unitChannels.IsEmpty
                    || unitChannels.Exists(channel => channel.HasFlag(option.ChannelType) || option.ChannelType.HasFlag(channel)))];

        // The last matching transport is preselected; with none left, WriteOutput does nothing.
        this.SelectedTransport = this.Transports.Count > 0 ? this.Transports[^1] : null;

        this.InvalidateSampleScript(simulationUnit);
    }

    /// <summary>
    /// The transport's own channel type wins. If it is None, the attached channel's type is used,
    /// or None when there is no channel.
    /// </summary>
    private static ChannelType ResolveChannelType(ITransport transport)
    {
        return transport.TransportChannelType == ChannelType.None
            ? (transport.Channel?.ChannelType ?? ChannelType.None)
            : transport.TransportChannelType;
    }

    private void InvalidateSampleScript(ISimulationUnit unit)
    {
        if (unit == null)
        {
            return;
        }

        var runtimeEvent = () =>
        {
            if (unit.OutputType is not Type type)
            {
                return;
            }

            if (!this.dataViewTable.TryGetValue(type, out var viewModel))
            {
                // Created on first use for this output type and kept until Dispose.
                viewModel = this.dataViewTable[type] = ViewModelFactory.Create<SimulationDataViewModel>();
            }

            // Editing is only allowed in manual mode; while simulating, the view just shows live
            // output.
            viewModel.IsReadOnly = this.SimulationOn;

            viewModel.UpdateSource(unit.Output);

            // Reassigning the same instance would raise no change notification, so one is raised
            // here so bindings re-read the refreshed source.
            if (ReferenceEquals(this.DataView, viewModel))
            {
                this.OnPropertyChanged(nameof(this.DataView));

                return;
            }

            this.DataView = viewModel;
        };

        if (this._dispatcherService == null)
        {
            runtimeEvent();
        }
        else
        {
            // Only faults are logged, with their base exception; success needs no continuation
            // work.
            _ = this._dispatcherService.InvokeAsync(runtimeEvent).Task.ContinueWith(
                t => Trace.TraceError($"[{nameof(SimulatorPubViewModel)}] 뷰 갱신 실패: {t.Exception?.GetBaseException()}"),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }

    partial void OnFilterTextChanged(string value) => this.BriefCollectionView?.Refresh();

    partial void OnSelectedBriefItemChanged(SimulationUnitBrief? value) => this.UpdateController();

    /// <summary>
    /// True starts the selected unit and false stops it; nothing happens without a selection.
    /// </summary>
    partial void OnOperationOnChanged(bool value)
    {
        if (this.SelectedBriefItem?.SimulationUnit != null)
        {
            if (value)
            {
                this.SelectedBriefItem?.SimulationUnit.SimulationStart();
            }
            else
            {
                this.SelectedBriefItem?.SimulationUnit.SimulationStop();
            }
        }
    }

    /// <summary>
    /// Pushes the mode to the selected unit and makes the current data view read-only while
    /// simulating.
    /// </summary>
    partial void OnSimulationOnChanged(bool value)
    {
        if (this.SelectedBriefItem?.SimulationUnit != null)
        {
            this.SelectedBriefItem.SimulationUnit.SimulationOn = value;
        }

        if (this.DataView != null)
        {
            this.DataView.IsReadOnly = this.SimulationOn;
        }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        // Cached data views belong to this view model, so they are disposed here, and the table is
        // emptied so they cannot be reused.
        if (disposing)
        {
            // 출력 타입별로 캐시된 데이터 뷰 모델도 함께 해제 합니다.
            foreach (var dataViewModel in this.dataViewTable.Values)
            {
                dataViewModel.Dispose();
            }

            this.dataViewTable.Clear();
        }

        base.Dispose(disposing);
    }

}
