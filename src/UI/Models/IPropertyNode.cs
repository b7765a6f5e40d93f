using System;
using System.ComponentModel;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 노드 인터페이스 정의
/// </summary>
public interface IPropertyNode : IDisposable
{
    /// <summary>
    /// 하위 트리 컬렉션
    /// </summary>
    ICollectionView Children { get; }

    /// <summary>
    /// 최상위 트리
    /// </summary>
    IPropertyRoot Root { get; }

    /// <summary>
    /// 상위 트리
    /// </summary>
    IPropertyNode Parent { get; }

    /// <summary>
    /// 해당 노드의 확장 여부
    /// </summary>
    bool IsExpanded { get; set; }

    /// <summary>
    /// 해당 노드의 하위 트리 보유 여부
    /// </summary>
    bool HasChildren { get; }

    /// <summary>
    /// 해당 노드의 깊이
    /// </summary>
    int Depth { get; }

    /// <summary>
    /// 해당 노드의 상위 트리 경로
    /// </summary>
    string ParentPath { get; }

    /// <summary>
    /// 해당 노드의 프로퍼티 경로
    /// </summary>
    string PropertyPath { get; }

    /// <summary>
    /// 해당 노드의 이름
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 해당 노드의 인덱스 배열
    /// </summary>
    int[] Indices { get; }

    /// <summary>
    /// 해당 노드의 소스 객체
    /// </summary>
    object Source { get; }

    /// <summary>
    /// 해당 노드의 프로퍼티 타입
    /// </summary>
    Type PropertyType { get; }

    /// <summary>
    /// 페이징 작업을 위한 페이지 소스 객체
    /// </summary>
    IPaginationSource PaginationSource { get; }

    /// <summary>
    /// 노드 갱신
    /// </summary>
    void RefreshNode();

    /// <summary>
    /// 필터 경로에 따른 하위 노드 갱신
    /// </summary>
    void UpdateNodes(string criteria);

    /// <summary>
    /// 노드 초기화
    /// </summary>
    void InitializeNode();
}
