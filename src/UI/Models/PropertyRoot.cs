/*
 * The root node of the tree takes its source and encoding from the owning tree. It creates the
 * data provider that indexes nodes, and it records expanded state by property path. Path lookups
 * go through that provider.
 */
using System.Collections.Generic;
using System.Text;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티에 대한 최상위 트리 클래스
/// </summary>
public class PropertyRoot : PropertyNode, IPropertyRoot
{
    private readonly Dictionary<string, bool> _expandedTable;

    public IPropertyTree Tree { get; }

    public Encoding Encoding => Tree.Encoding;

    public override object Source => Tree.Source;

    public IPropertyNode this[string propertyPath]
    {
        get
        {
            if (_dataProvider == null || string.IsNullOrEmpty(propertyPath))
                return null;

            // The segment count (3 for "a.b.c") is passed to EnsureDepth before the provider
            // searches its index.
            var path = propertyPath.Split('.');
            EnsureDepth(path.Length);
            return _dataProvider.FindNode(propertyPath);
        }
    }

    public PropertyRoot(IPropertyTree tree) : base(null, "", null)
    {
        _expandedTable = new Dictionary<string, bool>();
        Tree = tree;
        _dataProvider = new PropertyNodeDataProvider(this);
    }

    public void UpdateExpanded(IPropertyNode node, bool isExpanded)
    {
        _expandedTable[node.PropertyPath] = isExpanded;
    }

    public bool GetExpandedState(IPropertyNode node)
    {
        // Paths never recorded report as collapsed.
        if (!_expandedTable.TryGetValue(node.PropertyPath, out var isExpanded))
            return false;

        return isExpanded;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The base node is disposed first, then the provider's index is cleared.
        _dataProvider?.Dispose();
    }
}
