/*
 * Indexes property nodes in memory by depth, parent path and name, and serves them to paged views.
 * AddNode fills the index, while FindNode, Count and Query read it under one lock and copy results
 * out. Count and Query follow the same rule. An unfiltered virtualized array parent reads its own
 * array. Other unfiltered parents read their bucket in the index. A criteria filter scans the
 * nodes chosen by CollectCandidates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElviLor.Enc.Net.UI.Models;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 트리의 데이터를 제공하는 프로바이더 클래스
/// </summary>
public class PropertyNodeDataProvider : IDataProvider<IPropertyNode>, IDisposable
{
    private readonly IPropertyRoot rootNode;

    /// <summary>
    /// Maps depth to parent path to node name to node; every read and write takes _gate.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, Dictionary<string, IPropertyNode>>> _nodeDict;

    public PropertyNodeDataProvider(IPropertyRoot root)
    {
        _nodeDict = new Dictionary<int, Dictionary<string, Dictionary<string, IPropertyNode>>>();
        rootNode = root;
    }

    private readonly object _gate = new();

    public void Dispose()
    {
        // Clearing drops the index only; the nodes themselves are not disposed here.
        lock (_gate)
            _nodeDict.Clear();
        GC.SuppressFinalize(this);
    }

    public IPropertyRoot GetRootNode() => rootNode;

    public void AddNode(IPropertyNode node)
    {
        // A parentless node is filed under its own path, every other node under its parent's path.
        var parentPath = node.Parent == null ? node.PropertyPath : node.ParentPath;
        lock (_gate)
        {
            if (!_nodeDict.TryGetValue(node.Depth, out var parentNodeDict))
            {
                parentNodeDict = new();
                _nodeDict[node.Depth] = parentNodeDict;
            }
            if (!parentNodeDict.TryGetValue(parentPath, out var nodeDict))
            {
                nodeDict = new();
                parentNodeDict[parentPath] = nodeDict;
            }
            // The first node added for a name wins and later duplicates are ignored; a null name
            // is stored under an empty key.
            nodeDict.TryAdd(node.Name ?? string.Empty, node);
        }
    }

    private List<IPropertyNode> CollectCandidates(string criteria)
    {
        // Criteria "a.b.c" gives depth 3 and parent path "a.b", while "a" gives depth 1 and an
        // empty path; criteria must not be null.
        var split = criteria.Split('.');
        var path  = split.Length == 1 ? string.Empty : string.Join('.', split[..^1]);
        var depth = split.Length;

        lock (_gate)
        {
            if (!_nodeDict.TryGetValue(depth, out var parentDict))
                return null;
            // Nodes under the exact parent path are preferred; if that bucket is missing, all
            // nodes at the depth are returned. A null result means no node exists at that depth.
            if (parentDict.TryGetValue(path, out var sameParent))
                return sameParent.Values.ToList();
            return parentDict.Values.SelectMany(v => v.Values).ToList();
        }
    }

    /// <summary>
    /// 원하는 프로퍼티 경로를 검색하고 IPropertyNode 객체를 반환.
    /// </summary>
    /// <param name="propertyPath">프로퍼티 경로</param>
    /// <returns>IPropertyNode 객체</returns>
    public IPropertyNode FindNode(string propertyPath)
    {
        var candidates = CollectCandidates(propertyPath);
        if (candidates == null)
            return null;

        // Returns the first candidate whose name or full path equals the input, ignoring case
        // under the current culture.
        return candidates.FirstOrDefault(node =>
            string.Equals(node.Name, propertyPath, System.StringComparison.CurrentCultureIgnoreCase) ||
            string.Equals(node.PropertyPath, propertyPath, System.StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// IDataProvider 인터페이스 구현 함수
    /// </summary>
    /// <param name="request">IPropertyNode 요청 객체</param>
    /// <returns>요청에 해당하는 노드 개수</returns>
    public int Count(PageRequest<IPropertyNode> request)
    {
        var parent = request.Parent;
        if (parent == null) return 0;

        // An unfiltered virtualized array reports its element count without building child nodes.
        if (request.Filter == null &&
            parent is PropertyNode pn && pn.IsVirtualizedArray &&
            pn.Source is Array arr)
        {
            return arr.Length;
        }

        // The root's children are looked up under the empty parent path.
        var parentPath = parent is IPropertyRoot ? string.Empty : parent.PropertyPath;

        if (request.Filter == null)
        {
            lock (_gate)
            {
                if (_nodeDict.TryGetValue(parent.Depth + 1, out var parentDict) &&
                    parentDict.TryGetValue(parentPath, out var nodeDict))
                {
                    return nodeDict.Values.Count;
                }
            }
        }
        else if (request.Filter is ICriteriaFilter criteriaFilter)
        {
            var candidates = CollectCandidates(criteriaFilter.Criteria);
            if (candidates == null) return 0;
            return candidates.Count(v => request.Filter[v]);
        }

        // Reached when the bucket is missing or the filter is not an ICriteriaFilter.
        return 0;
    }

    public Task<Page<IPropertyNode>> Query(PageRequest<IPropertyNode> request, CancellationToken token = default)
    {
        // Runs on the thread pool; the token is observed when the task is scheduled and again at
        // the array check below.
        return Task.Run(() =>
        {
            var items = new List<IPropertyNode>();
            var parent = request.Parent;
            if (parent == null) return new Page<IPropertyNode>(items, 0, request.Page);

            var parentPath = parent is IPropertyRoot ? string.Empty : parent.PropertyPath;

            // A collapsed node below depth 1 returns no items, so its children are listed only
            // after it is expanded.
            if (!parent.IsExpanded && parent.Depth > 1)
                return new Page<IPropertyNode>(items, request.Length, request.Page);

            if (request.Filter == null &&
                parent is PropertyNode pn && pn.IsVirtualizedArray)
            {
                token.ThrowIfCancellationRequested();
                // Only the requested window is materialized, and the page total is the full array
                // length.
                var window = pn.MaterializeArrayRange(request.Start, request.Length);
                var total = (pn.Source as Array)?.Length ?? 0;
                return new Page<IPropertyNode>(window, total, request.Page);
            }

            if (request.Filter == null)
            {
                lock (_gate)
                {
                    if (_nodeDict.TryGetValue(parent.Depth + 1, out var parentDict) &&
                        parentDict.TryGetValue(parentPath, out var nodeDict))
                    {
                        // With Start 20 and Length 10 over 25 children, this yields children 20 to
                        // 24.
                        items.AddRange(nodeDict.Values.Skip(request.Start).Take(request.Length));
                    }
                }
            }
            else if (request.Filter is ICriteriaFilter criteriaFilter)
            {
                var candidates = CollectCandidates(criteriaFilter.Criteria);
                if (candidates != null)
                    items.AddRange(candidates.Where(v => request.Filter[v]).Skip(request.Start).Take(request.Length));
            }
            return new Page<IPropertyNode>(items, items.Count, request.Page);
        }, token);
    }
}
