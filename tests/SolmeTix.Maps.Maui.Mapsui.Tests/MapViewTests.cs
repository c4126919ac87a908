/*
 * Tests the MAUI map view end to end through MapPage. Each test binds a view to a MapFrame with
 * FrameBinder, lets the page do the host's part, then checks the running Mapsui control. The
 * checks cover how frame properties and camera requests drive the viewport and are written back,
 * and how pins, templates, icons and clusters become features. They also cover how taps reach the
 * frame, and how theme, gesture switches, lifecycle, dispose and user tracking act on the map.
 */
using MapExample;
using Mapsui;
using Mapsui.Manipulations;
using Mapsui.Styles;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui.Internal;

namespace SolmeTix.Maps.Maui.Mapsui.Tests;

public class MapViewTests
{
    /// <summary>
    /// Three pins 0.0001 degrees apart, close enough to form one cluster at the page's zoom 10 but
    /// kept apart from the cluster minimum zoom on.
    /// </summary>
    private static PinFrame[] NearPins() => [new("a", 0, 0), new("b", 0.0001, 0), new("c", 0, 0.0001)];

    private static MapCameraRequestEventArgs MoveTo(double latitude, double longitude) => new(MapCameraRequestKind.Move, new Location(latitude, longitude));

    /// <summary>
    /// Locations are compared to six decimals, since the camera passes them through projection and
    /// back.
    /// </summary>
    private static void Near(Location expected, Location actual)
    {
        Assert.Equal(expected.Latitude, actual.Latitude, 6);
        Assert.Equal(expected.Longitude, actual.Longitude, 6);
    }

    private static void At(double x, double y, ScreenPosition position)
    {
        Assert.Equal(x, position.X, 3);
        Assert.Equal(y, position.Y, 3);
    }

    [Fact]
    public void BindStartsTheMapForTheFrameAndUnbindStopsIt()
    {
        // The control is kept before Unbind because page.Control would throw once the layout is
        // empty.
        var page = new MapPage(new PinFrame("a", 0.1, 0.2)).Start();
        var control = page.Control;
        Assert.Equal(MapMath.Project(new Location(0.1, 0.2)), page.Feature(page.Pins[0]).Point);

        FrameBinder.Unbind(page.View);
        Assert.Empty(page.Layout.Children);
        Assert.Empty(control.Map.Layers);
    }

    [Fact]
    public void BindingABoundViewAgainUnbindsItFromItsFirstFrame()
    {
        var pin = new MapPin();
        PinFrame first = new("first", 1, 1), second = new("second", 2, 2);
        // Binding the pin again moves it to the second frame: changes on the first no longer reach
        // it, changes on the second do.
        FrameBinder.Bind(pin, first);
        FrameBinder.Bind(pin, second);
        first.Location = new Location(3, 3);
        Assert.Equal(new Location(2, 2), pin.Location);
        second.Location = new Location(4, 4);
        Assert.Equal(new Location(4, 4), pin.Location);
        // A Label bound to a PinFrame is refused.
        Assert.Throws<InvalidOperationException>(() => FrameBinder.Bind(new Label(), first));
    }

    [Fact]
    public void TheMapOpensAtTheFramesCenterWithinItsPaddingAndWritesTheCameraBack()
    {
        var page = new MapPage();
        page.Frame.Center = new Location(10, 20);
        page.Frame.ZoomLevel = 12;
        // The padding reads left, top, right, bottom: on the 800 by 600 control it leaves x 100 to
        // 800 and y 0 to 400, whose middle is (450, 200).
        page.Frame.ViewportPadding = new MapViewportPadding(100, 0, 0, 200);
        page.Start();

        At(450, 200, page.ScreenOf(new Location(10, 20)));
        Assert.Equal(12, MapMath.Zoom(page.Viewport.Resolution), 6);
        Near(new Location(10, 20), page.Frame.Center);
        Assert.Equal(12, page.Frame.ZoomLevel);
        Assert.Equal(0.75, page.Frame.HeightToWidthAspect);
        // ViewPort reports the corners of the whole control, not just the padded area.
        Near(MapMath.Unproject(page.Viewport.ScreenToWorld(0, 0)), page.Frame.ViewPort.TopLeft);
        Near(MapMath.Unproject(page.Viewport.ScreenToWorld(800, 600)), page.Frame.ViewPort.BottomRight);
    }

    [Fact]
    public void AFrameWithOnlyAViewPortOpensFittedToIt()
    {
        var page = new MapPage();
        // With Center cleared to default only the ViewPort is left, and the map opens fitted to
        // it.
        page.Frame.Center = default;
        page.Frame.ViewPort = new LocationRect(new Location(1, -2), new Location(-1, 2));
        page.Start();

        At(400, 300, page.ScreenOf(new Location(0, 0)));
        // Longitudes -2 and 2 lie 800 pixels apart, so the four degrees fill the control's width.
        Assert.Equal(800, page.ScreenOf(new Location(-1, 2)).X - page.ScreenOf(new Location(1, -2)).X, 3);
        Near(new Location(0, 0), page.Frame.Center);
    }

