/*
 * Internal contracts between map code and a Mapsui surface: the surface supplies the map, action
 * dispatching, pin visuals and cluster styles, and each pin visual exposes an updatable point
 * feature.
 */
using System;
using System.Collections.Generic;
using SolmeTix.Maps.Core;
using Mapsui;
using Mapsui.Styles;

namespace SolmeTix.Maps.Maui.Mapsui.Internal;

internal interface IMapSurface
{
    global::Mapsui.Map Map { get; }

    void Dispatch(Action action);

    IPinVisual CreatePin(IMapPinFrame frame, Action changed);

    IEnumerable<IStyle> ClusterStyles(int count);

    void SetPadding(MapViewportPadding padding);
}

internal interface IPinVisual : IDisposable
{
    global::Mapsui.Layers.PointFeature Feature { get; }

    bool CanCluster { get; }

    void Update();
}
