/*
 * Exposes the base limited observable collection under this namespace, passing the requested
 * capacity straight to the base constructor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Collections.Immutable;

namespace ElviLor.Enc.Net
{
    public class LimitationObservableCollection<T> : Presentation.LimitedObservableCollection<T>
    {
        public LimitationObservableCollection(int capacity) : base(capacity)
        {
        }

    }
}
