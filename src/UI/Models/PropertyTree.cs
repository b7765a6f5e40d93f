using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ElviLor.Enc.Net.UI.Models;
using ElviLor.Enc.Presentation;
using static System.Diagnostics.Trace;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 트리 구성에 대한 클래스
/// </summary>
public partial class PropertyTree : ObservableObject, IPropertyTree
{
    [ObservableProperty]
    private bool _isReadOnly;

    [ObservableProperty]
    private IPropertyNode _root;

    [ObservableProperty]
    private ISerializer _serializer;

    public object Source { get; private set; }

    /// <summary>
    /// Follows Source, so it is null while there is no source.
    /// </summary>
    public Type Type => Source?.GetType();

    public IPropertyNode this[string propertyPath]
    {
        get
        {
            if (Root is IPropertyRoot root)
                return root[propertyPath];

            return null;
        }
    }

    public Encoding Encoding { get; set; } = Encoding.UTF8;

    #region Serialized object

    [ObservableProperty]
    private string _criteria = string.Empty;

    private bool disposedValue;
    /// <summary>
    /// Starts dirty so that the first SerializedObject read encodes.
    /// </summary>
    private bool serializedDirty = true;
    private IWritableRentedBuffer<byte> serializedObject;

    #endregion

    public PropertyTree(object source)
    {
        // Update builds the root and performs the first refresh.
        Update(source);
    }

    public Task<string> Save(JsonSerializerOptions options = null)
    {
        if (options == null)
        {
            // Default output is indented and includes public fields as well as properties.
            options = new JsonSerializerOptions()
            {
                WriteIndented = true,
                IncludeFields = true,
            };
        }

        // Serialization runs synchronously; the Task only wraps the finished string.
        return Task.FromResult(JsonSerializer.Serialize(Source, options));
    }

    public void Load(string value, JsonSerializerOptions options = null)
    {
        if (options == null)
        {
            // Fields are included to match the defaults Save writes with.
            options = new JsonSerializerOptions()
            {
                IncludeFields = true,
            };
        }

        // The target type comes from the current Source, so a source must already be set.
        var obj = JsonSerializer.Deserialize(value, Type, options);
        Update(obj);
    }

    /// <summary>
    /// async void: callers cannot await completion, and the load may finish after this returns.
    /// Failures are only traced, and the previous source stays.
    /// </summary>
    public async void LoadJsonFromFile(string path, JsonSerializerOptions options = null)
    {
        if (options == null)
        {
            options = new JsonSerializerOptions()
            {
                IncludeFields = true,
            };
        }

        try
        {
            var text = await File.ReadAllTextAsync(path);
            var obj = JsonSerializer.Deserialize(text, Type, options);
            Update(obj);
        }
        catch (Exception ex)
        {
            // Read or deserialization failure: keep the previous tree instead of throwing into the UI.
            TraceError($"[PropertyTree] JSON 파일 로드 실패: {path} — {ex}");
        }
    }

    public void Update(object source)
    {
        // Cached bytes belong to the old source. They are dropped so the next read re-encodes.
        Source = source;
        serializedDirty = true;
        serializedObject?.Dispose();
        serializedObject = null;

        // The root is built only once, named from the first source's type. Later updates refresh
        // the same tree.
        if (Root == null)
        {
            Root = new PropertyRoot(this)
            {
                Name = Type?.Name ?? string.Empty,
            };

            Root.InitializeNode();
            Root.UpdateNodes(string.Empty);
        }

        // Refresh runs on the UI dispatcher when one is registered; otherwise it runs on the
        // calling thread.
        if (ContainerProvider.Resolve<IDispatcherService>() is IDispatcherService dispacherService)
        {
            dispacherService.Invoke(Root.RefreshNode);
        }
        else
        {
            Root.RefreshNode();
        }
    }

    public IReadOnlyRentedBuffer<byte> SerializedObject
    {
        get
        {
            // Disposed tree: return null instead of throwing.
            if (disposedValue) return null;

            // Fast path: serialized payload still valid for the current Source,
            // so hand back a non-owning read view without rewriting the bytes.
            if (!serializedDirty && serializedObject != null)
                return serializedObject.AsReadOnly();

            // No source or no binary serializer: nothing to serialize.
            if (Source == null || Serializer is not IBinarySerializer serializer) return null;

            // Size the staging buffer for the source type before (re)encoding.
            var size = serializer.Size(Source.GetType());
            // Reuse the existing owner when its capacity already meets or exceeds the
            // required size; otherwise release it and rent a fresh buffer.
            if (serializedObject == null || serializedObject.Capacity < size)
            {
                serializedObject?.Dispose();
                serializedObject = RentedBuffer.Create<byte>(size, true);
            }

            // Discard any previously staged bytes and write the object afresh into the buffer.
            serializedObject.Reset();
            // Dirty is cleared only after encoding returns, so if it throws, the cache is rebuilt
            // on the next read.
            serializer.EncodeDirect(Source, serializedObject);
            serializedDirty = false;

            // Return a non-owning read view so callers cannot mutate the cached payload.
            return serializedObject.AsReadOnly();
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                Root?.Dispose();
                serializedObject?.Dispose();
            }

            // Set even when not disposing, so later SerializedObject reads return null.
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // 이 코드를 변경하지 마세요. 'Dispose(bool disposing)' 메서드에 정리 코드를 입력합니다.
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// <see cref="Criteria"/>가 바뀌면 최상위 노드에 새 필터 경로를 전달합니다.
    /// </summary>
    partial void OnCriteriaChanged(string value) => Root?.UpdateNodes(value);
}
