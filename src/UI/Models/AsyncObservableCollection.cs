/*
 * An ObservableCollection that can hold back CollectionChanged events during bulk edits. It
 * registers its private lock with WPF collection synchronization, so writers on other threads that
 * hold SyncRoot don't race bound views.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Data;

namespace ElviLor.Enc.Net.UI.Models;

public class AsyncObservableCollection<T> : ObservableCollection<T>
{
    private readonly object _lock = new();
    private bool _supressNotification;

    public object SyncRoot => this._lock;

    public bool SupressNotification
    {
        get => this._supressNotification;
        set
        {
            // The flag is cleared before Reset is raised, because the override below would
            // otherwise swallow it; each switch to false sends one Reset.
            this._supressNotification = value;
            if (this._supressNotification)
                return;
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    public AsyncObservableCollection() => BindingOperations.EnableCollectionSynchronization(this, this._lock);

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (this._supressNotification)
            return;
        base.OnCollectionChanged(e);
    }
}
