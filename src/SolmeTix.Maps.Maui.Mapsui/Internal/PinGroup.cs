namespace SolmeTix.Maps.Maui.Mapsui.Internal;

/// <summary>A group of pins that are shown together as one cluster.</summary>
internal sealed class PinGroup
{
    public PinGroup(ClusterPoint first)
    {
        // Anchor stays at the first pin, while later members only move Center.
        Anchor = first.Point;
        // Starting with one pin keeps Average in Center from throwing on an empty list.
        Pins = [first];
    }

    /// <summary>The map point where the cluster was formed — the cell key of its grid entry.</summary>
    internal global::Mapsui.MPoint Anchor { get; }

    /// <summary>The pins that collapsed here, in insertion order.</summary>
    internal List<ClusterPoint> Pins { get; }

    /// <summary>The mean position of the cluster's members.</summary>
    internal global::Mapsui.MPoint Center => new(
        Pins.Average(p => p.Point.X),
        Pins.Average(p => p.Point.Y)
    );
}
