// The example: a MapView on a page in a window, bound to the app's frame. It does the host's part that MAUI's platform
// does on a device (a handler, Loaded, the control's size, taps, drawing) and writes the drawn map to a PNG file.
using System.Collections.ObjectModel;
using MapExample;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Styles;
using Mapsui.UI.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using SkiaSharp;
using SolmeTix;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui;

// Exits with code 2 unless there is exactly one argument, the output path.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/MapExample -- OUTPUT.png");
    return 2;
}

// Must run before FrameBinder.Bind below, which throws InvalidOperationException when no
// registered controller matches a MapView and a MapFrame.
MauiApp.CreateBuilder().UseSolmeTixMapsui();
FrameBinder.RegisterModule(new MauiMapsuiModule());
Application.Current = new Application();

var icon = ExampleDrawing.Dot();
// The template builds a new MapPin on each call, and every one of them shares the single icon
// instance.
var mapView = new MapView { Source = new ExampleSource(), ItemTemplate = new DataTemplate(() => new MapPin { Image = icon }) };
_ = new Window(new ContentPage { Content = mapView });

var frame = new MapFrame
{
    Center = new Location(52.3676, 4.9041),
    ZoomLevel = 12,
    IsClusteringEnabled = true,
    ClusterRadius = 60,
    ClusterMinZoom = 18,
    DataSource = new ObservableCollection<PinFrame>
    {
        new("Centre 1", 52.3676, 4.9041), new("Centre 2", 52.3680, 4.9046), new("Centre 3", 52.3672, 4.9047),
        new("West", 52.3676, 4.8300), new("East", 52.3676, 4.9800),
    },
};
FrameBinder.Bind(mapView, frame);
mapView.Handler = new object();
mapView.SendLoaded();
// The cast throws unless the content is a Grid, and Single throws unless that Grid holds exactly
// one MapControl.
var control = ((Grid)mapView.Content!).Children.OfType<MapControl>().Single();
// Sets the navigator's viewport width and height, which raises ViewportChanged only if the size
// differs from before.
control.SetSize(800, 600);

Console.WriteLine($"Center {frame.Center.Text()}; ZoomLevel {frame.ZoomLevel}; ViewPort {frame.ViewPort.TopLeft.Text()} to {frame.ViewPort.BottomRight.Text()}");
// Layers enumerate in ascending group order, so Last gives the memory layer drawn on top. Cast
// throws if any of its features is not a PointFeature.
var features = control.Map.Layers.OfType<MemoryLayer>().Last().Features.Cast<PointFeature>().ToList();
foreach (var feature in features)
    Console.WriteLine(feature.Data is PinFrame pin ? $"pin {pin}" : $"cluster of {feature.Styles.OfType<LabelStyle>().Single().Text}");

var viewport = control.Map.Navigator.Viewport;
// Taps the pin's own screen point. The distance is then 0, which lies within half the symbol size:
// 16 pixels for a default 32-pixel symbol. First throws if every feature is a cluster.
control.Tap(viewport.WorldToScreen(features.First(f => f.Data is PinFrame).Point), GestureType.SingleTap);
control.Tap(new ScreenPosition(10, 10), GestureType.SingleTap);

using var bitmap = new SKBitmap(800, 600);
using (var canvas = new SKCanvas(bitmap))
{
    // MapRenderer draws only styles that have a registered renderer, so everything else stays
    // white.
    canvas.Clear(SKColors.White);
    control.Render(canvas);
}
// File.Create replaces any existing file at the path.
using (var file = File.Create(args[0]))
    bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
Console.WriteLine($"Drew the map to {args[0]}");
return 0;
