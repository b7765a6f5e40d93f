/*
 * An immutable paging request whose Start is Page * Length + Offset, so page 2, length 100, offset
 * 5 starts at 205. Each Update method copies the request with one value replaced and
 * needDataLoading set back to false; Page carries a query result with its counts.
 */
namespace ElviLor.Enc.Net.UI.Models;

public record PageRequest<TItem>(int Page = 0, int Offset = 0, int Length = 0, TItem? Parent = null, bool needDataLoading = false, IDataFilter<TItem>? Filter = null) where TItem : class
{

    public int Start => Page * Length + Offset;

    public PageRequest<TItem> UpdatePage(int page) => new(page, Offset, Length, Parent, needDataLoading: false, Filter);

    public PageRequest<TItem> UpdateOffset(int offset) => new(Page, offset, Length, Parent, needDataLoading: false, Filter);

    public PageRequest<TItem> UpdateLength(int length) => new(Page, Offset, length, Parent, needDataLoading: false, Filter);

    public PageRequest<TItem> UpdateFilter(IDataFilter<TItem>? filter) => new(Page, Offset, Length, Parent, needDataLoading: false, filter);
}

public record Page<TItem>(List<TItem>? Data, int totalCount, int currentPage) where TItem : class;
