namespace ElviLor.Enc.Net.UI.Models;

/// <summary>
/// 문자열 방식의 필터인터페이스 정의
/// </summary>
public interface ICriteriaFilter
{
    /// <summary>
    /// Filter given as one string; each implementation decides how to read it.
    /// </summary>
    string Criteria { get; set; }
}
