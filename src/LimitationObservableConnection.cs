using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Collections.Immutable;

namespace ElviLor.Enc.Net
{
    public class LimitationObservableConnection<T> : Presentation.LimitedObservableCollection<T>
    {
        public LimitationObservableConnection(int capacity) : base(capacity)
        {
        }

    }
}