    [Fact]
    public void SettingTheFramesCenterZoomOrViewPortMovesTheCamera()
    {
        var page = new MapPage().Start();
        page.Frame.Center = new Location(5, 6);
        At(400, 300, page.ScreenOf(new Location(5, 6)));

        page.Frame.ZoomLevel = 14;
        Assert.Equal(14, MapMath.Zoom(page.Viewport.Resolution), 6);
        At(400, 300, page.ScreenOf(new Location(5, 6)));

        page.Frame.ViewPort = new LocationRect(new Location(1, -2), new Location(-1, 2));
        At(400, 300, page.ScreenOf(new Location(0, 0)));
        Assert.Equal(800, page.ScreenOf(new Location(-1, 2)).X - page.ScreenOf(new Location(1, -2)).X, 3);
    }

    [Fact]
    public void CameraRequestsMoveAndZoomAndOneRaisedBeforeTheMapStartedIsAppliedOnceItHasASize()
    {
        var page = new MapPage();
        FrameBinder.Bind(page.View, page.Frame);
        // Raised while the control has no size yet; Show gives it 800 by 600, and the move is
        // applied then.
        page.Frame.RequestCamera(MoveTo(3, 4));
        page.Show();
        At(400, 300, page.ScreenOf(new Location(3, 4)));

        // A zoom delta of 2 from the frame's zoom 10 gives 12.
        page.Frame.RequestCamera(new MapCameraRequestEventArgs(MapCameraRequestKind.Zoom, zoomDelta: 2));
        Assert.Equal(12, MapMath.Zoom(page.Viewport.Resolution), 6);
        page.Frame.RequestCamera(MoveTo(-3, -4));
        At(400, 300, page.ScreenOf(new Location(-3, -4)));
    }

    [Fact]
    public void PinsFollowTheDataSourceAndTheirLocationsAndInvalidOnesAreLeftOut()
    {
        PinFrame a = new("a", 0.1, 0.1), b = new("b", -0.1, -0.1);
        // Latitude 91 is outside the valid range, so that pin gets no feature.
        var page = new MapPage(a, new PinFrame("nowhere", 91, 0)).Start();
        Assert.Equal([a], page.Features.Select(f => f.Data));

        page.Pins.Add(b);
        Assert.Equal(MapMath.Project(b.Location), page.Feature(b).Point);
        page.Pins.Remove(a);
        Assert.Equal([b], page.Features.Select(f => f.Data));
        b.Location = new Location(0.2, 0.3);
        Assert.Equal(MapMath.Project(new Location(0.2, 0.3)), page.Feature(b).Point);
        // Replacing the DataSource with a plain array swaps the whole pin set.
        page.Frame.DataSource = new[] { a };
        Assert.Equal([a], page.Features.Select(f => f.Data));
    }

