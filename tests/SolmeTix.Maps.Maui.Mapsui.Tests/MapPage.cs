/*
 * Builds a complete map page for the tests: an Application, an observable pin collection used as a
 * MapFrame's data source, and a MapView whose template makes one MapPin per pin, all hosted in a
 * Window. Start binds the view to the frame, then Show does the host's part. The remaining members
 * read back or tap the running Mapsui control, its viewport and its pin features, so they only
 * work once the map is running.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using MapExample;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.UI.Maui;
using Microsoft.Maui.Controls;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui.Internal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeTix.Maps.Maui.Mapsui.Tests;

/// <summary>An app's map page, joined as the example joins it, with the host's part done by the test.</summary>
internal sealed class MapPage
{
    public static readonly MapIcon Icon = ExampleDrawing.Dot();

    /// <summary>
    /// Runs when the test assembly loads, so the module is registered with FrameBinder before any
    /// test binds a view.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterModule() => FrameBinder.RegisterModule(new MauiMapsuiModule());

    public MapPage(params PinFrame[] pins)
    {
        // Writes the process-wide Application.Current; since the assembly's tests run one at a
        // time, pages never overwrite each other's application.
        Application.Current = App;
        Pins = new(pins);
        Frame = new MapFrame { Center = new Location(0, 0), ZoomLevel = 10, IsClusteringEnabled = true, DataSource = Pins };
        View = new MapView { Source = new ExampleSource(), ItemTemplate = new DataTemplate(() => new MapPin { Image = Icon }) };
        Window = new Window(new ContentPage { Content = View });
    }

    public Application App { get; } = new();
    public ObservableCollection<PinFrame> Pins { get; }
    public MapFrame Frame { get; }
    public MapView View { get; }
    public Window Window { get; }
    public Grid Layout => (Grid)View.Content!;
    /// <summary>
    /// Single throws unless the layout holds exactly one MapControl, which is only the case while
    /// the map is running.
    /// </summary>
    public MapControl Control => Layout.Children.OfType<MapControl>().Single();
    public Viewport Viewport => Control.Map.Navigator.Viewport;
    public IEnumerable<string> LayerNames => Control.Map.Layers.Select(l => l.Name);

    /// <summary>
    /// Read again on every call, so it shows the pin layer as it is after each change.
    /// </summary>
    public List<PointFeature> Features =>
        Control.Map.Layers.OfType<MemoryLayer>().Single(l => l.Name == "SolmeTix pins").Features.Cast<PointFeature>().ToList();

    public MapPage Start()
    {
        FrameBinder.Bind(View, Frame);
        return Show();
    }

    /// <summary>The host's part: a handler, Loaded, and the control's size.</summary>
    public MapPage Show()
    {
        View.Handler = new object();
        View.SendLoaded();
        Control.SetSize(800, 600);
        return this;
    }

    public PointFeature Feature(PinFrame pin) => Features.Single(f => f.Data == pin);
    public ScreenPosition ScreenOf(Location location) => Viewport.WorldToScreen(MapMath.Project(location));
    public void Tap(ScreenPosition position, GestureType gesture = GestureType.SingleTap) => Control.Tap(position, gesture);
    public void Tap(PointFeature feature, GestureType gesture = GestureType.SingleTap) => Tap(Viewport.WorldToScreen(feature.Point), gesture);
}
