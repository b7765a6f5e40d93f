/*
 * Groups several filters under one indexer; callers add or remove members.
 */
namespace ElviLor.Enc.Net.UI.Models;

public interface IDataFilterCollection<TItem> : IDataFilter<TItem>
    where TItem : class
{
    void AddFilter(IDataFilter<TItem> filter);
    void RemoveFilter(IDataFilter<TItem> filter);
}
