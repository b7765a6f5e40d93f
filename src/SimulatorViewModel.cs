/*
 * Hosts the simulator screen. It creates the subscriber and publisher view models from the shared
 * context, and its commands open logging and monitoring popups, each time disposing the previous
 * view model of that kind. Each popup's size and position are read from a UI setting store under a
 * key per layout and saved back when it closes. Dispose releases the child view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviLor.Enc.Presentation;
using System.ComponentModel;

namespace ElviLor.Enc.Net;

[Navigatable(nameof(SimulatorView))]
public partial class SimulatorViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private SimulatorContext context;

    [ObservableProperty]
    private SimulatorSubViewModel subViewModel;

    [ObservableProperty]
    private SimulatorPubViewModel pubViewModel;

    [ObservableProperty]
    private LoggingViewModel loggingViewModel;

    [ObservableProperty]
    private MonitoringViewModel monitoringViewModel;

    public SimulatorViewModel(SimulatorContext context)
    {
        // Sets the field directly, and the Context property used by the next lines reads that
        // field.
        this.context = context;
        SubViewModel = ViewModelFactory.Create<SimulatorSubViewModel>(Context);
        PubViewModel = ViewModelFactory.Create<SimulatorPubViewModel>(Context);
    }

    [RelayCommand]
    private void ShowLoggingView()
    {
        this.LoggingViewModel?.Dispose();
        // Recording units are copied into an array when the popup opens.
        var viewModel = ViewModelFactory.Create<LoggingViewModel>(Context.Engine.RecordingUnits.ToArray());
        this.LoggingViewModel = viewModel;
        ShowPopupWithLayout(viewModel, "Simulation Logging", NetUiViewNames.LoggingView);
    }

    [RelayCommand]
    private void ShowMonitoringView()
    {
        // Without a resolved monitoring unit the command returns early, before the existing view
        // model is disposed.
        var unit = ContainerProvider.Resolve<IMonitoringUnit>();
        if (unit is null)
        {
            return;
        }

        this.MonitoringViewModel?.Dispose();
        var viewModel = ViewModelFactory.Create<MonitoringViewModel>(unit);
        this.MonitoringViewModel = viewModel;
        ShowPopupWithLayout(viewModel, "Simulation Monitoring", NetUiViewNames.MonitoringView);
    }

    private static void ShowPopupWithLayout(INotifyPropertyChanged viewModel, string title, string layoutKey)
    {
        var dialogService = ContainerProvider.Resolve<IDialogService>();
        if (dialogService is null) return;

        var settingStore = ContainerProvider.Resolve<IUiSettingStore>();
        // A missing setting or a size that is not positive falls back to 1200 by 800.
        var setting = settingStore?.GetValue<PopupLayoutSetting>("PopupLayout." + layoutKey);
        var option = new PopupOption
        {
            Width = setting != null && setting.Width > 0 ? setting.Width : 1200,
            Height = setting != null && setting.Height > 0 ? setting.Height : 800,
            Title = title,
            HostType = NetUiViewNames.PopupHostType,
            IsDependencyInjection = false
        };
        var ctx = dialogService.TryCreateDialog(viewModel, option);
        if (ctx is null) return;

        // The stored position is applied only when both coordinates are numbers; otherwise the
        // dialog keeps its default placement.
        if (setting != null && !double.IsNaN(setting.Left) && !double.IsNaN(setting.Top))
        {
            ctx.ManualLocation(setting.Left, setting.Top);
        }

        // On close, the window's actual size and position are saved under the same key, so the
        // next open restores them.
        ctx.CloseListener(context =>
        {
            if (context.Source is System.Windows.Window window)
            {
                settingStore?.SetValue("PopupLayout." + layoutKey, new PopupLayoutSetting
                {
                    Width = window.ActualWidth,
                    Height = window.ActualHeight,
                    Left = window.Left,
                    Top = window.Top
                });
            }
        });
        ctx.EnableResize(true).TitleBar(true).Show(false);
    }

    public void Dispose()
    {
        // Sub and pub view models are created in the constructor, while the popup view models stay
        // null until their command runs, hence the null checks.
        SubViewModel.Dispose();
        PubViewModel.Dispose();
        this.LoggingViewModel?.Dispose();
        this.MonitoringViewModel?.Dispose();
        GC.SuppressFinalize(this);
    }
}
