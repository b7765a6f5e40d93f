/*
 * Wraps one recording unit for the UI. The constructor copies the unit's name and recording flag,
 * then listens to its status stream so that a Stop state clears the flag on the dispatcher thread.
 * Later changes to the flag made through the property go back to the unit. A command opens a
 * non-topmost settings popup, and the popup's context closes it through a callback.
 */
using System;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net;

/// <summary>
/// 녹화 장치를 컨트롤하기 위한 뷰모델입니다.
/// </summary>
public partial class RecorderContext : DisposableViewModelBase
{
    private readonly IDialogService _dialogService;

    /// <summary>
    /// 수신 설정 컨텍스트를 초기화합니다.
    /// </summary>
    /// <param name="recordingUnit">A recording unit.</param>
    public RecorderContext(IRecordingUnit recordingUnit)
    {
        _dialogService = ContainerProvider.Resolve<IDialogService>();
        RecordingUnit = recordingUnit;
        Name = recordingUnit?.Name ?? "";
        // Writes the backing field directly, so the generated change hook does not run and the
        // value is not written back to the unit during construction.
        _isRecording = recordingUnit?.IsRecording ?? false;

        if (recordingUnit is not null)
        {
            // Only Stop states are handled; a restarted recording does not set the flag here. The
            // subscription is passed DisposeToken.
            recordingUnit.Status.Where(v => v.State is RecordingState.Stop)
                                .ObserveOn(Schedulers.DispatcherScheduler.Current)
                                .SubscribeSafe(v =>
                                    {
                                        // Writing the field bypasses OnIsRecordingChanged, so the
                                        // unit's flag is not set again; the next line refreshes
                                        // bindings.
                                        _isRecording = false;
                                        OnPropertyChanged(nameof(IsRecording));
                                    },
                                    DisposeToken,
                                    nameof(RecorderContext));
        }

        OnPropertyChanged(nameof(IsRecording));
    }

    /// <summary>
    /// Gets or sets a recording engine.
    /// </summary>
    [ObservableProperty]
    private IRecordingUnit _recordingUnit;

    /// <summary>
    /// Gets or sets a value indicating whether to recording.
    /// </summary>
    [ObservableProperty]
    private bool _isRecording;

    /// <summary>
    /// Gets or sets a recorder name.
    /// </summary>
    [ObservableProperty]
    private string _name;

    /// <summary>
    /// Runs only when the generated IsRecording setter changes the value, not when the field is
    /// written directly.
    /// </summary>
    partial void OnIsRecordingChanged(bool value) => RecordingUnit.IsRecording = value;

    [RelayCommand]
    private void OpenRecordingSetting()
    {
        var ctx = ViewModelFactory.Create<RecorderSettingContext>(RecordingUnit);
        var popup = _dialogService.TryCreateDialog(ctx, new PopupOption()
        {
            Width = 640,
            Height = 480,
            Title = $"[{RecordingUnit.Name}] Recorder Setting",
            HostType = NetUiViewNames.PopupHostType,
            IsDependencyInjection = false
        });

        // If TryCreateDialog returns null, the method ends and the settings context is discarded.
        if (popup is null)
        {
            return;
        }

        ctx.OnClose = () =>
        {
            popup.Close();
        };

        popup.Topmost(false)
             .Show(false);
    }
}
