// Stand-in for ElviLor.Enc.Presentation.Schedulers of the maker's framework (not available from any registry).
using System.Reactive.Concurrency;

namespace ElviLor.Enc.Presentation.Schedulers;

public static class DispatcherScheduler
{
    /// <summary>
    /// 호출한 스레드의 UI 스케줄러입니다. 동기화 컨텍스트가 없으면 즉시 실행합니다.
    /// </summary>
    public static IScheduler Current => SynchronizationContext.Current is SynchronizationContext context
        ? new SynchronizationContextScheduler(context)
        : ImmediateScheduler.Instance;
}
