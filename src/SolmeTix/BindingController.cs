/*
 * Joins a view to a frame for the time between FrameBinder's Bind and Unbind calls. A subclass
 * supplies the protected Bind and Unbind. FrameBinder calls the explicit interface methods
 * instead. Those methods set View, Frame and IsBinded before the subclass's Bind runs. On unbind,
 * they remove every handler added through SubscribeOnPropertyChanged before the subclass's Unbind
 * runs, and clear View and Frame afterwards.
 */
using System.ComponentModel;

namespace SolmeTix;

internal interface IBindingController
{
    void Bind(object view, object frame);
    void Unbind();
}

/// <summary>Joins a view to its presenter's frame while bound.</summary>
public abstract class BindingController<TView, TFrame> : IBindingController
{
    /// <summary>
    /// Each entry removes one handler that SubscribeOnPropertyChanged added.
    /// </summary>
    private readonly List<Action> _subscriptions = [];

    public TView View { get; private set; } = default!;
    public TFrame Frame { get; private set; } = default!;
    public bool IsBinded { get; private set; }

    protected abstract void Bind();
    protected abstract void Unbind();

    /// <summary>Calls <paramref name="handler"/> with the property name on each change of <paramref name="source"/> until unbound.</summary>
    protected void SubscribeOnPropertyChanged(INotifyPropertyChanged source, Action<string?> handler)
    {
        // The wrapper is kept in a local so that the exact same delegate instance can later be
        // removed from the event.
        PropertyChangedEventHandler changed = (_, e) => handler(e.PropertyName);
        source.PropertyChanged += changed;
        _subscriptions.Add(() => source.PropertyChanged -= changed);
    }

    void IBindingController.Bind(object view, object frame)
    {
        // The casts throw if the objects are of other types. FrameBinder only creates a controller
        // whose registered types match both objects.
        View = (TView)view;
        Frame = (TFrame)frame;
        IsBinded = true;
        Bind();
    }

    void IBindingController.Unbind()
    {
        // Handlers are removed first, so no change notification reaches the controller while the
        // subclass's Unbind runs. View and Frame still hold their values during that call.
        _subscriptions.ForEach(unsubscribe => unsubscribe());
        _subscriptions.Clear();
        Unbind();
        IsBinded = false;
        View = default!;
        Frame = default!;
    }
}
