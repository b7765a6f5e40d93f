// Plain stand-in for the recorder of the maker's simulation engine (ElviLor.Enc.Net):
// one recording unit per simulation unit and direction, writing each matching message to a .bin file.
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;

using ElviLor.Enc.Presentation;

namespace ElviLor.Enc.Net;

public sealed record RecordingStatus(RecordingState State, DateTimeOffset TimeStamp, int CurrentCount, Type? Type) : IRecordingStatus;

public sealed class RecordingUnit : IRecordingUnit
{
    private readonly object gate = new();
    private readonly Subject<IRecordingStatus> status = new();
    private readonly BinarySerializer serializer = new(verify: false);
    private bool isRecording;
    private int count;

    public RecordingUnit(ISimulationUnit unit, Type type, PubSubType pubSubType, IObservable<ISimulatedMessage> messages)
    {
        Name = unit.UnitName ?? type.Name;
        Type = type;
        PubSubType = pubSubType;
        messages.Where(message => ReferenceEquals(message.SimulationUnit, unit) && message.Sample.GetType() == type)
                .Subscribe(message => Write(message.Sample));
    }

    public string Name { get; }

    public Type? Type { get; }

    public PubSubType PubSubType { get; }

    public string RecordingPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "Recordings");

    public int RecordingCount { get; set; } = 100;

    public bool IsRecordingCount { get; set; }

    public IObservable<IRecordingStatus> Status => status;

    public bool IsRecording
    {
        get => isRecording;
        set
        {
            lock (gate)
            {
                if (isRecording == value)
                {
                    return;
                }

                isRecording = value;
                if (value)
                {
                    count = 0;
                    Report(RecordingState.Start);
                }
                else
                {
                    Report(RecordingState.End);
                    Report(RecordingState.Stop);
                }
            }
        }
    }

    public void Update() => Report(RecordingState.Update);

    private void Write(object sample)
    {
        lock (gate)
        {
            if (!isRecording)
            {
                return;
            }

            try
            {
                if (!serializer.Encode(sample, out var buffer))
                {
                    Report(RecordingState.Fail);
                    return;
                }

                using (buffer)
                {
                    Directory.CreateDirectory(RecordingPath);
                    var file = Path.Combine(RecordingPath, $"{Type!.Name}_{PubSubType}_{DateTime.Now:yyyyMMddHHmmssfff}_{count + 1}.bin");
                    File.WriteAllBytes(file, buffer.WrittenMemory.ToArray());
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Report(RecordingState.Fail);
                return;
            }

            count++;
            Report(RecordingState.Write);

            if (IsRecordingCount && count >= RecordingCount)
            {
                isRecording = false;
                Report(RecordingState.Done);
                Report(RecordingState.Stop);
            }
        }
    }

    private void Report(RecordingState state) => status.OnNext(new RecordingStatus(state, DateTimeOffset.Now, count, Type));
}

/// <summary>
/// 유닛마다 마지막으로 저장한 기록 설정을 UI 설정 저장소에 보관합니다.
/// </summary>
public sealed class RecorderSettingProvider(IUiSettingStore store) : IRecorderSettingProvider
{
    public RecorderSetting? GetSetting(IRecordingUnit unit) => store.GetValue<RecorderSetting>(Key(unit));

    public Task UpdateSettingAsync(IRecordingUnit unit)
    {
        store.SetValue(Key(unit), new RecorderSetting
        {
            RecordingPath = unit.RecordingPath,
            RecordingCount = unit.RecordingCount,
            IsRecordingCount = unit.IsRecordingCount
        });
        return Task.CompletedTask;
    }

    private static string Key(IRecordingUnit unit) => $"Recorder.{unit.Name}.{unit.PubSubType}";
}
