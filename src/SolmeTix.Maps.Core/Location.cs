namespace SolmeTix.Maps.Core;

/// <summary>A geographic position in degrees; <c>default</c> is undefined.</summary>
public readonly record struct Location(double Latitude, double Longitude)
{
    private readonly bool _defined = true;

    public bool Undefined => !_defined;
}

public readonly record struct LocationRect(Location TopLeft, Location BottomRight);

/// <summary>Pixels at each edge of the map that other views cover.</summary>
public readonly record struct MapViewportPadding(double Left, double Top, double Right, double Bottom);

public enum UserTrackingMode { None, Follow }

public enum MapCameraRequestKind { Move, Zoom }

/// <summary>Asks the map to move to <see cref="Location"/> or to zoom by <see cref="ZoomDelta"/> levels.</summary>
public sealed class MapCameraRequestEventArgs(MapCameraRequestKind kind, Location location = default, double zoomDelta = 0) : EventArgs
{
    public MapCameraRequestKind Kind { get; } = kind;
    public Location Location { get; } = location;
    public double ZoomDelta { get; } = zoomDelta;
}
