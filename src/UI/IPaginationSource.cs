/*
 * Exposes paging state to a view: totals, current page, page size and offset, a loading flag, and
 * the collection view holding the loaded items.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ElviLor.Enc.Net.UI.Models;
using ElviLor.Enc.Presentation;
using static System.Diagnostics.Trace;

namespace ElviLor.Enc.Net.UI;

public interface IPaginationSource
{
    bool IsDataLoading { get; }
    int DataCount { get; }
    int MaxPageNumber { get; }
    int TotalCount { get; set; }
    int CurrentPage { get; set; }
    int PageCount { get; set; }
    int PageOffset { get; set; }
    int PageSize { get; set; }
    ICollectionView Collection { get; }
}
