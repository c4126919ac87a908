using Microsoft.Maui.Controls;
using SolmeTix.Maps.Core;

namespace SolmeTix.Maps.Maui.Mapsui
{
    /// <summary>The view of one pin, made by <see cref="MapView.ItemTemplate"/> and bound to its pin frame.</summary>
    public class MapPin : View
    {
        public static readonly BindableProperty LocationProperty =
            BindableProperty.Create(nameof(Location), typeof(Location), typeof(MapPin), null, BindingMode.OneWay);
        public static readonly BindableProperty IsClusteringEnabledProperty =
            BindableProperty.Create(nameof(IsClusteringEnabled), typeof(bool), typeof(MapPin), true, BindingMode.OneWay);
        public static readonly BindableProperty ImageProperty =
            BindableProperty.Create(nameof(Image), typeof(MapIcon), typeof(MapPin), null, BindingMode.OneWay);

        public Location Location
        {
            get => (Location)GetValue(LocationProperty);
            set => SetValue(LocationProperty, value);
        }

        public bool IsClusteringEnabled
        {
            get => (bool)GetValue(IsClusteringEnabledProperty);
            set => SetValue(IsClusteringEnabledProperty, value);
        }

        /// <summary>The pin's icon; pins that show the same icon share one instance, which the map decodes once.</summary>
        public MapIcon? Image
        {
            get => (MapIcon?)GetValue(ImageProperty);
            set => SetValue(ImageProperty, value);
        }
    }

    /// <summary>The encoded bytes (PNG, JPEG, WebP) of a pin icon of at most 1024 × 1024 pixels.</summary>
    public sealed class MapIcon(byte[] bytes)
    {
        public byte[] Bytes { get; } = bytes;
    }
}
