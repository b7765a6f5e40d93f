/*
 * A filter that accepts every item, since its indexer always returns true.
 */
namespace ElviLor.Enc.Net.UI.Models;

public class ByPassFilter<TItem> : IDataFilter<TItem> where TItem : class
{
    public bool this[TItem item] => true;
}
