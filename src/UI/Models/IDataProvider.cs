using System.Threading;
using System.Threading.Tasks;
using ElviLor.Enc.Net.UI.Models;

namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 프로퍼티 트리를 제공하는 프로바이더 인터페이스
/// </summary>
/// <typeparam name="TItem">프로퍼티 트리의 아이템</typeparam>
public interface IDataProvider<TItem>
    where TItem : class
{
    /// <summary>
    /// 프로퍼티 트리의 Count 함수
    /// </summary>
    /// <param name="request">PageRequest 형식의 요청 객체</param>
    /// <returns>Count</returns>
    int Count(PageRequest<TItem> request);

    /// <summary>
    /// 프로퍼티 트리의 Query 함수
    /// </summary>
    /// <param name="request">PageRequest 형식의 요청 객체</param>
    /// <param name="token">취소 토큰</param>
    /// <returns></returns>
    Task<Page<TItem>> Query(PageRequest<TItem> request, CancellationToken token = default);
}
