/*
 * Holds one pin's frame, its map point, and whether clustering may merge it into a group.
 */
namespace SolmeTix.Maps.Maui.Mapsui.Internal;

internal sealed record ClusterPoint(SolmeTix.Maps.Core.IMapPinFrame Frame, global::Mapsui.MPoint Point, bool CanCluster);
