using System.Collections;
using System.ComponentModel;

namespace SolmeTix.Maps.Core;

/// <summary>A presenter's map: what it shows, where its camera stands, and the taps it receives.</summary>
public interface IMapFrame : INotifyPropertyChanged
{
    /// <summary>The pins: the <see cref="IMapPinFrame"/> items of the sequence.</summary>
    IEnumerable? DataSource { get; }
    Location Center { get; set; }
    int ZoomLevel { get; set; }
    LocationRect ViewPort { get; set; }
    double HeightToWidthAspect { get; set; }
    UserTrackingMode UserTrackingMode { get; }

    void MapClick(Location location);
    void MapLongClick(Location location);
    void MapPinClick(IMapPinFrame pin);
    void MapPinLongClick(IMapPinFrame pin);
}

/// <summary>A map frame that also pads the viewport, clusters its pins and moves the camera on request.</summary>
public interface IMapInteractionFrame : IMapFrame
{
    MapViewportPadding ViewportPadding { get; }
    bool IsClusteringEnabled { get; }
    /// <summary>The cluster radius in pixels.</summary>
    double ClusterRadius { get; }
    /// <summary>The zoom level from which pins no longer cluster but at one spot.</summary>
    int ClusterMinZoom { get; }

    event EventHandler<MapCameraRequestEventArgs>? CameraRequested;

    /// <summary>A tap on a cluster; returns true when handled, else the map zooms in to it.</summary>
    bool MapClusterClick(IReadOnlyList<IMapPinFrame> pins);
}

public interface IMapPinFrame : INotifyPropertyChanged
{
    Location Location { get; }
}

public interface IClusterableMapPinFrame : IMapPinFrame
{
    bool IsClusteringEnabled { get; }
}
