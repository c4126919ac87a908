using Mapsui.Layers;

namespace SolmeTix.Maps.Maui.Mapsui
{
    /// <summary>Creates the base layers that <see cref="MapView"/> shows under its pins.</summary>
    public abstract class MapSource
    {
        public abstract MapLayerSet CreateLayers(MapTheme theme);
    }

    /// <summary>Layers, drawn in order, and the zoom levels between which the map may zoom. The map disposes them.</summary>
    public sealed class MapLayerSet(IReadOnlyList<ILayer> layers, double minZoom = 0, double maxZoom = 20) : IDisposable
    {
        public IReadOnlyList<ILayer> Layers { get; } = layers;
        public double MinZoom { get; } = minZoom;
        public double MaxZoom { get; } = maxZoom;

        public void Dispose()
        {
            foreach (var layer in Layers)
                layer.Dispose();
        }
    }
}
