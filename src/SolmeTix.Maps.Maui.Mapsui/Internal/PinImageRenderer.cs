/*
 * Skia renderer for PinImageStyle that draws the style's image at each coordinate of a feature and
 * reports the scaled image size used for feature sizing.
 */
using System;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Rendering;
using Mapsui.Rendering.Skia;
using Mapsui.Rendering.Skia.SkiaStyles;
using Mapsui.Styles;
using SkiaSharp;

namespace SolmeTix.Maps.Maui.Mapsui.Internal;

internal sealed class PinImageRenderer : ISkiaStyleRenderer, IFeatureSize
{
    public bool Draw(
        SKCanvas canvas,
        Viewport viewport,
        ILayer layer,
        IFeature feature,
        IStyle style,
        RenderService renderService,
        long iteration)
    {
        // Any style other than PinImageStyle makes this cast throw InvalidCastException.
        var pin = (PinImageStyle)style;
        feature.CoordinateVisitor((x, y, _) =>
        {
            // Layer and style opacity multiply, so a 0.5 layer with a 0.8 style draws at 0.4.
            PointStyleRenderer.DrawPointStyle(
                canvas,
                viewport,
                x,
                y,
                pin,
                renderService,
                (float)(layer.Opacity * pin.Opacity),
                (target, _, _, opacity) => ImageStyleRenderer.DrawSKImage(target, pin.Image, opacity));
        });
        return true;
    }

    public bool NeedsFeature => false;

    public double FeatureSize(IStyle style, RenderService renderService, IFeature feature)
    {
        var pin = (PinImageStyle)style;
        // The size is the larger image side times SymbolScale, so a 40x24 image at scale 1.5 gives
        // 60.
        return Math.Max(pin.Image.Width, pin.Image.Height) * pin.SymbolScale;
    }
}
