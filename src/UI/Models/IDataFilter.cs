/*
 * Tests a single item through an indexer that returns whether it passes.
 */
namespace ElviLor.Enc.Net.UI.Models;

public interface IDataFilter<TItem> where TItem : class
{
    bool this[TItem item] { get; }
}
