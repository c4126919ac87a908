using SolmeTix.Maps.Core;
using Mapsui;
using Mapsui.Extensions;

namespace SolmeTix.Maps.Maui.Mapsui.Internal;

/// <summary>Spherical Web Mercator projection and zoom math.</summary>
/// <remarks>
/// Projected points are in metres on a sphere of <see cref="EarthRadius"/>; the world is
/// <see cref="WorldSize"/> wide and high. Zoom levels are 256-pixel tile levels, growing from 0.
/// </remarks>
internal static class MapMath
{
    /// <summary>Earth radius the mercator in this library is defined on.</summary>
    internal const double EarthRadius = 6.378137e+06;

    /// <summary>The latitude at which the world is square.</summary>
    internal const double MaxLatitude = 85.0511287798066;

    /// <summary>The world's full width and height, in <see cref="Project"/> space.</summary>
    internal const double WorldSize = 4.007501668557849e+07;

    internal static bool IsValid(this Location location)
    {
        return !location.Undefined
            && double.IsFinite(location.Latitude)
            && double.IsFinite(location.Longitude)
            && Math.Abs(location.Latitude) <= 90
            && Math.Abs(location.Longitude) <= 180;
    }

    // First checks `IsValid`
    internal static MPoint Project(Location location)
    {
        if (!IsValid(location))
            throw new ArgumentOutOfRangeException(nameof(location));

        var latitude = Math.Clamp(location.Latitude, -MaxLatitude, MaxLatitude) * Math.PI / 180;

        return new MPoint(
            EarthRadius * location.Longitude * Math.PI / 180,
            EarthRadius * Math.Log(Math.Tan(Math.PI / 4 + latitude / 2))
        );
    }

    internal static Location Unproject(MPoint point)
    {
        return new Location(
            (2 * Math.Atan(Math.Exp(point.Y / EarthRadius)) - Math.PI / 2) * 180 / Math.PI,
            Math.Clamp(point.X / EarthRadius * 180 / Math.PI, -180, 180)
        );
    }

    internal static double Resolution(double zoom)
    {
        return WorldSize / (256 * Math.Pow(2, zoom));
    }

    internal static double Zoom(double resolution)
    {
        return Math.Log2(WorldSize / (256 * resolution));
    }

    /// <summary>Where the unobscured region's midpoint falls on screen.</summary>
    internal static global::Mapsui.Manipulations.ScreenPosition AvailableCenter(
        global::Mapsui.Viewport viewport,
        MapViewportPadding padding
    )
    {
        var left = Math.Min(padding.Left, viewport.Width);
        var right = Math.Max(0, viewport.Width - padding.Right);
        var top = Math.Min(padding.Top, viewport.Height);
        var bottom = Math.Max(0, viewport.Height - padding.Bottom);

        return new global::Mapsui.Manipulations.ScreenPosition(
            right > left ? (left + right) / 2 : viewport.Width / 2,
            bottom > top ? (top + bottom) / 2 : viewport.Height / 2
        );
    }

    /// <summary>The world position <see cref="Focus"/> centers on.</summary>
    internal static MPoint Target(global::Mapsui.Viewport viewport, MapViewportPadding padding)
    {
        return viewport.ScreenToWorld(AvailableCenter(viewport, padding));
    }

    /// <summary>A viewport with its rotation, viewport size, zoom and resolution unchanged, centred
    /// where <paramref name="target"/> belongs within the padded region.</summary>
    /// <remarks>
    /// Mapsui's viewport centre always means the viewport's geometric middle, so padding is
    /// applied as a pan in world space.
    /// </remarks>
    internal static global::Mapsui.Viewport Focus(
        global::Mapsui.Viewport viewport,
        MPoint target,
        MapViewportPadding padding
    )
    {
        var center = Target(viewport, padding);
        var result = viewport;
        result.CenterX = viewport.CenterX + target.X - center.X;
        result.CenterY = viewport.CenterY + target.Y - center.Y;
        return result;
    }
}
