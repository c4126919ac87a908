namespace SolmeTix;

/// <summary>A set of services that an app registers with <see cref="FrameBinder.RegisterModule"/>.</summary>
public abstract class Module
{
    public abstract void RegisterServices(ICompositionBatch batch);
}

public interface ICompositionBatch
{
    /// <summary>Registers a controller that binds views of <typeparamref name="TView"/> to frames of <typeparamref name="TFrame"/>.</summary>
    void RegisterController<TView, TFrame>(Func<BindingController<TView, TFrame>> factory);
}
