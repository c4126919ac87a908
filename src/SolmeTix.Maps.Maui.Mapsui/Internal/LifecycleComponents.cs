/*
 * Connects a pin-bearing map frame to a Mapsui map. PinCollection follows the frame's data source
 * and reports pins added, removed, changed or reset. PinImageCache decodes icon bytes into shared,
 * reference-counted images within fixed limits. MapSession owns a memory layer. Its Rebuild groups
 * pin visuals into clusters and features, and its camera methods drive the navigator and write the
 * result back into the frame. Event-driven work is routed through the surface dispatcher and
 * skipped after disposal. SyncFrame sets `_updatingFrame` so the frame's own property events do
 * not echo back into camera moves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.Specialized;
using SolmeTix.Maps.Core;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Styles;
using Mapsui.UI.Maui;
using SkiaSharp;

namespace SolmeTix.Maps.Maui.Mapsui.Internal;

internal sealed class PinCollection : IDisposable
{
    private readonly Action<Action> _dispatch;
    private readonly Action<IMapPinFrame> _added;
    private readonly Action<IMapPinFrame> _removed;
    private readonly Action<IMapPinFrame> _changed;
    private readonly Action _reset;
    /// <summary>
    /// Uses reference equality, so two distinct pin objects that compare equal by value are still
    /// tracked separately.
    /// </summary>
    private readonly HashSet<IMapPinFrame> _pins = new(ReferenceEqualityComparer.Instance);
    private IEnumerable? _source;
    /// <summary>
    /// Bumped by SetSource and Dispose. Queued work captured under an older value is dropped, so
    /// events from a replaced source never reach the callbacks.
    /// </summary>
    private int _generation;
    private bool _disposed;

    internal PinCollection(Action<Action> dispatch, Action<IMapPinFrame> added, Action<IMapPinFrame> removed, Action<IMapPinFrame> changed, Action reset) { _dispatch = dispatch; _added = added; _removed = removed; _changed = changed; _reset = reset; }
    /// <summary>
    /// The old source is unsubscribed before the swap. Reconcile then runs synchronously here; only
    /// later change notifications are queued.
    /// </summary>
    internal void SetSource(IEnumerable? source) { ObjectDisposedException.ThrowIf(_disposed, this); if (_source is INotifyCollectionChanged oldSource) oldSource.CollectionChanged -= CollectionChanged; _generation++; _source = source; if (_source is INotifyCollectionChanged newSource) newSource.CollectionChanged += CollectionChanged; Reconcile(); }
    private void Reconcile()
    {
        // Items that are not pins are ignored. A null source gives an empty set, which removes
        // every tracked pin.
        var current = (_source?.Cast<object>().OfType<IMapPinFrame>() ?? []).ToHashSet<IMapPinFrame>(ReferenceEqualityComparer.Instance);
        // The removals are copied to an array first because `_pins` is modified inside the loop.
        foreach (var pin in _pins.Where(p => !current.Contains(p)).ToArray()) { pin.PropertyChanged -= PinChanged; _pins.Remove(pin); _removed(pin); }
        // `Add` returns false for pins already tracked, so they are not resubscribed. Duplicates
        // in the source collapse to one entry.
        foreach (var pin in current) if (_pins.Add(pin)) { pin.PropertyChanged += PinChanged; _added(pin); }
        // Reset fires after every reconcile, even when nothing was added or removed.
        _reset();
    }
    private void Queue(Action action) { var generation = _generation; _dispatch(() => { if (!_disposed && generation == _generation) action(); }); }
    /// <summary>
    /// Every collection change, whatever its action, triggers a full reconcile rather than applying
    /// the delta.
    /// </summary>
    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Queue(Reconcile);
    /// <summary>
    /// A pin removed between the event and the dispatched callback is skipped by the `Contains`
    /// check.
    /// </summary>
    private void PinChanged(object? sender, PropertyChangedEventArgs e) { if (sender is not IMapPinFrame pin) return; Queue(() => { if (_pins.Contains(pin)) _changed(pin); }); }
    /// <summary>
    /// Each remaining pin is reported as removed so the owner can release its visuals. Reset is not
    /// raised here.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; _generation++; if (_source is INotifyCollectionChanged source) source.CollectionChanged -= CollectionChanged; foreach (var pin in _pins) { pin.PropertyChanged -= PinChanged; _removed(pin); } _pins.Clear(); _source = null; }
}

internal sealed class PinImageCache : IDisposable
{
    /// <summary>
    /// Keyed by MapIcon reference, so sharing one MapIcon instance shares one decoded image. Every
    /// Acquire must be balanced by a Release.
    /// </summary>
    private readonly Dictionary<MapIcon, Entry> _entries = new(ReferenceEqualityComparer.Instance);
    private long _bytes;

    internal SKImage Acquire(MapIcon icon)
    {
        // A cached icon only gains a user. The count limit and byte budget are not checked again.
        if (_entries.TryGetValue(icon, out var existing)) { existing.Users++; return existing.Image; }
        if (_entries.Count >= 128) throw new InvalidOperationException("A map supports at most 128 distinct live icons. Share MapIcon instances.");
        using var data = SKData.CreateCopy(icon.Bytes);
        using var codec = SKCodec.Create(data) ?? throw new ArgumentException("The map icon is not a supported raster image.");
        // Decoded size is counted at 4 bytes per pixel. For example, 256×256 gives 262,144 bytes,
        // so the 16 MiB budget holds 64 such icons.
        var info = codec.Info; var bytes = (long)info.Width * info.Height * 4L;
        // The dimensions come from the codec header, so oversized icons are rejected before the
        // image is created and before anything is added to the cache.
        if (info.Width > 1024 || info.Height > 1024 || _bytes + bytes > 16L * 1024 * 1024) throw new InvalidOperationException("Icons are limited to 1024×1024 and 16 MiB of decoded pixels per map.");
        var image = SKImage.FromEncodedData(data) ?? throw new ArgumentException("Unable to decode the map icon.");
        _entries.Add(icon, new Entry(image, bytes)); _bytes += bytes; return image;
    }
    /// <summary>
    /// Releasing an unknown icon does nothing. The last release removes the entry, returns its
    /// bytes to the budget and disposes the image.
    /// </summary>
    internal void Release(MapIcon icon) { if (!_entries.TryGetValue(icon, out var entry) || --entry.Users > 0) return; _entries.Remove(icon); _bytes -= entry.Bytes; entry.Image.Dispose(); }
    internal int Count => _entries.Count;
    /// <summary>
    /// Disposes every image regardless of outstanding user counts.
    /// </summary>
    public void Dispose() { foreach (var entry in _entries.Values) entry.Image.Dispose(); _entries.Clear(); _bytes = 0; }
    private sealed class Entry(SKImage image, long bytes) { internal int Users = 1; internal SKImage Image { get; } = image; internal long Bytes { get; } = bytes; }
}

internal sealed class PinImageStyle(SKImage image) : BasePointStyle { internal SKImage Image { get; } = image; }

internal sealed class MapSession : IDisposable
{
    private readonly IMapSurface _surface;
    private readonly IMapFrame _frame;
    private readonly IMapInteractionFrame? _interaction;
    /// <summary>
    /// With no layer style, each feature is drawn only with the styles it carries.
    /// </summary>
    private readonly MemoryLayer _layer = new("SolmeTix pins") { Style = null };
    private readonly Dictionary<IMapPinFrame, IPinVisual> _pins = new(ReferenceEqualityComparer.Instance);
    private readonly PinCollection _collection;
    private bool _disposed, _updatingFrame, _initialized;
    /// <summary>
    /// Holds only the latest camera request that arrived before initialization. Initialize applies
    /// it once.
    /// </summary>
    private MapCameraRequestEventArgs? _pending;
    private readonly Viewport? _initialViewport;
    private IReadOnlyList<PinGroup> _groups = [];
    private Navigator Navigator => _surface.Map.Navigator;
    /// <summary>
    /// Frames without interaction support get zero padding.
    /// </summary>
    private MapViewportPadding Padding => _interaction?.ViewportPadding ?? default;

    internal MapSession(IMapSurface surface, IMapFrame frame, Viewport? initialViewport = null)
    {
        // Checked before any subscription, so a throw here leaves nothing attached.
        if (frame.UserTrackingMode is not UserTrackingMode.None) throw new NotSupportedException("Mapsui does not collect location. Use UserTrackingMode.None and a non-clusterable user pin.");
        _surface = surface; _initialViewport = initialViewport; _frame = frame; _interaction = frame as IMapInteractionFrame;
        _collection = new(Dispatch, AddPin, RemovePin, UpdatePin, Rebuild); surface.Map.Layers.Add(_layer, 0);
        frame.PropertyChanged += FrameChanged; if (_interaction is not null) _interaction.CameraRequested += CameraRequested;
        Navigator.ViewportChanged += ViewportChanged; surface.Map.Tapped += Tapped; surface.SetPadding(Padding);
        // SetSource already triggers Rebuild through the reset callback. If it or Initialize
        // throws, Dispose detaches the handlers added above before rethrowing.
        try { _collection.SetSource(frame.DataSource); Initialize(); } catch { Dispose(); throw; }
    }
    /// <summary>
    /// Every dispatched action re-checks `_disposed` when it runs, not when it is queued.
    /// </summary>
    private void Dispatch(Action action) => _surface.Dispatch(() => { if (!_disposed) action(); });
    private void Initialize()
    {
        // Nothing is positioned until the viewport has a size. ViewportChanged calls this again
        // until it succeeds.
        if (_initialized || !Navigator.Viewport.HasSize()) return; _initialized = true;
        // An explicit initial viewport wins and takes the surface's current size. Otherwise the
        // frame's center and zoom are used, then its region.
        if (_initialViewport is { } viewport) { viewport = viewport with { Width = Navigator.Viewport.Width, Height = Navigator.Viewport.Height }; Navigator.SetViewport(viewport); }
        else if (_frame.Center.IsValid()) { var target = Navigator.Viewport with { Resolution = ClampResolution(MapMath.Resolution(_frame.ZoomLevel)) }; Navigator.SetViewport(MapMath.Focus(target, MapMath.Project(_frame.Center), Padding)); }
        else if (ValidRegion()) FitRegion();
        // A camera request queued during startup is applied on top of the base position.
        if (_pending is { } pending) { _pending = null; ApplyCamera(pending); }
        SyncFrame();
        Rebuild();
    }
    /// <summary>
    /// The visual receives a callback that schedules a rebuild through the dispatcher.
    /// </summary>
    private void AddPin(IMapPinFrame pin) => _pins.Add(pin, _surface.CreatePin(pin, () => Dispatch(Rebuild)));
    private void RemovePin(IMapPinFrame pin) { if (_pins.Remove(pin, out var visual)) visual.Dispose(); }
    /// <summary>
    /// The indexer expects the pin to be tracked. PinCollection only reports changes for pins it
    /// still holds.
    /// </summary>
    private void UpdatePin(IMapPinFrame pin) { _pins[pin].Update(); Rebuild(); }

    private bool _rebuilding;

    internal void Rebuild()
    {
        // Re-entrant calls during a build are ignored rather than nested.
        if (_disposed || _rebuilding) return;
        _rebuilding = true;
        try
        {
            // Pins with invalid locations are left out. The resolution is floored at
            // double.Epsilon so it is never zero. Without an interaction frame, clustering is off,
            // with a radius of 60 and a minimum zoom of 18.
            _groups = ClusterBuilder.Build(
                _pins.Where(p => p.Key.Location.IsValid()).Select(p => new ClusterPoint(p.Key, MapMath.Project(p.Key.Location), p.Value.CanCluster)),
                _interaction?.IsClusteringEnabled ?? false,
                _interaction?.ClusterRadius ?? 60,
                Math.Max(Navigator.Viewport.Resolution, double.Epsilon),
                MapMath.Zoom(Navigator.Viewport.Resolution),
                _interaction?.ClusterMinZoom ?? 18);
            var features = new List<IFeature>();
            foreach (var group in _groups)
            {
                // A single-pin group reuses the pin's own feature and moves its coordinate to the
                // group center.
                if (group.Pins.Count is 1)
                {
                    var visual = _pins[group.Pins[0].Frame];
                    visual.Feature.CoordinateVisitor((_, _, set) => set(group.Center.X, group.Center.Y));
                    visual.Feature.Modified();
                    features.Add(visual.Feature);
                }
                else features.Add(new PointFeature(group.Center) { Data = group, Styles = [.. _surface.ClusterStyles(group.Pins.Count)] });
            }
            SetFeatures(features);
        }
        finally { _rebuilding = false; }
    }
    /// <summary>
    /// Replaces the layer's features and raises both modification notices so the map redraws.
    /// </summary>
    private void SetFeatures(IEnumerable<IFeature> features) { _layer.Features = features; _layer.FeaturesWereModified(); _layer.DataHasChanged(); }
    private void FrameChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Checked when the event is raised, so changes written by SyncFrame are ignored before any
        // dispatch.
        if (_updatingFrame) return;
        Dispatch(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(IMapFrame.DataSource): _collection.SetSource(_frame.DataSource); break;
                case nameof(IMapFrame.Center): if (_initialized && _frame.Center.IsValid()) Focus(_frame.Center); break;
                case nameof(IMapFrame.ZoomLevel): if (_initialized) SetZoom(_frame.ZoomLevel); break;
                case nameof(IMapFrame.ViewPort): if (_initialized && ValidRegion()) FitRegion(); break;
                case nameof(IMapInteractionFrame.ViewportPadding): _surface.SetPadding(Padding); break;
                case nameof(IMapInteractionFrame.IsClusteringEnabled) or nameof(IMapInteractionFrame.ClusterRadius) or nameof(IMapInteractionFrame.ClusterMinZoom): Rebuild(); break;
                // The throw happens inside the dispatched action, not in the property setter.
                case nameof(IMapFrame.UserTrackingMode): if (_frame.UserTrackingMode is not UserTrackingMode.None) throw new NotSupportedException("Only UserTrackingMode.None is supported."); break;
                // A null or empty property name means every property changed. Zoom is applied
                // before center so the focus uses the new resolution.
                case null or "":
                    var center = _frame.Center; var zoom = _frame.ZoomLevel;
                    _collection.SetSource(_frame.DataSource);
                    _surface.SetPadding(Padding);
                    if (_initialized) { SetZoom(zoom); if (center.IsValid()) Focus(center); }
                    break;
            }
        });
    }
    private bool ValidRegion() => _frame.ViewPort.TopLeft.IsValid() && _frame.ViewPort.BottomRight.IsValid();
    private void FitRegion()
    {
        var topLeft = MapMath.Project(_frame.ViewPort.TopLeft); var bottomRight = MapMath.Project(_frame.ViewPort.BottomRight);
        var target = Navigator.Viewport;
        // Max(1, …) keeps the divisor positive when the padding exceeds the viewport size.
        var width = Math.Max(1, target.Width - Padding.Left - Padding.Right); var height = Math.Max(1, target.Height - Padding.Top - Padding.Bottom);
        var angle = target.Rotation * Math.PI / 180d; var dx = Math.Abs(bottomRight.X - topLeft.X); var dy = Math.Abs(bottomRight.Y - topLeft.Y);
        // Fits the region's rotated bounding box. For example, with dx=1000, dy=500, no rotation
        // and a 500×500 padded area, the resolution is max(1000/500, 500/500) = 2.
        var resolution = Math.Max((dx * Math.Abs(Math.Cos(angle)) + dy * Math.Abs(Math.Sin(angle))) / width, (dx * Math.Abs(Math.Sin(angle)) + dy * Math.Abs(Math.Cos(angle))) / height);
        target.Resolution = ClampResolution(resolution);
        Navigator.SetViewport(MapMath.Focus(target, new MPoint((topLeft.X + bottomRight.X) / 2, (topLeft.Y + bottomRight.Y) / 2), Padding));
        SyncFrame();
    }
    private double ClampResolution(double resolution)
    {
        var bounds = Navigator.ZoomBounds;
        // Limits the resolution to the range between zoom 20 and zoom 0, narrowed further by the
        // navigator's zoom bounds when it has them.
        return Math.Clamp(resolution, Math.Max(MapMath.Resolution(20), bounds?.Min ?? 0), Math.Min(MapMath.Resolution(0), bounds?.Max ?? double.MaxValue));
    }
    private void Focus(Location location) { Navigator.SetViewport(MapMath.Focus(Navigator.Viewport, MapMath.Project(location), Padding)); SyncFrame(); }
    /// <summary>
    /// Keeps the padded target point fixed while the resolution changes. The requested zoom is
    /// clamped to 0–20 first.
    /// </summary>
    private void SetZoom(double zoom) { var original = Navigator.Viewport; var target = MapMath.Target(original, Padding); var next = original with { Resolution = ClampResolution(MapMath.Resolution(Math.Clamp(zoom, 0, 20))) }; Navigator.SetViewport(MapMath.Focus(next, target, Padding)); SyncFrame(); }
    private void CameraRequested(object? sender, MapCameraRequestEventArgs e) => Dispatch(() => { if (!_initialized) { _pending = e; return; } ApplyCamera(e); });
    internal void RequestCamera(MapCameraRequestEventArgs request) => CameraRequested(null, request);
    /// <summary>
    /// Any kind other than Move is treated as a relative zoom by ZoomDelta.
    /// </summary>
    private void ApplyCamera(MapCameraRequestEventArgs e) { if (e.Kind is MapCameraRequestKind.Move) Focus(e.Location); else SetZoom(MapMath.Zoom(Navigator.Viewport.Resolution) + e.ZoomDelta); }
    private void ViewportChanged(object? sender, ViewportChangedEventArgs e) => Dispatch(() =>
    {
        if (!_initialized) { Initialize(); return; }
        SyncFrame();
        // Clustering depends only on resolution, so panning alone skips the rebuild.
        if (e.PreviousViewport.Resolution != e.Viewport.Resolution) Rebuild();
    });
    private void SyncFrame()
    {
        if (_updatingFrame || !Navigator.Viewport.HasSize()) return;
        _updatingFrame = true;
        try
        {
            var viewport = Navigator.Viewport;
            _frame.Center = MapMath.Unproject(MapMath.Target(viewport, Padding));
            // Zoom is rounded to an integer, so fractional navigator zoom is not reflected in the
            // frame.
            _frame.ZoomLevel = (int)Math.Round(MapMath.Zoom(viewport.Resolution));
            // For example, a 400-wide, 800-high viewport gives 2.
            _frame.HeightToWidthAspect = viewport.Height / viewport.Width;
            var extent = viewport.ToExtent();
            // Top-left uses MaxY because world Y grows upward while screen Y grows downward.
            _frame.ViewPort = new LocationRect(MapMath.Unproject(new MPoint(extent.MinX, extent.MaxY)), MapMath.Unproject(new MPoint(extent.MaxX, extent.MinY)));
        }
        finally { _updatingFrame = false; }
    }
    private void Tapped(object? sender, MapEventArgs e)
    {
        // Only single taps and long presses are handled, and events already handled elsewhere are
        // skipped.
        if (_disposed || e.Handled || e.GestureType is not (GestureType.SingleTap or GestureType.LongPress)) return;
        // The hit test is limited to the pin layer, so other layers' features are not reported.
        var info = e.GetMapInfo([_layer]);
        // A long press on a cluster is consumed without any action.
        if (info.Feature?.Data is PinGroup cluster) { e.Handled = true; if (e.GestureType is GestureType.SingleTap) OpenCluster(cluster); return; }
        if (info.Feature?.Data is IMapPinFrame pin) { e.Handled = true; if (e.GestureType is GestureType.LongPress) _frame.MapPinLongClick(pin); else _frame.MapPinClick(pin); return; }
        // Taps on empty map are also marked handled before being reported as map clicks.
        e.Handled = true;
        if (e.GestureType is GestureType.LongPress) _frame.MapLongClick(MapMath.Unproject(e.WorldPosition)); else _frame.MapClick(MapMath.Unproject(e.WorldPosition));
    }
    private void OpenCluster(PinGroup group)
    {
        // A handler returning true replaces the default zoom-or-spread behaviour.
        if (_interaction?.MapClusterClick(group.Pins.Select(p => p.Frame).ToArray().AsReadOnly()) == true) return;
        var zoomedIn = ClampResolution(Navigator.Viewport.Resolution / 2);
        // Zooms in by halving the resolution when any pin lies at least .001 world units from the
        // anchor and the clamp still allows a closer view. Otherwise the pins are spread around
        // the cluster.
        if (group.Pins.Any(p => Math.Abs(p.Point.X - group.Anchor.X) >= .001 || Math.Abs(p.Point.Y - group.Anchor.Y) >= .001) && zoomedIn < Navigator.Viewport.Resolution) { Navigator.SetViewport(MapMath.Focus(Navigator.Viewport with { Resolution = zoomedIn }, group.Center, Padding)); return; }
        var viewport = Navigator.Viewport;
        var anchor = viewport.WorldToScreen(group.Center);
        // The cluster's own feature is dropped, and the other features are kept as they are.
        var features = _layer.Features.Where(f => !ReferenceEquals(f.Data, group)).ToList();
        for (var index = 0; index < group.Pins.Count; index++)
        {
            // Places eight pins per ring at 44-pixel steps. For example, index 9 falls on ring 2
            // at 45°, 88 pixels from the anchor.
            var ring = index / 8 + 1;
            var angle = (index % 8) * Math.PI / 4;
            var point = viewport.ScreenToWorld(anchor.X + Math.Cos(angle) * 44 * ring, anchor.Y + Math.Sin(angle) * 44 * ring);
            var feature = _pins[group.Pins[index].Frame].Feature;
            // Copies the data and styles into a new feature, so the pin's own feature keeps its
            // location. The next Rebuild restores the clustered layout.
            features.Add(new PointFeature(point) { Data = feature.Data, Styles = feature.Styles });
        }
        SetFeatures(features);
    }
    public void Dispose()
    {
        if (_disposed) return;
        // `_disposed` is set first so queued actions and Rebuild become no-ops. Handlers are
        // detached before the pins are torn down.
        _disposed = true; _frame.PropertyChanged -= FrameChanged; if (_interaction is not null) _interaction.CameraRequested -= CameraRequested;
        Navigator.ViewportChanged -= ViewportChanged; _surface.Map.Tapped -= Tapped; _pending = null;
        // Reports every tracked pin as removed, which disposes each pin visual through RemovePin.
        _collection.Dispose();
        _groups = [];
        _surface.Map.Layers.Remove(_layer); _layer.Dispose();
    }
}
