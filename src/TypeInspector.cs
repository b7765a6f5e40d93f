/*
 * Builds a tree describing the public instance members and array elements reachable from a sample
 * object, keyed at each level by member name or bracketed index. GetTypePath walks the object
 * graph with an explicit stack, creating one TypeInspectionData node per member or element and
 * pushing non-primitive values for further expansion. Each node is attached by resolving its
 * dotted path with GetInspectionData, which descends through Childrens one segment at a time. An
 * object already on its own chain of owners is skipped, so reference cycles stop expanding.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using ElviLor.Enc.Common;

namespace ElviLor.Enc.Net;

/// <summary>
/// Outcome of a path lookup: Value holds the found node when Result is true and is null when false;
/// Depth counts the dots consumed.
/// </summary>
public record InspectionParent(
    int Depth,
    TypeInspectionData Value,
    bool Result);

public static class TypeInspector {

    private const BindingFlags publicInstance = BindingFlags.Instance | BindingFlags.Public;

    /// <summary>
    /// Resolves the parent node of a dotted path; e.g. for "A.B.C" it finds A at the top, then B in
    /// A's Childrens, and returns B because "C" has no dot and prev is set. A path with no dot at
    /// all is looked up at the top level.
    /// </summary>
    private static InspectionParent GetInspectionData(
        Dictionary<string, TypeInspectionData> dataSet,
        string propertyName,
        TypeInspectionData? prev,
        int depth) {

        int dot = propertyName.IndexOf('.');

        if (dot == -1) {

            if (prev != null) {
                return new InspectionParent(depth, prev, true);
            }

            if (dataSet.TryGetValue(propertyName, out TypeInspectionData? foundData)) {
                return new InspectionParent(depth, foundData, true);
            }

            return new InspectionParent(depth, null!, false);
        }

        // If any middle segment is missing the lookup fails, and the caller stores the node at the
        // top level under its own name.
        if (dataSet.TryGetValue(propertyName[..dot], out TypeInspectionData? value)) {
            return GetInspectionData(value.Childrens, propertyName[(dot + 1) ..], value, depth + 1);
        }

        return new InspectionParent(depth, null!, false);
    }

    /// <summary>
    /// Returns an empty dictionary for null; the sample itself gets no node, only its members or
    /// elements do.
    /// </summary>
    public static Dictionary<string, TypeInspectionData> GetTypePath(object sample) {

        Dictionary<string, TypeInspectionData> pathToTypePairs = [];

        if (sample == null) {
            return pathToTypePairs;
        }

        // Each entry holds the object to expand, its path prefix and the objects above it on this
        // branch.
        Stack<(object obj, string path, ImmutableStack<object> owners)> stack = new();

        stack.Push((sample, "", ImmutableStack<object>.Empty));

        while (stack.Count > 0) {

            (object obj, string path, ImmutableStack<object> owners) = stack.Pop();

            // 자기 상위 객체를 다시 가리키는 참조(순환)는 펼치지 않는다.
            if (obj == null || owners.Contains(obj, ReferenceEqualityComparer.Instance)) {
                continue;
            }

            // Push returns a new immutable stack, so only obj's descendants see it as an owner; an
            // object reached through two separate branches is expanded on both.
            owners = owners.Push(obj);

            if (obj is Array actualArray) {

                Type? elementType = actualArray.GetType()
                                               .GetElementType();

                if (elementType == null) {
                    continue;
                }

                // Each index array becomes a segment such as "[1,2]", so the element at row 1,
                // column 2 under a property Items gets the path Items.[1,2].
                foreach (int[] index in actualArray.Indices()) {

                    string currentIndex = "[" + string.Join(',', index) + "]";

                    string currentIndexPath = (string.IsNullOrEmpty(path))
                        ? currentIndex
                        : $"{path}.{currentIndex}";

                    // TargetType is the array's own type while PropertyType is its element type.
                    TypeInspectionData typeInspectionData = new TypeInspectionData {
                        TargetType   = obj.GetType(),
                        IsPrimitive  = elementType.CheckPrimitive(true),
                        PropertyType = elementType,
                        PropertyPath = currentIndexPath,
                        Indices      = index
                    };

                    InspectionParent inspectionParent = GetInspectionData(pathToTypePairs, currentIndexPath, null, 0);

                    if (inspectionParent is { Result: true, Value: not null }) {

                        typeInspectionData.SetParent(inspectionParent.Value);

                        // The child key is only the bracketed segment, which is what later lookups
                        // of deeper paths search for.
                        inspectionParent.Value.Childrens[currentIndex] = typeInspectionData;
                    }
                    else {
                        pathToTypePairs[currentIndex] = typeInspectionData;
                    }

                    // Elements of types CheckPrimitive accepts become leaves; others are pushed
                    // with their path so their members nest under them, and a null element is
                    // skipped when popped.
                    if (!typeInspectionData.IsPrimitive) {

                        object? subValue = actualArray.GetValue(index);

                        stack.Push((subValue, currentIndexPath, owners));
                    }

                }

            }
            else {

                Type objectType = obj.GetType();

                if (objectType.IsArray) {
                    objectType = objectType.GetElementType();
                }

                if (objectType == null) {
                    continue;
                }

                foreach (MemberInfo member in objectType.GetPropertyMembers(publicInstance, true)) {

                    Type   memberType = member.GetActualType();
                    // Paths grow by dotted member names, e.g. Header.Time for member Time of the
                    // value at Header.
                    string currentPath = string.IsNullOrEmpty(path) ? member.Name : $"{path}.{member.Name}";

                    bool isPrimitive = memberType.CheckPrimitive(true);

                    TypeInspectionData typeInspectionData = new TypeInspectionData {
                        TargetType   = obj.GetType(),
                        IsPrimitive  = isPrimitive,
                        PropertyType = memberType,
                        PropertyPath = currentPath
                    };

                    InspectionParent inspectionParent = GetInspectionData(pathToTypePairs, currentPath, null, 0);

                    if (inspectionParent is { Result: true, Value: not null }) {

                        typeInspectionData.SetParent(inspectionParent.Value);

                        inspectionParent.Value.Childrens[member.Name] = typeInspectionData;
                    }
                    else {
                        // Top-level members, and any whose parent path was not found, go straight
                        // into the root dictionary under the member name.
                        pathToTypePairs[member.Name] = typeInspectionData;
                    }

                    if (!typeInspectionData.IsPrimitive) {

                        // The value is read from the live object, so a null member records only
                        // its type and gains no children.
                        object? subValue = member.GetValue(obj);

                        stack.Push((subValue, currentPath, owners));
                    }

                }
            }

        }

        return pathToTypePairs;
    }

}
