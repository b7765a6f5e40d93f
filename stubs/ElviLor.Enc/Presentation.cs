// Stand-in for the maker's ElviLor.Enc.Presentation framework (not available from any registry):
// the service locator, view-model factory, base classes, collections and service contracts that the module calls.
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.DependencyInjection;

namespace ElviLor.Enc.Presentation;

/// <summary>
/// 호스트가 한 번 설정하는 서비스 공급자에서 서비스를 찾습니다.
/// </summary>
public static class ContainerProvider
{
    public static IServiceProvider? Provider { get; set; }

    /// <summary>
    /// 등록된 서비스를 반환합니다. 공급자가 없거나 등록되지 않았으면 null 입니다.
    /// </summary>
    public static T? Resolve<T>() where T : class => Provider?.GetService<T>();
}

public static class ViewModelFactory
{
    /// <summary>
    /// 주어진 인자만으로 생성자를 골라 뷰모델을 만듭니다. (params 배열 생성자 포함)
    /// </summary>
    public static T Create<T>(params object[] args) => (T)Activator.CreateInstance(typeof(T), args)!;
}

public enum ViewCacheMode
{
    None,
    Required
}

/// <summary>
/// 뷰모델이 표시될 뷰의 이름을 지정합니다.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class NavigatableAttribute(string name) : Attribute
{
    public string Name { get; } = name;

    public ViewCacheMode CacheMode { get; set; }
}

public abstract class DisposableViewModelBase : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource disposeSource = new();

    /// <summary>
    /// 폐기될 때 취소되는 토큰입니다.
    /// </summary>
    protected CancellationToken DisposeToken { get; }

    protected DisposableViewModelBase() => DisposeToken = disposeSource.Token;

    protected virtual void Dispose(bool disposing)
    {
        if (disposing && !disposeSource.IsCancellationRequested)
        {
            disposeSource.Cancel();
            disposeSource.Dispose();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

public static class SubscriptionExtensions
{
    /// <summary>
    /// 토큰이 취소될 때까지 구독합니다. 처리 중 예외나 스트림 오류는 이름과 함께 추적 로그로만 남깁니다.
    /// </summary>
    public static void SubscribeSafe<T>(this IObservable<T> source, Action<T> onNext, CancellationToken token, string name) =>
        source.Subscribe(
            value =>
            {
                try
                {
                    onNext(value);
                }
                catch (Exception e)
                {
                    Trace.TraceError($"[{name}] {e}");
                }
            },
            e => Trace.TraceError($"[{name}] {e}"),
            token);
}

/// <summary>
/// 용량을 넘으면 가장 오래된 항목부터 버리는 컬렉션입니다.
/// </summary>
public class LimitedObservableCollection<T>(int capacity) : ObservableCollection<T>
{
    /// <summary>
    /// 항목마다 Add 알림 하나씩 추가합니다. (WPF 뷰는 여러 항목 Add 알림을 받지 않습니다)
    /// </summary>
    public void AddRange(IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            Add(item);
        }
    }

    protected override void InsertItem(int index, T item)
    {
        base.InsertItem(index, item);
        while (Count > capacity)
        {
            RemoveItem(0);
        }
    }
}

public interface IUiSettingStore
{
    T? GetValue<T>(string key);

    void SetValue<T>(string key, T value);
}

/// <summary>
/// 키별 값을 JSON 파일 하나에 보관합니다. 파일이 없거나 깨졌으면 비어 있는 것으로 읽습니다.
/// </summary>
public class JsonSettingStore
{
    private readonly string filePath;
    private readonly JsonObject values;

    public JsonSettingStore(string filePath)
    {
        this.filePath = filePath;
        try
        {
            values = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            values = [];
        }
    }

    public T? GetValue<T>(string key)
    {
        lock (values)
        {
            return values[key] is JsonNode node ? node.Deserialize<T>() : default;
        }
    }

    public void SetValue<T>(string key, T value)
    {
        lock (values)
        {
            values[key] = JsonSerializer.SerializeToNode(value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            File.WriteAllText(filePath, values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

public sealed class FilePickerOption
{
    public string? Filter { get; set; }

    public string? DefaultExtension { get; set; }

    public string? InitialDirectory { get; set; }
}

public interface IFilePickerService
{
    string? SaveFile(FilePickerOption option);

    string? OpenFile(FilePickerOption option);

    string? PickFolder(FilePickerOption option);
}

public interface IDispatcherService
{
    void Invoke(Action action);

    DispatcherOperation InvokeAsync(Action action);

    bool CheckAccess();
}

public sealed class PopupOption
{
    public double Width { get; set; }

    public double Height { get; set; }

    public string? Title { get; set; }

    public string? HostType { get; set; }

    public bool IsDependencyInjection { get; set; }
}

/// <summary>
/// 만들어진 팝업을 다루는 핸들입니다. Source 는 팝업 창입니다.
/// </summary>
public interface IDialogContext
{
    object Source { get; }

    IDialogContext Topmost(bool topmost);

    IDialogContext EnableResize(bool enable);

    IDialogContext TitleBar(bool visible);

    IDialogContext ManualLocation(double left, double top);

    IDialogContext CloseListener(Action<IDialogContext> listener);

    IDialogContext Show(bool modal);

    void Close();
}

public interface IDialogService
{
    IDialogContext? TryCreateDialog(object viewModel, PopupOption option);
}
