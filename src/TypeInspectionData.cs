using System;
using System.Collections.Generic;

namespace ElviLor.Enc.Net;

/// <summary>
/// <see cref="TypeInspector"/> 내부에서
/// 각 메시지 타입 분석 결과를 트리 구조로 표현하기 위한 노드 타입입니다.
/// 각 노드는 특정 속성(Property) 또는 배열 요소에 대한 정보를 담으며,
/// 부모-자식 관계를 통해 타입의 계층 구조를 표현합니다.
/// </summary>
public class TypeInspectionData
{
    /// <summary>
    /// 부모 노드를 가져옵니다.
    /// </summary>
    public TypeInspectionData? Parent { get; private set; }

    /// <summary>
    /// 트리 구조에서의 깊이(Dept)를 가져옵니다.
    /// 최상위 노드는 1부터 시작합니다.
    /// </summary>
    public int Depth
    {
        // The depth is recomputed by walking up the parents on every read. The top-level node is
        // 1, so a member two levels down is 3.
        get
        {
            if (Parent is null)
            {
                return 1;
            }

            return Parent.Depth + 1;
        }
    }

    /// <summary>
    /// Gets or sets the current loop's type.
    /// </summary>
    public Type TargetType { get; set; } = typeof(object);

    /// <summary>
    /// Gets or sets the current Property's Type.
    /// </summary>
    public Type PropertyType { get; set; } = typeof(object);

    /// <summary>
    /// Root(메시지 타입)부터 경로를 칭합니다.
    /// </summary>
    public string PropertyPath { get; set; } = string.Empty;

    /// <summary>
    /// PropertyType 멤버 중 기본 타입 여부를 가져오거나 설정합니다.
    /// </summary>
    public bool IsPrimitive { get; set; }

    /// <summary>
    /// This sets only the back reference. The caller must also add this node to the parent's
    /// Childrens.
    /// </summary>
    public void SetParent(TypeInspectionData? parent)
    {
        Parent = parent;
    }

    /// <summary>
    /// Gets or sets a array/List indices.
    /// </summary>
    public int[] Indices { get; set; } = [];

    /// <summary>
    /// Keys are the last path segment only: a member name, or index text such as "[1,2]".
    /// </summary>
    public Dictionary<string, TypeInspectionData> Childrens { get; set; } = [];
}
