using System.Text;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 최상위 트리 인터페이스 정의
/// </summary>
public interface IPropertyRoot
{
    IPropertyNode this[string propertyPath] { get; }

    IPropertyTree Tree { get; }

    Encoding Encoding { get; }

    /// <summary>
    /// The root keeps expansion state for nodes across the whole tree.
    /// </summary>
    void UpdateExpanded(IPropertyNode node, bool isExpanded);

    bool GetExpandedState(IPropertyNode node);
}