    /// <summary>
    /// Makes pins whose item prints as "big" twice the size; a PinFrame prints as its name.
    /// </summary>
    private sealed class BigPinSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, BindableObject container) =>
            new(() => new MapPin { Scale = item.ToString() == "big" ? 2 : 1 });
    }

    [Fact]
    public void ATemplateSelectorMakesEachPinsViewAndATemplateThatMakesNoMapPinThrows()
    {
        var page = new MapPage(new PinFrame("small", 0.1, 0.1), new PinFrame("big", -0.1, -0.1));
        page.View.ItemTemplate = new BigPinSelector();
        page.Start();
        Assert.Equal(1, ((SymbolStyle)page.Feature(page.Pins[0]).Styles.Single()).SymbolScale);
        Assert.Equal(2, ((SymbolStyle)page.Feature(page.Pins[1]).Styles.Single()).SymbolScale);

        // A template whose view is not a MapPin is refused as soon as it is assigned to the
        // running view.
        Assert.Throws<InvalidOperationException>(() => page.View.ItemTemplate = new DataTemplate(() => new Label()));
    }

    [Fact]
    public void PinsThatShareAnIconShareOneDecodedImageDrawnAtTheirPositions()
    {
        var page = new MapPage(new PinFrame("a", 0.1, 0.1), new PinFrame("b", -0.1, -0.1)).Start();
        // Both pins use MapPage.Icon, so their styles hold the same image object.
        var images = page.Features.Select(f => ((PinImageStyle)f.Styles.Single()).Image).ToList();
        Assert.Same(images[0], images[1]);

        // Renders the control onto a white 800 by 600 bitmap to read the icon's pixels at the
        // pin's screen position.
        using var bitmap = new SKBitmap(800, 600);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            page.Control.Render(canvas);
        }
        var pin = page.ScreenOf(new Location(0.1, 0.1));
        Assert.Equal(SKColors.Red, bitmap.GetPixel((int)pin.X, (int)pin.Y));
        // The icon is red at the pin's center and does not reach 13 pixels to its right.
        Assert.Equal(SKColors.White, bitmap.GetPixel((int)pin.X + 13, (int)pin.Y));
    }

    [Fact]
    public void TheIconCacheRefusesTooManyIconsTooLargeIconsAndBytesThatAreNoImage()
    {
        using var cache = new PinImageCache();
        // 128 acquisitions succeed and the 129th throws, even though every icon carries the same
        // bytes.
        for (var i = 0; i < 128; i++)
            cache.Acquire(new MapIcon(MapPage.Icon.Bytes));
        Assert.Throws<InvalidOperationException>(() => cache.Acquire(new MapIcon(MapPage.Icon.Bytes)));

        using var other = new PinImageCache();
        // The icon from Dot(1025) is refused as too large, and three bytes that form no image
        // raise ArgumentException.
        Assert.Throws<InvalidOperationException>(() => other.Acquire(ExampleDrawing.Dot(1025)));
        Assert.Throws<ArgumentException>(() => other.Acquire(new MapIcon([1, 2, 3])));
    }

    [Fact]
    public void NearPinsMakeOneClusterWithItsCountAndStyle()
    {
        var page = new MapPage(NearPins()).Start();
        // The three near pins give one feature: a filled symbol first and a label with the count
        // last.
        var cluster = Assert.Single(page.Features);
        Assert.Equal(new Brush(new Color(40, 100, 210, 255)), Assert.IsType<SymbolStyle>(cluster.Styles.First()).Fill);
        var label = Assert.IsType<LabelStyle>(cluster.Styles.Last());
        Assert.Equal("3", label.Text);
        Assert.Equal(Color.White, label.ForeColor);

        var custom = new SymbolStyle();
        // The factory receives the cluster's count; its styles replace the default ones once
        // RefreshClusterStyle runs.
        page.View.ClusterStyleFactory = count => [custom];
        page.View.RefreshClusterStyle();
        Assert.Same(custom, page.Features.Single().Styles.First());
    }

    [Fact]
    public void ClusteringOffANonClusterablePinAndZoomFromClusterMinZoomOnKeepPinsApart()
    {
        var page = new MapPage(NearPins()).Start();
        // Pin a no longer clusters, so it stands alone beside the cluster of b and c.
        page.Pins[0].IsClusteringEnabled = false;
        Assert.Equal(2, page.Features.Count);
        page.Frame.IsClusteringEnabled = false;
        Assert.Equal(3, page.Features.Count);

        page.Frame.IsClusteringEnabled = true;
        page.Pins[0].IsClusteringEnabled = true;
        Assert.Single(page.Features);
        // At zoom 18, from the cluster minimum zoom on, only pins at one spot merge, and these
        // three are 0.0001 degrees apart.
        page.Frame.ZoomLevel = 18;
        Assert.Equal(3, page.Features.Count);
    }

    [Fact]
    public void TapsAndLongPressesOnAPinAndOnTheEmptyMapReachTheFrame()
    {
        var page = new MapPage(new PinFrame("a", 0.1, 0.1)).Start();
        page.Tap(page.Feature(page.Pins[0]));
        Assert.Equal("MapPinClick a", page.Frame.LastCall);
        page.Tap(page.Feature(page.Pins[0]), GestureType.LongPress);
        Assert.Equal("MapPinLongClick a", page.Frame.LastCall);

        page.Tap(page.ScreenOf(new Location(-0.1, -0.2)));
        // Taps away from any pin report the tapped location, printed to five decimals.
        Assert.Equal("MapClick -0.10000, -0.20000", page.Frame.LastCall);
        page.Tap(page.ScreenOf(new Location(-0.1, -0.2)), GestureType.LongPress);
        Assert.Equal("MapLongClick -0.10000, -0.20000", page.Frame.LastCall);
    }

    [Fact]
    public void ATapOnAClusterGoesToTheFrameThenZoomsInToItOrSpreadsPinsAtOneSpot()
    {
        var page = new MapPage(NearPins()).Start();
        var resolution = page.Viewport.Resolution;
        // While the frame handles cluster clicks, the tap reaches it with all three pins and the
        // camera stays put.
        page.Frame.HandlesClusterClick = true;
        page.Tap(page.Features.Single());
        Assert.Equal("MapClusterClick a, b, c", page.Frame.LastCall);
        Assert.Equal(resolution, page.Viewport.Resolution);
        page.Frame.HandlesClusterClick = false;
        page.Tap(page.Features.Single());
        // Otherwise the tap zooms in one level, halving the resolution.
        Assert.Equal(resolution / 2, page.Viewport.Resolution, 9);

        var spot = new MapPage(new PinFrame("x", 0, 0), new PinFrame("y", 0, 0)).Start();
        // The tap spreads two pins at one spot into two separate features, and the second one then
        // answers as pin y.
        spot.Tap(spot.Features.Single());
        Assert.Equal(2, spot.Features.Count);
        spot.Tap(spot.Features[1]);
        Assert.Equal("MapPinClick y", spot.Frame.LastCall);
    }

    [Fact]
    public void TheSourcesLayersLieUnderThePinsBoundTheZoomAndShowTheirAttribution()
    {
        var page = new MapPage();
        page.View.Source = new ExampleSource(minZoom: 5, maxZoom: 15);
        page.Start();
        Assert.Equal(["Light", "SolmeTix pins"], page.LayerNames);
        // Zoom 19 is held at the source's maximum 15, and zoom 2 at its minimum 5.
        page.Frame.ZoomLevel = 19;
        Assert.Equal(15, MapMath.Zoom(page.Viewport.Resolution), 6);
        page.Frame.ZoomLevel = 2;
        Assert.Equal(5, MapMath.Zoom(page.Viewport.Resolution), 6);

        // The attribution is the layout's second child: a stack holding one label with a single
        // gesture recognizer.
        var label = Assert.IsType<Label>(Assert.Single(((VerticalStackLayout)page.Layout.Children[1]).Children));
        Assert.Equal("© Example map data", label.Text);
        Assert.Single(label.GestureRecognizers);
    }

    [Fact]
    public void TheThemeFollowsTheApplicationUnlessToldNotTo()
    {
        var page = new MapPage().Start();
        // Switching the app to dark swaps the source layer to Dark while the view follows the
        // app's theme.
        page.App.UserAppTheme = AppTheme.Dark;
        Assert.Equal(["Dark", "SolmeTix pins"], page.LayerNames);

        // With following off, the explicit Light theme holds despite the dark app.
        page.View.FollowApplicationTheme = false;
        page.View.Theme = MapTheme.Light;
        page.App.UserAppTheme = AppTheme.Dark;
        Assert.Equal(["Light", "SolmeTix pins"], page.LayerNames);
    }

    [Fact]
    public void GestureSwitchesLockTheNavigator()
    {
        var page = new MapPage().Start();
        var navigator = page.Control.Map.Navigator;
        Assert.False(navigator.PanLock || navigator.ZoomLock || navigator.RotationLock);
        page.View.IsScrollEnabled = false;
        page.View.IsZoomEnabled = false;
        page.View.IsRotationEnabled = false;
        Assert.True(navigator.PanLock && navigator.ZoomLock && navigator.RotationLock);
    }

    [Fact]
    public void StoppingOrUnloadingAndComingBackKeepsTheCamera()
    {
        var page = new MapPage().Start();
        // A zoom delta of 0.4 leaves a fractional zoom that the restored Viewport must match
        // exactly.
        page.Frame.RequestCamera(new MapCameraRequestEventArgs(MapCameraRequestKind.Zoom, zoomDelta: 0.4));
        var camera = page.Viewport;

        // Stopping the window removes the control; after resuming, it shows the saved camera once
        // it is sized again.
        page.Window.SendStopped();
        Assert.Empty(page.Layout.Children);
        page.Window.SendResumed();
        page.Control.SetSize(800, 600);
        Assert.Equal(camera, page.Viewport);

        page.View.SendUnloaded();
        Assert.Empty(page.Layout.Children);
        page.View.SendLoaded();
        page.Control.SetSize(800, 600);
        Assert.Equal(camera, page.Viewport);
    }

    [Fact]
    public void DisposeStopsTheMapAndUnsubscribes()
    {
        var page = new MapPage().Start();
        page.View.Dispose();
        // After Dispose, neither Loaded nor Resumed brings the map back, and binding the view
        // again throws.
        Assert.Empty(page.Layout.Children);
        page.View.SendLoaded();
        page.Window.SendResumed();
        Assert.Empty(page.Layout.Children);
        Assert.Throws<ObjectDisposedException>(() => FrameBinder.Bind(page.View, page.Frame));
    }

    [Fact]
    public void UserTrackingIsRefusedAtStartAndOnALaterChange()
    {
        var page = new MapPage();
        page.Frame.UserTrackingMode = UserTrackingMode.Follow;
        FrameBinder.Bind(page.View, page.Frame);
        page.View.Handler = new object();
        // With Follow set before start, Loaded throws and no control is added.
        Assert.Throws<NotSupportedException>(page.View.SendLoaded);
        Assert.Empty(page.Layout.Children);

        var later = new MapPage().Start();
        // On a running map, switching to Follow throws in the setter.
        Assert.Throws<NotSupportedException>(() => later.Frame.UserTrackingMode = UserTrackingMode.Follow);
    }
}
