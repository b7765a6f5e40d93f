using System;
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ElviLor.Enc.Net.UI.Models;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 트리 인터페이스 정의
/// </summary>
public interface IPropertyTree : IDisposable
{
    /// <summary>
    /// 프로퍼티 노드
    /// </summary>
    IPropertyNode Root { get; }

    /// <summary>
    /// 직렬화 객체 반환
    /// </summary>
    IReadOnlyRentedBuffer<byte> SerializedObject { get; }

    /// <summary>
    /// 문자열 인코딩 형식
    /// </summary>
    Encoding Encoding { get; set; }

    /// <summary>
    /// 문자열 인코더
    /// </summary>
    ISerializer Serializer { get; set; }

    /// <summary>
    /// 객체 타입
    /// </summary>
    Type Type { get; }

    /// <summary>
    /// 읽기 전용 여부
    /// </summary>
    bool IsReadOnly { get; set; }

    /// <summary>
    /// 소스 객체
    /// </summary>
    object Source { get; }

    /// <summary>
    /// 필터 경로
    /// </summary>
    string Criteria { get; set; }

    /// <summary>
    /// Null options let the implementation choose its own JSON settings.
    /// </summary>
    Task<string> Save(JsonSerializerOptions options = null);

    /// <summary>
    /// Replaces the source object with one read from JSON text.
    /// </summary>
    void Load(string value, JsonSerializerOptions options = null);

    void LoadJsonFromFile(string path, JsonSerializerOptions options = null);

    /// <summary>
    /// Looks up a node by its property path.
    /// </summary>
    IPropertyNode this[string propertyPath] { get; }

    /// <summary>
    /// Replaces the source object and refreshes the node tree.
    /// </summary>
    void Update(object source);
}
