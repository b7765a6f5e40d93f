/*
 * Mirrors an object as a lazily built tree of nodes, one per public instance member or array
 * element. Each node reads and writes its value only through GetValue/SetValue delegates, which
 * the parent assigns when it creates the child. Children come from LoadChildren via EnsureChildren
 * or EnsureDepth. Arrays over the threshold instead get element nodes in windows via
 * MaterializeArrayRange. Expanding a node runs UpdateNodes, which cancels the previous load and
 * has the loader fetch all children or a criteria-filtered set. MemberAccessorCache supplies
 * compiled member getters shared by every node, and Value/StringValue adapt char, char[] and
 * byte[] values for editing through the root's Encoding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 멤버 값 읽기를 식 트리로 컴파일한 델리게이트로 수행하고, MemberInfo별로 캐시해 재사용한다.
/// 컴파일할 수 없으면 리플렉션 기반 접근자로 예외 없이 폴백한다.
/// </summary>
internal static class MemberAccessorCache
{
    /// <summary>
    /// Shared by all nodes and threads, keyed by member. Under contention GetOrAdd may run the
    /// factory more than once, but only one getter is kept.
    /// </summary>
    private static readonly ConcurrentDictionary<MemberInfo, Func<object, object?>> Getters = new();

    internal static Func<object, object?> GetGetter(MemberInfo member) =>
        Getters.GetOrAdd(member, m => CompileGetter(m));

    /// <summary>
    /// Builds (object target) =&gt; (object)((DeclaringType)target).Member. The final boxing
    /// Convert lets value-type members come back as object.
    /// </summary>
    private static Func<object, object?> CompileGetter(MemberInfo member)
    {
        try
        {
            var declaring = member.DeclaringType;
            if (declaring is not null)
            {
                var target = Expression.Parameter(typeof(object), "target");
                var typed = Expression.Convert(target, declaring);
                // Members other than properties and fields throw here, are caught below, and end
                // up with a getter that always returns null.
                Expression access = member switch
                {
                    PropertyInfo pi => Expression.Property(typed, pi),
                    FieldInfo fi => Expression.Field(typed, fi),
                    _ => throw new NotSupportedException($"지원하지 않는 멤버: {member.MemberType}"),
                };
                return Expression.Lambda<Func<object, object?>>(
                    Expression.Convert(access, typeof(object)),
                    target).Compile();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError(
                $"[MemberAccessorCache] getter 컴파일 실패, 리플렉션으로 폴백: {member.Name} — {ex.Message}");
        }

        // Reached when DeclaringType is null or compilation threw. The method group conversions
        // bind to the single-argument GetValue(object) overloads.
        return member switch
        {
            PropertyInfo pi => pi.GetValue,
            FieldInfo fi => fi.GetValue,
            _ => _ => null,
        };
    }
}

/// <summary>
/// 하나의 멤버 노드를 나타내고, Value 보기 트리에서 view model로 사용된다.
/// </summary>
public partial class PropertyNode : ObservableObject, IPropertyNode, IDisposable
{
    /// <summary>
    /// Fallback type for InitializeNode when the value is null. Parents set it from the array
    /// element type or the member's actual type.
    /// </summary>
    internal Type? DeclaredType;
    #region ------------ private members ------------
    private const BindingFlags publicInstance =  BindingFlags.Instance | BindingFlags.Public;

    /// <summary>
    /// Returned by Children until a loader exists, so bindings never see a null view.
    /// </summary>
    private static readonly ICollectionView EmptyChildrenView =
        new ListCollectionView(Array.Empty<object?>());
    internal PropertyNodeDataProvider? _dataProvider;
    internal CollectionLoader<IPropertyNode>? _dataLoader;
    private CriteriaFilter? _criteriaFilter;
    private List<PropertyNode>? _children;
    /// <summary>
    /// Compared with Array.Length, which counts elements across all dimensions. A [40,30] array
    /// (1200 elements) is therefore virtualized.
    /// </summary>
    internal const int ArrayVirtualizationThreshold = 1000;

    /// <summary>
    /// -1 marks "not computed"; the Parent setter resets it.
    /// </summary>
    private int _depth = -1;
    private string? _propertyPathCache;
    
    /// <summary>
    /// Maps a linear element index to the element node currently materialized for a virtualized
    /// array. It is replaced wholesale by each MaterializeArrayRange call.
    /// </summary>
    private Dictionary<int, PropertyNode>? _arrayWindow;
    /// <summary>
    /// Window element nodes skip registration with the data provider in InitializeNode.
    /// </summary>
    private bool _isVirtualElement;
    private CancellationTokenSource? cts;
    /// <summary>
    /// Last criteria handed to UpdateNodes, used to skip a repeat request while a load is still
    /// running.
    /// </summary>
    private string previousCriteria = string.Empty;

    public ICollectionView Children => _dataLoader?.Collection ?? EmptyChildrenView;
    public IPaginationSource? PaginationSource => _dataLoader;
    public int[] Indices { get; private set; } = Array.Empty<int>();
    internal bool IsVirtualizedArray => Source is Array arr && arr.Length > ArrayVirtualizationThreshold;
    public IPropertyRoot Root => _dataProvider?.GetRootNode() ?? throw new InvalidOperationException("Property node is not attached to a root.");

    IPropertyNode? _parent;
    public IPropertyNode Parent
    {
        // Root nodes have a null parent despite the non-null type, which is why Depth and
        // ParentPath test for null.
        get => Volatile.Read(ref _parent)!;
        internal set
        {
            // Depth and PropertyPath derive from the parent, so both caches are dropped and the
            // path properties re-notified.
            SetProperty(ref _parent, value);
            _depth = -1;
            _propertyPathCache = null;
            OnPropertyChanged(nameof(ParentPath));
            OnPropertyChanged(nameof(PropertyPath));
        }
    }
    /// <summary>
    /// Computed recursively once and cached. A root is 0, its child 1, its grandchild 2.
    /// </summary>
    public int Depth => _depth < 0
        ? _depth = Parent is null ? 0 : Parent.Depth + 1
        : _depth;

    [ObservableProperty] private string? _name;
    [ObservableProperty] private Type? _propertyType;
    [ObservableProperty] private bool _isExpanded;
    public virtual object? Source => GetValue();
    /// <summary>
    /// The root contributes no prefix. A root child "A" has path "A", and its child "B" has "A.B".
    /// </summary>
    public string ParentPath => Parent?.Depth > 0 ? Parent.PropertyPath : string.Empty;
    public string PropertyPath => _propertyPathCache ??= !string.IsNullOrEmpty(ParentPath)
        ? ParentPath + "." + Name
        : Name ?? string.Empty;
    /// <summary>
    /// false 이면 <see cref="Children"/>이 항상 비어 있으므로
    /// 확장 화살표 없는 잎 행으로 렌더링한다.
    /// </summary>
    public bool HasChildren => PropertyType is not null
        && !IsLeafType(PropertyType)
        && Source is not null;

    /// <summary>
    /// 잎 노드(숫자·문자열·enum·TimeSpan/DateTimeOffset/Guid 등, 또는 공개 인스턴스
    /// 멤버가 없는 타입)를 판별한다. 잎 노드는 자식이 없으므로 자식 열거를 생략한다.
    /// </summary>
    private static bool IsLeafType(Type type)
    {
        // Nullable types are judged by their underlying type, so int? is a leaf like int.
        var t = Nullable.GetUnderlyingType(type) ?? type;
        // Arrays always expand into element nodes.
        if (t.IsArray)
        {
            return false;
        }

        // Primitives, string, decimal, DateTime and enums have a type code other than Object.
        if (t.IsEnum || Type.GetTypeCode(t) != TypeCode.Object)
        {
            return true;
        }

        if (t == typeof(TimeSpan) || t == typeof(DateTimeOffset) || t == typeof(Guid))
        {
            return true;
        }

        // Any other type is a leaf only when GetPropertyMembers reports no public instance members
        // for it.
        return t.GetPropertyMembers(publicInstance, true).Length == 0;
    }
    /// <summary>
    /// 속성값을 문자열 표현으로 변환 및 반환한다.
    /// </summary>
    public string StringValue
    {
        get
        {
            // Only char[] and byte[] produce text; every other type, or a null array, yields an
            // empty string.
            var source = GetValue();

            // CHAR[] 처리
            if (PropertyType == typeof(char[]))
            {
                var chars = source as char[];
                if (chars is not null)
                {
                    // Encoding 설정 여부에 따라 바이트 변환 방식 결정
                    if (Root.Encoding is not null)
                    {
                        // Each char is narrowed to its low byte, so a char[] used as a byte buffer
                        // decodes with the root's encoding. 'A' (65) becomes byte 65; chars above
                        // 255 keep only their low 8 bits.
                        byte[] bytes = new byte[chars.Length];
                        for (int i = 0; i < chars.Length; i++)
                            bytes[i] = (byte)chars[i];
                        // NUL padding is stripped so fixed-size buffers display only their text.
                        return Root.Encoding.GetString(bytes).Replace("\0", string.Empty);
                    }
                    else
                    {
                        return new string(chars).Replace("\0", string.Empty);
                    }
                }
            }
            // BYTE[] 처리
            else if (PropertyType == typeof(byte[]))
            {
                var bytes = source as byte[];
                if (bytes is not null)
                {
                    // Encoding 미지정 시 빈 문자열, 지정 시 Null 문자를 제거한 문자열 반환
                    return (Root.Encoding != null
                        ? Root.Encoding.GetString(bytes)
                        : string.Empty).Replace("\0", string.Empty);
                }
            }

            return string.Empty;
        }
        set
        {
            // Writing StringValue rewrites the array that Value returns, so both properties
            // announce the change.
            OnPropertyChanging(nameof(StringValue));
            OnPropertyChanging(nameof(Value));

            if (PropertyType == typeof(char[]) && value is not null)
            {
                // Encoding이 지정된 경우 바이트로 변환해 char 배열에 기록
                if (Root.Encoding is not null)
                {
                    // The array is rewritten in place and its length never changes. Longer input
                    // is truncated and shorter input padded with '\0'. With length 4 and "AB", the
                    // result is 'A','B','\0','\0'.
                    byte[] bytes = Root.Encoding.GetBytes(value);
                    if (GetValue() is char[] chars)
                    {
                        for (int i = 0; i < chars.Length; i++)
                        {
                            chars[i] = i < bytes.Length
                                ? Convert.ToChar(bytes[i])
                                : '\0';
                        }
                        // Passing the same instance back through SetValue lets value-type
                        // containers above this node store the update.
                        SetValue(chars);
                    }
                }
                else
                {
                    // Encoding이 없는 경우 문자 배열을 직접 갱신
                    if (GetValue() is char[] chars)
                    {
                        // Without an Encoding the characters are copied directly, with the same
                        // truncate-and-pad rule.
                        char[] newChars = value.ToCharArray();
                        for (int i = 0; i < chars.Length; i++)
                        {
                            chars[i] = i < newChars.Length ? newChars[i] : '\0';
                        }
                        SetValue(chars);
                    }
                }
            }
            else if (PropertyType == typeof(byte[]) && value is not null)
            {
                // StringValue 값을 Encoding을 이용해 byte배열로 변환
                if (Root.Encoding is not null)
                {
                    // With no Encoding, a byte[] write is ignored.
                    if (GetValue() is byte[] bytes)
                    {
                        byte[] inputBytes = Root.Encoding.GetBytes(value);
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            bytes[i] = i < inputBytes.Length ? inputBytes[i] : (byte)0;
                        }
                        SetValue(bytes);
                    }
                }
            }

            // RefreshNode re-notifies this node and its materialized children, so element rows
            // show the new contents.
            OnPropertyChanged(nameof(Value));
            RefreshNode();
        }
    }
    /// <summary>
    /// 속성 값. char 타입은 short로 변환해 노출한다.
    /// </summary>
    public object? Value
    {
        get
        {
            var val = GetValue();

            // char 타입일 때 short로 변환하여 반환
            if (PropertyType == typeof(char) && val is char c)
            {
                // A char is shown as its numeric code, so 'A' displays as 65.
                return (short)c;
            }

            return val;
        }
        set
        {
            OnPropertyChanging(nameof(Value));

            // char 타입일 때 문자열을 short로 변환하여 처리
            if (PropertyType == typeof(char) && value is string newValue)
            {
                // "65" stores 'A'. Non-numeric text like "xy" stores its last character 'y', and
                // an empty string stores '\0'.
                if (short.TryParse(newValue, out var shortValue))
                {
                    SetValue((char)shortValue);
                }
                else
                {
                    // 숫자가 아니면 마지막 글자를 char로 변환하여 저장
                    SetValue(newValue.Length > 0 ? newValue[^1] : '\0');
                }

                // char[]의 원소가 변경되면 부모의 StringValue 변경을 통지
                if (Parent is PropertyNode parentNode && Parent.PropertyType == typeof(char[]))
                {
                    parentNode.UpdateProperty(nameof(PropertyNode.StringValue));
                }
            }
            else
            {
                // Values of other types go unchanged to the delegate, which handles any
                // conversion.
                SetValue(value);
            }

            OnPropertyChanged(nameof(Value));
        }
    }

    /// <summary>
    /// No-op defaults until a parent assigns real accessors; until then Source is null and the node
    /// has no children.
    /// </summary>
    internal Action<object?> SetValue = _ => { };
    internal Func<object?> GetValue = () => null;

    #endregion

    #region ---------client behaviors-------------
    /// <summary>
    /// The provider may be null, in which case the node never gets a loader or children.
    /// </summary>
    public PropertyNode(
        IPropertyNode? parent = null,
        string name = "",
        PropertyNodeDataProvider? provider = null)
    {
        Name = name;

        if (parent is not null)
        {
            SetParent(parent);
        }

        _dataProvider = provider;
    }

    /// <summary>
    /// 값 또는 선언 타입으로 <see cref="PropertyType"/>을 정하고,
    /// 배열 크기 갱신, 데이터 제공자 등록, 자식 로더 준비를 수행한다.
    /// </summary>
    public void InitializeNode()
    {
        // The runtime type wins over the declared type, so members of a derived value are listed.
        // With neither a value nor a declared type, initialization stops.
        PropertyType = Source?.GetType() ?? DeclaredType;
        if (PropertyType is null)
        {
            return;
        }

        UpdateArrayIndices();
        if (!_isVirtualElement)
        {
            // Only nodes outside a virtual array window are registered with the provider.
            _dataProvider?.AddNode(this);
        }

        EnsureLoader();
    }
    /// <summary>
    /// 배열 값이면 각 차원의 길이로 <see cref="Indices"/>를 갱신한다.
    /// </summary>
    private void UpdateArrayIndices()
    {
        if (Source is Array arr)
        {
            // int[3,5] yields {3,5}. Ranks above 4 give an empty array, and a non-array value
            // leaves Indices untouched.
            this.Indices = arr.Rank switch
            {
                1 => new[] { arr.GetLength(0) },
                2 => new[] { arr.GetLength(0), arr.GetLength(1) },
                3 => new[] { arr.GetLength(0), arr.GetLength(1), arr.GetLength(2) },
                4 => new[] { arr.GetLength(0), arr.GetLength(1), arr.GetLength(2), arr.GetLength(3) },
                _ => Array.Empty<int>()
            };
        }
    }

    void EnsureLoader()
    {
        // Created at most once and only for a node with children and a provider. Raising Children
        // switches bindings off the empty view.
        if (HasChildren && _dataProvider is not null && _dataLoader is null)
        {
            var collection = new AsyncObservableCollection<IPropertyNode>();
            _dataLoader = new CollectionLoader<IPropertyNode>(this, collection, _dataProvider);
            OnPropertyChanged(nameof(Children));
        }
    }

    /// <summary>
    /// 자식 노드 목록을 한 번만 생성하고 초기화한다.
    /// </summary>
    internal void EnsureChildren()
    {
        // The list is built once and never rebuilt; later changes to the value's shape are not
        // re-listed.
        if (_children != null || !HasChildren || _dataProvider is null || Source is null)
        {
            return;
        }

        // 가상화된 큰 배열은 전체 자식을 생성하지 않는다.
        if (IsVirtualizedArray)
        {
            return;
        }

        _children = new List<PropertyNode>();
        foreach (var child in LoadChildren())
        {
            // Each child is initialized, which sets its type and registers it with the provider.
            child.InitializeNode();
            _children.Add(child);
        }
    }

    /// <summary>
    /// <paramref name="depth"/> 깊이까지 자식 노드를 생성한다.
    /// 가상화된 큰 배열 노드는 건너뛴다.
    /// </summary>
    internal void EnsureDepth(int depth)
    {
        // depth is absolute. A depth-1 node asked for depth 3 builds its children (2) and
        // grandchildren (3), then stops.
        if (depth <= Depth)
        {
            return;
        }

        // 큰 배열의 원소는 전부 생성하지 않는다.
        if (IsVirtualizedArray)
        {
            return;
        }
        
        EnsureChildren();
        if (_children is null)
        {
            return;
        }
        
        foreach (var child in _children)
        {
            child.EnsureDepth(depth);
        }
    }

    /// <summary>
    /// 가상화된 배열에서 선형 인덱스 [start, start+count) 범위의 원소 노드를 생성하거나 재사용한다.
    /// 범위를 벗어난 이전 노드는 폐기한다.
    /// </summary>
    /// <returns>범위 내 원소 노드 목록</returns>
    internal List<IPropertyNode> MaterializeArrayRange(int start, int count)
    {
        var result = new List<IPropertyNode>();
        if (Source is not Array array)
        {
            return result;
        }

        var length = array.Length;
        // A negative start becomes 0, and a range past the end is clipped. With length 2500, start
        // 2000 and count 1000, end is 2500 and 500 nodes result.
        if (start < 0)
        {
            start = 0;
        }

        if (count <= 0 || start >= length)
        {
            return result;
        }

        var end = Math.Min(start + count, length);
        var elementType = array.GetType().GetElementType();
        var fresh = new Dictionary<int, PropertyNode>(end - start);

        for (var linear = start; linear < end; linear++)
        {
            // 이전 창에 있던 노드는 재사용해 확장 상태와 하위 트리를 유지한다.
            if (_arrayWindow is not null && _arrayWindow.Remove(linear, out var existing))
            {
                fresh[linear] = existing;
                result.Add(existing);
                continue;
            }

            var indices = ToArrayIndices(array, linear);
            // Element names list the per-dimension indices, e.g. "[1,2]". The accessors re-read
            // the parent's current Source on every call.
            var node = new PropertyNode(this, "[" + string.Join(',', indices) + "]", _dataProvider)
            {
                DeclaredType = elementType,
                _isVirtualElement = true
            };
            node.GetValue = () => ((Array)Source!).GetValue(indices);
            // Incoming values are converted to the element type with the current culture before
            // storing.
            node.SetValue = value => ((Array)Source!).SetValue(value.ConvertTo(elementType!, CultureInfo.CurrentCulture), indices);
            node.InitializeNode();
            fresh[linear] = node;
            result.Add(node);
        }

        // Leftovers lie outside the requested range and are disposed.
        if (_arrayWindow is not null)
        {
            foreach (var dropped in _arrayWindow.Values)
            {
                dropped.Dispose();
            }
        }

        _arrayWindow = fresh;
        return result;
    }

    /// <summary>
    /// 선형 인덱스를 배열의 차원별 인덱스로 변환한다.
    /// </summary>
    private static int[] ToArrayIndices(Array array, int linear)
    {
        // Peels dimensions off the last (fastest-varying) one first. For a [3,4] array with zero
        // lower bounds, linear 7 gives 7%4=3, then 1%3=1, so [1,3].
        var rank = array.Rank;
        var indices = new int[rank];
        for (var dimension = rank - 1; dimension >= 0; dimension--)
        {
            var length = array.GetLength(dimension);
            indices[dimension] = linear % length + array.GetLowerBound(dimension);
            linear /= length;
        }

        return indices;
    }

    private IEnumerable<PropertyNode> LoadChildren()
    {
        // property 리스트 로드
        if (PropertyType is null)
        {
            yield break;
        }

        // Nodes are yielded lazily and not initialized here; EnsureChildren initializes them.
        if (Source is Array arr)
        {
            var indices = arr.Indices();
            var elementType = arr.GetType().GetElementType();

            foreach (var index in indices)
            {
                var indexStr = "[" + string.Join(',', index) + "]";
                var node = new PropertyNode(this, indexStr, _dataProvider)
                {
                    // 원소 타입은 배열 타입에서 알 수 있으므로 선언 타입으로 지정한다.
                    DeclaredType = elementType
                };
                node.GetValue = () => ((Array)Source!).GetValue(index);
                node.SetValue = value => ((Array)Source!).SetValue(value.ConvertTo(elementType!, CultureInfo.CurrentCulture), index);
                yield return node;
            }
        }
        else
        {
            var props = PropertyType.GetPropertyMembers(publicInstance, true);
            foreach (var prop in props)
            {
                var name = prop.Name;
                var node = new PropertyNode(this, name, _dataProvider)
                {
                    // 멤버의 실제 타입을 선언 타입으로 지정한다.
                    DeclaredType = prop.GetActualType()
                };
                // The getter is looked up once per member, then applied to the parent's current
                // Source on each read, giving null when that Source is null.
                var getter = MemberAccessorCache.GetGetter(prop);
                node.GetValue = () =>
                {
                    var source = Source;
                    return source is not null ? getter(source) : null;
                };
                // For a value-type parent, GetValue returns a boxed copy. The member is set on
                // that box, which is then written back through the parent's own SetValue so the
                // change reaches the container.
                if (PropertyType.IsValueType)
                {
                    node.SetValue = value =>
                    {
                        var instance = GetValue();
                        if (instance is null)
                        {
                            return;
                        }

                        prop.SetValue(instance, value, CultureInfo.CurrentCulture);
                        this.SetValue(instance);
                    };
                }
                else
                {
                    // For a reference-type parent, the member is set directly on the shared
                    // object.
                    node.SetValue = value => prop.SetValue(Source, value, CultureInfo.CurrentCulture);
                }

                yield return node;
            }
        }
    }
    public void SetParent(IPropertyNode node)
    {
        Parent = node;
    }

    /// <summary>
    /// 지정된 조건에 따라 자식 노드를 초기화하거나 갱신합니다.
    /// </summary>
    /// <param name="criteria">필터 조건. 비어 있으면 전체를 로드합니다.</param>
    public async void UpdateNodes(string criteria = "")
    {
        // A node that skipped InitializeNode gets its type from the runtime value here, since
        // DeclaredType is not consulted.
        if (_dataLoader is null)
        {
            // InitializeNode를 거치지 않은 노드를 위한 초기화
            if (PropertyType is null)
            {
                PropertyType = Source?.GetType();
            }

            UpdateArrayIndices();
            EnsureLoader();
        }

        if (_dataLoader is null)
        {
            return;
        }

        // Identical criteria while a load runs is dropped; new criteria or an idle loader proceed.
        if (criteria == previousCriteria && _dataLoader.IsDataLoading)
        {
            return;
        }
        try
        {
            var current = new CancellationTokenSource();
            // The exchange makes each call cancel exactly the source it replaced. A source already
            // disposed by Dispose raises ObjectDisposedException, which is ignored.
            var previous = Interlocked.Exchange(ref cts, current);
            try { previous?.Cancel(); previous?.Dispose(); }
            catch (ObjectDisposedException) { }
            previousCriteria = criteria;

            if (string.IsNullOrEmpty(criteria))
            {
                EnsureChildren();
                await _dataLoader.Load(current.Token).ConfigureAwait(false);
            }
            else
            {
                // 조건 경로의 깊이만큼 자식 노드를 미리 생성한다.
                EnsureDepth(Depth + criteria.Split('.').Length);
                if (_criteriaFilter is null)
                {
                    // One filter instance is reused; only its Criteria changes.
                    _criteriaFilter = new CriteriaFilter();
                }
                _criteriaFilter.Criteria = criteria;
                await _dataLoader.Load(_criteriaFilter, current.Token).ConfigureAwait(false);
            }
            
        }
        catch (OperationCanceledException)
        {
            // 조건 변경으로 이전 로드가 취소됨
        }
        catch (ObjectDisposedException)
        {
            // 로드 중 노드가 폐기됨
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceError($"[PropertyNode] 노드 갱신 실패: {PropertyPath} — {ex}");
        }
    }

    /// <summary>
    /// 지정한 속성의 변경을 통지합니다.
    /// </summary>
    internal void UpdateProperty(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// 이 노드와 생성된 자식 노드의 속성 변경을 통지합니다.
    /// </summary>
    public void RefreshNode()
    {
        OnPropertyChanged(nameof(Value));
        // HasChildren depends on Source, which may have switched between null and non-null.
        OnPropertyChanged(nameof(HasChildren));

        // char[]/char/byte[]는 StringValue도 갱신한다.
        if (PropertyType == typeof(char[]) || PropertyType == typeof(char) || PropertyType == typeof(byte[]))
        {
            // These types expose their text or code through StringValue, so it must be refreshed
            // with Value.
            OnPropertyChanged(nameof(StringValue));
        }

        // 생성된 자식 노드에 전파한다.
        if (HasChildren && _children is not null)
        {
            foreach (var child in _children)
            {
                child.RefreshNode();
            }
        }

        // 가상화된 배열은 보이는 페이지의 원소 노드에 전파한다.
        if (HasChildren && _arrayWindow is not null)
        {
            foreach (var node in _arrayWindow.Values)
            {
                node.RefreshNode();
            }
        }
    }

    partial void OnPropertyTypeChanged(Type? value)
    {
        OnPropertyChanged(nameof(HasChildren));
    }

    partial void OnIsExpandedChanged(bool value)
    {
        if (value)
        {
            // Expanding always loads the unfiltered child set; collapsing only reports to the
            // root, which throws if the node is unattached.
            UpdateNodes("");
        }

        Root.UpdateExpanded(this, value);
    }
    #endregion
    #region disposing
    bool disposedValue;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // The pending load is cancelled before its source and the loader are disposed.
                try { cts?.Cancel(); } catch (ObjectDisposedException) { }
                cts?.Dispose();
                _dataLoader?.Dispose();

                if (_dataLoader?.Collection is ListCollectionView list)
                {
                    // Detaching is queued on the application dispatcher rather than run inline.
                    Application.Current?.Dispatcher?.BeginInvoke(list.DetachFromSourceCollection);
                }

                // 생성된 자식 노드와 배열 창 노드도 함께 폐기한다.
                if (_children is not null)
                {
                    // Child and window nodes are disposed recursively, cancelling their loads too.
                    foreach (var child in _children)
                    {
                        child.Dispose();
                    }

                    _children = null;
                }

                if (_arrayWindow is not null)
                {
                    foreach (var node in _arrayWindow.Values)
                    {
                        node.Dispose();
                    }

                    _arrayWindow = null;
                }
            }
            // Further Dispose calls do nothing.
            disposedValue = true;
        }
    }
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion

    /// <summary>
    /// Gives text such as "A.B Depth : 2".
    /// </summary>
    public override string ToString() => $"{PropertyPath} Depth : {Depth}";
}
