using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net;

/// <summary>
/// 녹화 단위의 설정을 편집하기 위한 뷰모델입니다.
/// </summary>
[Navigatable(nameof(RecorderSettingView))]
public partial class RecorderSettingContext : ObservableObject
{
    private IRecorderSettingProvider? _provider;
    private readonly IRecordingUnit _recordingUnit;

    /// <summary>
    /// 기록 프레임 수를 설정합니다. (DataGrid 바인딩용)
    /// </summary>
    [ObservableProperty]
    private int _recordingCount;

    /// <summary>
    /// 기록 수 고정 여부를 설정합니다. (DataGrid 바인딩용)
    /// </summary>
    [ObservableProperty]
    private bool _isRecordingCount;

    /// <summary>
    /// 닫기 콜백입니다.
    /// </summary>
    public Action? OnClose { get; set; }

    /// <summary>
    /// 기록 설정 컨트롤의 속성들을 초기화합니다.
    /// </summary>
    /// <param name="unit">A recording unit.</param>
    public RecorderSettingContext(IRecordingUnit unit)
    {
        _provider = ContainerProvider.Resolve<IRecorderSettingProvider>();
        _recordingUnit = unit;

        // The provider may be absent; then the unit's current values are used.
        var recorderSetting = _provider?.GetSetting(unit);

        // Saved settings take priority over the unit's values. The fields are set directly so that
        // no change hooks run during construction, and notifications are raised afterwards.
        _recordingCount = recorderSetting?.RecordingCount ?? _recordingUnit.RecordingCount;
        _isRecordingCount = recorderSetting?.IsRecordingCount ?? _recordingUnit.IsRecordingCount;

        OnPropertyChanged(nameof(RecordingCount));
        OnPropertyChanged(nameof(IsRecordingCount));
    }

    [RelayCommand]
    private void UpdateSetting()
    {
        // The values are applied to the unit and Update is called before the save. The save is not
        // awaited, so the popup closes at once and save failures are only traced.
        _recordingUnit.RecordingCount = RecordingCount;
        _recordingUnit.IsRecordingCount = IsRecordingCount;
        _recordingUnit.Update();
        SaveSettingAsync();

        OnClose?.Invoke();
    }

    private async Task SaveSettingAsync()
    {
        try
        {
            if (_provider is not null)
            {
                await _provider.UpdateSettingAsync(_recordingUnit).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError($"[RecorderSettingContext] 기록 설정 저장 실패: {ex}");
        }
    }
}
