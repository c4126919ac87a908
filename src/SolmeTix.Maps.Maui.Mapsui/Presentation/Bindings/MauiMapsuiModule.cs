using SolmeTix;
using SolmeTix.Maps.Maui.Mapsui.Presentation.Bindings;

namespace SolmeTix.Maps.Maui.Mapsui
{
    /// <summary>
    /// MVP binders provided by the Mapsui MAUI overlay.
    /// </summary>
    public sealed class MauiMapsuiModule : Module
    {
        public override void RegisterServices(ICompositionBatch batch)
        {
            // Registers both binders so frames reach MapView and MapPin through the composition
            // batch.
            batch.RegisterController(() => new MapFrameWithMapBinder());
            batch.RegisterController(() => new MapPinFrameBinder());
        }
    }
}
