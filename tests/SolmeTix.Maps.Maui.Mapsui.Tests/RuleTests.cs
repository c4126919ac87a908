/*
 * Tests the map's rules without a view: how ClusterBuilder groups world points for a pixel radius,
 * a resolution and a zoom, and MapMath's projection, zoom and resolution conversion, and focusing.
 */
using Mapsui;
using SolmeTix.Maps.Core;
using SolmeTix.Maps.Maui.Mapsui.Internal;

namespace SolmeTix.Maps.Maui.Mapsui.Tests;

public class RuleTests
{
    /// <summary>
    /// Pins are named by their x so Groups can read them back, and they differ only in their world
    /// x.
    /// </summary>
    private static ClusterPoint Point(double x, bool canCluster = true) => new(new MapExample.PinFrame($"{x}", 0, 0), new MPoint(x, 0), canCluster);

    private static string[][] Groups(IReadOnlyList<PinGroup> groups) => groups.Select(g => g.Pins.Select(p => p.Frame.ToString()!).ToArray()).ToArray();

    [Fact]
    public void APinJoinsTheFirstGroupWhoseAnchorIsWithinTheDistanceAcrossGridCells()
    {
        // Radius 10 px at 0.1 units a pixel: the distance is 1. 1.1 lies in the next cell but within 1 of 0.9's anchor;
        // 1.95 is within 1 of 1.1 but not of the anchor; 1.45 is within reach of both anchors and joins the first.
        var groups = ClusterBuilder.Build([Point(0.9), Point(1.1), Point(1.95), Point(1.45), Point(1.0, canCluster: false)], true, 10, 0.1, 5, 18);

        // The pin at 1.0 that may not cluster stays alone, although it lies within reach of the
        // first anchor.
        Assert.Equal([["0.9", "1.1", "1.45"], ["1.95"], ["1"]], Groups(groups));
        // With clustering switched off, each of the three pins forms its own group.
        Assert.Equal(3, ClusterBuilder.Build([Point(0.9), Point(1.1), Point(1.45)], false, 10, 0.1, 5, 18).Count);
    }

    [Fact]
    public void FromClusterMinZoomOnOnlyPinsAtOneSpotMerge()
    {
        // At zoom 18 with minimum 18 the 60-unit reach is not used: 0 and 0.0005 count as one
        // spot, while 0.01 does not. At zoom 17.9 all three lie within 60 units and merge.
        Assert.Equal([["0", "0.0005"], ["0.01"]], Groups(ClusterBuilder.Build([Point(0), Point(0.0005), Point(0.01)], true, 60, 1, 18, 18)));
        Assert.Single(ClusterBuilder.Build([Point(0), Point(0.0005), Point(0.01)], true, 60, 1, 17.9, 18));
    }

    [Fact]
    public void ProjectAndUnprojectRoundTripAndResolutionAndZoomAreInverse()
    {
        foreach (var location in new[] { new Location(52.3676, 4.9041), new Location(-33.9, -151.2) })
        {
            var back = MapMath.Unproject(MapMath.Project(location));
            Assert.Equal(location.Latitude, back.Latitude, 9);
            Assert.Equal(location.Longitude, back.Longitude, 9);
        }
        Assert.Equal(MapMath.WorldSize / 2, MapMath.Project(new Location(0, 180)).X, 3);
        Assert.Equal(12.3, MapMath.Zoom(MapMath.Resolution(12.3)), 9);
        Assert.Equal(MapMath.WorldSize / 256, MapMath.Resolution(0), 6);
    }

    [Fact]
    public void FocusPutsTheTargetInTheMiddleOfThePaddedAreaOfARotatedViewport()
    {
        // Center (100, 200), resolution 5, rotation 30, size 800 by 600. Padding of left 100, top
        // 50, right 0 and bottom 150 leaves x 100 to 800 and y 50 to 450, whose middle is (450,
        // 250).
        var viewport = new Viewport(100, 200, 5, 30, 800, 600);
        var padding = new MapViewportPadding(100, 50, 0, 150);
        var focused = MapMath.Focus(viewport, new MPoint(1000, -2000), padding);

        var screen = focused.WorldToScreen(new MPoint(1000, -2000));
        Assert.Equal(450, screen.X, 6);
        Assert.Equal(250, screen.Y, 6);
        // Only the center changes; resolution, rotation and size stay as given.
        Assert.Equal(viewport with { CenterX = focused.CenterX, CenterY = focused.CenterY }, focused);
    }
}
