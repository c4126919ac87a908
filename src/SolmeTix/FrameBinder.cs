/*
 * Keeps a static list of controller registrations and a table of the controller bound to each
 * view. RegisterModule hands the module a batch whose RegisterController appends to that list.
 * Bind looks through the list in registration order, so the first registration matching both types
 * wins. Registering a module twice adds duplicate entries that are never reached. The table holds
 * views weakly, so a collected view drops its entry without the controller's Unbind being called.
 */
using System.Runtime.CompilerServices;

namespace SolmeTix;

/// <summary>Binds views to frames through the controllers that registered modules provide.</summary>
public static class FrameBinder
{
    private static readonly List<(Type View, Type Frame, Func<IBindingController> Create)> Controllers = [];
    private static readonly ConditionalWeakTable<object, IBindingController> Bound = new();

    public static void RegisterModule(Module module) => module.RegisterServices(new CompositionBatch());

    /// <summary>Binds <paramref name="view"/> to <paramref name="frame"/>, first unbinding it from any frame it is bound to.</summary>
    public static void Bind(object view, object frame)
    {
        Unbind(view);
        // When nothing matches, FirstOrDefault on the tuple list returns a default tuple whose
        // Create is null, so the null check throws.
        var create = Controllers.FirstOrDefault(c => c.View.IsInstanceOfType(view) && c.Frame.IsInstanceOfType(frame)).Create
            ?? throw new InvalidOperationException($"No binding controller is registered for {view.GetType().Name} and {frame.GetType().Name}.");
        var controller = create();
        controller.Bind(view, frame);
        // Adding the view cannot collide with an earlier entry, because the Unbind call before the
        // lookup removed it.
        Bound.Add(view, controller);
    }

    public static void Unbind(object view)
    {
        // Unbinding a view that is not bound does nothing.
        if (!Bound.TryGetValue(view, out var controller)) return;
        // The entry is removed before the controller runs, so it stays removed even if the
        // controller's Unbind throws.
        Bound.Remove(view);
        controller.Unbind();
    }

    private sealed class CompositionBatch : ICompositionBatch
    {
        public void RegisterController<TView, TFrame>(Func<BindingController<TView, TFrame>> factory) =>
            Controllers.Add((typeof(TView), typeof(TFrame), factory));
    }
}
