// Stand-in for the serialization and buffer types of the maker's ElviLor.Enc.Net library (not available from any registry).
// BinarySerializer hands the work on to MessagePack (contractless: public fields and properties by name).
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;

using MessagePack;
using MessagePack.Resolvers;

namespace ElviLor.Enc.Net;

public interface ISerializer;

public interface IBinarySerializer : ISerializer
{
    /// <summary>
    /// 형식 하나를 직렬화할 때 필요한 버퍼 크기(예상치)입니다.
    /// </summary>
    int Size(Type type);

    void EncodeDirect(object value, IBufferWriter<byte> writer);
}

public interface IEncoder
{
    bool Encode(object value, out IWritableRentedBuffer<byte> buffer);
}

public sealed class BinarySerializer : IBinarySerializer, IEncoder
{
    private const int DefaultSize = 1024;
    private readonly ConcurrentDictionary<Type, int> sizes = new();
    private readonly MessagePackSerializerOptions options;

    /// <param name="verify">true 이면 역직렬화할 때 입력을 신뢰하지 않고 검사합니다.</param>
    public BinarySerializer(bool verify)
    {
        options = ContractlessStandardResolver.Options
            .WithSecurity(verify ? MessagePackSecurity.UntrustedData : MessagePackSecurity.TrustedData);
    }

    /// <summary>
    /// 그 형식을 직렬화했던 가장 큰 크기입니다. 처음이면 기본 크기입니다.
    /// </summary>
    public int Size(Type type) => sizes.GetValueOrDefault(type, DefaultSize);

    public void EncodeDirect(object value, IBufferWriter<byte> writer)
    {
        var bytes = MessagePackSerializer.Serialize(value.GetType(), value, options);
        writer.Write(bytes);
        sizes.AddOrUpdate(value.GetType(), bytes.Length, (_, size) => Math.Max(size, bytes.Length));
    }

    public bool Encode(object value, out IWritableRentedBuffer<byte> buffer)
    {
        buffer = RentedBuffer.Create<byte>(Size(value.GetType()), true);
        try
        {
            EncodeDirect(value, buffer);
            return true;
        }
        catch (Exception e) when (e is MessagePackSerializationException or NotSupportedException)
        {
            System.Diagnostics.Trace.TraceError($"[BinarySerializer] {value.GetType()} 직렬화 실패: {e}");
            buffer.Dispose();
            return false;
        }
    }

    public object? Decode(ReadOnlyMemory<byte> bytes, Type type) => MessagePackSerializer.Deserialize(type, bytes, options);
}

/// <summary>
/// BinarySerializer 로 기록된 파일에서 표본을 읽습니다.
/// </summary>
public sealed class BinaryPlayerSchema(string path, Type type, BinarySerializer serializer) : IAsyncDisposable
{
    private readonly FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true);

    public async Task<object?> ReadAsync()
    {
        var bytes = new byte[stream.Length - stream.Position];
        await stream.ReadExactlyAsync(bytes).ConfigureAwait(false);
        return serializer.Decode(bytes, type);
    }

    public ValueTask DisposeAsync() => stream.DisposeAsync();
}

public interface IReadOnlyRentedBuffer<T>
{
    ReadOnlyMemory<T> WrittenMemory { get; }
}

public interface IWritableRentedBuffer<T> : IReadOnlyRentedBuffer<T>, IBufferWriter<T>, IDisposable
{
    int Capacity { get; }

    void Reset();

    /// <summary>
    /// 버퍼를 소유하지 않는 읽기 전용 보기를 반환합니다.
    /// </summary>
    IReadOnlyRentedBuffer<T> AsReadOnly();
}

public static class RentedBuffer
{
    /// <summary>
    /// 풀에서 빌린, 필요하면 커지는 버퍼를 만듭니다.
    /// </summary>
    /// <param name="clearOnReturn">풀에 돌려줄 때 내용을 지울지 여부.</param>
    public static IWritableRentedBuffer<T> Create<T>(int capacity, bool clearOnReturn) => new Buffer<T>(capacity, clearOnReturn);

    private sealed class Buffer<T>(int capacity, bool clearOnReturn) : IWritableRentedBuffer<T>
    {
        private T[] array = ArrayPool<T>.Shared.Rent(Math.Max(capacity, 1));
        private int written;

        public int Capacity => array.Length;

        public ReadOnlyMemory<T> WrittenMemory => array.AsMemory(0, written);

        public void Advance(int count) => written += count;

        public Memory<T> GetMemory(int sizeHint = 0)
        {
            Ensure(sizeHint);
            return array.AsMemory(written);
        }

        public Span<T> GetSpan(int sizeHint = 0) => GetMemory(sizeHint).Span;

        public void Reset() => written = 0;

        public IReadOnlyRentedBuffer<T> AsReadOnly() => new View(this);

        public void Dispose()
        {
            if (array.Length > 0)
            {
                ArrayPool<T>.Shared.Return(array, clearOnReturn);
                array = [];
                written = 0;
            }
        }

        private void Ensure(int sizeHint)
        {
            if (array.Length - written < Math.Max(sizeHint, 1))
            {
                var larger = ArrayPool<T>.Shared.Rent(Math.Max(array.Length * 2, written + Math.Max(sizeHint, 1)));
                array.AsSpan(0, written).CopyTo(larger);
                ArrayPool<T>.Shared.Return(array, clearOnReturn);
                array = larger;
            }
        }

        private sealed class View(Buffer<T> owner) : IReadOnlyRentedBuffer<T>
        {
            public ReadOnlyMemory<T> WrittenMemory => owner.WrittenMemory;
        }
    }
}
