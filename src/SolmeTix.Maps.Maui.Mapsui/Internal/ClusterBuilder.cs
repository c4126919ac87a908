namespace SolmeTix.Maps.Maui.Mapsui.Internal;

/// <summary>Groups map pins into clusters.</summary>
/// <remarks>
/// The grid key is the anchor of a group — the map point where the cluster was created, not
/// every member individually — and the first group in the surrounding cells whose anchor lies
/// within the cluster distance takes the pin, while the cluster's centre is its member mean.
/// </remarks>
internal static class ClusterBuilder
{
    /// <summary>Groups pins into clusters.</summary>
    /// <param name="enabled">Whether the map clusters; if not, every pin is its own group.</param>
    /// <param name="zoom">The current zoom level.</param>
    internal static IReadOnlyList<PinGroup> Build(
        IEnumerable<ClusterPoint> pins,
        bool enabled,
        double radius,
        double resolution,
        double zoom,
        int clusterMinZoom
    )
    {
        var result = new List<PinGroup>();
        var grid = new Dictionary<(long X, long Y), List<PinGroup>>();

        // Below the cluster threshold a cell spans the cluster radius in map units; from the
        // threshold on, cells are so small that only pins at practically the same spot merge.
        var distance = zoom < clusterMinZoom ? radius * resolution : 0.001;

        foreach (var pin in pins)
        {
            // Pins kept apart are never added to the grid, so no later pin can join them.
            if (!enabled || !pin.CanCluster)
            {
                result.Add(new PinGroup(pin));
                continue;
            }

            // Cells are one distance wide, so any anchor within distance lies in this cell or one
            // of its eight neighbours; with distance 10, X = 25 falls in column 2.
            var key = (
                (long)Math.Floor(pin.Point.X / distance),
                (long)Math.Floor(pin.Point.Y / distance)
            );

            PinGroup? group = null;
            // The search stops at the first match in fixed order, so a pin joins the first
            // qualifying group, not necessarily the nearest.
            for (var i = -1; i <= 1 && group == null; i++)
                for (var j = -1; j <= 1 && group == null; j++)
                {
                    if (!grid.TryGetValue((key.Item1 + i, key.Item2 + j), out var neighbours))
                        continue;

                    // Squared distances avoid a square root, and a pin exactly at the distance
                    // still joins.
                    group = neighbours.FirstOrDefault(g =>
                        Math.Pow(g.Anchor.X - pin.Point.X, 2) + Math.Pow(g.Anchor.Y - pin.Point.Y, 2)
                        <= distance * distance
                    );
                }

            if (group != null)
            {
                group.Pins.Add(pin);
                continue;
            }

            var created = new PinGroup(pin);
            result.Add(created);
            if (!grid.TryGetValue(key, out var cell))
                grid[key] = cell = [];
            cell.Add(created);
        }

        return result;
    }
}
