/*
 * Registers SkiaSharp on the MAUI app builder, which the Mapsui control draws through, and returns
 * the builder for chaining.
 */
using SolmeTix.Maps.Maui.Mapsui;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace SolmeTix.Maps.Maui.Mapsui
{
    public static class MauiMapsuiExtensions
    {
        public static global::Microsoft.Maui.Hosting.MauiAppBuilder UseSolmeTixMapsui(this global::Microsoft.Maui.Hosting.MauiAppBuilder builder) =>
            builder.UseSkiaSharp();
    }
}
